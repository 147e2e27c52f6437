using System.Collections.Generic;
using UnityEngine;

namespace Zenvatro
{
    /// <summary>
    /// Lays the tongue bones along a path from the syringe: a short raised curve out to the
    /// tongue's over end, then a descending spiral wound about a centre point.
    /// </summary>
    public class TongueRig : MonoBehaviour
    {
        // Bones laid along the curve from the first bone to the over end.
        private const int InsideBones = 5;

        // How far the middle of that curve is raised.
        private const float Lift = 0.05063291f;

        // How finely the spiral is sampled per turn.
        private const int SpiralStepsPerTurn = 64;

        /// <summary>
        /// Filled with Tongue_01, Tongue_02 and so on, stopping at the first missing number.
        /// </summary>
        private Transform[] bones = new Transform[0];
        private Vector3[] restLocalPosition = new Vector3[0];
        private Quaternion[] restLocalRotation = new Quaternion[0];
        /// <summary>
        /// Each bone's rest-frame basis along its own mesh direction. Its inverse turns a frame
        /// built along a segment back into the bone's rotation.
        /// </summary>
        private Quaternion[] alongBasis = new Quaternion[0];
        private Transform over;
        private Vector3 wrapCentre;
        private float wrapRadius;
        private float wrapTurns;
        private float wrapDrop;
        private bool wrapping;
        private readonly List<Vector3> curve = new List<Vector3>();
        private readonly List<float> cumulative = new List<float>();
        /// <summary>
        /// One point per bone plus a tip. Segment i runs from point i to point i+1.
        /// </summary>
        private Vector3[] path = new Vector3[0];

        /// <summary>How far along the wrap the tongue reaches, in world units.</summary>
        public float Length { get; set; }

        private void Awake()
        {
            var tongueBones = new List<Transform>();

            for (int i = 1; ; i++)
            {
                var bone = SyringeWobble.FindDeep(transform, $"Tongue_{i:00}");
                if (bone == null) 
				{
					break;
				}
				
                tongueBones.Add(bone);
            }

            bones = tongueBones.ToArray();
            over = SyringeWobble.FindDeep(transform, "TongueOver");

            restLocalPosition = new Vector3[bones.Length];
            restLocalRotation = new Quaternion[bones.Length];
            alongBasis = new Quaternion[bones.Length];

            for (int i = 0; i < bones.Length; i++)
            {
                restLocalPosition[i] = bones[i].localPosition;
                restLocalRotation[i] = bones[i].localRotation;

                // The direction the bone's own mesh lies in, from its rest pose.
                var local = i + 1 < bones.Length
                    ? bones[i + 1].localPosition
                    : Quaternion.Inverse(bones[i].rotation) * (bones[i].position - bones[i - 1].position);
                // A zero-length direction falls back to up, so the basis below is still defined.
                local = local.sqrMagnitude > 1e-8f ? local.normalized : Vector3.up;

                // A basis along that direction, so the bone can later be turned to lie along any segment.
                var across = Vector3.ProjectOnPlane(Vector3.right, local);
                // Right is parallel to the direction, so forward is used to find a crosswise axis
                // instead.
                if (across.sqrMagnitude < 1e-6f) across = Vector3.ProjectOnPlane(Vector3.forward, local);
                alongBasis[i] = Quaternion.LookRotation(Vector3.Cross(across.normalized, local), local);
            }
        }

        /// <summary>
        /// Winds the tongue about <paramref name="centre"/> in <paramref name="turns"/> turns of the given
        /// <paramref name="radius"/>, dropping <paramref name="drop"/> over all of them.
        /// </summary>
        public void SetWrap(Vector3 centre, float radius, float turns, float drop)
        {
            wrapping = true;
            wrapCentre = centre;
            wrapRadius = radius;
            wrapTurns = turns;
            wrapDrop = drop;
        }

        /// <summary>
        /// Length of the wrap path, in world units.
        /// </summary>
        public float WrapPathLength()
        {
            BuildCurve();
            // An empty curve gives a length of zero.
            return cumulative.Count > 0 ? cumulative[cumulative.Count - 1] : 0f;
        }

        /// <summary>
        /// Stops wrapping; the bones go back to their rest pose.
        /// </summary>
        public void Clear()
        {
            wrapping = false;
            // Length is zeroed as well, so a later SetWrap draws nothing until Length is set
            // again.
            Length = 0f;
        }

