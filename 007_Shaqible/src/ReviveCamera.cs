/*
 * Shows an orbiting third-person view of the local player during a revive. It moves the gameplay
 * camera just before each render, then puts it back at the start of the next Update, so the game's
 * own scripts still find the camera's original local pose. Begin saves the shadow, visor and
 * look-lock state, hides the arms and visor, and hooks Apply to Application.onBeforeRender. End
 * unhooks Apply, restores the saved state and destroys the object. The static field allows one
 * instance at a time. The view is placed relative to a frame transform and eases in and out with
 * ReviveAnimation's current frame.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace Shaqible
{
    /// <summary>
    /// Third-person camera for the Shaqible.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    internal class ReviveCamera : MonoBehaviour
    {
        /// <summary>
        /// The one live camera; Begin ends any earlier one before it creates its own.
        /// </summary>
        private static ReviveCamera active;

        private const float StartYaw = 35f;
        private const float StartPitch = 33f;
        private const float Distance = 4f;
        private const float MinPitch = 5f;
        private const float MaxPitch = 80f;

        private static readonly Vector3 LookAt = new Vector3(0.2f, 0.5f, 0.8f);

        private const float EaseFrames = 12f;
        private const float WallPadding = 0.25f;

        private PlayerControllerB player;
        private Transform frame;
        private ReviveAnimation anim;
        private Transform cam;

        /// <summary>
        /// State saved by Begin and written back by End.
        /// </summary>
        private ShadowCastingMode savedShadows;
        private bool savedVisor;
        private bool savedLookLock;
        private Renderer[] visorMeshes;
        private bool[] visorMeshesShown;

        private bool moved;
        private Vector3 savedPosition;
        private Quaternion savedRotation;
        private float yaw = StartYaw;
        private float pitch = StartPitch;

        public static void Begin(PlayerControllerB local, Transform reviveFrame, ReviveAnimation animation)
        {
            // Ending first lets the previous instance restore its changes before this one saves
            // state; otherwise the already-altered values would be saved as originals.
            End();
            active = new GameObject("ShaqibleReviveCamera").AddComponent<ReviveCamera>();
            active.player = local;
            active.frame = reviveFrame;
            active.anim = animation;
            active.cam = local.gameplayCamera.transform;
            active.savedShadows = local.thisPlayerModel.shadowCastingMode;
            active.savedVisor = local.visorCamera.enabled;
            active.savedLookLock = local.disableLookInput;

            // On draws the mesh as well as its shadow.
            local.thisPlayerModel.shadowCastingMode = ShadowCastingMode.On;
            local.thisPlayerModelArms.enabled = false;
            local.visorCamera.enabled = false;
            active.visorMeshes = local.localVisor.GetComponentsInChildren<Renderer>();
            active.visorMeshesShown = new bool[active.visorMeshes.Length];
            for (int i = 0; i < active.visorMeshes.Length; i++)
            {
                active.visorMeshesShown[i] = active.visorMeshes[i].enabled;
                active.visorMeshes[i].enabled = false;
            }
            // Blocks the game's own look handling while Orbit reads the same input.
            local.disableLookInput = true;
            // Apply runs once per frame, just before rendering.
            Application.onBeforeRender += active.Apply;
        }

        public static void End()
        {
            if (active == null)
            {
                return;
            }
            Application.onBeforeRender -= active.Apply;
            active.Restore();
            PlayerControllerB p = active.player;
            if (p != null)
            {
                p.disableLookInput = active.savedLookLock;
                if (active.visorMeshes != null)
                {
                    for (int i = 0; i < active.visorMeshes.Length; i++)
                    {
                        if (active.visorMeshes[i] != null)
                        {
                            active.visorMeshes[i].enabled = active.visorMeshesShown[i];
                        }
                    }
                }
                // Skipped if the player died during the revive, which leaves the model, arms and
                // visor camera as death set them.
                if (!p.isPlayerDead)
                {
                    p.thisPlayerModel.shadowCastingMode = active.savedShadows;
                    p.thisPlayerModelArms.enabled = true;
                    p.visorCamera.enabled = active.savedVisor;
                }
            }
            Destroy(active.gameObject);
            active = null;
        }

        private void OnDestroy()
        {
            Application.onBeforeRender -= Apply;
            if (active == this)
            {
                active = null;
            }
        }

        /// <summary>Puts back what Apply changed before the game's scripts run, then reads the look input.</summary>
        private void Update()
        {
            Restore();
            Orbit();
        }

        /// <summary>
        /// Hand the camera back exactly as it was before Apply moved it.
        /// </summary>
        private void Restore()
        {
            // The moved flag means the camera is written back only after Apply has actually saved
            // a pose. Both Update and End call this.
            if (moved && cam != null)
            {
                cam.localPosition = savedPosition;
                cam.localRotation = savedRotation;
            }
            moved = false;
        }

        private void Orbit()
        {
            if (player == null || player.quickMenuManager.isMenuOpen || player.isTypingChat)
            {
                return;
            }
            IngamePlayerSettings settings = IngamePlayerSettings.Instance;
            // A raw delta of 10 with sensitivity 10 turns the view by 0.8 degrees.
            Vector2 look = player.playerActions.Movement.Look.ReadValue<Vector2>()
                * 0.008f * settings.settings.lookSensitivity;
            if (settings.flipCamera)
            {
                look.x = -look.x;
            }
            if (settings.settings.invertYAxis)
            {
                look.y = -look.y;
            }
            yaw += look.x;
            // Pitch is clamped to 5..80 degrees, so the camera stays above the target and never
            // passes over the top.
            pitch = Mathf.Clamp(pitch - look.y, MinPitch, MaxPitch);
        }

        private void Apply()
        {
            if (cam == null || frame == null || anim == null)
            {
                return;
            }

            float current = anim.Frame;
            // With 12 ease frames, frame 6 gives 0.5, and SmoothStep leaves 0.5 at 0.5. The ease
            // also falls off over the last 12 frames before the clip's End.
            float ease = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(current / EaseFrames, (ReviveClip.Instance.End - current) / EaseFrames)));

            // Saved just before the move, so Restore undoes exactly this frame's change.
            savedPosition = cam.localPosition;
            savedRotation = cam.localRotation;
            moved = true;
            Vector3 target = frame.TransformPoint(LookAt);
            // Positive pitch lifts the back vector: at 33 degrees and distance 4 the camera sits
            // about 2.2 m above and 3.4 m behind the target, in the frame's orientation.
            Vector3 want = target + frame.rotation * (Quaternion.Euler(pitch, yaw, 0f) * Vector3.back) * Distance;

            Vector3 toWant = want - target;
            // A 0.2 m sphere pulls the camera in front of walls, but never closer than 0.5 m to
            // the target.
            if (Physics.SphereCast(target, 0.2f, toWant.normalized, out RaycastHit hit,
                    toWant.magnitude, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore))
            {
                want = target + toWant.normalized * Mathf.Max(0.5f, hit.distance - WallPadding);
            }
            // Moves from the camera's current world pose by ease, so at an ease of 0 the game's
            // view is unchanged.
            cam.position = Vector3.Lerp(cam.position, want, ease);
            cam.rotation = Quaternion.Slerp(cam.rotation, Quaternion.LookRotation(target - want, Vector3.up), ease);
        }
    }
}
