/*
 * Parses the revive animation from bytes into per-bone rotation tracks, a pelvis position track
 * and two body pose tracks. Every track has Frames samples. The result goes into the static
 * Instance, which ReviveAnimation, ReviveCamera and Revive all sample. Instance is replaced only
 * once the whole stream has been read, so an exception partway through leaves the previous
 * Instance in place. Each sampler clamps a fractional frame into range and interpolates between
 * the two nearest samples: Slerp for rotations, Lerp for positions.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace Shaqible
{
    /// <summary>
    /// The Shaqible's revive animation, loaded from the bundled TextAsset.
    /// </summary>
    internal class ReviveClip
    {
        internal static ReviveClip Instance;

        public int Fps;
        public int Frames;
        public int Pour;
        public int Spank;
        public int End;
        public string[] Paths;

        private Quaternion[][] rotations;
        private Vector3[] pelvis;
        private Pose[] bodyHips;
        private Pose[] bodyChest;

        public static void Load(byte[] data)
        {
            ReviveClip clip = new ReviveClip();
            using (BinaryReader r = new BinaryReader(new MemoryStream(data)))
            {
                // The header is eight int32 values. They are read in order, and two are skipped,
                // because every later read depends on the stream position.
                r.ReadInt32(); // version
                clip.Fps = r.ReadInt32();
                clip.Frames = r.ReadInt32();
                clip.Pour = r.ReadInt32();
                r.ReadInt32();
                r.ReadInt32();
                clip.Spank = r.ReadInt32();
                clip.End = r.ReadInt32();

                // For each bone: an int32 byte length, a UTF-8 path, then Frames quaternions
                // stored as x, y, z, w.
                int count = r.ReadInt32();
                clip.Paths = new string[count];
                clip.rotations = new Quaternion[count][];
                for (int i = 0; i < count; i++)
                {
                    clip.Paths[i] = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                    clip.rotations[i] = new Quaternion[clip.Frames];
                    for (int f = 0; f < clip.Frames; f++)
                    {
                        clip.rotations[i][f] = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    }
                }
                // After the bone tracks come Frames pelvis positions, then the hips poses, then
                // the chest poses.
                clip.pelvis = new Vector3[clip.Frames];
                for (int f = 0; f < clip.Frames; f++)
                {
                    clip.pelvis[f] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                }
                clip.bodyHips = ReadPoses(r, clip.Frames);
                clip.bodyChest = ReadPoses(r, clip.Frames);
            }
            Instance = clip;
        }

        /// <summary>
        /// Each pose takes seven floats: position x, y, z, then rotation x, y, z, w.
        /// </summary>
        private static Pose[] ReadPoses(BinaryReader r, int frames)
        {
            Pose[] poses = new Pose[frames];
            for (int f = 0; f < frames; f++)
            {
                Vector3 position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                poses[f] = new Pose(position, new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
            }
            return poses;
        }

        /// <summary>
        /// With Frames 40, frame 12.25 gives a 12, b 13 and t 0.25. Frame 50 clamps to 39, giving a
        /// = b = 39 and t 0. A negative frame gives sample 0.
        /// </summary>
        private void Sample(float frame, out int a, out int b, out float t)
        {
            frame = Mathf.Clamp(frame, 0f, Frames - 1);
            a = Mathf.FloorToInt(frame);
            b = Mathf.Min(a + 1, Frames - 1);
            t = frame - a;
        }

        public Quaternion Rotation(int bone, float frame)
        {
            Sample(frame, out int a, out int b, out float t);
            return Quaternion.Slerp(rotations[bone][a], rotations[bone][b], t);
        }

        public Vector3 Pelvis(float frame)
        {
            Sample(frame, out int a, out int b, out float t);
            return Vector3.Lerp(pelvis[a], pelvis[b], t);
        }

        public Pose BodyChest(float frame) => Blend(bodyChest, frame);
        public Pose BodyHips(float frame) => Blend(bodyHips, frame);

        /// <summary>
        /// Position and rotation are interpolated separately, with the same a, b and t.
        /// </summary>
        private Pose Blend(Pose[] poses, float frame)
        {
            Sample(frame, out int a, out int b, out float t);
            return new Pose(
                Vector3.Lerp(poses[a].position, poses[b].position, t),
                Quaternion.Slerp(poses[a].rotation, poses[b].rotation, t));
        }
    }
}
