using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LateLanding
{
    /// <summary>
    /// Harmony patches and state for the client that joins while the host's ship is landed.
    /// Everything here acts only on the local player.
    /// </summary>
    [HarmonyPatch]
    internal static class LateJoiner
    {
        // True between being told "you've landed" and being told the round is
        // caught up. While true the local player can't be hurt or killed.
        internal static bool Waiting { get; private set; }

        // After giving up while the round's description was still on its way, it is
        // still applied when it arrives.
        private static bool snapshotStillWelcome;

        // Once we've landed, look for stray moon scrap in the ship once more a few
        // seconds later.
        private static float recheckScrapAt = -1f;
        private const float ScrapRecheckDelay = 4f;

        /// <summary>
        /// This RPC runs on every client for every connection. Only a non-host client hearing about
        /// its own connection says hello, so each joiner asks exactly once.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnPlayerConnectedClientRpc))]
        [HarmonyPostfix]
        private static void AskHost(StartOfRound __instance, ulong clientId)
        {
            if (!__instance.IsServer && clientId == NetworkManager.Singleton.LocalClientId)
                LateNet.SayHello();
        }

        // The host's ship is on a moon and we're still up here.
        internal static void ApplyLanded(LateNet.LevelInfo info)
        {
            var round = StartOfRound.Instance;
            var me = GameNetworkManager.Instance.localPlayerController;
            if (round == null || me == null) return;

            // The weather the host has for each moon.
            var terminal = Object.FindObjectOfType<Terminal>();
            var levels = round.levels;
            // Bounded by both lengths, so moons beyond either list keep their local weather rather
            // than throwing.
            for (int i = 0; i < levels.Length && i < info.weathers.Length; i++)
                levels[i].currentWeather = (LevelWeatherType)info.weathers[i];

            // The store discount the host has rolled.
            terminal.itemSalesPercentages = info.sales;

            // What's on display in the ship: the host's order.
            var unlockables = round.unlockablesList.unlockables;
            terminal.ShipDecorSelection.Clear();
            // Indices outside the local unlockables list are dropped rather than throwing.
            terminal.ShipDecorSelection.AddRange(info.decor
                .Where(i => i >= 0 && i < unlockables.Count)
                .Select(i => unlockables[i].shopSelectionNode));

            GameNetworkManager.Instance.gameHasStarted = true;

            // We arrive aboard the landed ship. No lever trip.
            round.inShipPhase = false;
            round.shipHasLanded = true;
            round.shipDoorsEnabled = true;
            round.SetPlayerObjectExtrapolate(false);

            // Playing the landed idle state at time 0 jumps the ship straight to its landed pose.
            round.shipAnimatorObject.GetComponent<Animator>().Play("ShipIdleLanded", 0, 0f);
            // Both the round's door state and the door animator's bool are set, so the two agree.
            round.SetShipDoorsClosed(info.hangarDoorsClosed);
            round.shipDoorsAnimator.SetBool("Closed", info.hangarDoorsClosed);
            Object.FindObjectOfType<HangarShipDoor>().SetDoorButtonsEnabled(true);

            JoinMessageFix.HideSpace(round);
            round.SwitchMapMonitorPurpose(false);

            // The moon's weather takes over the sky, and the host's clock runs on
            // from where it is now.
            var weather = round.currentLevel.currentWeather;
            TimeOfDay.Instance.currentLevelWeather = weather;
            if (weather != LevelWeatherType.None)
            {
                // Effects are indexed by the weather's numeric value; None has no effect to
                // enable.
                var effect = TimeOfDay.Instance.effects[(int)weather];
                effect.effectEnabled = true;
                if (effect.effectPermanentObject != null)
                    effect.effectPermanentObject.SetActive(true);
            }

            TimeOfDay.Instance.globalTime = info.globalTime;
            // The host's clock is always copied, but it only runs on moons that have time.
            if (round.currentLevel.planetHasTime)
            {
                TimeOfDay.Instance.currentDayTimeStarted = true;
                TimeOfDay.Instance.movingGlobalTimeForward = true;
            }

            // The lever's state doesn't cross over, so set it to match the round we joined.
            var lever = Object.FindObjectOfType<StartMatchLever>();
            lever.leverHasBeenPulled = true;
            lever.triggerScript.animationString = "SA_PushLeverBack";
            lever.triggerScript.interactable = true;

            JoinMessageFix.RecountLiving(round);

            // Moon scrap parented to the ship but lying outside it goes back to the moon.
            DetachMoonScrap(round);
            // One extra pass a few seconds later. Tick runs it once and then sets the time back to
            // -1.
            recheckScrapAt = Time.time + ScrapRecheckDelay;

            // Waiting must be true before MoonRebuild.Start. If Start throws, GiveUp copies
            // Waiting into snapshotStillWelcome, so a snapshot arriving later is still applied.
            Waiting = true;
            snapshotStillWelcome = false;
            Plugin.Logger.LogInfo($"LATELANDING: joined while landed on {round.currentLevel.PlanetName} ({weather}); catching up with the host's moon.");

            try
            {
                MoonRebuild.Start(info);
            }
            catch (System.Exception e)
            {
                // If the rebuilding itself won't start, don't leave this client waiting.
                Plugin.Logger.LogError($"LATELANDING: couldn't start rebuilding the moon: {e}");
                MoonRebuild.Reset();
                GiveUp("the rebuild couldn't start (error above)", false);
            }
        }

        // The host's description of the round has arrived; make ourselves match it.
        internal static void ApplySnapshot(MoonSnapshot snapshot)
        {
            // Accepted while waiting, or once after giving up. Clearing the flag means only one
            // late snapshot is ever applied.
            if (!Waiting && !snapshotStillWelcome) return;   // a description from the round we left
            bool alreadyGaveUp = !Waiting;
            snapshotStillWelcome = false;

            snapshot.Apply();
            Plugin.Logger.LogInfo($"LATELANDING: caught up with the round: {snapshot.players.Count} players, {snapshot.enemies.Count} monsters, {snapshot.webs.Count} webs, {snapshot.doors.Count} doors, {snapshot.scrap.Count} scrap. Playing.");

            // GiveUp has already hidden the loading screen and sent Ready(false). Only the state
            // is applied, and no second Ready is sent.
            if (alreadyGaveUp) return;   // we already gave up and told the host

            Waiting = false;
            MoonRebuild.Done();
            HideLoading();
            HUDManager.Instance.DisplayTip("Late Landing", "You landed with the crew. Go get some scrap!", false, false, "LC_Tip1");
            LateNet.SayReady(true);
        }

        // We couldn't fully catch up. Don't leave this client waiting; say so and play.
        internal static void GiveUp(string why, bool rejoin)
        {
            Plugin.Logger.LogWarning($"LATELANDING: couldn't fully catch up with the host's moon: {why}. Playing anyway.");
            // Must read Waiting before it is cleared. Giving up when not waiting leaves no late
            // snapshot welcome.
            snapshotStillWelcome = Waiting;   // the round's description may still be on its way
            Waiting = false;
            MoonRebuild.Done();
            HideLoading();
            HUDManager.Instance.DisplayTip("Late Landing",
                rejoin ? "The moon didn't load for you. Leave and join again to land with the crew."
                       : "You landed with the crew. (Not everything could be synced for you.)",
                rejoin, false, "LC_Tip1");
            LateNet.SayReady(false);
        }

        // Build the host's current moon again, unless we're already catching up.
        internal static bool Resync()
        {
            // Refuses while already catching up, or when MoonRebuild declines. Waiting is set only
            // when the rebuild actually starts.
            if (Waiting || !MoonRebuild.Resync()) return false;
            Waiting = true;
            return true;
        }

        private static void HideLoading()
        {
            HUDManager.Instance.loadingText.enabled = false;
            HUDManager.Instance.LoadingScreen.SetBool("IsLoading", false);
        }

        // Scrap parented to the ship but lying outside its bounds goes back to the
        // moon's scrap container and no longer counts as in the ship.
        private static void DetachMoonScrap(StartOfRound round)
        {
            var ship = round.shipBounds.bounds;
            var container = RoundManager.Instance.spawnedScrapContainer;
            foreach (var item in Object.FindObjectsOfType<GrabbableObject>())
            {
                // Only items parented directly to the elevator are checked. Items inside the
                // ship's bounds stay.
                if (item.transform.parent != round.elevatorTransform) continue;
                if (ship.Contains(item.transform.position)) continue;

                // Keeps the world position, so the item stays where it lies.
                item.transform.SetParent(container, true);
                item.isInElevator = false;
                item.isInShipRoom = false;
                item.scrapPersistedThroughRounds = false;
            }
        }

        internal static void Tick()
        {
            var round = StartOfRound.Instance;
            // Returning to orbit closes the late-snapshot window even when not waiting.
            if (round != null && round.inShipPhase)
                snapshotStillWelcome = false;

            if (!Waiting) return;

            var me = GameNetworkManager.Instance.localPlayerController;
            // The round ended or went back to orbit. Waiting ends without sending Ready, and
            // invulnerability ends with it.
            if (round == null || me == null || round.inShipPhase)
            {
                Waiting = false;   // the round moved on without us; no catch-up to do
                MoonRebuild.Reset();
                return;
            }

            MoonRebuild.Tick();

            if (recheckScrapAt > 0f && Time.time >= recheckScrapAt)
            {
                recheckScrapAt = -1f;
                DetachMoonScrap(round);
            }
        }

        internal static void Reset()
        {
            Waiting = false;
            snapshotStillWelcome = false;
            MoonRebuild.Reset();
        }

        // On a client whose ship hasn't landed, the ghost girl doesn't change owner.
        [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.ChangeOwnershipOfEnemy))]
        [HarmonyPrefix]
        private static bool KeepGhostGirlsVictim(EnemyAI __instance)
        {
            // Returning false skips the ownership change. This happens only for a ghost girl on a
            // non-host client whose ship hasn't landed.
            return !(__instance is DressGirlAI)
                || __instance.IsServer
                || StartOfRound.Instance == null
                || StartOfRound.Instance.shipHasLanded;
        }

        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
        [HarmonyPrefix]
        private static bool NoDamageWhileWaiting(PlayerControllerB __instance)
        {
            // Only the locally owned player is shielded. Damage calls for other players' objects
            // run as usual.
            return !Waiting || !__instance.IsOwner;
        }

        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
        [HarmonyPrefix]
        private static bool NoDeathWhileWaiting(PlayerControllerB __instance)
        {
            // Death is still allowed once the ship is leaving, so a waiting player isn't left
            // alive on a departing moon.
            return !Waiting || !__instance.IsOwner || StartOfRound.Instance.shipIsLeaving;
        }
    }
}
