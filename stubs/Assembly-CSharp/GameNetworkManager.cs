// Stand-in for the game's GameNetworkManager: the local player and the session's state.
using GameNetcodeStuff;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }
}
