// Stand-in for the game's HUD.
using TMPro;
using UnityEngine;

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }

    public TextMeshProUGUI spectatingPlayerText;

    private void Awake()
    {
        Instance = this;
    }
}
