/*
 * Lets the player grab a piece of furniture and move along a polyline of path points with the
 * vertical move input, until topping out at the last point or letting go. TryActivate switches the
 * player into climbing mode. Update then first pulls the player onto the first point, and
 * afterwards moves a distance along the path that Evaluate turns into a position. Session changes
 * to menu, caught, garland-lost or won, or a rise in the remaining value during a run, reset the
 * climb.
 */
using UnityEngine;

namespace SeldeTor.Presentation {
    [DefaultExecutionOrder(-10)]
    public sealed class RoomSurfaceClimb : MonoBehaviour, IPlayerInteraction, ILevelReset {
        public GameSession session;
        public GameInput input;
        public Transform interactionPoint, surface;
        public Transform[] path;
        public int GripCount { get; private set; }
        public int TopOutCount { get; private set; }
        public int JumpOffCount { get; private set; }
        public bool Climbing { get; private set; }
        PlayerController Player => session.Player;
        public string DisplayName => surfaceName;
        public string ActionLabel => string.IsNullOrEmpty(actionLabel) ? "Ухватиться" : actionLabel;
        /// <summary>
        /// Not ready on the frame of a release, so an interact press that ended a climb cannot
        /// start a new one that same frame.
        /// </summary>
        public bool IsReady => session.IsRunning && Player.Mode == PlayerMovementMode.Walking && !Climbing && Time.frameCount > releasedFrame;
        /// <summary>
        /// Fraction of the path climbed, from 0 to 1.
        /// </summary>
        public float Progress => total <= 0f ? 0f : distance / total;
        public string surfaceName = "Край мебели", actionLabel = "Ухватиться";
        public Vector3 outward = Vector3.forward;
        public float speed = 0.32f;
        float total, distance, lastRemaining, attachClock;
        float[] lengths;
        bool attached;
        int releasedFrame = -1;
        public bool CanReach(Vector3 eye){return interactionPoint && Vector3.Distance(eye,interactionPoint.position)<0.25f;}
        void Awake(){
            lengths=new float[path.Length];
            // lengths[i] is the path length up to point i, with lengths[0] = 0. Three points 0.2
            // apart give {0, 0.2, 0.4} and total 0.4.
            for(int i=1;i<path.Length;i++){total+=Vector3.Distance(path[i-1].position,path[i].position);lengths[i]=total;}
            lastRemaining=session.Remaining;
        }
        void OnEnable(){if(session)session.Changed+=Changed;}
        void OnDisable(){if(session)session.Changed-=Changed;if(Climbing&&session&&Player)Release(false);}
        void Changed(){
            // A rise of more than 0.5 in Remaining while running is treated as a restart.
            if(session.State==SessionState.Menu||session.State==SessionState.Caught||session.State==SessionState.GarlandLost||session.State==SessionState.Won||(session.IsRunning&&session.Remaining>lastRemaining+0.5f))ResetLevelObject();
            lastRemaining=session.Remaining;
        }
        public bool TryActivate(Vector3 eye){
            // BeginTransport comes last, so the player's mode changes only after every other check
            // has passed.
            if(!IsReady||!CanReach(eye)||path.Length<2||!Player.BeginTransport(PlayerMovementMode.Climbing))return false;
            Climbing=true;attached=false;distance=attachClock=0f;GripCount++;return true;
        }
        /// <summary>
        /// With lengths {0, 0.2, 0.4}, a value of 0.3 falls in segment 1 to 2 at InverseLerp 0.5,
        /// which is its midpoint. Values past total return the last point.
        /// </summary>
        Vector3 Evaluate(float value){
            for(int i=1;i<path.Length;i++)
                if(value<=lengths[i])return Vector3.Lerp(path[i-1].position,path[i].position,Mathf.InverseLerp(lengths[i-1],lengths[i],value));
            return path[path.Length-1].position;
        }
        void Release(bool jump){
            if(!Climbing)return;
            Climbing=false;releasedFrame=Time.frameCount;
            if(jump)JumpOffCount++;
            Player.ReleaseGrip(jump,outward);
        }
        void Update(){
            if(!Climbing||!session.IsRunning)return;
            // Another system changed the mode, so climbing ends without Release, leaving counters
            // and releasedFrame unchanged.
            if(Player.Mode!=PlayerMovementMode.Climbing){Climbing=false;return;}
            if(input.JumpPressed){Release(true);return;}
            if(input.InteractPressed){Release(false);return;}
            if(!attached){
                attachClock+=Time.deltaTime;
                Vector3 start=Vector3.MoveTowards(Player.transform.position,path[0].position,speed*Time.deltaTime);
                // Attaching gives up if a move is blocked or takes longer than 1.5 seconds.
                if(!Player.TransportTo(start)||attachClock>1.5f){Release(false);return;}
                // Within 6 mm of the first point counts as attached, and climbing starts next
                // frame.
                attached=Vector3.Distance(Player.transform.position,path[0].position)<0.006f;return;
            }
            // At full input the player moves 0.32 units per second, clamped to the path.
            float next=Mathf.Clamp(distance+input.Move.y*speed*Time.deltaTime,0f,total);
            Vector3 point=Evaluate(next);
            // A blocked move leaves distance unchanged.
            if(Player.TransportTo(point))distance=next;
            // Topping out needs the player within 0.003 of the end, pushing up, and room for the
            // capsule at the last point.
            if(distance>=total-0.003f&&input.Move.y>0.1f&&Player.FreeCapsule(path[path.Length-1].position,0.1f)){TopOutCount++;Release(false);}
        }
        public void ResetLevelObject(){if(Climbing)Release(false);attached=false;distance=0f;TopOutCount=JumpOffCount=GripCount=0;}
    }
}
