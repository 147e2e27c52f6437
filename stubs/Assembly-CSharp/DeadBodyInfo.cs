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
    public bool isInShip;
    public GrabbableObject grabBodyObject;
    public Transform attachedTo;
    public Rigidbody attachedLimb;
    public bool matchPositionExactly;
    public bool lerpBeforeMatchingPosition;
    public bool canBeGrabbedBackByPlayers = true;

    // The body takes another look, as a spider's web wraps it.
    public void ChangeMesh(Mesh changeMesh, Material changeMaterial = null)
    {
        SkinnedMeshRenderer model = GetComponentInChildren<SkinnedMeshRenderer>();
        model.sharedMesh = changeMesh;
        if (changeMaterial != null)
        {
            model.sharedMaterial = changeMaterial;
        }
    }

    // A body attached by one limb follows what it is attached to.
    private void LateUpdate()
    {
        if (attachedTo != null && attachedLimb != null)
        {
            transform.position += attachedTo.position - attachedLimb.position;
        }
    }
}
