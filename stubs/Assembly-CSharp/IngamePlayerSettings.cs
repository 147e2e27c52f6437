// Stand-in for the game's player settings: the player's input actions.
using UnityEngine;
using UnityEngine.InputSystem;

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; }

    public PlayerInput playerInput;

    private void Awake()
    {
        Instance = this;
    }
}
