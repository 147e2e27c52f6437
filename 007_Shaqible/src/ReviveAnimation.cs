/*
 * Overrides the player model's bones from ReviveClip each frame, blending in and out around the
 * clip, and pins a carried transform to the right hand. Play adds the component to the body
 * animator's object and resolves each clip path to a bone once. LateUpdate runs after animation is
 * evaluated, and with execution order 10000 it also runs after most scripts, so the clip's pose
 * holds for that frame. ReviveCamera reads Frame to time its easing.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace Shaqible
{
    /// <summary>
    /// Drives the reviver's body from the frames in <see cref="ReviveClip"/>.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal class ReviveAnimation : MonoBehaviour
    {
        /// <summary>
        /// Offset and rotation of the carried object in the hand's local space.
        /// </summary>
        private static readonly Vector3 GripPosition = new Vector3(0.0711f, 0.0951f, -0.0232f);
        private static readonly Quaternion GripRotation = new Quaternion(0.1688f, 0.32039f, 0.69078f, 0.62584f);

        private const float BlendInFrames = 6f;
        private const float BlendOutFrames = 10f;
        private const string HandPath = "spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R";

        private ReviveClip clip;
        private Transform[] bones;
        private Transform pelvis;
        private Transform hand;
        private Transform carried;
        private float startTime;

        /// <summary>
        /// Grows without limit: at 30 fps, 2 s after Play gives frame 60. The clip clamps frames
        /// when it samples them.
        /// </summary>
        public float Frame => (Time.time - startTime) * clip.Fps;

        public static ReviveAnimation Play(PlayerControllerB player, Transform carried)
        {
            Transform model = player.playerBodyAnimator.transform;
            ReviveAnimation animation = model.gameObject.AddComponent<ReviveAnimation>();
            animation.clip = ReviveClip.Instance;
            // Parallel to clip.Paths, because index i is passed to clip.Rotation. A bone that
            // isn't found stays null and is skipped.
            animation.bones = new Transform[animation.clip.Paths.Length];
            for (int i = 0; i < animation.bones.Length; i++)
            {
                animation.bones[i] = model.Find(animation.clip.Paths[i]);
                if (animation.bones[i] == null)
                {
                    Plugin.Logger.LogWarning($"Revive animation: no bone at {animation.clip.Paths[i]}");
                }
            }
            animation.pelvis = model.Find("spine");
            animation.hand = model.Find(HandPath);
            animation.carried = carried;
            animation.startTime = Time.time;
            return animation;
        }

        private void LateUpdate()
        {
            float frame = Frame;
            // With 6 frames in, 10 out and End 100: frame 3 gives 0.5, frame 50 gives 1, frame 95
            // gives 0.5. From frame 100 on, the weight is 0 and the animator's pose is left alone.
            float weight = Mathf.Clamp01(Mathf.Min(frame / BlendInFrames, (clip.End - frame) / BlendOutFrames));
            if (weight <= 0f)
            {
                return;
            }

            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] != null)
                {
                    // Blends from the animator's pose toward the clip, so a partial weight mixes
                    // the two.
                    bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, clip.Rotation(i, frame), weight);
                }
            }
            if (pelvis != null)
            {
                pelvis.localPosition = Vector3.Lerp(pelvis.localPosition, clip.Pelvis(frame), weight);
            }

            // Set after the bones so it follows the hand's pose for this frame.
            if (carried != null && hand != null)
            {
                carried.SetPositionAndRotation(
                    hand.position + hand.rotation * GripPosition,
                    hand.rotation * GripRotation);
            }
        }
    }
}
