/*
 * Tests the Zenvatro enemy from spawn to death: registration and config, the F5, F6 and F7 test
 * keys, hearing, spotting and rushing, the chomp-or-grab attack, carrying and escape, where hits
 * hurt, and the burst that drops syringes. The constructor spawns nothing. Each test places him
 * with Spawn and triggers contact through Touch and Catch, which call his collision handler
 * directly.
 */
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Zenvatro;

namespace Tests
{
    public class ZenvatroTests
    {
        /// <summary>
        /// These are compared with currentBehaviourStateIndex, so they must keep the order of his
        /// behaviour states.
        /// </summary>
        private const int Roaming = 0, Investigating = 1, Spotted = 2, Rushing = 3, Chomping = 4, Grabbing = 5, Carrying = 6;

        private readonly PlayerControllerB player;
        /// <summary>
        /// Not readonly, because Spawn and the F5 test assign it after construction.
        /// </summary>
        private ZenvatroAI zenvatro;

        public ZenvatroTests()
        {
            Host.NewRound();
            GameScene.Land();
            player = GameNetworkManager.Instance.localPlayerController;
            player.isInsideFactory = true;
            player.TeleportPlayer(RoundManager.Instance.insideAINodes[0].transform.position);
        }

        private static Zenvatro.Configuration.PluginConfig Config => Zenvatro.Plugin.BoundConfig;

        // Spawns him this far in front of the local player, facing them.
        private void Spawn(float distance)
        {
            // He spawns that many metres along world +z with yaw 180, so he faces -z, straight
            // back at the player.
            Vector3 at = player.transform.position + Vector3.forward * distance;
            var spawned = (Unity.Netcode.NetworkObject)RoundManager.Instance.SpawnEnemyGameObject(at, 180f, -1, Zenvatro.Plugin.ZenvatroType);
            zenvatro = spawned.GetComponent<ZenvatroAI>();
            Frames.Run(1);
        }

        private T Field<T>(string name) => Traverse.Create(zenvatro).Field<T>(name).Value;

        private void Touch() => zenvatro.OnCollideWithPlayer(player.GetComponent<Collider>());

        // Seen (he spots whoever is before him, or whoever touches him), then touched: the attack.
        private void Catch()
        {
            // A touch on an unaware enemy only makes him spot the player; the attack needs a touch
            // while he is Spotted, so a fresh spawn takes two touches.
            if (zenvatro.currentBehaviourStateIndex != Spotted)
            {
                Touch();
            }
            Assert.Equal(Spotted, zenvatro.currentBehaviourStateIndex);
            Touch();
        }

        [Fact]
        public void StartBindsSettingsRegistersTheEnemyAndSyringesAndInstallsTheTestKeys()
        {
            string cfg = Host.Cfg("Zenvatro");
            // Each " = " line is one bound setting, so adding or removing a setting changes this
            // 22.
            Assert.Equal(22, cfg.Split('\n').Count(line => line.Contains(" = ")));
            Assert.Contains("Grab reach = 1.1", cfg);
            var registered = Enemies.spawnableEnemies.Single(e => e.enemy.enemyName == "Zenvatro");
            Assert.Equal(35, registered.rarity);
            // Both syringes must be registered as plain items in this order, each with its prefab
            // among the network prefabs.
            Assert.Equal(new[] { "RetaSyringe", "GhkSyringe" }, Items.plainItems.Select(i => i.name));
            Assert.All(Items.plainItems, i => Assert.Contains(i.spawnPrefab, NetworkPrefabs.prefabs));

            string missing = Host.RunExample(folder => File.Delete(Path.Combine(folder, "zenvatroassets")), "1\n");
            Assert.Contains("Failed to load zenvatroassets.", missing);
            Assert.DoesNotContain("Plugin Zenvatro is loaded!", missing);
        }

