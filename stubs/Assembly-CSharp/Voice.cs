// Stand-in for the game's per-player voice settings object, on each player's voice source, and its
// occlusion filter.
using UnityEngine;

public class PlayerVoiceIngameSettings : MonoBehaviour
{
    public bool set2D;
    public AudioSource voiceAudio;
}

// Muffles a sound behind walls; a voice can have its low-pass taken over.
public class OccludeAudio : MonoBehaviour
{
    public bool overridingLowPass;
    public float lowPassOverride = 20000f;
}
