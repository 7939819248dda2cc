// Stand-in for UnityEngine.AI.NavMeshAgent: placed on the NavMesh when enabled, follows its path at its speed each frame.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Behaviour
    {
        static readonly List<NavMeshAgent> agents = new List<NavMeshAgent>();

        static NavMeshAgent()
        {
            StandIn.Loop.AfterUpdate += () => { foreach (NavMeshAgent agent in agents.ToArray()) agent.Tick(Time.deltaTime); };
            StandIn.Loop.Resetting += agents.Clear;
        }

        bool placed, stopped;
        Vector3 simulated, written, target, velocityValue;
        Vector3? pushed;
        readonly List<Vector3> corners = new List<Vector3>();
        NavMeshPathStatus status = NavMeshPathStatus.PathComplete;

        public int agentTypeID { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;

        public bool isOnNavMesh => placed && isActiveAndEnabled;
        /// <summary>
        /// In this stub pathPending is always false because SetDestination finds the whole path at
        /// once. Unity computes paths asynchronously, so pathPending can be true for a while after
        /// SetDestination.
        /// </summary>
        public bool pathPending => false;
        public bool hasPath => isOnNavMesh && corners.Count > 0;
        public NavMeshPathStatus pathStatus => status;
        public Vector3 destination { get => target; set => SetDestination(value); }

        public bool isStopped
        {
            get => Placed("isStopped") && stopped;
            set { if (Placed("isStopped")) stopped = value; }
        }

        public float remainingDistance
        {
            get
            {
                if (!Placed("GetRemainingDistance")) return float.PositiveInfinity;
                float length = 0f;
                Vector3 from = simulated;
                foreach (Vector3 corner in corners) { length += Vector3.Distance(from, corner); from = corner; }
                return length;
            }
        }

        public Vector3 velocity { get => isOnNavMesh ? velocityValue : Vector3.zero; set => pushed = value; }

        public Vector3 nextPosition
        {
            get => isOnNavMesh ? simulated : transform.position - Vector3.up * baseOffset;
            set
            {
                if (isOnNavMesh && NavMesh.Map(value, Filter, out Vector3 p)) { simulated = p; if (updatePosition) Write(); }
            }
        }

        NavMeshQueryFilter Filter => new NavMeshQueryFilter { agentTypeID = agentTypeID, areaMask = areaMask };
        Vector3 Feet => transform.position - Vector3.up * baseOffset;

        bool Placed(string call)
        {
            if (isOnNavMesh) return true;
            Debug.LogError("\"" + call + "\" can only be called on an active agent that has been placed on a NavMesh.");
            return false;
        }

        public bool SetDestination(Vector3 target)
        {
            if (!Placed("SetDestination")) return false;
            var found = new List<Vector3>();
            NavMeshPathStatus result = NavMesh.FindPath(simulated, target, Filter, found);
            if (result == NavMeshPathStatus.PathInvalid) return false;
            status = result;
            this.target = found[found.Count - 1];
            corners.Clear();
            corners.AddRange(found.GetRange(1, found.Count - 1));
            return true;
        }

        public void ResetPath()
        {
            if (!Placed("ResetPath")) return;
            corners.Clear();
            status = NavMeshPathStatus.PathComplete;
        }

        public bool Warp(Vector3 newPosition)
        {
            if (!isActiveAndEnabled || !NavMesh.Map(newPosition, Filter, out Vector3 p)) return false;
            placed = true;
            simulated = target = p;
            corners.Clear();
            status = NavMeshPathStatus.PathComplete;
            velocityValue = Vector3.zero;
            pushed = null;
            Write();
            return true;
        }

        internal override void EngineEnable()
        {
            agents.Add(this);
            corners.Clear();
            stopped = false;
            status = NavMeshPathStatus.PathComplete;
            velocityValue = Vector3.zero;
            pushed = null;
            placed = NavMesh.Map(Feet, Filter, out simulated);
            target = simulated;
            if (placed) Write();
            else Debug.LogWarning("Failed to create agent because it is not close enough to the NavMesh");
        }

        internal override void EngineDisable()
        {
            agents.Remove(this);
            placed = false;
            corners.Clear();
            velocityValue = Vector3.zero;
        }

        /// <summary>Agents whose ground is no longer loaded leave the NavMesh.</summary>
        internal static void NavMeshChanged()
        {
            foreach (NavMeshAgent agent in agents)
                if (agent.placed && !NavMesh.Map(agent.simulated, agent.Filter, out _))
                {
                    agent.placed = false;
                    agent.corners.Clear();
                    agent.velocityValue = Vector3.zero;
                }
        }

        void Write()
        {
            transform.position = simulated + Vector3.up * baseOffset;
            written = transform.position;
        }

        void Tick(float dt)
        {
            if (!isOnNavMesh) return;
            // A transform moved by a script takes the agent along when it stays over the NavMesh; otherwise it is pulled back.
            if (updatePosition && (transform.position - written).sqrMagnitude > 1e-10f && NavMesh.Map(Feet, Filter, out Vector3 moved))
            {
                simulated = moved;
                if (corners.Count > 0 && !SetDestination(target)) corners.Clear();
            }
            if (dt <= 0f) { if (updatePosition) Write(); return; }

            Vector3 start = simulated;
            if (pushed.HasValue)
            {
                if (NavMesh.Map(simulated + pushed.Value * dt, Filter, out Vector3 p)) simulated = p;
                pushed = null;
            }
            else if (corners.Count > 0 && !stopped)
            {
                // The agent moves at full speed from the first frame and stops dead at
                // stoppingDistance. It never steers around other agents. Unity's agent speeds up
                // and slows down by acceleration and autoBraking, and it avoids other agents.
                float step = Mathf.Min(speed * dt, remainingDistance - stoppingDistance);
                while (step > 0f && corners.Count > 0)
                {
                    float d = Vector3.Distance(simulated, corners[0]);
                    if (d <= step) { simulated = corners[0]; corners.RemoveAt(0); step -= d; }
                    else { simulated += (corners[0] - simulated) * (step / d); step = 0f; }
                }
            }
            velocityValue = (simulated - start) / dt;
            if (updatePosition) Write();

            var heading = new Vector3(velocityValue.x, 0f, velocityValue.z);
            if (updateRotation && heading.sqrMagnitude > 1e-8f)
            {
                Quaternion goal = Quaternion.LookRotation(heading);
                float angle = Quaternion.Angle(transform.rotation, goal);
                transform.rotation = angle <= angularSpeed * dt ? goal : Quaternion.Slerp(transform.rotation, goal, angularSpeed * dt / angle);
            }
        }
    }
}
