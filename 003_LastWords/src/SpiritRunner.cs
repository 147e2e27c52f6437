using UnityEngine;

namespace LastWords;

/// <summary>
/// Hangs off the StartOfRound object and, late in the execution order, drives the host's
/// bookkeeping, the spirits and the view each frame. When it is destroyed, everything is cleared.
/// </summary>
[DefaultExecutionOrder(10000)]
internal class SpiritRunner : MonoBehaviour
{
    private void Update()
    {
        SpiritNet.HostTick();
        Spirit.TickAll();
        SpiritView.Tick();
    }

    private void LateUpdate()
    {
        Spirit.LateTickAll();
        SpiritView.LateTick();
    }

    private void OnDestroy()
    {
        // Clearing spirits first restores nothing; glows are destroyed outright, since this object
        // and the round are going away.
        Spirit.Clear();
        SpiritView.Reset();
        SpiritNet.Unregister();
    }
}
