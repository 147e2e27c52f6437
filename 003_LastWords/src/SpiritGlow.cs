using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace LastWords;

/// <summary>
/// The glowing thing from a bundled prefab, following a dead player's body for the length of
/// their words: a light, a floating soul above the chest, and a thread between them.
///
/// The light's own settings live on the prefab; this class scales its intensity to fade in and
/// out, breathe and swell with the voice.
/// </summary>
internal class SpiritGlow : MonoBehaviour
{
    private const float FadeSeconds = 0.5f;

    // Where it sits, in metres above the chest.
    private const float LightHeight = 0.3f;
    private const float SoulHeight = 0.3f;
    private const float BobHeight = 0.02f;     // the soul drifts up and down this much
    private const float BobSpeed = 1.6f;
    private const float ThreadStart = 0.05f;   // the thread pins to the chest so only its end moves

    // The breath (only while the voice is quiet): light and sprites dim together at rest,
    // softly, a breath every few seconds.
    private const float BreathDepth = 0.1f;
    private const float BreathSpeed = 1.8f;

    // Loudness thresholds and easing rates: the swell rises fast and falls slowly, which rounds
    // off the gaps between syllables.
    private const float Quiet = 0.005f;
    private const float Loud = 0.15f;
    private const float RiseSpeed = 18f;
    private const float FallSpeed = 7f;

    // How much the voice swells each piece.
    private const float SoulSwell = 0.6f;
    private const float SpriteSwell = 1.5f;
    private const float LightSwell = 1.2f;

    private PlayerControllerB? speaker;
    private DeadBodyInfo? body;

    private HDAdditionalLightData? lightData;
    private float lightIntensity;
    private Transform? soul;                    // handled separately: it bobs above the others,
    private Transform? thread;                  // and its sprites face the camera individually
    private Transform? glowLight;
    private Transform[] soulSprites = null!;
    private Vector3 soulScale;
    private Renderer[] sprites = null!;
    private Color[] spriteColors = null!;
    private MaterialPropertyBlock block = null!;
    /// <summary>
    /// Starts at 0, so every spawn fades in over FadeSeconds.
    /// </summary>
    private float fade;                        // 0..1, what intensities are multiplied by
    private float voice;                       // 0..1, eased, drives all three
    private bool ending;

    internal static SpiritGlow? Spawn(PlayerControllerB speaker, DeadBodyInfo body)
    {
        if (Plugin.SpiritPrefab == null) return null;

        var glow = Object.Instantiate(Plugin.SpiritPrefab).AddComponent<SpiritGlow>();
        glow.Init(speaker, body);
        return glow;
    }

    private void Init(PlayerControllerB player, DeadBodyInfo deadBody)
    {
        speaker = player;
        body = deadBody;

        // The prefab's parts: "Glow" holds the light, "Soul" the floating sprites (its children),
        // "Thread" the line down to the body.
        glowLight = transform.Find("Glow");
        soul = transform.Find("Soul");
        thread = transform.Find("Thread");
        // Init assumes the prefab has Glow, Soul and Thread children; a missing one throws here or
        // in Follow.
        soulScale = soul.localScale;

        soulSprites = new Transform[soul.childCount];
        for (var i = 0; i < soulSprites.Length; i++) soulSprites[i] = soul.GetChild(i);

        lightData = glowLight.GetComponent<HDAdditionalLightData>();
        lightIntensity = lightData != null ? lightData.intensity : 0f;

        sprites = GetComponentsInChildren<Renderer>();
        spriteColors = new Color[sprites.Length];
        for (var i = 0; i < sprites.Length; i++)
            spriteColors[i] = sprites[i].sharedMaterial.GetColor(Emission);

        // Tints are applied per-spawn, not by editing the shared material: every spirit copies
        // the same one, and a global tint would repaint all of them at once.
        block = new MaterialPropertyBlock();
        Follow();
    }

    internal void FadeOut() => ending = true;

