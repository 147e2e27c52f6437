namespace LateLanding;

using global::System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Reflection;
using global::DunGen;
using global::HarmonyLib;
using global::Unity.Netcode;
using global::UnityEngine;
using global::UnityEngine.SceneManagement;
using Object = global::UnityEngine.Object;

	/// <summary>
	/// The moon, re-grown from the host's seed: its map, its lights, its snow footprints, its
	/// monsters; then the host is asked how the round stands.
	/// </summary>
	internal static class MoonRebuild
	{
		internal const float LevelSetupSeconds = 9f;
		const float BuildGiveUpSeconds = 60f;
		const float SnapshotGiveUpSeconds = 20f;
		const int MaxTries = 3;

		/// <summary>
		/// How long the body may take to get everything exactly as it was. Past this the game is
		/// stopped rather than left half-built.
		/// </summary>
		internal const float CatchUpLimitSeconds = 180f;

		const string MainEntranceField = "mainEntrancePosition";

		enum Step
		{
			Idle,
			Generating,
			SettingUp,
			AwaitingSnapshot,
		}

		static Step step;
		static float snapshotAt, giveUpAt, catchUpEndsAt;
		static int tries;
		static LateNet.LevelInfo info;

		/// <summary>Checks to act as if the rebuild doesn't match, for the test menu.</summary>
		internal static int failChecks;

		internal static void Done()
		{
			step = Step.Idle;
		}

		internal static void Start(LateNet.LevelInfo levelInfo)
		{
			info = levelInfo;
			// The first build counts as try 1 of MaxTries.
			tries = 1;
			catchUpEndsAt = Time.time + CatchUpLimitSeconds;
			var rm = RoundManager.Instance;
			var theirs = StartOfRound.Instance.levels[levelInfo.levelID];
			// The build is skipped only when neither this body's level nor the host's spawns
			// enemies and scrap.
			bool noFacility = !rm.currentLevel.spawnEnemiesAndScrap && !theirs.spawnEnemiesAndScrap;
			if (noFacility)
			{
				Note("no facility on this moon; asking the host how the round stands.");
				AwaitSnapshot();
				return;
			}

			// A body set ashore before the host's ship met the ground finds the moon missing.
			if (!SceneManager.GetSceneByName(theirs.sceneName).isLoaded)
			{
				step = Step.Idle;
				LateJoiner.GiveUp(
					$"the moon ({theirs.sceneName}) never loaded on this game (joined while the ship was landing)", rejoin: true);
				return;
			}

			// Taken here, before anything below spends it.
			LandingJournal.Read(levelInfo.journal);
			// A facility already built is kept when its node count and hash match the host's.
			if (rm.dungeonCompletedGenerating && Matches(rm, levelInfo))
			{
				Note("the facility was already built with everyone else; asking the host how the round stands.");
				AwaitSnapshot();
				return;
			}
			// An existing generator may hold an earlier build, which must be cleared first.
			Generate(rm, levelInfo, again: rm.dungeonGenerator != null);
		}

		static void Generate(RoundManager rm, LateNet.LevelInfo levelInfo, bool again)
		{
			Note($"rebuilding the facility from the host's seed {levelInfo.seed} (try {tries} of {MaxTries}).");
			if (again) ClearLastTry(rm);
			// The mold is part of the level; on a first build it is grown as the host's was.
			RunAsReceived(rm, () =>
			{
				// Only the first build grows the mold; a retry builds with no mold. An empty
				// destroyed list is passed as null.
				if (levelInfo.moldIterations > 0 && !again)
					rm.GenerateNewLevelClientRpc(levelInfo.seed, levelInfo.levelID,
						levelInfo.moldIterations, levelInfo.moldStart,
						levelInfo.destroyedMold.Length == 0 ? null : levelInfo.destroyedMold);
				else
					rm.GenerateNewLevelClientRpc(levelInfo.seed, levelInfo.levelID, 0, -1, null);
			});
			// Leave the level holding the host's mold settings.
			rm.currentLevel.moldSpreadIterations = levelInfo.moldIterations;
			rm.currentLevel.moldStartPosition = levelInfo.moldStart;
			LandingJournal.ReplayGeneration();
			giveUpAt = Time.time + BuildGiveUpSeconds;
			step = Step.Generating;
		}

		/// <summary>
		/// Unbuild a facility another build has half made, so that build can be run again rather
		/// than refused under the house.
		/// </summary>
		static void ClearLastTry(RoundManager rm)
		{
			var dg = rm.dungeonGenerator != null ? rm.dungeonGenerator.Generator : null;
			if (dg != null)
			{
				// Delegates compare by target and method, so a new delegate over the same private
				// handler on rm removes the one the game registered on this generator.
				dg.OnGenerationStatusChanged -= (GenerationStatusDelegate)Delegate.CreateDelegate(
					typeof(GenerationStatusDelegate), rm, GenerationStatusHandler);
				dg.Clear(true);
				// These are set through reflection; left as they are after Clear, the generator
				// would still count as busy and a new build would not start.
				AccessTools.Property(typeof(DungeonGenerator), "IsGenerating").SetValue(dg, false);
				AccessTools.Property(typeof(DungeonGenerator), "Status")
					.SetValue(dg, GenerationStatus.NotStarted);
			}
			rm.dungeonCompletedGenerating = false;
			rm.dungeonIsGenerating = false;
		}

		static void AwaitSnapshot()
		{
			step = Step.AwaitingSnapshot;
			giveUpAt = Time.time + SnapshotGiveUpSeconds;
			LateNet.AskSnapshot();
		}

		/// <summary>Poll the rebuild; called every frame while the body is a visitor.</summary>
		internal static void Tick()
		{
			var rm = RoundManager.Instance;
			if (step == Step.Idle || info == null) return;
			// This overall limit applies to every step and is not extended by retries.
			if (Time.time >= catchUpEndsAt)
			{
				Stop($"still not caught up after {CatchUpLimitSeconds:F0} s ({step})");
				return;
			}

			if (step == Step.Generating && !rm.dungeonCompletedGenerating)
			{
				if (Time.time >= giveUpAt && !TryAgain($"the facility didn't finish building in {BuildGiveUpSeconds:F0} s"))
					Stop($"the facility never finished building ({tries} tries)");
				return;
			}

			if (step == Step.Generating)
			{
				// Each forced failure uses up one check, so a count of 2 fails the next two
				// builds.
				bool forced = failChecks > 0; if (forced) failChecks--;
				if (forced || !Matches(rm, info!))
				{
					string why = $"the rebuilt facility doesn't match the host's " +
						$"({Fingerprint(rm)} here, {info!.interiorNodes}/{info.interiorHash:F0} there)" +
						(forced ? " [forced by the test menu]" : "");
					if (TryAgain(why)) return;
					// Settling for it: the body carries on on its own map rather than losing the round.
					Plugin.Logger.LogWarning($"LATELANDING: {why}, still after {tries} tries; " +
						"playing on it anyway.");
				}

				// The host is asked only after LevelSetupSeconds (9 s) of setup, not straight
				// away.
				snapshotAt = Time.time + LevelSetupSeconds;
				step = Step.SettingUp;
				MoonSnapshot.Safely("the facility's lights", rm.RefreshLightsList);
				MoonSnapshot.Safely("the level setup", rm.SetLevelObjectVariables);
				MoonSnapshot.Safely("the monster list", () => AccessTools.Method(typeof(RoundManager), "RefreshEnemiesList").Invoke(rm, null));
				if (StartOfRound.Instance.currentLevel.levelIncludesSnowFootprints)
					MoonSnapshot.Safely("the snow footprints", StartOfRound.Instance.InstantiateFootprintsPooledObjects);
				foreach (var e in Object.FindObjectsOfType<EnemyAI>())
				    MoonSnapshot.Safely($"re-pointing {e.enemyType?.enemyName} at the facility", e.GetAINodes);
				MoonSnapshot.Safely("finishing the monsters' start-up", FinishMonsterStartup);
				// Each big door's set-up runs again now the facility is here.
				foreach (var door in Object.FindObjectsOfType<TerminalAccessibleObject>())
				    MoonSnapshot.Safely("a big door's set-up", door.InitializeValues);
				LandingJournal.ReplaySetup();
				Note($"facility rebuilt; setting the level up.");
				return;
			}

			if (step == Step.SettingUp && Time.time >= snapshotAt)
			{
				AwaitSnapshot();
				return;
			}

			// Waiting on the host uses the same tries as the builds, so failed builds leave fewer
			// re-asks.
			if (step == Step.AwaitingSnapshot && Time.time >= giveUpAt
				&& !TryAgain($"no answer from the host about the round after {SnapshotGiveUpSeconds:F0} s"))
				Stop($"the host never sent how the round stands ({tries} tries)");
		}

		/// <summary>
		/// Try again: ask the host once more while waiting for the round, or else build again
		/// from the seed.
		/// </summary>
		/// <returns>False when the tries are spent.</returns>
		static bool TryAgain(string why)
		{
			// With no level info there is nothing to rebuild, so the caller stops.
			if (tries >= MaxTries || info == null) return false;
			tries++;
			Plugin.Logger.LogWarning($"LATELANDING: {why}; syncing again (try {tries} of {MaxTries}).");
			// While waiting on the host, only the request is sent again; the facility is not
			// rebuilt.
			if (step == Step.AwaitingSnapshot) AwaitSnapshot();
			else Generate(RoundManager.Instance, info, again: true);
			return true;
		}

		static void Stop(string why)
		{
			step = Step.Idle;
			LateJoiner.GiveUp(why, false);
		}

		/// <summary>
		/// A rejoin by the same body: throw away this copy of the moon and rebuild it from the
		/// seed in hand.
		/// </summary>
		/// <returns>False in a game this body never landed in, which has nothing to rebuild.</returns>
		internal static bool Resync()
		{
			// Refused in the ship phase, or when the seed in hand is not the seed this round was
			// built from.
			if (info == null || StartOfRound.Instance == null
				|| StartOfRound.Instance.inShipPhase || info.seed != StartOfRound.Instance.randomMapSeed)
				return false;
			// A rejoin starts with fresh tries and a fresh catch-up limit.
			tries = 1;
			catchUpEndsAt = Time.time + CatchUpLimitSeconds;
			Generate(RoundManager.Instance, info, again: true);
			return true;
		}

		static void Note(string what)
		{
			Plugin.Logger.LogInfo("LATELANDING: " + what);
		}

		static void FinishMonsterStartup()
		{
			// A spider set up before the facility existed has no home node; give it the nearest one.
			foreach (var spider in Object.FindObjectsOfType<SandSpiderAI>().Where(s => s.homeNode == null))
			{
				spider.homeNode = spider.ChooseClosestNodeToPosition(spider.transform.position);
				Traverse.Create(spider).Field<Quaternion>("meshContainerTargetRotation").Value = Quaternion.identity;
			}

			// Read the nodes again now they are here.
			foreach (var c in Object.FindObjectsOfType<CaveDwellerAI>())
				c.nodesTempArray = c.allAINodes.ToArray();
			// The entrance didn't exist on this body before the facility came back.
			foreach (var masked in Object.FindObjectsOfType<MaskedPlayerEnemy>().Where(m => !m.isOutside))
				Traverse.Create(masked).Field<Vector3>(MainEntranceField).Value = RoundManager.FindMainEntrancePosition(true);
			// Start ran before the entrance could be known.
			foreach (var e in Object.FindObjectsOfType<EnemyAI>().Where(e => e is not MaskedPlayerEnemy))
			{
				var field = AccessTools.Field(e.GetType(), MainEntranceField);
				// A zero vector means Start left the field unset; only Vector3 fields with this
				// name are touched.
				if (field != null && field.FieldType == typeof(Vector3) && (Vector3)field.GetValue(e) == Vector3.zero)
					field.SetValue(e, RoundManager.FindMainEntrancePosition());
			}
		}

		/// <summary>
		/// One number for the facility's layout: the rounded positions of its inside nodes,
		/// weighted and summed.
		/// </summary>
		static float Hash(RoundManager rm) => rm.insideAINodes == null ? 0f
			: rm.insideAINodes.Where(n => n != null).Sum(n =>
				Mathf.Round(n.transform.position.x) * 3f + Mathf.Round(n.transform.position.y) * 7f
					+ Mathf.Round(n.transform.position.z) * 11f);

		/// <summary>
		/// Reads as count/hash, e.g. "1/-9" for the single node above.
		/// </summary>
		static string Fingerprint(RoundManager rm) => $"{rm.insideAINodes?.Length ?? 0}/{Hash(rm):F0}";
		static readonly MethodInfo GenerationStatusHandler = AccessTools.Method(typeof(RoundManager), "Generator_OnGenerationStatusChanged");

		/// <summary>
		/// The hash sums whole numbers times 3, 7 and 11, so the 0.5 margin only absorbs float
		/// rounding. One node at (1.4, 2.6, -3) gives 1*3 + 3*7 - 3*11 = -9.
		/// </summary>
		static bool Matches(RoundManager rm, LateNet.LevelInfo host) =>
			(rm.insideAINodes?.Length ?? 0) == host.interiorNodes
			&& Mathf.Abs(Hash(rm) - host.interiorHash) < 0.5f;

		/// <summary>
		/// Fill in the level as it stands here, for a body joining late.
		/// </summary>
		internal static void Describe(LateNet.LevelInfo levelInfo, ulong joiner)
		{
			var round = StartOfRound.Instance;
			var rm = RoundManager.Instance;
			levelInfo.seed = round.randomMapSeed;
			levelInfo.levelID = round.currentLevelID;
			levelInfo.moldIterations = rm.currentLevel.moldSpreadIterations;
			levelInfo.moldStart = rm.currentLevel.moldStartPosition;
			var mold = Object.FindObjectOfType<MoldSpreadManager>();
			// Empty when there is no mold manager or no mold spread; the joiner then passes null.
			levelInfo.destroyedMold = mold != null && levelInfo.moldIterations > 0
				? mold.planetMoldStates[round.currentLevelID].destroyedMold.ToArray() : new int[0];
			levelInfo.interiorNodes = rm.insideAINodes?.Length ?? 0;
			levelInfo.interiorHash = Hash(rm);
			levelInfo.journal = LandingJournal.Describe(joiner);
		}

		/// <summary>
		/// Set <paramref name="behaviour"/>'s receive flag, then run <paramref name="call"/> — the
		/// game checks it for RPC authority, so setting it is how a behaviour, dungeon generation
		/// included, is made to behave as if the call had come in.
		/// </summary>
		internal static void RunAsReceived(NetworkBehaviour behaviour, Action call)
		{
			var flag = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");
			// The flag's enum type belongs to Netcode, so its value is looked up by name; with it
			// set to Execute the client RPC body runs here as if the host had sent it.
			flag.SetValue(behaviour, Enum.Parse(flag.FieldType, "Execute"));
			call();
		}

		/// <summary>Forget any round being followed; for a new join, or the test harness's teardown.</summary>
		internal static void Reset()
		{
			step = Step.Idle;
			info = null;
			LandingJournal.Reset();
		}
	}
