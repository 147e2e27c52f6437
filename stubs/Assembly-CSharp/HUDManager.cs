// Stand-in for the game's HUD.
using TMPro;
using UnityEngine;

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }

    public TextMeshProUGUI spectatingPlayerText;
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

    public void UpdateHealthUI(int health, bool hurtPlayer = true) => healthShown = health;

    // The boxes of the players a dead player can watch: the living ones.
    public void UpdateBoxesSpectateUI()
    {
        spectateUIShown = GameNetworkManager.Instance.localPlayerController.isPlayerDead;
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
