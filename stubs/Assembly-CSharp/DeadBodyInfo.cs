// Stand-in for the game's ragdoll of a dead player.
using GameNetcodeStuff;
using UnityEngine;

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public int playerObjectId;
    public Rigidbody[] bodyParts;
    public bool deactivated;
    public CauseOfDeath causeOfDeath;
}
