using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ExtraHeads;

[HarmonyPatch]
internal static class PlayerSlots {
    // Every networked object a player is built from carries a hash its replica is
    // found by. A slot the game never made is given one from a range of its own.
    private const uint HashBase = 0x4548_0000;
    private const uint HashStride = 32;

    // Keeps the spawn spots apart without pushing anyone off the ship's floor.
    private const float SpawnSpacing = 0.7f;

    private static readonly AccessTools.FieldRef<NetworkObject, uint> GlobalHash =
        AccessTools.FieldRefAccess<NetworkObject, uint>("GlobalObjectIdHash");

    private static readonly AccessTools.FieldRef<PlayerControllerB, Collider[]> NearByPlayers =
        AccessTools.FieldRefAccess<PlayerControllerB, Collider[]>("nearByPlayers");

    // Once the scene's placed objects are known, copies of the last player are added
    // for every slot beyond the game's own and registered so clients can find them.
    [HarmonyPatch(typeof(NetworkSceneManager), "PopulateScenePlacedObjects")]
    [HarmonyPostfix]
    private static void AddExtraPlayers(
            Dictionary<uint, Dictionary<int, NetworkObject>> ___ScenePlacedObjects) {
        StartOfRound round = StartOfRound.Instance;
        // Does nothing once the arrays already reach Slots, so running again adds no second set of
        // bodies.
        if (round == null || round.allPlayerObjects.Length >= LobbySize.Slots) return;

        int old = round.allPlayerObjects.Length;
        int wanted = LobbySize.Slots;

        // The last existing body is the template, so at least one body must already exist.
        GameObject template = round.allPlayerObjects[old - 1];
        // The four arrays grow together so every slot index is valid in each of them.
        Array.Resize(ref round.allPlayerObjects, wanted);
        Array.Resize(ref round.allPlayerScripts, wanted);
        Array.Resize(ref round.gameStats.allPlayerStats, wanted);
        Array.Resize(ref round.playerSpawnPositions, wanted);

        for (int clientId = old; clientId < wanted; clientId++) {
            GameObject body = UnityEngine.Object.Instantiate(template, template.transform.parent);
            body.name = $"Player ({clientId})";

            NetworkObject[] objects = body.GetComponentsInChildren<NetworkObject>(true);
            for (int j = 0; j < objects.Length; j++) {
                // Each body gets a block of HashStride hashes, so a body with more than 32
                // networked objects would run into the next slot's block. Example: slot 5, third
                // object gives HashBase + 5 * 32 + 2 = HashBase + 162.
                uint hash = (uint)(HashBase + clientId * HashStride + j);
                // The hash is set before registering so the dictionary key matches the object's
                // own hash.
                GlobalHash(objects[j]) = hash;

                int scene = objects[j].gameObject.scene.handle;
                // Registered by hash, then by scene handle. A hash already known in another scene
                // keeps that entry.
                if (!___ScenePlacedObjects.TryGetValue(hash, out Dictionary<int, NetworkObject> byScene))
                    ___ScenePlacedObjects[hash] = byScene = new Dictionary<int, NetworkObject>();
                byScene[scene] = objects[j];
            }

            PlayerControllerB script = body.GetComponentInChildren<PlayerControllerB>();
            script.playerClientId = (ulong)clientId;
            script.playerUsername = $"Player #{clientId}";
            script.isPlayerControlled = false;
            script.isPlayerDead = false;

            // New bodies start at the game's not-spawned position rather than inside the ship.
            script.TeleportPlayer(round.notSpawnedPosition.position);

            round.allPlayerObjects[clientId] = body;
            round.allPlayerScripts[clientId] = script;
            round.gameStats.allPlayerStats[clientId] = new PlayerStats();

            // Called after the resize. It reads only the first four entries, which keep their
            // original spots.
            round.playerSpawnPositions[clientId] = ExtraSpawnSpot(round, clientId);
            round.mapScreen.radarTargets.Add(
                    new TransformAndName(script.transform, script.playerUsername, false));
        }

        Plugin.Logger.LogInfo($"Player slots {old} -> {wanted}.");
    }

    // A little to the side of one of the four vanilla spawn spots, kept inside the
    // ship's inner room.
    private static Transform ExtraSpawnSpot(StartOfRound round, int slot) {
        Transform anchor = round.playerSpawnPositions[slot % LobbySize.Vanilla];
        int step = (slot - LobbySize.Vanilla) / LobbySize.Vanilla;
        // Slots cycle over the four anchors and alternate sides, moving further out every two
        // rounds. Slot 4 gives anchor 0 at +0.7, slot 8 anchor 0 at -0.7, slot 12 anchor 0 at
        // +1.4.
        float side = (step % 2 == 0 ? 1f : -1f) * SpawnSpacing * (step / 2 + 1);

        Vector3 wanted = anchor.position + anchor.right * side;
        Vector3 inside = round.shipInnerRoomBounds.bounds.ClosestPoint(wanted);

        Transform spot = new GameObject($"ExtraHeads spawn {slot}").transform;
        spot.SetParent(anchor.parent, worldPositionStays: true);
        // The height comes from the anchor, not from the clamped point, so the spot stays at floor
        // level.
        spot.SetPositionAndRotation(new Vector3(inside.x, anchor.position.y, inside.z),
                                    anchor.rotation);
        return spot;
    }

    // Gives nearByPlayers room for every slot in an expanded lobby.
    [HarmonyPatch(typeof(PlayerControllerB), "Start")]
    [HarmonyPostfix]
    private static void RoomForEveryone(PlayerControllerB __instance) {
        // Vanilla lobbies keep the game's own array.
        if (LobbySize.Expanded)
            NearByPlayers(__instance) = new Collider[LobbySize.Slots];
    }

    // In an expanded lobby, nearness is measured against every controlled player,
    // skipping empty slots.
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.NearOtherPlayers))]
    [HarmonyPrefix]
    private static bool SkipEmptySlots(PlayerControllerB __instance, float checkRadius,
                                       ref bool __result) {
        if (!LobbySize.Expanded) return true;

        // Starts false, so a missing or empty player list yields false. Returning false means the
        // game's own method never runs.
        __result = false;
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null) return false;

        float radiusSq = checkRadius * checkRadius;
        foreach (PlayerControllerB other in players) {
            // Empty and uncontrolled slots can never count as near.
            if (other == null || other == __instance || !other.isPlayerControlled) continue;
            // Comparing squared distances avoids a square root. A player exactly at the radius is
            // not near.
            if ((__instance.transform.position - other.transform.position).sqrMagnitude < radiusSq) {
                __result = true;
                break;
            }
        }

        return false;
    }

    // A slot without a spawn position falls back to just above the first one.
    [HarmonyPatch(typeof(StartOfRound), "GetPlayerSpawnPosition")]
    [HarmonyFinalizer]
    private static Exception SpawnFallback(Exception __exception, StartOfRound __instance,
                                           ref Vector3 __result) {
        // Only an index error in an expanded lobby is absorbed. Any other exception is rethrown
        // unchanged.
        if (__exception is IndexOutOfRangeException && LobbySize.Expanded) {
            __result = __instance.playerSpawnPositions[0].position + Vector3.up * 0.5f;
            return null;
        }

        return __exception;
    }
}
