// Stand-in for the game's player controller: the members the parts use, with their plain vanilla effects.
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public string playerUsername = "Player";
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public int health = 100;
        public CauseOfDeath causeOfDeath;

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0,
            Vector3 positionOffset = default, bool setOverrideDropItems = false)
        {
            if (isPlayerDead || !isPlayerControlled)
            {
                return;
            }
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            StartOfRound.Instance.PlayerDied();
        }
    }
}
