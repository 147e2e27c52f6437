// Stand-in for the game's grabbable items: an item not held falls from where it was let go to the
// floor below it, then plays its drop sound.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public abstract class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true;
    public bool isHeld;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public int scrapValue;
    public bool hasHitGround;
    public bool reachedFloorTarget;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public int floorYRot = -1;
    public float fallTime = 1f;
    public bool isInElevator;
    public bool isInShipRoom;
    public bool isInFactory = true;
    public bool isHeldByEnemy;
    public bool grabbableToEnemies = true;
    public bool scrapPersistedThroughRounds;
    public Transform radarIcon;

    public virtual void Start()
    {
        startFallingPosition = transform.localPosition;
        targetFloorPosition = LocalOf(GetItemFloorPosition(transform.position));
        fallTime = 0f;
        hasHitGround = false;
    }

    public virtual void Update()
    {
        if (isHeld)
        {
            return;
        }
        if (fallTime < 1f)
        {
            reachedFloorTarget = false;
            FallWithCurve();
        }
        else if (!reachedFloorTarget)
        {
            reachedFloorTarget = true;
            if (!hasHitGround)
            {
                PlayDropSFX();
            }
        }
    }

    // The fall from startFallingPosition to targetFloorPosition, in the parent's space, quicker the
    // shorter it is.
    public virtual void FallWithCurve()
    {
        float magnitude = Mathf.Max(0.1f, (startFallingPosition - targetFloorPosition).magnitude);
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 12f / magnitude);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime * fallTime);
    }

    public virtual void PlayDropSFX()
    {
        hasHitGround = true;
        if (itemProperties != null && itemProperties.dropSFX != null)
        {
            GetComponent<AudioSource>()?.PlayOneShot(itemProperties.dropSFX);
        }
    }

    // A held item is carried at its holder's hand.
    public virtual void LateUpdate()
    {
        if (parentObject != null)
        {
            transform.SetPositionAndRotation(parentObject.position, parentObject.rotation);
        }
    }

    // The holder uses the item.
    public void UseItemOnClient(bool buttonDown = true)
    {
        ItemActivate(true, buttonDown);
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    public virtual void EquipItem() { }

    public virtual void OnPlaceObject() { }

    // With physics off the item's colliders are off and nothing can bump it.
    public void EnablePhysics(bool enable)
    {
        foreach (Collider collider in GetComponentsInChildren<Collider>())
        {
            collider.enabled = enable;
        }
    }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        ScanNodeProperties node = GetComponentInChildren<ScanNodeProperties>();
        if (node != null)
        {
            node.scrapValue = setValueTo;
            node.subText = $"Value: ${setValueTo}";
        }
    }

    // Where the item comes to rest below a point: the floor under it, or the point itself where no
    // floor is found.
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        float offset = itemProperties != null ? itemProperties.verticalOffset : 0f;
        return Physics.Raycast(startPosition, Vector3.down, out RaycastHit hit, 80f, 268437760, QueryTriggerInteraction.Ignore)
            ? hit.point + Vector3.up * offset
            : startPosition;
    }

    private Vector3 LocalOf(Vector3 world) => transform.parent != null ? transform.parent.InverseTransformPoint(world) : world;
}

// The label the scanner shows for an object.
public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int scrapValue;
}

public class Shovel : GrabbableObject
{
    public AudioClip[] hitSFX;
}
