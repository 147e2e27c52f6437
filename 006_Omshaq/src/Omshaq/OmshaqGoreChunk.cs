using UnityEngine;

namespace Omshaq
{
    // A lump thrown out of the crater. It leaves a splat on its first hard
    // landings, is destroyed if it falls far below where it was thrown, and
    // freezes in place once it comes to rest.
    public class OmshaqGoreChunk : MonoBehaviour
    {
        /// <summary>
        /// At most two bounce splats per lump; the resting splat is counted separately.
        /// </summary>
        private const int ImpactSplats = 2;
        private const float SplatImpactSpeed = 2.5f;
        private const float RestSpeed = 0.15f;
        private const float RestTime = 0.4f;
        private const float GiveUpAfter = 10f;
        private const float BounceSplat = 0.7f;
        private const float PoolSplat = 1.3f;

        // A lump this far below where it was thrown has gone through something
        // the collider didn't stop.
        private const float LostBelow = 40f;

        private OmshaqNuke nuke;
        private GameObject splat;
        private Transform holder;
        private float splatSize;
        private System.Random random;
        private Rigidbody body;
        private int splats;
        private float age;
        private float still;
        private float thrownFromY;
        private bool settled;

        public void Init(OmshaqNuke blast, GameObject splatTemplate, Transform goreHolder, float size, int seed)
        {
            nuke = blast;
            thrownFromY = transform.position.y;
            splat = splatTemplate;
            holder = goreHolder;
            splatSize = size;
            random = new System.Random(seed);
            body = GetComponent<Rigidbody>();
        }

        private void OnCollisionEnter(Collision collision)
        {
            // A settled lump no longer reacts, so it cannot keep reporting impacts or splatting.
            if (settled || collision.contactCount == 0) return;

            ContactPoint contact = collision.GetContact(0);
            float impactSpeed = collision.relativeVelocity.magnitude;

            if (nuke != null)
            {
                // Every contact is reported, even soft ones too slow to splat.
                nuke.Impact(contact.point, impactSpeed);
            }

            if (splats >= ImpactSplats || impactSpeed < SplatImpactSpeed) return;

            splats++;
            OmshaqNuke.PlaceSplat(splat, holder, contact.point, contact.normal, splatSize * BounceSplat, NextYaw());
        }

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;

            // Gives up on lumps that fell through the ground, 40 m below the throw height.
            if (transform.position.y < thrownFromY - LostBelow)
            {
                Destroy(gameObject);
                return;
            }

            // The rest timer resets whenever the lump moves faster than 0.15 m/s, so it needs 0.4
            // s of continuous stillness.
            still = body.velocity.magnitude < RestSpeed ? still + Time.fixedDeltaTime : 0f;
            // Settles after 10 s anyway, so a lump that keeps rolling or jittering still stops.
            if (still >= RestTime || age >= GiveUpAfter)
            {
                Settle();
            }
        }

        public void Settle()
        {
            if (settled) return;
            settled = true;

            // Hit whatever it is going to lie in, so the splat conforms to the
            // surface rather than being held off it by its collider's own radius.
            if (Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down, out RaycastHit ground, 2f, OmshaqNuke.Solid, QueryTriggerInteraction.Ignore))
            {
                OmshaqNuke.PlaceSplat(splat, holder, ground.point, ground.normal, splatSize * PoolSplat, NextYaw());
            }

            // Kinematic and disabled, the lump stays put and costs no more physics or FixedUpdate
            // time.
            body.isKinematic = true;
            enabled = false;
        }

        private float NextYaw()
        {
            // Yaw comes from the seeded random, so a given seed always gives the same splat
            // rotations.
            return (float)random.NextDouble() * 360f;
        }
    }
}
