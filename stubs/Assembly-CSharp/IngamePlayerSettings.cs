// Stand-in for the game's player settings: the player's input actions.
using UnityEngine;
using UnityEngine.InputSystem;

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; }

    public PlayerInput playerInput;
    public Settings settings = new Settings();
    public bool flipCamera;

    public class Settings
    {
        public int lookSensitivity = 10;
        public bool invertYAxis;
    }

    private void Awake()
    {
        Instance = this;
    }
}
