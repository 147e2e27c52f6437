// Stand-in for the facility's doors, traps and power, as the parts use them: each keeps the state its
// network messages set.
using Unity.Netcode;
using UnityEngine;

// A door, locked until a key opens it; its animated trigger says whether it stands open.
public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
    private bool isDoorOpened;

    public void UnlockDoor() => isLocked = false;
}

// Something that plays an animation when used, keeping its on/off value.
public class AnimatedObjectTrigger : NetworkBehaviour
{
    public bool boolValue;
    public Animator triggerAnimator;
    public string animationString = "open";

    public void SetBoolOnClientOnly(bool setTo)
    {
        boolValue = setTo;
        if (triggerAnimator != null)
        {
            triggerAnimator.SetBool(animationString, setTo);
        }
    }
}

// A terminal-controlled object: a big door opens and closes.
public class TerminalAccessibleObject : NetworkBehaviour
{
    public bool isBigDoor;
    private bool isDoorOpen;

    // Sets the object's code up on the ship's map; the stand-in has no map to show it on.
    public void InitializeValues() { }

    public void SetDoorOpen(bool open) => isDoorOpen = open;
}

public class Turret : NetworkBehaviour
{
    public bool turretActive = true;
    public Animator turretAnimator;
}

public class Landmine : NetworkBehaviour
{
    public bool hasExploded;
    public Animator mineAnimator;
    private bool mineActivated = true;

    public void ToggleMineEnabledLocalClient(bool enabled) => mineActivated = enabled;
}

public class SpikeRoofTrap : NetworkBehaviour
{
    public bool trapActive = true;
}

// The facility's breaker: its switches (left means on) and the power they give.
public class BreakerBox : NetworkBehaviour
{
    public bool isPowerOn = true;
    public int leversSwitchedOff;
    public Animator[] breakerSwitches = new Animator[0];
}
