namespace Zenvatro;

using GameNetcodeStuff;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The death burst: a short flash of light, a sound, and spit thrown out around him that lands on the
/// floor and walls as decals. Expires on its own; the decals hang in the round's map props container.
/// </summary>
public class ZenvatroBurst : MonoBehaviour
{
    public Light flash;
    public AudioSource sound;
    public GameObject splat;
    public AudioSource[] impactVoices;
    public AudioClip[] fleshSlaps;
    /// <summary>
    /// Starts one second before age zero, so the first impact always clears the SlapGap check.
    /// </summary>
    private float lastSlap = -1f;
    private System.Random slapPick = new System.Random(0); // only picks the slap clip

    const float FlashTime = 0.18f;
    const int Splats = 20;
    const float SplatReach = 6f;
    const float SplatMin = 0.5f, SplatMax = 2f;
    const float Lifetime = 28f;
    /// <summary>What his spit lands on. Nothing else: so it never slides up a player's face.</summary>
    const int LevelMask = (1 << 0) | (1 << 8) | (1 << 11) | (1 << 28);

    float age;
    int slaps;
    int nextVoice; // the impact voices take turns

    /// <summary>The seed picks the particles' seeds, the decals and the slaps, so every client throws the same spit.</summary>
    public void Play(int seed)
    {
        System.Random rng = new System.Random(seed);
        // The slaps draw from their own generator, so the clips stay the same on every client no
        // matter how many draws the particles and decals took from rng.
        slapPick = new System.Random(seed + 1);
        foreach (ParticleSystem particles in GetComponentsInChildren<ParticleSystem>(true))
        {
            // A particle system's random seed can only be set while it is stopped, so each one is
            // stopped and cleared before reseeding.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            particles.useAutoRandomSeed = false; particles.randomSeed = (uint)rng.Next();
            particles.Play(false);
        }
        sound.Play();
        WalkieTalkie.TransmitOneShotAudio(sound, sound.clip, 1f);
        flash.enabled = true;
        // The decals hang in the round's map props container.
        Transform propsContainer = RoundManager.Instance != null && RoundManager.Instance.mapPropsContainer != null ? RoundManager.Instance.mapPropsContainer.transform : null;
        for (int i = 0; i < Splats; i++)
        {
            // Mostly the floor and the walls: a sphere of rays would put half of these on the ceiling.
            float angle = (float)rng.NextDouble() * Mathf.PI * 2f;
            // A downward component of 0.4 to 1.6 against a unit horizontal points every ray about
            // 22° to 58° below the horizon.
            Vector3 dir = new Vector3(Mathf.Cos(angle), -0.4f - (float)rng.NextDouble() * 1.2f, Mathf.Sin(angle)).normalized;
            if (Physics.Raycast(transform.position, dir, out RaycastHit hit, SplatReach, LevelMask, QueryTriggerInteraction.Ignore))
            {
                // Facing the decal into the surface along the reversed normal, with a random roll
                // so no two splats line up.
                GameObject decal = Instantiate(splat, hit.point, Quaternion.LookRotation(-hit.normal) * Quaternion.Euler(0, 0, (float)rng.NextDouble() * 360f), propsContainer);
                float size = Mathf.Lerp(SplatMin, SplatMax, (float)rng.NextDouble());
                // Only width and height vary; depth stays 1.
                decal.transform.localScale = new Vector3(size, size, 1f);
                decal.SetActive(true);
            }
        }
    }

    public void Impact(Vector3 point, float speed)
    {
        // A rejected impact neither counts toward MaxSlaps nor moves lastSlap.
        if (speed < SlapMinSpeed || slaps >= MaxSlaps) return;
        if (age - lastSlap < SlapGap) return; // the same hit, reported twice
        if (fleshSlaps.Length == 0) return;
        lastSlap = age;
        slaps++;
        AudioSource voice = impactVoices[nextVoice];
        nextVoice = (nextVoice + 1) % impactVoices.Length;
        voice.transform.position = point;
        // Volume is speed over 8, clamped to 0.15..1. A speed of 4 gives 0.5, and the minimum
        // speed of 1.2 lands exactly on 0.15.
        voice.PlayOneShot(fleshSlaps[slapPick.Next(fleshSlaps.Length)], Mathf.Clamp(speed / SlapFullSpeed, SlapQuietest, 1f));
    }

    const float SlapMinSpeed = 1.2f;
    const float SlapFullSpeed = 8f;   // harder than this is all the same smack
    const float SlapQuietest = 0.15f; // and it never drops below this
    const float SlapGap = 0.03f;
    const int MaxSlaps = 70;

    void Update()
    {
        age += Time.deltaTime;
        // Follows age, so the flash goes out by itself after FlashTime with no separate timer.
        flash.enabled = age < FlashTime;
        if (age > Lifetime) Destroy(gameObject);
    }
}

/// <summary>
/// Reports the spit's particle collisions into the burst's slaps. Hung on the particle
/// system's own object, where the collision messages arrive.
/// </summary>
public class ZenvatroFleshImpacts : MonoBehaviour
{
    public ZenvatroBurst burst;
    ParticleSystem system;
    readonly List<ParticleCollisionEvent> events = new List<ParticleCollisionEvent>();

    void OnParticleCollision(GameObject other)
    {
        if (system == null) system = GetComponent<ParticleSystem>();
        // The events list is reused between calls, and only its first n entries belong to this
        // collision.
        int n = system.GetCollisionEvents(other, events);
        for (int i = 0; i < n; i++) burst.Impact(events[i].intersection, events[i].velocity.magnitude);
    }
}
