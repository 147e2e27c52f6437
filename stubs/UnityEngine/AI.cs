// Stand-in for the engine's navigation: SamplePosition finds the point itself, and an agent moves
// straight toward its destination at its speed each frame, facing the way it goes.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }

        public bool hit { get; set; }
    }

    public enum NavMeshPathStatus
    {
        PathComplete,
        PathPartial,
        PathInvalid,
    }

    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];

        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // With no obstacles, the path is the straight line.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, hit = true };
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        private static readonly List<NavMeshAgent> agents = new List<NavMeshAgent>();
        private Vector3 destinationValue;

        public NavMeshAgent()
        {
            agents.Add(this);
        }

        public float speed { get; set; } = 3.5f;

        public float stoppingDistance { get; set; }

        /// <summary>
        /// Acceleration and angularSpeed are kept but never read, because StepAll moves at full
        /// speed from the first frame and turns at once, unlike Unity's agent.
        /// </summary>
        public float acceleration { get; set; } = 8f;

        public float angularSpeed { get; set; } = 120f;

        public Vector3 velocity { get; set; }

        /// <summary>
        /// Unity reports whether the agent stands on a navmesh, but here any active, enabled agent
        /// counts as on one.
        /// </summary>
        public bool isOnNavMesh => isActiveAndEnabled;

        public bool pathPending => false;

        public bool hasPath { get; private set; }

        public bool SetDestination(Vector3 target)
        {
            destinationValue = target;
            hasPath = isOnNavMesh;
            return hasPath;
        }

        public void ResetPath()
        {
            hasPath = false;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            hasPath = false;
            return true;
        }

        // Each frame, every agent with a path walks straight along it.
        internal static void StepAll(float dt)
        {
            agents.RemoveAll(a => a.destroyed);
            foreach (NavMeshAgent agent in agents.ToArray())
            {
                if (!agent.isActiveAndEnabled || !agent.hasPath)
                {
                    continue;
                }
                Vector3 from = agent.transform.position;
                Vector3 to = Vector3.MoveTowards(from, agent.destinationValue, agent.speed * dt);
                agent.transform.position = to;
                agent.velocity = (to - from) / dt;
                Vector3 heading = new Vector3(to.x - from.x, 0f, to.z - from.z);
                if (heading.sqrMagnitude > 1E-08f)
                {
                    // The agent turns to face where it walks.
                    agent.transform.rotation = Quaternion.LookRotation(heading);
                }
                if (Vector3.Distance(to, agent.destinationValue) <= Mathf.Max(agent.stoppingDistance, 0.01f))
                {
                    agent.hasPath = false;
                    agent.velocity = Vector3.zero;
                }
            }
        }
    }
}
