// Stand-in for the engine's particle systems: the modules keep the values set on them and play state
// is tracked; no particle is simulated, so a system holds no live particles and reports no collisions.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting,
    }

    public struct LayerMask
    {
        public int value { get; set; }

        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct ParticleCollisionEvent
    {
        public Vector3 intersection { get; set; }

        public Vector3 velocity { get; set; }
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant { get; set; }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }

            public Vector3 velocity { get; set; }

            public float remainingLifetime { get; set; }

            public uint randomSeed { get; set; }
        }

        // The modules are views onto their system, as in the engine: a copy sets the system's values.
        public struct CollisionModule
        {
            internal ParticleSystem system;

            public LayerMask collidesWith { get => system.collidesWith; set => system.collidesWith = value; }

            public MinMaxCurve lifetimeLoss { get => system.lifetimeLoss; set => system.lifetimeLoss = value; }

            public MinMaxCurve bounce { get => system.bounce; set => system.bounce = value; }

            public MinMaxCurve dampen { get => system.dampen; set => system.dampen = value; }
        }

        public struct ShapeModule
        {
            internal ParticleSystem system;

            public float radius { get => system.shapeRadius; set => system.shapeRadius = value; }
        }

        public struct MainModule
        {
            internal ParticleSystem system;

            public int maxParticles { get => system.maxParticles; set => system.maxParticles = value; }
        }

        private LayerMask collidesWith = -1;
        private MinMaxCurve lifetimeLoss, bounce, dampen;
        private float shapeRadius = 1f;
        private int maxParticles = 1000;
        private bool playing;

        public CollisionModule collision => new CollisionModule { system = this };

        public ShapeModule shape => new ShapeModule { system = this };

        public MainModule main => new MainModule { system = this };

        public bool useAutoRandomSeed { get; set; } = true;

        public uint randomSeed { get; set; }

        public bool isEmitting => playing;

        public int particleCount => 0;

        // The stand-in's own: how many particles were emitted one by one.
        public int emitted { get; private set; }

        public void Play() => Play(true);

        /// <summary>
        /// withChildren is ignored here, while Unity's Play(true) also starts the system's child
        /// particle systems.
        /// </summary>
        public void Play(bool withChildren) => playing = true;

        /// <summary>
        /// Both arguments are ignored here: Unity's Stop with withChildren true also stops the
        /// child systems, and StopEmittingAndClear also removes the live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => playing = false;

        public void Emit(int count) => emitted += count;

        public int GetParticles(Particle[] particles) => 0;

        public void SetParticles(Particle[] particles, int size) { }

        public int GetCollisionEvents(GameObject go, List<ParticleCollisionEvent> collisionEvents)
        {
            collisionEvents.Clear();
            return 0;
        }
    }
}