        [Fact]
        public void TestKeysSpawnHearAndRemoveHimOrSayWhyNot()
        {
            Host.Press(Key.F7);
            // F7 with no Zenvatro present answers with a tip, and F5 spawns nothing while the
            // player is outside.
            Assert.Equal("No Zenvatro yet - press F5.", HUDManager.Instance.tipsPanelBody.text);
            player.isInsideFactory = false;
            Host.Press(Key.F5);
            Assert.Null(Object.FindObjectOfType<ZenvatroAI>());

            player.isInsideFactory = true;
            Host.Press(Key.F5);
            zenvatro = Object.FindObjectOfType<ZenvatroAI>();
            // F5 indoors picks the node whose distance from the player is nearest 15 m, among
            // nodes 10 to 20 m away or among all nodes if none lie in that band. For example,
            // nodes at 9, 12 and 19 m leave 12 and 19 in the band, off by 3 and 4, so the 12 m
            // node wins.
            float Off(Vector3 at) => Mathf.Abs(Vector3.Distance(at, player.transform.position) - 15f);
            var nodes = RoundManager.Instance.insideAINodes.Select(n => n.transform.position).ToList();
            var band = nodes.Where(n => Vector3.Distance(n, player.transform.position) is >= 10f and <= 20f).ToList();
            Assert.Equal((band.Count > 0 ? band : nodes).Min(Off), Off(zenvatro.transform.position), 3);
            Frames.Run(1);
            Assert.Equal(Investigating, zenvatro.currentBehaviourStateIndex);

            zenvatro.SwitchToBehaviourStateOnLocalClient(Roaming);
            // F7 sends a roaming enemy to investigate the player's exact position; F6 removes him,
            // and he is gone after one frame.
            Host.Press(Key.F7);
            Assert.Equal(Investigating, zenvatro.currentBehaviourStateIndex);
            Assert.Equal(player.transform.position, zenvatro.destination);

            Host.Press(Key.F6);
            Frames.Run(1);
            Assert.Null(Object.FindObjectOfType<ZenvatroAI>());
        }

        [Fact]
        public void RoamsMuttersHearsSpotsAndRushes()
        {
            Spawn(40f);
            Host.RunSeconds(26f);
            AudioSource near = zenvatro.voice.near;
            Assert.Contains(near.clip.name, new[] { "Roam", "Barka4" });
            Assert.Equal(Roaming, zenvatro.currentBehaviourStateIndex);

            // Loudness 0.4 is ignored and 0.6 starts an investigation; a player then put 5 m ahead
            // is spotted within 0.3 s.
            RoundManager.Instance.PlayAudibleNoise(zenvatro.transform.position + Vector3.left * 5f, 20f, 0.4f);
            Assert.Equal(Roaming, zenvatro.currentBehaviourStateIndex);
            RoundManager.Instance.PlayAudibleNoise(zenvatro.transform.position + Vector3.left * 5f, 20f, 0.6f);
            Assert.Equal(Investigating, zenvatro.currentBehaviourStateIndex);
            Host.RunSeconds(0.5f);

            player.TeleportPlayer(zenvatro.transform.position + zenvatro.transform.forward * 5f);
            Host.RunSeconds(0.3f);
            Assert.Equal(Spotted, zenvatro.currentBehaviourStateIndex);
            // This waits frame by frame with no limit, so it never ends if he stays Spotted;
            // afterwards he must rush at speed 9.
            while (zenvatro.currentBehaviourStateIndex == Spotted)
            {
                Frames.Run(1);
            }
            Assert.Equal(Rushing, zenvatro.currentBehaviourStateIndex);
            Assert.Equal(9f, zenvatro.agent.speed);
        }

        [Fact]
        public void TouchChompsOrGrabsByKillChance()
        {
            Host.With(Config.KillChance, 100f, () =>
            {
                Spawn(2f);
                Catch();
                Assert.Equal(Chomping, zenvatro.currentBehaviourStateIndex);
                Host.RunSeconds(0.6f);
                Assert.Equal(CauseOfDeath.Mauling, player.causeOfDeath);
            });

            // The first case leaves the player dead, so the grab case runs on a new instance with
            // its own round, player and enemy.
            var fresh = new ZenvatroTests();
            Host.With(Config.KillChance, 0f, () =>
            {
                fresh.Spawn(2f);
                fresh.Catch();
                Assert.Equal(Grabbing, fresh.zenvatro.currentBehaviourStateIndex);
                Assert.Same(fresh.zenvatro, fresh.player.inAnimationWithEnemy);
            });
        }

        [Fact]
        public void GrabCarriesTheVictimToADropSpotWithinTheDistancesThenRests()
        {
            Host.With(Config.KillChance, 0f, () =>
            {
                Spawn(2f);
                Vector3 grabbedAt = zenvatro.transform.position;
                Catch();
                // The drop spot stored in carryTo must lie between the configured minimum and
                // maximum distance from where he grabbed.
                Host.RunSeconds(0.8f);
                Assert.Equal(Carrying, zenvatro.currentBehaviourStateIndex);
                float carried = Vector3.Distance(grabbedAt, Field<Vector3>("carryTo"));
                Assert.InRange(carried, Config.CarryDistanceMin.Value, Config.CarryDistanceMax.Value);

                // Carry time is distance divided by speed, plus 1 s of slack. Afterwards he roams
                // with 13 to 15 s of rest left, during which a touch does not make him spot the
                // player.
                Host.RunSeconds(carried / Config.CarrySpeed.Value + 1f);
                Assert.Null(player.inAnimationWithEnemy);
                Assert.Equal(Roaming, zenvatro.currentBehaviourStateIndex);
                Assert.InRange(Traverse.Create(zenvatro).Property<float>("TestRestLeft").Value, 13f, 15f);

                Touch();
                Assert.Equal(Roaming, zenvatro.currentBehaviourStateIndex);
            });
        }

