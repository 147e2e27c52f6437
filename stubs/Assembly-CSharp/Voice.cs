// Stand-in for the game's per-player voice settings object, on each player's voice source.
using UnityEngine;

public class PlayerVoiceIngameSettings : MonoBehaviour
{
    public bool set2D;
}
