/*
 * Exercises the revive item. The constructor starts a round with a second player joined, puts both
 * inside, and kills that player 2 m in front of the host, who does the reviving. Tests spawn the
 * item with F8, hold it and use it with a left click. They then follow the revive timeline through
 * the animation, the camera, the body's attachment and the revived player's state. Refusals show
 * up as tip text, and a handmade binary clip checks how ReviveClip parses and samples.
 */
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using LethalLib.Modules;
using Shaqible;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Tests
{
    public class ShaqibleTests
    {
        private readonly PlayerControllerB reviver;
        private readonly PlayerControllerB dead;

        public ShaqibleTests()
        {
            Host.NewRound();
            dead = GameScene.Join(1);
            GameScene.Land();
            reviver = GameNetworkManager.Instance.localPlayerController;
            dead.isInsideFactory = reviver.isInsideFactory = true;
            Vector3 floor = RoundManager.Instance.insideAINodes[0].transform.position;
            dead.TeleportPlayer(floor + Vector3.forward * 2f);
            reviver.TeleportPlayer(floor);
            // His body is left at that spot for the tests to revive or refuse.
            dead.KillPlayer(Vector3.zero);
        }

        private static string Tip => HUDManager.Instance.tipsPanelBody.text;

        // F8 spawns one beside the host, who picks it up.
        private ShaqibleItem Hold()
        {
            Host.Press(Key.F8);
            ShaqibleItem item = Object.FindObjectOfType<ShaqibleItem>();
            // Whichever ShaqibleItem is found first goes to the reviver through the grab RPC, as
            // if he had picked it up.
            reviver.GrabObjectClientRpc(true, item.NetworkObject);
            return item;
        }

        private static void Use()
        {
            // One frame passes after the click so the use is handled before the caller asserts.
            Mouse.PressLeftButton();
            Frames.Run(1);
        }

        [Fact]
        public void StartBindsSettingsLoadsTheClipAndRegistersTheScrapWithItsValueRange()
        {
            string cfg = Host.Cfg("jalrinia.Shaqible");
            Assert.Contains("Spawn weight = 12", cfg);
            Assert.Contains("Min value = 10", cfg);
            Assert.Equal(100, ReviveClip.Instance.End);

            Item item = Shaqible.Plugin.ShaqibleItemType;
            Assert.Equal(25, item.minValue);
            Assert.Equal(25, item.maxValue);
            // The scrap must carry spawn weight 12 both in LethalLib's list and in the current
            // level's spawnable scrap.
            Assert.Contains(Items.scrapItems, s => s.item == item && s.rarity == 12);
            Assert.Contains(StartOfRound.Instance.currentLevel.spawnableScrap, s => s.spawnableItem == item && s.rarity == 12);

            string missing = Host.RunExample(folder => File.Delete(Path.Combine(folder, "shaqibleassets")), "1\n");
            Assert.Contains("Failed to load the shaqibleassets bundle.", missing);
            Assert.DoesNotContain("Plugin jalrinia.Shaqible is loaded!", missing);
        }

        [Fact]
        public void UsingItBesideABodyRevivesThePlayerOnEveryClient()
        {
            ShaqibleItem item = Hold();
            DeadBodyInfo body = dead.deadBody;
            int living = StartOfRound.Instance.livingPlayers;
            Use();

            Assert.NotNull(reviver.playerBodyAnimator.GetComponent<ReviveAnimation>());
            Assert.NotNull(Object.FindObjectOfType<ReviveCamera>());
            Assert.Equal("ShaqibleReviveChest", body.attachedTo.name);
            Assert.False(body.canBeGrabbedBackByPlayers);
            Assert.True(reviver.inSpecialInteractAnimation);
            Transform camera = reviver.gameplayCamera.transform;
            // eye is the camera's resting local position; 0.5 s in, Look samples it just before
            // rendering, when the revive view must have moved it by more than 1 m.
            Vector3 eye = camera.localPosition;
            Vector3 during = eye;
            void Look() => during = camera.localPosition;
            Host.RunSeconds(0.5f);
            Application.onBeforeRender += Look;
            Frames.Run(1);
            Application.onBeforeRender -= Look;
            Assert.True(Vector3.Distance(eye, during) > 1f);

            // Revived by 1.4 s after use, body released and grabbable again by 2.4 s, camera and
            // animation gone by 3.4 s.
            Host.RunSeconds(0.9f);
            Assert.False(dead.isPlayerDead);
            Assert.True(dead.isPlayerControlled);
            Assert.Equal(100, dead.health);
            Assert.True(dead.isInsideFactory);
            Assert.Equal(living + 1, StartOfRound.Instance.livingPlayers);
            Assert.InRange(Vector3.Distance(dead.transform.position, reviver.transform.position), 0.5f, 2f);

            Host.RunSeconds(1f);
            Assert.Null(body.attachedTo);
            Assert.True(body.canBeGrabbedBackByPlayers);
            Host.RunSeconds(1f);
            Assert.Null(Object.FindObjectOfType<ReviveCamera>());
            Assert.Null(reviver.playerBodyAnimator.GetComponent<ReviveAnimation>());
            Assert.False(reviver.inSpecialInteractAnimation);
            // Unity's Vector3 == allows a tiny tolerance, so the camera must be back at its
            // resting position to within float error.
            Assert.True(eye == camera.localPosition);
        }

        [Fact]
        public void WithNoRevivableBodyItGivesTheMatchingTipAndRevivesNoOne()
        {
            Hold();
            DeadBodyInfo body = dead.deadBody;
            // Each step undoes the previous condition before it sets the next one, so only one
            // refusal applies at a time.
            body.isInShip = true;
            Use();
            Assert.Equal("Bodies on the ship can't be revived.", Tip);

            body.isInShip = false;
            body.attachedTo = reviver.transform;
            Use();
            Assert.Equal("Someone's carrying that body.", Tip);

            body.attachedTo = null;
            // At 5 m from the chest the body is found but too far to use; at 7 m nothing is found
            // at all, and the player stays dead with no revive camera.
            reviver.TeleportPlayer(body.bodyParts[Revive.Chest].position + Vector3.back * 5f);
            Use();
            Assert.Equal("Get closer to the body.", Tip);

            reviver.TeleportPlayer(body.bodyParts[Revive.Chest].position + Vector3.back * 7f);
            Use();
            Assert.Equal("No one to revive nearby.", Tip);
            Assert.True(dead.isPlayerDead);
            Assert.Null(Object.FindObjectOfType<ReviveCamera>());
        }

        [Fact]
        public void CheckBodyAndFindBodyRefuseByTheirRules()
        {
            // The living reviver has no body. A body is also refused while its object is inactive
            // or flagged deactivated, and each flag is restored before the next check.
            Assert.Equal(Revive.Refusal.NoBody, Revive.CheckBody(reviver));
            Assert.Equal(Revive.Refusal.None, Revive.CheckBody(dead));
            dead.deadBody.gameObject.SetActive(false);
            Assert.Equal(Revive.Refusal.NoBody, Revive.CheckBody(dead));
            dead.deadBody.gameObject.SetActive(true);
            dead.deadBody.deactivated = true;
            Assert.Equal(Revive.Refusal.NoBody, Revive.CheckBody(dead));
            dead.deadBody.deactivated = false;

            PlayerControllerB other = GameScene.Join(2);
            other.TeleportPlayer(reviver.transform.position + Vector3.right * 2.5f);
            other.KillPlayer(Vector3.zero);
            // Within radius 3, the dead player's body 2 m away is chosen over the other one 2.5 m
            // away. Once that body is on the ship, the other is chosen. Once that one is held, the
            // search returns null with Carried as the reason.
            Assert.Same(dead, Revive.FindBody(reviver, 3f, out Revive.Refusal why));
            Assert.Equal(Revive.Refusal.None, why);

            dead.deadBody.isInShip = true;
            Assert.Same(other, Revive.FindBody(reviver, 3f, out why));
            other.deadBody.grabBodyObject = Object.FindObjectOfType<ShaqibleItem>() ?? Hold();
            other.deadBody.grabBodyObject.isHeld = true;
            Assert.Null(Revive.FindBody(reviver, 3f, out why));
            Assert.Equal(Revive.Refusal.Carried, why);
        }

        [Fact]
        public void TheClipSamplesBetweenFramesAndClampsAtItsEnds()
        {
            // The real clip is saved here and put back in finally, so the handmade clip never
            // reaches other tests.
            ReviveClip loaded = ReviveClip.Instance;
            try
            {
                var data = new MemoryStream();
                using (var w = new BinaryWriter(data))
                {
                    // Header integers; the values 10, 3, 5 and 9 come back as Fps, Pour, Spank and
                    // End.
                    foreach (int header in new[] { 1, 10, 2, 3, 0, 0, 5, 9, 1 })
                    {
                        w.Write(header);
                    }
                    // A length-prefixed UTF-8 bone path, then two rotation keys (identity and 90°
                    // yaw), two pelvis positions at y 0 and 1, and four seven-float body records
                    // with x set to the record index.
                    byte[] path = System.Text.Encoding.UTF8.GetBytes("spine");
                    w.Write(path.Length);
                    w.Write(path);
                    foreach (Quaternion q in new[] { Quaternion.identity, Quaternion.Euler(0f, 90f, 0f) })
                    {
                        w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w);
                    }
                    foreach (float y in new[] { 0f, 1f })
                    {
                        w.Write(0f); w.Write(y); w.Write(0f);
                    }
                    for (int i = 0; i < 4; i++)
                    {
                        w.Write((float)i); w.Write(0f); w.Write(0f); w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f);
                    }
                }
                byte[] bytes = data.ToArray();
                ReviveClip.Load(bytes);
                ReviveClip clip = ReviveClip.Instance;
                Assert.Equal(("spine", 10, 3, 5, 9), (clip.Paths[0], clip.Fps, clip.Pour, clip.Spank, clip.End));
                // Sampling interpolates between keys: 0.25 gives y 0.25, and 0.5 gives a 45° yaw.
                // Times beyond either end clamp to the first or last key, so 7 gives 1, -3 gives 0
                // and BodyChest(5) gives x 3.
                Assert.Equal(0.25f, clip.Pelvis(0.25f).y, 4);
                Assert.Equal(1f, clip.Pelvis(7f).y);
                Assert.Equal(0f, clip.Pelvis(-3f).y);
                Assert.Equal(45f, clip.Rotation(0, 0.5f).eulerAngles.y, 2);
                Assert.Equal(0.5f, clip.BodyHips(0.5f).position.x, 4);
                Assert.Equal(3f, clip.BodyChest(5f).position.x, 4);

                // Cutting off the last four bytes must make Load throw and leave the earlier
                // Instance in place.
                Assert.ThrowsAny<System.Exception>(() => ReviveClip.Load(bytes.Take(bytes.Length - 4).ToArray()));
                Assert.Same(clip, ReviveClip.Instance);
            }
            finally
            {
                ReviveClip.Instance = loaded;
            }
        }
    }
}