        [Fact]
        public void HeldPlayerLooksAtHimAndWhacksFree()
        {
            Host.With(Config.KillChance, 0f, () =>
            {
                Spawn(2f);
                Catch();
                Host.RunSeconds(0.8f);
                Camera camera = player.gameplayCamera;
                float fov = 0f;
                // Look records the gameplay camera's field of view as it starts rendering: 80
                // while the player is held, though the camera reads 60 outside rendering.
                void Look(UnityEngine.Rendering.ScriptableRenderContext context, Camera seen)
                {
                    if (seen == camera) fov = seen.fieldOfView;
                }
                UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += Look;
                Frames.Run(1);
                UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering -= Look;
                Assert.Equal(80f, fov);
                Assert.Equal(60f, camera.fieldOfView);

                // Two whacks 0.4 s apart leave the player held with the tip at 2/3; the third
                // whack frees the player alive.
                for (int i = 0; i < 2; i++)
                {
                    Mouse.PressLeftButton();
                    Host.RunSeconds(0.4f);
                }
                Assert.Same(zenvatro, player.inAnimationWithEnemy);
                Assert.Equal("Whack him! : [LMB] (2/3)", HUDManager.Instance.controlTipLines[0].text);
                Mouse.PressLeftButton();
                Frames.Run(1);
                Assert.Null(player.inAnimationWithEnemy);
                Assert.False(player.isPlayerDead);
            });
        }

        [Fact]
        public void OnlyHitsToTheBackOfHisHeadHurt()
        {
            Spawn(10f);
            PlayerControllerB hitter = GameScene.Join(1);
            hitter.isInsideFactory = true;
            Vector3 at = zenvatro.transform.position;

            // A hit from 2 m to his right leaves his health at 4 and hurt at 0, but makes him spot
            // the player. A hit from 110° off his facing, which is behind him, costs 1 health and
            // sets hurt to 1.
            hitter.TeleportPlayer(at + zenvatro.transform.right * 2f);
            zenvatro.HitEnemy(1, hitter);
            Assert.Equal(4, zenvatro.enemyHP);
            Assert.Equal(0f, Field<float>("hurt"));
            Assert.Equal(Spotted, zenvatro.currentBehaviourStateIndex);

            hitter.TeleportPlayer(at + Quaternion.Euler(0f, 110f, 0f) * zenvatro.transform.forward * 2f);
            zenvatro.HitEnemy(1, hitter);
            Assert.Equal(3, zenvatro.enemyHP);
            Assert.Equal(1f, Field<float>("hurt"));
        }

        [Fact]
        public void DiesBurstsHurtsNearbyAndDropsSyringesWorthTheirRange()
        {
            Spawn(10f);
            Vector3 head = zenvatro.face.transform.position;
            // The player stands 2.5 m behind his head and 1.6 m below it; four hits kill him, and
            // the burst later takes 10 of the player's health.
            player.TeleportPlayer(head - zenvatro.transform.forward * 2.5f - Vector3.up * 1.6f);
            for (int i = 0; i < 4; i++)
            {
                zenvatro.HitEnemy(1, player);
            }
            Assert.True(zenvatro.isEnemyDead);
            Assert.Equal(0, Zenvatro.Plugin.ZenvatroType.numberSpawned);
            // 1.5 s after death there are three syringes worth 29 to 60 each. Together they make
            // up the level's scrap total, they are still falling, and his face renderer is
            // switched off.
            Host.RunSeconds(1.5f);

            Assert.Equal(90, player.health);
            var syringes = Object.FindObjectsOfType<SyringeItem>();
            Assert.Equal(new[] { "GhkSyringe", "RetaSyringe", "RetaSyringe" }, syringes.Select(s => s.itemProperties.name).OrderBy(n => n));
            Assert.All(syringes, s => Assert.InRange(s.scrapValue, 29, 60));
            Assert.Equal(syringes.Sum(s => s.scrapValue), RoundManager.Instance.totalScrapValueInLevel);
            Assert.All(syringes, s => Assert.True(s.fallTime > 0f && s.fallTime < 1f));
            Assert.NotNull(Object.FindObjectOfType<ZenvatroBurst>());
            Assert.False(zenvatro.face.enabled);
        }
    }
}
