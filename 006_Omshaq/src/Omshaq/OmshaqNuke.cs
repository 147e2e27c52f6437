/*
 * Drives one self-timed explosion effect built from a prefab's named children: `Spawn`
 * instantiates the prefab and attaches this component, and `Init` looks up the parts, sounds and
 * particle systems, fits emitters and rise heights to the surrounding geometry, scatters seeded
 * gore and poses frame zero. Each `Update` advances `age` and feeds it to `Evaluate`, which sets
 * flash intensity, part opacity and the wanted centre and size of each part in
 * `wantAt`/`wantSize`. `LateUpdate` then reads those arrays in `Face` to turn and fit the sprites
 * against walls, floor and ceiling, and `KeepInside` pushes back particles whose path since the
 * previous frame crossed a surface. `LeaveLegs` cuts leg meshes out of a body after `Init` has
 * created `Gore`, and `PoseRemains` and `LandRemains` topple them over time. Gore lives under its
 * own container outside this object, so it outlasts the effect, but destroying that container ends
 * the effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering.HighDefinition;

namespace Omshaq;

/// <summary>
/// One detonation: a fading flash light, a core, fireball, shockwave, mist, smoke column and
/// smoke cap, debris particles held inside the level, flesh impact slaps, gore chunks, blood
/// splats and optionally a victim's legs left standing until they topple. The effect destroys
/// itself after <see cref="Lifetime"/> seconds or once its gore container is gone.
/// </summary>
public class OmshaqNuke : MonoBehaviour
{
    const float FlashFade = 1.2f;
    /// <summary>
    /// Core, fireball and mist share one pattern: Size is the final diameter, Grow the seconds an
    /// ease-out cube takes to reach it, and Fade the seconds of linear fade that start once growing
    /// ends, so the core is gone at 0.75 s.
    /// </summary>
    const float CoreSize = 4.5f;
    const float CoreGrow = .15f;
    const float CoreFade = .6f;
    const float FireballSize = 10f;
    const float FireballGrow = .35f;
    const float FireballFade = 1.8f;
    /// <summary>
    /// Height the fireball centre climbs over its whole grow-plus-fade span, lowered under a low
    /// ceiling.
    /// </summary>
    const float FireballRise = 2.5f;
    /// <summary>
    /// The shockwave reaches ShockwaveSize after ShockwaveTime seconds while its opacity falls
    /// linearly to zero.
    /// </summary>
    const float ShockwaveSize = 70f;
    const float ShockwaveTime = .9f;
    const float MistSize = 9f;
    const float MistGrow = .5f;
    const float MistFade = 2.5f;
    const float SmokeSize = 9f;
    /// <summary>
    /// Smoke fades in over SmokeIn, holds SmokeHold, then fades over SmokeFade, so it is invisible
    /// from 8.6 s; SmokeRise is the height before any ceiling lowers it.
    /// </summary>
    const float SmokeRise = 7f;
    const float SmokeIn = .6f;
    const float SmokeHold = 3f;
    const float SmokeFade = 5f;
    /// <summary>
    /// Seconds after the blast before the rain sound starts, once.
    /// </summary>
    const float RainDelay = .6f;
    /// <summary>
    /// Seconds until the effect destroys itself; the gore container is not a child, so it stays.
    /// </summary>
    const float Lifetime = 12f;
    const int FirstSmoky = 3;
    /// <summary>How far a faced sprite is held from walls, floor and ceiling.</summary>
    const float Clearance = .3f;
    /// <summary>The smallest half-extent a sprite is shrunk to.</summary>
    const float MinHalf = .25f;
    /// <summary>How far from a solid surface a particle is birthed.</summary>
    const float SpawnInset = .08f;
    /// <summary>The smallest emitter radius left when the spawn point is crowded.</summary>
    const float MinSpawnRadius = .05f;
    /// <summary>
    /// Floor for sizes that would otherwise be zero, also used as a divide-by-zero guard when
    /// scaling stumps.
    /// </summary>
    const float MinSize = .01f;
    /// <summary>How far a particle stopped at a surface is put back off it.</summary>
    const float KeepOff = .03f;

    /// <summary>
    /// Impacts slower than SlapMinSpeed are silent; volume is speed / SlapFullSpeed clamped to
    /// [SlapQuietest, 1], e.g. 4 m/s gives 0.5. SlapGap is the shortest gap in seconds between
    /// slaps and MaxSlaps the cap per detonation.
    /// </summary>
    const float SlapMinSpeed = 1.2f;
    const float SlapFullSpeed = 8f;
    const float SlapQuietest = .15f;
    const float SlapGap = .03f;
    const int MaxSlaps = 70;

    /// <summary>
    /// Chunk count is drawn from ChunksMin to ChunksMax inclusive; speeds are horizontal, lift
    /// vertical, and ChunkSpread is the half-size of the cube they start in.
    /// </summary>
    const int ChunksMin = 5;
    const int ChunksMax = 10;
    const float ChunkSpeedMin = 5f;
    const float ChunkSpeedMax = 13f;
    const float ChunkLiftMin = 2f;
    const float ChunkLiftMax = 6f;
    const float ChunkScaleMin = .6f;
    const float ChunkScaleMax = 1f;
    const float ChunkSpread = .4f;
    const float ChunkSplatMin = .6f;
    const float ChunkSplatMax = 1.1f;
    /// <summary>
    /// Splats are aimed at random points within CenterSplatRadius of the blast, each sized between
    /// the two bounds.
    /// </summary>
    const int CenterSplats = 7;
    const float CenterSplatRadius = 3f;
    const float CenterSplatMin = 1.4f;
    const float CenterSplatMax = 2.8f;

    /// <summary>Where the legs are cut, as a share of the hip's height above the floor.</summary>
    const float LegCut = .57f;
    /// <summary>
    /// Legs stand LegsStand seconds plus up to LegStagger more, fall over LegFallMin to LegFallMax
    /// seconds, twist up to LegTwist degrees either way and rebound LegBounceMin to LegBounceMax
    /// degrees for LegBounceTime seconds.
    /// </summary>
    const float LegsStand = 5f;
    const float LegStagger = .5f;
    const float LegFallMin = .5f;
    const float LegFallMax = .9f;
    const float LegTwist = 45f;
    const float LegBounceMin = 3f;
    const float LegBounceMax = 10f;
    const float LegBounceTime = .25f;
    /// <summary>
    /// The stump covers 5% more than the cut's diameter and is sunk StumpSink along the leg axis.
    /// </summary>
    const float StumpCover = 1.05f;
    const float StumpSink = .03f;
    const float RemainsSplat = 1.2f;
    const float LegSplatPitchMin = .85f;
    const float LegSplatPitchMax = 1.1f;

    /// <summary>
    /// Indexes match `parts`: 0 core, 1 fireball, 2 shockwave, 3 mist, 4 smoke column, 5 smoke cap;
    /// slot 2 is never written because the shockwave is sized by `Pulse` instead.
    /// </summary>
    readonly Vector3[] wantAt = new Vector3[6];   // local centre of each part
    readonly Vector2[] wantSize = new Vector2[6]; // `Evaluate` writes, `Face` reads

    /// <summary>
    /// Defaults hold when no ceiling is found within 8 m; `Init` lowers them otherwise.
    /// </summary>
    float smokeRise = SmokeRise, fireballRise = FireballRise;

    Light flash;
    HDAdditionalLightData flashData;
    float flashIntensity;
    Transform core;
    Transform fireball, shockwave, mist, smokeColumn, smokeCap;
    Transform[] parts;
    /// <summary>
    /// Layer mask captured once in `Init` and used by every probe except the gore raycasts, which
    /// read `Solid` afresh.
    /// </summary>
    int solid;
    /// <summary>
    /// Per part renderer and its base colour; the first three are read from and written to the
    /// emissive colour, the rest to the unlit colour.
    /// </summary>
    Renderer[] glows;
    Color[] glowColors;
    MaterialPropertyBlock block;

    /// <summary>Layers the cloud, its particles and its gore collide with; everything when
    /// there is no round.</summary>
    public static int Solid =>
        StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
    /// <summary>The parts that are turned to face the camera; the shockwave lies flat.</summary>
    static readonly int[] Sprites = { 0, 1, 3, 4, 5 };
    static readonly int Emission = Shader.PropertyToID("_EmissiveColor");
    static readonly int Unlit = Shader.PropertyToID("_UnlitColor");
    /// <summary>Gore is parented to the level so it goes away with it.</summary>
    static Transform LevelContainer =>
        RoundManager.Instance != null && RoundManager.Instance.mapPropsContainer != null
            ? RoundManager.Instance.mapPropsContainer.transform : null;
    /// <summary>The container of every splat, chunk and leg this detonation left behind.</summary>
    public GameObject Gore { get; private set; }

    AudioSource boom;
    AudioSource burst;
    AudioSource rain;
    AudioSource[] slapVoices;
    AudioClip[] fleshSlaps;
    /// <summary>
    /// Replaced in `Init` with a seed-derived generator so slap clip choice repeats for a given
    /// seed.
    /// </summary>
    System.Random slapPick = new System.Random(0);
    /// <summary>
    /// Starting at -1 keeps the first impact from being refused by the SlapGap check at age 0.
    /// </summary>
    float lastSlap = -1f;
    int slaps;
    /// <summary>
    /// Round-robin index into `slapVoices`, so consecutive slaps play from different sources at
    /// their own points.
    /// </summary>
    int nextVoice;
    float age;
    bool rained;

    /// <summary>
    /// Every particle system under the effect, with per system maps from a particle's random seed
    /// to its position last frame; `seenAt` is the spare map filled during the current frame.
    /// </summary>
    ParticleSystem[] flung;
    Dictionary<uint, Vector3>[] lastAt;
    Dictionary<uint, Vector3>[] seenAt;
    /// <summary>
    /// One shared read buffer, grown to the largest `maxParticles` met so far and never shrunk.
    /// </summary>
    ParticleSystem.Particle[] buffer = new ParticleSystem.Particle[0];

    readonly List<Leg> legs = new List<Leg>();
    float floorY;

    public static OmshaqNuke Spawn(GameObject prefab, Vector3 at, int seed, AudioMixerGroup mixer)
    {
        // The component is added to the fresh instance at runtime, so the prefab itself needs no
        // OmshaqNuke.
        var nuke = Instantiate(prefab, at, Quaternion.identity).AddComponent<OmshaqNuke>();
        // A null mixer leaves every source on its original output.
        foreach (var source in nuke.GetComponentsInChildren<AudioSource>())
            if (mixer != null) source.outputAudioMixerGroup = mixer;
        nuke.Init(seed, true);
        return nuke;
    }

    public void Init(int seed, bool playing)
    {
        // Every child looked up here must exist, since each result is dereferenced without a
        // check.
        flash = transform.Find("Flash").GetComponent<Light>();
        flashData = flash.GetComponent<HDAdditionalLightData>();
        // The base intensity comes from the HDRP light data when present, because `Evaluate`
        // scales that same value.
        flashIntensity = flashData != null ? flashData.intensity : flash.intensity;
        core = transform.Find("Core");
        fireball = transform.Find("Fireball");
        shockwave = transform.Find("Shockwave");
        mist = transform.Find("Mist");
        smokeColumn = transform.Find("SmokeColumn");
        smokeCap = transform.Find("SmokeCap");
        // This order fixes the part indexes used by `wantAt`, `wantSize`, `Sprites`, `glows` and
        // `Pulse`.
        parts = new[] { core, fireball, shockwave, mist, smokeColumn, smokeCap };
        glows = new Renderer[parts.Length];
        glowColors = new Color[parts.Length];
        for (var i = 0; i < parts.Length; ++i)
        {
            glows[i] = parts[i].GetComponent<Renderer>();
            // Core, fireball and shockwave glow through the emissive colour; mist and smoke use
            // the unlit colour whose alpha `Pulse` fades.
            glowColors[i] = glows[i].sharedMaterial.GetColor(i < 3 ? Emission : Unlit);
        }
        block = new MaterialPropertyBlock();
        boom = transform.Find("Boom").GetComponent<AudioSource>();
        burst = transform.Find("Burst").GetComponent<AudioSource>();
        rain = transform.Find("Rain").GetComponent<AudioSource>();
        slapVoices = transform.Find("Slaps").GetComponentsInChildren<AudioSource>();
        // The voices double as players: their distinct non-null clips form the pool picked from in
        // `Impact`.
        fleshSlaps = slapVoices.Select(v => v.clip).Where(c => c != null).Distinct().ToArray();
        slapPick = new System.Random(seed + 1);
        solid = Solid;
        // Under a low ceiling the smoke and fireball rise only as far as it allows.
        if (Physics.Raycast(transform.position, Vector3.up, out var ceiling, 8f, solid, QueryTriggerInteraction.Ignore))
        {
            // A ceiling 4 m up gives smokeRise 3.2 and fireballRise min(2.5, 1.6) = 1.6; a ceiling
            // 1 m up gives smokeRise max(1, 0.2) = 1 and fireballRise 0.5.
            smokeRise = Mathf.Max(1f, ceiling.distance - .8f);
            fireballRise = Mathf.Min(FireballRise, smokeRise * .5f);
        }
        flung = GetComponentsInChildren<ParticleSystem>();
        lastAt = new Dictionary<uint, Vector3>[flung.Length];
        seenAt = new Dictionary<uint, Vector3>[flung.Length];
        for (var i = 0; i < flung.Length; ++i)
        {
            lastAt[i] = new Dictionary<uint, Vector3>();
            seenAt[i] = new Dictionary<uint, Vector3>();
        }
        foreach (var system in flung)
        {
            var collision = system.collision;
            collision.collidesWith = solid;
            var shape = system.shape;
            // Shrinks, never grows, the emitter radius to the free space minus the inset, but not
            // below MinSpawnRadius; radius 1 with a wall 0.5 away gives min(1, max(0.05, 0.42)) =
            // 0.42.
            shape.radius = Mathf.Min(shape.radius, Mathf.Max(MinSpawnRadius, FreeAround(shape.radius) - SpawnInset));
            // Each system is stopped and cleared before its seed is changed, and seeded from the
            // detonation seed plus its name's hash so systems differ from one another.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            system.useAutoRandomSeed = false;
            system.randomSeed = (uint)(seed + system.name.GetHashCode());
            // Only the system named Meat gets the impact component, holding a reference back to
            // this effect.
            if (system.name == "Meat")
                system.gameObject.AddComponent<OmshaqFleshImpacts>().nuke = this;
            // With playing false the systems stay stopped and no sound starts, though gore is
            // still spawned and frame zero is still posed.
            if (playing) system.Play();
        }
        SpawnGore(seed);
        if (playing)
        {
            boom.Play();
            burst.Play();
        }
        // Poses time zero at once so the first rendered frame shows the start state rather than
        // the prefab's.
        Evaluate(0f);
    }

    void Update()
    {
        // Gore reads as null once its container is destroyed, for instance together with its level
        // parent, which ends the effect immediately.
        if (Gore == null)
        {
            Destroy(gameObject);
            return;
        }
        age += Time.deltaTime;
        // The flag makes the rain sound start once, on the first frame at or after RainDelay.
        if (!rained && age >= RainDelay)
        {
            rained = true;
            rain.Play();
        }
        Evaluate(age);
        // Landing runs after `Evaluate` has posed the legs for the same age; every leg lands by
        // about 6.4 s, well before Lifetime.
        LandRemains();
        if (age >= Lifetime) Destroy(gameObject);
    }

    /// <summary>Sets every part's light, place, size and opacity for the moment <paramref name="t"/>.</summary>
    public void Evaluate(float t)
    {
        // Exponential decay with a 0.36 s time constant: 37% at 0.36 s and about 5% at 1.08 s.
        var flashLevel = Mathf.Exp(-t / .36f);
        if (flashData != null) flashData.intensity = flashIntensity * flashLevel;
        else flash.intensity = flashIntensity * flashLevel;

        // Core wanted at the origin, reaching 4.5 over 0.15 s; its fade starts at 0.15 s.
        Want(0, Vector3.zero, CoreSize * Grow(t, CoreGrow));
        Pulse(core, 0, 0f, Fade(t, CoreGrow, CoreFade));

        // The fireball climbs linearly over 2.15 s, the same span in which it grows over 0.35 s
        // and fades over 1.8 s.
        Want(1, Vector3.up * fireballRise * Mathf.Clamp01(t / (FireballGrow + FireballFade)), FireballSize * Grow(t, FireballGrow));
        Pulse(fireball, 1, 0f, Fade(t, FireballGrow, FireballFade));

        // The ring's scale eases out cubically while opacity falls linearly: at wave 0.5 the scale
        // is 0.875 × 70 = 61.25 and the opacity 0.5.
        var wave = Mathf.Clamp01(t / ShockwaveTime);
        Pulse(shockwave, 2, ShockwaveSize * (1f - Mathf.Pow(1f - wave, 3f)), 1f - wave);

        // Mist grows to 9 over 0.5 s and is gone at 3 s.
        Want(3, Vector3.zero, MistSize * Grow(t, MistGrow));
        Pulse(mist, 3, 0f, Fade(t, MistGrow, MistFade));

        // Smoke approaches its full rise exponentially: 63% at 1.75 s, 95% at about 5.2 s.
        var rise = 1f - Mathf.Exp(-t / 1.75f);
        // Smoke opacity is the fade-in ramp times the fade-out ramp, e.g. 0.5 at 0.3 s and 0.5 at
        // 6.1 s.
        var smoke = Mathf.Clamp01(t / SmokeIn)
            * (t < SmokeIn + SmokeHold ? 1f : Mathf.Clamp01(1f - (t - SmokeIn - SmokeHold) / SmokeFade));
        // The column's centre sits at 45% of its current height, so it spans from just below the
        // origin to just under the cap.
        wantAt[4] = Vector3.up * smokeRise * .45f * rise;
        // MinSize keeps the column height above zero at the start.
        wantSize[4] = new Vector2(SmokeSize * .35f, smokeRise * rise + MinSize);
        Pulse(smokeColumn, 4, 0f, smoke);
        // The cap rides the top of the column and widens from 40% to 100% of SmokeSize as the rise
        // completes.
        Want(5, Vector3.up * smokeRise * rise, SmokeSize * (.4f + .6f * rise));
        Pulse(smokeCap, 5, 0f, smoke);

        PoseRemains(t);
    }

    void LateUpdate()
    {
        // The round's active camera is preferred, falling back to the main camera.
        var eye = StartOfRound.Instance != null && StartOfRound.Instance.activeCamera != null
            ? StartOfRound.Instance.activeCamera
            : Camera.main;
        // Facing needs a camera, but particle containment runs every frame regardless.
        if (eye != null) Face(eye.transform.position);
        KeepInside();
    }

    /// <summary>Turns every shown sprite toward <paramref name="eye"/> and fits it into the room.</summary>
    public void Face(Vector3 eye)
    {
        // Sprites switched off by `Pulse` are skipped, saving their four raycasts.
        foreach (var i in Sprites)
            if (glows[i].enabled)
                Fit(parts[i], transform.TransformPoint(wantAt[i]), wantSize[i], eye);
        shockwave.rotation = Quaternion.Euler(90, 0, 0); // a horizontal ring, not a vertical plane facing the camera
    }

    void Fit(Transform part, Vector3 at, Vector2 size, Vector3 eye)
    {
        // Only the horizontal direction is used, so sprites turn about world vertical and stay
        // upright.
        var toward = at - eye;
        toward.y = 0; // turn about world-vertical only
        // Directly above or below the eye the horizontal direction vanishes, so world forward is
        // used instead.
        var rotation = Quaternion.LookRotation(toward.sqrMagnitude > 1e-4f ? toward : Vector3.forward);
        var right = rotation * Vector3.right;
        var half = size * .5f;
        var halfHeight = half.y;
        // Vertical first: shrink the sprite to the gap between floor and ceiling, then move
        // it so it keeps its clearance from both.
        var above = Room(at, Vector3.up, halfHeight);
        var below = Room(at, Vector3.down, halfHeight);
        // Example: halfHeight 1 with a ceiling 1 m up and no floor within 1.3 m gives above 1 and
        // below 1.3, so halfHeight becomes min(1, 1.15 - 0.3) = 0.85.
        halfHeight = Mathf.Max(MinHalf, Mathf.Min(halfHeight, (above + below) * .5f - Clearance));
        // Moves the centre by the smallest amount that restores clearance; in the example Clamp(0,
        // -0.15, -0.15) shifts it 0.15 down, and with room on both sides it stays put.
        at.y += Mathf.Clamp(0f, halfHeight + Clearance - below, above - Clearance - halfHeight);
        // Then the same sideways, along the sprite's own right axis.
        var halfWidth = half.x;
        // The sideways probes start from the already shifted centre.
        var roomLeft = Room(at, -right, halfWidth);
        var roomRight = Room(at, right, halfWidth);
        halfWidth = Mathf.Max(MinHalf, Mathf.Min(halfWidth, (roomLeft + roomRight) * .5f - Clearance));
        at += right * Mathf.Clamp(0f, halfWidth + Clearance - roomLeft, roomRight - Clearance - halfWidth);
        part.SetPositionAndRotation(at, rotation);
        // A sprite is a unit quad, so its scale is its full width and height.
        part.localScale = new Vector3(halfWidth * 2, halfHeight * 2, 1);
    }

    /// <summary>The free distance around the spawn point, up to <paramref name="reach"/>,
    /// probed along the 26 grid directions.</summary>
    float FreeAround(float reach)
    {
        // Starting at reach means the full reach is returned when no ray hits.
        var r = reach;
        for (var x = -1; x <= 1; ++x)
            for (var y = -1; y <= 1; ++y)
                for (var z = -1; z <= 1; ++z)
                {
            // Diagonal directions are normalized before the cast so every ray travels the same
            // distance.
            var dir = new Vector3(x, y, z);
            if (dir == Vector3.zero) continue;
            if (Physics.Raycast(transform.position, dir.normalized, out var hit, reach, solid, QueryTriggerInteraction.Ignore))
                r = Mathf.Min(r, hit.distance);
        }
        return r;
    }

    /// <summary>How far a ray is allowed to travel: the full distance plus the clearance when
    /// nothing blocks it, the distance to the surface when something does.</summary>
    float Room(Vector3 from, Vector3 dir, float reach)
    {
        return Physics.Raycast(from, dir, out var hit, reach + Clearance, solid, QueryTriggerInteraction.Ignore)
            ? hit.distance : reach + Clearance;
    }

    /// <summary>Stops or bounces every particle whose path since the last frame crossed a
    /// solid surface.</summary>
    void KeepInside()
    {
        for (var i = 0; i < flung.Length; ++i)
        {
            var system = flung[i];
            // Systems with no live particles are skipped, leaving their maps as they were.
            if (system.particleCount == 0) continue;
            if (buffer.Length < system.main.maxParticles)
                buffer = new ParticleSystem.Particle[system.main.maxParticles];
            var count = system.GetParticles(buffer);
            var collision = system.collision;
            // A collision that takes all of a particle's lifetime is treated as a kill; otherwise
            // the particle bounces.
            var dies = collision.lifetimeLoss.constant >= 1f;
            var changed = false;
            var bounce = collision.bounce.constant;
            // Fraction of speed kept after a bounce, from the collision module's dampen value.
            var keep = 1f - collision.dampen.constant;
            var seen = seenAt[i];
            // The spare map is cleared and refilled with this frame's positions.
            seen.Clear();
            for (var p = 0; p < count; ++p)
            {
                var particle = buffer[p];
                // Particles are matched across frames by their random seed; one with no record is
                // traced from the effect origin, so a new particle is also caught if its path from
                // the origin crosses a surface.
                var from = lastAt[i].TryGetValue(particle.randomSeed, out var last) ? last : transform.position;
                // Moves under a centimetre are not probed.
                if ((particle.position - from).sqrMagnitude > 1e-4f
                    && Physics.Linecast(from, particle.position, out var hit, solid, QueryTriggerInteraction.Ignore))
                {
                    changed = true;
                    if (dies)
                    {
                        particle.remainingLifetime = 0f;
                    }
                    else
                    {
                        // Only velocity heading into the surface is reflected: (0, -10, 0) hitting
                        // a floor with bounce 0.5 and dampen 0.2 becomes (0, 5, 0) × 0.8 = (0, 4,
                        // 0).
                        var into = Vector3.Project(particle.velocity, hit.normal);
                        particle.velocity = Vector3.Dot(particle.velocity, hit.normal) < 0f
                            ? (particle.velocity - into - into * bounce) * keep
                            : particle.velocity;
                        // The particle is put back at the hit point, KeepOff along the normal, so
                        // next frame's path starts outside the surface.
                        particle.position = hit.point + hit.normal * KeepOff;
                    }
                    buffer[p] = particle;
                }
                // Records the corrected position as the start of next frame's path.
                seen[particle.randomSeed] = particle.position;
            }
            // Particles are written back only when at least one was changed.
            if (changed) system.SetParticles(buffer, count);
            // Swapping the maps reuses both dictionaries, and entries for particles that died this
            // frame drop out.
            seenAt[i] = lastAt[i];
            lastAt[i] = seen;
        }
    }

    /// <summary>Plays a flesh slap where a particle hit, louder the faster it was.</summary>
    public void Impact(Vector3 point, float speed)
    {
        // Any of four gates silences an impact: too slow, cap reached, too soon after the last
        // slap, or no clips.
        if (speed < SlapMinSpeed || slaps >= MaxSlaps || age - lastSlap < SlapGap || fleshSlaps.Length == 0)
            return;
        lastSlap = age;
        slaps++;
        var voice = slapVoices[nextVoice];
        nextVoice = (nextVoice + 1) % slapVoices.Length;
        // Each voice is moved to its own impact point, so sounds still playing on other voices
        // keep their positions.
        voice.transform.position = point;
        voice.PlayOneShot(fleshSlaps[slapPick.Next(fleshSlaps.Length)], Mathf.Clamp(speed / SlapFullSpeed, SlapQuietest, 1f));
    }

    void Want(int index, Vector3 at, float size)
    {
        wantAt[index] = at;
        // Square size; only the smoke column sets a different height.
        wantSize[index] = new Vector2(size, size);
    }

    void SpawnGore(int seed)
    {
        // Templates come from the Gore child and each copy is activated explicitly after it is
        // made.
        var templates = transform.Find("Gore");
        var splat = templates.Find("BloodSplat").gameObject;
        var chunks = new[]
        {
            templates.Find("Chunk1").gameObject,
            templates.Find("Chunk2").gameObject,
            templates.Find("Chunk3").gameObject,
        };
        // Layout depends on the order of draws from this generator, so changing that order changes
        // every seed's gore.
        var random = new System.Random(seed);
        Gore = new GameObject("OmshaqGore");
        // World position is kept; with no level container the gore sits at the scene root.
        Gore.transform.SetParent(LevelContainer, true);
        for (var i = 0; i < CenterSplats; ++i)
        {
            var angle = Range(random, 0f, Mathf.PI * 2f);
            var distance = Range(random, 0f, CenterSplatRadius);
            var from = transform.position + new Vector3(Mathf.Cos(angle) * distance, .5f, Mathf.Sin(angle) * distance);
            // Rays start 0.5 above the chosen point and reach 4 m down; a miss places nothing and
            // also skips the size and yaw draws, so later values shift.
            if (Physics.Raycast(from, Vector3.down, out var hit, 4f, Solid, QueryTriggerInteraction.Ignore))
                PlaceSplat(splat, Gore.transform, hit.point, hit.normal, Range(random, CenterSplatMin, CenterSplatMax), Range(random, 0f, 360f));
        }
        // Next(6) gives 0 to 5, so 5 to 10 chunks.
        var count = ChunksMin + random.Next(ChunksMax - ChunksMin + 1);
        // The distance to a corner of the ±0.4 cube the chunks start in, about 0.69.
        var reach = ChunkSpread * Mathf.Sqrt(3f);
        // The start cube shrinks with the free space: a wall 0.35 away gives (0.35 - 0.08) / (0.69
        // - 0.08) ≈ 0.44, so spread ≈ 0.18.
        var spread = ChunkSpread * Mathf.Clamp01((FreeAround(reach) - SpawnInset) / (reach - SpawnInset));
        for (var i = 0; i < count; ++i)
        {
            var chunk = Instantiate(chunks[random.Next(chunks.Length)], Gore.transform);
            chunk.transform.SetPositionAndRotation(
                transform.position + Random3(random) * spread,
                Quaternion.Euler(Range(random, 0f, 360f), Range(random, 0f, 360f), Range(random, 0f, 360f)));
            chunk.transform.localScale = Vector3.one * Range(random, ChunkScaleMin, ChunkScaleMax);
            chunk.SetActive(true);
            var body = chunk.GetComponent<Rigidbody>();
            var heading = Range(random, 0f, Mathf.PI * 2f);
            // A random horizontal heading at 5 to 13 m/s plus 2 to 6 m/s upward.
            body.velocity = new Vector3(Mathf.Cos(heading), 0f, Mathf.Sin(heading)) * Range(random, ChunkSpeedMin, ChunkSpeedMax)
                + Vector3.up * Range(random, ChunkLiftMin, ChunkLiftMax);
            body.angularVelocity = Random3(random) * 12f;
            // Each chunk gets the splat template, the container, its own splat size and a fresh
            // seed from this generator.
            chunk.AddComponent<OmshaqGoreChunk>().Init(this, splat, Gore.transform, Range(random, ChunkSplatMin, ChunkSplatMax), random.Next());
        }
    }

    /// <summary>Places a copy of a decal template on a surface, facing into it.</summary>
    public static void PlaceSplat(GameObject template, Transform parent, Vector3 point, Vector3 normal, float size, float yaw)
    {
        var splat = Instantiate(template, parent);
        splat.SetActive(true);
        var projector = splat.GetComponent<DecalProjector>();
        // The decal projects along its forward axis, so facing -normal aims it into the surface;
        // yaw spins it about that axis.
        splat.transform.SetPositionAndRotation(point, Quaternion.LookRotation(-normal) * Quaternion.Euler(0f, 0f, yaw));
        // Only width and height change; the projection depth of the template is kept.
        projector.size = new Vector3(size, size, projector.size.z);
    }

    /// <summary>Cuts both legs out of the body's current pose below <see cref="LegCut"/> of
    /// the hip height, caps each with a stump and lets them stand and then topple.</summary>
    public void LeaveLegs(SkinnedMeshRenderer body, Material skin, float floor, int seed)
    {
        var baked = new Mesh();
        // The baked vertices are in the renderer's space and are placed in the world below using
        // only its position and rotation.
        body.BakeMesh(baked);
        var bones = body.bones;
        var bodyTransform = body.transform;
        var vertices = baked.vertices;
        var normals = baked.normals;
        var uvs = baked.uv;
        // The shared mesh's bone weights index the same vertices as the baked copy.
        var weights = body.sharedMesh.boneWeights;
        floorY = floor;
        // Offset seed keeps the leg draws apart from the gore draws for the same detonation.
        var random = new System.Random(seed + 77);
        var templates = transform.Find("Gore");
        var stumps = new[]
        {
            templates.Find("Stump1").gameObject,
            templates.Find("Stump2").gameObject,
            templates.Find("Stump3").gameObject,
        };
        var materials = new Material[body.sharedMaterials.Length];
        // Every submesh is drawn with the given skin material.
        for (var i = 0; i < materials.Length; ++i) materials[i] = skin;
        var firstDelay = float.MaxValue;
        foreach (var side in new[] { "Left", "Right" })
        {
            Transform upLeg = null, knee = null, foot = null;
            // Bones named side plus UpLeg, Leg, Foot or ToeBase count as leg bones; the first
            // three also give the hip, knee and foot.
            var isLeg = new bool[bones.Length];
            for (var i = 0; i < bones.Length; ++i)
            {
                if (bones[i] == null || !bones[i].name.StartsWith(side)) continue;
                var boneName = bones[i].name.Substring(side.Length);
                isLeg[i] = boneName == "UpLeg" || boneName == "Leg" || boneName == "Foot" || boneName == "ToeBase";
                if (boneName == "UpLeg") upLeg = bones[i];
                if (boneName == "Leg") knee = bones[i];
                if (boneName == "Foot") foot = bones[i];
            }
            // A side missing any of the three bones gets no leg.
            if (upLeg == null || knee == null || foot == null) continue;

            // Floor 0 with the hip at 0.9 puts the cut at 0.513.
            var cutY = floor + LegCut * (upLeg.position.y - floor);
            var ys = new float[vertices.Length];
            for (var i = 0; i < vertices.Length; ++i)
                ys[i] = (bodyTransform.position + bodyTransform.rotation * vertices[i]).y;
            var hasUvs = uvs.Length == vertices.Length;
            var pos = new List<Vector3>();
            var nrm = new List<Vector3>();
            var tex = new List<Vector2>();
            var rim = new List<Vector3>();
            // Maps a source vertex to its new index so shared vertices are copied once; cut points
            // are always new.
            var reuse = new Dictionary<int, int>();

            int Keep(int source)
            {
                if (!reuse.TryGetValue(source, out var index))
                {
                    index = pos.Count;
                    reuse[source] = index;
                    pos.Add(vertices[source]);
                    nrm.Add(normals[source]);
                    tex.Add(hasUvs ? uvs[source] : Vector2.zero);
                }
                return index;
            }

            int Trim(int below, int above)
            {
                // The two vertices lie on opposite sides of the cut, so share is between 0 and 1:
                // heights 0.4 and 0.6 with the cut at 0.5 give 0.5.
                var share = (cutY - ys[below]) / (ys[above] - ys[below]);
                pos.Add(Vector3.Lerp(vertices[below], vertices[above], share));
                nrm.Add(Vector3.Lerp(normals[below], normals[above], share).normalized);
                tex.Add(hasUvs ? Vector2.Lerp(uvs[below], uvs[above], share) : Vector2.zero);
                // Rim points are the cut-edge points in the renderer's space, later used to size
                // the stump.
                rim.Add(pos[pos.Count - 1]);
                return pos.Count - 1;
            }

            var kept = new List<int>[baked.subMeshCount];
            for (var sub = 0; sub < baked.subMeshCount; ++sub)
            {
                var triangles = baked.GetTriangles(sub);
                var list = kept[sub] = new List<int>();
                for (var i = 0; i < triangles.Length; i += 3)
                {
                    var a = triangles[i];
                    var b = triangles[i + 1];
                    var c = triangles[i + 2];
                    // A triangle belongs to the leg only if the first bone influence of all three
                    // vertices is a leg bone.
                    if (!isLeg[weights[a].boneIndex0] || !isLeg[weights[b].boneIndex0] || !isLeg[weights[c].boneIndex0])
                        continue;
                    var aLow = ys[a] <= cutY;
                    var bLow = ys[b] <= cutY;
                    var cLow = ys[c] <= cutY;
                    var low = (aLow ? 1 : 0) + (bLow ? 1 : 0) + (cLow ? 1 : 0);
                    // Triangles wholly above the cut are dropped and those wholly at or below it
                    // are kept unchanged.
                    if (low == 0) continue;
                    if (low == 3)
                    {
                        list.AddRange(new[] { Keep(a), Keep(b), Keep(c) });
                        continue;
                    }
                    // Rotate the triangle until its odd vertex out is first.
                    var single = low == 1;
                    // With one low vertex, a ends up low; with two, a ends up as the high one.
                    // Exactly one vertex differs, so the loop ends within two turns.
                    while (aLow != single)
                    {
                        (a, b, c) = (b, c, a);
                        (aLow, bLow, cLow) = (bLow, cLow, aLow);
                    }
                    if (single)
                    {
                        // The low corner keeps its two edges trimmed at the cut, preserving
                        // winding.
                        list.AddRange(new[] { Keep(a), Trim(a, b), Trim(a, c) });
                    }
                    else
                    {
                        // The two low corners and the two cut points form a quad, split into two
                        // triangles in the original winding.
                        var keptB = Keep(b);
                        var keptC = Keep(c);
                        var cutC = Trim(c, a);
                        var cutB = Trim(b, a);
                        list.AddRange(new[] { cutB, keptB, keptC, cutB, keptC, cutC });
                    }
                }
            }
            // A side with nothing below the cut gets no object.
            if (pos.Count == 0) continue;

            var mesh = new Mesh { name = "Omshaq" + side + "Leg" };
            mesh.SetVertices(pos);
            mesh.SetNormals(nrm);
            if (hasUvs) mesh.SetUVs(0, tex);
            mesh.subMeshCount = baked.subMeshCount;
            for (var sub = 0; sub < baked.subMeshCount; ++sub)
                mesh.SetTriangles(kept[sub], sub);
            mesh.RecalculateBounds();
            var leg = new GameObject(mesh.name, typeof(MeshFilter), typeof(MeshRenderer));
            // Parenting without keeping world pose and then copying the body's pose lines the
            // renderer-space vertices up with the body.
            leg.transform.SetParent(Gore.transform, false);
            leg.transform.SetPositionAndRotation(bodyTransform.position, bodyTransform.rotation);
            // The splat sound sits halfway between foot and knee.
            var sound = Instantiate(transform.Find("LegSplat").gameObject, leg.transform).GetComponent<AudioSource>();
            sound.transform.position = Vector3.Lerp(foot.position, knee.position, .5f);
            leg.GetComponent<MeshFilter>().sharedMesh = mesh;
            leg.GetComponent<MeshRenderer>().sharedMaterials = materials;
            // The generated mesh is destroyed together with the leg object.
            leg.AddComponent<MeshOwner>().mesh = mesh;

            if (rim.Count > 0)
            {
                // The rim centre averages world rim points; an edge shared by two cut triangles
                // contributes twice.
                var centre = Vector3.zero;
                foreach (var point in rim)
                    centre += bodyTransform.position + bodyTransform.rotation * point;
                centre /= rim.Count;
                // Radius is the mean horizontal distance of rim points from the centre.
                var radius = 0f;
                foreach (var point in rim)
                {
                    var offset = bodyTransform.position + bodyTransform.rotation * point - centre;
                    offset.y = 0f;
                    radius += offset.magnitude;
                }
                radius /= rim.Count;
                // Cuts below the knee follow the shin, higher cuts the thigh.
                var axis = cutY < knee.position.y ? knee.position - foot.position : upLeg.position - knee.position;
                axis.Normalize();
                var stump = Instantiate(stumps[random.Next(stumps.Length)], leg.transform);
                stump.SetActive(true);
                stump.transform.rotation = Quaternion.FromToRotation(Vector3.up, axis)
                    * Quaternion.AngleAxis(Range(random, 0f, 360f), Vector3.up);
                var bounds = stump.GetComponent<MeshFilter>().sharedMesh.bounds;
                // The stump mesh's widest horizontal extent becomes 1.05 times the rim diameter.
                stump.transform.localScale = Vector3.one
                    * (2f * radius * StumpCover / Mathf.Max(bounds.size.x, bounds.size.z, MinSize));
                stump.transform.position = centre - axis * StumpSink;
            }

            // Each leg pivots on its foot at floor height and falls toward a random horizontal
            // direction.
            var remains = new Leg
            {
                transform = leg.transform,
                from = leg.transform.position,
                pivot = new Vector3(foot.position.x, floor, foot.position.z),
                fallTo = Quaternion.Euler(0f, Range(random, 0f, 360f), 0f) * Vector3.forward,
                turn = bodyTransform.rotation,
                delay = LegsStand + Range(random, 0f, LegStagger),
                fall = Range(random, LegFallMin, LegFallMax),
                twist = Range(random, -LegTwist, LegTwist),
                bounce = Range(random, LegBounceMin, LegBounceMax),
                pitch = Range(random, LegSplatPitchMin, LegSplatPitchMax),
                poolYaw = Range(random, 0f, 360f),
                sound = sound,
                points = new Vector3[(pos.Count + 7) / 8],
            };
            // Every eighth vertex is sampled for floor contact: 100 vertices give 13 points,
            // indices 0 to 96.
            for (var i = 0; i < remains.points.Length; ++i)
                remains.points[i] = pos[i * 8];
            firstDelay = Mathf.Min(firstDelay, remains.delay);
            legs.Add(remains);
        }
        // The first leg to fall always does so after exactly LegsStand seconds.
        foreach (var remains in legs)
            remains.delay -= firstDelay - LegsStand;
        // Play mode allows deferred destruction; outside it the baked mesh must be destroyed at
        // once.
        if (Application.isPlaying) Destroy(baked);
        else DestroyImmediate(baked);
        // Legs are posed at time zero immediately, rather than waiting for the next `Evaluate`.
        PoseRemains(0f);
    }

    void PoseRemains(float t)
    {
        foreach (var leg in legs)
        {
            // Before the delay, since is negative and the leg stands upright.
            var since = t - leg.delay;
            var progress = Mathf.Clamp01(since / leg.fall);
            // The tip eases in quadratically: halfway through the fall it is 22.5°, at the end
            // 90°.
            var tip = since <= 0f ? 0f : 90f * progress * progress;
            var sinceLanding = since - leg.fall;
            // After landing, the leg rebounds by up to bounce degrees along a half sine lasting
            // LegBounceTime.
            if (sinceLanding > 0f && sinceLanding < LegBounceTime)
                tip -= leg.bounce * Mathf.Sin(sinceLanding / LegBounceTime * Mathf.PI);
            // Tipping is about the horizontal axis perpendicular to fallTo, and the twist about
            // vertical grows with fall progress.
            var swing = Quaternion.AngleAxis(tip, Vector3.Cross(Vector3.up, leg.fallTo))
                * Quaternion.AngleAxis(leg.twist * progress, Vector3.up);
            var rotation = swing * leg.turn;
            // The leg's origin swings about the pivot rather than about itself.
            var position = leg.pivot + swing * (leg.from - leg.pivot);
            // Keep the lowest sampled point on the floor.
            var lowest = float.MaxValue;
            foreach (var point in leg.points)
                lowest = Mathf.Min(lowest, position.y + (rotation * point).y);
            // Shifting by the lowest sample keeps the leg on the floor and overrides the pivot's
            // own height.
            position.y += floorY - lowest;
            leg.transform.SetPositionAndRotation(position, rotation);
        }
    }

    void LandRemains()
    {
        foreach (var leg in legs)
        {
            // Each leg lands once, on the first frame after its delay plus fall time.
            if (leg.landed || age < leg.delay + leg.fall) continue;
            leg.landed = true;
            leg.sound.pitch = leg.pitch;
            leg.sound.Play();
            // The pool ray starts 0.8 toward the fall direction and 0.5 up, reaching 3 m down; a
            // miss leaves no pool.
            var from = leg.pivot + leg.fallTo * .8f + Vector3.up * .5f;
            if (Physics.Raycast(from, Vector3.down, out var hit, 3f, Solid, QueryTriggerInteraction.Ignore))
                PlaceSplat(transform.Find("Gore/BloodSplat").gameObject, Gore.transform, hit.point, hit.normal, RemainsSplat, leg.poolYaw);
        }
    }

    /// <summary>
    /// Uniform in [min, max).
    /// </summary>
    static float Range(System.Random random, float min, float max) =>
        min + (max - min) * (float)random.NextDouble();

    /// <summary>
    /// A random point in the cube from -1 to 1 on each axis.
    /// </summary>
    static Vector3 Random3(System.Random random) =>
        new Vector3(Range(random, -1f, 1f), Range(random, -1f, 1f), Range(random, -1f, 1f));

    void Pulse(Transform part, int index, float size, float level)
    {
        // Only the shockwave passes a size; zero leaves the scale `Fit` set for sprites.
        if (size > 0f) part.localScale = Vector3.one * Mathf.Max(.001f, size);
        var glow = glows[index];
        // Renderers at or below 0.001 are switched off, which also stops `Face` fitting them.
        glow.enabled = level > .001f;
        block.Clear();
        var color = glowColors[index];
        // Emissive colour is scaled whole, while unlit parts keep their colour and fade only
        // alpha.
        if (index < 3) block.SetColor(Emission, color * level);
        else block.SetColor(Unlit, new Color(color.r, color.g, color.b, color.a * level));
        glow.SetPropertyBlock(block);
    }

    /// <summary>
    /// Ease-out cube: halfway through growing gives 1 - 0.125 = 0.875.
    /// </summary>
    static float Grow(float t, float grow) => 1f - Mathf.Pow(1f - Mathf.Clamp01(t / grow), 3f);

    /// <summary>
    /// Holds at 1 until hold seconds, then falls linearly to 0 over fade seconds.
    /// </summary>
    static float Fade(float t, float hold, float fade) =>
        t < hold ? 1f : Mathf.Clamp01(1f - (t - hold) / fade);

    /// <summary>
    /// Per leg state set once in `LeaveLegs` and read each frame by `PoseRemains` and
    /// `LandRemains`; points are sampled in the leg's own space.
    /// </summary>
    class Leg
    {
        public Transform transform;
        public Vector3 from;
        public Vector3 pivot;
        public Vector3 fallTo;
        public Quaternion turn;
        public float delay;
        public float fall;
        public float twist;
        public float bounce;
        public float pitch;
        public float poolYaw;
        public AudioSource sound;
        public Vector3[] points;
        public bool landed;
    }

    /// <summary>Destroys a generated mesh together with the object showing it.</summary>
    class MeshOwner : MonoBehaviour
    {
        public Mesh mesh;

        void OnDestroy()
        {
            Destroy(mesh);
        }
    }
}
