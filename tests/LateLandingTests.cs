/*
 * Runs the late-join flow end to end in one process, switching which client the process plays as
 * and moving messages by draining that client's outbox in Host.Messages. The helpers chain into
 * the handshake order the code needs. JoinLate sends the joiner's hello and lets the host answer
 * with level info. Rebuild lets the joiner take that info and run the level set-up timer, so it
 * queues Built for the host. BuiltThenAnswered then lets the host answer with the snapshot.
 * Outboxes and Host.Log persist through a test, so each assertion reads them right after the step
 * that fills them.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using LateLanding;
using Steamworks.Data;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Zenvatro;

namespace Tests
{
    // Another mod's network behaviour, its RPC in the patched form Netcode's code generation writes.
    public class OtherModBehaviour : NetworkBehaviour
    {
        /// <summary>
        /// The same id keys the receive handler in the function table and tags every send, so a
        /// received message reaches OnPing only if both agree.
        /// </summary>
        private const uint PingId = 1001u;

        /// <summary>
        /// Static, so it gathers values from every instance and outlives a test; tests clear it
        /// just before the phase they measure.
        /// </summary>
        public static readonly List<int> Heard = new List<int>();

        /// <summary>
        /// Runs once before the type is first used, registering OnPing in the base class's per-type
        /// table so incoming PingId messages are routed here.
        /// </summary>
        static OtherModBehaviour()
        {
            __rpc_func_table[typeof(OtherModBehaviour)] = new Dictionary<uint, RpcReceiveHandler> { [PingId] = OnPing };
        }

        /// <summary>
        /// Has two stages: a plain call serialises the value and sends it with the given delivery
        /// and targets, while a call after OnPing sets Execute records it instead. Default
        /// ClientRpcParams carries no target list.
        /// </summary>
        public void PingClientRpc(int value, RpcDelivery delivery = RpcDelivery.Reliable, ClientRpcParams sendTo = default)
        {
            // Any stage but Execute means the call came from local code, so it sends rather than
            // running the body.
            if (__rpc_exec_stage != __RpcExecStage.Execute)
            {
                FastBufferWriter writer = __beginSendClientRpc(PingId, sendTo, delivery);
                writer.WriteValueSafe(value);
                __endSendClientRpc(ref writer, PingId, sendTo, delivery);
                return;
            }
            // The stage goes back to Send before recording, so the next local call on this object
            // sends again instead of recording.
            __rpc_exec_stage = __RpcExecStage.Send;
            Heard.Add(value);
        }

        /// <summary>
        /// Reads the int in the order PingClientRpc wrote it, then puts the target into Execute and
        /// calls the method so its body records the value.
        /// </summary>
        private static void OnPing(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out int value);
            var other = (OtherModBehaviour)target;
            other.__rpc_exec_stage = __RpcExecStage.Execute;
            other.PingClientRpc(value);
        }
    }

    // Another mod's enemy that catches late joiners up itself.
    public class OtherModEnemy : EnemyAI
    {
        /// <summary>
        /// The only state this enemy has: set to 4 in a test and expected back as 104 once caught
        /// up.
        /// </summary>
        public int mood;

        /// <summary>
        /// Packs mood into a single byte, so only its low 8 bits survive; mood 4 gives {4}.
        /// </summary>
        public byte[] LateLandingDescribe() => new[] { (byte)mood };

        /// <summary>
        /// Adds 100 to the received byte, so a catch-up is visible: {4} sets mood to 104. An empty
        /// array throws here.
        /// </summary>
        public void LateLandingCatchUp(byte[] data) => mood = data[0] + 100;
    }

    /// <summary>
    /// xUnit builds a new instance per Fact, so the constructor gives each test a fresh round;
    /// static state such as OtherModBehaviour.Heard or MoonRebuild.failChecks is not reset by it.
    /// </summary>
    public class LateLandingTests
    {
        /// <summary>
        /// Message names for this mod start with this; tests build expected names as Prefix +
        /// "LevelInfo", "Built", "Ready", "Joined" or "Snapshot".
        /// </summary>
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
            // Handlers act as whichever client is playing, so the role switch must come first.
            NetworkManager.Singleton.PlayAs(to);
            // Iterates a copy: removing from the live outbox while enumerating it would throw, and
            // anything a handler sends back to this client during the loop stays queued for the
            // next Deliver.
            foreach (CustomMessagingManager.Sent sent in Host.Messages.Outbox(to).ToList())
            {
                Host.Messages.Outbox(to).Remove(sent);
                Host.Messages.Receive(sent.Name, sent.Sender, sent.Payload);
            }
        }

        // A client's game hears that a client connected, as the host told everyone.
        private static void Hears(ulong listener, ulong joined)
        {
            // Passes the host's current player count, every known client id, the joined client's
            // slot and the map seed. ClientPlayerList[joined] throws unless that client has
            // already joined.
            NetworkManager.Singleton.PlayAs(listener);
            Round.OnPlayerConnectedClientRpc(joined, Round.connectedPlayersAmount, Round.ClientPlayerList.Keys.ToArray(),
                Round.ClientPlayerList[joined], Round.randomMapSeed);
        }

        // A client joins after landing and says hello; the host answers with the level.
        private static PlayerControllerB JoinLate(ulong clientId)
        {
            // Join returns null when the gate refuses; JoinLate doesn't check, so callers rely on
            // the gate being open.
            PlayerControllerB player = GameScene.Join(clientId);
            // The joiner hearing its own connection is what makes it send the hello; Deliver(0)
            // then lets the host take it and queue LevelInfo for this client.
            Hears(clientId, clientId);
            Deliver(0);
            return player;
        }

        // The joiner, who has never built this facility, takes the level info and builds it from the
        // seed; after the level's set-up it tells the host it is built.
        private static void Rebuild(ulong clientId)
        {
            NetworkManager.Singleton.PlayAs(clientId);
            // Clearing the flag makes this client look as if it never built the facility, so the
            // level info triggers a rebuild rather than being skipped.
            RoundManager.Instance.dungeonCompletedGenerating = false;
            Deliver(clientId);
            // One second past the set-up time lets the timer fire, after which Built waits in the
            // host's outbox (client 0).
            Host.RunSeconds(MoonRebuild.LevelSetupSeconds + 1f);
        }

        /// <summary>
        /// Substring match over the whole log so far, so a line written earlier in the same test
        /// also counts.
        /// </summary>
        private static bool Logged(string text) => Host.Log.Any(line => line.Contains(text));

        [Fact]
        public void TheHostKeepsItsLobbyOpenAfterLandingAndLetsOneLateJoinerInAtATime()
        {
            // Captured before landing so the assertions check that this same lobby stays open.
            Lobby lobby = Network.currentLobby.Value;
            GameScene.Land();
            // Waits just past a second so the gate's periodic check has run before lobby state is
            // read.
            Host.RunSeconds(1.1f);
            Assert.True(Network.currentLobby.HasValue);
            Assert.True(lobby.Joinable);
            Assert.True(Object.FindObjectOfType<QuickMenuManager>().inviteFriendsButton.activeSelf);

            Assert.NotNull(GameScene.Join(1));
            // Only one late joiner at a time: while client 1 is catching up, client 2 is refused.
            Assert.Null(GameScene.Join(2));
            Host.RunSeconds(1.1f);
            // After the next check the lobby itself is closed while someone is catching up.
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
            // Runs the body with the JoinWhileLanded setting off.
            Host.With(LateLanding.Plugin.BoundConfig.JoinWhileLanded, false, () =>
            {
                GameScene.Land();
                Assert.Null(GameScene.Join(1));
                // Sends the ship back to orbit, after which the same client is admitted.
                Round.EndOfGameClientRpc(0, 0, 1, 0);
                Assert.NotNull(GameScene.Join(1));
            });
        }

        [Fact]
        public void PlayersAlreadyInKeepTheRoundsStateWhenSomeoneConnectsMidRound()
        {
            // Clients 2 and 4 join before landing, so they are in the round when 3 connects.
            PlayerControllerB two = GameScene.Join(2);
            PlayerControllerB four = GameScene.Join(4);
            GameScene.Land();
            Terminal terminal = Object.FindObjectOfType<Terminal>();
            // Time, weather, sales, decor and a dead player are all things a fresh connection
            // could overwrite on the clients already in.
            TimeOfDay.Instance.globalTime = 333f;
            Round.levels[1].currentWeather = LevelWeatherType.Eclipsed;
            terminal.itemSalesPercentages[0] = 60;
            TerminalNode[] decor = terminal.ShipDecorSelection.ToArray();
            four.KillPlayer(Vector3.zero);

            GameScene.Join(3);
            // Client 2 is an existing player hearing of client 3; its round state must stay as it
            // was.
            Hears(2, 3);
            Assert.Equal(333f, TimeOfDay.Instance.globalTime);
            Assert.Equal(LevelWeatherType.Eclipsed, Round.levels[1].currentWeather);
            Assert.Equal(60, terminal.itemSalesPercentages[0]);
            Assert.Equal(decor, terminal.ShipDecorSelection);
            // Host, 2 and 3 are alive and 4 is dead, giving 3.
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
            // Single also proves LevelInfo is the only message the host queued for the joiner.
            Assert.Equal(Prefix + "LevelInfo", Host.Messages.Outbox(1).Single().Name);

            // The first half of Rebuild, split out so the waiting state can be checked before the
            // set-up timer runs.
            NetworkManager.Singleton.PlayAs(1);
            RoundManager.Instance.dungeonCompletedGenerating = false;
            Deliver(1);
            Assert.True(LateJoiner.Waiting);
            // While waiting, the joiner's ship is shown as landed: lever pulled with its push-back
            // prompt, landed idle animation, planet model hidden and day clock started.
            Assert.True(Object.FindObjectOfType<StartMatchLever>().leverHasBeenPulled);
            Assert.Equal("SA_PushLeverBack", Object.FindObjectOfType<StartMatchLever>().triggerScript.animationString);
            Assert.Equal("ShipIdleLanded", Round.shipAnimatorObject.GetComponent<Animator>().playing);
            Assert.False(Round.currentPlanetPrefab.activeSelf);
            Assert.True(TimeOfDay.Instance.currentDayTimeStarted);
            Assert.True(Logged("rebuilding the facility from the host's seed"));

            // While waiting the joiner can't be hurt or killed: 200 damage leaves health at 100
            // and the kill does nothing.
            joiner.DamagePlayer(200);
            joiner.KillPlayer(Vector3.zero);
            Assert.False(joiner.isPlayerDead);
            Assert.Equal(100, joiner.health);

            Host.RunSeconds(MoonRebuild.LevelSetupSeconds + 1f);
            Assert.True(Logged("facility rebuilt; setting the level up."));
            // After set-up, Built is the only message waiting for the host.
            Assert.Equal(Prefix + "Built", Host.Messages.Outbox(0).Single().Name);
        }

        [Fact]
        public void TheJoinerSaysItIsReadyTheOthersAreToldAndTheGateOpens()
        {
            GameScene.Join(2);
            GameScene.Land();
            JoinLate(1);
            // Leaves Built waiting for the host; Deliver(0) lets the host answer with the
            // snapshot, and Deliver(1) lets the joiner apply it.
            Rebuild(1);
            Deliver(0);
            Deliver(1);
            Assert.False(LateJoiner.Waiting);
            Assert.False(HUDManager.Instance.loadingText.enabled);
            // Applying the snapshot ends the wait, hides the loading text and queues Ready for the
            // host.
            Assert.Equal(Prefix + "Ready", Host.Messages.Outbox(0).Single().Name);

            // The host takes Ready and tells the other players with a Joined message.
            Deliver(0);
            CustomMessagingManager.Sent joined = Host.Messages.Outbox(2).Single(m => m.Name == Prefix + "Joined");
            using (var reader = new FastBufferReader(joined.Payload, Allocator.Temp))
            {
                // The payload is an int slot then a bool, read in the order written; the joiner
                // gets slot 2 and is playing.
                reader.ReadValueSafe(out int slot);
                reader.ReadValueSafe(out bool playing);
                Assert.Equal((2, true), (slot, playing));
            }
            // The gate's Preparing entry is cleared once the joiner is ready.
            Assert.Null(JoinGate.Preparing);
            // The tip appears after a delay; 2.6 seconds is past it.
            Host.RunSeconds(2.6f);
            Assert.Equal("Player #2 joined and landed with the crew.", HUDManager.Instance.tipsPanelBody.text);
            // With the joiner ready the gate reopens at once for client 3.
            Assert.NotNull(GameScene.Join(3));
        }

        [Fact]
        public void AHelloWhileTheShipIsLandingIsAnsweredOnceItIsDown()
        {
            GameScene.Join(1);
            // StartGame begins the landing, so the hello arrives before the ship is down.
            Round.StartGame();
            Hears(1, 1);
            Deliver(0);
            Assert.True(Logged("player 1 arrived while the ship was landing"));
            // A hello during the landing is held, not answered.
            Assert.Empty(Host.Messages.Outbox(1));
            GameScene.Land();
            // The held hello is answered within one frame of landing.
            Frames.Run(1);
            Assert.Equal(Prefix + "LevelInfo", Host.Messages.Outbox(1).Single().Name);
        }

        [Fact]
        public void ARebuildThatDoesNotMatchIsTriedAgainUpToItsLimitThenPlayedOn()
        {
            GameScene.Land();
            JoinLate(1);
            // Forces the rebuilt facility's check to fail 5 times, more than the 3-try limit; the
            // finally resets this static field so later tests aren't affected.
            MoonRebuild.failChecks = 5;
            try
            {
                Rebuild(1);
                // The extra second gives the retries time to run.
                Host.RunSeconds(1f);
            }
            finally
            {
                MoonRebuild.failChecks = 0;
            }
            Assert.True(Logged("syncing again (try 2 of 3)"));
            Assert.True(Logged("syncing again (try 3 of 3)"));
            Assert.True(Logged("still after 3 tries; playing on it anyway."));
            // After the last try the joiner plays on and still reports Built.
            Assert.Equal(Prefix + "Built", Host.Messages.Outbox(0).Single().Name);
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
            // The writer starts at 64 bytes and may grow to 1 MiB (1 << 20); the using disposes it
            // after the send.
            void Say(string name, string text, NetworkDelivery delivery, params ulong[] to)
            {
                using var writer = new FastBufferWriter(64, Allocator.Temp, 1 << 20);
                writer.WriteValueSafe(text);
                Host.Messages.SendNamedMessage(name, to, writer, delivery);
            }
            GameScene.Join(2);
            GameScene.Join(3);
            // Spawned before landing, then Heard is cleared so nothing from the spawn counts.
            var other = new GameObject("OtherMod").AddComponent<OtherModBehaviour>();
            other.gameObject.AddComponent<NetworkObject>().Spawn();
            OtherModBehaviour.Heard.Clear();

            Round.StartGame();
            // Two frames after StartGame so recording is on before the messages below are sent.
            Frames.Run(2);
            // Of these, only reliable messages to every connected client and from other mods are
            // kept: ping 1 and "kept". Ping 2 and "unreliable" are unreliable, ping 3 and "to one"
            // have targets, and the Prefix message is this mod's own.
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
            // Clears what the host heard so the assertions see only the replay to the joiner.
            heard.Clear();
            OtherModBehaviour.Heard.Clear();
            Frames.Run(1);

            JoinLate(1);
            Rebuild(1);
            Assert.Equal(new[] { 1, 5 }, OtherModBehaviour.Heard);
            Assert.Equal(new[] { "kept" }, heard);
            // Ping 1, ping 5 and "kept" make the 3 replayed.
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
            // The first message is large, the second tiny.
            foreach (int size in new[] { 300000, 10 })
            {
                using var writer = new FastBufferWriter(64, Allocator.Temp, 1 << 20);
                writer.WriteBytesSafe(new byte[size]);
                // Sent to host and client 2, i.e. everyone connected, reliably, so both would
                // normally be recorded.
                Host.Messages.SendNamedMessage("OtherMod.Big", new ulong[] { 0, 2 }, writer, NetworkDelivery.Reliable);
            }
            GameScene.Land();
            // Cleared so only the replay counts.
            heard.Clear();
            JoinLate(1);
            Rebuild(1);
            // Only the 300000-byte message is replayed: after it the journal records nothing more,
            // even the 10-byte one.
            Assert.Equal(new[] { 300000 }, heard);
        }

        /// <summary>
        /// The component is added before NetworkObject and the spawn, so it exists when the object
        /// spawns; the default position is the origin.
        /// </summary>
        private static T Spawned<T>(string name, Vector3 at = default) where T : Component
        {
            var made = new GameObject(name);
            made.transform.position = at;
            T component = made.AddComponent<T>();
            made.AddComponent<NetworkObject>().Spawn();
            return component;
        }

        /// <summary>
        /// Each call creates its own Item asset, so scrap flag and name stay per item.
        /// </summary>
        private static Shovel Scrap(int value, Vector3 at)
        {
            Shovel item = Spawned<Shovel>("Bolt", at);
            item.itemProperties = ScriptableObject.CreateInstance<Item>();
            item.itemProperties.isScrap = true;
            item.itemProperties.itemName = "Bolt";
            item.SetScrapValue(value);
            return item;
        }

        // The joiner's game, caught up to the round: it has said it is built, and the host answers.
        private static void BuiltThenAnswered()
        {
            // Leaves the snapshot pieces for client 1 in its outbox, undelivered.
            JoinLate(1);
            Rebuild(1);
            Deliver(0);
        }

        [Fact]
        public void TheSnapshotGoesInPiecesOf1000Bytes24AFrameAndTheJoinerReassemblesIt()
        {
            GameScene.Land();
            // 400 scrap items, valued 0 to 399, spread along x.
            for (int i = 0; i < 400; i++)
            {
                Scrap(i, new Vector3(i, 0f, 0f));
            }
            Frames.Run(1);
            BuiltThenAnswered();
            // The first frame sends exactly 24 pieces.
            Assert.Equal(24, Host.Messages.Outbox(1).Count);
            // Each payload is at most 1000 data bytes plus 12 bytes of header: piece index, piece
            // count and the array length, 4 bytes each.
            Assert.All(Host.Messages.Outbox(1), piece => Assert.InRange(piece.Payload.Length, 1, 1000 + 12));
            Frames.Run(1);
            int pieces = Host.Messages.Outbox(1).Count;
            // The second frame adds more, up to another 24, so the snapshot needs more than 24
            // pieces but no more than 48.
            Assert.InRange(pieces, 25, 48);
            Deliver(1);
            // Delivering every piece rebuilds the snapshot: host and client 1 make 2 players, and
            // all 400 scrap arrive.
            Assert.True(Logged("caught up with the round: 2 players, 0 monsters, 0 webs, 0 doors, 400 scrap."));
            Assert.Equal(Prefix + "Ready", Host.Messages.Outbox(0).Single().Name);
        }

        [Fact]
        public void TheSnapshotBringsTheJoinersMoonUpToDate()
        {
            // One of each kind of thing the snapshot covers is built below, then set to a state
            // the joiner has to receive.
            PlayerControllerB walker = GameScene.Join(2);
            PlayerControllerB fallen = GameScene.Join(3);
            GameScene.Land();
            walker.TeleportPlayer(new Vector3(5f, 0f, 5f));
            fallen.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
            var giant = Spawned<ForestGiantAI>("ForestGiant", new Vector3(10f, 0f, 10f));
            var butler = Spawned<ButlerEnemyAI>("Butler");
            var masked = Spawned<MaskedPlayerEnemy>("MaskedPlayerEnemy");
            masked.creatureAnimator = masked.gameObject.AddComponent<Animator>();
            var zenvatro = ((NetworkObject)RoundManager.Instance.SpawnEnemyGameObject(Vector3.zero, 0f, -1, Zenvatro.Plugin.ZenvatroType)).GetComponent<ZenvatroAI>();
            var spider = Spawned<SandSpiderAI>("SandSpider");
            spider.meshContainer = new GameObject("MeshContainer").transform;
            spider.meshContainer.SetParent(spider.transform, false);
            var door = Spawned<DoorLock>("Door");
            door.gameObject.AddComponent<AnimatedObjectTrigger>();
            var mine = Spawned<Landmine>("Landmine");
            mine.mineAnimator = mine.gameObject.AddComponent<Animator>();
            var breaker = Spawned<BreakerBox>("BreakerBox");
            breaker.breakerSwitches = new[] { new GameObject("Switch").AddComponent<Animator>() };
            breaker.breakerSwitches[0].gameObject.AddComponent<AnimatedObjectTrigger>();
            Shovel bolt = Scrap(40, new Vector3(3f, 0f, 3f));
            bolt.gameObject.AddComponent<MeshFilter>();
            bolt.gameObject.AddComponent<MeshRenderer>();
            bolt.itemProperties.meshVariants = new[] { new Mesh { name = "Bolt" }, new Mesh { name = "Nut" } };
            bolt.itemProperties.materialVariants = new[] { new Material((Shader)null), new Material((Shader)null) };
            var bigDoor = Spawned<TerminalAccessibleObject>("BigDoor");
            bigDoor.isBigDoor = true;
            var turret = Spawned<Turret>("Turret");
            turret.turretAnimator = turret.gameObject.AddComponent<Animator>();
            var spikes = Spawned<SpikeRoofTrap>("SpikeRoofTrap");
            var exit = Spawned<EntranceTeleport>("EntranceTeleportB");
            Light lamp = new GameObject("Lamp") { tag = "PoweredLight" }.AddComponent<Light>();
            RoundManager.Instance.RefreshLightsList();
            // Two frames so the spawns settle before their state is changed.
            Frames.Run(2);
            giant.enemyHP = 5;
            giant.SwitchToBehaviourStateOnLocalClient(2);
            giant.transform.eulerAngles = new Vector3(0f, 90f, 0f);
            HarmonyLib.Traverse.Create(butler).Field("watchingPlayer").SetValue(walker);
            masked.mimickingPlayer = walker;
            zenvatro.isEnemyDead = true;
            spider.SpawnWebTrapClientRpc(Vector3.zero, new Vector3(0f, 0f, 8f));
            door.isLocked = false;
            door.GetComponent<AnimatedObjectTrigger>().boolValue = true;
            HarmonyLib.Traverse.Create(door).Field("isDoorOpened").SetValue(true);
            mine.hasExploded = true;
            bigDoor.SetDoorOpen(true);
            turret.turretActive = false;
            spikes.trapActive = false;
            exit.entranceId = 1;
            bolt.GetComponent<MeshFilter>().sharedMesh = bolt.itemProperties.meshVariants[1];
            bolt.GetComponent<MeshRenderer>().sharedMaterial = bolt.itemProperties.materialVariants[1];
            breaker.breakerSwitches[0].GetComponent<AnimatedObjectTrigger>().boolValue = true;
            breaker.isPowerOn = false;
            RoundManager.Instance.scrapCollectedInLevel = 7;
            // The snapshot is taken with the state above and waits in client 1's outbox.
            BuiltThenAnswered();

            // This client's moon as it stood before the host's answer.
            walker.transform.position = Vector3.zero;
            fallen.isPlayerDead = false;
            fallen.isPlayerControlled = true;
            Object.Destroy(fallen.deadBody.gameObject);
            fallen.deadBody = null;
            giant.enemyHP = 1;
            giant.SwitchToBehaviourStateOnLocalClient(0);
            giant.transform.position = Vector3.zero;
            HarmonyLib.Traverse.Create(butler).Field("watchingPlayer").SetValue(null);
            masked.mimickingPlayer = null;
            zenvatro.isEnemyDead = false;
            Object.Destroy(spider.webTraps[0].transform.parent.gameObject);
            spider.webTraps.Clear();
            door.isLocked = true;
            door.GetComponent<AnimatedObjectTrigger>().boolValue = false;
            mine.hasExploded = false;
            bigDoor.SetDoorOpen(false);
            turret.turretActive = true;
            spikes.trapActive = true;
            exit.entranceId = 2;
            bolt.GetComponent<MeshFilter>().sharedMesh = bolt.itemProperties.meshVariants[0];
            bolt.GetComponent<MeshRenderer>().sharedMaterial = bolt.itemProperties.materialVariants[0];
            breaker.breakerSwitches[0].GetComponent<AnimatedObjectTrigger>().boolValue = false;
            breaker.isPowerOn = true;
            bolt.SetScrapValue(1);
            bolt.transform.position = Vector3.zero;
            RoundManager.Instance.scrapCollectedInLevel = 0;
            Frames.Run(1);
            // A frame on each side of delivery, and three after, give the catch-up time to apply
            // across frames.
            Deliver(1);
            Frames.Run(3);

            Assert.Equal(new Vector3(5f, 0f, 5f), walker.transform.position);
            Assert.True(fallen.isPlayerDead);
            Assert.Equal(CauseOfDeath.Mauling, fallen.causeOfDeath);
            Assert.NotNull(fallen.deadBody);
            Assert.Equal((5, 2, new Vector3(10f, 0f, 10f)), (giant.enemyHP, giant.currentBehaviourStateIndex, giant.transform.position));
            // Compared to 3 decimal places.
            Assert.Equal(90f, giant.transform.eulerAngles.y, 3);
            Assert.Same(walker, HarmonyLib.Traverse.Create(butler).Field("watchingPlayer").GetValue());
            Assert.Same(walker, masked.mimickingPlayer);
            Assert.True(zenvatro.isEnemyDead);
            // The dead zenvatro enemy's scan node is hidden.
            Assert.False(zenvatro.GetComponentInChildren<ScanNodeProperties>(true).gameObject.activeSelf);
            Assert.Single(spider.webTraps);
            Assert.False(door.isLocked);
            Assert.True(door.GetComponent<AnimatedObjectTrigger>().boolValue);
            Assert.True(mine.hasExploded);
            Assert.True(HarmonyLib.Traverse.Create(bigDoor).Field<bool>("isDoorOpen").Value);
            Assert.False(turret.turretActive);
            Assert.False(spikes.trapActive);
            Assert.Equal(1, exit.entranceId);
            Assert.False(lamp.enabled);
            Assert.Equal("Nut", bolt.GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Same(bolt.itemProperties.materialVariants[1], bolt.GetComponent<MeshRenderer>().sharedMaterial);
            Assert.True(breaker.breakerSwitches[0].GetComponent<AnimatedObjectTrigger>().boolValue);
            Assert.False(breaker.isPowerOn);
            Assert.Equal(40, bolt.scrapValue);
            Assert.Equal(new Vector3(3f, 0f, 3f), bolt.transform.position);
            Assert.Equal(7, RoundManager.Instance.scrapCollectedInLevel);
            // Five seconds on, no ZenvatroBurst appeared and no section was skipped.
            Host.RunSeconds(5f);
            Assert.Null(Object.FindObjectOfType<ZenvatroBurst>());
            Assert.DoesNotContain(Host.Log, line => line.Contains("Skipped"));
        }

        [Fact]
        public void ASnapshotSectionThatFailsIsLoggedAndTheRestApplies()
        {
            GameScene.Land();
            var masked = Spawned<MaskedPlayerEnemy>("MaskedPlayerEnemy");
            Frames.Run(1);
            // The snapshot is taken and edited directly, with no join involved.
            MoonSnapshot snapshot = MoonSnapshot.Take();
            MoonSnapshot.EnemyState broken = snapshot.enemies[0];
            // An extra block the masked enemy fails to apply, beside a valid hp and a later scrap
            // count; the edited entry is stored back at index 0.
            broken.extra = new byte[] { 1 };
            broken.hp = 9;
            snapshot.enemies[0] = broken;
            snapshot.scrapCollected = 12;
            snapshot.Apply();
            Assert.True(Logged("Skipped catching up"));
            // The failure is logged, yet the same enemy's hp and the later scrap count still
            // apply.
            Assert.Equal(9, masked.enemyHP);
            Assert.Equal(12, RoundManager.Instance.scrapCollectedInLevel);
        }

        [Fact]
        public void SnapshotPiecesAreJoinedInOrderAndAPieceZeroStartsOver()
        {
            GameScene.Land();
            JoinLate(1);
            Rebuild(1);
            byte[] whole;
            // Serialises a snapshot holding only scrapCollected 21 into a 64-byte buffer that may
            // grow to 64 KiB.
            using (var writer = new FastBufferWriter(64, Allocator.Temp, 1 << 16))
            {
                new MoonSnapshot { scrapCollected = 21 }.Write(writer);
                whole = writer.ToArray();
            }
            // Delivers one snapshot piece from the host (0): index, count, then the bytes.
            void Piece(int index, int count, byte[] bytes) => Host.Messages.Receive(Prefix + "Snapshot", 0, Host.Bytes(w =>
            {
                w.WriteValueSafe(index);
                w.WriteValueSafe(count);
                w.WriteValueSafe(bytes);
            }));
            // Splits the bytes in two; for 9 bytes, half is 4 and the second piece gets the other
            // 5.
            int half = whole.Length / 2;
            NetworkManager.Singleton.PlayAs(1);
            // A piece 1 with no piece 0 before it is dropped.
            Piece(1, 2, whole[half..]);
            // A piece 0 of 3 starts a set of junk; the next piece 0 discards it and starts over.
            Piece(0, 3, new byte[] { 9, 9, 9 });
            Piece(0, 2, whole[..half]);
            // With only the first half in, the joiner is still waiting.
            Assert.True(LateJoiner.Waiting);
            Piece(1, 2, whole[half..]);
            // The last piece completes the set, which is applied at once.
            Assert.False(LateJoiner.Waiting);
            Assert.Equal(21, RoundManager.Instance.scrapCollectedInLevel);
        }

        [Fact]
        public void MonstersPrivateStateIsDescribedAndAppliedInItsPass()
        {
            PlayerControllerB watched = GameScene.Join(2);
            GameScene.Land();
            // Describe takes an enemy's private state as bytes; Apply restores it, in the early
            // pass or the later one.
            byte[] Describe(EnemyAI enemy) => MonsterCatchUp.Describe(enemy);
            var cave = Spawned<CaveDwellerAI>("CaveDweller");
            cave.adultContainer = new GameObject("Adult");
            cave.babyContainer = new GameObject("Baby");
            cave.spine2 = new GameObject("Spine2").transform;
            cave.propScript = cave.gameObject.AddComponent<Shovel>();
            cave.agent = cave.gameObject.AddComponent<UnityEngine.AI.NavMeshAgent>();
            var bracken = Spawned<FlowermanAI>("Flowerman");
            bracken.rightHandGrip = bracken.transform;
            bracken.creatureAnimator = bracken.gameObject.AddComponent<Animator>();
            Frames.Run(1);

            cave.adultContainer.SetActive(true);
            cave.leapSpeed = 30f;
            byte[] adult = Describe(cave);
            cave.adultContainer.SetActive(false);
            cave.leapSpeed = 0f;
            // The maneater's state goes in the early pass only.
            MonsterCatchUp.Apply(cave, adult, early: false);
            Assert.False(cave.adultContainer.activeSelf);
            MonsterCatchUp.Apply(cave, adult, early: true);
            Assert.True(cave.adultContainer.activeSelf);
            Assert.False(cave.babyContainer.activeSelf);
            Assert.Equal(30f, cave.leapSpeed);

            watched.KillPlayer(Vector3.zero);
            bracken.bodyBeingCarried = watched.deadBody;
            bracken.carryingPlayerBody = true;
            bracken.angerMeter = 3f;
            byte[] carrying = Describe(bracken);
            bracken.bodyBeingCarried = null;
            bracken.carryingPlayerBody = false;
            bracken.angerMeter = 0f;
            // Restores the carried body, attaches it to the right-hand grip, sets the carrying
            // animator flag and the anger meter.
            MonsterCatchUp.Apply(bracken, carrying, early: false);
            Assert.Same(watched.deadBody, bracken.bodyBeingCarried);
            Assert.Same(bracken.rightHandGrip, watched.deadBody.attachedTo);
            Assert.True(bracken.creatureAnimator.GetBool("carryingBody"));
            Assert.Equal(3f, bracken.angerMeter);

            // Another mod's enemy catches up through its own hooks.
            var other = Spawned<OtherModEnemy>("OtherModEnemy");
            other.mood = 4;
            byte[] mood = Describe(other);
            // The other mod's hook runs only in the later pass: 4 is left in the early pass, then
            // 4 + 100 = 104.
            MonsterCatchUp.Apply(other, mood, early: true);
            Assert.Equal(4, other.mood);
            MonsterCatchUp.Apply(other, mood, early: false);
            Assert.Equal(104, other.mood);
            Assert.True(Logged("OtherModEnemy catches late joiners up itself."));
        }

        [Fact]
        public void AQuietKillLeavesADeadButlerPoppedAndSilent()
        {
            GameScene.Land();
            var butler = Spawned<ButlerEnemyAI>("Butler");
            butler.creatureAnimator = butler.gameObject.AddComponent<Animator>();
            butler.creatureSFX = butler.gameObject.AddComponent<AudioSource>();
            // A 1-second mono clip (44100 samples at 44100 Hz) played so the test can see it
            // stopped.
            butler.creatureSFX.clip = AudioClip.Create("Hum", 44100, 1, 44100, false);
            butler.creatureSFX.Play();
            Frames.Run(1);
            MoonSnapshot snapshot = MoonSnapshot.Take();
            MoonSnapshot.EnemyState dead = snapshot.enemies[0];
            // Marks the butler dead in the snapshot only.
            dead.dead = true;
            snapshot.enemies[0] = dead;
            snapshot.Apply();
            // The butler dies quietly: death animation flag set, popping trigger and finish flag
            // on, and its sound stopped.
            Assert.True(butler.isEnemyDead);
            Assert.True(HarmonyLib.Traverse.Create(butler).Field<bool>("startedButlerDeathAnimation").Value);
            Assert.True(butler.creatureAnimator.IsTriggered("Popping"));
            Assert.True(butler.creatureAnimator.GetBool("popFinish"));
            Assert.False(butler.creatureSFX.isPlaying);
        }
    }
}
