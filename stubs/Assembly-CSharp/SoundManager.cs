// Stand-in for the game's sound manager: the players' voice pitch targets.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance { get; private set; }

    public float[] playerVoicePitchTargets;
    public UnityEngine.Audio.AudioMixer diageticMixer;

    public float[] playerVoicePitches;
    public float[] playerVoicePitchLerpSpeed;
    public float[] playerVoiceVolumes;
    public UnityEngine.Audio.AudioMixerGroup[] playerVoiceMixers;

    private void Awake()
    {
        Instance = this;
    }

    // Each of the four voice channels starts at a neutral pitch and half volume, on its own mixer group.
    private void Start()
    {
        playerVoicePitchLerpSpeed = new[] { 3f, 3f, 3f, 3f };
        playerVoicePitchTargets = new[] { 1f, 1f, 1f, 1f };
        playerVoicePitches = new[] { 1f, 1f, 1f, 1f };
        playerVoiceVolumes = new[] { 0.5f, 0.5f, 0.5f, 0.5f };
        playerVoiceMixers = new[]
        {
            new UnityEngine.Audio.AudioMixerGroup { name = "VoicePlayer0" }, new UnityEngine.Audio.AudioMixerGroup { name = "VoicePlayer1" },
            new UnityEngine.Audio.AudioMixerGroup { name = "VoicePlayer2" }, new UnityEngine.Audio.AudioMixerGroup { name = "VoicePlayer3" },
        };
    }

    // Each player's voice source takes its channel's volume, then its channel's mixer group.
    public void SetPlayerVoiceFilters()
    {
        for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
        {
            AudioSource voice = StartOfRound.Instance.allPlayerScripts[i].currentVoiceChatAudioSource;
            if (voice != null)
            {
                voice.volume = playerVoiceVolumes[i];
            }
        }
        for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
        {
            AudioSource voice = StartOfRound.Instance.allPlayerScripts[i].currentVoiceChatAudioSource;
            if (voice != null)
            {
                voice.outputAudioMixerGroup = playerVoiceMixers[i];
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerPitch(float pitch, int playerObjNum)
    {
        playerVoicePitches[playerObjNum] = pitch;
        AudioSource voice = StartOfRound.Instance.allPlayerScripts[playerObjNum].currentVoiceChatAudioSource;
        if (voice != null)
        {
            voice.pitch = pitch;
        }
    }
}
