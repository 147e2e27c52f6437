// Stand-in for the ship's own objects: the terminal's store, the hangar door, the start lever and its
// trigger, and the mold on the moons.
using System.Collections.Generic;
using UnityEngine;

// The terminal's store: this round's sale on each item (percent of the price), and the decor on offer.
public class Terminal : MonoBehaviour
{
    public int[] itemSalesPercentages = new int[0];
    public List<TerminalNode> ShipDecorSelection = new List<TerminalNode>();
}

public class HangarShipDoor : MonoBehaviour
{
    public bool buttonsEnabled = true;

    public void SetDoorButtonsEnabled(bool doorButtonsEnabled) => buttonsEnabled = doorButtonsEnabled;
}

// What the player interacts with, and the animation it plays.
public class InteractTrigger : MonoBehaviour
{
    public string animationString;
    public bool interactable = true;
}

public class StartMatchLever : MonoBehaviour
{
    public bool leverHasBeenPulled;
    public InteractTrigger triggerScript;
}

// The mold spread on each moon, and the mold the players have destroyed there.
public class MoldSpreadManager : MonoBehaviour
{
    public MoldSpreadState[] planetMoldStates = new MoldSpreadState[0];
}

public class MoldSpreadState
{
    public List<int> destroyedMold = new List<int>();
}
