// Stand-in for the game's entrance doors and walkie-talkies.
using System.Linq;
using Unity.Netcode;
using UnityEngine;

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
    public EntranceTeleport exitScript;
    public int entranceId;
    public AudioSource entrancePointAudio;
    public AudioClip[] doorAudios = new AudioClip[0];
    private bool exitPointDoesntExist;

    // Links this door to the one with the same id on the other side of the building's walls.
    public bool FindExitPoint()
    {
        exitScript = FindObjectsOfType<EntranceTeleport>()
            .FirstOrDefault(e => e.entranceId == entranceId && e.isEntranceToBuilding != isEntranceToBuilding);
        exitPointDoesntExist = exitScript == null;
        return exitScript != null;
    }
}

public class WalkieTalkie : MonoBehaviour
{
    // Plays the sound through every walkie-talkie in range; the stand-in's scene has none.
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        foreach (WalkieTalkie walkie in FindObjectsOfType<WalkieTalkie>())
        {
            walkie.GetComponent<AudioSource>()?.PlayOneShot(clip, vol);
        }
    }
}

public enum ScreenShakeType
{
    Small,
    Big,
    Long,
    VeryStrong,
}
