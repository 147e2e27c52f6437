// Stand-in for the game's HUD.
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using Unity.Netcode;
using UnityEngine.UI;

public class HUDManager : Unity.Netcode.NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    public TextMeshProUGUI spectatingPlayerText;
    public TextMeshProUGUI loadingText;
    public Animator LoadingScreen;
    public EndOfGameStatUIElements statsUIElements;
    public TextMeshProUGUI chatText;
    public TextMeshProUGUI clockNumber;
    public GameObject spectatingPlayerBoxPrefab;
    public Transform SpectateBoxesContainer;
    private Dictionary<Animator, PlayerControllerB> spectatingPlayerBoxes = new Dictionary<Animator, PlayerControllerB>();
    public Animator playerScreenShakeAnimator;
    public TextMeshProUGUI tipsPanelHeader;
    public TextMeshProUGUI tipsPanelBody;
    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[0];
    public Animator gasHelmetAnimator;
    public Animator gameOverAnimator;
    public AudioLowPassFilter audioListenerLowPass;
    public float cadaverFilter;
    public float visorCracks;
    public int healthShown = 100;
    public bool hudHidden;
    public bool spectateUIShown;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// isWarning, useSave and prefsKey are ignored in this stub, so every call rewrites the panel's
    /// text. In the game, a warning tip is shown in its warning style, and with useSave a tip
    /// already marked as seen under prefsKey is not shown again.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        tipsPanelHeader.text = headerText;
        tipsPanelBody.text = bodyText;
    }

    public void ChangeControlTip(int toolTipNumber, string changeTo, bool clearAllOther = false)
    {
        for (int i = 0; i < controlTipLines.Length; i++)
        {
            if (i == toolTipNumber)
            {
                controlTipLines[i].text = changeTo;
            }
            else if (clearAllOther)
            {
                controlTipLines[i].text = "";
            }
        }
    }

    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        for (int i = 0; i < controlTipLines.Length; i++)
        {
            controlTipLines[i].text = allLines != null && i < allLines.Length ? allLines[i] : "";
        }
    }

    public void ClearControlTips() => ChangeControlTipMultiple(null);

    public void SetCracksOnVisor(float amount) => visorCracks = amount;

    public void RemoveSpectateUI() => spectateUIShown = false;

    public void HideHUD(bool hide) => hudHidden = hide;

    /// <summary>
    /// The stub only records the number and ignores hurtPlayer, where the game's HUD also plays its
    /// hurt effect when hurtPlayer is true.
    /// </summary>
    public void UpdateHealthUI(int health, bool hurtPlayer = true) => healthShown = health;

    // The boxes of the players a dead player can watch: a box for each seat that has been played in,
    // shown while that player lives, stacked down the side.
    public void UpdateBoxesSpectateUI()
    {
        spectateUIShown = GameNetworkManager.Instance.localPlayerController.isPlayerDead;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (!player.isPlayerControlled && !player.isPlayerDead)
            {
                continue;
            }
            Animator box = null;
            foreach (KeyValuePair<Animator, PlayerControllerB> pair in spectatingPlayerBoxes)
            {
                if (pair.Value == player)
                {
                    box = pair.Key;
                }
            }
            if (box == null)
            {
                GameObject made = Instantiate(spectatingPlayerBoxPrefab, SpectateBoxesContainer, false);
                made.SetActive(true);
                made.GetComponentInChildren<TextMeshProUGUI>().text = player.playerUsername;
                box = made.GetComponent<Animator>();
                spectatingPlayerBoxes[box] = player;
                ((RectTransform)made.transform).anchoredPosition = new Vector2(-64f, -70f * (spectatingPlayerBoxes.Count - 1));
            }
            box.gameObject.SetActive(!player.isPlayerDead && player != GameNetworkManager.Instance.localPlayerController);
        }
    }

    // The end-of-day results: a row for every seat, with its name, whether they lived, and their notes.
    public void FillEndGameStats(EndOfGameStats stats, int scrapCollected = 0)
    {
        for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
        {
            PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[i];
            statsUIElements.playerNamesText[i].text = "";
            statsUIElements.playerStates[i].enabled = false;
            statsUIElements.playerNotesText[i].text = "Notes: \n";
            if (player.disconnectedMidGame || player.isPlayerDead || player.isPlayerControlled)
            {
                statsUIElements.playerNamesText[i].text = player.playerUsername;
                statsUIElements.playerStates[i].enabled = true;
                statsUIElements.playerStates[i].sprite = player.isPlayerDead
                    ? player.causeOfDeath == CauseOfDeath.Abandoned ? statsUIElements.missingIcon : statsUIElements.deceasedIcon
                    : statsUIElements.aliveIcon;
                foreach (string note in stats.allPlayerStats[i].playerNotes)
                {
                    statsUIElements.playerNotesText[i].text += "* " + note + "\n";
                }
            }
        }
    }

    // Every seat's level, sent to everyone.
    [ServerRpc(RequireOwnership = false)]
    public void SyncAllPlayerLevelsServerRpc()
    {
        int[] playerLevelNumbers = new int[4];
        bool[] playersVeterans = new bool[4];
        for (int i = 0; i < playerLevelNumbers.Length; i++)
        {
            playerLevelNumbers[i] = StartOfRound.Instance.allPlayerScripts[i].playerLevelNumber;
            playersVeterans[i] = playerLevelNumbers[i] > 0;
        }
        SyncAllPlayerLevelsClientRpc(playerLevelNumbers, playersVeterans);
    }

    // One player's new level, then everyone's.
    [ServerRpc(RequireOwnership = false)]
    public void SyncAllPlayerLevelsServerRpc(int newPlayerLevel, int playerClientId)
    {
        StartOfRound.Instance.allPlayerScripts[playerClientId].playerLevelNumber = newPlayerLevel;
        SyncAllPlayerLevelsServerRpc();
    }

    [ClientRpc]
    public void SyncAllPlayerLevelsClientRpc(int[] playerLevelNumbers, bool[] playersVeterans)
    {
        for (int i = 0; i < playerLevelNumbers.Length; i++)
        {
            StartOfRound.Instance.allPlayerScripts[i].playerLevelNumber = playerLevelNumbers[i];
        }
    }

    // A chat line: the seats' names are filled in for [playerNumN], then it is added to the chat.
    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false)
    {
        // dontRepeat is ignored here, so a line equal to the last one is still added, where the
        // game skips a repeated line when dontRepeat is set.
        for (int i = 0; i < 4; i++)
        {
            chatMessage = chatMessage.Replace($"[playerNum{i}]", StartOfRound.Instance.allPlayerScripts[i].playerUsername);
        }
        chatText.text += (nameOfUserWhoTyped.Length > 0 ? nameOfUserWhoTyped + ": " : "") + chatMessage + "\n";
    }

    public void ShakeCamera(ScreenShakeType shakeType)
    {
        string trigger = shakeType switch
        {
            ScreenShakeType.Big => "bigShake",
            ScreenShakeType.Long => "longShake",
            ScreenShakeType.VeryStrong => "veryStrongShake",
            _ => "smallShake",
        };
        playerScreenShakeAnimator.SetTrigger(trigger);
    }
}

// The results screen's parts: four rows of a name, a state icon and notes.
public class EndOfGameStatUIElements
{
    public TextMeshProUGUI[] playerNamesText;
    public Image[] playerStates;
    public TextMeshProUGUI[] playerNotesText;
    public Sprite aliveIcon;
    public Sprite deceasedIcon;
    public Sprite missingIcon;
}
