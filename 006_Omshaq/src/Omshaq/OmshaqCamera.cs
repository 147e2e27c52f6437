/*
 * Shakes the local player's gameplay camera with short decaying tremors and can force it to face a
 * world point for one frame; the change is applied just before rendering and undone on the next
 * Update. Install creates a hidden host that persists across scene loads and hooks Apply onto
 * Application.onBeforeRender. AddTremor queues impulses and LookAtThisFrame stamps a target for
 * the current frame. Apply sums the live impulses, saves the camera's local pose and then
 * overwrites it. The -10000 execution order runs the host's Update early, so scripts running later
 * in Update see the restored pose.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace Omshaq
{
    [DefaultExecutionOrder(-10000)]
    internal class OmshaqCamera : MonoBehaviour
    {
        private struct Impulse
        {
            public float time;
            public float strength;
        }

        /// <summary>
        /// Static and shared by every caller. Entries older than six decay periods (1.92 s) are
        /// dropped in TremorAmplitude.
        /// </summary>
        private static readonly List<Impulse> impulses = new List<Impulse>();
        private const float DecaySeconds = 0.32f;
        private const float MaxPitchRollDegrees = 0.3f;
        private const float MaxBobMetres = 0.006f;

        private static Transform shakenCamera;
        private static Quaternion savedRotation;
        private static Vector3 savedPosition;
        private static Vector3 lookTarget;
        private static int lookFrame = -1;

        public static void Install()
        {
            var host = new GameObject("OmshaqCamera") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(host);
            host.AddComponent<OmshaqCamera>();
            Application.onBeforeRender += Apply;
        }

        public static void AddTremor(float strength)
        {
            // The config multiplier is applied here, so impulses already queued keep their
            // original scale.
            if (strength <= 0.001f) return;
            impulses.Add(new Impulse { time = Time.time, strength = strength * Plugin.BoundConfig.TremorStrength.Value });
        }

        // Aimed at a world point rather than along the camera's own heading,
        // because during the aim phase the heading is still where the player is
        // looking.
        public static void LookAtThisFrame(Vector3 target)
        {
            lookTarget = target;
            lookFrame = Time.frameCount;
        }

        private void Update()
        {
            Restore();
        }

        private static void Restore()
        {
            if (shakenCamera == null) return;
            shakenCamera.localRotation = savedRotation;
            shakenCamera.localPosition = savedPosition;
            shakenCamera = null;
        }

        private static float TremorAmplitude()
        {
            float now = Time.time;
            float amplitude = 0f;
            // Walks backwards so that RemoveAt does not skip the next entry.
            for (int i = impulses.Count - 1; i >= 0; i--)
            {
                float age = now - impulses[i].time;
                if (age > DecaySeconds * 6f)
                {
                    impulses.RemoveAt(i);
                    continue;
                }
                // Each impulse ramps up linearly over 0.03 s and then decays exponentially. For
                // example, an impulse of strength 1 that is 0.32 s old contributes 1 × 1 × e^-1 ≈
                // 0.37. The sum is capped at 1.
                float rise = Mathf.Clamp01(age / 0.03f);
                amplitude += impulses[i].strength * rise * Mathf.Exp(-age / DecaySeconds);
            }
            return Mathf.Min(amplitude, 1f);
        }

        private static void Apply()
        {
            bool lookActive = lookFrame == Time.frameCount;
            if (impulses.Count == 0 && !lookActive) return;

            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null || player.gameplayCamera == null) return;

            float amplitude = TremorAmplitude();
            if (amplitude <= 0.0005f && !lookActive) return;

            // Restoring first means that if two renders happen without an Update between them, the
            // saved pose is the unshaken one.
            Restore();
            Transform camera = player.gameplayCamera.transform;
            shakenCamera = camera;
            savedRotation = camera.localRotation;
            savedPosition = camera.localPosition;

            if (lookActive && (lookTarget - camera.position).sqrMagnitude > 0.0001f)
            {
                camera.rotation = Quaternion.LookRotation(lookTarget - camera.position, Vector3.up);
            }

            if (amplitude > 0.0005f)
            {
                float time = Time.time;
                // Two sines at unrelated frequencies give jitter that does not visibly repeat.
                // Their weights of 0.6 and 0.4 keep the peak at amplitude × 0.3 degrees.
                float pitch = (Mathf.Sin(time * 71f) * 0.6f + Mathf.Sin(time * 113f + 1.3f) * 0.4f) * amplitude * MaxPitchRollDegrees;
                float roll = (Mathf.Sin(time * 89f + 0.7f) * 0.6f + Mathf.Sin(time * 131f + 2.1f) * 0.4f) * amplitude * MaxPitchRollDegrees;
                float bob = Mathf.Sin(time * 97f + 0.4f) * amplitude * MaxBobMetres;
                camera.localRotation = camera.localRotation * Quaternion.Euler(pitch, 0f, roll);
                // The bob is offset from the saved position, so it never accumulates across
                // frames.
                camera.localPosition = savedPosition + new Vector3(0f, bob, 0f);
            }
        }
    }
}
