/*
 * Runs a cat's attack on a garland as a small phase machine. BeginAttack checks preconditions and
 * either starts chewing, when the garland is at health 1, or plans a curved leap, checks every arc
 * segment for obstacles, and disables the navmesh agent. Tick, called from outside each frame,
 * moves the cat along the arc, reverses into a retreat if the path becomes blocked, and returns
 * control to the agent on landing; it also times the landing pause and the chew timeout. Paw and
 * mouth hits arrive as visible positions through ResolvePawContact and ResolveMouthContact, which
 * forward accepted hits to the garland. Interrupt and PreemptForPursuit end the attack, but a leap
 * already in the air is left to land.
 */
using System;
using SeldeTor.Presentation;
using UnityEngine;
using UnityEngine.AI;

namespace SeldeTor
{
    public sealed class CatGarlandAttack : MonoBehaviour
    {
        [SerializeField] private GameSession session; [SerializeField] private CatController cat;
        [SerializeField] private GarlandController garland;
        [SerializeField] private float leapDuration=1.05f;
        /// <summary>
        /// BeginAttack clamps this to 12–64 again, so a value set outside the inspector range still
        /// works.
        /// </summary>
        [SerializeField,Range(12,64)] private int arcSafetySamples=32;
        [SerializeField] private float chewDuration=1.8f;
        [SerializeField] private float contactRadius=.035f;
        [SerializeField] private LayerMask obstacles=1<<8 | 1<<9;
        [SerializeField] private Transform approachPoint, landingPoint;
        private CatAnimationBridge bridge; private Vector3 launch,landing,apex,target,heading;
        private float clock,chewClock,activeLeapDuration,nextAttemptTime; private bool contacted,retreating,pursuitPreempted;
        /// <summary>
        /// Shared query buffers; ClearSegment treats a full buffer as blocked because hits beyond
        /// its size may have been dropped.
        /// </summary>
        private readonly Collider[] overlapHits=new Collider[32];
        private readonly RaycastHit[] sweepHits=new RaycastHit[32];
        public GarlandAttackPhase Phase {get;private set;}
        public bool IsBusy=>Phase!=GarlandAttackPhase.None;
        public bool IsAirborne=>Phase==GarlandAttackPhase.Leap;
        public bool IsChewing=>Phase==GarlandAttackPhase.Chewing;
        /// <summary>
        /// Divides by at least 0.1 s; Progress is 0 in every phase other than Leap.
        /// </summary>
        public float Progress=>Phase==GarlandAttackPhase.Leap?Mathf.Clamp01(clock/Mathf.Max(.1f,activeLeapDuration)):0; public float ChewElapsed=>chewClock;
        public float LeapDuration=>IsAirborne?activeLeapDuration:leapDuration;
        public float ContactRadius=>contactRadius;
        /// <summary>
        /// With the default 1.05 s leap, the window runs from about 0.46 s to 0.65 s after launch,
        /// and closes for good once a contact is accepted.
        /// </summary>
        public bool PawContactWindow=>IsAirborne&&!pursuitPreempted&&!retreating&&!contacted&&Progress>.44f&&Progress<.62f;
        /// <summary>
        /// Ramps smoothly from 0 to 1 over progress 0.28–0.43 and back to 0 over 0.64–0.82, so the
        /// paw pose is at full weight through the whole contact window.
        /// </summary>
        public float PawPoseWeight{get{if(!IsAirborne||pursuitPreempted||retreating)return 0;return Mathf.SmoothStep(0,1,Mathf.InverseLerp(.28f,.43f,Progress))*(1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.64f,.82f,Progress)));}}
        /// <summary>
        /// LastContactError is 100 until a contact distance is measured; BeginAttack and
        /// ResetAttack set it back to 100.
        /// </summary>
        public Vector3 ContactTarget=>IsAirborne?target:garland.ContactTarget; public Vector3 LastVisibleContact{get;private set;} public float LastContactError{get;private set;}=100;
        /// <summary>
        /// Above health 1 this is the fixed approach point; otherwise it aims 0.12 outward from the
        /// contact target, along FloorInward or world back, snapped to the cat agent's navmesh
        /// within 0.45, falling back to the approach point if no navmesh is found.
        /// </summary>
        public Vector3 ApproachPosition
        {
            get
            {
                if(garland.Health>1)return approachPoint.position;
                var outward=garland.BreakSequence?garland.BreakSequence.FloorInward.normalized:Vector3.back;
                Vector3 desired=garland.ContactTarget+outward*.12f;
                var filter=new NavMeshQueryFilter{agentTypeID=cat.Movement.Agent.agentTypeID,areaMask=cat.Movement.Agent.areaMask};
                return NavMesh.SamplePosition(desired,out var hit,.45f,filter)?hit.position:approachPoint.position;
            }
        }
        void Awake(){bridge=GetComponent<CatAnimationBridge>();}
        public event Action<string> Trace; void Emit(string message)=>Trace?.Invoke(message);
        public bool BeginAttack()
        {
            if(cat.IsPursuing||IsBusy||Time.time<nextAttemptTime||!session.IsRunning||!bridge||!bridge.UsesSkeletalAnimation||garland.Health<=0||garland.BreakSequence&&garland.BreakSequence.IsAnimating)return false;
            // Stops movement and clears per-attack state before choosing a branch, so the chew
            // branch also starts from clean counters.
            cat.Movement.Stop();clock=chewClock=0;contacted=retreating=pursuitPreempted=false;LastContactError=100;
            // Chewing needs no arc planning; the cat stays where it is and Tick keeps it facing
            // the garland.
            if(garland.Health==1){Phase=GarlandAttackPhase.Chewing;Emit("chew_begin");return true;}
            launch=cat.transform.position;target=garland.ContactTarget;
            // If the target is almost straight above or below, the flat vector normalizes to zero,
            // so the cat's current forward is used as the heading.
            var flat=Vector3.ProjectOnPlane(target-launch,Vector3.up);heading=flat.normalized;if(heading.sqrMagnitude<.1f)heading=cat.transform.forward;cat.transform.rotation=Quaternion.LookRotation(heading,Vector3.up);
            // The apex lies 0.22 short of the target along the heading, 0.055 to the cat's right
            // and 0.19 below the target.
            apex=target-heading*.22f+cat.transform.right*.055f-Vector3.up*.19f;
            landing=landingPoint?landingPoint.position:launch;
            var filter=new NavMeshQueryFilter{agentTypeID=cat.Movement.Agent.agentTypeID,areaMask=cat.Movement.Agent.areaMask};
            // The landing point must map to navmesh within 0.12 and stay within 0.08 of it both
            // vertically and horizontally; otherwise further attempts are refused for 0.4 s.
            if(!NavMesh.SamplePosition(landing,out var landingHit,.12f,filter)||Mathf.Abs(landingHit.position.y-landing.y)>.08f||Vector3.ProjectOnPlane(landingHit.position-landing,Vector3.up).magnitude>.08f){nextAttemptTime=Time.time+.4f;Emit("leap_landing_not_walkable");return false;}
            landing=landingHit.position;
            var peakRise=Mathf.Max(.02f,apex.y-(launch.y+landing.y)*.5f);var gravity=Mathf.Abs(Physics.gravity.y);if(gravity<.1f)gravity=9.81f;
            // sqrt(8h/g) is the flight time of a projectile rising h and falling back; for h = 0.3
            // and g = 9.81 that is about 0.49 s, so the 1.05 s default wins, while h = 2 would
            // stretch it to about 1.28 s.
            activeLeapDuration=Mathf.Max(leapDuration,Mathf.Sqrt(8*peakRise/gravity));
            var previous=launch;int sampleCount=Mathf.Clamp(arcSafetySamples,12,64);
            // Arc(0) is the launch point, so the first pass only tests overlaps at launch; the
            // next sampleCount passes sweep consecutive arc segments through t = 1.
            for(int i=0;i<=sampleCount;i++){var sample=Arc(i/(float)sampleCount);if(!ClearSegment(previous,sample)){nextAttemptTime=Time.time+.4f;Emit("leap_blocked");return false;}previous=sample;}
            // The agent is disabled so Tick can set the transform directly without the agent
            // pulling the cat back.
            cat.Movement.Agent.enabled=false;Phase=GarlandAttackPhase.Leap;Emit("leap_begin");return true;
        }
        public void Tick()
        {
            if(!session.IsRunning||!IsBusy)return;
            if(Phase==GarlandAttackPhase.Leap){
                // While retreating the clock runs backward, clamped to the range 0 to
                // activeLeapDuration.
                var previousClock=clock;clock=Mathf.Clamp(clock+(retreating?-1:1)*Time.deltaTime,0,activeLeapDuration);
                float t=Progress;var sample=Arc(t);
                // On a blocked step the clock is restored and the cat does not move; only the
                // first block switches the leap into a retreat.
                if(!ClearSegment(cat.transform.position,sample)){clock=previousClock;if(!retreating){retreating=true;Emit("leap_obstacle_retreat");}return;}
                cat.transform.position=sample;
                // A retreat ends back at the launch point and a forward leap ends at the landing
                // point, with the event naming whether a paw contact happened.
                if(retreating&&t<=0)FinishLeap(launch,"land_blocked");
                else if(!retreating&&t>=1)FinishLeap(landing,contacted?"land_contact":"land_miss");
            }
            else{clock+=Time.deltaTime;if(Phase==GarlandAttackPhase.Landing&&clock>=.35f){Phase=GarlandAttackPhase.None;Emit("attack_complete");}
                else if(Phase==GarlandAttackPhase.Chewing){cat.Movement.Stop();cat.Movement.Face(garland.ContactTarget);if(clock>5&&chewClock<=0){Phase=GarlandAttackPhase.None;Emit("chew_unreachable");}}}
        }
        /// <summary>
        /// The first term blends the straight launch-to-landing line toward the apex's x and z by
        /// sin(πt), and the 4t(1−t) lift adds the apex's height above the launch/landing midpoint,
        /// so Arc(0) is launch, Arc(0.5) is exactly the apex, and Arc(1) is landing.
        /// </summary>
        Vector3 Arc(float t){var linear=Vector3.Lerp(launch,landing,t);var liftedPeak=new Vector3(apex.x,Mathf.Lerp(launch.y,landing.y,.5f),apex.z);return Vector3.Lerp(linear,liftedPeak,Mathf.Sin(t*Mathf.PI))+Vector3.up*((apex.y-liftedPeak.y)*4*t*(1-t));}
        /// <summary>
        /// Turns the agent back on and warps it to the end point; a leap preempted for pursuit
        /// skips the Landing pause and goes straight to None.
        /// </summary>
        void FinishLeap(Vector3 point,string message){cat.transform.position=point;cat.Movement.Agent.enabled=true;cat.Movement.Warp(point);Phase=pursuitPreempted?GarlandAttackPhase.None:GarlandAttackPhase.Landing;clock=0;Emit(pursuitPreempted?"land_pursuit":message);}
        /// <summary>
        /// Colliders belonging to the cat's own hierarchy, and null entries, never count as
        /// obstacles.
        /// </summary>
        bool External(Collider collider)=>collider&&!collider.transform.IsChildOf(cat.transform);
        public bool CanTraverseBodySegment(Vector3 from,Vector3 to)=>ClearSegment(from,to);
        bool ClearSegment(Vector3 from,Vector3 to)
        {
            // Test the body capsule and the snout sphere at the start point, then sweep both along the segment.
            float radius=Mathf.Max(.1f,cat.Movement.Agent.radius);
            float height=Mathf.Max(.46f,cat.Movement.Agent.height);
            // The body shapes are built from the cat's current facing, not from the segment
            // direction.
            var clearanceCompensation=cat.transform.forward*-.025f;
            // The capsule bottom sits 0.012 above ground level so the floor under the cat does not
            // register as an overlap.
            Vector3 capsuleStart=from+clearanceCompensation+Vector3.up*(radius+.012f);
            Vector3 capsuleEnd=from+clearanceCompensation+Vector3.up*(height-radius);
            int count=Physics.OverlapCapsuleNonAlloc(capsuleStart,capsuleEnd,radius,overlapHits,obstacles,QueryTriggerInteraction.Ignore);
            if(count>=overlapHits.Length)return false;
            for(int i=0;i<count;i++)if(External(overlapHits[i]))return false;
            // The snout sphere, radius 0.13, sits 0.14 ahead and 0.32 up.
            Vector3 snoutCenter=from+cat.transform.forward*.14f+Vector3.up*.32f;
            count=Physics.OverlapSphereNonAlloc(snoutCenter,.13f,overlapHits,obstacles,QueryTriggerInteraction.Ignore);
            if(count>=overlapHits.Length)return false;
            for(int i=0;i<count;i++)if(External(overlapHits[i]))return false;
            var movement=to-from; float distance=movement.magnitude;
            // A zero-length segment needs only the overlap checks above.
            if(distance<.00001f)return true;
            var direction=movement/distance;
            count=Physics.CapsuleCastNonAlloc(capsuleStart,capsuleEnd,radius,direction,sweepHits,distance,obstacles,QueryTriggerInteraction.Ignore);
            if(count>=sweepHits.Length)return false;
            for(int i=0;i<count;i++)if(External(sweepHits[i].collider))return false;
            count=Physics.SphereCastNonAlloc(snoutCenter,.13f,direction,sweepHits,distance,obstacles,QueryTriggerInteraction.Ignore);
            if(count>=sweepHits.Length)return false;
            for(int i=0;i<count;i++)if(External(sweepHits[i].collider))return false;
            return true;
        }
        public void ResolvePawContact(Vector3 visibleContact)
        {
            if(!session.IsRunning||!PawContactWindow)return;
            // The error is measured against the target fixed when the leap started, not the
            // garland's current contact point.
            LastVisibleContact=visibleContact;LastContactError=Vector3.Distance(visibleContact,target);
            // A hit farther than contactRadius from the target, or with an obstacle between the
            // paw and the target, is ignored without ending the window.
            if(LastContactError>contactRadius||Physics.Linecast(visibleContact,target,obstacles,QueryTriggerInteraction.Ignore))return;
            contacted=garland.TryPawContact(visibleContact,contactRadius);if(contacted)Emit("paw_contact_health_"+garland.Health);
        }
        public void ResolveMouthContact(Vector3 visibleMouth)
        {
            if(!session.IsRunning||pursuitPreempted||!IsChewing)return;
            LastVisibleContact=visibleMouth;
            LastContactError=Vector3.Distance(visibleMouth,garland.ContactTarget);
            // Chewing time only accumulates while the mouth stays within 0.045 of the garland's
            // current contact target in consecutive calls.
            if(LastContactError<=.045f){
                chewClock+=Time.deltaTime;
                // Once chewDuration is reached the garland is asked on each call until it accepts,
                // which ends the attack.
                if(chewClock>=chewDuration&&garland.TryChewContact(visibleMouth,chewClock,chewDuration)){Phase=GarlandAttackPhase.None;Emit("chew_destroyed");}
            }
            else chewClock=0;
        }
        /// <summary>
        /// Returns false only while airborne, leaving the leap to land; when idle it reports
        /// success without changes.
        /// </summary>
        public bool Interrupt(){if(!IsBusy)return true;if(IsAirborne)return false;Phase=GarlandAttackPhase.None;clock=chewClock=0;Emit("attack_interrupted");return true;}
        public void PreemptForPursuit()
        {
            // The flag is set even when idle and stays set until the next BeginAttack or
            // ResetAttack, blocking mouth contact meanwhile.
            pursuitPreempted=true;chewClock=0;
            if(!IsBusy)return;
            // A leap in the air keeps flying; FinishLeap then sees the flag and goes straight to
            // None.
            if(IsAirborne){Emit("pursuit_pending_landing");return;}
            Phase=GarlandAttackPhase.None;clock=0;Emit("pursuit_interrupt");
        }
        public void ResetAttack(){Phase=GarlandAttackPhase.None;clock=chewClock=0;contacted=false;retreating=pursuitPreempted=false;activeLeapDuration=leapDuration;nextAttemptTime=0;LastContactError=100;LastVisibleContact=Vector3.zero;}
    }
}
