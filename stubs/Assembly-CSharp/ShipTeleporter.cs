// Stand-in for the ship's teleporter: which players it is teleporting, by seat.
using UnityEngine;

public class ShipTeleporter : MonoBehaviour
{
    private int[] playersBeingTeleported;

    private void Awake()
    {
        playersBeingTeleported = new[] { -1, -1, -1, -1 };
    }
}
