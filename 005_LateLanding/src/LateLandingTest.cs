using UnityEngine;

namespace LateLanding
{
    // Test tools: re-sync the moon, make facility checks fail, and show the mod's state.
    public class LateLandingTest : MonoBehaviour
    {
        /// <summary>
        /// Put into MoonRebuild.failChecks, its countdown of failures still to force.
        /// </summary>
        private const int ChecksToFail = 3;

        private static void Tip(string text)
        {
            HUDManager.Instance?.DisplayTip("Late Landing test", text, false, false, "LC_Tip1");
        }

        private static void ResyncNow()
        {
            // False means not in a state to re-sync. Nothing is started in that case.
            Tip(LateJoiner.Resync()
                ? "Re-syncing the moon (loading screen, then you play)."
                : "Only after joining while landed, on that same moon, and not while already catching up.");
        }

        // The next facility checks fail.
        private static void FailFacilityChecks()
        {
            MoonRebuild.failChecks = ChecksToFail;
            Tip($"The next {ChecksToFail} facility checks will fail. Now press \"Re-sync the moon now\" (or join late).");
        }

        private static void ShowStatus()
        {
            var round = StartOfRound.Instance;
            var status = $"Catching up: {LateJoiner.Waiting}. " +
                         $"Host gate: {(JoinGate.CanJoinNow ? "open" : "shut")}, " +
                         $"bringing in {JoinGate.Preparing?.ToString() ?? "nobody"}. " +
                         $"Landed: {JoinGate.Landed}{(round != null ? $", lever pulled: {round.beganLoadingNewLevel}" : "")}.";
            Plugin.Logger.LogInfo("LATELANDING status: " + status);
            Tip(status);
        }
    }
}
