using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using LateLanding;
using Steamworks.Data;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Another mod's network behaviour, its RPC in the patched form Netcode's code generation writes.
    public class OtherModBehaviour : NetworkBehaviour
    {
        private const uint PingId = 1001u;

        public static readonly List<int> Heard = new List<int>();

        static OtherModBehaviour()
        {
            __rpc_func_table[typeof(OtherModBehaviour)] = new Dictionary<uint, RpcReceiveHandler> { [PingId] = OnPing };
        }

        public void PingClientRpc(int value, RpcDelivery delivery = RpcDelivery.Reliable, ClientRpcParams sendTo = default)
        {
            if (__rpc_exec_stage != __RpcExecStage.Execute)
            {
                FastBufferWriter writer = __beginSendClientRpc(PingId, sendTo, delivery);
                writer.WriteValueSafe(value);
                __endSendClientRpc(ref writer, PingId, sendTo, delivery);
                return;
            }
            __rpc_exec_stage = __RpcExecStage.Send;
            Heard.Add(value);
        }

        private static void OnPing(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out int value);
            var other = (OtherModBehaviour)target;
            other.__rpc_exec_stage = __RpcExecStage.Execute;
            other.PingClientRpc(value);
        }
    }

    public class LateLandingTests
    {
        private const string Prefix = "jalrinia.LateLanding.";

        public LateLandingTests()
        {
            Host.NewRound();
        }

        private static StartOfRound Round => StartOfRound.Instance;

        private static GameNetworkManager Network => GameNetworkManager.Instance;

        // This process takes a client's role (the host's for 0) and that client receives what was sent
        // to it.
        private static void Deliver(ulong to)
        {
            NetworkManager.Singleton.PlayAs(to);
            foreach (CustomMessagingManager.Sent sent in Host.Messages.Outbox(to).ToList())
            {
                Host.Messages.Outbox(to).Remove(sent);
                Host.Messages.Receive(sent.Name, sent.Sender, sent.Payload);
            }
        }

        // A client's game hears that a client connected, as the host told everyone.
        private static void Hears(ulong listener, ulong joined)
        {
            NetworkManager.Singleton.PlayAs(listener);
            Round.OnPlayerConnectedClientRpc(joined, Round.connectedPlayersAmount, Round.ClientPlayerList.Keys.ToArray(),
                Round.ClientPlayerList[joined], Round.randomMapSeed);
        }

        // A client joins after landing and says hello; the host answers with the level.
        private static PlayerControllerB JoinLate(ulong clientId)
        {
            PlayerControllerB player = GameScene.Join(clientId);
            Hears(clientId, clientId);
            Deliver(0);
            return player;
        }

        // The joiner, who has never built this facility, takes the level info and builds it from the
        // seed; after the level's set-up it tells the host it is built.
        private static void Rebuild(ulong clientId)
        {
            NetworkManager.Singleton.PlayAs(clientId);
            RoundManager.Instance.dungeonCompletedGenerating = false;
            Deliver(clientId);
            Host.RunSeconds(MoonRebuild.LevelSetupSeconds + 1f);
        }

        private static bool Logged(string text) => Host.Log.Any(line => line.Contains(text));

        [Fact]
        public void TheHostKeepsItsLobbyOpenAfterLandingAndLetsOneLateJoinerInAtATime()
        {
            Lobby lobby = Network.currentLobby.Value;
            GameScene.Land();
            Host.RunSeconds(1.1f);
            Assert.True(Network.currentLobby.HasValue);
            Assert.True(lobby.Joinable);
            Assert.True(Object.FindObjectOfType<QuickMenuManager>().inviteFriendsButton.activeSelf);

            Assert.NotNull(GameScene.Join(1));
            Assert.Null(GameScene.Join(2));
            Host.RunSeconds(1.1f);
            Assert.False(lobby.Joinable);

            // The joiner leaves: the next may come.
            NetworkManager.Singleton.DisconnectClient(1);
            Assert.NotNull(GameScene.Join(2));
            // That one never finishes: two minutes on, at the next check, the gate opens again.
            Host.RunSeconds(122f);
            Assert.True(Logged("Late joiner 2 never finished catching up; opening the gate again."));
            Assert.NotNull(GameScene.Join(3));
        }

        [Fact]
        public void WithJoinWhileLandedOffJoinersWaitForOrbit()
        {
            Host.With(LateLanding.Plugin.BoundConfig.JoinWhileLanded, false, () =>
            {
                GameScene.Land();
                Assert.Null(GameScene.Join(1));
                Round.EndOfGameClientRpc(0, 0, 1, 0);
                Assert.NotNull(GameScene.Join(1));
            });
        }

        [Fact]
        public void PlayersAlreadyInKeepTheRoundsStateWhenSomeoneConnectsMidRound()
        {
            PlayerControllerB two = GameScene.Join(2);
            PlayerControllerB four = GameScene.Join(4);
            GameScene.Land();
            Terminal terminal = Object.FindObjectOfType<Terminal>();
            TimeOfDay.Instance.globalTime = 333f;
            Round.levels[1].currentWeather = LevelWeatherType.Eclipsed;
            terminal.itemSalesPercentages[0] = 60;
            TerminalNode[] decor = terminal.ShipDecorSelection.ToArray();
            four.KillPlayer(Vector3.zero);

            GameScene.Join(3);
            Hears(2, 3);
            Assert.Equal(333f, TimeOfDay.Instance.globalTime);
            Assert.Equal(LevelWeatherType.Eclipsed, Round.levels[1].currentWeather);
            Assert.Equal(60, terminal.itemSalesPercentages[0]);
            Assert.Equal(decor, terminal.ShipDecorSelection);
            Assert.Equal(3, Round.livingPlayers);
            Assert.False(four.isPlayerControlled);

            // In orbit the host's save is taken as the game takes it.
            Round.EndOfGameClientRpc(0, 0, 3, 0);
            NetworkManager.Singleton.PlayAs(0);
            GameScene.Join(5);
            Hears(2, 5);
            Assert.Equal(100f, TimeOfDay.Instance.globalTime);
        }

        [Fact]
        public void ALateJoinerIsToldTheLevelRebuildsItFromTheSeedAndIsSafeWhileWaiting()
        {
            GameScene.Join(2);
            GameScene.Land();
            PlayerControllerB joiner = JoinLate(1);
            Assert.Equal(Prefix + "LevelInfo", Host.Messages.Outbox(1).Single().Name);

            NetworkManager.Singleton.PlayAs(1);
            RoundManager.Instance.dungeonCompletedGenerating = false;
            Deliver(1);
            Assert.True(LateJoiner.Waiting);
            Assert.True(Object.FindObjectOfType<StartMatchLever>().leverHasBeenPulled);
            Assert.Equal("SA_PushLeverBack", Object.FindObjectOfType<StartMatchLever>().triggerScript.animationString);
            Assert.Equal("ShipIdleLanded", Round.shipAnimatorObject.GetComponent<Animator>().playing);
            Assert.False(Round.currentPlanetPrefab.activeSelf);
            Assert.True(TimeOfDay.Instance.currentDayTimeStarted);
            Assert.True(Logged("rebuilding the facility from the host's seed"));

            joiner.DamagePlayer(200);
            joiner.KillPlayer(Vector3.zero);
            Assert.False(joiner.isPlayerDead);
            Assert.Equal(100, joiner.health);

            Host.RunSeconds(MoonRebuild.LevelSetupSeconds + 1f);
            Assert.True(Logged("facility rebuilt; setting the level up."));
            Assert.Equal(Prefix + "Built", Host.Messages.Outbox(0).Single().Name);
        }

        [Fact]
        public void TheJoinerSaysItIsReadyTheOthersAreToldAndTheGateOpens()
        {
            GameScene.Join(2);
            GameScene.Land();
            JoinLate(1);
            Rebuild(1);
            Deliver(0);
            Deliver(1);
            Assert.False(LateJoiner.Waiting);
            Assert.False(HUDManager.Instance.loadingText.enabled);
            Assert.Equal(Prefix + "Ready", Host.Messages.Outbox(0).Single().Name);

            Deliver(0);
            CustomMessagingManager.Sent joined = Host.Messages.Outbox(2).Single(m => m.Name == Prefix + "Joined");
            using (var reader = new FastBufferReader(joined.Payload, Allocator.Temp))
            {
                reader.ReadValueSafe(out int slot);
                reader.ReadValueSafe(out bool playing);
                Assert.Equal((2, true), (slot, playing));
            }
            Assert.Null(JoinGate.Preparing);
            Host.RunSeconds(2.6f);
            Assert.Equal("Player #2 joined and landed with the crew.", HUDManager.Instance.tipsPanelBody.text);
            Assert.NotNull(GameScene.Join(3));
        }

        [Fact]
        public void AHelloWhileTheShipIsLandingIsAnsweredOnceItIsDown()
        {
            GameScene.Join(1);
            Round.StartGame();
            Hears(1, 1);
            Deliver(0);
            Assert.True(Logged("player 1 arrived while the ship was landing"));
            Assert.Empty(Host.Messages.Outbox(1));
            GameScene.Land();
            Frames.Run(1);
            Assert.Equal(Prefix + "LevelInfo", Host.Messages.Outbox(1).Single().Name);
        }

        [Fact]
        public void ARebuildThatDoesNotMatchIsTriedAgainUpToItsLimitThenPlayedOn()
        {
            GameScene.Land();
            JoinLate(1);
            MoonRebuild.failChecks = 5;
            try
            {
                Rebuild(1);
                Host.RunSeconds(1f);
            }
            finally
            {
                MoonRebuild.failChecks = 0;
            }
            Assert.True(Logged("syncing again (try 2 of 3)"));
            Assert.True(Logged("syncing again (try 3 of 3)"));
            Assert.True(Logged("still after 3 tries; playing on it anyway."));
            Assert.Equal(Prefix + "Built", Host.Messages.Outbox(0).Single().Name);
        }

        [Fact]
        public void TheLevelInfoReadsBackAsWritten()
        {
            var info = new LateNet.LevelInfo
            {
                globalTime = 512f, weathers = new[] { -1, 3 }, sales = new[] { 80, 100 }, decor = new[] { 2 }, hangarDoorsClosed = true, seed = 1234,
                levelID = 2, moldIterations = 5, moldStart = 7, destroyedMold = new[] { 1, 4 }, interiorNodes = 9, interiorHash = -21f,
                journal = new byte[] { 1, 2, 3 },
            };
            using var writer = new FastBufferWriter(64, Allocator.Temp, 4096);
            info.Write(writer);
            using var reader = new FastBufferReader(writer.ToArray(), Allocator.Temp);
            LateNet.LevelInfo read = LateNet.LevelInfo.Read(reader);
            Assert.Equal((512f, 1234, 2, 5, 7, 9, -21f, true), (read.globalTime, read.seed, read.levelID, read.moldIterations, read.moldStart,
                read.interiorNodes, read.interiorHash, read.hangarDoorsClosed));
            Assert.Equal(new[] { info.weathers, info.sales, info.decor, info.destroyedMold }, new[] { read.weathers, read.sales, read.decor, read.destroyedMold });
            Assert.Equal(info.journal, read.journal);
        }

        [Fact]
        public void TheJournalKeepsOtherModsReliableMessagesToEveryoneDuringTheLandingAndReplaysThemForTheJoiner()
        {
            var heard = new List<string>();
            Host.Messages.RegisterNamedMessageHandler("OtherMod.Hello", (sender, reader) =>
            {
                reader.ReadValueSafe(out string text);
                heard.Add(text);
            });
            void Say(string name, string text, NetworkDelivery delivery, params ulong[] to)
            {
                using var writer = new FastBufferWriter(64, Allocator.Temp, 1 << 20);
                writer.WriteValueSafe(text);
                Host.Messages.SendNamedMessage(name, to, writer, delivery);
            }
            GameScene.Join(2);
            GameScene.Join(3);
            var other = new GameObject("OtherMod").AddComponent<OtherModBehaviour>();
            other.gameObject.AddComponent<NetworkObject>().Spawn();
            OtherModBehaviour.Heard.Clear();

            Round.StartGame();
            Frames.Run(2);
            other.PingClientRpc(1);
            other.PingClientRpc(2, RpcDelivery.Unreliable);
            other.PingClientRpc(3, RpcDelivery.Reliable, new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = new ulong[] { 2 } } });
            Say("OtherMod.Hello", "kept", NetworkDelivery.Reliable, 0, 2, 3);
            Say("OtherMod.Hello", "unreliable", NetworkDelivery.Unreliable, 0, 2, 3);
            Say("OtherMod.Hello", "to one", NetworkDelivery.Reliable, 0, 2);
            Say(Prefix + "Mine", "own", NetworkDelivery.Reliable, 0, 2, 3);
            GameScene.Land();
            Host.RunSeconds(MoonRebuild.LevelSetupSeconds);
            // After the set-up only what a just-spawned object says is kept.
            other.PingClientRpc(4);
            var late = new GameObject("OtherModLate").AddComponent<OtherModBehaviour>();
            late.gameObject.AddComponent<NetworkObject>().Spawn();
            late.PingClientRpc(5);
            heard.Clear();
            OtherModBehaviour.Heard.Clear();
            Frames.Run(1);

            JoinLate(1);
            Rebuild(1);
            Assert.Equal(new[] { 1, 5 }, OtherModBehaviour.Heard);
            Assert.Equal(new[] { "kept" }, heard);
            Assert.True(Logged("Replayed 3 of 3 messages other mods sent while the moon was set up and as things spawned"));
        }

        [Fact]
        public void TheJournalStopsRecordingPastItsSizeCap()
        {
            var heard = new List<int>();
            Host.Messages.RegisterNamedMessageHandler("OtherMod.Big", (sender, reader) => heard.Add(reader.Length));
            GameScene.Join(2);
            Round.StartGame();
            Frames.Run(2);
            foreach (int size in new[] { 300000, 10 })
            {
                using var writer = new FastBufferWriter(64, Allocator.Temp, 1 << 20);
                writer.WriteBytesSafe(new byte[size]);
                Host.Messages.SendNamedMessage("OtherMod.Big", new ulong[] { 0, 2 }, writer, NetworkDelivery.Reliable);
            }
            GameScene.Land();
            heard.Clear();
            JoinLate(1);
            Rebuild(1);
            Assert.Equal(new[] { 300000 }, heard);
        }
    }
}
