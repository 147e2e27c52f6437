using System.Collections.Generic;
using UnityEngine;

namespace Zenvatro;

// The burst: a short flash, the sound, and a ring of up to 20 splats
// raycast onto the surfaces around it. The object removes itself after
// its lifetime.
public class ZenvatroBurst : MonoBehaviour
{
    public Light flash;
    public AudioSource sound;
    public GameObject splat;
    public AudioSource[] impactVoices;
    public AudioClip[] fleshSlaps;

    private const float FlashTime = 0.18f;
    private const int Splats = 20;
    private const float SplatReach = 6f;
    private const float SplatMin = 0.5f;
    private const float SplatMax = 2f;
    private const float Lifetime = 28f;

    // Layers the splats can land on.
    private const int LevelMask = (1 << 0) | (1 << 8) | (1 << 11) | (1 << 28);

    // Direct contact slaps, woven under the splatter.
    private const float SlapMinSpeed = 1.2f;
    private const float SlapFullSpeed = 8f;     // this speed hits at full volume
    private const float SlapQuietest = 0.15f;
    private const float SlapGap = 0.03f;
    private const int MaxSlaps = 70;

    private float age;
    private int slaps;
    private int nextVoice;

    // Randomised from `seed`, so the same seed gives the same splash.
    public void Play(int seed)
    {
        // Splat placement draws from this generator only after every particle seed, so changing
        // the particle count shifts every splat too.
        var rng = new System.Random(seed);
        // A separate generator keeps slap picks, which depend on collision timing, from disturbing
        // the splat and particle sequence.
        slapPick = new System.Random(seed + 1);

        // Every particle system gets its own seed from the shared generator.
        foreach (var system in GetComponentsInChildren<ParticleSystem>(true))
        {
            // Clearing first makes a replay start from nothing, so the fixed seed takes effect on
            // fresh particles.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            system.useAutoRandomSeed = false;
            system.randomSeed = (uint)rng.Next();
            system.Play(false);
        }

        // The sound also goes out through held walkie-talkies.
        sound.Play();
        WalkieTalkie.TransmitOneShotAudio(sound, sound.clip, 1f);
        flash.enabled = true;

        // Splats go under the map's props container when there is one.
        var current = RoundManager.Instance;
        var props = current != null && current.mapPropsContainer != null
            ? current.mapPropsContainer.transform : null;

        for (int i = 0; i < Splats; i++)
        {
            float angle = (float)rng.NextDouble() * Mathf.PI * 2f;
            // The y component runs from -0.4 to -1.6 before normalizing, so every ray points
            // downward, roughly 22 to 58 degrees below horizontal.
            Vector3 direction = new Vector3(Mathf.Cos(angle),
                -0.4f - (float)rng.NextDouble() * 1.2f, Mathf.Sin(angle)).normalized;

            RaycastHit hit;
            // A ray that hits nothing within SplatReach just skips, so fewer than 20 splats can
            // land.
            if (!Physics.Raycast(transform.position, direction, out hit,
                                 SplatReach, LevelMask, QueryTriggerInteraction.Ignore))
                continue;

            var shelf = Instantiate(splat, hit.point,
                Quaternion.LookRotation(-hit.normal)
                * Quaternion.Euler(0f, 0f, (float)rng.NextDouble() * 360f), props);
            float size = Mathf.Lerp(SplatMin, SplatMax, (float)rng.NextDouble());
            // Z stays 1 so only the face of the splat is scaled.
            shelf.transform.localScale = new Vector3(size, size, 1f);
            shelf.SetActive(true);
        }
    }

    /// <summary>
    /// Plays a slap at a particle's contact point, louder for faster hits,
    /// with a minimum gap and a cap on how many play per burst.
    /// </summary>
    public void Impact(Vector3 point, float speed)
    {
        // Gap uses the burst's own age, so slaps are at most one per 0.03 s and 70 in total per
        // burst.
        if (speed < SlapMinSpeed || slaps >= MaxSlaps
            || age - lastSlap < SlapGap || fleshSlaps.Length == 0) return;

        lastSlap = age;
        slaps++;
        AudioSource voice = impactVoices[nextVoice];
        // Round-robin over the voices so a new slap seldom cuts off one still playing;
        // impactVoices must be non-empty or the modulo throws.
        nextVoice = (nextVoice + 1) % impactVoices.Length;
        voice.transform.position = point;
        voice.PlayOneShot(fleshSlaps[slapPick.Next(fleshSlaps.Length)],
                          Mathf.Clamp(speed / SlapFullSpeed, SlapQuietest, 1f));
    }

    private void Update()
    {
        age += Time.deltaTime;
        // Flash is lit only for the first 0.18 s of age.
        flash.enabled = age < FlashTime;

        if (age > Lifetime) Destroy(gameObject);
    }

    private float lastSlap = -1f;          // age of the last slap
    private System.Random slapPick = new System.Random(0);
}

/// <summary>
/// Passes the particle system's collisions on to the burst, which plays a
/// slap for each (ZenvatroBurst.Impact).
/// </summary>
public class ZenvatroFleshImpacts : MonoBehaviour
{
    public ZenvatroBurst burst;

    private ParticleSystem system;
    private readonly List<ParticleCollisionEvent> events =
        new List<ParticleCollisionEvent>();

    private void OnParticleCollision(GameObject other)
    {
        // Looked up lazily because collisions only arrive after the system is running.
        if (system == null) system = GetComponent<ParticleSystem>();
        // The list is reused between calls to avoid allocating for each collision.
        int count = system.GetCollisionEvents(other, events);
        for (int i = 0; i < count; i++)
            burst.Impact(events[i].intersection,
                         events[i].velocity.magnitude);
    }
}
