// Stand-in for the game's sound manager: the players' voice pitch targets.
using UnityEngine;

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance { get; private set; }

    public float[] playerVoicePitchTargets;
    public UnityEngine.Audio.AudioMixer diageticMixer;

    public float[] playerVoicePitches;

    private void Awake()
    {
        Instance = this;
    }

    public void SetPlayerPitch(float pitch, int playerObjNum)
    {
        playerVoicePitches[playerObjNum] = pitch;
    }
}
