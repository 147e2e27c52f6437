/*
 * Captures the host's view of a moon in progress and rebuilds it on a client that joins late. Take
 * reads players, enemies, spider webs, doors, facility entrances, big doors, traps, the breaker
 * box and networked items from the running game into plain lists. Write and Read carry those lists
 * through a Netcode buffer in one fixed order, and Apply pushes them back into the client's own
 * objects. Apply matches each record to a local object by its network object id through Find, so
 * anything not spawned on the client is passed over. Each object is rebuilt inside Safely, which
 * logs and skips a failure instead of stopping the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LateLanding;

/// <summary>
/// Everything the host knows about the moon right now, as one piece of data that can go across the wire.
///
/// Taking the snapshot touches nothing. Applying it is where the rebuild happens, and it runs on a
/// client that joined a round already in progress: the players, the enemies, the webs, the lights, the
/// doors and the gates, where things had been dropped and where they lay.
/// </summary>
internal class MoonSnapshot
{
    /// <summary>
    /// Copied into TimeOfDay first in Apply, before any object is touched.
    /// </summary>
    public float globalTime;

    /// <summary>
    /// False when Take found no BreakerBox; Apply then treats the lights as on unless
    /// powerOffPermanently is set, and leaves the lever fields unused.
    /// </summary>
    public bool hasBreaker;
    public bool powerOn;
    public bool powerOffPermanently;
    public int leversOff;

    /// <summary>
    /// One entry per breaker switch, true where its AnimatedObjectTrigger is set. It starts as an
    /// empty array rather than null, so Write has an array to send when the level has no breaker.
    /// </summary>
    public bool[] switches = new bool[0];

    // The round's scrap tallies as the host has them.
    public int scrapCollected;
    public int valueFound;
    public float totalScrapValue;

    /// <summary>
    /// Each list is written as a count followed by its entries, and Read rebuilds it in the same
    /// order.
    /// </summary>
    public List<PlayerState> players = new();
    public List<EnemyState> enemies = new();
    public List<WebState> webs = new();
    public List<DoorState> doors = new();
    public List<EntranceState> entrances = new();
    /// <summary>
    /// The id in these tuples is a NetworkObjectId, resolved on the client through Find; bigDoors,
    /// turrets and spikes share one layout through WritePairs and ReadPairs.
    /// </summary>
    public List<(ulong id, bool open)> bigDoors = new();
    public List<(ulong id, bool on)> turrets = new();
    public List<(ulong id, bool armed, bool exploded)> mines = new();
    public List<(ulong id, bool on)> spikes = new();
    public List<ScrapState> scrap = new();
    public List<LooseItem> loose = new();

    /// <summary>
    /// One record per occupied or dead player slot. The slot is the index into allPlayerScripts and
    /// is looked up at the same index on the client.
    /// </summary>
    public struct PlayerState
    {
        public int slot;
        public bool dead;
        public bool insideFactory;
        public bool hasBody;
        public bool inElevator;
        public bool inShipRoom;
        /// <summary>
        /// The CauseOfDeath value stored as an integer and cast back in Apply.
        /// </summary>
        public int cause;
        /// <summary>
        /// Index into StartOfRound.playerRagdolls as found by DeathAnimation; 0 when there is no
        /// body or no match.
        /// </summary>
        public int deathAnimation;

        // Where the body lies, but only used when this player is dead.
        public Vector3 bodyAt;

        // Where a living player stands.
        public Vector3 position;
        public float yaw;
    }

    public struct EnemyState
    {
        public ulong id;
        public bool dead;
        public int hp;
        /// <summary>
        /// Behaviour state index, set on the client only when it differs and the enemy is alive.
        /// </summary>
        public int state;
        public float stun;
        public float yaw;
        public Vector3 position;

        // What the enemy's own type keeps beyond the common state above. Null for a kind with
        // nothing of its own.
        public byte[] extra;
    }

    /// <summary>
    /// A web is kept as the two ends of its thread, so the client spawns a fresh one rather than
    /// matching an existing object.
    /// </summary>
    public struct WebState
    {
        public ulong spider;
        public Vector3 start;
        public Vector3 end;
    }

    public struct DoorState
    {
        public ulong id;
        public bool locked;
        public bool opened;
    }

    public struct EntranceState
    {
        public ulong id;
        /// <summary>
        /// Paired with id as the key Apply uses to find the same teleport, so two EntranceTeleport
        /// behaviours on one network object stay apart.
        /// </summary>
        public ushort behaviour;
        /// <summary>
        /// The host's number, written over the client's when the two differ.
        /// </summary>
        public int entranceId;
    }

    public struct ScrapState
    {
        public ulong id;
        public int value;
        /// <summary>
        /// Index into itemProperties.meshVariants, or -1 when the item has no MeshFilter, no
        /// variants, or a mesh not in the list; material works the same way with materialVariants.
        /// </summary>
        public int mesh;
        public int material;
        public bool inFactory;
        public bool inShipRoom;
        public bool inElevator;
        public bool persisted;
    }

    /// <summary>
    /// An item lying free on the host, scrap or not; Apply moves it only if it is still free on the
    /// client.
    /// </summary>
    public struct LooseItem
    {
        public ulong id;
        public Vector3 position;
        public Quaternion rotation;
        public int floorYRot;
    }

    // Name of an optional method on an enemy's type, called after it has been killed quietly.
    private const string DiedBeforeHook = "LateLandingDiedBefore";

    // ----- Taking it --------------------------------------------------------

    internal static MoonSnapshot Take()
    {
        // Reads state only; nothing in the scene is changed while the snapshot is taken. Objects
        // whose NetworkObject is not spawned are left out, because Apply could not find them by
        // id.
        var round = StartOfRound.Instance;
        var rm = RoundManager.Instance;
        var s = new MoonSnapshot { globalTime = TimeOfDay.Instance.globalTime };

        // Players who are in the round, alive or dead.
        for (var slot = 0; slot < round.allPlayerScripts.Length; slot++)
        {
            var player = round.allPlayerScripts[slot];
            // A player neither controlled nor dead is an empty seat and is skipped, so the list
            // can be shorter than allPlayerScripts.
            if (!player.isPlayerControlled && !player.isPlayerDead)
                continue;

            var body = player.deadBody;
            // A body counts only when the player is dead and the body object is active and not
            // deactivated; without one, bodyAt stays zero and deathAnimation 0.
            var hasBody = player.isPlayerDead && body != null && body.gameObject.activeSelf && !body.deactivated;
            s.players.Add(new PlayerState
            {
                slot = slot,
                dead = player.isPlayerDead,
                insideFactory = player.isInsideFactory,
                cause = (int)player.causeOfDeath,
                hasBody = hasBody,
                deathAnimation = hasBody ? DeathAnimation(body) : 0,
                bodyAt = hasBody ? body.bodyParts[6].position : Vector3.zero,
                position = player.transform.position,
                yaw = player.transform.eulerAngles.y,
                inElevator = player.isInElevator,
                inShipRoom = player.isInHangarShipRoom
            });
        }

        // Enemies, then the spiders' webs.
        foreach (var enemy in rm.SpawnedEnemies.Where(e => e != null && e.NetworkObject != null && e.NetworkObject.IsSpawned))
        {
            byte[] extra = null;
            // If Describe throws, extra stays null and the enemy is still recorded with its common
            // state.
            Safely($"describing {enemy.enemyType?.enemyName}", () => extra = MonsterCatchUp.Describe(enemy));
            s.enemies.Add(new EnemyState
            {
                id = enemy.NetworkObjectId,
                dead = enemy.isEnemyDead,
                hp = enemy.enemyHP,
                state = enemy.currentBehaviourStateIndex,
                stun = enemy.stunNormalizedTimer,
                yaw = enemy.transform.eulerAngles.y,
                position = enemy.transform.position,
                extra = extra
            });
        }

        // Webs are found through each networked spider's webTraps list, with null entries skipped.
        foreach (var spider in UnityEngine.Object.FindObjectsOfType<SandSpiderAI>().Where(Networked))
        {
            foreach (var web in spider.webTraps.Where(w => w != null))
            {
                // The web's parent transform is the thread. Its end is the start plus forward
                // times zScale times 4: with zScale 1.5 the end lies 6 units ahead of the start.
                var thread = web.transform.parent;
                s.webs.Add(new WebState
                {
                    spider = spider.NetworkObjectId,
                    start = thread.position,
                    end = thread.position + thread.forward * web.zScale * 4f
                });
            }
        }

        foreach (var door in UnityEngine.Object.FindObjectsOfType<DoorLock>().Where(Networked))
        {
            s.doors.Add(new DoorState
            {
                id = door.NetworkObjectId,
                locked = door.isLocked,
                opened = Traverse.Create(door).Field<bool>("isDoorOpened").Value
            });
        }

        foreach (var entrance in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().Where(Networked))
        {
            s.entrances.Add(new EntranceState
            {
                id = entrance.NetworkObjectId,
                behaviour = entrance.NetworkBehaviourId,
                entranceId = entrance.entranceId
            });
        }

        // Only the big doors among the terminal-accessible objects.
        foreach (var gate in UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>().Where(t => t.isBigDoor && Networked(t)))
        {
            // isDoorOpen is read by name through Traverse, as with the door locks above.
            s.bigDoors.Add((gate.NetworkObjectId, Traverse.Create(gate).Field<bool>("isDoorOpen").Value));
        }

        foreach (var turret in UnityEngine.Object.FindObjectsOfType<Turret>().Where(Networked))
        {
            s.turrets.Add((turret.NetworkObjectId, turret.turretActive));
        }

        foreach (var mine in UnityEngine.Object.FindObjectsOfType<Landmine>().Where(Networked))
        {
            s.mines.Add((mine.NetworkObjectId, Traverse.Create(mine).Field<bool>("mineActivated").Value, mine.hasExploded));
        }

        foreach (var spike in UnityEngine.Object.FindObjectsOfType<SpikeRoofTrap>().Where(Networked))
        {
            s.spikes.Add((spike.NetworkObjectId, spike.trapActive));
        }

        // The breaker box, if the level has one, and the position of each of its switches.
        var breaker = UnityEngine.Object.FindObjectOfType<BreakerBox>();
        // FindObjectOfType yields at most one breaker; with none, hasBreaker stays false and
        // switches stays empty.
        if (breaker != null)
        {
            s.hasBreaker = true;
            s.powerOn = breaker.isPowerOn;
            s.leversOff = breaker.leversSwitchedOff;
            s.switches = breaker.breakerSwitches.Select(sw => sw.GetComponent<AnimatedObjectTrigger>().boolValue).ToArray();
        }

        s.powerOffPermanently = rm.powerOffPermanently;

        // This first pass over items collects scrap only; the pass below takes every free item,
        // scrap or not.
        foreach (var grabbable in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            if (grabbable.itemProperties == null || !grabbable.itemProperties.isScrap || !Networked(grabbable))
                continue;

            // One piece of scrap that cannot be described does not keep the others out.
            Safely($"describing {grabbable.itemProperties.itemName}", () =>
            {
                // Array.IndexOf gives -1 when the shared mesh or material is not one of the
                // variants, and Apply then leaves the client's own mesh or material untouched.
                var meshFilter = grabbable.GetComponent<MeshFilter>();
                var meshRenderer = grabbable.GetComponent<MeshRenderer>();
                s.scrap.Add(new ScrapState
                {
                    id = grabbable.NetworkObjectId,
                    value = grabbable.scrapValue,
                    mesh = meshFilter != null && grabbable.itemProperties.meshVariants != null
                        ? Array.IndexOf(grabbable.itemProperties.meshVariants, meshFilter.sharedMesh) : -1,
                    material = meshRenderer != null && grabbable.itemProperties.materialVariants != null
                        ? Array.IndexOf(grabbable.itemProperties.materialVariants, meshRenderer.sharedMaterial) : -1,
                    inFactory = grabbable.isInFactory,
                    inShipRoom = grabbable.isInShipRoom,
                    inElevator = grabbable.isInElevator,
                    persisted = grabbable.scrapPersistedThroughRounds
                });
            });
        }

        // Every item lying free, scrap or not, and where it lies.
        foreach (var grabbable in UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(g =>
                     !g.isHeld && !g.isHeldByEnemy && g.parentObject == null && Networked(g)))
        {
            // Items held by a player or an enemy, or parented to another object, were left out by
            // the filter above as not lying free.
            s.loose.Add(new LooseItem
            {
                id = grabbable.NetworkObjectId,
                position = grabbable.transform.position,
                rotation = grabbable.transform.rotation,
                floorYRot = grabbable.floorYRot
            });
        }

        // The tallies are copied straight from RoundManager, and Apply writes them back last.
        s.scrapCollected = rm.scrapCollectedInLevel;
        s.valueFound = rm.valueOfFoundScrapItems;
        s.totalScrapValue = rm.totalScrapValueInLevel;

        return s;
    }

    /// <summary>
    /// Spawned network objects only; Take filters with this so each recorded id can be resolved by
    /// Find on the client.
    /// </summary>
    private static bool Networked(NetworkBehaviour b) => b.NetworkObject != null && b.NetworkObject.IsSpawned;

    /// <summary>
    /// Strips the "(Clone)" suffix Unity adds to instances and matches what is left against the
    /// names in playerRagdolls: a body named "X(Clone)" matches the entry "X". No match gives 0,
    /// the first ragdoll.
    /// </summary>
    private static int DeathAnimation(DeadBodyInfo body)
    {
        var ragdolls = StartOfRound.Instance.playerRagdolls;
        var name = body.gameObject.name.Replace("(Clone)", "").Trim();
        var index = ragdolls.FindIndex(r => r != null && r.name == name);
        return index >= 0 ? index : 0;
    }

    // ----- Applying it ------------------------------------------------------

    internal void Apply()
    {
        // Runs on the late-joining client after Read. Each block looks up its objects by network
        // id and skips ids this client has not spawned, and each object is changed inside Safely,
        // so one failure loses only that object.
        var round = StartOfRound.Instance;
        var rm = RoundManager.Instance;
        TimeOfDay.Instance.globalTime = globalTime;

        // The joining client's own player is skipped below; its state is not taken from the host.
        var local = GameNetworkManager.Instance.localPlayerController;

        // Where each other player stands, and who has died.
        foreach (var ps in players)
        {
            // A slot outside this client's array gives null and is skipped.
            var player = ps.slot >= 0 && ps.slot < round.allPlayerScripts.Length ? round.allPlayerScripts[ps.slot] : null;
            if (player == null || player == local)
                continue;

            Safely($"catching up player {ps.slot}", () =>
            {
                player.isInsideFactory = ps.insideFactory;

                // Only living, controlled players are moved. serverPlayerPosition and
                // oldPlayerPosition are set to the new local position alongside the transform, so
                // all three agree on the new spot.
                if (!ps.dead && player.isPlayerControlled)
                {
                    player.isInElevator = ps.inElevator;
                    player.isInHangarShipRoom = ps.inShipRoom;
                    player.transform.position = ps.position;
                    player.serverPlayerPosition = player.transform.localPosition;
                    player.oldPlayerPosition = player.transform.localPosition;
                    var rotation = player.transform.eulerAngles;
                    player.transform.eulerAngles = new Vector3(rotation.x, ps.yaw, rotation.z);
                    // targetYRot is written by name through Traverse to match the new yaw.
                    Traverse.Create(player).Field<float>("targetYRot").Value = ps.yaw;
                }

                // A player already dead on this client is left alone, so no second body is
                // spawned.
                if (ps.dead && !player.isPlayerDead)
                {
                    if (ps.hasBody)
                    {
                        // The body is spawned at a temporary spot placed from the host's body position.
                        var bodySpot = new GameObject("LateLandingBodySpot").transform;
                        // The spot sits 1.32 below the recorded body position: bodyAt at height 10
                        // puts it at 8.68. It is destroyed once SpawnDeadBody has used it.
                        bodySpot.position = ps.bodyAt + Vector3.down * 1.32f;
                        player.SpawnDeadBody(ps.slot, Vector3.zero, ps.cause, player, ps.deathAnimation, null, bodySpot, default);
                        UnityEngine.Object.Destroy(bodySpot.gameObject);
                    }

                    // The model is hidden and the player marked dead and uncontrolled whether or
                    // not a body was spawned.
                    player.DisablePlayerModel(player.gameObject, false, false);
                    player.isPlayerDead = true;
                    player.isPlayerControlled = false;
                    player.causeOfDeath = (CauseOfDeath)ps.cause;
                }
            });
        }

        // The count of living players follows the deaths just applied.
        JoinMessageFix.RecountLiving(round);

        // Enemies, before the webs.
        foreach (var es in enemies)
        {
            // Enemies not spawned on this client are skipped.
            if (!Find<EnemyAI>(es.id, out var enemy))
                continue;

            Safely($"catching up {enemy.enemyType?.enemyName}", () =>
            {
                enemy.enemyHP = es.hp;
                enemy.stunNormalizedTimer = es.stun;
                Place(enemy, es.position);
                Face(enemy, es.yaw);

                // The type's own state goes in once before the behaviour state is set and once after.
                if (es.extra != null)
                    Safely($"catching up {enemy.enemyType?.enemyName}'s set-up", () => MonsterCatchUp.Apply(enemy, es.extra, early: true));

                // A dead enemy is killed only if it is still alive here; a living one has its
                // state switched only when the state differs, and a DressGirlAI never has its
                // state switched this way.
                if (es.dead && !enemy.isEnemyDead)
                    QuietKill(enemy);
                else if (!es.dead && enemy.currentBehaviourStateIndex != es.state && enemy is not DressGirlAI)
                    enemy.SwitchToBehaviourStateOnLocalClient(es.state);

                // The late pass is skipped for a dead enemy, though the early pass above still
                // ran.
                if (es.extra != null && !es.dead)
                    MonsterCatchUp.Apply(enemy, es.extra, early: false);
            });
        }

        // Webs are grouped by spider, so each spider's webs are cleared once and rebuilt together;
        // a spider with no entry in the snapshot, or one not spawned here, keeps whatever webs it
        // has.
        foreach (var group in webs.GroupBy(w => w.spider))
        {
            if (!Find<SandSpiderAI>(group.Key, out var spider))
                continue;

            Safely($"catching up spider webs", () =>
            {
                // The webs this client already has are replaced by the host's.
                foreach (var web in spider.webTraps.Where(w => w != null))
                    UnityEngine.Object.Destroy(web.transform.parent.gameObject);
                // Destroying the thread object removes each old web, and the list is cleared so it
                // holds no destroyed entries before the new webs are spawned.
                spider.webTraps.Clear();

                // Each of the host's webs is spawned through the spider's SpawnWebTrapClientRpc,
                // run by MoonRebuild.RunAsReceived.
                foreach (var web in group)
                    MoonRebuild.RunAsReceived(spider, () => spider.SpawnWebTrapClientRpc(web.start, web.end));
            });
        }

        // The breaker switches and the lights.
        Safely("catching up the power", () =>
        {
            var breaker = UnityEngine.Object.FindObjectOfType<BreakerBox>();
            if (hasBreaker && breaker != null)
            {
                // The loop stops at the shorter of the two lengths: with 5 switches here and 4 in
                // the snapshot, only the first 4 are set.
                for (var i = 0; i < breaker.breakerSwitches.Length && i < switches.Length; i++)
                {
                    breaker.breakerSwitches[i].GetComponent<AnimatedObjectTrigger>().boolValue = switches[i];
                    // Both the trigger's value and the animator's turnedLeft bool are set, so the
                    // state and the lever's look agree.
                    breaker.breakerSwitches[i].SetBool("turnedLeft", switches[i]);
                }

                breaker.leversSwitchedOff = leversOff;
                breaker.isPowerOn = powerOn;
            }

            rm.powerOffPermanently = powerOffPermanently;

            // Lights are on when there is no breaker or its power is on, and power is not off for
            // good. No breaker and not off for good gives on; a breaker with power off gives off.
            var lightsOn = (!hasBreaker || powerOn) && !powerOffPermanently;
            // The power-switch event and TurnOnAllLights both run with the same value, whatever
            // the client had before.
            rm.onPowerSwitch.Invoke(lightsOn);
            rm.TurnOnAllLights(lightsOn);
        });

        foreach (var ds in doors)
        {
            if (!Find<DoorLock>(ds.id, out var door))
                continue;

            Safely($"catching up a door", () =>
            {
                // Unlocked through the game's own handler.
                if (!ds.locked && door.isLocked)
                    door.UnlockDoor();

                // The opened state goes through the AnimatedObjectTrigger only when it differs,
                // then isDoorOpened is written to match. A door the host has locked is not locked
                // again here; only unlocking is applied.
                var trigger = door.GetComponent<AnimatedObjectTrigger>();
                if (trigger != null && trigger.boolValue != ds.opened)
                    trigger.SetBoolOnClientOnly(ds.opened);

                Traverse.Create(door).Field<bool>("isDoorOpened").Value = ds.opened;
            });
        }

        // The facility doors take the host's numbers.
        Safely("numbering the facility doors", () =>
        {
            // Teleports are keyed by network object id and behaviour id, the same pair Take
            // recorded. A duplicate pair makes ToDictionary throw, and Safely then skips all
            // renumbering.
            var doorsByIdentity = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>()
                .Where(Networked)
                .ToDictionary(t => (t.NetworkObjectId, t.NetworkBehaviourId));

            // Counts only teleports whose number actually changed; a snapshot matching the
            // client's numbering changes nothing below.
            var changed = 0;
            foreach (var es in entrances)
            {
                if (doorsByIdentity.TryGetValue((es.id, es.behaviour), out var door) && door.entranceId != es.entranceId)
                {
                    door.entranceId = es.entranceId;
                    changed++;
                }
            }

            // Once renumbered, every door looks up its exit anew.
            if (changed > 0)
            {
                foreach (var door in doorsByIdentity.Values)
                {
                    // Every teleport has exitScript and exitPointDoesntExist cleared, not only the
                    // renumbered ones, so no exit found under the old numbers is kept.
                    door.exitScript = null;
                    Traverse.Create(door).Field<bool>("exitPointDoesntExist").Value = false;
                }

                Plugin.Logger.LogInfo($"Renumbered {changed} facility doors to the host's numbers.");
            }
        });

        Safely("catching up big doors and traps", () =>
        {
            foreach (var (id, open) in bigDoors)
            {
                // SetDoorOpen is called for every big door found, whether or not its state
                // differs.
                if (Find<TerminalAccessibleObject>(id, out var gate))
                    gate.SetDoorOpen(open);
            }

            foreach (var (id, on) in turrets)
            {
                // A turret already in the host's state is skipped; otherwise both the flag and the
                // animator's turretActive bool are set.
                if (!Find<Turret>(id, out var turret) || turret.turretActive == on)
                    continue;
                turret.turretActive = on;
                turret.turretAnimator.SetBool("turretActive", on);
            }

            foreach (var (id, armed, exploded) in mines)
            {
                if (!Find<Landmine>(id, out var mine))
                    continue;

                // A mine the host saw explode is put in its detonated state.
                mine.ToggleMineEnabledLocalClient(armed);
                if (exploded && !mine.hasExploded)
                {
                    mine.hasExploded = true;
                    mine.mineAnimator.SetTrigger("detonate");
                }
            }

            foreach (var (id, on) in spikes)
            {
                // Only the trapActive flag is set; nothing else on the trap is touched.
                if (Find<SpikeRoofTrap>(id, out var spike))
                    spike.trapActive = on;
            }
        });

        // Scrap values, looks and where each piece is.
        foreach (var ss in scrap)
        {
            if (!Find<GrabbableObject>(ss.id, out var grabbable))
                continue;

            Safely($"catching up {(grabbable.itemProperties != null ? grabbable.itemProperties.itemName : grabbable.name)}", () =>
            {
                // The host's value is applied through SetScrapValue.
                grabbable.SetScrapValue(ss.value);

                // Variant indexes are applied only within the array's bounds, so -1 from Take
                // leaves the client's mesh or material as it is.
                if (ss.mesh >= 0 && ss.mesh < grabbable.itemProperties.meshVariants.Length)
                    grabbable.GetComponent<MeshFilter>().mesh = grabbable.itemProperties.meshVariants[ss.mesh];
                if (ss.material >= 0 && ss.material < grabbable.itemProperties.materialVariants.Length)
                    grabbable.GetComponent<MeshRenderer>().sharedMaterial = grabbable.itemProperties.materialVariants[ss.material];

                grabbable.isInFactory = ss.inFactory;
                grabbable.isInShipRoom = ss.inShipRoom;
                grabbable.isInElevator = ss.inElevator;
                grabbable.scrapPersistedThroughRounds = ss.persisted;

                // A radar icon is made only for scrap that did not persist from earlier rounds,
                // has none yet and is not held, and only when the map props container exists; it
                // is parented under that container.
                if (!ss.persisted && grabbable.radarIcon == null && rm.mapPropsContainer != null && !grabbable.isHeld)
                    grabbable.radarIcon = UnityEngine.Object.Instantiate(round.itemRadarIconPrefab, rm.mapPropsContainer.transform).transform;
            });
        }

        foreach (var li in loose)
        {
            if (!Find<GrabbableObject>(li.id, out var grabbable))
                continue;
            // Checked again on this client: an item held or parented here is not moved, even
            // though the host saw it free.
            if (grabbable.isHeld || grabbable.isHeldByEnemy || grabbable.parentObject != null)
                continue;

            Safely("placing an item", () =>
            {
                // After the move, targetFloorPosition and startFallingPosition both take the new
                // local position, and fallTime 1 with hasHitGround and reachedFloorTarget marks
                // the fall as finished at the placed spot.
                grabbable.transform.SetPositionAndRotation(li.position, li.rotation);
                grabbable.targetFloorPosition = grabbable.transform.localPosition;
                grabbable.startFallingPosition = grabbable.transform.localPosition;
                grabbable.floorYRot = li.floorYRot;
                grabbable.fallTime = 1f;
                grabbable.hasHitGround = true;
                grabbable.reachedFloorTarget = true;
            });
        }

        // The tallies are written after all the scrap and item loops.
        rm.scrapCollectedInLevel = scrapCollected;
        rm.valueOfFoundScrapItems = valueFound;
        rm.totalScrapValueInLevel = totalScrapValue;
    }

    /// <summary>
    /// An enemy whose agent is enabled and on the NavMesh is moved with Warp, which moves the agent
    /// along with the transform; any other enemy is moved by its transform alone.
    /// </summary>
    private static void Place(EnemyAI enemy, Vector3 position)
    {
        if (enemy.agent != null && enemy.agent.enabled && enemy.agent.isOnNavMesh)
            enemy.agent.Warp(position);
        else
            enemy.transform.position = position;

        // The server position follows, so the enemy is not steered back to where it was.
        enemy.serverPosition = position;
    }

    /// <summary>
    /// Only yaw changes; pitch and roll are kept. targetYRotation and previousYRotation take the
    /// same yaw by name through Traverse.
    /// </summary>
    private static void Face(EnemyAI enemy, float yaw)
    {
        var rotation = enemy.transform.eulerAngles;
        enemy.transform.eulerAngles = new Vector3(rotation.x, yaw, rotation.z);

        var t = Traverse.Create(enemy);
        t.Field<float>("targetYRotation").Value = yaw;
        t.Field<float>("previousYRotation").Value = yaw;
    }

    // ----- Quiet deaths -----------------------------------------------------

    // Kills an enemy the host has already seen die, with its death sounds stopped. A butler is put
    // straight into the end of its death animation.
    private static void QuietKill(EnemyAI enemy)
    {
        // The startedButlerDeathAnimation flag and the animator are set before KillEnemy runs.
        if (enemy is ButlerEnemyAI butler)
        {
            Traverse.Create(butler).Field<bool>("startedButlerDeathAnimation").Value = true;
            enemy.creatureAnimator.SetTrigger("Popping");
            enemy.creatureAnimator.SetLayerWeight(1, 0f);
            enemy.creatureAnimator.SetBool("popFinish", true);
        }

        // A cadaver bloom's victim keeps the body it had; one the death step puts in its place is
        // destroyed.
        PlayerControllerB burst = enemy is CadaverBloomAI b ? b.burstPlayer : null;
        // The burst player's body is captured before KillEnemy, so it can be compared with
        // whatever body the player has afterwards.
        var body = burst != null ? burst.deadBody : null;

        enemy.KillEnemy();

        if (burst != null && body != null && burst.deadBody != body)
        {
            UnityEngine.Object.Destroy(burst.deadBody.gameObject);
            burst.deadBody = body;
        }

        // Sounds are stopped after KillEnemy, so any it has started are cut off.
        if (enemy.creatureSFX != null)
            enemy.creatureSFX.Stop();
        if (enemy.creatureVoice != null)
            enemy.creatureVoice.Stop();

        // AccessTools.Method returns null when the enemy's type has no such method, and the
        // null-conditional call then does nothing; the method is invoked with no arguments.
        AccessTools.Method(enemy.GetType(), DiedBeforeHook)?.Invoke(enemy, null);
    }

    // ----- Serialisation ----------------------------------------------------

    // One assembly, both ends, so the field order is the contract and there is nothing to drift.

    internal static void Safely(string what, Action action)
    {
        // An exception thrown partway through the action is caught too, and any changes made
        // before it stay in place.
        try
        {
            action();
        }
        catch (Exception e)
        {
            // One piece of the world that cannot be rebuilt is one wall left standing, not a client
            // that refuses to start the round: the rest of what the host had is still the truth.
            Plugin.Logger.LogWarning($"Skipped {what}: {e}");
        }
    }

    /// <summary>
    /// Looks the id up in the client's spawned objects and takes the first T on that object or its
    /// children. An unknown id, or one with no such component, gives false and a null out value.
    /// </summary>
    private static bool Find<T>(ulong id, out T found) where T : Component
    {
        found = null;
        if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var spawned))
        {
            found = spawned.GetComponentInChildren<T>();
            return found != null;
        }
        return false;
    }

    internal void Write(FastBufferWriter w)
    {
        // Field order here is the format: Read must read the same types in the same order. Player
        // fields go out in a different order from the struct's declaration, position and yaw
        // before inElevator and inShipRoom.
        w.WriteValueSafe(globalTime);

        w.WriteValueSafe(players.Count);
        foreach (var p in players)
        {
            w.WriteValueSafe(p.slot);
            w.WriteValueSafe(p.dead);
            w.WriteValueSafe(p.insideFactory);
            w.WriteValueSafe(p.hasBody);
            w.WriteValueSafe(p.cause);
            w.WriteValueSafe(p.deathAnimation);
            w.WriteValueSafe(p.bodyAt);
            w.WriteValueSafe(p.position);
            w.WriteValueSafe(p.yaw);
            w.WriteValueSafe(p.inElevator);
            w.WriteValueSafe(p.inShipRoom);
        }

        w.WriteValueSafe(enemies.Count);
        foreach (var e in enemies)
        {
            w.WriteValueSafe(e.id);
            w.WriteValueSafe(e.dead);
            w.WriteValueSafe(e.hp);
            w.WriteValueSafe(e.state);
            w.WriteValueSafe(e.stun);
            w.WriteValueSafe(e.yaw);
            w.WriteValueSafe(e.position);

            // An absent extra is sent as false alone; a present one as true followed by the byte
            // array.
            var hasExtra = e.extra != null;
            w.WriteValueSafe(hasExtra);
            if (hasExtra)
                w.WriteValueSafe(e.extra);
        }

        w.WriteValueSafe(webs.Count);
        foreach (var x in webs)
        {
            w.WriteValueSafe(x.spider);
            w.WriteValueSafe(x.start);
            w.WriteValueSafe(x.end);
        }

        w.WriteValueSafe(doors.Count);
        foreach (var d in doors)
        {
            w.WriteValueSafe(d.id);
            w.WriteValueSafe(d.locked);
            w.WriteValueSafe(d.opened);
        }

        w.WriteValueSafe(entrances.Count);
        foreach (var e in entrances)
        {
            w.WriteValueSafe(e.id);
            w.WriteValueSafe(e.behaviour);
            w.WriteValueSafe(e.entranceId);
        }

        // bigDoors and turrets go through WritePairs; mines carry a third value, so they are
        // written inline.
        WritePairs(w, bigDoors);
        WritePairs(w, turrets);

        w.WriteValueSafe(mines.Count);
        foreach (var (id, armed, exploded) in mines)
        {
            w.WriteValueSafe(id);
            w.WriteValueSafe(armed);
            w.WriteValueSafe(exploded);
        }

        WritePairs(w, spikes);

        // The breaker fields are written whether or not a breaker exists, with switches sent as an
        // array.
        w.WriteValueSafe(hasBreaker);
        w.WriteValueSafe(powerOn);
        w.WriteValueSafe(powerOffPermanently);
        w.WriteValueSafe(leversOff);
        w.WriteValueSafe(switches);

        w.WriteValueSafe(scrap.Count);
        foreach (var s in scrap)
        {
            w.WriteValueSafe(s.id);
            w.WriteValueSafe(s.value);
            w.WriteValueSafe(s.mesh);
            w.WriteValueSafe(s.material);
            w.WriteValueSafe(s.inFactory);
            w.WriteValueSafe(s.inShipRoom);
            w.WriteValueSafe(s.inElevator);
            w.WriteValueSafe(s.persisted);
        }
        w.WriteValueSafe(loose.Count);
        foreach (var l in loose)
        {
            w.WriteValueSafe(l.id);
            w.WriteValueSafe(l.position);
            w.WriteValueSafe(l.rotation);
            w.WriteValueSafe(l.floorYRot);
        }

        w.WriteValueSafe(scrapCollected);
        w.WriteValueSafe(valueFound);
        w.WriteValueSafe(totalScrapValue);
    }

    internal static MoonSnapshot Read(FastBufferReader r)
    {
        // Rebuilds a snapshot by reading exactly what Write wrote, in the same order. Each list is
        // read as a count then that many entries, and a count of 0 leaves the list empty.
        var snapshot = new MoonSnapshot();

        r.ReadValueSafe(out snapshot.globalTime);

        r.ReadValueSafe(out int count);
        for (var i = 0; i < count; i++)
        {
            // Fields of the local struct are filled through out arguments before the copy is added
            // to the list.
            var p = new PlayerState();
            r.ReadValueSafe(out p.slot);
            r.ReadValueSafe(out p.dead);
            r.ReadValueSafe(out p.insideFactory);
            r.ReadValueSafe(out p.hasBody);
            r.ReadValueSafe(out p.cause);
            r.ReadValueSafe(out p.deathAnimation);
            r.ReadValueSafe(out p.bodyAt);
            r.ReadValueSafe(out p.position);
            r.ReadValueSafe(out p.yaw);
            r.ReadValueSafe(out p.inElevator);
            r.ReadValueSafe(out p.inShipRoom);
            snapshot.players.Add(p);
        }

        r.ReadValueSafe(out count);
        for (var i = 0; i < count; i++)
        {
            var e = new EnemyState();
            r.ReadValueSafe(out e.id);
            r.ReadValueSafe(out e.dead);
            r.ReadValueSafe(out e.hp);
            r.ReadValueSafe(out e.state);
            r.ReadValueSafe(out e.stun);
            r.ReadValueSafe(out e.yaw);
            r.ReadValueSafe(out e.position);
            // A false flag leaves extra null, which Apply takes as a kind with nothing of its own.
            r.ReadValueSafe(out bool hasExtra);
            if (hasExtra)
            {
                r.ReadValueSafe(out byte[] extra);
                e.extra = extra;
            }
            snapshot.enemies.Add(e);
        }

        r.ReadValueSafe(out count);
        for (var i = 0; i < count; i++)
        {
            var w = new WebState();
            r.ReadValueSafe(out w.spider);
            r.ReadValueSafe(out w.start);
            r.ReadValueSafe(out w.end);
            snapshot.webs.Add(w);
        }

        r.ReadValueSafe(out count);
        for (var i = 0; i < count; i++)
        {
            var d = new DoorState();
            r.ReadValueSafe(out d.id);
            r.ReadValueSafe(out d.locked);
            r.ReadValueSafe(out d.opened);
            snapshot.doors.Add(d);
        }

        r.ReadValueSafe(out count);
        for (var i = 0; i < count; i++)
        {
            var e = new EntranceState();
            r.ReadValueSafe(out e.id);
            r.ReadValueSafe(out e.behaviour);
            r.ReadValueSafe(out e.entranceId);
            snapshot.entrances.Add(e);
        }

        // These must stay in step with Write: big doors, then turrets, then mines, then spikes.
        snapshot.bigDoors = ReadPairs(r);
        snapshot.turrets = ReadPairs(r);

        r.ReadValueSafe(out count);
        for (var i = 0; i < count; i++)
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out bool armed);
            r.ReadValueSafe(out bool exploded);
            snapshot.mines.Add((id, armed, exploded));
        }

        snapshot.spikes = ReadPairs(r);

        r.ReadValueSafe(out snapshot.hasBreaker);
        r.ReadValueSafe(out snapshot.powerOn);
        r.ReadValueSafe(out snapshot.powerOffPermanently);
        r.ReadValueSafe(out snapshot.leversOff);
        // Replaces the empty default array with the host's.
        r.ReadValueSafe(out snapshot.switches);

        r.ReadValueSafe(out count);
        for (var i = 0; i < count; i++)
        {
            var s = new ScrapState();
            r.ReadValueSafe(out s.id);
            r.ReadValueSafe(out s.value);
            r.ReadValueSafe(out s.mesh);
            r.ReadValueSafe(out s.material);
            r.ReadValueSafe(out s.inFactory);
            r.ReadValueSafe(out s.inShipRoom);
            r.ReadValueSafe(out s.inElevator);
            r.ReadValueSafe(out s.persisted);
            snapshot.scrap.Add(s);
        }
        r.ReadValueSafe(out count);
        for (var i = 0; i < count; i++)
        {
            var l = new LooseItem();
            r.ReadValueSafe(out l.id);
            r.ReadValueSafe(out l.position);
            r.ReadValueSafe(out l.rotation);
            r.ReadValueSafe(out l.floorYRot);
            snapshot.loose.Add(l);
        }

        r.ReadValueSafe(out snapshot.scrapCollected);
        r.ReadValueSafe(out snapshot.valueFound);
        r.ReadValueSafe(out snapshot.totalScrapValue);

        return snapshot;
    }

    /// <summary>
    /// Writes the count, then each id and flag; ReadPairs reads the same layout back.
    /// </summary>
    private static void WritePairs(FastBufferWriter w, List<(ulong id, bool on)> pairs)
    {
        w.WriteValueSafe(pairs.Count);
        foreach (var (id, on) in pairs)
        {
            w.WriteValueSafe(id);
            w.WriteValueSafe(on);
        }
    }

    private static List<(ulong id, bool on)> ReadPairs(FastBufferReader r)
    {
        r.ReadValueSafe(out int count);
        // The list is sized to the count read, before it is filled.
        var pairs = new List<(ulong id, bool on)>(count);
        for (var i = 0; i < count; i++)
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out bool on);
            pairs.Add((id, on));
        }
        return pairs;
    }
}
