namespace SeldeTor
{
    /// <summary>
    /// Moves the cat with Unity's navmesh.  Unreachable goals are rejected, and recalculation is
    /// throttled so the cat never has to choose a new path every frame.
    /// </summary>
    [UnityEngine.RequireComponent(typeof(UnityEngine.AI.NavMeshAgent))]
    public sealed class CatMovement : UnityEngine.MonoBehaviour
    {
        [UnityEngine.SerializeField] private float routineSpeed = .65f;
        [UnityEngine.SerializeField] private float chaseSpeed = .74f;
        private UnityEngine.AI.NavMeshAgent agent;
        private UnityEngine.Vector3 lastGoal;
        private float nextRepath;
        private bool lastReachable;
        private UnityEngine.AI.NavMeshPath path;
        private CatGarlandAttack garlandAttack;

        public UnityEngine.AI.NavMeshAgent Agent => agent;
        /// <summary>
        /// Also true with no path at all. The extra .015 absorbs agents that stop just outside
        /// stoppingDistance.
        /// </summary>
        public bool Arrived =>
            agent.isOnNavMesh && !agent.pathPending &&
            (!agent.hasPath || agent.remainingDistance <= agent.stoppingDistance + .015f);

        private void Awake()
        {
            agent = GetComponent<UnityEngine.AI.NavMeshAgent>();
            path = new UnityEngine.AI.NavMeshPath();
            garlandAttack = GetComponent<CatGarlandAttack>();
        }

        /// <summary>Validates a scripted routine against both floor and body terrain.</summary>
        public bool IsScriptedBodySegmentClear(UnityEngine.Vector3 from, UnityEngine.Vector3 to)
        {
            return garlandAttack && garlandAttack.CanTraverseBodySegment(from, to);
        }

        /// <summary>Moves a pause/cutscene setup safely through garland crossings one short segment at a time.</summary>
        public bool TryScriptedBodyMove(UnityEngine.Vector3 point)
        {
            // Each scripted step must pass the body check from the current position, so long moves
            // have to be split into short segments.
            if (!IsScriptedBodySegmentClear(transform.position, point)) return false;
            if (agent.enabled)
            {
                Stop();
                // The agent is disabled so it cannot pull the transform back onto the navmesh
                // during scripted positioning.
                agent.enabled = false;
            }
            transform.position = point;
            return true;
        }

        /// <summary>
        /// Returns a scripted cat to the floor navigation system. An ordinary Warp is rejected
        /// when a garland crossing makes the sampled floor point disconnected from its body.
        /// </summary>
        public bool TryResumeScriptedNavigation(UnityEngine.Vector3 floorPoint, float maxSnap = .04f)
        {
            var filter = new UnityEngine.AI.NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
            // The snap radius is clamped to .005–.08. The sample must land within it, and so must
            // its distance from the cat, so the cat never teleports far.
            if (!UnityEngine.AI.NavMesh.SamplePosition(floorPoint, out var hit, UnityEngine.Mathf.Clamp(maxSnap, .005f, .08f), filter)
                || UnityEngine.Vector3.Distance(hit.position, transform.position) > UnityEngine.Mathf.Clamp(maxSnap, .005f, .08f)
                || !IsScriptedBodySegmentClear(transform.position, hit.position)) return false;
            transform.position = hit.position;
            agent.enabled = true;
            // If enabling the agent does not place it on the navmesh, the cat stays in scripted
            // mode with the agent off.
            if (!agent.isOnNavMesh)
            {
                agent.enabled = false;
                return false;
            }
            agent.Warp(hit.position);
            // Clearing nextRepath makes the next GoTo query a fresh path instead of returning the
            // cached result.
            Stop(); nextRepath = 0f;
            return true;
        }

        public void SetPaused(bool paused) { if (agent.isOnNavMesh) agent.isStopped = paused; }

        public bool GoTo(UnityEngine.Vector3 point, bool chasing = false)
        {
            if (!agent.isOnNavMesh) return false;
            agent.speed = chasing ? chaseSpeed : routineSpeed;
            agent.isStopped = false;
            // Within .15 s of the last query, a goal that moved under .05 units (sqrt of .0025)
            // returns the cached answer without a navmesh query.
            if (UnityEngine.Time.time < nextRepath && (point - lastGoal).sqrMagnitude < .0025f) return lastReachable;
            nextRepath = UnityEngine.Time.time + .15f;

            var filter = new UnityEngine.AI.NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
            // Keep the goal height near the current floor plane; otherwise a sample on the table top
            // can look reachable but make the cat wander underneath it.
            lastGoal = point;
            // The goal must sample within .35 units and stay within .12 units vertically. It must
            // also have a complete path from agent.nextPosition. Partial paths count as
            // unreachable.
            lastReachable = UnityEngine.AI.NavMesh.SamplePosition(point, out var hit, .35f, filter)
                && UnityEngine.Mathf.Abs(hit.position.y - point.y) < .12f
                && UnityEngine.AI.NavMesh.CalculatePath(agent.nextPosition, hit.position, filter, path)
                && path.status == UnityEngine.AI.NavMeshPathStatus.PathComplete;
            // The old path is cleared so the cat does not keep heading to an earlier goal.
            if (!lastReachable) { agent.ResetPath(); return false; }
            return agent.SetDestination(hit.position);
        }

        /// <summary>The cleared path also clears the cached GoTo answer, so the next GoTo sets a destination again.</summary>
        public void Stop() { if (agent.isOnNavMesh) { agent.ResetPath(); agent.isStopped = true; } nextRepath = 0f; }

        /// <summary>Look at a point without changing the navmesh destination.</summary>
        public void Face(UnityEngine.Vector3 point)
        {
            var direction = UnityEngine.Vector3.ProjectOnPlane(point - transform.position, UnityEngine.Vector3.up);
            // Points closer than .1 units horizontally keep the current heading, avoiding spins
            // when the cat stands on its target.
            if (direction.sqrMagnitude > .01f)
                transform.rotation = UnityEngine.Quaternion.Slerp(transform.rotation,
                    UnityEngine.Quaternion.LookRotation(direction), UnityEngine.Time.deltaTime * 8f);
        }

        /// <summary>Used only for carefully validated cutscene/pause positioning.</summary>
        public void Warp(UnityEngine.Vector3 point)
        {
            var filter = new UnityEngine.AI.NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
            // If no navmesh point lies within .4 units, the cat stays where it is but is still
            // stopped.
            if (UnityEngine.AI.NavMesh.SamplePosition(point, out var hit, .4f, filter)) agent.Warp(hit.position);
            Stop(); nextRepath = 0f;
        }
    }
}
