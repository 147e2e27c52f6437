// Stand-in for the Dissonance voice chat the game uses: each player's voice state (volume, whether and
// how loud they speak) and the voice module that finds a player's state by name. Nothing is heard; the
// host sets IsSpeaking and Amplitude (the stand-in's own setters) to stand for a voice.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dissonance
{
    public class VoicePlayerState
    {
        public VoicePlayerState(string name) { Name = name; }

        public string Name { get; }

        public float Volume { get; set; } = 1f;

        public bool IsSpeaking { get; set; }

        public float Amplitude { get; set; }
    }

    public class DissonanceComms : MonoBehaviour
    {
        internal readonly List<VoicePlayerState> players = new List<VoicePlayerState>();

        public string LocalPlayerName { get; set; }

        public VoicePlayerState FindPlayer(string playerId) => players.FirstOrDefault(p => p.Name == playerId);

        // A player the voice chat has found.
        internal VoicePlayerState AddPlayer(string name)
        {
            var player = new VoicePlayerState(name);
            players.Add(player);
            return player;
        }
    }
}
