// Stand-in for the game's HUD.
using TMPro;
using UnityEngine;

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }

    public TextMeshProUGUI spectatingPlayerText;
    public Animator playerScreenShakeAnimator;

    private void Awake()
    {
        Instance = this;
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
