using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using LethalLib.Modules;
using UnityEngine;
using Unity.Netcode;

namespace Zenvatro
{
	public class SyringeItem : GrabbableObject
	{
		/// <summary>How hard gravity pulls downwards, in m/s².</summary>
		public const float Gravity = 9.81f;

		/// <summary>
		/// How much of an impact's speed a bounce off a floor gets back (0 = no bounce, 1 = perfectly elastic).
		/// </summary>
		public const float Restitution = 0.45f;

		/// <summary>How much of its pace along a surface an item keeps after striking it.</summary>
		public const float Slide = 0.6f;

		/// <summary>
		/// How much of an impact's speed a wall hands back — below <see cref="Restitution"/>.
		/// </summary>
		public const float WallRestitution = 0.3f;

		/// <summary>Below this speed (m/s) an impact just lets the item settle instead of clinking.</summary>
		public const float SettleSpeed = 0.35f;

		/// <summary>At this speed (m/s) an impact counts as a hard one (<see cref="hardClinks"/>).</summary>
		public const float HardImpact = 1.2f;

		/// <summary>Impact speed (m/s) at which a clink is full volume.</summary>
		public const float FullVolume = 4.8f;

		/// <summary>Minimum volume for any clink, however soft the landing.</summary>
		public const float QuietestClink = 0.12f;

		/// <summary>At this speed (m/s) an impact gets the heaviest clinks.</summary>
		public const float BigImpact = 3.5f;

		/// <summary>How many of a clink set's first entries are reserved for those big impacts.</summary>
		public const int BigClinks = 2;

		/// <summary>The path is worked out in 120ths of a second.</summary>
		public const float Step = 1f / 120f;

		/// <summary>The longest a flight is worked out for, in seconds.</summary>
		public const float MaxFallTime = 6f;

		/// <summary>How much of a flight that never lands is kept before it is eased down to the floor, in seconds.</summary>
		public const float NoLandingFall = 0.5f;

		/// <summary>How long the drop onto that floor takes.</summary>
		public const float NoLandingEase = 0.3f;

		/// <summary>How far below the start of a flight that never lands the floor is looked for.</summary>
		private const float FallbackDrop = 80f;

		/// <summary>A hit with a normal pointing no higher than this from straight up is a wall, not a floor.</summary>
		private const float FloorUp = 0.6f;

		/// <summary>How much of its own spin an item keeps after bouncing off something.</summary>
		private const float SpinKeptOnBounce = 0.45f;

		/// <summary>
		/// Share of the path length over which the item levels out to its resting pose.
		/// </summary>
		private const float LandingShare = 0.25f;

		private const int FloorMask = 268437760;

		// The path the item will follow: positions and orientations worked out up front, plus the impacts along it.
		private readonly List<Vector3> pathPositions = new List<Vector3>();
		/// <summary>
		/// Kept one-to-one with pathPositions: entry i is the pose at i * Step seconds into the
		/// flight.
		/// </summary>
		private readonly List<Quaternion> pathRotations = new List<Quaternion>();
		/// <summary>
		/// Ordered by time, since Simulate adds them as it steps forward; FallWithCurve plays them
		/// by walking nextImpact forward.
		/// </summary>
		private readonly List<Impact> impacts = new List<Impact>();

		/// <summary>Picks among clink entries; seeded per item so a floor full of them does not clink alike.</summary>
		private System.Random clinkPick = new System.Random(0);

		/// <summary>
		/// Seconds since the current path started, advanced by frame time in FallWithCurve.
		/// </summary>
		private float pathTime;
		/// <summary>
		/// Index of the next impact to clink; every impact before it has already played.
		/// </summary>
		private int nextImpact;
		private bool havePath;

		/// <summary>Whether <see cref="pathPositions"/> were worked out in the parent's space rather than in world space.</summary>
		private bool pathLocal;

		/// <summary>
		/// Set once it has been placed: from there the stock <c>FallWithCurve</c> is used. Cleared when it is picked up,
		/// or started again by a toss.
		/// </summary>
		private bool placed;

		/// <summary>
		/// Set when a toss arrives and cleared once StartPath has read its velocity and spin, so a
		/// later plain drop starts from rest.
		/// </summary>
		private bool tossPending;
		private Vector3 tossVelocity;
		private Vector3 tossSpin;
		/// <summary>
		/// Landing point in world space; ApplyToss turns it into the parent's space for
		/// targetFloorPosition.
		/// </summary>
		private Vector3 tossLanding;

