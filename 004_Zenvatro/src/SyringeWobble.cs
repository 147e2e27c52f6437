using UnityEngine;

namespace Zenvatro
{
	/// <summary>
	/// Sways the syringe's parts on damped springs, driven by how the item moves.
	/// </summary>
	public class SyringeWobble : MonoBehaviour
	{
		private struct Spring
		{
			public Transform bone;
			public Quaternion restLocal;
			public Vector3 offset;
			public Vector3 velocity;

			// No acceleration is read until a previous position and speed have been recorded.
			public Vector3 lastWeight;
			public Vector3 lastSpeed;
			/// <summary>
			/// The acceleration is smoothed over time, and it is this smoothed value that drives
			/// the spring.
			/// </summary>
			public Vector3 push;
			public bool primed;
		}

		/// <summary>The bones that sway.</summary>
		private static readonly string[] BoneNames = new[]
		{
			"Syringe_RETA_L",
			"Syringe_GHKCu_Top",
			"Syringe_RETA_R",
		};

		private Spring[] springs = new Spring[0];

		private const float Frequency = 5f;
		/// <summary>
		/// This is the damping ratio, where below 1 the spring oscillates. It is turned into a
		/// coefficient in Awake.
		/// </summary>
		private const float DampingRatio = 0.22f;

		/// <summary>
		/// Scales the push into the spring. The sign is flipped so the weight lags behind the
		/// motion.
		/// </summary>
		private const float Push = 2.5f;

		/// <summary>How far along each bone the swinging weight sits.</summary>
		private const float Lever = 0.37974685f;

		/// <summary>The furthest a bone may swing from its rest pose, in radians.</summary>
		private const float MaxSwingRadians = 0.25f;

		/// <summary>The largest acceleration fed into a spring.</summary>
		private const float MaxAcceleration = 15.189873f;

		/// <summary>Time constant over which the push eases towards the measured acceleration, in seconds.</summary>
		private const float Smoothing = 0.05f;

		/// <summary>
		/// Several small integration steps keep the stiff 5 Hz spring stable at low frame rates.
		/// </summary>
		private const int Substeps = 4;

		private float stiffness;
		private float damping;

		private void Awake()
		{
			// Stiffness is (2π·5)² ≈ 987. Damping is 2·0.22·√987 ≈ 13.8.
			stiffness = Mathf.Pow(2f * Mathf.PI * Frequency, 2);
			damping = 2f * DampingRatio * Mathf.Sqrt(stiffness);

			var list = new System.Collections.Generic.List<Spring>();
			foreach (var name in BoneNames)
			{
				var bone = FindDeep(transform, name);
				// Bones missing from the model are skipped, so only the bones that are found sway.
				if (bone == null) continue;
				list.Add(new Spring { bone = bone, restLocal = bone.localRotation });
			}
			springs = list.ToArray();
		}

		private void LateUpdate()
		{
			// The frame time is floored at 1/240 s, so a zero-length frame never divides by zero.
			float frameTime = Mathf.Max(Time.deltaTime, 1f / 240f);
			// Exponential easing that does not depend on frame rate. At 60 fps, about 28% of the
			// gap is closed each frame.
			float smoothing = 1f - Mathf.Exp(-frameTime / Smoothing);

			for (int i = 0; i < springs.Length; i++)
			{
				ref Spring spring = ref springs[i];

				// The acceleration of a weight at the end of the lever, as the bone's rest pose moves.
				Quaternion rest = spring.bone.parent.rotation * spring.restLocal;
				Vector3 weight = spring.bone.position + rest * Vector3.up * Lever;
				Vector3 speed = (weight - spring.lastWeight) / frameTime;
				Vector3 acceleration = spring.primed ? (speed - spring.lastSpeed) / frameTime : Vector3.zero;
				// Acceleration needs two past samples. A spring is only marked primed after a
				// nonzero previous position exists.
				spring.primed = spring.lastWeight != Vector3.zero;
				spring.lastWeight = weight;
				spring.lastSpeed = speed;

				if (acceleration.magnitude > MaxAcceleration)
				{
					acceleration *= MaxAcceleration / acceleration.magnitude;
				}
				spring.push += (acceleration - spring.push) * smoothing;

				// The push seen in the bone's rest frame, sideways only.
				var localPush = Quaternion.Inverse(rest) * spring.push;
				var arm = new Vector3(localPush.x, 0f, localPush.z) * (-Push);

				float subStep = frameTime / Substeps;
				for (int sub = 0; sub < Substeps; sub++)
				{
					spring.velocity += (arm - spring.offset * stiffness - spring.velocity * damping) * subStep;
					spring.offset += spring.velocity * subStep;
				}

				float angle = spring.offset.magnitude / Lever;
				if (angle > MaxSwingRadians)
				{
					spring.offset *= MaxSwingRadians / angle;
					// At the swing limit, the offset is pulled back to the limit and the velocity
					// is halved, so it does not keep pressing against it.
					spring.velocity *= 0.5f;
				}

				// The offset is a sideways shift of the tip at lever length. Tilting up toward
				// that point gives the bone's lean.
				var leaned = new Vector3(spring.offset.x, Lever, spring.offset.z).normalized;
				spring.bone.localRotation = spring.restLocal * Quaternion.FromToRotation(Vector3.up, leaned);
			}
		}

		internal static Transform FindDeep(Transform parent, string name)
		{
			// Searches the whole hierarchy, inactive objects included, and returns the first match
			// by name. That first match is the result even when several share the name.
			foreach (Transform child in parent.GetComponentsInChildren<Transform>(true))
			{
				if (child.name == name)
				{
					return child;
				}
			}
			return null;
		}
	}
}
