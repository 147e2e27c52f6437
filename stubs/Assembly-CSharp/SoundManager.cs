// Stand-in for the game's sound manager: the players' voice pitch targets.
using UnityEngine;

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance { get; private set; }

    public float[] playerVoicePitchTargets;
    public UnityEngine.Audio.AudioMixer diageticMixer;

    private void Awake()
    {
        Instance = this;
    }
}