        /// <summary>
        /// The wrap path, from <see cref="over"/> around the spiral, with the distance along it at each point.
        /// </summary>
        private void BuildCurve()
        {
            curve.Clear();
            cumulative.Clear();

            Vector3 from = over.position;
            curve.Add(from);

            // Wind about a vertical axis through the wrap centre, in world space.
            Vector3 axis = wrapCentre - from;
            axis.y = 0f;
            // When the centre is almost straight above or below the over end, the rig's forward is
            // used as the inward direction.
            Vector3 inward = axis.sqrMagnitude > 1e-4f ? axis.normalized : transform.forward;
            Vector3 sideways = Vector3.Cross(Vector3.up, inward);

            // There are at least 8 samples. For example, 1.5 turns gives 96 samples.
            int steps = Mathf.Max(8, Mathf.RoundToInt(SpiralStepsPerTurn * wrapTurns));
            for (int i = 0; i <= steps; i++)
            {
                // Starts 0.35 rad around and winds one way by 2π per turn, dropping linearly down
                // to the full drop at the end.
                float angle = 0.35f - (2f * Mathf.PI * wrapTurns * i / steps);
                var point = wrapCentre
                          + sideways * (wrapRadius * Mathf.Cos(angle))
                          - inward * (wrapRadius * Mathf.Sin(angle))
                          + (Vector3.down * (wrapDrop * i / steps));

                curve.Add(point);
            }

            float total = 0f;

            cumulative.Add(0f);

            for (int i = 1; i < curve.Count; i++)
            {
                total += Vector3.Distance(curve[i - 1], curve[i]);
                cumulative.Add(total);
            }
        }

        /// <summary>The point <paramref name="s"/> world units along <see cref="curve"/>.</summary>
        private Vector3 PointAlong(float s)
        {
            // The distance is clamped to the path, so the result never runs past either end.
            s = Mathf.Clamp(s, 0f, cumulative[cumulative.Count - 1]);
            for (int i = 1; i < curve.Count; i++)
            {
                if (cumulative[i] >= s)
                {
                    // The divisor is floored to guard against two coincident points.
                    var t = (s - cumulative[i - 1]) / Mathf.Max(cumulative[i] - cumulative[i - 1], 1e-6f);
                    return Vector3.Lerp(curve[i - 1], curve[i], t);
                }
            }

            return curve[curve.Count - 1];
        }

        private void LateUpdate()
        {
            // A rig needs the five inside bones, at least one bone on the spiral, and a tip, so it
            // is left alone below seven.
            if (bones.Length < 7) return;

            // Everything below drives the bones from their rest pose.
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i].localPosition = restLocalPosition[i];
                bones[i].localRotation = restLocalRotation[i];
            }

            if (!wrapping || Length <= 0.001f) return;

            BuildCurve();

            // Never shorter than two of the last bone's segments.
            var spacing = Vector3.Distance(bones[bones.Length - 1].position, bones[bones.Length - 2].position);
            // The reach is the smaller of the requested length and the path length, but never less
            // than two segments.
            var reach = Mathf.Max(Mathf.Min(Length, cumulative[cumulative.Count - 1]), spacing * 2f);

            if (path.Length != bones.Length + 1)
            {
                path = new Vector3[bones.Length + 1];
            }

            var start = bones[0].position;
            var end = over.position;
            var control = (start + end) * 0.5f + Vector3.up * Lift;

            path[0] = start;
            for (int i = 1; i <= InsideBones; i++)
            {
                var t = i / (float)InsideBones;
                // A quadratic Bézier from the first bone to the over end, bowed upward in the
                // middle.
                path[i] = (1f - t) * (1f - t) * start
                    + 2f * (1f - t) * t * control
                    + t * t * end;
            }

            var n = bones.Length - InsideBones - 1;
            for (int i = 1; i <= n; i++)
            {
                // The remaining bones are spread evenly up to one spacing short of the reach, so
                // the last segment ends at the reach.
                path[InsideBones + i] = PointAlong((reach - spacing) * i / n);
            }

            path[bones.Length] = PointAlong(reach);

            var side = transform.right;
            for (int i = 0; i < bones.Length; i++)
            {
                var along = path[i + 1] - path[i];
                // A zero-length segment leaves that bone in its rest pose.
                if (along.sqrMagnitude < 1e-8f) continue;
                along.Normalize();
                // The previous side is carried along each segment to limit twist from one bone to
                // the next. If it becomes parallel to the segment, world up is used instead.
                side = Vector3.ProjectOnPlane(side, along);
                if (side.sqrMagnitude < 1e-6f)
                {
                    side = Vector3.ProjectOnPlane(Vector3.up, along);
                }

                side.Normalize();
                bones[i].position = path[i];
                bones[i].rotation = Quaternion.LookRotation(Vector3.Cross(side, along), along)
                                    * Quaternion.Inverse(alongBasis[i]);
            }
        }
    }
}
