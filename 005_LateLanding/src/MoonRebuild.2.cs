using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace LateLanding
{
    /// <summary>
    /// Builds a late joiner the level the host's client built, from the blueprint that came with the join,
    /// and waits out the rest of the setup before asking for the snapshot.
    /// </summary>
    internal static class MoonRebuild
    {
        /// <summary>How long the level setup is given before the snapshot is asked for.</summary>
        internal const float LevelSetupSeconds = 9f;

        /// <summary>How long a joiner waits for the facility to finish building before waiting in the ship instead.</summary>
        private const float BuildGiveUpSeconds = 80f;

        /// <summary>How long to wait for the host's snapshot before giving up.</summary>
        private const float SnapshotGiveUpSeconds = 30f;

        /// <summary>The field on a monster's AI that holds the main entrance's position.</summary>
        private const string MainEntranceField = "mainEntrancePosition";

        private enum Step { Idle, Generating, SettingUp, AwaitingSnapshot }

        private static Step step = Step.Idle;
        private static float snapshotAt;
        private static float giveUpAt;
        private static LateNet.LevelInfo info;

        /// <summary>Starts rebuilding the level the host's client built.</summary>
        internal static void Start(LateNet.LevelInfo levelInfo)
        {
            info = levelInfo;
            RoundManager rm = RoundManager.Instance;

            // This moon builds no facility: there's nothing to rebuild, so go straight to the snapshot.
            if (!rm.currentLevel.spawnEnemiesAndScrap
                && !StartOfRound.Instance.levels[info.levelID].spawnEnemiesAndScrap)
            {
                Plugin.Logger.LogInfo("No facility on this moon; asking for the snapshot.");
                step = Step.AwaitingSnapshot;
                // The snapshot timeout starts here, because this path skips the generation and
                // setup steps.
                giveUpAt = Time.time + SnapshotGiveUpSeconds;
                LateNet.AskSnapshot();
                return;
            }

            Plugin.Logger.LogInfo($"Rebuilding the facility from seed {info.seed}.");

            // The journal is read before generation so the replays after it have the host's
            // entries to apply.
            LandingJournal.Read(info.journal);
            // Running the host's generation call locally, as if received, builds the same facility
            // from the same seed instead of asking the host to generate again for everyone.
            RunAsReceived(rm, delegate
            {
                if (info.moldIterations > 0)
                {
                    rm.GenerateNewLevelClientRpc(info.seed, info.levelID, info.moldIterations,
                        info.moldStart, info.destroyedMold.Length > 0 ? info.destroyedMold : null);
                }
                else
                {
                    // With no mold spread, 0 iterations and a start of -1 are passed.
                    rm.GenerateNewLevelClientRpc(info.seed, info.levelID, 0, -1, (int[])null);
                }
            });
            LandingJournal.ReplayGeneration();

            giveUpAt = Time.time + BuildGiveUpSeconds;
            step = Step.Generating;
        }

        /// <summary>Waits out the generation, then sets the level up and asks for the snapshot.</summary>
        internal static void Tick()
        {
            RoundManager rm = RoundManager.Instance;

            // This is checked before the completion test, so a build that finishes at the deadline
            // is still accepted in the branch below.
            if (step == Step.Generating && !rm.dungeonCompletedGenerating && Time.time >= giveUpAt)
            {
                Plugin.Logger.LogWarning($"The facility didn't finish building in {BuildGiveUpSeconds:0} s; waiting in the ship until takeoff.");
                step = Step.Idle;
                LateJoiner.CouldNotMatch();
                return;
            }

            if (step == Step.Generating && rm.dungeonCompletedGenerating)
            {
                if (!Matches(rm))
                {
                    // Building a level that doesn't match the one the host made would strand this
                    // player somewhere the host isn't.
                    Plugin.Logger.LogWarning($"The rebuilt facility doesn't match the host's ({Fingerprint(rm)} here, {info.interiorNodes}/{info.interiorHash:F0} there); waiting in the ship until takeoff.");
                    step = Step.Idle;
                    LateJoiner.CouldNotMatch();
                    return;
                }

                // The deadline is set before the setup calls run, so time spent in them counts
                // against LevelSetupSeconds.
                snapshotAt = Time.time + LevelSetupSeconds;
                step = Step.SettingUp;
                // Each of these isolated, so one failing doesn't skip the rest.
                MoonSnapshot.Safely("the facility's lights", rm.RefreshLightsList);
                MoonSnapshot.Safely("the level setup", rm.SetLevelObjectVariables);
                // Private, so it's accessed by name.
                MoonSnapshot.Safely("the monster list", () =>
                    AccessTools.Method(typeof(RoundManager), "RefreshEnemiesList").Invoke(rm, null));
                if (StartOfRound.Instance.currentLevel.levelIncludesSnowFootprints)
                {
                    MoonSnapshot.Safely("the snow footprints", StartOfRound.Instance.InstantiateFootprintsPooledObjects);
                }
                foreach (EnemyAI allAi in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
                {
                    MoonSnapshot.Safely($"re-pointing {allAi.enemyType?.enemyName} at the facility", allAi.GetAINodes);
                }
                MoonSnapshot.Safely("finishing the monsters' start-up", FinishMonsterStartup);
                foreach (TerminalAccessibleObject d in UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>())
                {
                    MoonSnapshot.Safely("a big door's set-up", d.InitializeValues);
                }

                // Setup replay runs after the doors and monsters are initialised, so replayed
                // changes are applied on top of their fresh state rather than wiped by it.
                LandingJournal.ReplaySetup();

                Plugin.Logger.LogInfo("Facility rebuilt and matches the host's; setting the level up.");
            }
            else if (step == Step.SettingUp && Time.time >= snapshotAt)
            {
                step = Step.AwaitingSnapshot;
                giveUpAt = Time.time + SnapshotGiveUpSeconds;
                LateNet.AskSnapshot();
            }
            else if (step == Step.AwaitingSnapshot && Time.time >= giveUpAt)
            {
                Plugin.Logger.LogWarning($"No snapshot from the host after {SnapshotGiveUpSeconds:0} s; waiting in the ship until takeoff.");
                step = Step.Idle;
                LateJoiner.CouldNotMatch();
            }
        }

        /// <summary>
        /// Redoes the parts of the monsters' start-up that need the facility's nodes: the sand spider's home
        /// node and mesh rotation, the cave dweller's node copy, and the main-entrance position.
        /// </summary>
        private static void FinishMonsterStartup()
        {
            // Only spiders without a home node are set. One that already has a node keeps it.
            foreach (SandSpiderAI spider in UnityEngine.Object.FindObjectsOfType<SandSpiderAI>().Where(s => s.homeNode == null))
            {
                spider.homeNode = spider.ChooseClosestNodeToPosition(spider.transform.position, false, 2);
                Traverse.Create(spider).Field<Quaternion>("meshContainerTargetRotation").Value = Quaternion.identity;
            }
            foreach (CaveDwellerAI dweller in UnityEngine.Object.FindObjectsOfType<CaveDwellerAI>())
            {
                EnemyAI ai = dweller;
                // The list is copied into the temp array here because the cave dweller reads its
                // nodes from that array.
                ai.nodesTempArray = ai.allAINodes.ToArray();
            }
            foreach (MaskedPlayerEnemy masked in UnityEngine.Object.FindObjectsOfType<MaskedPlayerEnemy>()
                .Where(m => !m.isOutside))
            {
                Traverse.Create(masked).Field<Vector3>(MainEntranceField).Value
                    = RoundManager.FindMainEntrancePosition(true, false);
            }
            // Every other monster that has the field and hasn't had it set yet.
            foreach (EnemyAI e in UnityEngine.Object.FindObjectsOfType<EnemyAI>().Where(e => !(e is MaskedPlayerEnemy)))
            {
                FieldInfo f = AccessTools.Field(e.GetType(), MainEntranceField);
                // A zero vector is taken to mean "not set yet", so a field that already holds a
                // position is left alone. The type check keeps SetValue from failing on a field of
                // another type with the same name.
                if (f != null && f.FieldType == typeof(Vector3) && (Vector3)f.GetValue(e) == Vector3.zero)
                {
                    f.SetValue(e, RoundManager.FindMainEntrancePosition(false, false));
                }
            }
        }

        internal static void Reset()
        {
            step = Step.Idle;
            // Clearing the journal with the step keeps a later join from replaying a past round's
            // entries.
            LandingJournal.Reset();
        }

        /// <summary>Writes the level's rebuild recipe into what the host's client reported.</summary>
        internal static void Describe(LateNet.LevelInfo levelInfo, ulong joiner)
        {
            StartOfRound sr = StartOfRound.Instance;
            RoundManager rm = RoundManager.Instance;

            levelInfo.seed = sr.randomMapSeed;
            levelInfo.levelID = sr.currentLevelID;
            levelInfo.moldIterations = rm.currentLevel.moldSpreadIterations;
            levelInfo.moldStart = rm.currentLevel.moldStartPosition;

            MoldSpreadManager mold = UnityEngine.Object.FindObjectOfType<MoldSpreadManager>();
            // Destroyed mold is sent only when mold spreads. Otherwise an empty array goes out,
            // never null.
            levelInfo.destroyedMold = mold != null && levelInfo.moldIterations > 0
                ? mold.planetMoldStates[sr.currentLevelID].destroyedMold.ToArray()
                : new int[0];

            // A missing node list counts as 0 nodes and a hash of 0, the same way Matches reads it
            // on the joiner's side.
            levelInfo.interiorNodes = rm.insideAINodes?.Length ?? 0;
            levelInfo.interiorHash = Hash(rm);

            levelInfo.journal = LandingJournal.Describe(joiner);
        }

        /// <summary>
        /// A cheap fingerprint of the built inside: a weighted sum of every interior node's rounded position.
        /// </summary>
        private static float Hash(RoundManager rm)
        {
            if (rm.insideAINodes == null) return 0f;
            // Null nodes are skipped. Rounding each coordinate keeps small float drift from
            // changing the sum. For example, a node at (10.4, 2.6, -3.2) adds 10*3 + 3*7 + (-3)*11
            // = 18.
            return rm.insideAINodes.Where(n => n != null)
                .Sum(n => Mathf.Round(n.transform.position.x) * 3f
                        + Mathf.Round(n.transform.position.y) * 7f
                        + Mathf.Round(n.transform.position.z) * 11f);
        }

        private static string Fingerprint(RoundManager rm)
        {
            return $"{rm.insideAINodes?.Length ?? 0}/{Hash(rm):F0}";
        }

        /// <summary>Only the node count and the position sum are compared, the sum to within half a unit.</summary>
        private static bool Matches(RoundManager rm)
        {
            return (rm.insideAINodes?.Length ?? 0) == info.interiorNodes
                && Mathf.Abs(Hash(rm) - info.interiorHash) < 0.5f;
        }

        /// <summary>
        /// Runs a ClientRpc's body as if it had been received, by setting the private exec stage to Execute
        /// before the call. The field and the enum value are both looked up by name.
        /// </summary>
        internal static void RunAsReceived(NetworkBehaviour behaviour, Action call)
        {
            FieldInfo field = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");
            // Netcode runs a ClientRpc's body only when this stage reads Execute; otherwise the
            // call would just try to send it, which a client can't do for a ClientRpc. The field
            // is looked up by name, so a renamed field leaves this null and the next line throws.
            field.SetValue(behaviour, Enum.Parse(field.FieldType, "Execute"));
            call();
        }
    }
}
