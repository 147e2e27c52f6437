/*
 * Drives one spawned Omshaq enemy through a simulated round and checks him from outside: his state
 * index, agent speed, private fields read through Harmony's Traverse, the local player's cause of
 * death and objects left in the scene. Each test starts from the constructor's fresh round, with
 * the enemy on the first inside AI node. It then moves the player with TeleportPlayer and advances
 * time with Host.RunSeconds or Frames.Run. Timing checks bracket each event between two waits, so
 * the order of assertions is the timeline. Tests that need a living player again call Reset, which
 * rebuilds the round.
 */
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Omshaq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class OmshaqTests
    {
        /// <summary>
        /// These are compared with currentBehaviourStateIndex, so they must follow the order of his
        /// behaviour states; reordering those states breaks every state assertion here.
        /// </summary>
        private const int Roaming = 0, Chasing = 1, Hugging = 2, JumpSlam = 3, Eating = 4;

        private readonly PlayerControllerB player;
        private readonly OmshaqAI omshaq;

        public OmshaqTests()
        {
            Host.NewRound();
            GameScene.Land();
            player = GameNetworkManager.Instance.localPlayerController;
            Vector3 at = RoundManager.Instance.insideAINodes[0].transform.position;
            // The spawned object is cast to NetworkObject and its EnemyAI cast down to OmshaqAI,
            // so this throws if the registered prefab carries another AI type.
            omshaq = (OmshaqAI)((Unity.Netcode.NetworkObject)RoundManager.Instance.SpawnEnemyGameObject(at, 0f, -1, Omshaq.Plugin.OmshaqType))
                .GetComponent<EnemyAI>();
            // One frame passes so the new enemy has updated once before any test acts on him.
            Frames.Run(1);
        }

        // Puts the local player inside the facility, this far in front of him (or behind, when negative).
        private void PlayerInside(float ahead)
        {
            // The player is flagged as indoors before the teleport, since the enemy spawned on an
            // inside node and the tests expect him to react to the player there.
            player.isInsideFactory = true;
            player.TeleportPlayer(omshaq.transform.position + omshaq.transform.forward * ahead);
        }

        /// <summary>
        /// The field name is a plain string, so renaming a field in OmshaqAI is not caught when
        /// compiling, only when these lookups run.
        /// </summary>
        private T Field<T>(string name) => Traverse.Create(omshaq).Field<T>(name).Value;

        [Fact]
        public void StartBindsTheSettingsInstallsTheCameraAndRegistersTheEnemy()
        {
            string cfg = Host.Cfg("Omshaq");
            // Each line holding " = " is one bound setting, so adding or removing a setting
            // changes this 20.
            Assert.Equal(20, cfg.Split('\n').Count(line => line.Contains(" = ")));
            Assert.Contains("Spawn weight = 32", cfg);
            Assert.NotNull(GameObject.FindObjectOfType<OmshaqCamera>());

            var registered = Enemies.spawnableEnemies.Single(e => e.enemy.enemyName == "Omshaq");
            Assert.Equal(32, registered.rarity);
            Assert.Equal("OmshaqTN", registered.terminalNode.name);
            Assert.Equal("OmshaqTK", registered.infoKeyword.name);
            Assert.Contains(NetworkPrefabs.prefabs, p => p == registered.enemy.enemyPrefab);
            Assert.Contains(StartOfRound.Instance.currentLevel.Enemies, e => e.enemyType == registered.enemy && e.rarity == 32);

            // RunExample runs a copy of the plugin folder with the asset bundle file deleted and
            // "1" as console input; loading must report the failure and stop before announcing the
            // plugin.
            string missing = Host.RunExample(folder => File.Delete(Path.Combine(folder, "omshaqassets")), "1\n");
            Assert.Contains("Failed to load custom assets.", missing);
            Assert.DoesNotContain("Plugin Omshaq is loaded!", missing);
        }

        [Fact]
        public void RoamsBetweenNodesWithPauses()
        {
            Vector3 start = omshaq.transform.position;
            // Samples the agent speed after each of 2000 single frames; walking is the highest
            // speed sampled, 0.6.
            var speeds = Enumerable.Range(0, 40 * 50).Select(_ =>
            {
                Frames.Run(1);
                return omshaq.agent.speed;
            }).ToList();
            Assert.Equal(0.6f, speeds.Max(), 3);
            int walking = speeds.IndexOf(speeds.Max());
            // Some frame after the first walking one must show speed 0, which is the pause between
            // nodes.
            Assert.Contains(0f, speeds.Skip(walking));
            Assert.NotEqual(start, omshaq.transform.position);
            Assert.Equal(Roaming, omshaq.currentBehaviourStateIndex);
        }

        [Fact]
        public void HearsLoudNoisesInRangeAndInvestigates()
        {
            Vector3 behind = omshaq.transform.position - omshaq.transform.forward * 10f;
            // Three noises that must not be heard: loudness 0.4 at 10 m, the same spot at 0.6 but
            // tagged with noise ID 75, and full loudness 20 m behind. Only the untagged 0.6 noise
            // at 10 m starts an investigation.
            RoundManager.Instance.PlayAudibleNoise(behind, 30f, 0.4f);
            RoundManager.Instance.PlayAudibleNoise(behind, 30f, 0.6f, 0, false, 75);
            RoundManager.Instance.PlayAudibleNoise(omshaq.transform.position - omshaq.transform.forward * 20f, 30f, 1f);
            Assert.False(Field<bool>("investigating"));

            RoundManager.Instance.PlayAudibleNoise(behind, 30f, 0.6f);
            Assert.True(Field<bool>("investigating"));
            // He heads for the exact noise position, and one second later he walks at 1.2, double
            // his 0.6 roaming pace.
            Assert.Equal(behind, omshaq.destination);
            Host.RunSeconds(1f);
            Assert.Equal(1.2f, omshaq.agent.speed, 3);
        }

        [Fact]
        public void HisOwnFootstepsNeitherStopHisRoamingNorDrownARealNoise()
        {
            var feet = omshaq.GetComponentInChildren<OmshaqAnimationEvents>();
            float walked = 0f, closest = float.MaxValue;
            // The noise starts at infinity, so the distance to it is infinite and closest stays at
            // float.MaxValue through the first walk.
            Vector3 noise = Vector3.positiveInfinity;
            void Walk(float seconds)
            {
                // Two footsteps per simulated second, each followed by half a second of play:
                // Walk(40) makes 80 strikes and adds up the distance moved after each one.
                for (int strike = 0; strike < seconds * 2; strike++)
                {
                    Vector3 from = omshaq.transform.position;
                    feet.Footstep();
                    Host.RunSeconds(0.5f);
                    walked += Vector3.Distance(from, omshaq.transform.position);
                    closest = Mathf.Min(closest, Vector3.Distance(noise, omshaq.transform.position));
                }
            }
            Walk(40f);
            // More than 10 m covered while his own footsteps play shows they neither stop him nor
            // send him off to investigate; a real noise afterwards must still draw him to within
            // 1.5 m.
            Assert.True(walked > 10f, $"walked {walked} m");

            noise = omshaq.transform.position - omshaq.transform.forward * 10f;
            RoundManager.Instance.PlayAudibleNoise(noise, 30f, 0.6f);
            Walk(15f);
            Assert.True(closest < 1.5f, $"came within {closest} m");
        }

        [Fact]
        public void SpotsAPlayerAndChasesInBurstsWithStamina()
        {
            PlayerInside(10f);
            Host.RunSeconds(0.3f);
            Assert.Equal(Chasing, omshaq.currentBehaviourStateIndex);
            Assert.Same(player, omshaq.targetPlayer);

            float Speed()
            {
                // Putting the player back 10 m ahead before every 0.2 s sample keeps him in sight
                // and out of reach, so only stamina changes the speed; 100 samples cover 20 s.
                player.TeleportPlayer(omshaq.transform.position + omshaq.transform.forward * 10f);
                Host.RunSeconds(0.2f);
                return omshaq.agent.speed;
            }
            var speeds = Enumerable.Range(0, 100).Select(_ => Speed()).ToList();
            // If no sample reaches full speed 3, IndexOf gives -1 and the FindIndex below throws.
            int running = speeds.IndexOf(3f);
            int spent = speeds.FindIndex(running, s => s < 3f);
            // The burst must last 8.5 to 10.5 s: for example, running at 5 and spent at 52 give 47
            // samples, which is 9.4 s.
            Assert.InRange((spent - running) * 0.2f, 8.5f, 10.5f);
            int panting = speeds.FindIndex(spent, s => s == 0f);
            int recovering = speeds.FindIndex(panting, s => s > 0f);
            // The rest at speed 0 must fit 0.85 to 1.25 times 4 s, with a few samples of slack,
            // which is 2.8 to 5.2 s.
            Assert.InRange((recovering - panting) * 0.2f, 0.85f * 4f - 0.6f, 1.25f * 4f + 0.2f);
            Assert.Equal(3f, speeds.Skip(recovering).Max());
        }

        [Fact]
        public void GivesUpAfterLosingSightForEightSeconds()
        {
            PlayerInside(10f);
            Host.RunSeconds(0.3f);
            Assert.Equal(Chasing, omshaq.currentBehaviourStateIndex);
            // Fifty metres straight up takes the player out of sight; he is still chasing at 7.5 s
            // and roaming again by 9.5 s.
            player.TeleportPlayer(omshaq.transform.position + Vector3.up * 50f);
            Host.RunSeconds(7.5f);
            Assert.Equal(Chasing, omshaq.currentBehaviourStateIndex);
            Host.RunSeconds(2f);
            Assert.Equal(Roaming, omshaq.currentBehaviourStateIndex);
        }

        [Fact]
        public void FollowsATargetOutsideThroughTheDoor()
        {
            EntranceTeleport inside = GameObject.FindObjectsOfType<EntranceTeleport>().Single(e => !e.isEntranceToBuilding);
            omshaq.agent.Warp(inside.entrancePoint.position + Vector3.back * 6f);
            // With identity rotation he faces +z, and the entrance point where the player stands
            // is 6 m ahead of him, so the player is in view.
            omshaq.transform.rotation = Quaternion.identity;
            Frames.Run(1);
            player.isInsideFactory = true;
            player.TeleportPlayer(inside.entrancePoint.position);
            Host.RunSeconds(0.5f);
            Assert.Equal(Chasing, omshaq.currentBehaviourStateIndex);

            player.isInsideFactory = false;
            // The player reappears at the paired outside entrance, or at the origin if
            // FindExitPoint finds none.
            player.TeleportPlayer(inside.FindExitPoint() ? inside.exitScript.entrancePoint.position : Vector3.zero);
            Host.RunSeconds(6f);
            Assert.True(omshaq.isOutside);
        }

        [Fact]
        public void CatchRollsGroundPoundEatOrHugByTheChances()
        {
            var config = Omshaq.Plugin.BoundConfig;
            // Host.With sets a chance for the block it runs. Both chances at 0 give a hug that
            // crushes between 1.6 and 1.8 s. Eat chance 100 gives a mauling by 1.4 s that leaves
            // no body. Ground-pound chance 100 gives a jump slam whose fall kills between 2.1 and
            // 2.3 s.
            Host.With(config.GroundPoundChance, 0f, () => Host.With(config.EatChance, 0f, () =>
            {
                PlayerInside(1f);
                omshaq.OnCollideWithPlayer(player.GetComponent<Collider>());
                Assert.Equal(Hugging, omshaq.currentBehaviourStateIndex);
                Assert.Same(omshaq, player.inAnimationWithEnemy);
                Host.RunSeconds(1.6f);
                Assert.False(player.isPlayerDead);
                Host.RunSeconds(0.2f);
                Assert.Equal(CauseOfDeath.Crushing, player.causeOfDeath);
            }));

            Reset();
            Host.With(config.GroundPoundChance, 0f, () => Host.With(config.EatChance, 100f, () =>
            {
                PlayerInside(1f);
                omshaq.OnCollideWithPlayer(player.GetComponent<Collider>());
                Assert.Equal(Eating, omshaq.currentBehaviourStateIndex);
                Host.RunSeconds(1.4f);
                Assert.Equal(CauseOfDeath.Mauling, player.causeOfDeath);
                Assert.Null(player.deadBody);
            }));

            Reset();
            // Only the ground-pound chance is set here; a roll of 100 must pick the jump slam over
            // eating.
            Host.With(config.GroundPoundChance, 100f, () =>
            {
                PlayerInside(1f);
                omshaq.OnCollideWithPlayer(player.GetComponent<Collider>());
                Assert.Equal(JumpSlam, omshaq.currentBehaviourStateIndex);
                Host.RunSeconds(2.1f);
                Assert.False(player.isPlayerDead);
                Host.RunSeconds(0.2f);
                Assert.Equal(CauseOfDeath.Gravity, player.causeOfDeath);
            });
        }

        // Back to a fresh round with a living player and a new Omshaq.
        private void Reset()
        {
            // Building a whole test instance reruns the constructor's new round and spawn. Its
            // player and enemy are then written into this instance's readonly fields through
            // Traverse, which can assign fields that ordinary code outside the constructor cannot.
            var fresh = new OmshaqTests();
            Traverse.Create(this).Field("player").SetValue(fresh.player);
            Traverse.Create(this).Field("omshaq").SetValue(fresh.omshaq);
        }

        [Fact]
        public void NoGroundPoundWhileCrouchedInTheShip()
        {
            Host.With(Omshaq.Plugin.BoundConfig.GroundPoundChance, 100f, () =>
            {
                // He is flagged as outside before being warped into the ship's inner room with the
                // player 1 m ahead. Even at ground-pound chance 100, the catch must turn into a
                // hug or an eat that holds the player.
                omshaq.SetEnemyOutside(true);
                omshaq.agent.Warp(StartOfRound.Instance.shipInnerRoomBounds.bounds.center);
                player.TeleportPlayer(omshaq.transform.position + Vector3.forward);
                Frames.Run(1);
                omshaq.OnCollideWithPlayer(player.GetComponent<Collider>());
                Assert.Contains(omshaq.currentBehaviourStateIndex, new[] { Hugging, Eating });
                Assert.Same(omshaq, player.inAnimationWithEnemy);
            });
        }

        [Fact]
        public void JumpSlamGrabsInTheAirPinsAndPoundsTwice()
        {
            var config = Omshaq.Plugin.BoundConfig;
            // Zero cooldown and 500 per second make the jump slam start within 0.6 s of seeing the
            // player 8 m ahead; Reset runs inside the blocks so the new round and enemy begin
            // under these settings.
            Host.With(config.JumpSlamCooldown, 0f, () => Host.With(config.JumpSlamChancePerSecond, 500f, () =>
            {
                Reset();
                PlayerInside(8f);
                Host.RunSeconds(0.6f);
                Assert.Equal(JumpSlam, omshaq.currentBehaviourStateIndex);
                Host.RunSeconds(1.1f);
                Assert.Same(omshaq, player.inAnimationWithEnemy);
                Host.RunSeconds(1f);
                Assert.Equal(CauseOfDeath.Gravity, player.causeOfDeath);
            }));
        }

        [Fact]
        public void VoiceLinesAndFootstepsWithNoiseTremorAndShake()
        {
            AudioSource lines = omshaq.transform.Find("VoiceLines").GetComponent<AudioSource>();
            Host.RunSeconds(36f);
            Assert.Contains(lines.clip.name, new[] { "IdleWalking", "Giggle", "Pssh" });

            // He spots the player and runs at them; his next step is felt 3 m away.
            PlayerInside(10f);
            Host.RunSeconds(1.5f);
            PlayerInside(3f);
            Transform camera = player.gameplayCamera.transform;
            Quaternion before = camera.localRotation;
            bool heard = false;
            // A second Omshaq 10 m to his right serves as listener: his footstep must set its
            // investigating flag, so others hear the steps he himself ignores.
            var listener = RoundManager.Instance.SpawnEnemyGameObject(omshaq.transform.position + Vector3.right * 10f, 0f, -1, Omshaq.Plugin.OmshaqType);
            omshaq.GetComponentInChildren<OmshaqAnimationEvents>().Footstep();
            heard = Traverse.Create(((Unity.Netcode.NetworkObject)listener).GetComponent<OmshaqAI>()).Field<bool>("investigating").Value;
            Assert.True(heard);
            AudioSource step = omshaq.transform.Find("Footsteps1").GetComponent<AudioSource>();
            Assert.StartsWith("Stomp", step.clip.name);
            Assert.True(HUDManager.Instance.playerScreenShakeAnimator.IsTriggered("smallShake"));
            // Check runs just before the next frame renders and requires the tremor to have turned
            // the camera by then; three seconds later the rotation must equal the original.
            Application.onBeforeRender += Check;
            Frames.Run(1);
            Application.onBeforeRender -= Check;
            Host.RunSeconds(3f);
            Assert.Equal(before, camera.localRotation);

            void Check() => Assert.NotEqual(before, camera.localRotation);
        }

        [Fact]
        public void DiesSwellsAndBurstsIntoANukeWithGoreAndLegs()
        {
            PlayerInside(5f);
            // 11 damage leaves him alive and 1 more kills him, so he has 12 health.
            omshaq.HitEnemy(11, player);
            Assert.False(omshaq.isEnemyDead);
            omshaq.HitEnemy(1, player);
            Assert.True(omshaq.isEnemyDead);
            Transform spine = omshaq.GetComponentsInChildren<Transform>().Single(t => t.name == "Spine02");
            // Five seconds after death the Spine02 bone has swollen to 1.1 to 1.3 times its size.
            // By 8.1 s the nuke has gone off, the gore holds two leg meshes and at least five
            // chunks, and the player 5 m away has died of Blast.
            Host.RunSeconds(5f);
            Assert.InRange(spine.localScale.x, 1.1f, 1.3f);
            Host.RunSeconds(3.1f);
            Assert.NotNull(GameObject.FindObjectOfType<OmshaqNuke>());
            GameObject gore = RoundManager.Instance.mapPropsContainer.transform.Find("OmshaqGore").gameObject;
            Assert.Equal(2, gore.GetComponentsInChildren<MeshFilter>().Count(m => m.name.EndsWith("Leg")));
            Assert.True(gore.GetComponentsInChildren<OmshaqGoreChunk>().Length >= 5);
            Assert.Equal(CauseOfDeath.Blast, player.causeOfDeath);
            Host.RunSeconds(3.1f);
            // Unity's overloaded == reports a destroyed object as null, so this holds once the
            // enemy has been destroyed.
            Assert.True(omshaq == null);
        }

        [Fact]
        public void BlastSparesAPlayerBeyondTheHurtRadius()
        {
            player.isInsideFactory = true;
            omshaq.KillEnemyOnOwnerClient();
            // The blast point is taken 0.5 m above the hold point's parent; at 31 m from it the
            // player still has full health after the 8.1 s.
            Vector3 chest = omshaq.holdPoint.parent.position + Vector3.up * 0.5f;
            player.TeleportPlayer(chest + Vector3.forward * 31f);
            Host.RunSeconds(8.1f);
            Assert.Equal(100, player.health);
        }
    }
}