		public override void Start()
		{
			base.Start();
			ZenvatroAI.RouteToGameMixer(gameObject);
			if (itemProperties.pocketSFX == null && softClinks != null && softClinks.Length > 0)
			{
				itemProperties.pocketSFX = softClinks[0];
			}

			// A toss that arrived before Start ran is applied now, so the fall state it resets is
			// not left as it was.
			if (tossPending)
			{
				ApplyToss();
			}
		}

		public override void EquipItem()
		{
			base.EquipItem();
			// A path worked out before the pickup no longer fits, so the next fall works out a new
			// one.
			havePath = false;
			placed = false;
		}

		public override void OnPlaceObject()
		{
			base.OnPlaceObject();
			placed = true;
		}

		[ClientRpc]
		public void SetValueClientRpc(int value)
		{
			NetworkManager networkManager = base.NetworkManager;
			if (networkManager != null && networkManager.IsListening)
			{
				// On the server or host outside the execute stage, the call is serialised and sent
				// to every client.
				if (base.__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
				{
					ClientRpcParams rpcParams = default;
					FastBufferWriter bufferWriter = __beginSendClientRpc(1428712492u, rpcParams, RpcDelivery.Reliable);
					BytePacker.WriteValueBitPacked(bufferWriter, value);
					__endSendClientRpc(ref bufferWriter, 1428712492u, rpcParams, RpcDelivery.Reliable);
				}
				// The receiving side, host included, applies the value; it is also added to the
				// level's scrap total, so each delivery adds to that total again.
				if (base.__rpc_exec_stage == __RpcExecStage.Execute && (networkManager.IsClient || networkManager.IsHost))
				{
					base.__rpc_exec_stage = __RpcExecStage.Send;
					SetScrapValue(value);
					RoundManager.Instance.totalScrapValueInLevel += value;
				}
			}
		}

		[ClientRpc]
		public void TossClientRpc(Vector3 velocity, Vector3 spin, Vector3 landing)
		{
			NetworkManager networkManager = base.NetworkManager;
			if (networkManager != null && networkManager.IsListening)
			{
				if (base.__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
				{
					ClientRpcParams rpcParams = default;
					FastBufferWriter bufferWriter = __beginSendClientRpc(3218778243u, rpcParams, RpcDelivery.Reliable);
					bufferWriter.WriteValueSafe(in velocity);
					bufferWriter.WriteValueSafe(in spin);
					bufferWriter.WriteValueSafe(in landing);
					__endSendClientRpc(ref bufferWriter, 3218778243u, rpcParams, RpcDelivery.Reliable);
				}
				if (base.__rpc_exec_stage == __RpcExecStage.Execute && (networkManager.IsClient || networkManager.IsHost))
				{
					base.__rpc_exec_stage = __RpcExecStage.Send;
					// ApplyToss resets the fall state and marks the path stale, and StartPath then
					// uses this velocity and spin.
					tossPending = true;
					tossVelocity = velocity;
					tossSpin = spin;
					tossLanding = landing;
					ApplyToss();
				}
			}
		}

		private static void __rpc_handler_1428712492(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
		{
			NetworkManager networkManager = target.NetworkManager;
			if (networkManager != null && networkManager.IsListening)
			{
				ByteUnpacker.ReadValueBitPacked(reader, out int value);
				((SyringeItem)target).__rpc_exec_stage = __RpcExecStage.Execute;
				((SyringeItem)target).SetValueClientRpc(value);
				((SyringeItem)target).__rpc_exec_stage = __RpcExecStage.Send;
			}
		}

		private static void __rpc_handler_3218778243(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
		{
			NetworkManager networkManager = target.NetworkManager;
			if (networkManager != null && networkManager.IsListening)
			{
				reader.ReadValueSafe(out Vector3 velocity);
				reader.ReadValueSafe(out Vector3 spin);
				reader.ReadValueSafe(out Vector3 landing);
				((SyringeItem)target).__rpc_exec_stage = __RpcExecStage.Execute;
				((SyringeItem)target).TossClientRpc(velocity, spin, landing);
				((SyringeItem)target).__rpc_exec_stage = __RpcExecStage.Send;
			}
		}

		/// <summary>
		/// Registers the two ClientRpcs' handlers, so that a client receiving one runs it;
		/// Plugin.InitializeNetworkBehaviours calls this at startup.
		/// </summary>
		[RuntimeInitializeOnLoadMethod]
		internal static void InitializeRPCS_SyringeItem()
		{
			__rpc_func_table[typeof(SyringeItem)] = new Dictionary<uint, RpcReceiveHandler>
			{
				[1428712492u] = __rpc_handler_1428712492,
				[3218778243u] = __rpc_handler_3218778243,
			};
		}

		private void ApplyToss()
		{
			// The fall starts where the item is, in its parent's space, as startFallingPosition is
			// in parent space.
			startFallingPosition = transform.localPosition;
			targetFloorPosition = transform.parent != null ? transform.parent.InverseTransformPoint(tossLanding) : tossLanding;
			// -1 means no yaw was chosen to lie at, so StartPath lets the item keep the yaw it
			// ends the flight with.
			floorYRot = -1;
			fallTime = 0f;
			hasHitGround = false;
			reachedFloorTarget = false;
			havePath = false;
			placed = false;
		}

		/// <summary>
		/// Where an item flung from here with this velocity and spin will come to rest.
		/// </summary>
		public Vector3 LandingOf(Vector3 velocity, Vector3 spin)
		{
			// Fills the item's own path buffers, so any path in flight is overwritten; clearing
			// havePath makes the next fall work out its path again.
			Simulate(transform.position, transform.rotation, velocity, spin, itemProperties.verticalOffset,
				itemProperties.restingRotation, pathPositions, pathRotations, impacts, float.NaN);
			havePath = false;
			// Simulate always sets its last position to the landing spot, so this is the resting
			// point in world space.
			return pathPositions[pathPositions.Count - 1];
		}

		public override void FallWithCurve()
		{
			if (placed)
			{
				base.FallWithCurve();
				return;
			} 

			// fallTime of zero or less means a new fall has begun, so a fresh path is worked out
			// even if an old one is still held.
			if (!havePath || fallTime <= 0f) StartPath();
			pathTime += Time.deltaTime;

			// Plays every impact whose time has passed. A long frame can pass several impacts, and
			// all of them clink in order.
			while (nextImpact < impacts.Count && impacts[nextImpact].time <= pathTime)
			{
				Clink(impacts[nextImpact].speed, first: nextImpact == 0);
				nextImpact++;
			}

			// Each path entry is one Step apart. At 1/120 s, 0.5 s in reads entry 60, capped at
			// the last entry.
			int index = Mathf.Min(pathPositions.Count - 1, Mathf.FloorToInt(pathTime / Step));
			Vector3 position = pathPositions[index];
			transform.rotation = pathRotations[index];

			// The last entry is the landing spot, so the item is placed exactly on
			// targetFloorPosition.
			if (index >= pathPositions.Count - 1)
			{
				// At rest on the floor.
				fallTime = 1f;
				transform.localPosition = targetFloorPosition;
				return;
			}

			if (pathLocal) transform.localPosition = position;
			else transform.position = position;
			// Held strictly between 0 and 1 while in flight, since zero would restart the path and
			// one marks the item as landed. At 0.5 s into a 1 s path this is 0.5.
			fallTime = Mathf.Clamp(pathTime / (pathPositions.Count * Step), 0.001f, 0.999f);
		}

		private void StartPath()
		{
			// The fall positions are stored in parent space, but Simulate casts in world space.
			Vector3 from = transform.parent != null ? transform.parent.TransformPoint(startFallingPosition) : startFallingPosition;
			Vector3 to = transform.parent != null ? transform.parent.TransformPoint(targetFloorPosition) : targetFloorPosition;
			Vector3 velocity = tossPending ? tossVelocity : Vector3.zero;
			Vector3 spin = tossPending ? tossSpin : Vector3.zero;
			tossPending = false;

			// floorYRot of -1 means no yaw was chosen for it to lie at.
			float floorYaw = floorYRot == -1 ? float.NaN : floorYRot + (itemProperties.floorYOffset + 90f);
			Simulate(from, transform.rotation, velocity, spin, itemProperties.verticalOffset, itemProperties.restingRotation,
				pathPositions, pathRotations, impacts, floorYaw);
			// Bend the path so it ends where the item was asked to land.
			Vector3 nudge = to - pathPositions[pathPositions.Count - 1];
			// Shifts each point by its share of the gap, so the start stays put and the end lands
			// on the target. With 101 points, point 50 moves by half the gap.
			for (int i = 0; i < pathPositions.Count; i++) pathPositions[i] += nudge * (i / (float)(pathPositions.Count - 1));

			// Parented items store the path in local space, so the path follows the parent if it
			// moves.
			pathLocal = transform.parent != null;
			if (pathLocal)
			{
				for (int i = 0; i < pathPositions.Count; i++) pathPositions[i] = transform.parent.InverseTransformPoint(pathPositions[i]);
			}
			pathTime = 0f;
			nextImpact = 0;
			havePath = true;
			// The seed mixes the object id with the landing spot rounded to centimetres, so each
			// item and spot gets its own clink sequence. The multiply is unchecked because it may
			// overflow.
			clinkPick = new System.Random(unchecked((int)NetworkObjectId * 7919) + Mathf.RoundToInt(to.x * 100f) * 31 + Mathf.RoundToInt(to.z * 100f));
		}

		/// <summary>
		/// Lets nearby enemies hear the landing; the clinks themselves are played along the path.
		/// </summary>
		public override void PlayDropSFX()
		{
			if (IsOwner)
			{
				// Only the owner raises the noise, so it is heard once and not once per client. It
				// is muffled when in the elevator with the hangar doors shut.
				RoundManager.Instance.PlayAudibleNoise(transform.position, 8f, 0.5f, 0,
					isInElevator && StartOfRound.Instance.hangarDoorsClosed, 941);
			}
			// Marks the landing handled, as this override replaces the stock drop sound with the
			// path's clinks.
			hasHitGround = true;
		}

		/// <summary>Clinks at an impact, scaled by how hard it hit.</summary>
		private void Clink(float speed, bool first)
		{
			AudioSource source = GetComponent<AudioSource>();
			// The set is chosen by impact speed. If the chosen set is empty or missing, the impact
			// makes no sound, even if the other set has clips.
			AudioClip[] set = speed >= HardImpact ? hardClinks : softClinks;
			if (source == null || set == null || set.Length == 0) return;
			AudioClip clip = set[PickByImpact(set, speed, clinkPick)];
			// Volume grows with speed and reaches full at 4.8 m/s. At 2.4 m/s the volume is 0.5,
			// and below 0.576 m/s it stays at the 0.12 floor.
			float volume = Mathf.Clamp(speed / FullVolume, QuietestClink, 1f);
			source.PlayOneShot(clip, volume);
			if (first)
			{
				// The first impact also carries over walkie-talkies.
				WalkieTalkie.TransmitOneShotAudio(source, clip, volume);
			}
		}

		/// <summary>
		/// Which entry of a clink <paramref name="set"/> an impact of the given speed gets. The first
		/// <see cref="BigClinks"/> entries are reserved for a big impact; other hard impacts draw from the rest.
		/// A set no larger than that, or a soft impact, draws from all of it.
		/// </summary>
		public static int PickByImpact(AudioClip[] set, float speed, System.Random pick)
		{
			// With no more entries than are reserved there is nothing left to split off, so any
			// entry can be chosen.
			if (set.Length <= BigClinks || speed < HardImpact) return pick.Next(set.Length);
			// For example, with five clips, a 4 m/s hit picks entry 0 or 1, and a 2 m/s hit picks
			// entry 2, 3 or 4.
			return speed >= BigImpact ? pick.Next(BigClinks) : BigClinks + pick.Next(set.Length - BigClinks);
		}

		public AudioClip[] hardClinks;
		public AudioClip[] softClinks;

		public struct Impact
		{
			public float time;
			public float speed;
		}

		/// <summary>
		/// Works out a toss up front: gravity, sphere-cast bounces off floors and walls, the impacts along the way,
		/// and the resting spot on the floor, recording positions and rotations per <see cref="Step"/>.
		/// </summary>
		public static void Simulate(Vector3 from, Quaternion rotation, Vector3 velocity, Vector3 spin,
			float verticalOffset, Vector3 restingRotation, List<Vector3> positions, List<Quaternion> rotations, List<Impact> impactsOut, float lieYaw = float.NaN)
		{
			positions.Clear();
			rotations.Clear();
			impactsOut.Clear();

			Vector3 position = from;
			Quaternion orientation = rotation;
			// The clearance kept from surfaces is at least 2 cm, even when the resting offset is
			// zero or less. The cast sphere's radius is half of that clearance.
			float clearance = Mathf.Max(0.02f, verticalOffset);
			int landedAt = -1;

			// The loop runs at most 6 s / (1/120 s) = 720 steps. The pose at each step is recorded
			// before it moves, so the first entry is the starting pose.
			for (int i = 0; i * Step < MaxFallTime; i++)
			{
				positions.Add(position);
				rotations.Add(orientation);
				// The landing step is recorded once more and then the loop stops.
				if (landedAt >= 0) break;

				velocity += Vector3.down * Gravity * Step;
				Vector3 motion = velocity * Step;

				// What the sphere cast hits over this step: a wall or a floor.
				float travel = motion.magnitude;
				if (Physics.SphereCast(position, clearance * 0.5f, motion.normalized, out RaycastHit hit,
						travel + clearance * 0.5f, FloorMask, QueryTriggerInteraction.Ignore))
				{
					Vector3 normal = hit.normal;
					// This is the speed into the surface. A hit while already moving away, where
					// into is zero or less, is passed through as free flight.
					float into = -Vector3.Dot(velocity, normal);
					if (into > 0)
					{
						bool floor = normal.y >= FloorUp;
						// Only impacts at or above the settle speed clink.
						if (into >= SettleSpeed) impactsOut.Add(new Impact { time = i * Step, speed = into });

						Vector3 separated = velocity + normal * into;
						// The part along the surface is cut to 60%. The part into it is reflected
						// at 45% off floors or 30% off walls.
						velocity = separated * Slide + normal * into * (floor ? Restitution : WallRestitution);
						spin *= SpinKeptOnBounce;
						position = hit.point + normal * clearance;
						// A slow touch on a floor ends the flight. A slow touch on a wall does
						// not.
						if (floor && into < SettleSpeed) landedAt = i;
						// The orientation is not spun on a bounce step.
						continue;
					}
				}

				position += motion;
				orientation = Quaternion.Euler(spin * Step) * orientation;
			}

			// A landed path finds the floor under where it ended; otherwise the floor is looked for below the start.
			bool landed = landedAt >= 0;
			Vector3 end = positions[positions.Count - 1];
			Vector3 landing = from;
			RaycastHit floorHit;
			if (landed && Physics.Raycast(end + Vector3.up * 0.2f, Vector3.down, out floorHit, 3f, FloorMask, QueryTriggerInteraction.Ignore))
			{
				landing = floorHit.point + Vector3.up * verticalOffset;
			}
			else if (Physics.Raycast(from + Vector3.up * 0.2f, Vector3.down, out floorHit, FallbackDrop, FloorMask, QueryTriggerInteraction.Ignore))
			{
				landing = floorHit.point + Vector3.up * verticalOffset;
			}

			// A flight that never landed is cut short and eased down onto the floor.
			if (!landed)
			{
				// At 1/120 s this keeps 60 steps of a flight that never settled. Impacts after the
				// cut are dropped so that they do not clink.
				int keep = Mathf.Min(positions.Count, Mathf.CeilToInt(NoLandingFall / Step));
				positions.RemoveRange(keep, positions.Count - keep);
				rotations.RemoveRange(keep, rotations.Count - keep);
				impactsOut.RemoveAll(i => i.time >= keep * Step);

				// keep is never zero here, since at least one pose is always recorded.
				Vector3 easeFrom = positions[keep - 1];
				orientation = rotations[keep - 1];
				// The ease takes 36 steps, which is 0.3 s, with a smooth start and stop.
				int ease = Mathf.CeilToInt(NoLandingEase / Step);
				for (int i = 1; i <= ease; i++)
				{
					positions.Add(Vector3.Lerp(easeFrom, landing, Mathf.SmoothStep(0f, 1f, i / (float)ease)));
					rotations.Add(orientation);
				}
			}

			// The last point is pinned to the landing even on a landed path. That path ended one
			// clearance above the hit, not at the resting height.
			positions[positions.Count - 1] = landing;

			// Level out over the last quarter of the path, at the yaw it was asked to lie at or else the one it ended with.
			Vector3 restingForward = Vector3.ProjectOnPlane(orientation * Vector3.forward, Vector3.up);
			// The chosen yaw is used if given. Otherwise the flattened forward direction is used,
			// and if that is near vertical, the orientation's own yaw is used.
			Quaternion restingPose = Quaternion.Euler(restingRotation.x, !float.IsNaN(lieYaw) ? lieYaw : (restingForward.sqrMagnitude > 0.001f
				? Quaternion.LookRotation(restingForward).eulerAngles.y
				: orientation.eulerAngles.y), restingRotation.z);
			int settleAt = Mathf.FloorToInt(positions.Count * (1f - LandingShare));
			for (int i = settleAt; i < rotations.Count; i++)
			{
				// Blending starts just after the 3/4 mark and reaches the resting pose exactly on
				// the last entry.
				float t = Mathf.SmoothStep(0f, 1f, (i - settleAt + 1f) / (rotations.Count - settleAt));
				rotations[i] = Quaternion.Slerp(rotations[i], restingPose, t);
			}
		}
	}
}
