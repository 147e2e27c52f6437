using System;
using GameNetcodeStuff;
using HarmonyLib;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ExtraHeads.UI;

/// <summary>
/// The pause menu's crew list: the slot array is grown to the lobby size, and every row is laid out
/// on a scrolling layer inside a clipped area of the tab.
/// </summary>
[HarmonyPatch]
static class PlayerList
{
    const float RowSpacing = 64;
    const float RowTop = 64;      // how far below the layer's top row slot 0 sits

    const string ListName = "ExtraHeads Crew";

    static TextMeshProUGUI header;
    static RectTransform rows;    // the tab's scrolling layer
    const float ListTop = 58;     // how far the list's top edge sits below the panel's top
    const float ListBottom = 10;  // a little above the panel's bottom edge
    const float ScrollSpeed = 24;

    [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.Start))]
    [HarmonyPostfix]
    static void ListEveryone(QuickMenuManager __instance)
    {
        // Without an enlarged lobby the game's own slots are enough, so nothing here runs.
        if (!LobbySize.Expanded)
            return;

        var slots = __instance.playerListSlots;
        var panel = __instance.playerListPanel.transform.Find("Image");
        header = panel?.Find("Header")?.GetComponent<TextMeshProUGUI>();
        // Bails out before anything is built if the tab's layout isn't the expected one, or if
        // this list was already added to this panel, so a second Start never nests a second bay.
        if (panel == null || slots.Length == 0 || slots[0].slotContainer == null ||
            panel.Find(ListName) != null) // already set up
        {
            Plugin.Logger.LogWarning("Pause-menu crew list not as expected; extra players get no rows.");
            return;
        }

        // A bay the tab's own art shows through, and a scroll layer inside it that the rows live on:
        // scrolled rows are clipped by the bay.
        var bay = new GameObject(ListName, typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect))
            .GetComponent<RectTransform>();
        bay.GetComponent<Image>().color = Color.clear;
        bay.SetParent(panel, false);
        bay.anchorMin = Vector2.zero;
        bay.anchorMax = Vector2.one;
        bay.offsetMin = new Vector2(0, ListBottom); // lifts the bottom edge
        bay.offsetMax = new Vector2(0, -ListTop);   // and pulls the top edge down

        var layer = new GameObject("Rows", typeof(RectTransform)).GetComponent<RectTransform>();
        layer.SetParent(bay, false);
        layer.anchorMin = new Vector2(0, 1);
        layer.anchorMax = new Vector2(1, 1);
        layer.pivot = new Vector2(0.5f, 1);
        layer.anchoredPosition = Vector2.zero;
        layer.sizeDelta = new Vector2(0, LobbySize.Slots * RowSpacing);
        rows = layer;

        var scroller = bay.GetComponent<ScrollRect>();
        scroller.content = layer;
        scroller.viewport = bay;
        scroller.horizontal = false;
        scroller.movementType = ScrollRect.MovementType.Clamped;
        scroller.scrollSensitivity = ScrollSpeed;

        var originals = slots.Length;
        // The resize replaces the array on the menu, but `slots` still refers to the old one, so
        // the template and `originals` below come from the game's own rows.
        Array.Resize(ref __instance.playerListSlots, LobbySize.Slots);
        // New rows are copied from the last original row, so they inherit its layout and child
        // names.
        var template = originals > 0 ? slots[originals - 1].slotContainer : null;

        for (var i = 0; i < LobbySize.Slots; i++)
        {
            if (i >= originals)
                __instance.playerListSlots[i] = CopyRow(__instance, template, i);

            // Original and copied rows alike move onto the scroll layer so the bay clips them all.
            var row = (RectTransform)__instance.playerListSlots[i].slotContainer.transform;
            row.SetParent(layer, false);
            row.anchorMin = row.anchorMax = new Vector2(0.5f, 1);
            // Rows are stacked from the layer's top, e.g. slot 3 sits at y = -64 - 3 * 64 = -256.
            row.anchoredPosition = new Vector2(row.anchoredPosition.x, -RowTop - i * RowSpacing);
        }
    }

    static PlayerListSlot CopyRow(QuickMenuManager menu, GameObject template, int slot)
    {
        // The copy is made beside the template and moved onto the layer by the caller.
        var copy = UnityEngine.Object.Instantiate(template, template.transform.parent, false);
        copy.name = $"PlayerListSlot ({slot})";
        // Kept hidden until the game marks the slot as used and shows it.
        copy.SetActive(false);

        var row = new PlayerListSlot
        {
            slotContainer = copy,
            usernameHeader = copy.transform.Find("PlayerNameButton/PName").GetComponent<TextMeshProUGUI>(),
            volumeSliderContainer = copy.transform.Find("VoiceVolumeSlider").gameObject,
            volumeSlider = copy.transform.Find("VoiceVolumeSlider/Slider").GetComponent<Slider>(),
            KickUserButton = copy.transform.Find("KickButton").gameObject,
            isConnected = false,
        };

        // wire the host's kick button to the player this row is for, now that the slot is known
        var kick = row.KickUserButton.GetComponent<Button>();
        // A fresh event drops the listeners copied from the template, which would kick the
        // template's player instead of this slot's.
        kick.onClick = new Button.ButtonClickedEvent();
        // The lambda captures this slot's index, so each copied row kicks its own player.
        kick.onClick.AddListener(() => menu.KickUserFromServer(slot));

        var profileButton = copy.transform.Find("ProfileIcon")?.GetComponent<Button>();
        if (profileButton != null)
        {
            profileButton.onClick = new Button.ButtonClickedEvent();
            // The row is captured, so the Steam id is read at click time; nothing opens while it
            // is still zero or Steam is disabled.
            profileButton.onClick.AddListener(() =>
            {
                // the player's Steam profile
                if (!GameNetworkManager.Instance.disableSteam && row.playerSteamId != 0)
                    SteamFriends.OpenUserOverlay((SteamId)row.playerSteamId, "steamid");
            });
        }

        return row;
    }

    [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.Update))]
    [HarmonyPostfix]
    static void CountCrew(QuickMenuManager __instance)
    {
        // Runs every frame, so it does nothing unless the enlarged list was built and the menu is
        // open.
        if (header == null || !LobbySize.Expanded || !__instance.isMenuOpen)
            return;

        // Counts one more than connectedPlayersAmount; zero when no round object exists.
        var connected = StartOfRound.Instance != null ? StartOfRound.Instance.connectedPlayersAmount + 1 : 0;
        var slots = __instance.playerListSlots;

        // Preview rows for slots that no connected player holds.
        for (var slot = 0; slot < Preview.Players && slot < slots.Length; slot++)
        {
            // Preview names never overwrite a row held by a real player.
            if (slots[slot].isConnected) // a real player owns this one now
                continue;
            slots[slot].slotContainer.SetActive(true);
            slots[slot].usernameHeader.text = Preview.Name(slot);
        }

        // With preview players the count shows at least their number.
        header.text = $"CREW: {Mathf.Max(connected, Preview.Players)} / {LobbySize.Slots}";

        // Pack the rows that are shown up the tab, whoever fills them, and size the layer to match.
        if (rows == null)
            return;
        // Hidden rows leave no gap: the n-th shown row takes position n whatever its slot.
        var visible = 0;
        foreach (var row in slots)
        {
            if (row.slotContainer == null || !row.slotContainer.activeSelf)
                continue;
            var rect = (RectTransform)row.slotContainer.transform;
            rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, -RowTop - visible * RowSpacing);
            visible++;
        }

        // The layer grows with the shown rows, e.g. 5 rows give 5 * 64 + 10 = 330, which is what
        // the scroll view clamps against.
        rows.sizeDelta = new Vector2(0, visible * RowSpacing + ListBottom);
    }
}
