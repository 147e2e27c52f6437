/*
 * Passes each particle collision of the attached system to nuke.Impact with the hit point and the
 * particle's speed, reusing one event list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Omshaq
{
    public class OmshaqFleshImpacts : MonoBehaviour
    {
        public OmshaqNuke nuke;

        private readonly List<ParticleCollisionEvent> events = new List<ParticleCollisionEvent>();
        private ParticleSystem system;

        private void OnParticleCollision(GameObject other)
        {
            // The ParticleSystem is fetched lazily on the first collision. `is null` skips Unity's
            // overloaded equality check.
            if (system is null)
            {
                system = GetComponent<ParticleSystem>();
            }

            int count = system.GetCollisionEvents(other, events);
            for (int i = 0; i < count; i++)
            {
                nuke.Impact(events[i].intersection, events[i].velocity.magnitude);
            }
        }
    }
}
