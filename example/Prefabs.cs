// The prefab's part. The bundles here are blank placeholders, so the host fills in each prefab, as it is
// loaded, with the child objects and components that the parts' code looks up in the real art.
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

internal static class Prefabs
{
    private static readonly int Emission = Shader.PropertyToID("_EmissiveColor");

    public static void Register()
    {
        AssetBundle.OnLoad("LastWordsSpirit", asset => Spirit((GameObject)asset));
    }

    // LastWords' glow: a light, a soul of sprites, and a thread down to the body.
    private static void Spirit(GameObject spirit)
    {
        GameObject glow = Child(spirit, "Glow");
        glow.AddComponent<Light>();
        glow.AddComponent<HDAdditionalLightData>().intensity = 40f;
        GameObject soul = Child(spirit, "Soul");
        Glowing(Child(soul, "Wisp"));
        Glowing(Child(soul, "Halo"));
        Glowing(Child(spirit, "Thread"));
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static void Glowing(GameObject sprite)
    {
        var material = new Material(Shader.Find("HDRP/Unlit"));
        material.SetColor(Emission, new Color(0.6f, 0.8f, 1f));
        sprite.AddComponent<SpriteRenderer>().sharedMaterial = material;
    }
}
