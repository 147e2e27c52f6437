// The stand-in's own main menu scene: the menu's buttons, the host settings screen and the loading
// screen, named as the game's are.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class GameScene
{
    private static MenuManager MenuScene()
    {
        Transform canvas = Canvas("Canvas");
        Transform container = UI(canvas, "MenuContainer");
        var menu = container.gameObject.AddComponent<MenuManager>();

        menu.menuButtons = UI(container, "MainButtons").gameObject;
        string[] buttons = { "> Host", "> Join a crew", "> Settings", "> Quit" };
        for (int i = 0; i < buttons.Length; i++)
        {
            TextButton(menu.menuButtons.transform, buttons[i].Substring(2) + "Button", buttons[i], new Vector2(0f, 100f - i * 60f));
        }

        menu.HostSettingsScreen = UI(container, "LobbyHostSettings").gameObject;
        var settings = (RectTransform)UI(menu.HostSettingsScreen.transform, "HostSettingsContainer");
        settings.sizeDelta = new Vector2(400f, 300f);
        TextButton(settings, "Back", "Back", new Vector2(-80f, -120f));
        TextButton(settings, "Confirm", "Confirm", new Vector2(80f, -120f));
        Transform options = UI(settings, "LobbyHostOptions");
        Text(UI(options, "LANOptions"), "Header", "LAN server settings");
        Transform field = UI(UI(options, "OptionsNormal"), "ServerNameField");
        var input = field.gameObject.AddComponent<TMP_InputField>();
        input.textComponent = Text(UI(field, "Text Area"), "Text", "");
        input.placeholder = Text(UI(field, "Text Area"), "Placeholder", "Server name...");
        menu.HostSettingsScreen.SetActive(false);

        menu.loadingScreen = UI(container, "LoadingScreen").gameObject;
        menu.loadingText = Text(menu.loadingScreen.transform, "LoadingText", "");
        return menu;
    }

    private static Transform Canvas(string name)
    {
        var canvas = new GameObject(name, typeof(RectTransform)).AddComponent<Canvas>();
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
        return canvas.transform;
    }

    private static Transform UI(Transform parent, string name, params Type[] components)
    {
        var made = new GameObject(name, typeof(RectTransform));
        made.transform.SetParent(parent, false);
        foreach (Type type in components)
        {
            made.AddComponent(type);
        }
        return made.transform;
    }

    private static TextMeshProUGUI Text(Transform parent, string name, string text)
    {
        var label = UI(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    private static Button TextButton(Transform parent, string name, string label, Vector2 at)
    {
        var button = (RectTransform)UI(parent, name, typeof(Image), typeof(Button));
        button.anchoredPosition = at;
        button.sizeDelta = new Vector2(200f, 40f);
        Text(button, "Text", label);
        return button.GetComponent<Button>();
    }
}
