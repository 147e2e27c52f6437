// Stand-in for the game's main menu: hosting, joining and the loading screen with its message.
using Steamworks;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class MenuManager : MonoBehaviour
{
    public bool isInitScene;
    public GameObject HostSettingsScreen;
    public GameObject menuButtons;
    public GameObject loadingScreen;
    public TextMeshProUGUI loadingText;

    public void Start()
    {
        SetLoadingScreen(false);
    }

    public void SetLoadingScreen(bool isLoading, RoomEnter result = RoomEnter.Success, string overrideMessage = "")
    {
        loadingScreen.SetActive(isLoading || result != RoomEnter.Success);
        loadingText.text = overrideMessage.Length > 0 ? overrideMessage : isLoading ? "Loading..." : "";
    }

    // Joins a host on the local network.
    public void StartAClient()
    {
        GameNetworkManager.Instance.SetConnectionDataBeforeConnecting();
        SetLoadingScreen(true, RoomEnter.Success, "Connecting to server...");
        NetworkManager.Singleton.StartClient();
    }
}
