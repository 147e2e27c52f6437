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