    private void LateUpdate()
    {
        // The body is gone: fade out rather than hang in midair.
        if (body == null) ending = true;

        // One full fade takes FadeSeconds: with 0.5 s the step is deltaTime times 2, about 0.033
        // per frame at 60 fps.
        fade = Mathf.MoveTowards(fade, ending ? 0f : 1f, Time.deltaTime / FadeSeconds);
        if (ending && fade <= 0f)
        {
            // The glow destroys itself only once fully faded; Spirit.Stop just flags it, and
            // Spirit.Clear destroys it at once.
            Destroy(gameObject);
            return;
        }

        var target = ending || speaker == null
            ? 0f
            : Mathf.Sqrt(Mathf.InverseLerp(Quiet, Loud, SpiritVoice.Loudness(speaker)));
        // Frame-rate independent easing: at 60 fps rising covers 1 - e^(-18/60), about 26% of the
        // gap per frame, falling about 11%.
        voice = Mathf.Lerp(voice, target, 1f - Mathf.Exp(-(target > voice ? RiseSpeed : FallSpeed) * Time.deltaTime));

        // Follow dereferences body, so it only runs while the body object exists; otherwise the
        // glow fades in place.
        if (body != null) Follow();
    }

    private void Follow()
    {
        // Relies on BodyOf having checked bodyParts has more than Chest entries.
        var chest = body!.bodyParts[Spirit.Chest].position;
        transform.position = chest;                          // root follows the chest
        glowLight.position = chest + Vector3.up * LightHeight;

        soul.position = chest + Vector3.up * (SoulHeight + BobHeight * Mathf.Sin(Time.time * BobSpeed));
        soul.localScale = soulScale * (1f + SoulSwell * voice);

        // The breath, fading out as the voice comes in; both driven by the one factor.
        var breathing = 1f - BreathDepth * (1f - voice) * 0.5f *
                        (1f + Mathf.Sin(Time.time * BreathSpeed));

        // Intensity is rescaled from the prefab's value each frame rather than multiplied onto
        // itself, so factors never compound.
        if (lightData != null)
            lightData.intensity = lightIntensity * fade * breathing * (1f + LightSwell * voice);

        // Each sprite gets a scaled copy of its material's emission colour.
        for (var i = 0; i < sprites.Length; i++)
        {
            // At full voice and fade the emission is 2.5 times the material's own colour.
            block.SetColor(Emission, spriteColors[i] * (fade * breathing * (1f + SpriteSwell * voice)));
            sprites[i].SetPropertyBlock(block);
        }

        // Each soul sprite faces the active camera, set every frame after the camera has moved.
        var activeCamera = StartOfRound.Instance != null
            ? StartOfRound.Instance.activeCamera
            : Camera.main;
        if (activeCamera == null) return;   // no camera to face

        var cameraPosition = activeCamera.transform.position;

        foreach (var part in soulSprites)
            part.rotation = Quaternion.LookRotation(part.position - cameraPosition);   // pivots sit at the sprites

        // The thread turns about its own up axis (socket to soul) and faces the camera.
        var socket = chest + Vector3.up * ThreadStart;
        var axis = soul.position - socket;

        // The thread mesh is assumed centred on its pivot, so placing it midway and stretching Y
        // by the length spans socket to soul.
        thread.position = socket + axis * 0.5f;             // halfway between socket and soul

        var toCamera = Vector3.ProjectOnPlane(thread.position - cameraPosition, axis.normalized);
        // Skipped when the camera lies on the thread's axis, where LookRotation has no direction.
        if (toCamera.sqrMagnitude > 0.000001f)
            thread.rotation = Quaternion.LookRotation(toCamera, axis);

        var thickness = thread.localScale;                   // stretch with the distance
        thread.localScale = new Vector3(thickness.x, axis.magnitude, thickness.z);
    }

    private static readonly int Emission = Shader.PropertyToID("_EmissiveColor");
}
