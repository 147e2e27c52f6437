using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Shaqible
{
    /// <summary>
    /// The Shaqible. Used beside a dead crewmate's body, its holder kneels and feeds it to them. The
    /// holder's machine asks, the host checks the body and starts the revive, and every client plays
    /// it and brings the player back at the clip's frames.
    /// </summary>
    public class ShaqibleItem : GrabbableObject
    {
        /// <summary>How near the body's chest the holder has to be.</summary>
        private const float ReviveRange = 3f;

        /// <summary>The health a revived player comes back with.</summary>
        private const int RevivedHealth = 100;

        private Coroutine reviving;

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            PlayerControllerB reviver = playerHeldBy;
            // Only the holder's own machine reads the use, and one revive runs at a time.
            if (!buttonDown || reviving != null || reviver == null || reviver != GameNetworkManager.Instance.localPlayerController)
            {
                return;
            }
            PlayerControllerB dead = Revive.FindBody(reviver, ReviveRange, out Revive.Refusal why);
            if (dead == null)
            {
                Tip(why);
                return;
            }
            if (!Revive.FindKneelSpot(reviver, dead.deadBody, out _, out _))
            {
                Tip(Revive.Refusal.NoRoom);
                return;
            }
            ReviveServerRpc((int)reviver.playerClientId, (int)dead.playerClientId);
        }

        /// <summary>
        /// The host checks the body and the kneel spot again, from its own state, before everyone
        /// starts.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void ReviveServerRpc(int reviverId, int deadId)
        {
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            PlayerControllerB reviver = players[reviverId];
            PlayerControllerB dead = players[deadId];
            if (reviving != null || Revive.CheckBody(dead) != Revive.Refusal.None
                || Vector3.Distance(reviver.transform.position, dead.deadBody.bodyParts[Revive.Chest].position) > ReviveRange
                || !Revive.FindKneelSpot(reviver, dead.deadBody, out Vector3 spot, out float yaw))
            {
                return;
            }
            BeginReviveClientRpc(reviverId, deadId, spot, yaw);
        }

        [ClientRpc]
        public void BeginReviveClientRpc(int reviverId, int deadId, Vector3 spot, float yaw)
        {
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            reviving = StartCoroutine(Reviving(players[reviverId], players[deadId], spot, yaw));
        }

        /// <summary>
        /// The reviver kneels at the spot and plays the clip with the body held by its chest; at
        /// Pour the player comes back, at Spank the body is let go, and at End the camera is handed
        /// back and the clip's animation removed.
        /// </summary>
        private IEnumerator Reviving(PlayerControllerB reviver, PlayerControllerB dead, Vector3 spot, float yaw)
        {
            ReviveClip clip = ReviveClip.Instance;
            DeadBodyInfo body = dead.deadBody;
            bool couldBeGrabbed = body.canBeGrabbedBackByPlayers;
            bool local = reviver == GameNetworkManager.Instance.localPlayerController;

            // The clip's poses are relative to the kneeling reviver: this frame stands at the spot,
            // turned to the chosen yaw, and the guide the body's chest hangs on moves in it.
            Transform frame = new GameObject("ShaqibleReviveFrame").transform;
            frame.SetPositionAndRotation(spot, Quaternion.Euler(0f, yaw, 0f));
            Transform guide = new GameObject("ShaqibleReviveChest").transform;
            guide.SetParent(frame, false);

            reviver.TeleportPlayer(spot, true, yaw);
            reviver.inSpecialInteractAnimation = true;
            ReviveAnimation animation = ReviveAnimation.Play(reviver, transform);
            if (local)
            {
                ReviveCamera.Begin(reviver, frame, animation);
            }
            Revive.Attach(body, guide);

            bool brought = false;
            bool released = false;
            // A reviver who dies mid-revive stops it.
            while (animation.Frame < clip.End && !reviver.isPlayerDead)
            {
                float at = animation.Frame;
                Pose chest = clip.BodyChest(at);
                guide.localPosition = chest.position;
                guide.localRotation = chest.rotation;
                if (!brought && at >= clip.Pour)
                {
                    brought = true;
                    // The player gets up where the body's hips lie, on the reviver's floor.
                    Vector3 hips = frame.TransformPoint(clip.BodyHips(at).position);
                    Revive.Bring(dead, reviver, new Vector3(hips.x, spot.y, hips.z), RevivedHealth);
                }
                if (!released && at >= clip.Spank)
                {
                    released = true;
                    Revive.Release(body, couldBeGrabbed);
                }
                yield return null;
            }

            if (!released)
            {
                Revive.Release(body, couldBeGrabbed);
            }
            reviver.inSpecialInteractAnimation = false;
            if (local)
            {
                ReviveCamera.End();
            }
            Destroy(animation);
            Destroy(frame.gameObject);
            reviving = null;
        }

        private static void Tip(Revive.Refusal why)
        {
            HUDManager.Instance.DisplayTip("Shaqible", Revive.Explain(why));
        }
    }
}
