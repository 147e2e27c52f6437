/*
 * Drives the player-slot expansion from the outside: each test starts from a freshly hosted round
 * sized by the default setting of eight, seats clients 1, 2, … with GameScene.Join, and moves time
 * on with Frames.Run or Host.RunSeconds. It then asserts on bodies, arrays, refusal reasons, log
 * lines and menu objects. A setting is changed only inside Host.With, and a test that needs the
 * new value starts a round or opens a menu inside that block. Sent and Record capture an RPC's
 * arguments through a temporary Harmony prefix. Found builds Steam lobbies whose ids come from the
 * shared counter nextLobby.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using ExtraHeads;
using ExtraHeads.Cosmetics;
using GameNetcodeStuff;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class ExtraHeadsTests
    {
        /// <summary>
        /// Static, so lobbies from every test get distinct ids: the first Found call uses 2^40, and
        /// each call adds one.
        /// </summary>
        private static ulong nextLobby = 1UL << 40;
        /// <summary>
        /// Holds the argument array from the last call Record saw. Sent returns its first element,
        /// so if send never reaches the patched method, the value left by an earlier call comes
        /// back; if no call ever ran, it throws on null.
        /// </summary>
        private static object[] sent;

        /// <summary>
        /// xUnit makes a new instance for each test, so every test begins with a round that
        /// Host.NewRound builds from the current settings.
        /// </summary>
        public ExtraHeadsTests()
        {
            Host.NewRound();
        }

        private static StartOfRound Round => StartOfRound.Instance;

        private static GameNetworkManager Network => GameNetworkManager.Instance;

        private static HUDManager Hud => HUDManager.Instance;

        private static BepInEx.Configuration.ConfigEntry<int> Size => ExtraHeads.Plugin.BoundConfig.LobbySize;

        private static BepInEx.Configuration.ConfigEntry<string> Wearing => ExtraHeads.Plugin.BoundConfig.Wearing;

        // Clients 1 to n join in turn; the last one's player.
        private static PlayerControllerB Seat(int clients)
        {
            // Stays null when clients is 0, since the loop doesn't run, or when the last Join
            // finds no seat. Ids start at 1 because Netcode gives the host client id 0.
            PlayerControllerB last = null;
            for (ulong id = 1; id <= (ulong)clients; id++)
            {
                last = GameScene.Join(id);
            }
            return last;
        }

        /// <summary>
        /// Connection data is the text as ASCII bytes. Its first field is the game version (a 2
        /// draws the game's own refusal), and the ExtraHeads tag carries the mod version and the
        /// lobby size the joiner expects, as in "1,2,ExtraHeads:1.0.1:4".
        /// </summary>
        private static NetworkManager.ConnectionApprovalResponse Connect(ulong clientId, string data)
            => NetworkManager.Singleton.ConnectClient(clientId, Encoding.ASCII.GetBytes(data));

        // A lobby on Steam as its host made it, with this many members in it.
        private static Lobby Found(int maxMembers, int members, string stamp)
        {
            var lobby = new Lobby(nextLobby++) { MaxMembers = maxMembers };
            // The game-version key always matches, so only the stamp and the member counts vary
            // between lobbies; a null stamp leaves the lobby without the mod's key.
            lobby.SetData("vers", Network.gameVersionNum.ToString());
            if (stamp != null)
            {
                lobby.SetData(Joining.LobbyKey, stamp);
            }
            // Each Join adds one member, so members equal to maxMembers gives a full lobby, as
            // Found(6, 6, ...) does.
            for (int i = 0; i < members; i++)
            {
                lobby.Join();
            }
            return lobby;
        }

        // The first argument of the RPC that `send` makes, as it goes out.
        private static T Sent<T>(Type type, string rpc, Action send)
        {
            // The prefix gets __args, Harmony's array of the call's arguments, and runs before the
            // original, which still runs. UnpatchAll with this id in finally removes only this
            // prefix, leaving the plugin's own patches on the method even if send throws.
            var harmony = new Harmony("Tests.Sent");
            harmony.Patch(AccessTools.Method(type, rpc), prefix: new HarmonyMethod(typeof(ExtraHeadsTests), nameof(Record)));
            try
            {
                send();
            }
            finally
            {
                harmony.UnpatchAll(harmony.Id);
            }
            // The cast throws if the first argument isn't a T.
            return (T)sent[0];
        }

        /// <summary>
        /// Harmony fills a parameter by its name __args; a void prefix never skips the original.
        /// </summary>
        private static void Record(object[] __args) => sent = __args;

        [Fact]
        public void HostingTakesTheLobbySizeForTheLimitTheSlotsAndTheStampedSteamLobby()
        {
            // With no joiner, the default size of eight already sets the game's player limit, the
            // slot arrays and the Steam lobby, which carries the mod version under the
            // "extraheads" key.
            Assert.Equal(8, Network.maxAllowedPlayers);
            Assert.Equal(8, Round.allPlayerScripts.Length);
            Lobby lobby = Network.currentLobby.Value;
            Assert.Equal(8, lobby.MaxMembers);
            Assert.Equal("1.0.1", lobby.GetData("extraheads"));
        }

        [Fact]
        public void LobbySizeKeepsTheGamesFourBodiesBelowFourAndStopsAtSixteen()
        {
            // A size of two still builds the game's four bodies but caps the lobby: host plus
            // client 1 makes two, so client 2 is refused although slots 2 and 3 exist.
            Host.With(Size, 2, () =>
            {
                Host.NewRound();
                Assert.Equal(2, Network.currentLobby.Value.MaxMembers);
                Assert.Equal(4, Round.allPlayerScripts.Length);
                Assert.NotNull(GameScene.Join(1));
                Assert.Equal("No seat is free.", Connect(2, "1,2,ExtraHeads:1.0.1:4").Reason);
            });
            // On the joining side, a lobby made for 20 is accepted, and both the limit and the
            // slot count stop at 16.
            GameScene.Menu();
            Assert.True(Network.LobbyDataIsJoinable(Found(20, 1, "1.0.1")));
            Assert.Equal((16, 16), (LobbySize.Limit, LobbySize.Slots));
        }

        [Fact]
        public void JoinerTakesAStampedLobbysSizeAndTagsItsConnectionOrIsToldWhyNot()
        {
            MenuManager menu = GameScene.Menu();
            Frames.Run(1);
            // Five members: full for the game's four, not for a lobby of twelve.
            Assert.True(Network.LobbyDataIsJoinable(Found(12, 5, "1.0.1")));
            Assert.Equal(12, LobbySize.Slots);
            // The tag written into the connection data takes its size, 12, from the lobby just
            // accepted.
            Network.SetConnectionDataBeforeConnecting();
            Assert.EndsWith(",ExtraHeads:1.0.1:12", Encoding.ASCII.GetString(NetworkManager.Singleton.NetworkConfig.ConnectionData));

            // Each refused lobby writes its reason into the menu's loading text and leaves Slots
            // at the 12 of the last accepted lobby. Six of six is full, an unstamped lobby over
            // four counts as another mod's, and an older stamp names both versions.
            Assert.False(Network.LobbyDataIsJoinable(Found(6, 6, "1.0.1")));
            Assert.Equal("That lobby has no room.", menu.loadingText.text);
            Assert.False(Network.LobbyDataIsJoinable(Found(8, 1, null)));
            Assert.Equal("This lobby uses a different player-count mod, not Extra Heads.", menu.loadingText.text);
            Assert.False(Network.LobbyDataIsJoinable(Found(8, 1, "1.0.0")));
            Assert.Equal("The host has Extra Heads 1.0.0; you have 1.0.1.", menu.loadingText.text);
            Assert.Equal(12, LobbySize.Slots);

            // An unstamped lobby of four is an unmodded lobby, so it is joined and Slots drops to
            // 4.
            Assert.True(Network.LobbyDataIsJoinable(Found(4, 1, null)));
            Assert.Equal(4, LobbySize.Slots);
        }

        [Fact]
        public void HostLetsJoinersInUpToItsLimit()
        {
            // The host plus clients 1 to 7 fill all eight seats, the last in slot 7, so client 8
            // finds no seat, either through Join or through a direct connection.
            Assert.Same(Round.allPlayerScripts[7], Seat(7));
            Assert.Null(GameScene.Join(8));
            Assert.Equal("No seat is free.", Connect(8, "1,8,ExtraHeads:1.0.1:8").Reason);
        }

        [Fact]
        public void HostRefusesAnUntaggedMismatchedOrWrongSizedJoinerWithTheReason()
        {
            // Without a tag, a joiner is refused only because this lobby holds more than four. A
            // tag with another mod version names both versions. A wrong or missing size gets the
            // short reason EXTRAHEADS_SIZE:8, which carries the host's size.
            Assert.Equal("This lobby holds 8 players and needs the Extra Heads mod.", Connect(1, "1,1").Reason);
            Assert.Equal("ExtraCompany version mismatch: the host has 1.0.1, you have 0.9.", Connect(1, "1,1,ExtraHeads:0.9:8").Reason);
            Assert.Equal("EXTRAHEADS_SIZE:8", Connect(1, "1,1,ExtraHeads:1.0.1:4").Reason);
            Assert.Equal("EXTRAHEADS_SIZE:8", Connect(1, "1,1,ExtraHeads:1.0.1").Reason);
            // The game's own refusal stands as it gave it.
            Assert.StartsWith("Version 2 can't join", Connect(1, "2,1,ExtraHeads:1.0.1:8").Reason);
            // Only an exact tag, mod 1.0.1 with size 8, is approved.
            Assert.True(Connect(1, "1,1,ExtraHeads:1.0.1:8").Approved);

            // A joiner without the mod is welcome in a lobby of four.
            Host.With(Size, 4, () =>
            {
                Host.NewRound();
                Assert.True(Connect(1, "1,1").Approved);
            });
        }

        [Fact]
        public void JoinerToldTheHostsSizeTakesItAndJoinsAgainOnLanOrIsAskedToOnSteam()
        {
            // Client 5 is refused with the host's size. On the menu side, a plain lobby of four
            // then sets Slots to 4 before the disapproval arrives as client 5, so the switch to 8
            // comes from that refusal.
            Assert.Equal("EXTRAHEADS_SIZE:8", Connect(5, "1,5,ExtraHeads:1.0.1:4").Reason);
            MenuManager menu = GameScene.Menu();
            Frames.Run(1);
            Network.LobbyDataIsJoinable(Found(4, 1, null));
            NetworkManager.Singleton.PlayAs(5);
            Network.OnLocalClientConnectionDisapproved(5);
            Assert.Equal(8, LobbySize.Slots);
            // The game's own disconnect message is emptied, and the menu asks for a second join
            // instead.
            Assert.Equal("", Network.disconnectionReasonMessage);
            Assert.Equal("The lobby now holds 8 players. Join again.", menu.loadingText.text);

            // With Steam off, as on LAN, the disapproved client reconnects by itself more than 0.9
            // s later and before 1.1 s have passed. The finally block turns Steam back on so later
            // tests don't inherit the change.
            Network.disableSteam = true;
            try
            {
                Network.OnLocalClientConnectionDisapproved(5);
                Host.RunSeconds(0.9f);
                Assert.False(NetworkManager.Singleton.IsClient);
                Host.RunSeconds(0.2f);
                Assert.True(NetworkManager.Singleton.IsClient);
                Assert.Equal("Connecting to server...", menu.loadingText.text);
            }
            finally
            {
                Network.disableSteam = false;
            }
        }

        [Fact]
        public void SlotsBeyondFourGetBodiesStatsSpawnSpotsAndRadarTargets()
        {
            // Slot 5 is the sixth of eight: its body, client id, stats up to index 7, scene-placed
            // network object, radar target and nearByPlayers array all exist for it.
            GameObject body = Round.allPlayerObjects[5];
            PlayerControllerB sixth = Round.allPlayerScripts[5];
            Assert.Equal("Player (5)", body.name);
            Assert.Equal(5UL, sixth.playerClientId);
            Assert.NotNull(Round.gameStats.allPlayerStats[7]);
            // The scene-placed id for a slot is a fixed base plus 32 per slot, so slot 5's is the
            // base plus 160.
            Assert.Same(body.GetComponentsInChildren<NetworkObject>(true)[0],
                NetworkManager.Singleton.SceneManager.ScenePlacedObject(0x45480000 + 5 * 32, body.scene.handle));
            Assert.Contains(Round.mapScreen.radarTargets, target => target.transform == sixth.transform);
            // nearByPlayers is private, so it is read through Traverse; its length follows the
            // lobby size of eight.
            Assert.Equal(8, Traverse.Create(sixth).Field<Collider[]>("nearByPlayers").Value.Length);

            // Slot 5 stands 0.7 m to the right of slot 1's spot, where it is brought back each day.
            Transform spot = Round.playerSpawnPositions[5];
            Assert.Equal("ExtraHeads spawn 5", spot.name);
            // Compared to three decimal places.
            Assert.Equal(0.7f, Vector3.Distance(spot.position, Round.playerSpawnPositions[1].position), 3);
            Assert.Same(sixth, Seat(5));
            // Reviving puts the seated slot-5 player back on its own spot.
            Round.ReviveDeadPlayers();
            Assert.Equal(spot.position, sixth.transform.position);

            // A seat with no spot of its own stands above the first.
            Vector3 fallback = (Vector3)AccessTools.Method(typeof(StartOfRound), "GetPlayerSpawnPosition").Invoke(Round, new object[] { 12, false });
            // GetPlayerSpawnPosition is private, so it is called by reflection. Seat 12 lies past
            // the eight spots, and the answer is spot 0 raised 0.5 m.
            Assert.Equal(Round.playerSpawnPositions[0].position + Vector3.up * 0.5f, fallback);
        }

        [Fact]
        public void EmptySeatsAreSwitchedOffAndComeBackWhenTaken()
        {
            // After ten frames, the unseated slot 6 has its camera flagged off and its model,
            // controller and animator disabled, while the player component itself stays enabled.
            Frames.Run(10);
            PlayerControllerB seventh = Round.allPlayerScripts[6];
            Assert.True(seventh.isCameraDisabled);
            Assert.False(seventh.thisPlayerModel.enabled);
            Assert.False(seventh.thisController.enabled);
            Assert.False(seventh.playerBodyAnimator.enabled);
            Assert.True(seventh.enabled);
            // Its Update and LateUpdate don't run: its voice stays where it was.
            Transform voice = seventh.currentVoiceChatIngameSettings.transform;
            // The teleport moves the gameplay camera to (30, 0, 30). One frame later the voice
            // object is still elsewhere, and it matches the camera only after client 6 takes the
            // seat.
            seventh.TeleportPlayer(new Vector3(30f, 0f, 30f));
            Frames.Run(1);
            Assert.NotEqual(seventh.gameplayCamera.transform.position, voice.position);

            Seat(6);
            Frames.Run(1);
            Assert.Equal(seventh.gameplayCamera.transform.position, voice.position);
            Assert.True(seventh.thisPlayerModel.enabled);
            Assert.True(seventh.thisController.enabled);
            Assert.True(seventh.playerBodyAnimator.enabled);

            // When client 6 leaves, one frame switches the animator off again.
            NetworkManager.Singleton.DisconnectClient(6);
            Frames.Run(1);
            Assert.False(seventh.playerBodyAnimator.enabled);
        }

        [Fact]
        public void TheGamesFourSeatLoopsCoverEverySlot()
        {
            // Slot 5 gets its Steam id and a connected row in the pause menu; clients 6 and 7 fill
            // the rows past the game's four.
            PlayerControllerB sixth = Seat(5);
            Assert.Same(Round.allPlayerScripts[5], sixth);
            Assert.Equal(GameScene.SteamIdOf(5), sixth.playerSteamId);
            QuickMenuManager menu = UnityEngine.Object.FindObjectOfType<QuickMenuManager>();
            Assert.True(menu.playerListSlots[5].isConnected);
            GameScene.Join(6);
            GameScene.Join(7);
            Assert.True(menu.playerListSlots[7].isConnected);

            sixth.currentSuitID = 3;
            // Sent captures the array the server RPC passes to the client RPC. Index 5 carries
            // slot 5's suit, 3, so the array runs past the game's four entries.
            Assert.Equal(3, Sent<int[]>(typeof(StartOfRound), nameof(StartOfRound.SyncShipUnlockablesClientRpc), Round.SyncShipUnlockablesServerRpc)[5]);
            // Receiving an array with 2 at index 5 gives slot 5 suit 2; levels go out the same
            // way.
            Round.SyncShipUnlockablesClientRpc(new[] { 0, 0, 0, 0, 0, 2, 0, 0 });
            Assert.Equal(2, sixth.currentSuitID);
            sixth.playerLevelNumber = 4;
            Assert.Equal(4, Sent<int[]>(typeof(HUDManager), nameof(HUDManager.SyncAllPlayerLevelsClientRpc), () => HUDManager.Instance.SyncAllPlayerLevelsServerRpc())[5]);

            // The [playerNum5] placeholder becomes slot 5's name, Player #5.
            HUDManager.Instance.AddChatMessage("[playerNum5] is here");
            Assert.Contains("Player #5 is here", HUDManager.Instance.chatText.text);

            // The results screen fills the rows it has.
            HUDManager.Instance.FillEndGameStats(Round.gameStats);
            // Row 3 still shows slot 3's name after the fill with eight players.
            Assert.Equal(Round.allPlayerScripts[3].playerUsername, HUDManager.Instance.statsUIElements.playerNamesText[3].text);

            // Kicking takes two calls, pick then confirm; afterwards slot 5 is no longer
            // controlled.
            menu.KickUserFromServer(5);
            menu.ConfirmKickUserFromServer();
            Assert.False(sixth.isPlayerControlled);
        }

        [Fact]
        public void NearnessCountsEveryControlledPlayer()
        {
            PlayerControllerB host = Network.localPlayerController;
            PlayerControllerB sixth = Seat(5);
            // The host goes to (50, 0, 50) and slot 5 one metre to its right: a radius of 1.5
            // counts it, and a radius of 1 doesn't.
            host.TeleportPlayer(new Vector3(50f, 0f, 50f));
            sixth.TeleportPlayer(host.transform.position + Vector3.right);
            Assert.True(host.NearOtherPlayers(checkRadius: 1.5f));
            Assert.False(host.NearOtherPlayers(checkRadius: 1f));
        }

        [Fact]
        public void MonstersAndTheTeleporterReachEverySlot()
        {
            PlayerControllerB seventh = Seat(6);
            // Client 1 leaves, so seat 6 lies past the count of connected players.
            NetworkManager.Singleton.DisconnectClient(1);
            // Only seat 6 is in the building with the monsters, in front of them.
            seventh.isInsideFactory = true;
            seventh.TeleportPlayer(new Vector3(0f, 0f, 10f));
            // Each monster is a bare object at the origin except the coil, placed at z = 20, so
            // seat 6 at z = 10 stands between it and the origin.
            T Monster<T>() where T : EnemyAI => new GameObject(typeof(T).Name).AddComponent<T>();
            var giant = Monster<ForestGiantAI>();
            var fox = Monster<BushWolfEnemy>();
            var coil = Monster<SpringManAI>();
            coil.transform.position = new Vector3(0f, 0f, 20f);
            var butler = Monster<ButlerEnemyAI>();
            var blob = Monster<BlobAI>();
            var crawler = Monster<CrawlerAI>();
            var girl = Monster<DressGirlAI>();
            var dweller = Monster<CaveDwellerAI>();
            Frames.Run(1);

            // Each lookup returns seat 6, because it is the only player inside the building.
            Assert.Same(seventh, giant.GetClosestPlayer());
            Assert.True(giant.TargetClosestPlayer());
            Assert.Same(seventh, giant.targetPlayer);
            Assert.Same(seventh, fox.GetClosestPlayerToNest());
            Assert.True(coil.stoppingMovement);
            // These monsters' per-player arrays are sized to the lobby's eight seats, and the
            // teleporter's list of who is being teleported holds eight -1 entries.
            Assert.Equal(8, giant.playerStealthMeters.Length);
            Assert.Equal(new[] { 8, 8, 8 }, new[] { butler.seenPlayers.Length, butler.timeSinceSeeingPlayers.Length, butler.lastSeenPlayerPositions.Length });
            Assert.Equal(8, blob.playerTouchTimers.Length);
            Assert.Equal(8, crawler.timeSincePlayerHit.Length);
            int[] teleporting = Traverse.Create(UnityEngine.Object.FindObjectOfType<ShipTeleporter>()).Field<int[]>("playersBeingTeleported").Value;
            Assert.Equal(Enumerable.Repeat(-1, 8), teleporting);

            // The expected average takes every controlled player, at whatever index.
            PlayerControllerB[] living = Round.allPlayerScripts.Where(p => p.isPlayerControlled).ToArray();
            Assert.Equal(living.Aggregate(Vector3.zero, (sum, p) => sum + p.transform.position) / living.Length,
                RoundManager.Instance.AverageOfLivingGroupedPlayerPositions());

            // Four players in sight of a lobby of eight are those four, not the whole crew.
            foreach (PlayerControllerB player in Round.allPlayerScripts.Take(4))
            {
                player.isInsideFactory = true;
                player.TeleportPlayer(new Vector3(0f, 0f, 5f));
            }
            // With seat 1 moved outside, the players inside are seats 0, 2 and 3 at z = 5 and seat
            // 6 at z = 10, four in all, matching the count.
            Round.allPlayerScripts[1].isInsideFactory = false;
            Assert.Equal(4, giant.GetAllPlayersInLineOfSight().Length);
            Assert.Equal(4, dweller.GetAllPlayerBodiesInLineOfSight().Length);

            foreach (PlayerControllerB player in Round.allPlayerScripts.Take(6))
            {
                // With seats 0 to 5 uncontrolled, seat 6 is the only one left to haunt.
                // ChoosePlayerToHaunt is private and is invoked by reflection.
                player.isPlayerControlled = false;
            }
            AccessTools.Method(typeof(DressGirlAI), "ChoosePlayerToHaunt").Invoke(girl, null);
            Assert.Same(seventh, girl.hauntingPlayer);
        }

        [Fact]
        public void VoiceArraysCoverEverySlotWhileFiltersAndPitchStayOnTheFourChannels()
        {
            SoundManager sound = SoundManager.Instance;
            // The four voice arrays are sized to eight seats, and slot 6 starts at volume 0.5.
            Assert.Equal(new[] { 8, 8, 8, 8 }, new[] { sound.playerVoicePitchLerpSpeed.Length, sound.playerVoicePitchTargets.Length, sound.playerVoicePitches.Length, sound.playerVoiceVolumes.Length });
            Assert.Equal(0.5f, sound.playerVoiceVolumes[6]);
            // There are still four mixer groups, and slot 6 reuses group 2.
            Assert.Same(sound.playerVoiceMixers[2], sound.playerVoiceMixers[6]);

            PlayerControllerB sixth = Seat(5);
            // Clearing slot 5's group first shows that SetPlayerVoiceFilters gives slot 3 its own
            // group back and leaves slot 5's untouched.
            sixth.currentVoiceChatAudioSource.outputAudioMixerGroup = null;
            sound.SetPlayerVoiceFilters();
            Assert.Same(sound.playerVoiceMixers[3], Round.allPlayerScripts[3].currentVoiceChatAudioSource.outputAudioMixerGroup);
            Assert.Null(sixth.currentVoiceChatAudioSource.outputAudioMixerGroup);
            // Asking for pitch 2 on slot 5 leaves its pitch at 1.
            sound.SetPlayerPitch(2f, 5);
            Assert.Equal(1f, sound.playerVoicePitches[5]);
        }

        [Fact]
        public void EachTranspilerFindsItsCountOfPlayerNumbers()
        {
            // For each game method with a transpiler from this plugin, the count of instructions
            // in the patched body whose operand is a plugin method. The game's own code can't
            // reference the plugin, so each count is the number of call sites the transpiler put
            // in.
            var expected = new Dictionary<string, int>
            {
                ["GameNetworkManager.LobbyDataIsJoinable"] = 1, ["GameNetworkManager.ConnectionApproval"] = 1,
                ["StartOfRound.OnClientConnect"] = 1, ["StartOfRound.SyncShipUnlockablesServerRpc"] = 2, ["StartOfRound.SyncShipUnlockablesClientRpc"] = 1,
                ["HUDManager.SyncAllPlayerLevelsServerRpc"] = 2, ["PlayerControllerB.SendNewPlayerValuesServerRpc"] = 1, ["PlayerControllerB.Update"] = 1,
                ["EnemyAI.TargetClosestPlayer"] = 1, ["RoundManager.AverageOfLivingGroupedPlayerPositions"] = 1,
                ["QuickMenuManager.AddUserToPlayerList"] = 1, ["QuickMenuManager.ConfirmKickUserFromServer"] = 1, ["HUDManager.FillEndGameStats"] = 1,
                ["EnemyAI.GetClosestPlayer"] = 1, ["EnemyAI.GetAllPlayersInLineOfSight"] = 1, ["CaveDwellerAI.GetAllPlayerBodiesInLineOfSight"] = 1,
                ["BushWolfEnemy.GetClosestPlayerToNest"] = 1, ["SpringManAI.Update"] = 1, ["DressGirlAI.ChoosePlayerToHaunt"] = 3,
                ["ForestGiantAI.Start"] = 1, ["ButlerEnemyAI.Start"] = 3, ["BlobAI.Start"] = 1, ["CrawlerAI.Start"] = 1,
                ["SoundManager.SetPlayerVoiceFilters"] = 2,
            };
            Assembly plugin = typeof(ExtraHeads.Plugin).Assembly;
            var found = new Dictionary<string, int>();
            // Only methods carrying a transpiler owned by the plugin's Guid are counted, keyed as
            // Type.Method. An extra method, a missing one or a different count fails the
            // dictionary comparison.
            foreach (MethodBase method in Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Transpilers.Any(p => p.owner == ExtraHeads.Plugin.Guid)))
            {
                found[$"{method.DeclaringType.Name}.{method.Name}"] = PatchProcessor.GetCurrentInstructions(method)
                    .Count(code => code.operand is MethodInfo called && called.DeclaringType.Assembly == plugin);
            }
            Assert.Equal(expected, found);
            // The log also mustn't report any method as left unchanged.
            Assert.DoesNotContain(Host.Log, line => line.Contains("left unchanged"));
        }

        [Fact]
        public void FastLoadingRaisesTheGeneratorsFrameBudgetAndTheBuildTimeIsLogged()
        {
            // Reads N from the "over N frames" part of the build log line; int.Parse throws if the
            // line lacks it.
            int Frames(string line) => int.Parse(Regex.Match(line, @"over (\d+) frames").Groups[1].Value);
            GameScene.Land();
            // With fast loading on, the generator gets 40 ms per frame. With it off, it gets 10
            // ms, and the build then spans more frames.
            Assert.Equal(40f, RoundManager.Instance.dungeonGenerator.Generator.MaxAsyncFrameMilliseconds);
            string fast = Host.Log.Single(line => line.Contains("Facility built in"));
            Assert.EndsWith("(fast loading on).", fast);

            Host.With(ExtraHeads.Plugin.BoundConfig.FastLoading, false, () =>
            {
                Host.NewRound();
                GameScene.Land();
            });
            Assert.Equal(10f, RoundManager.Instance.dungeonGenerator.Generator.MaxAsyncFrameMilliseconds);
            string slow = Host.Log.Single(line => line.Contains("Facility built in"));
            Assert.EndsWith("(fast loading off).", slow);
            Assert.True(Frames(slow) > Frames(fast));
        }

        [Fact]
        public void AnotherModPatchingThePlayerSlotMethodMakesExtraHeadsStepAside()
        {
            // The other expander's DLL path comes from an assembly metadata entry on the assembly
            // that holds Host. RunExample copies the DLL into the run folder and passes "5\n" as
            // input.
            string other = typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "OtherExpander").Value;
            string output = Host.RunExample(folder => File.Copy(other, Path.Combine(folder, "OtherExpander.dll")), "5\n");
            // The plugin logs that it stays off and never logs the 4 -> 8 slot change.
            Assert.Contains("Another mod also adds player slots (OtherExpander): Extra Heads stays off.", output);
            Assert.DoesNotContain("Player slots 4 -> 8", output);
        }

        [Fact]
        public void HostSettingsGetALobbySizeBoxThatWritesTheSettingClamped()
        {
            MenuManager menu = GameScene.Menu();
            Frames.Run(1);
            // The row sits in the host settings container under a fixed name, with a Label text
            // and a Size input field showing the current 8.
            Transform row = menu.HostSettingsScreen.transform.Find("HostSettingsContainer/ExtraHeads LobbySize");
            Assert.Equal("Lobby size:", row.Find("Label").GetComponent<TextMeshProUGUI>().text);
            var box = row.Find("Size").GetComponent<TMP_InputField>();
            Assert.Equal("8", box.text);
            void Type(string typed)
            {
                box.text = typed;
                box.onEndEdit.Invoke(box.text);
            }
            // 12 is kept, 99 clamps to 16, 0 clamps to 1, and an empty entry leaves 1; each time,
            // the box is rewritten with the stored value.
            Host.With(Size, 8, () =>
            {
                Type("12");
                Assert.Equal((12, "12"), (Size.Value, box.text));
                Type("99");
                Assert.Equal((16, "16"), (Size.Value, box.text));
                Type("0");
                Assert.Equal((1, "1"), (Size.Value, box.text));
                Type("");
                Assert.Equal((1, "1"), (Size.Value, box.text));
            });
        }

        [Fact]
        public void PauseMenuCrewListHasARowForEverySlotThatScrollsCountsAndActsOnItsPlayer()
        {
            var menu = UnityEngine.Object.FindObjectOfType<QuickMenuManager>();
            // Eight rows, the last parented under the scroll view's content.
            Assert.Equal(8, menu.playerListSlots.Length);
            var bay = menu.playerListPanel.transform.Find("Image/ExtraHeads Crew").GetComponent<ScrollRect>();
            Assert.Same(bay.content, menu.playerListSlots[7].slotContainer.transform.parent);
            // The host and clients 1, 2, 4 and 5 remain after client 3 leaves, so the header reads
            // 5 of 8.
            Seat(5);
            NetworkManager.Singleton.DisconnectClient(3);
            menu.OpenQuickMenu();
            Frames.Run(1);
            Assert.Equal("CREW: 5 / 8", menu.playerListPanel.transform.Find("Image/Header").GetComponent<TextMeshProUGUI>().text);
            PlayerListSlot row = menu.playerListSlots[5];
            Assert.Equal("Player #5", row.usernameHeader.text);
            // Shown rows close up: the fifth one shown.
            Assert.Equal(-64f - 4 * 64f, ((RectTransform)row.slotContainer.transform).anchoredPosition.y);

            // The row's kick button marks slot 5 for the kick, and its profile icon opens the
            // Steam overlay's steamid page for slot 5's Steam id.
            row.slotContainer.transform.Find("KickButton").GetComponent<Button>().onClick.Invoke();
            Assert.Equal(5, menu.playerObjToKick);
            row.slotContainer.transform.Find("ProfileIcon").GetComponent<Button>().onClick.Invoke();
            Assert.Equal((GameScene.SteamIdOf(5), "steamid"), ((ulong)SteamFriends.LastOverlay.user, SteamFriends.LastOverlay.page));
        }

        [Fact]
        public void ResultsOfMoreThanFourShowAsAGridWithThoseWhoLeftMarked()
        {
            // Client 2 leaves after landing, so the ending counts the host and clients 1 to 5.
            // That makes six cells, with client 2's marked as having left and the game's own rows
            // hidden.
            Seat(5);
            GameScene.Land();
            NetworkManager.Singleton.DisconnectClient(2);
            Round.EndOfGameClientRpc(0, 0, 5, 0);
            EndOfGameStatUIElements ui = Hud.statsUIElements;
            Transform grid = ui.playerNamesText[0].transform.parent.parent.Find("ExtraHeads Results");
            Assert.Equal(6, grid.Cast<Transform>().Count(cell => cell.name.StartsWith("Cell")));
            Assert.False(ui.playerNamesText[0].transform.parent.gameObject.activeSelf);
            Transform left = grid.Find("Cell 2");
            Assert.Equal("Player #2", left.Find("Name").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal("* Left the game", left.Find("Note").GetComponent<TextMeshProUGUI>().text);
            Assert.Same(ui.missingIcon, left.Find("State").GetComponent<Image>().sprite);
        }

        [Fact]
        public void ResultsOfASeatWithoutARowOfItsOwnShowAsAGrid()
        {
            Seat(7);
            // Seats 1, 2, 4, 5 and 6 leave before landing, so three players remain, within the
            // game's four rows. Seat 7 has no row of its own, so the grid is used, and it lists
            // only those still there, in seat order.
            foreach (ulong id in new ulong[] { 1, 2, 4, 5, 6 })
            {
                NetworkManager.Singleton.DisconnectClient(id);
            }
            GameScene.Land();
            Round.EndOfGameClientRpc(0, 0, 3, 0);
            Transform grid = Hud.statsUIElements.playerNamesText[0].transform.parent.parent.Find("ExtraHeads Results");
            Assert.Equal(new[] { "Player #0", "Player #3", "Player #7" },
                grid.Cast<Transform>().Select(cell => cell.Find("Name").GetComponent<TextMeshProUGUI>().text));
        }

        [Fact]
        public void ResultsOfFourOrFewerStayInTheGamesRowsWithThoseWhoLeftMarked()
        {
            // A first ending with six players, and six seconds after it, come before the
            // three-player ending, so the grid from the first must be gone when the game's rows
            // are used again.
            Seat(5);
            Round.EndOfGameClientRpc(0, 0, 5, 0);
            Host.RunSeconds(6f);
            for (ulong id = 3; id <= 5; id++)
            {
                NetworkManager.Singleton.DisconnectClient(id);
            }
            GameScene.Land();
            // Client 2 leaves after landing, so its row keeps its place, with the left note and
            // the missing icon.
            NetworkManager.Singleton.DisconnectClient(2);
            Round.EndOfGameClientRpc(0, 0, 2, 0);
            Frames.Run(1);
            EndOfGameStatUIElements ui = Hud.statsUIElements;
            Assert.Null(ui.playerNamesText[0].transform.parent.parent.Find("ExtraHeads Results"));
            Assert.True(ui.playerNamesText[0].transform.parent.gameObject.activeSelf);
            Assert.Equal("Notes: \n* Left the game\n", ui.playerNotesText[2].text);
            Assert.Same(ui.missingIcon, ui.playerStates[2].sprite);
        }

        [Fact]
        public void SpectatorBoxesWrapIntoColumnsOfFive()
        {
            // Seven others are watched after the host dies. Seats 1 to 5 fill the first column, 70
            // apart down to -280, and seats 6 and 7 start the second column 170 to the right, at x
            // = 106.
            Seat(7);
            Network.localPlayerController.KillPlayer(Vector3.zero);
            // Finds a box by the name text in it, searching inactive children too.
            RectTransform Box(int seat) => Hud.SpectateBoxesContainer.Cast<RectTransform>()
                .Single(box => box.GetComponentInChildren<TextMeshProUGUI>(true).text == $"Player #{seat}");
            Assert.Equal(new Vector2(-64f, -280f), Box(5).anchoredPosition);
            Assert.Equal(new Vector2(106f, 0f), Box(6).anchoredPosition);
            Assert.Equal(new Vector2(106f, -70f), Box(7).anchoredPosition);
        }

        [Fact]
        public void CosmeticsButtonsOpenAPickerWhereAClickTogglesAndTheChoiceIsSaved()
        {
            Host.With(Wearing, "", () =>
            {
                MenuManager menu = GameScene.Menu();
                Frames.Run(1);
                // The button opens a picker created at the menu's root; Done removes it one frame
                // later.
                Transform button = menu.menuButtons.transform.Find("ExtraHeads Cosmetics Button");
                Assert.Equal("> Cosmetics", button.GetComponentInChildren<TMP_Text>().text);
                button.GetComponent<Button>().onClick.Invoke();
                Transform picker = menu.transform.root.Find("ExtraHeads Cosmetics");
                void Click(string name) => picker.Find("Panel/" + name).GetComponent<Button>().onClick.Invoke();
                // Picked items are stored in a fixed order, not click order: pager then propeller
                // gives "propeller,pager". A second click removes an item, and Take all off
                // empties the list.
                Click("pager");
                Click("propeller");
                Assert.Equal("propeller,pager", Wearing.Value);
                Click("pager");
                Assert.Equal("propeller", Wearing.Value);
                Click("headlamp");
                Click("Take all off");
                Assert.Equal("", Wearing.Value);
                Click("Done");
                Frames.Run(1);
                Assert.Null(menu.transform.root.Find("ExtraHeads Cosmetics"));
            });

            Host.NewRound();
            var pause = UnityEngine.Object.FindObjectOfType<QuickMenuManager>();
            pause.OpenQuickMenu();
            // The pause menu has the same button; closing the quick menu removes an open picker
            // after a frame.
            pause.mainButtonsPanel.transform.Find("ExtraHeads Cosmetics Button").GetComponent<Button>().onClick.Invoke();
            Assert.NotNull(pause.transform.root.Find("ExtraHeads Cosmetics"));
            pause.CloseQuickMenu();
            Frames.Run(1);
            Assert.Null(pause.transform.root.Find("ExtraHeads Cosmetics"));
        }

        [Fact]
        public void TheMainMenusCosmeticsButtonStandsBetweenSettingsAndTheButtonBelowIt()
        {
            MenuManager menu = GameScene.Menu();
            Frames.Run(1);
            RectTransform Button(string name) => (RectTransform)menu.menuButtons.transform.Find(name);
            RectTransform ours = Button("ExtraHeads Cosmetics Button");
            // Gaps are measured between anchored y positions, so each side must leave at least the
            // button's own height; on failure, the message gives both gaps.
            float gapAbove = Button("SettingsButton").anchoredPosition.y - ours.anchoredPosition.y;
            float gapBelow = ours.anchoredPosition.y - Button("QuitButton").anchoredPosition.y;
            Assert.True(gapAbove >= ours.rect.height && gapBelow >= ours.rect.height, $"{gapAbove} above, {gapBelow} below");
        }

        [Fact]
        public void ChoicesGoThroughTheHostToEveryOtherClientAndANewcomerHearsEveryonesChoice()
        {
            (ulong, string) Read(CustomMessagingManager.Sent sent)
            {
                // A Worn message holds the client id the choice belongs to, then the choice.
                using var reader = new FastBufferReader(sent.Payload, Unity.Collections.Allocator.Temp);
                reader.ReadValueSafe(out ulong about);
                reader.ReadValueSafe(out string worn);
                return (about, worn);
            }
            // Messages queued for one client under the name ExtraHeads.Worn.
            List<CustomMessagingManager.Sent> To(ulong client) => Host.Messages.Outbox(client).Where(m => m.Name == "ExtraHeads.Worn").ToList();
            Host.With(Wearing, "", () =>
            {
                Seat(2);
                // Unknown names are dropped: "headlamp, unknown" keeps "headlamp". Client 2 gets
                // it tagged with the host's id 0, and the host is sent nothing.
                Wardrobe.SetLocal("headlamp, unknown");
                Assert.Equal("headlamp", Wearing.Value);
                Assert.Equal((0UL, "headlamp"), Read(To(2).Single()));
                Assert.Empty(Host.Messages.Outbox(0));

                // Client 1's Wear "pager,propeller" is stored as "propeller,pager". Client 1 then
                // holds three Worn messages, two about the host and one about itself, and client 2
                // gets client 1's choice. OrderBy makes the check independent of send order.
                Host.Messages.Receive("ExtraHeads.Wear", 1, Host.Bytes(w => w.WriteValueSafe("pager,propeller")));
                Assert.Equal(new[] { (0UL, "headlamp"), (0UL, "headlamp"), (1UL, "propeller,pager") }, To(1).Select(Read).OrderBy(m => m).ToArray());
                Assert.Equal((1UL, "propeller,pager"), Read(To(2).Last()));

                // Its later choices are only passed on.
                Host.Messages.Receive("ExtraHeads.Wear", 1, Host.Bytes(w => w.WriteValueSafe("pager")));
                // A later Wear adds one message for client 1, four in all, and client 2 gets the
                // new choice.
                Assert.Equal(4, To(1).Count);
                Assert.Equal((1UL, "pager"), Read(To(2).Last()));
            });
        }

        [Fact]
        public void WornCosmeticsAreBuiltOnTheBodyTheDeadBodyAndAMaskedMimicAndHiddenWithTheBody()
        {
            PlayerControllerB one = Seat(1);
            // Client 1 wears three items; after 0.6 s they hang on its body's bones, which are
            // found by name in the skinned mesh's bone list.
            Host.Messages.Receive("ExtraHeads.Wear", 1, Host.Bytes(w => w.WriteValueSafe("propeller,headlamp,pager")));
            Host.RunSeconds(0.6f);
            Transform Bone(SkinnedMeshRenderer body, string name) => body.bones.Single(bone => bone.name == name);
            Transform head = Bone(one.thisPlayerModel, "spine.003");
            Transform cap = head.Find("ExtraHeads propeller");
            Transform propeller = cap.Find("Holder/Axis");
            // The propeller's axis turns from one frame to the next.
            Quaternion turned = propeller.localRotation;
            Frames.Run(1);
            Assert.NotEqual(turned, propeller.localRotation);
            Light lamp = head.Find("ExtraHeads headlamp/Holder/lamp/Headlamp").GetComponent<Light>();
            Assert.True(lamp.enabled);
            // The headlamp burns at 35% of the helmet light: a helmet intensity of 10 gives 3.5.
            Assert.Equal(one.helmetLight.intensity * 0.35f, lamp.intensity);
            // The pager hangs at a hip made below spine.001, showing the ship's clock.
            Transform pager = Bone(one.thisPlayerModel, "spine.001").Find("ExtraHeads hip/ExtraHeads pager");
            Assert.Equal("8:00 AM", pager.Find("Holder/screen/Time").GetComponent<TextMeshPro>().text);

            // Disabling the body's renderer hides the cap one frame later, and enabling it shows
            // the cap again; the ShowCosmetics setting turned off hides it too.
            one.thisPlayerModel.enabled = false;
            Frames.Run(1);
            Assert.False(cap.gameObject.activeSelf);
            one.thisPlayerModel.enabled = true;
            Frames.Run(1);
            Assert.True(cap.gameObject.activeSelf);
            Host.With(ExtraHeads.Plugin.BoundConfig.ShowCosmetics, false, () =>
            {
                Frames.Run(1);
                Assert.False(cap.gameObject.activeSelf);
            });

            // A minimal masked enemy: a LOD0 renderer whose only bone is a spine.003 under it,
            // mimicking client 1's player. After that player dies, both the dead body and the
            // mimic get the propeller.
            var masked = new GameObject("MaskedPlayerEnemy").AddComponent<MaskedPlayerEnemy>();
            masked.rendererLOD0 = new GameObject("LOD0").AddComponent<SkinnedMeshRenderer>();
            masked.rendererLOD0.transform.SetParent(masked.transform, false);
            masked.rendererLOD0.bones = new[] { new GameObject("spine.003").transform };
            masked.rendererLOD0.bones[0].SetParent(masked.rendererLOD0.transform, false);
            masked.mimickingPlayer = one;
            one.KillPlayer(Vector3.zero);
            Host.RunSeconds(0.6f);
            Assert.NotNull(Bone(one.deadBody.GetComponentInChildren<SkinnedMeshRenderer>(), "spine.003").Find("ExtraHeads propeller"));
            Assert.NotNull(Bone(masked.rendererLOD0, "spine.003").Find("ExtraHeads propeller"));
        }

        [Fact]
        public void AWrongOrTruncatedCosmeticsFileTurnsCosmeticsOffAndTheRestRuns()
        {
            // Runs the example with the given cosmetics file at Assets/cosmetics.bin and the input
            // "5\n", and returns its output.
            string Run(byte[] file) => Host.RunExample(folder =>
            {
                Directory.CreateDirectory(Path.Combine(folder, "Assets"));
                File.WriteAllBytes(Path.Combine(folder, "Assets", "cosmetics.bin"), file);
            }, "5\n");
            var wrong = new MemoryStream();
            // The gzip stream is closed before ToArray so its footer is written. It holds just
            // four ASCII bytes, which the plugin reports as a file from another version.
            using (var zip = new GZipStream(wrong, CompressionLevel.Optimal))
            {
                zip.Write(Encoding.ASCII.GetBytes("EHC1"));
            }
            Assert.Contains("Cosmetics file is from another version; cosmetics are off.", Run(wrong.ToArray()));
            byte[] good = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets", "cosmetics.bin"));
            // The first half of the real file can't be read, so cosmetics go off, and the slot
            // change to eight is still logged.
            string truncated = Run(good[..(good.Length / 2)]);
            Assert.Contains("Couldn't read the cosmetics file; cosmetics are off.", truncated);
            Assert.Contains("Player slots 4 -> 8", truncated);
        }
    }
}
