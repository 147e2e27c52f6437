/*
 * Catches a late joiner's monsters up with the state recorded for them. Describe serializes one
 * monster's state into a byte array, and Apply reads those bytes back onto the joiner's copy of
 * the same monster. Each type's describe and apply pair is looked up by the exact runtime type in
 * the handler table. A type missing from the table falls back to hook methods found by reflection
 * on the monster itself. Apply runs in two passes and each handler belongs to one of them; some
 * writes are queued by Later and run by Tick a couple of frames on, while Reset drops them.
 * Players travel as client id slots and networked objects as network object ids, with -1 and 0
 * meaning none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LateLanding;

/// <summary>
/// Records the state of a monster that vanilla doesn't sync to late joiners (<see cref="Describe"/>),
/// and writes that record onto the joiner's copy of the same monster (<see cref="Apply"/>).
/// Monster types without a handler here can catch joiners up themselves by declaring
/// <c>LateLandingDescribe</c> and <c>LateLandingCatchUp</c> methods.
/// </summary>
internal static class MonsterCatchUp
{
    // the plant batchers store each plant's scale multiplied by this
    private const float PlantSizeScale = 7.75f;
    /// <summary>
    /// Added to a plant's recorded position to get the point where PlantMarkers looks for that
    /// plant's scan node or decal among its tile's markers.
    /// </summary>
    private static readonly Vector3 PlantMarkerOffset = Vector3.up * 1.1f; // ScanNodeProperties' local y
    /// <summary>
    /// Largest distance, in world units, between a marker and that point for the marker to count as
    /// the plant's. A plant at y 0 gives a point at y 1.1, so a marker at y 1.35 (0.25 away)
    /// matches and one at y 1.5 (0.4 away) doesn't.
    /// </summary>
    private const float PlantMarkerMatch = 0.3f;

    // back flowers grown per whole point of infection
    private const float FlowerGrowthsPerInfection = 8f;

    /// <summary>
    /// Name of the parameterless method returning byte[] that Hooks looks for on a monster type
    /// with no handler; whatever it returns is what Describe returns for that monster.
    /// </summary>
    private const string DescribeHook = "LateLandingDescribe";
    /// <summary>
    /// Name of the method taking a byte[] that Hooks looks for beside the describe hook; Apply
    /// passes it the recorded data, and only in the late pass.
    /// </summary>
    private const string CatchUpHook = "LateLandingCatchUp";

    /// <summary>
    /// Keyed by exact runtime type, because Describe and Apply look up enemy.GetType(), so a
    /// subclass of a listed type is not handled by its parent's entry. Each apply must read the
    /// same values in the same order its describe wrote them; one mismatch shifts every later read.
    /// Entries with early set run in the early pass, all others in the late one.
    /// </summary>
    private static readonly Dictionary<Type, Handler> handlers = new()
    {
        // The coil head: whether it has stopped, and its cooldown
        [typeof(SpringManAI)] = new Handler
        {
            describe = DescribeCoilHead,
            apply = ApplyCoilHead,
        },
        // The masked player: whom it mimics, its suit and mask, its pose and what it stares at
        [typeof(MaskedPlayerEnemy)] = new Handler
        {
            describe = DescribeMasked,
            apply = ApplyMasked,
            early = true,
        },
        // The fox: its hiding spots and its nest range
        [typeof(BushWolfEnemy)] = new Handler
        {
            describe = DescribeFox,
            apply = ApplyFox,
        },
        // The thumper: which player it's running toward
        [typeof(CrawlerAI)] = new Handler
        {
            describe = DescribeThumper,
            apply = ApplyThumper,
        },
        // The nutcracker: its gun, the seed its inspections are derived from, and its chase
        [typeof(NutcrackerEnemyAI)] = new Handler
        {
            describe = DescribeNutcracker,
            apply = ApplyNutcracker,
            early = true,
        },
        // The hoarding bug: its nest, what it holds and the loot it has gathered
        [typeof(HoarderBugAI)] = new Handler
        {
            describe = DescribeHoardingBug,
            apply = ApplyHoardingBug,
        },
        // The baboon hawk: its held scrap, its aggression and whether it's resting
        [typeof(BaboonBirdAI)] = new Handler
        {
            describe = DescribeBaboonHawk,
            apply = ApplyBaboonHawk,
        },
        // The sapsucker: its eggs, its threats and targets, its idle behaviour and pose
        [typeof(GiantKiwiAI)] = new Handler
        {
            describe = DescribeSapsucker,
            apply = ApplySapsucker,
        },
        // The maneater: whether it's grown up, how hard it lunges, where it hides and how the baby behaves
        [typeof(CaveDwellerAI)] = new Handler
        {
            describe = DescribeManeater,
            apply = ApplyManeater,
            early = true,
        },
        // The red locusts: which hive the swarm belongs to
        [typeof(RedLocustBees)] = new Handler
        {
            describe = DescribeBees,
            apply = ApplyBees,
        },
        // The barber: whether it's the master
        [typeof(ClaySurgeonAI)] = new Handler
        {
            describe = DescribeBarber,
            apply = ApplyBarber,
        },
        // The girl: who she's haunting now and how many chosen past
        [typeof(DressGirlAI)] = new Handler
        {
            describe = DescribeGhostGirl,
            apply = ApplyGhostGirl,
        },
        // The snare flea: which ceiling spot it hangs at, and who it's clinging to
        [typeof(CentipedeAI)] = new Handler
        {
            describe = DescribeSnareFlea,
            apply = ApplySnareFlea,
        },
        // The forest keeper: whom it's chasing, and whether blood is on its face
        [typeof(ForestGiantAI)] = new Handler
        {
            describe = DescribeForestGiant,
            apply = ApplyForestGiant,
        },
        // The feiopar: the tree it's clinging to
        [typeof(PumaAI)] = new Handler
        {
            describe = DescribeFeiopar,
            apply = ApplyFeiopar,
        },
        // The stingray: the slime it has left
        [typeof(StingrayAI)] = new Handler
        {
            describe = DescribeStingray,
            apply = ApplyStingray,
        },
        // The mouthdog: whether it's committed to the chase, and what it has heard
        [typeof(MouthDogAI)] = new Handler
        {
            describe = DescribeDog,
            apply = ApplyDog,
            early = true,
        },
        // The old bird: its flight, its aim and its charge
        [typeof(RadMechAI)] = new Handler
        {
            describe = DescribeOldBird,
            apply = ApplyOldBird,
        },
        // The butler: its search and whom it's watching
        [typeof(ButlerEnemyAI)] = new Handler
        {
            describe = DescribeButler,
            apply = ApplyButler,
        },
        // The tulip snake: whom it clings to, where, for how long, and whether it's flapping
        [typeof(FlowerSnakeEnemy)] = new Handler
        {
            describe = DescribeTulipSnake,
            apply = ApplyTulipSnake,
        },
        // The spider: its body's pose and the body it's carrying
        [typeof(SandSpiderAI)] = new Handler
        {
            describe = DescribeSpider,
            apply = ApplySpider,
        },
        // The bracken: the body it's carrying, its anger and how often it was threatened
        [typeof(FlowermanAI)] = new Handler
        {
            describe = DescribeBracken,
            apply = ApplyBracken,
        },
        // The jester: how far into its song it is
        [typeof(JesterAI)] = new Handler
        {
            describe = DescribeJester,
            apply = ApplyJester,
        },
        // The cadaver growth: its tiles, its plants, the players it infected and its blooms
        [typeof(CadaverGrowthAI)] = new Handler
        {
            describe = DescribeCadaverGrowth,
            apply = ApplyCadaverGrowth,
        },
        // The cadaver bloom: whether and from whom it has burst
        [typeof(CadaverBloomAI)] = new Handler
        {
            describe = DescribeCadaverBloom,
            apply = ApplyCadaverBloom,
            early = true,
        },
    };
    /// <summary>
    /// Per-type cache of hook lookups, kept even when both methods are null, so reflection runs at
    /// most once for each monster type.
    /// </summary>
    private static readonly Dictionary<Type, (MethodInfo Describe, MethodInfo Apply)> hooks = new();

    /// <summary>
    /// Frames Later waits: an action queued at frame 500 runs at the first Tick on or after frame
    /// 502.
    /// </summary>
    private const int FramesToLetStateStart = 2;
    /// <summary>
    /// Pending deferred actions, each with the frame it becomes due and a label passed on to
    /// MoonSnapshot.Safely; Later fills it, Tick drains it and Reset empties it.
    /// </summary>
    private static readonly List<(int Frame, string What, Action Action)> later = new();

    /// <summary>
    /// Writes the growth in four sections, in the order ApplyCadaverGrowth reads them: tiles, then
    /// plants for each batcher type, then one infection entry per player slot, then the bloom
    /// monsters.
    /// </summary>
    private static void DescribeCadaverGrowth(EnemyAI e, System.IO.BinaryWriter w)
    {
        var growth = (CadaverGrowthAI)e;
        var traverse = Traverse.Create(e);
        var tiles = RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon.AllTiles;
        w.Write(growth.GrowthTiles.Count);
        foreach (var tile in growth.GrowthTiles)
        {
            // A tile is stored as its index in the current dungeon's AllTiles list and resolved by
            // that index on the joiner; IndexOf gives -1 for a tile not in the list, and
            // ApplyCadaverGrowth throws on any index outside its own list.
            w.Write(tiles.IndexOf(tile.tile));
            Write(w, tile.lastPlantGrownPosition);
            w.Write(tile.eradicated);
            w.Write(tile.cannotSpread);
        }
        // growingPlant holds the plant still growing as (a, b, type), and its flat position inside
        // that type's batcher is a * 1000 + b, so (2, 5, t) matches plant 2005 of type t.
        var growingPlant = traverse.Field<(int, int, int)>("growingPlant").Value;
        var recentSize = traverse.Field<float>("recentPlantSizeTarget").Value;
        w.Write(growth.plantBatchers.Length);
        for (var type = 0; type < growth.plantBatchers.Length; type++)
        {
            var batcher = growth.plantBatchers[type];
            // Flattening the batches gives one matrix per plant in batch order, lined up by index
            // with batchedPositions and batchedPositionTiles.
            var matrices = batcher.Batches.SelectMany(b => b).ToList();
            // A missing list counts as empty, so a batcher lacking either list writes a count of
            // zero.
            var positions = batcher.batchedPositions ?? new List<Vector3>();
            var positionTiles = batcher.batchedPositionTiles ?? new List<int>();
            // Only plants present in all three lists are written: 10 matrices with 9 positions and
            // 9 tile indices write 9 plants.
            var count = Mathf.Min(matrices.Count, Mathf.Min(positions.Count, positionTiles.Count));
            w.Write(count);
            for (var n = 0; n < count; n++)
            {
                var tileIndex = positionTiles[n];
                // the plant still growing is written at the size it grows to
                var growing = growth.growingRecentPlant && growingPlant.Item3 == type
                    && growingPlant.Item1 * 1000 + growingPlant.Item2 == n;
                w.Write(tileIndex);
                Write(w, positions[n]);
                var rotation = matrices[n].rotation;
                w.Write(rotation.x);
                w.Write(rotation.y);
                w.Write(rotation.z);
                w.Write(rotation.w);
                // The batcher's size factor is divided back out, so a stored scale of 15.5 writes
                // 2. The plant still growing writes recentPlantSizeTarget instead of its current
                // scale, so the joiner plants it at its finished size.
                w.Write((growing ? recentSize : matrices[n].lossyScale.x) / PlantSizeScale);
                // The scan and decal flags come from the markers near the plant on its recorded
                // tile.
                var (scan, decal) = PlantMarkers(growth, tileIndex, positions[n]);
                w.Write(scan);
                w.Write(decal);
            }
        }
        // Entries are indexed by player slot, and ApplyCadaverGrowth reads them back by the same
        // index.
        w.Write(growth.playerInfections.Length);
        for (var i = 0; i < growth.playerInfections.Length; i++)
        {
            var infection = growth.playerInfections[i];
            w.Write(infection.infected);
            w.Write(infection.severe);
            w.Write(infection.emittingSpores);
            w.Write(infection.bloomOnDeath);
            w.Write(infection.infectionMeter);
            // the local player's own back flowers aren't drawn, so their count is grown from the meter instead
            var local = Player(i) == GameNetworkManager.Instance.localPlayerController;
            // -1 tells the apply side to grow the flowers from the meter; otherwise the number of
            // non-null, enabled flower renderers is written, and 0 when the player has no renderer
            // list.
            w.Write(local && infection.infected
                ? -1
                : infection.backFlowerRenderers?.Count(f => f != null && f.enabled) ?? 0);
        }
        // Blooms keep their array positions, an empty slot writing 0, so the joiner's array lines
        // up with the recorded one.
        w.Write(growth.bloomEnemies.Length);
        foreach (var bloom in growth.bloomEnemies)
            WriteObject(w, bloom);
    }

    // whether a plant has a scan node and a decal beside it, found among its tile's markers
    private static (bool Scan, bool Decal) PlantMarkers(CadaverGrowthAI growth, int tileIndex, Vector3 plant)
    {
        var scan = false;
        var decal = false;
        // A tile index outside the growth's tiles, or a tile with no scan node container, finds no
        // markers.
        var container = tileIndex >= 0 && tileIndex < growth.GrowthTiles.Count
            ? growth.GrowthTiles[tileIndex].scanNodesContainer
            : null;
        if (container == null)
            return (false, false);
        var marker = plant + PlantMarkerOffset;
        // Every child near the marker point counts: one carrying ScanNodeProperties sets the scan
        // flag and any other child sets the decal flag, so both can come back true.
        foreach (Transform child in container.transform)
        {
            if (Vector3.Distance(child.position, marker) > PlantMarkerMatch) continue;
            if (child.GetComponent<ScanNodeProperties>() != null)
                scan = true;
            else
                decal = true;
        }
        return (scan, decal);
    }

    /// <summary>
    /// Replaces the joiner's growth wholesale: what it had is destroyed and cleared, then tiles are
    /// rebuilt, plants replanted, players reinfected and blooms relinked, reading the sections in
    /// the order DescribeCadaverGrowth wrote them.
    /// </summary>
    private static void ApplyCadaverGrowth(EnemyAI e, System.IO.BinaryReader r)
    {
        var growth = (CadaverGrowthAI)e;
        var traverse = Traverse.Create(e);
        var tiles = RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon.AllTiles;
        // Each old tile's four containers are destroyed before the tile list is cleared, so the
        // plants, particles, scan nodes and decals it had don't stay in the scene beside the
        // rebuilt ones.
        foreach (var tile in growth.GrowthTiles)
        {
            foreach (var container in new[] { tile.plantsContainer, tile.particlesContainer, tile.scanNodesContainer, tile.decalsContainer })
            {
                if (container != null)
                    UnityEngine.Object.Destroy(container);
            }
        }
        growth.GrowthTiles.Clear();
        // Each batcher is emptied and given fresh lists and a zero matrix count, so nothing from
        // before the catch-up remains under any plant type.
        foreach (var batcher in growth.plantBatchers)
        {
            batcher.Batches.Clear();
            batcher.batchedPositions = new List<Vector3>();
            batcher.batchedPositionTiles = new List<int>();
            batcher.amountOfMatrices = 0;
        }
        growth.growingRecentPlant = false;
        // -1 in every part matches no plant, so no plant counts as still growing when replanting
        // starts.
        traverse.Field<(int, int, int)>("growingPlant").Value = (-1, -1, -1);

        var tileCount = r.ReadInt32();
        // All four values are read before the index is checked, yet an index outside the joiner's
        // tile list stops the whole apply with an exception.
        for (var n = 0; n < tileCount; n++)
        {
            var index = r.ReadInt32();
            var lastPlant = ReadVector(r);
            var eradicated = r.ReadBoolean();
            var cannotSpread = r.ReadBoolean();
            if (index < 0 || index >= tiles.Count)
                throw new System.IO.InvalidDataException($"room {index} isn't in this facility");
            // Each tile is rebuilt with the growth's own capacity and tile tags, keeping the
            // recorded last plant position and its eradicated and spreading flags.
            growth.GrowthTiles.Add(new TileWithGrowth(tiles[index], growth.TileCapacity, growth.CaveTileTag,
                growth.RoomTileTag, growth.TunnelTileTag, lastPlant)
            {
                eradicated = eradicated,
                cannotSpread = cannotSpread,
            });
        }

        // the replanting is silent; the sound comes back once it's done
        growth.plantAudio.mute = true;
        // The type and plant counts are the recorded ones, so every field of every plant is read,
        // even for plants the joiner can't place, to keep the stream aligned.
        var types = r.ReadInt32();
        var planted = 0;
        for (var type = 0; type < types; type++)
        {
            var plants = r.ReadInt32();
            for (var n = 0; n < plants; n++)
            {
                var tileIndex = r.ReadInt32();
                var position = ReadVector(r);
                var rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                var size = r.ReadSingle();
                var scan = r.ReadBoolean();
                var decal = r.ReadBoolean();
                // A plant is placed only when the joiner has a batcher for its type and a rebuilt
                // tile at its index; skipped plants are not counted in planted.
                if (type < growth.plantBatchers.Length && tileIndex < growth.GrowthTiles.Count)
                {
                    // Copied into a per-iteration local because the for loop's type variable is
                    // one variable shared by all iterations, and a lambda capturing it would see
                    // its later values.
                    var plantType = type;
                    // Each plant goes through the growth's own SyncSpawnPlantRpc, run via
                    // MoonRebuild.RunAsReceived, with its recorded type, tile, placement, size and
                    // marker flags.
                    MoonRebuild.RunAsReceived(growth,
                        () => growth.SyncSpawnPlantRpc(plantType, tileIndex, position, rotation, size, scan, decal));
                    planted++;
                }
            }
        }
        // QuickFinishGrowingPlant is invoked by reflection only when at least one plant was
        // placed.
        if (planted > 0)
            AccessTools.Method(typeof(CadaverGrowthAI), "QuickFinishGrowingPlant").Invoke(growth, null);
        // Unmuting is queued through Later, so the plant audio stays muted for two frames after
        // the replanting.
        Later("the Cadaver plants' sound", () => growth.plantAudio.mute = false);

        var infections = r.ReadInt32();
        var localPlayer = GameNetworkManager.Instance.localPlayerController;
        for (var i = 0; i < infections; i++)
        {
            // All six values are read before any entry is skipped, keeping the stream aligned for
            // the next slot.
            var infected = r.ReadBoolean();
            var severe = r.ReadBoolean();
            var spores = r.ReadBoolean();
            var bloomOnDeath = r.ReadBoolean();
            var meter = r.ReadSingle();
            var flowers = r.ReadInt32();
            var player = Player(i);
            // Skipped are uninfected slots, slots with no player, the joiner's own player and
            // slots beyond the growth's infection array.
            if (!infected || player == null || player == localPlayer || i >= growth.playerInfections.Length)
                continue;
            // InfectPlayer sets the entry up first; the recorded meter and bloom flag are then
            // written over the entry at index i.
            growth.InfectPlayer(player, severe, spores);
            var infection = growth.playerInfections[i];
            infection.infectionMeter = meter;
            infection.bloomOnDeath = bloomOnDeath;
            var increase = AccessTools.Method(typeof(CadaverGrowthAI), "IncreaseBackFlowers");
            // For -1, IncreaseBackFlowers is called once per eighth of the meter, rounded up: a
            // meter of 0.3 gives CeilToInt(2.4) = 3 calls.
            if (flowers < 0)
            {
                for (var n = 0; n < Mathf.CeilToInt(meter * FlowerGrowthsPerInfection); n++)
                    increase.Invoke(growth, [i]);
            }
            else if (flowers > 0)
            {
                // A positive count calls IncreaseBackFlowers once, then enables exactly the first
                // count renderers and disables the rest; a count of 0 leaves the flowers as
                // InfectPlayer set them.
                increase.Invoke(growth, [i]);
                for (var n = 0; infection.backFlowerRenderers != null && n < infection.backFlowerRenderers.Length; n++)
                    infection.backFlowerRenderers[n].enabled = n < flowers;
            }
        }

        var blooms = r.ReadInt32();
        // Sized by the joiner's own bloom count: recorded blooms past that length are read and
        // dropped, and slots with no recorded or resolvable bloom stay null.
        var bloomEnemies = new CadaverBloomAI[growth.bloomEnemies.Length];
        for (var n = 0; n < blooms; n++)
        {
            // An id not spawned on the joiner, or an object without CadaverBloomAI, becomes null.
            var bloom = ReadObject(r)?.GetComponent<CadaverBloomAI>();
            if (n < bloomEnemies.Length)
                bloomEnemies[n] = bloom;
        }
        growth.bloomEnemies = bloomEnemies;
    }

    /// <summary>
    /// Writes whether the bloom burst, the slot of the player it burst from, and whether it is
    /// dead.
    /// </summary>
    private static void DescribeCadaverBloom(EnemyAI e, System.IO.BinaryWriter w)
    {
        var bloom = (CadaverBloomAI)e;
        w.Write(bloom.hasBurst);
        w.Write(Slot(bloom.burstPlayer));
        w.Write(e.isEnemyDead);
    }

    private static void ApplyCadaverBloom(EnemyAI e, System.IO.BinaryReader r)
    {
        var bloom = (CadaverBloomAI)e;
        var burst = r.ReadBoolean();
        var player = Player(r.ReadInt32());
        var dead = r.ReadBoolean();
        // All three values are read first; nothing changes unless the recorded bloom burst from a
        // player present here and the joiner's bloom hasn't burst yet.
        if (!burst || player == null || bloom.hasBurst)
            return;
        // A dead bloom only gets its burst fields set and the player's redirectToEnemy pointed at
        // it, without BurstForth running.
        if (dead)
        {
            bloom.burstPlayer = player;
            bloom.hasBurst = true;
            player.redirectToEnemy = bloom;
            return;
        }
        // A living bloom bursts through BurstForth at its current position and rotation.
        bloom.BurstForth(player, false, bloom.transform.position, bloom.transform.eulerAngles);
    }

    /// <summary>
    /// Returns the handler's bytes for a listed type, otherwise whatever the type's describe hook
    /// returns, or null when there is neither.
    /// </summary>
    internal static byte[] Describe(EnemyAI enemy)
    {
        if (handlers.TryGetValue(enemy.GetType(), out var handler))
        {
            // ToArray is called after the writer's disposal has flushed and closed the stream;
            // MemoryStream.ToArray still works on a closed stream.
            var stream = new System.IO.MemoryStream();
            using (var writer = new System.IO.BinaryWriter(stream))
                handler.describe(enemy, writer);
            return stream.ToArray();
        }
        // Invoke is given no arguments, so the hook takes none.
        return Hooks(enemy.GetType()).Describe?.Invoke(enemy, null) as byte[];
    }

    /// <param name="early">
    /// Whether this is the early pass; each handler applies in only one of the two passes, and a
    /// monster that catches joiners up itself only in the late one.
    /// </param>
    internal static void Apply(EnemyAI enemy, byte[] data, bool early)
    {
        var type = enemy.GetType();
        if (handlers.TryGetValue(type, out var handler))
        {
            // A listed type applies only in the pass its handler names; in the other pass nothing
            // happens for it.
            if (handler.early == early)
            {
                using var reader = new System.IO.BinaryReader(new System.IO.MemoryStream(data));
                handler.apply(enemy, reader);
            }
        }
        else if (!early)
            Hooks(type).Apply?.Invoke(enemy, [data]);
    }

    /// <summary>
    /// Looks up, once per type, a describe hook taking no parameters and a catch-up hook taking one
    /// byte[], through AccessTools. A describe hook not returning byte[] is dropped. The pair is
    /// cached even when both are null, and the log line is written only when both were found.
    /// </summary>
    private static (MethodInfo Describe, MethodInfo Apply) Hooks(Type type)
    {
        if (!hooks.TryGetValue(type, out var found))
        {
            var describe = AccessTools.Method(
                type, DescribeHook,
                []);
            var apply = AccessTools.Method(
                type, CatchUpHook, [typeof(byte[])]);
            found = (describe != null && describe.ReturnType == typeof(byte[]) ? describe : null, apply);
            hooks[type] = found;
            if (found.Describe != null && found.Apply != null)
                Plugin.Logger.LogInfo($"{type.Name} catches late joiners up itself.");
        }
        return found;
    }

    /// <summary>
    /// Writes whether the coil head has stopped moving, then its cooldown flag and phase.
    /// </summary>
    private static void DescribeCoilHead(EnemyAI e, System.IO.BinaryWriter w)
    {
        var traverse = Traverse.Create(e);
        w.Write(traverse.Field<bool>("stoppingMovement").Value);
        w.Write(traverse.Field<bool>("setOnCooldown").Value);
        w.Write(traverse.Field<float>("onCooldownPhase").Value);
    }

    private static void ApplyCoilHead(EnemyAI e, System.IO.BinaryReader r)
    {
        var traverse = Traverse.Create(e);
        traverse.Field<bool>("stoppingMovement").Value = r.ReadBoolean();
        // Both cooldown values are read even when unused, to keep alignment; only a cooldown that
        // was on is applied, also setting inCooldownAnimation, while an off cooldown leaves the
        // joiner's fields as they are.
        var onCooldown = r.ReadBoolean();
        var phase = r.ReadSingle();
        if (onCooldown)
        {
            traverse.Field<bool>("setOnCooldown").Value = true;
            traverse.Field<bool>("inCooldownAnimation").Value = true;
            traverse.Field<float>("onCooldownPhase").Value = phase;
        }
    }

    private static void DescribeMasked(EnemyAI e, System.IO.BinaryWriter w)
    {
        var masked = (MaskedPlayerEnemy)e;
        w.Write(masked.allowSpawningWithoutPlayer);
        // The mimicked player goes as its client id, -1 when none, and its suit as currentSuitID,
        // 0 when none.
        w.Write(masked.mimickingPlayer != null ? (int)masked.mimickingPlayer.playerClientId : -1);
        w.Write(masked.mimickingPlayer != null ? masked.mimickingPlayer.currentSuitID : 0);
        // A maskTypeIndex of 1 is written as 5 and any other as 4; ApplyMasked passes the number
        // unchanged to SetMaskType.
        w.Write(Traverse.Create(masked).Field<int>("maskTypeIndex").Value == 1 ? 5 : 4);
        var traverse = Traverse.Create(masked);
        w.Write(traverse.Field<bool>("crouching").Value);
        w.Write(traverse.Field<bool>("handsOut").Value);
        w.Write(traverse.Field<bool>("running").Value);
        var stareTarget = masked.stareAtTransform;
        // The stare target is reduced to the player it sits under, so a transform not under a
        // player writes -1.
        w.Write(stareTarget != null ? Slot(stareTarget.GetComponentInParent<PlayerControllerB>()) : -1);
    }

    private static void ApplyMasked(EnemyAI e, System.IO.BinaryReader r)
    {
        var masked = (MaskedPlayerEnemy)e;
        masked.allowSpawningWithoutPlayer = r.ReadBoolean();
        var slot = r.ReadInt32();
        var suit = r.ReadInt32();
        var mask = r.ReadInt32();
        // Suit and mask are applied only for a valid mimicked slot, and that player's
        // redirectToEnemy is pointed at this masked.
        if (slot >= 0 && slot < StartOfRound.Instance.allPlayerScripts.Length)
        {
            var player = StartOfRound.Instance.allPlayerScripts[slot];
            masked.mimickingPlayer = player;
            masked.SetSuit(suit);
            masked.SetMaskType(mask);
            player.redirectToEnemy = masked;
        }
        // Visibility is refreshed whether or not a mimicked player was found.
        masked.SetVisibilityOfMaskedEnemy();
        var crouch = r.ReadBoolean();
        var hands = r.ReadBoolean();
        var run = r.ReadBoolean();
        var watched = Player(r.ReadInt32());
        // The pose and stare are applied two frames later through Later, writing both the fields
        // and the animator bools; a watched slot that isn't a player clears the stare.
        Later("the Masked's pose", () =>
        {
            var traverse = Traverse.Create(masked);
            traverse.Field<bool>("crouching").Value = crouch;
            masked.creatureAnimator.SetBool("Crouching", crouch);
            traverse.Field<bool>("handsOut").Value = hands;
            masked.creatureAnimator.SetBool("HandsOut", hands);
            traverse.Field<bool>("running").Value = run;
            masked.creatureAnimator.SetBool("Running", run);
            masked.stareAtTransform = watched != null ? watched.gameplayCamera.transform : null;
        });
    }

    /// <summary>
    /// Writes the fox's three hiding positions, then its current and base nest range.
    /// </summary>
    private static void DescribeFox(EnemyAI e, System.IO.BinaryWriter w)
    {
        var traverse = Traverse.Create(e);
        Write(w, traverse.Field<Vector3>("mostHiddenPosition").Value);
        Write(w, traverse.Field<Vector3>("aggressivePosition").Value);
        Write(w, traverse.Field<Vector3>("currentHidingSpot").Value);
        var bush = (BushWolfEnemy)e;
        w.Write(bush.nestRange);
        w.Write(traverse.Field<float>("baseNestRange").Value);
    }

    private static void ApplyFox(EnemyAI e, System.IO.BinaryReader r)
    {
        // All five values are read before the early return, so the stream is fully consumed either
        // way.
        var hiddenPosition = ReadVector(r);
        var aggressivePosition = ReadVector(r);
        var hidingSpot = ReadVector(r);
        var range = r.ReadSingle();
        var baseRange = r.ReadSingle();
        // a fox that never picked a hiding spot has nothing to catch up
        if (hiddenPosition == Vector3.zero) return;
        var traverse = Traverse.Create(e);
        traverse.Field<Vector3>("mostHiddenPosition").Value = hiddenPosition;
        traverse.Field<Vector3>("aggressivePosition").Value = aggressivePosition;
        traverse.Field<Vector3>("currentHidingSpot").Value = hidingSpot;
        ((BushWolfEnemy)e).nestRange = range;
        traverse.Field<float>("baseNestRange").Value = baseRange;
    }

    private static void DescribeThumper(EnemyAI e, System.IO.BinaryWriter w)
    {
        // Only a thumper moving toward a target records it; anything else writes -1, and
        // ApplyThumper then does nothing.
        w.Write(e.movingTowardsTargetPlayer && e.targetPlayer != null ? (int)e.targetPlayer.playerClientId : -1);
    }

    private static void ApplyThumper(EnemyAI e, System.IO.BinaryReader r)
    {
        var slot = r.ReadInt32();
        if (slot >= 0 && slot < StartOfRound.Instance.allPlayerScripts.Length)
            e.SetMovingTowardsTargetPlayer(StartOfRound.Instance.allPlayerScripts[slot]);
    }

    private static void DescribeNutcracker(EnemyAI e, System.IO.BinaryWriter w)
    {
        var crack = (NutcrackerEnemyAI)e;
        var crackTraverse = Traverse.Create(e);
        w.Write(e.isEnemyDead);
        WriteObject(w, crack.gun);
        // Whether the gun is parented to the nutcracker's gun point; ApplyNutcracker uses it only
        // for a dead nutcracker.
        w.Write(crack.gun != null && crack.gun.parentObject == crack.gunPoint);
        // The shell count is 0 when there is no gun.
        w.Write(crack.gun != null ? crack.gun.shellsLoaded : 0);
        w.Write(crackTraverse.Field<int>("randomSeedNumber").Value);
        w.Write(crackTraverse.Field<int>("timesDoingInspection").Value);
        w.Write(crack.lastPlayerSeenMoving);
        w.Write(crackTraverse.Field<bool>("lostPlayerInChase").Value);
        // Records whether it is in behaviour state 1; on apply this sets previousBehaviourState to
        // 1.
        w.Write(e.currentBehaviourStateIndex == 1);
    }

    private static void ApplyNutcracker(EnemyAI e, System.IO.BinaryReader r)
    {
        var crack = (NutcrackerEnemyAI)e;
        var crackTraverse = Traverse.Create(e);
        var dead = r.ReadBoolean();
        var gunObject = ReadObject(r);
        var atPoint = r.ReadBoolean();
        var shells = r.ReadInt32();
        // The seed is applied straight from the stream; the values after it are read first and
        // applied below.
        crackTraverse.Field<int>("randomSeedNumber").Value = r.ReadInt32();
        var inspections = r.ReadInt32();
        var seenPlayer = r.ReadInt32();
        var lostPlayerInChase = r.ReadBoolean();
        crackTraverse.Field<int>("timesDoingInspection").Value = inspections;
        if (r.ReadBoolean())
            crackTraverse.Field<int>("previousBehaviourState").Value = 1;
        // A gun id that isn't spawned here or isn't a ShotgunItem skips all gun handling.
        var gun = gunObject != null ? gunObject.GetComponent<ShotgunItem>() : null;
        if (gun != null)
        {
            crackTraverse.Field<NetworkObjectReference>("gunObjectRef").Value = new NetworkObjectReference(gunObject);
            // A dead nutcracker only gets the gun assigned and, if it lay at the gun point,
            // reparented there and made grabbable by players and monsters; a living one grabs it
            // through GrabGun and then has its shell count restored.
            if (dead)
            {
                crack.gun = gun;
                if (atPoint)
                {
                    gun.parentObject = crack.gunPoint;
                    gun.isHeldByEnemy = false;
                    gun.grabbable = true;
                    gun.grabbableToEnemies = true;
                }
            }
            else
            {
                AccessTools.Method(typeof(NutcrackerEnemyAI), "GrabGun").Invoke(crack, [gun.gameObject]);
                gun.shellsLoaded = shells;
            }
        }
        // lastPlayerSeenMoving is treated as a player slot; a value outside allPlayerScripts skips
        // SwitchTargetToPlayer.
        if (seenPlayer >= 0 && seenPlayer < StartOfRound.Instance.allPlayerScripts.Length)
            AccessTools.Method(typeof(NutcrackerEnemyAI), "SwitchTargetToPlayer").Invoke(crack, [seenPlayer]);
        crackTraverse.Field<bool>("lostPlayerInChase").Value = lostPlayerInChase;
    }

    private static void DescribeHoardingBug(EnemyAI e, System.IO.BinaryWriter w)
    {
        var bug = (HoarderBugAI)e;
        Write(w, bug.nestPosition);
        var heldObject = bug.heldItem?.itemGrabbableObject;
        WriteObject(w, heldObject);
        // Nest loot is every registered item with a live object whose nest position equals this
        // bug's nest, minus the held item, which is written separately.
        var nestLoot = HoarderBugAI.HoarderBugItems
            .Where(i => i != null && i.itemGrabbableObject != null && i.itemNestPosition == bug.nestPosition)
            .ToList();
        if (bug.heldItem != null) nestLoot.Remove(bug.heldItem);
        w.Write(nestLoot.Count);
        foreach (var item in nestLoot)
        {
            WriteObject(w, item.itemGrabbableObject);
            // The status travels as its int value and is cast back to HoarderBugItemStatus on
            // apply.
            w.Write((int)item.status);
        }
    }

    private static void ApplyHoardingBug(EnemyAI e, System.IO.BinaryReader r)
    {
        var bug = (HoarderBugAI)e;
        bug.nestPosition = ReadVector(r);
        var heldObject = ReadObject(r);
        // Uses the nest position just read, so the shared list loses its null entries, entries
        // without objects and every entry at this nest; applying twice therefore doesn't register
        // the loot twice.
        HoarderBugAI.HoarderBugItems.RemoveAll(i =>
            i == null || i.itemGrabbableObject == null
            || i.itemNestPosition == bug.nestPosition);
        var loot = r.ReadInt32();
        for (var n = 0; n < loot; n++)
        {
            var obj = ReadObject(r);
            var state = (HoarderBugItemStatus)r.ReadInt32();
            var item = obj != null ? obj.GetComponent<GrabbableObject>() : null;
            // Each loot entry is re-registered with its recorded status at this nest; ids that
            // don't resolve to a GrabbableObject are skipped.
            if (item != null)
                HoarderBugAI.HoarderBugItems.Add(new HoarderBugItem(item, state, bug.nestPosition));
        }
        // The held object is grabbed last through GrabItem, and only if it carries a
        // GrabbableObject.
        if (heldObject != null && heldObject.GetComponent<GrabbableObject>() != null)
            AccessTools.Method(typeof(HoarderBugAI), "GrabItem").Invoke(bug, [heldObject]);
    }

    private static void DescribeBaboonHawk(EnemyAI e, System.IO.BinaryWriter w)
    {
        WriteObject(w, ((BaboonBirdAI)e).heldScrap);
        var traverse = Traverse.Create(e);
        w.Write(traverse.Field<int>("aggressiveMode").Value);
        // Sitting and sleeping are written as one flag; eyesClosed, written next, tells them apart
        // on apply.
        w.Write(e.creatureAnimator.GetBool("sit") || e.creatureAnimator.GetBool("sleep"));
        w.Write(traverse.Field<bool>("eyesClosed").Value);
        w.Write(traverse.Field<bool>("restingAtCamp").Value);
    }

    private static void ApplyBaboonHawk(EnemyAI e, System.IO.BinaryReader r)
    {
        // The held scrap is grabbed through GrabScrap when its id resolves to a grabbable object.
        var scrapObject = ReadObject(r);
        if (scrapObject != null && scrapObject.GetComponent<GrabbableObject>() != null)
            AccessTools.Method(typeof(BaboonBirdAI), "GrabScrap").Invoke(e, [scrapObject]);
        var traverse = Traverse.Create(e);
        traverse.Field<int>("aggressiveMode").Value = r.ReadInt32();
        var sitting = r.ReadBoolean();
        var dozing = r.ReadBoolean();
        var resting = r.ReadBoolean();
        // Rest state applies only when the hawk was sitting or sleeping: closed eyes set the
        // animator's sleep, open eyes its sit.
        if (sitting)
        {
            traverse.Field<bool>("restingAtCamp").Value = resting;
            traverse.Field<bool>("eyesClosed").Value = dozing;
            e.creatureAnimator.SetBool("sleep", dozing);
            e.creatureAnimator.SetBool("sit", !dozing);
        }
    }

    private static void DescribeSapsucker(EnemyAI e, System.IO.BinaryWriter w)
    {
        var kiwi = (GiantKiwiAI)e;
        var kiwiTraverse = Traverse.Create(e);
        w.Write(kiwiTraverse.Field<bool>("hasSpawnedEggs").Value);
        // Null eggs are dropped before the count is written.
        var eggs = kiwi.eggs.Where(egg => egg != null).ToList();
        w.Write(eggs.Count);
        foreach (var egg in eggs)
            WriteObject(w, egg);
        var carried = kiwiTraverse.Field<KiwiBabyItem>("takeEggBackToNest").Value;
        // The nest-bound egg counts as carried only while carryingEgg is set; otherwise 0 is
        // written.
        WriteObject(w, kiwi.carryingEgg ? carried : null);
        // Threats are written by the network id of the component behind the interface; a threat
        // that isn't a Component writes 0.
        WriteObject(w, kiwiTraverse.Field<IVisibleThreat>("attackingThreat").Value as Component);
        WriteObject(w, kiwiTraverse.Field<IVisibleThreat>("watchingThreat").Value as Component);
        w.Write(Slot(kiwi.targetPlayer));
        w.Write(Slot(kiwi.abandonedThreat));
        // Threat transforms are reduced to player slots and non-player threats dropped, so only
        // players are carried over.
        var seen = kiwiTraverse.Field<List<Transform>>("seenThreatsHoldingEgg").Value
            .Select(t => t != null ? Slot(t.GetComponentInParent<PlayerControllerB>()) : -1)
            .Where(i => i >= 0).ToArray();
        w.Write(seen.Length);
        foreach (var i in seen) w.Write(i);
        w.Write(kiwiTraverse.Field<int>("idleBehaviour").Value);
        w.Write(e.creatureAnimator.GetBool("Asleep"));
        w.Write(kiwiTraverse.Field<bool>("isPeckingTree").Value);
    }

    private static void ApplySapsucker(EnemyAI e, System.IO.BinaryReader r)
    {
        var kiwi = (GiantKiwiAI)e;
        Traverse.Create(e).Field<bool>("hasSpawnedEggs").Value = r.ReadBoolean();
        var eggCount = r.ReadInt32();
        // The egg list is rebuilt from ids; unresolved ids and objects without KiwiBabyItem are
        // skipped, and each kept egg's scan node header is set.
        kiwi.eggs.Clear();
        for (var n = 0; n < eggCount; n++)
        {
            var egg = ReadObject(r)?.GetComponent<KiwiBabyItem>();
            if (egg == null) continue;
            kiwi.eggs.Add(egg);
            var scan = egg.GetComponentInChildren<ScanNodeProperties>();
            if (scan != null) scan.headerText = "Egg";
        }
        var carriedEgg = ReadObject(r);
        if (carriedEgg != null && carriedEgg.GetComponent<KiwiBabyItem>() != null)
            AccessTools.Method(typeof(GiantKiwiAI), "GrabScrap").Invoke(kiwi, [carriedEgg]);
        var traverse = Traverse.Create(e);
        var attacking = ReadObject(r);
        var watching = ReadObject(r);
        // A threat is set only when its object resolves and carries an IVisibleThreat; otherwise
        // the joiner's value stays.
        if (attacking != null && attacking.TryGetComponent<IVisibleThreat>(out var attackingThreat))
            traverse.Field<IVisibleThreat>("attackingThreat").Value = attackingThreat;
        if (watching != null && watching.TryGetComponent<IVisibleThreat>(out var watchingThreat))
            traverse.Field<IVisibleThreat>("watchingThreat").Value = watchingThreat;
        kiwi.targetPlayer = Player(r.ReadInt32());
        kiwi.abandonedThreat = Player(r.ReadInt32());
        var seen = new int[r.ReadInt32()];
        for (var n = 0; n < seen.Length; n++) seen[n] = r.ReadInt32();
        // The seen player slots go to AddPlayerIDsToSeenThreatsHoldingEggsList as one array, and
        // the call is skipped when there are none.
        if (seen.Length != 0)
            AccessTools.Method(typeof(GiantKiwiAI), "AddPlayerIDsToSeenThreatsHoldingEggsList").Invoke(kiwi, [seen]);
        traverse.Field<int>("idleBehaviour").Value = r.ReadInt32();
        // A sleeping bird plays creatureSFX and sets Asleep; an awake one leaves both as they
        // were.
        if (r.ReadBoolean())
        {
            kiwi.creatureSFX.Play();
            kiwi.creatureAnimator.SetBool("Asleep", true);
        }
        var pecking = r.ReadBoolean();
        // Pecking is always applied, true or false, to both the field and the animator bool.
        traverse.Field<bool>("isPeckingTree").Value = pecking;
        kiwi.creatureAnimator.SetBool("peckTree", pecking);
    }

    private static void DescribeManeater(EnemyAI e, System.IO.BinaryWriter w)
    {
        var baby = (CaveDwellerAI)e;
        var traverse = Traverse.Create(e);
        // Whether the adult model is active records whether the maneater has grown up.
        w.Write(baby.adultContainer.activeSelf);
        w.Write(baby.leapSpeed);
        Write(w, traverse.Field<Vector3>("caveHidingSpot").Value);
        w.Write(traverse.Field<bool>("isFakingBabyVoice").Value);
        w.Write(traverse.Field<bool>("clickingMandibles").Value);
        w.Write(traverse.Field<bool>("chasingAfterLeap").Value);
        w.Write(baby.babyCrying);
        w.Write(baby.rolledOver);
        w.Write(traverse.Field<int>("scrapEaten").Value);
        Write(w, baby.spine2.localScale);
    }

    private static void ApplyManeater(EnemyAI e, System.IO.BinaryReader r)
    {
        var baby = (CaveDwellerAI)e;
        var traverse = Traverse.Create(e);
        var adult = r.ReadBoolean();
        // The adult switch runs only when the recorded maneater is adult and the joiner's still
        // shows the baby: the agent and movement settings take fixed adult values, the prop item
        // is disabled and the containers swap.
        if (adult && !baby.adultContainer.activeSelf)
        {
            baby.agent.acceleration = 425f;
            baby.agent.angularSpeed = 700f;
            baby.syncMovementSpeed = 0.15f;
            baby.addPlayerVelocityToDestination = 1f;
            baby.updatePositionThreshold = 0.8f;
            baby.propScript.EnablePhysics(false);
            baby.propScript.grabbable = false;
            baby.propScript.grabbableToEnemies = false;
            baby.propScript.enabled = false;
            baby.babyContainer.SetActive(false);
            baby.adultContainer.SetActive(true);
        }
        baby.leapSpeed = r.ReadSingle();
        traverse.Field<Vector3>("caveHidingSpot").Value = ReadVector(r);
        traverse.Field<bool>("isFakingBabyVoice").Value = r.ReadBoolean();
        traverse.Field<bool>("clickingMandibles").Value = r.ReadBoolean();
        var chasing = r.ReadBoolean();
        traverse.Field<bool>("chasingAfterLeap").Value = chasing;
        // Chasing after a leap raises syncMovementSpeed to 0.2, over the 0.15 the adult switch
        // sets.
        if (chasing)
            baby.syncMovementSpeed = 0.2f;
        var babyCrying = r.ReadBoolean();
        var rolledOver = r.ReadBoolean();
        var scrapEaten = r.ReadInt32();
        var spine2Scale = ReadVector(r);
        // All values are read before this branch. For a baby, crying and rolled-over state go
        // through their local setters only when they differ, then scrapEaten and the spine scale
        // are copied; an adult keeps only the crying flag.
        if (!adult)
        {
            if (babyCrying != baby.babyCrying)
                AccessTools.Method(typeof(CaveDwellerAI), "SetCryingLocalClient").Invoke(baby, [babyCrying]);
            if (rolledOver != baby.rolledOver)
                AccessTools.Method(typeof(CaveDwellerAI), "SetRolledOverLocalClient")
                    .Invoke(baby, [rolledOver, false]);
            traverse.Field<int>("scrapEaten").Value = scrapEaten;
            baby.spine2.localScale = spine2Scale;
            return;
        }
        baby.babyCrying = babyCrying;
    }

    private static void DescribeBees(EnemyAI e, System.IO.BinaryWriter w)
    {
        var bees = (RedLocustBees)e;
        var beesTraverse = Traverse.Create(e);
        // The hive is written only once hasSpawnedHive is set; before that 0 is written.
        WriteObject(w, beesTraverse.Field<bool>("hasSpawnedHive").Value ? bees.hive : null);
        Write(w, bees.lastKnownHivePosition);
        w.Write(beesTraverse.Field<bool>("syncedLastKnownHivePosition").Value);
    }

    private static void ApplyBees(EnemyAI e, System.IO.BinaryReader r)
    {
        var bees = (RedLocustBees)e;
        var beesTraverse = Traverse.Create(e);
        var hive = ReadObject(r)?.GetComponent<GrabbableObject>();
        bees.lastKnownHivePosition = ReadVector(r);
        beesTraverse.Field<bool>("syncedLastKnownHivePosition").Value = r.ReadBoolean();
        // An unresolved hive leaves hasSpawnedHive as it was; a resolved one is linked, its scan
        // header set and the flag raised.
        if (hive != null)
        {
            bees.hive = hive;
            var scan = hive.GetComponentInChildren<ScanNodeProperties>();
            if (scan != null) scan.headerText = "Bee hive";
            beesTraverse.Field<bool>("hasSpawnedHive").Value = true;
        }
    }

    private static void DescribeBarber(EnemyAI e, System.IO.BinaryWriter w)
    {
        w.Write(Traverse.Create(e).Field<bool>("isMaster").Value);
    }

    private static void ApplyBarber(EnemyAI e, System.IO.BinaryReader r)
    {
        var barber = (ClaySurgeonAI)e;
        // Only a recorded master, with no master known here yet, triggers
        // SyncMasterClaySurgeonClientRpc through MoonRebuild.RunAsReceived.
        if (!r.ReadBoolean() || barber.master != null) return;
        MoonRebuild.RunAsReceived(barber, barber.SyncMasterClaySurgeonClientRpc);
    }

    private static void DescribeGhostGirl(EnemyAI e, System.IO.BinaryWriter w)
    {
        var girl = (DressGirlAI)e;
        w.Write(Slot(girl.hauntingPlayer));
        w.Write(Traverse.Create(e).Field<int>("timesChoosingAPlayer").Value);
    }

    private static void ApplyGhostGirl(EnemyAI e, System.IO.BinaryReader r)
    {
        var girl = (DressGirlAI)e;
        var haunting = Player(r.ReadInt32());
        // The choice count is applied even when no one is being haunted.
        Traverse.Create(e).Field<int>("timesChoosingAPlayer").Value = r.ReadInt32();
        if (haunting == null) return;
        girl.hauntingPlayer = haunting;
        // hauntingLocalPlayer is true only when the haunted player is the joiner's own.
        girl.hauntingLocalPlayer = haunting == GameNetworkManager.Instance.localPlayerController;
    }

    private static void DescribeSnareFlea(EnemyAI e, System.IO.BinaryWriter w)
    {
        var flea = (CentipedeAI)e;
        // Writes the behaviour state, the ceiling hiding point and the slot of the player it
        // clings to.
        w.Write(e.currentBehaviourStateIndex);
        Write(w, flea.ceilingHidingPoint);
        w.Write(Slot(flea.clingingToPlayer));
    }

    private static void ApplySnareFlea(EnemyAI e, System.IO.BinaryReader r)
    {
        var flea = (CentipedeAI)e;
        var state = r.ReadInt32();
        var ceiling = ReadVector(r);
        var victim = Player(r.ReadInt32());
        flea.ceilingHidingPoint = ceiling;
        // Clinging wins over hiding: a flea on a player clings locally and the ceiling state is
        // not applied.
        if (victim != null)
        {
            ClingToPlayer(flea, victim);
            return;
        }
        // Otherwise a flea in state 1 with a recorded ceiling point is sent there through
        // SwitchToHidingOnCeilingClientRpc; a zero point counts as none.
        if (state == 1 && ceiling != Vector3.zero)
            MoonRebuild.RunAsReceived(
                flea, () => flea.SwitchToHidingOnCeilingClientRpc(ceiling));
    }

    /// <summary>The local arm of <c>CentipedeAI</c>'s cling to a player.</summary>
    private static void ClingToPlayer(CentipedeAI flea, PlayerControllerB victim)
    {
        // Any running ceiling animation coroutine is stopped and forgotten first, then the ceiling
        // flags are cleared.
        var traverse = Traverse.Create(flea);
        var ceilingTween = traverse.Field<Coroutine>("ceilingAnimationCoroutine").Value;
        if (ceilingTween != null)
        {
            flea.StopCoroutine(ceilingTween);
            traverse.Field<Coroutine>("ceilingAnimationCoroutine").Value = null;
        }
        traverse.Field<bool>("startedCeilingAnimationCoroutine").Value = false;
        traverse.Field<bool>("clingingToCeiling").Value = false;
        // clingingToLocalClient is true only when the victim is the joiner's own player.
        traverse.Field<bool>("clingingToLocalClient").Value = victim == GameNetworkManager.Instance.localPlayerController;
        flea.clingingToPlayer = victim;
        flea.inSpecialAnimation = true;
        flea.agent.enabled = false;
        flea.creatureAnimator.SetBool("clingingToPlayer", true);
        // Without a voice source, voice playback objects are refreshed once and the source checked
        // again; if there is still none, the muffling is skipped.
        if (victim.currentVoiceChatAudioSource == null)
            StartOfRound.Instance.RefreshPlayerVoicePlaybackObjects();
        if (victim.currentVoiceChatAudioSource != null)
        {
            // The muffle raises the low-pass filter's resonance and overrides OccludeAudio's low
            // pass to 500.
            victim.currentVoiceChatAudioSource.GetComponent<AudioLowPassFilter>().lowpassResonanceQ = 5f;
            var occlude = victim.currentVoiceChatAudioSource.GetComponent<OccludeAudio>();
            occlude.overridingLowPass = true;
            occlude.lowPassOverride = 500f;
            victim.voiceMuffledByEnemy = true;
        }
        flea.creatureSFX.clip = flea.clingToPlayer3D;
        flea.creatureSFX.Play();
        traverse.Field<bool>("inDroppingOffPlayerAnim").Value = false;
        // Ends by switching the flea to behaviour state 3 on this client only.
        flea.SwitchToBehaviourStateOnLocalClient(3);
    }

    private static void DescribeForestGiant(EnemyAI e, System.IO.BinaryWriter w)
    {
        var giant = (ForestGiantAI)e;
        var giantTraverse = Traverse.Create(e);
        w.Write(Slot(giant.chasingPlayer));
        w.Write(giantTraverse.Field<bool>("lostPlayerInChase").Value);
        w.Write(giantTraverse.Field<bool>("lookingAtTarget").Value);
        // Blood on its face is read from bloodOnFaceDecal's enabled flag; a missing decal writes
        // false.
        var decal = giantTraverse.Field<Behaviour>("bloodOnFaceDecal").Value;
        w.Write(decal != null && decal.enabled);
    }

    private static void ApplyForestGiant(EnemyAI e, System.IO.BinaryReader r)
    {
        var giant = (ForestGiantAI)e;
        var giantTraverse = Traverse.Create(e);
        var chasing = Player(r.ReadInt32());
        // A chased player is retargeted through FindAndTargetNewPlayerOnLocalClient before the
        // chase flags are set.
        if (chasing != null)
            AccessTools.Method(typeof(ForestGiantAI), "FindAndTargetNewPlayerOnLocalClient")
                .Invoke(giant, [chasing]);
        giantTraverse.Field<bool>("lostPlayerInChase").Value = r.ReadBoolean();
        giantTraverse.Field<bool>("lookingAtTarget").Value = r.ReadBoolean();
        var bloodOnFace = r.ReadBoolean();
        var decal = giantTraverse.Field<Behaviour>("bloodOnFaceDecal").Value;
        if (decal != null) decal.enabled = bloodOnFace;
    }

    private static void DescribeFeiopar(EnemyAI e, System.IO.BinaryWriter w)
    {
        var puma = (PumaAI)e;
        w.Write(puma.clingingToTree);
        Write(w, puma.treeBottomPosition);
        Write(w, puma.treeTopPosition);
        w.Write(Traverse.Create(e).Field<float>("treeClingRotation").Value);
    }

    private static void ApplyFeiopar(EnemyAI e, System.IO.BinaryReader r)
    {
        var puma = (PumaAI)e;
        var climbing = r.ReadBoolean();
        var bottom = ReadVector(r);
        var top = ReadVector(r);
        var rotation = r.ReadSingle();
        // Only a feiopar on a tree applies: previousState takes its current behaviour state, then
        // StartTreeClimbRpc runs through RunAsReceived with the recorded tree ends and rotation.
        if (climbing)
        {
            Traverse.Create(e).Field<int>("previousState").Value = e.currentBehaviourStateIndex;
            MoonRebuild.RunAsReceived(puma, () => puma.StartTreeClimbRpc(bottom, top, rotation));
        }
    }

    // the slime decals are shared by every stingray, so only the one with the lowest network id records them
    private static void DescribeStingray(EnemyAI e, System.IO.BinaryWriter w)
    {
        // With stingrays A (id 40) and B (id 12), both find 12 as lowest, so B writes the
        // positions of all active slime decals and A writes a count of 0.
        var rays = UnityEngine.Object.FindObjectsOfType<StingrayAI>();
        var lowest = rays.Min(s => s.NetworkObjectId);
        var slimeSpots = e.NetworkObjectId == lowest
            ? StartOfRound.Instance.slimeDecals.Where(d => d != null && d.activeSelf)
                .Select(d => d.transform.position).ToList()
            : new List<Vector3>();
        w.Write(slimeSpots.Count);
        foreach (var p in slimeSpots) Write(w, p);
    }

    private static void ApplyStingray(EnemyAI e, System.IO.BinaryReader r)
    {
        var slimeSpots = new Vector3[r.ReadInt32()];
        for (var i = 0; i < slimeSpots.Length; i++) slimeSpots[i] = ReadVector(r);
        // A count of 0 returns before CreateSlime, so only the recording stingray creates slime,
        // once for every spot.
        if (slimeSpots.Length == 0) return;
        AccessTools.Method(typeof(StingrayAI), "CreateSlime", [typeof(Vector3[])])
            .Invoke(e, [slimeSpots]);
    }

    // runs an action a couple of frames later, once the monster's own state has started
    private static void Later(string what, Action action)
    {
        // Stamps the action with the frame it becomes due.
        later.Add((Time.frameCount + FramesToLetStateStart, what, action));
    }

    internal static void Tick()
    {
        // Walks backward so removing a due entry doesn't shift the next one to be checked; entries
        // not yet due stay in the list.
        for (var i = later.Count - 1; i >= 0; i--)
        {
            if (Time.frameCount < later[i].Frame) continue;
            var (_, what, action) = later[i];
            // Removed before it runs, so each action runs at most once; entries it queues land
            // past the current index and wait for a later Tick.
            later.RemoveAt(i);
            MoonSnapshot.Safely(what, action);
        }
    }

    internal static void Reset()
    {
        // Drops every pending action without running it.
        later.Clear();
    }

    private static int Slot(PlayerControllerB p)
    {
        // -1 stands for no player.
        return p != null ? (int)p.playerClientId : -1;
    }

    private static PlayerControllerB Player(int slot)
    {
        // Any slot outside allPlayerScripts, -1 included, gives null.
        if (slot < 0 || slot >= StartOfRound.Instance.allPlayerScripts.Length)
            return null;
        return StartOfRound.Instance.allPlayerScripts[slot];
    }

    private static void WriteObject(System.IO.BinaryWriter w, Component c)
    {
        var networkObject = c != null ? c.GetComponent<NetworkObject>() : null;
        // 0 marks no object: null, no NetworkObject, or not spawned.
        w.Write(networkObject != null && networkObject.IsSpawned ? networkObject.NetworkObjectId : 0UL);
    }

    private static NetworkObject ReadObject(System.IO.BinaryReader r)
    {
        var id = r.ReadUInt64();
        // 0, or an id the joiner hasn't spawned, gives null.
        if (id == 0UL || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var networkObject))
            return null;
        return networkObject;
    }

    private static void Write(System.IO.BinaryWriter w, Vector3 v)
    {
        // Three floats in x, y, z order, matched by ReadVector.
        w.Write(v.x);
        w.Write(v.y);
        w.Write(v.z);
    }

    private static Vector3 ReadVector(System.IO.BinaryReader r)
    {
        return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }

    private static void DescribeDog(EnemyAI e, System.IO.BinaryWriter w)
    {
        var dog = (MouthDogAI)e;
        var dogTraverse = Traverse.Create(e);
        // Writes whether the chase has fully begun, the suspicion level, and where it last heard
        // noise and guessed it came from.
        w.Write(dogTraverse.Field<bool>("hasEnteredChaseModeFully").Value);
        w.Write(dog.suspicionLevel);
        Write(w, dogTraverse.Field<Vector3>("lastHeardNoisePosition").Value);
        Write(w, dogTraverse.Field<Vector3>("noisePositionGuess").Value);
        w.Write(dogTraverse.Field<float>("lastHeardNoiseDistanceWhenHeard").Value);
    }

    private static void ApplyDog(EnemyAI e, System.IO.BinaryReader r)
    {
        var dog = (MouthDogAI)e;
        var dogTraverse = Traverse.Create(e);
        var engaged = r.ReadBoolean();
        dog.suspicionLevel = r.ReadInt32();
        dogTraverse.Field<Vector3>("lastHeardNoisePosition").Value = ReadVector(r);
        dogTraverse.Field<Vector3>("noisePositionGuess").Value = ReadVector(r);
        dogTraverse.Field<float>("lastHeardNoiseDistanceWhenHeard").Value = r.ReadSingle();
        // An engaged dog gets startedChaseModeCoroutine and hasEnteredChaseModeFully set, animator
        // behaviour state 2 and its breathing sound playing.
        if (engaged)
        {
            dogTraverse.Field<bool>("startedChaseModeCoroutine").Value = true;
            dogTraverse.Field<bool>("hasEnteredChaseModeFully").Value = true;
            dog.creatureAnimator.SetBool("StartedChase", true);
            dog.creatureAnimator.SetInteger("BehaviourState", 2);
            dog.creatureVoice.clip = dog.breathingSFX;
            dog.creatureVoice.Play();
        }
    }

    private static void DescribeOldBird(EnemyAI e, System.IO.BinaryWriter w)
    {
        var bird = (RadMechAI)e;
        var traverse = Traverse.Create(e);
        w.Write(traverse.Field<bool>("inFlyingMode").Value);
        Write(w, traverse.Field<Vector3>("landingPosition").Value);
        w.Write(traverse.Field<bool>("inSky").Value);
        w.Write(traverse.Field<bool>("finishingFlight").Value);
        w.Write(bird.aimingGun);
        w.Write(bird.chargingForward);
    }

    private static void ApplyOldBird(EnemyAI e, System.IO.BinaryReader r)
    {
        var bird = (RadMechAI)e;
        var traverse = Traverse.Create(e);
        var airborne = r.ReadBoolean();
        var landing = ReadVector(r);
        var soaring = r.ReadBoolean();
        var settling = r.ReadBoolean();
        // Aiming is applied directly; the other values wait on the flight and charge checks.
        bird.aimingGun = r.ReadBoolean();
        var charging = r.ReadBoolean();
        // An airborne bird enters flight through EnterFlight toward the recorded landing point;
        // inSky and finishingFlight are set after it, so the recorded values are the ones kept.
        if (airborne)
        {
            AccessTools.Method(typeof(RadMechAI), "EnterFlight").Invoke(bird, [landing]);
            traverse.Field<bool>("inSky").Value = soaring;
            traverse.Field<bool>("finishingFlight").Value = settling;
        }
        if (charging) bird.SetChargingForwardOnLocalClient(true);
    }

    private static void DescribeButler(EnemyAI e, System.IO.BinaryWriter w)
    {
        var butler = (ButlerEnemyAI)e;
        var traverse = Traverse.Create(e);
        w.Write(traverse.Field<bool>("killedLastTarget").Value);
        w.Write(butler.madlySearchingForPlayers);
        w.Write(Slot(traverse.Field<PlayerControllerB>("watchingPlayer").Value));
    }

    private static void ApplyButler(EnemyAI e, System.IO.BinaryReader r)
    {
        var butler = (ButlerEnemyAI)e;
        var traverse = Traverse.Create(e);
        var killedLast = r.ReadBoolean();
        var searching = r.ReadBoolean();
        // The search flags are written two frames later through Later, using the traverse captured
        // here.
        Later("the Butler's search", () =>
        {
            traverse.Field<bool>("killedLastTarget").Value = killedLast;
            butler.madlySearchingForPlayers = searching;
        });
        var watching = Player(r.ReadInt32());
        // A watched player is set as watchingPlayer, targetPlayer and syncedTargetPlayer together.
        if (watching != null)
        {
            traverse.Field<PlayerControllerB>("watchingPlayer").Value = watching;
            e.targetPlayer = watching;
            traverse.Field<PlayerControllerB>("syncedTargetPlayer").Value = watching;
        }
    }

    private static void DescribeTulipSnake(EnemyAI e, System.IO.BinaryWriter w)
    {
        var snake = (FlowerSnakeEnemy)e;
        w.Write(Slot(snake.clingingToPlayer));
        // Writes the cling position as an int and the remaining cling timer.
        w.Write(snake.clingPosition);
        w.Write(snake.clingToPlayerTimer);
        w.Write(Traverse.Create(e).Field<bool>("flapping").Value);
    }

    private static void ApplyTulipSnake(EnemyAI e, System.IO.BinaryReader r)
    {
        var snake = (FlowerSnakeEnemy)e;
        var victim = Player(r.ReadInt32());
        var position = r.ReadInt32();
        var timer = r.ReadSingle();
        var flapping = r.ReadBoolean();
        // With no recorded victim, a snake clinging here is detached through
        // StopClingingOnLocalClient.
        if (victim == null)
        {
            if (snake.clingingToPlayer != null) snake.StopClingingOnLocalClient(false);
            return;
        }
        // The cling is set through SetClingToPlayer with the resolved player, cling position and
        // timer.
        AccessTools.Method(typeof(FlowerSnakeEnemy), "SetClingToPlayer").Invoke(
            snake, [victim, position, timer]);
        // Flapping is turned on two frames later through Later; a snake not flapping gets no call.
        if (flapping)
            Later("a Tulip Snake's flapping", () => AccessTools.Method(typeof(FlowerSnakeEnemy), "SetFlappingLocalClient")
                .Invoke(snake, [true, false]));
    }

    private static void DescribeSpider(EnemyAI e, System.IO.BinaryWriter w)
    {
        var spider = (SandSpiderAI)e;
        var traverse = Traverse.Create(e);
        // Writes the mesh container's world position and euler angles.
        Write(w, spider.meshContainer.position);
        Write(w, spider.meshContainer.eulerAngles);
        var body = traverse.Field<DeadBodyInfo>("currentlyHeldBody").Value;
        // The carried body is written as its playerObjectId, used on apply as a player slot to
        // find that player's deadBody.
        w.Write(body != null ? body.playerObjectId : -1);
        w.Write(traverse.Field<bool>("spooledPlayerBody").Value);
    }

    private static void ApplySpider(EnemyAI e, System.IO.BinaryReader r)
    {
        var spider = (SandSpiderAI)e;
        var traverse = Traverse.Create(e);
        var position = ReadVector(r);
        var rotation = ReadVector(r);
        // The recorded pose goes to the server-side fields, the local position field and the
        // transform itself.
        spider.meshContainerServerPosition = position;
        spider.meshContainerServerRotation = rotation;
        spider.meshContainerPosition = position;
        spider.meshContainer.position = position;
        spider.meshContainer.eulerAngles = rotation;
        var body = Player(r.ReadInt32())?.deadBody;
        var spooled = r.ReadBoolean();
        // The body is picked up through GrabBody; a spooled body also gets the web mesh and the
        // spooled flag.
        if (body != null)
        {
            AccessTools.Method(typeof(SandSpiderAI), "GrabBody").Invoke(spider, [body]);
            if (spooled)
            {
                body.ChangeMesh(spider.playerBodyWebMesh, spider.playerBodyWebMat);
                traverse.Field<bool>("spooledPlayerBody").Value = true;
            }
        }
    }

    private static void DescribeBracken(EnemyAI e, System.IO.BinaryWriter w)
    {
        var bracken = (FlowermanAI)e;
        // -1 unless it is carrying a body.
        w.Write(bracken.carryingPlayerBody && bracken.bodyBeingCarried != null ? bracken.bodyBeingCarried.playerObjectId : -1);
        w.Write(bracken.angerMeter);
        w.Write(bracken.timesThreatened);
    }

    private static void ApplyBracken(EnemyAI e, System.IO.BinaryReader r)
    {
        var bracken = (FlowermanAI)e;
        var body = Player(r.ReadInt32())?.deadBody;
        bracken.angerMeter = r.ReadSingle();
        bracken.timesThreatened = r.ReadInt32();
        // A carried body is attached to the right hand grip by its first body part, matching
        // position exactly, with the carryingBody animator flag set.
        if (body != null)
        {
            bracken.bodyBeingCarried = body;
            body.attachedTo = bracken.rightHandGrip;
            body.attachedLimb = body.bodyParts[0];
            body.matchPositionExactly = true;
            bracken.carryingPlayerBody = true;
            bracken.creatureAnimator.SetBool("carryingBody", true);
        }
    }

    private static void DescribeJester(EnemyAI e, System.IO.BinaryWriter w)
    {
        var jester = (JesterAI)e;
        // Song position in seconds, written only in behaviour state 1 with farAudio playing;
        // otherwise -1, and ApplyJester does nothing.
        w.Write(e.currentBehaviourStateIndex == 1 && jester.farAudio.isPlaying ? jester.farAudio.time : -1f);
    }

    private static void ApplyJester(EnemyAI e, System.IO.BinaryReader r)
    {
        var jester = (JesterAI)e;
        var songTime = r.ReadSingle();
        if (songTime < 0f) return;
        // The apply time is captured so the deferred seek adds the time since: recorded 10 s,
        // applied at Time.time 100 and run at 100.05 seeks to 10.05.
        var caughtUpAt = Time.time;
        Later("the Jester's song", () =>
        {
            // Seeks only if a clip is playing by then, clamped to 0.05 s before the clip's end so
            // the added time never seeks past it.
            if (jester.farAudio.clip != null && jester.farAudio.isPlaying)
                jester.farAudio.time = Mathf.Min(songTime + (Time.time - caughtUpAt), jester.farAudio.clip.length - 0.05f);
        });
    }

    /// <summary>
    /// One monster type's pair: describe writes its state and apply reads it back in the same
    /// order; early picks the pass Apply runs it in.
    /// </summary>
    private class Handler
    {
        public Action<EnemyAI, System.IO.BinaryWriter> describe;
        public Action<EnemyAI, System.IO.BinaryReader> apply;
        public bool early;
    }
}
