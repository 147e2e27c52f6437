// Stand-in for the engine's renderers, materials, cameras and lights: data holders; nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id))
            {
                ids[name] = id = ids.Count + 1;
            }
            return id;
        }

        /// <summary>
        /// Unity returns null for a shader name it doesn't know; this stub always returns a new
        /// shader with that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Texture2D> textures = new Dictionary<int, Texture2D>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            colors = new Dictionary<int, Color>(source.colors);
            floats = new Dictionary<int, float>(source.floats);
            textures = new Dictionary<int, Texture2D>(source.textures);
            keywords = new HashSet<string>(source.keywords);
        }

        // Which properties a material has comes from its shader; the stand-in's shaders have every
        // property asked for.
        public bool HasProperty(string name) => true;

        public void SetFloat(string name, float value) => floats[Shader.PropertyToID(name)] = value;

        public void SetTexture(string name, Texture2D value) => textures[Shader.PropertyToID(name)] = value;

        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        public Shader shader { get; set; }

        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color c) ? c : Color.clear;

        public void SetColor(int nameID, Color value) => colors[nameID] = value;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();

        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();

        public void SetColor(int nameID, Color value) => colors[nameID] = value;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public void SetFloat(int nameID, float value) => floats[nameID] = value;

        public void Clear()
        {
            colors.Clear();
            floats.Clear();
        }

        internal MaterialPropertyBlock Copy()
        {
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(this);
            return copy;
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (var pair in other.colors)
            {
                colors[pair.Key] = pair.Value;
            }
            foreach (var pair in other.floats)
            {
                floats[pair.Key] = pair.Value;
            }
        }
    }

    public class Renderer : Component
    {
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        private MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        public Material[] sharedMaterials { get; set; } = new Material[0];

        private readonly Dictionary<int, MaterialPropertyBlock> slotBlocks = new Dictionary<int, MaterialPropertyBlock>();

        /// <summary>
        /// Unity's renderer bounds enclose the drawn mesh in world space; here they are always a
        /// zero-size box at the object's position.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties.Copy();

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => slotBlocks[materialIndex] = properties.Copy();

        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            dest.Clear();
            if (slotBlocks.TryGetValue(materialIndex, out MaterialPropertyBlock kept))
            {
                dest.CopyFrom(kept);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer { }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDAdditionalLightData : MonoBehaviour
    {
        public float intensity { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly,
    }

    public struct ScriptableRenderContext { }

    // Each enabled camera renders once a frame, after LateUpdate: begin, then end.
    public static class RenderPipelineManager
    {
        public static event System.Action<ScriptableRenderContext, Camera> beginCameraRendering;

        public static event System.Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void RenderCameras()
        {
            foreach (Camera camera in Object.FindObjectsOfType<Camera>())
            {
                beginCameraRendering?.Invoke(default, camera);
                endCameraRendering?.Invoke(default, camera);
            }
        }
    }
}
