using GameNetcodeStuff;
using UnityEngine;

namespace ExtraHeads.UI;

/// <summary>
/// Stand-in players for previewing the enlarged lists; there are none while Players is zero.
/// </summary>
static class Preview
{
    /// <summary>
    /// Zero turns off every preview path: no rows, boxes or grid cells are added.
    /// </summary>
    internal static int Players => 0;

    // How many preview cells the results grid adds beyond the real crew.
    internal static int ExtraResults(int crew) => Mathf.Max(0, Players - crew);

    /// <summary>
    /// Used by the crew list, the results grid and the spectator boxes alike.
    /// </summary>
    internal static string Name(int slot) => $"Employee #{slot}";
}
