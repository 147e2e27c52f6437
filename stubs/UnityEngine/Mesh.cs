// Stand-in for the engine's meshes and mesh renderers: geometry is kept as set; nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; set; }

        public Vector3 size { get; set; }

        public Vector3 extents => size * 0.5f;

        public Vector3 min => center - extents;

        public Vector3 max => center + extents;

        public void Expand(float amount) => size += new Vector3(amount, amount, amount);

        public Vector3 ClosestPoint(Vector3 point) => Vector3.Min(Vector3.Max(point, min), max);

        public bool Contains(Vector3 point) =>
            point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y && point.z >= min.z && point.z <= max.z;
    }

    public class Mesh : Object
    {
        private readonly List<string> blendShapes = new List<string>();
        private readonly List<int[]> triangles = new List<int[]> { new int[0] };

        public Vector3[] vertices { get; set; } = new Vector3[0];

        public Vector3[] normals { get; set; } = new Vector3[0];

        public Vector2[] uv { get; set; } = new Vector2[0];

        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];

        public Bounds bounds { get; set; }

        public Rendering.IndexFormat indexFormat { get; set; }

        // Hands the mesh to the renderer; no longer readable means nothing here.
        public void UploadMeshData(bool markNoLongerReadable) { }

        public int subMeshCount
        {
            get => triangles.Count;
            set
            {
                while (triangles.Count < value) triangles.Add(new int[0]);
                while (triangles.Count > value) triangles.RemoveAt(triangles.Count - 1);
            }
        }

        public int GetBlendShapeIndex(string blendShapeName) => blendShapes.IndexOf(blendShapeName);

        /// <summary>
        /// Only the shape name is kept, and the frame weight and delta arrays are dropped, whereas
        /// Unity stores them as a frame of that shape.
        /// </summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
            => blendShapes.Add(shapeName);

        public int[] GetTriangles(int submesh) => (int[])triangles[submesh].Clone();

        public void SetTriangles(List<int> list, int submesh) => triangles[submesh] = list.ToArray();

        public void SetTriangles(int[] list, int submesh) => triangles[submesh] = (int[])list.Clone();

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();

        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();

        /// <summary>
        /// The channel is ignored and uv is always replaced, whereas Unity writes channel 1 and
        /// above to uv2 and the later UV sets.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = vertices.Aggregate(Vector3.Min), max = vertices.Aggregate(Vector3.Max);
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        // The filter's own mesh (the stand-in shares it).
        public Mesh mesh
        {
            get => sharedMesh;
            set => sharedMesh = value;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> weights = new Dictionary<int, float>();

        public Mesh sharedMesh { get; set; }

        public Transform[] bones { get; set; } = new Transform[0];

        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;

        // The mesh as posed now: with nothing animated, the shared mesh itself.
        public void BakeMesh(Mesh mesh)
        {
            // The arrays are shared with sharedMesh rather than copied, as Unity's vertices,
            // normals and uv getters would copy them, and the blend shape weights and bones set on
            // this renderer are not applied to the result.
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++)
            {
                mesh.SetTriangles(sharedMesh.GetTriangles(i).ToList(), i);
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16,
        UInt32,
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class DecalProjector : MonoBehaviour
    {
        public Vector3 size { get; set; } = Vector3.one;
    }
}
