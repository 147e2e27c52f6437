using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LateLanding
{
    // The client side of a late landing: a client that joins while the ship is on a moon asks the host
    // for the level, replays the landing with the host's seed and waits in the ship until the moon has
    // caught up with the round.
    [HarmonyPatch]
    internal static class LateJoiner
    {
        // Where the late joiner is kept: its position when the landing was replayed.
        private static Vector3 shipSpot;

        // DetachMoonScrap runs once more this long after the landing was replayed.
        private const float ScrapRecheckDelay = 4f;
        private static float recheckScrapAt = -1f;

        // True while this client waits in the ship for its moon to catch up.
        internal static bool Waiting { get; private set; }

        // Once the host has connected this client, ask it for the moon.
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnPlayerConnectedClientRpc))]
        [HarmonyPostfix]
        private static void AskHost(StartOfRound __instance, ulong clientId)
        {
            // Only a client asks, and only for its own connection: the postfix also runs for other
            // players' connections and on the host, which has nothing to ask.
            if (!__instance.IsServer && clientId == Unity.Netcode.NetworkManager.Singleton.LocalClientId)
                LateNet.SayHello();
        }

        /// <summary>
        /// Applies the host's level info on a late joiner. It returns early if the round or local
        /// player is missing; otherwise it sets Waiting, and Waiting is only cleared by the
        /// snapshot, by Tick or by Reset.
        /// </summary>
        internal static void ApplyLanded(LateNet.LevelInfo info)
        {
            StartOfRound round = StartOfRound.Instance;
            GameNetcodeStuff.PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
            if (round == null || local == null) return;

            // The host's weather state.
            for (int i = 0; i < round.levels.Length && i < info.weathers.Length; i++)
                round.levels[i].currentWeather = (LevelWeatherType)info.weathers[i];

            // Sales and the ship's decor selection.
            Terminal terminal = Object.FindObjectOfType<Terminal>();
            // The host's array replaces the local one as a whole, so its length follows the host's
            // item list.
            terminal.itemSalesPercentages = info.sales;
            var unlockables = round.unlockablesList.unlockables;
            terminal.ShipDecorSelection.Clear();
            // Decor arrives as indexes into unlockablesList; indexes outside this client's list
            // are dropped instead of throwing.
            terminal.ShipDecorSelection.AddRange(
                info.decor.Where(i => i >= 0 && i < unlockables.Count).Select(i => unlockables[i].shopSelectionNode));

            // Replay the landing.
            GameNetworkManager.Instance.gameHasStarted = true;
            // These flags make the local round look landed. They are set before the doors and
            // monitor are touched, which read the landed state.
            round.inShipPhase = false;
            round.shipHasLanded = true;
            round.shipDoorsEnabled = true;
            round.SetPlayerObjectExtrapolate(false);
            // Jumps straight to the landed pose at normalized time 0 instead of playing the
            // descent.
            round.shipAnimatorObject.GetComponent<Animator>().Play("ShipIdleLanded", 0, 0f);
            round.SetShipDoorsClosed(info.hangarDoorsClosed);
            round.shipDoorsAnimator.SetBool("Closed", info.hangarDoorsClosed);
            Object.FindObjectOfType<HangarShipDoor>().SetDoorButtonsEnabled(true);
            // Placed after the ship state is set and before the weather is applied.
            JoinMessageFix.HideSpace(round);
            round.SwitchMapMonitorPurpose(false);

            // The weather effect of the current level.
            LevelWeatherType weather = round.currentLevel.currentWeather;
            // The weather comes from currentLevel, which the loop above has just overwritten with
            // the host's value for each level.
            TimeOfDay.Instance.currentLevelWeather = weather;
            if (weather != LevelWeatherType.None)
            {
                // The effects array is indexed by the weather's enum value, so the array has to
                // follow the enum's order.
                WeatherEffect effect = TimeOfDay.Instance.effects[(int)weather];
                effect.effectEnabled = true;
                if (effect.effectPermanentObject != null) effect.effectPermanentObject.SetActive(true);
            }

            // The host's clock.
            TimeOfDay.Instance.globalTime = info.globalTime;
            // The clock only runs on levels with time; elsewhere globalTime is set but does not
            // move.
            if (round.currentLevel.planetHasTime)
            {
                TimeOfDay.Instance.currentDayTimeStarted = true;
                TimeOfDay.Instance.movingGlobalTimeForward = true;
            }

            // The lever is pulled while the ship is landed.
            StartMatchLever lever = Object.FindObjectOfType<StartMatchLever>();
            lever.leverHasBeenPulled = true;
            // The lever is left ready to push back, so the late joiner can start a take-off like
            // the crew.
            lever.triggerScript.animationString = "SA_PushLeverBack";
            lever.triggerScript.interactable = true;

            // Recounts the living players now that the local player counts as landed.
            JoinMessageFix.RecountLiving(round);
            DetachMoonScrap(round);
            // The check runs once more after the delay. For example, a landing replayed at
            // Time.time 100 checks again at 104, since scrap can still be placed after the first
            // pass.
            recheckScrapAt = Time.time + ScrapRecheckDelay;
            // The position saved here is where Tick sends the player back to while waiting.
            shipSpot = local.transform.position;
            Waiting = true;
            HUDManager.Instance.DisplayTip("Late Landing", "You landed late. Hang on in the ship while the moon catches up...", false, false, "LC_Tip1");
            Plugin.Logger.LogInfo($"Joined while landed on {round.currentLevel.PlanetName} ({weather}); rebuilding the moon.");

            // If the rebuild throws, this client waits in the ship for the next round.
            try {
                // Waiting is already true at this point, so a throw leaves the player in the ship
                // and CouldNotMatch tells the host.
                MoonRebuild.Start(info);
            } catch (System.Exception failure) {
                Plugin.Logger.LogError($"Couldn't rebuild the moon: {failure}");
                MoonRebuild.Reset();
                CouldNotMatch();
            }
        }

        // The host's account of the round: once applied, the late joiner plays.
        internal static void ApplySnapshot(MoonSnapshot snapshot)
        {
            // A snapshot that comes after the wait ended, or with no landing replayed, is ignored.
            if (!Waiting) return;
            // The snapshot is applied before Waiting is cleared, so the damage and death guards
            // stay on while the state is rebuilt.
            snapshot.Apply();

            Waiting = false;
            HideLoading();
            HUDManager.Instance.DisplayTip("Late Landing", "You landed with the crew. Go get some scrap!", false, false, "LC_Tip1");
            Plugin.Logger.LogInfo($"Caught up with the round: {snapshot.players.Count} players, {snapshot.enemies.Count} monsters, {snapshot.webs.Count} webs, {snapshot.doors.Count} doors, {snapshot.scrap.Count} scrap. Playing.");

            // SayReady(true) goes to the host only once the player plays; the host passes it on to
            // the other clients.
            LateNet.SayReady(true);
        }

        // The moon couldn't be rebuilt for this client: it waits in the ship until the crew takes off.
        internal static void CouldNotMatch()
        {
            // Waiting stays true: the player is still held in the ship and protected until the
            // ship phase returns.
            HideLoading();
            HUDManager.Instance.DisplayTip("Late Landing", "This moon couldn't be matched for you. Wait in the ship: you'll join the crew when it takes off.", true, false, "LC_Tip1");

            LateNet.SayReady(false);
        }

        private static void HideLoading()
        {
            HUDManager.Instance.loadingText.enabled = false;
            HUDManager.Instance.LoadingScreen.SetBool("IsLoading", false);
        }

        // Scrap parented to the ship but lying outside the ship's bounds belongs to the moon: it goes to
        // the spawned scrap container and no longer counts as being in the ship.
        private static void DetachMoonScrap(StartOfRound round)
        {
            // The bounds are read once; items are tested by position against them.
            Bounds ship = round.shipBounds.bounds;
            Transform box = RoundManager.Instance.spawnedScrapContainer;
            foreach (GrabbableObject item in Object.FindObjectsOfType<GrabbableObject>())
            {
                // Only items parented to the elevator and lying outside the ship bounds are moved;
                // items in the ship and moon items elsewhere are left alone.
                if (item.transform.parent != round.elevatorTransform || ship.Contains(item.transform.position)) continue;
                item.transform.SetParent(box);
                item.isInElevator = false;
                item.isInShipRoom = false;
                // Once detached, the scrap no longer counts as kept in the ship through rounds.
                item.scrapPersistedThroughRounds = false;
            }
        }

        // Holds a late joiner in the ship while the moon catches up.
        internal static void Tick()
        {
            if (!Waiting) return;
            StartOfRound round = StartOfRound.Instance;
            GameNetcodeStuff.PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
            // Waiting ends on its own when the round is gone or the ship is back in orbit, so
            // leaving never leaves the flag stuck.
            if (round == null || local == null || round.inShipPhase)
            {
                Waiting = false;
                MoonRebuild.Reset();
                return;
            }

            MoonRebuild.Tick();

            // A value of -1 means no recheck is pending, and the recheck fires only once.
            if (recheckScrapAt > 0f && Time.time >= recheckScrapAt)
            {
                recheckScrapAt = -1f;
                DetachMoonScrap(round);
            }

            // Only a live, controlled player outside the ship room is pulled back, and only while
            // the ship isn't leaving, so the take-off isn't blocked.
            if (local.isPlayerControlled && !local.isPlayerDead && !local.isInHangarShipRoom && !round.shipIsLeaving)
            {
                local.TeleportPlayer(shipSpot);
                HUDManager.Instance.DisplayTip("Late Landing", "Stay in the ship until it takes off.", false, false, "LC_Tip1");
            }
        }

        internal static void Reset()
        {
            Waiting = false;
            MoonRebuild.Reset();
        }

        // On a client, a Ghost Girl changes owner only while the ship is landed.
        [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.ChangeOwnershipOfEnemy))]
        [HarmonyPrefix]
        private static bool KeepGhostGirlsVictim(EnemyAI __instance) =>
            __instance is not DressGirlAI || __instance.IsServer ||
            StartOfRound.Instance == null || StartOfRound.Instance.shipHasLanded;

        // The local player takes no damage while waiting.
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
        [HarmonyPrefix]
        private static bool NoDamageWhileWaiting(PlayerControllerB __instance) =>
            !Waiting || !__instance.IsOwner;

        // The local player doesn't die while waiting, unless the ship is leaving.
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
        [HarmonyPrefix]
        private static bool NoDeathWhileWaiting(PlayerControllerB __instance) =>
            !Waiting || !__instance.IsOwner || StartOfRound.Instance.shipIsLeaving;
    }
}
