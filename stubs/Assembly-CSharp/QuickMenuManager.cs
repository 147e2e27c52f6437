// Stand-in for the game's pause menu: its crew list (a row a seat, with a kick button for the host), and
// the invite button.
using System.Runtime.CompilerServices;
using Steamworks;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    public GameObject menuContainer;
    public GameObject mainButtonsPanel;
    public GameObject playerListPanel;
    public PlayerListSlot[] playerListSlots = new PlayerListSlot[0];
    public int playerObjToKick;
    public GameObject inviteFriendsButton;

    public void Start()
    {
        CloseQuickMenu();
    }

    public void Update()
    {
        for (int i = 0; i < playerListSlots.Length; i++)
        {
            playerListSlots[i].KickUserButton.SetActive(NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && i != 0);
        }
    }

    public void OpenQuickMenu()
    {
        isMenuOpen = true;
        menuContainer.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseQuickMenu()
    {
        isMenuOpen = false;
        menuContainer.SetActive(false);
    }

    // A seat's row shows its player.
    public void AddUserToPlayerList(ulong steamId, string playerName, int playerObjectId)
    {
        if (playerObjectId >= 0 && playerObjectId < 4)
        {
            PlayerListSlot row = playerListSlots[playerObjectId];
            row.KickUserButton.SetActive(NetworkManager.Singleton.IsServer);
            row.slotContainer.SetActive(true);
            row.isConnected = true;
            row.playerSteamId = steamId;
            row.usernameHeader.text = playerName;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveUserFromPlayerList(int playerObjectId)
    {
        playerListSlots[playerObjectId].slotContainer.SetActive(false);
        playerListSlots[playerObjectId].isConnected = false;
    }

    // The host picks a player to kick, then confirms.
    public void KickUserFromServer(int playerObjId)
    {
        playerObjToKick = playerObjId;
    }

    public void ConfirmKickUserFromServer()
    {
        if (playerObjToKick > 0 && playerObjToKick <= 3)
        {
            StartOfRound.Instance.KickPlayer(playerObjToKick);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisableInviteFriendsButton()
    {
        inviteFriendsButton.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InviteFriendsButton()
    {
        if (!GameNetworkManager.Instance.gameHasStarted)
        {
            GameNetworkManager.Instance.InviteFriendsUI();
        }
    }
}

// A row of the crew list.
public class PlayerListSlot
{
    public GameObject slotContainer;
    public TextMeshProUGUI usernameHeader;
    public GameObject volumeSliderContainer;
    public Slider volumeSlider;
    public GameObject KickUserButton;
    public bool isConnected;
    public ulong playerSteamId;
}
