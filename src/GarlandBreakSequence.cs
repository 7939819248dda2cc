/*
 * Animates a garland wire through staged damage. Capture records, on first use, the wire's
 * world-space points, socket and attachment poses and the power lead's points; ResetGeometry
 * restores them. SetDamageStage only raises the stage and, for stages 1 and 2, sets per-node start
 * and goal positions: stage 1 sags the nodes near the contact bulb, stage 2 drops all nodes to the
 * floor. Update, while the session runs, interpolates the nodes, moves each socket by its node's
 * offset, moves attachments and the power lead, and rewrites the wire. It expects the wire to have
 * at least one point per socket and, at stage 2, at least one bulb per socket.
 */
using UnityEngine;

namespace SeldeTor
{
    /// <summary>
    /// Unity runs this component's Awake and Update before components at the default order 0.
    /// </summary>
    [DefaultExecutionOrder(-30)]
    public sealed class GarlandBreakSequence : MonoBehaviour
    {
        [SerializeField] private GameSession session; [SerializeField] private GarlandController garland;
        /// <summary>
        /// contactBulbIndex picks a bulb for ContactTarget (clamped) and also the wire node where
        /// the stage 1 sag centres (not clamped).
        /// </summary>
        [SerializeField] private LineRenderer wire; [SerializeField] private LineRenderer powerLead; [SerializeField] private Transform[] sockets; [SerializeField] private Transform[] attachments; [SerializeField] private int contactBulbIndex = 3; [SerializeField] private Collider floorSurface; [SerializeField] private float nominalFloorY;
        [SerializeField] private Vector3 floorInward = new Vector3(0,0,-.42f);
        [SerializeField] private float sagDepth=.36f, sagDuration=.7f, fallDuration=1.1f;
        [SerializeField,Range(0f,1f)] private float fallOutwardBeforeDrop = 0f;
        /// <summary>
        /// Per-socket arrays allocated once by Capture and reused across resets.
        /// </summary>
        private Vector3[] originalNodes, nodes, fromNodes, goalNodes; private Vector3[] socketHomes, attachmentHomes, originalLead;
        private Quaternion[] socketRotations, attachmentRotations;
        private Vector3[] leadStart, leadGoal; private Vector3[] attachmentStart; private Quaternion[] attachmentStartRotations;
        private bool captured; private float clock,duration; public int Stage {get;private set;} public bool IsAnimating {get;private set;}
        public Vector3 FloorInward => floorInward;
        public LineRenderer Wire => wire; public Transform[] Sockets => sockets; public Vector3 ContactTarget => garland.Bulbs[Mathf.Clamp(contactBulbIndex,0,garland.Bulbs.Length-1)].bounds.center;
        /// <summary>
        /// The collider ray starts 4 above nominalFloorY and reaches 8 down; the physics fallback
        /// starts just 0.12 above it and reaches 0.5 down; with no hit, nominalFloorY is returned.
        /// </summary>
        public float FloorHeight(Vector3 point)
        {
            var origin = new Vector3(point.x, nominalFloorY+4, point.z);
            var ray = new Ray(origin, Vector3.down);
            // Prefer the assigned floor collider, then fall back to a physics raycast.
            if (floorSurface && floorSurface.Raycast(ray, out var hit, 8)) return hit.point.y;
            if(Physics.Raycast(new Vector3(point.x,nominalFloorY+.12f,point.z),Vector3.down,out var surface,.5f,768,QueryTriggerInteraction.Ignore))return surface.point.y;
            return nominalFloorY;
        }
        void Capture()
        {
            // Wire points are read in world space whatever the renderer's space, so nodes can be
            // compared with socket positions directly.
            if(captured)return;int n=sockets.Length;originalNodes=new Vector3[n];nodes=new Vector3[n];fromNodes=new Vector3[n];goalNodes=new Vector3[n];
            socketHomes=new Vector3[n];socketRotations=new Quaternion[n];for(int i=0;i<n;i++){originalNodes[i]=wire.useWorldSpace?wire.GetPosition(i):wire.transform.TransformPoint(wire.GetPosition(i));socketHomes[i]=sockets[i].position;socketRotations[i]=sockets[i].rotation;}
            // Attachments are optional.
            attachments ??= new Transform[0];
            attachmentHomes=new Vector3[attachments.Length];attachmentRotations=new Quaternion[attachments.Length];attachmentStart=new Vector3[attachments.Length];attachmentStartRotations=new Quaternion[attachments.Length];
            for(int i=0;i<attachments.Length;i++){attachmentHomes[i]=attachments[i].position;attachmentRotations[i]=attachments[i].rotation;}
            // Lead points are stored in the renderer's own space, which ResetGeometry writes back
            // unchanged.
            if(powerLead){originalLead=new Vector3[powerLead.positionCount];powerLead.GetPositions(originalLead);}captured=true;
        }
        public void ResetGeometry()
        {
            Capture();Stage=0;IsAnimating=false;clock=0;
            for(int i=0;i<nodes.Length;i++){nodes[i]=originalNodes[i];sockets[i].SetPositionAndRotation(socketHomes[i],socketRotations[i]);}
            for(int i=0;i<attachments.Length;i++)attachments[i].SetPositionAndRotation(attachmentHomes[i],attachmentRotations[i]);
            ApplyWire();
            if(powerLead&&originalLead!=null)powerLead.SetPositions(originalLead);
        }
        public void SetDamageStage(int value)
        {
            // Repeated or lower stage reports are ignored, and higher stages are recorded without
            // starting a new animation.
            Capture();if(value<=Stage)return;Stage=value;if(Stage>2)return;// Stages above 2 are not animated.
            clock=0;duration=Stage==1?sagDuration:fallDuration;IsAnimating=true;
            // Attachments start from their current pose, so stage 2 continues from wherever stage
            // 1 left them.
            for(int i=0;i<attachments.Length;i++){attachmentStart[i]=attachments[i].position;attachmentStartRotations[i]=attachments[i].rotation;}
            if(Stage==2&&powerLead&&originalLead!=null){
                leadStart=new Vector3[originalLead.Length];leadGoal=new Vector3[originalLead.Length];
                for(int i=0;i<originalLead.Length;i++){leadStart[i]=powerLead.useWorldSpace?powerLead.GetPosition(i):powerLead.transform.TransformPoint(powerLead.GetPosition(i));
                    // The first lead point gets the full floorInward shift and the last none; with
                    // 5 points the weights are 1, 0.75, 0.5, 0.25 and 0, each point lying 0.012
                    // above the floor.
                    float weight=1-i/(float)(originalLead.Length-1);var candidate=leadStart[i]+floorInward*weight;candidate.y=FloorHeight(candidate)+0.012f;leadGoal[i]=candidate;}
            }
            for(int i=0;i<nodes.Length;i++){
                // Starting from the current nodes lets a new stage continue a stage 1 animation
                // that had not finished.
                fromNodes[i]=nodes[i];float u=i/(float)(nodes.Length-1);
                if(Stage==1){
                    // Nodes near the contact bulb sag; the drop fades out with distance along the wire.
                    float contactU=contactBulbIndex/(float)(nodes.Length-1);
                    // With 9 nodes and index 3, contactU is 0.375; node 4 (u = 0.5) gets drop 0.5,
                    // so it sinks 0.36·sin(π/4) ≈ 0.25 and moves 0.06 along floorInward.
                    float drop=Mathf.Clamp01(1-Mathf.Abs(u-contactU)/.25f);
                    goalNodes[i]=originalNodes[i]-Vector3.up*(sagDepth*Mathf.Sin(drop*Mathf.PI*.5f))+floorInward*(.12f*drop);
                }
                else {
                    // Small per-index sine offsets in x and z keep the fallen wire from lying in a
                    // straight copy of its original shape.
                    Vector3 fallenNode=originalNodes[i]+floorInward+new Vector3(.035f*Mathf.Sin(i*1.9f),0,.07f*Mathf.Sin(i*.6f));
                    fallenNode.y=FloorHeight(fallenNode)+.045f;goalNodes[i]=fallenNode;
                }
            }
        }
        void Update()
        {
            if(!session.IsRunning||!IsAnimating)return;clock+=Time.deltaTime;float linear=Mathf.Clamp01(clock/duration);
            for(int i=0;i<nodes.Length;i++){
                // The stage 2 curve, linear²·1.15, speeds up like a fall and reaches 1 at about
                // 93% of the duration; stage 1 eases in and out.
                float drop=Stage==2?Mathf.Clamp01((linear*linear)*1.15f):Mathf.SmoothStep(0,1,linear);
                nodes[i]=Vector3.Lerp(fromNodes[i],goalNodes[i],drop);
                if(Stage==2&&fallOutwardBeforeDrop>0f){
                    // Optionally move outward ahead of the vertical drop.
                    float outward=Mathf.Lerp(drop,Mathf.Sin(linear*Mathf.PI*.5f),fallOutwardBeforeDrop);
                    float vertical=Mathf.Lerp(drop,linear*linear,fallOutwardBeforeDrop);
                    nodes[i]=Vector3.Lerp(fromNodes[i],goalNodes[i],outward);
                    nodes[i].y=Mathf.Lerp(fromNodes[i].y,goalNodes[i].y,vertical);
                }
                // Stage 1 adds 1.5 cycles of sideways wobble whose 0.035 amplitude fades to zero
                // at the end, so the wire settles on its goal.
                if(Stage==1)nodes[i]+=floorInward.normalized*Mathf.Sin(linear*Mathf.PI*3)*(1-linear)*.035f;
                // Sockets move by the same offset as their node from its original position,
                // keeping bulbs on the wire.
                sockets[i].SetPositionAndRotation(socketHomes[i]+nodes[i]-originalNodes[i],socketRotations[i]);
                if(Stage==2)
                {
                    // Keep each bulb's bounds above the floor.
                    var renderer=garland.Bulbs[i];float minimum=renderer.bounds.min.y;float floor=FloorHeight(renderer.bounds.center)+.003f;
                    // The lift is added to the node as well, so the drawn wire follows the raised
                    // bulb.
                    if(minimum<floor){Vector3 correction=Vector3.up*(floor-minimum);sockets[i].position+=correction;nodes[i]+=correction;}
                }
            }
            for(int i=0;i<attachments.Length;i++){
                // With contactBulbIndex 3, 3/6 = 0.5 rounds to 0 under Unity's round-half-to-even,
                // so the first attachment is the one that moves.
                int contactAttachment=Mathf.Clamp(Mathf.RoundToInt(contactBulbIndex/6f),0,attachments.Length-1);
                // At Stage 1 only the contact attachment moves; at Stage 2 every attachment settles on the floor.
                if(Stage==2||i==contactAttachment){
                    // The target is 0.2 along floorInward: at stage 2 it rests 0.015 above the
                    // floor, at stage 1 it hangs 0.12 below its home height.
                    Vector3 target=attachmentHomes[i]+floorInward*.2f;target.y=Stage==2?FloorHeight(target)+.015f:attachmentHomes[i].y-.12f;
                    // In outward mode the target is kept above any surface found beneath the
                    // attachment's home position.
                    if(Stage==2&&fallOutwardBeforeDrop>0f&&Physics.Raycast(new Vector3(target.x,attachmentHomes[i].y+.05f,target.z),Vector3.down,out var slotSurface,5,768,QueryTriggerInteraction.Ignore))target.y=Mathf.Max(target.y,slotSurface.point.y+.015f);
                    attachments[i].position = Vector3.Lerp(attachmentStart[i],target,linear);
                    // Attachments move on the linear clock, without easing, and turn toward their
                    // home rotation rolled 85° about the local z axis.
                    attachments[i].rotation=Quaternion.Slerp(attachmentStartRotations[i],attachmentRotations[i]*Quaternion.Euler(0,0,85),linear);
                }
            }
            ApplyWire();
            if(Stage==2&&powerLead&&leadStart!=null){
                // Only interior lead points animate; the last point stays put and the first is
                // handled below.
                for(int i=1;i<leadStart.Length-1;i++){Vector3 point=Vector3.Lerp(leadStart[i],leadGoal[i],Mathf.Clamp01((linear*linear)*1.15f));
                    if(fallOutwardBeforeDrop>0f){float drop=Mathf.Clamp01((linear*linear)*1.15f);point=Vector3.Lerp(leadStart[i],leadGoal[i],Mathf.Lerp(drop,Mathf.Sin(linear*Mathf.PI*.5f),fallOutwardBeforeDrop));point.y=Mathf.Lerp(leadStart[i].y,leadGoal[i].y,Mathf.Lerp(drop,linear*linear,fallOutwardBeforeDrop));}
                    powerLead.SetPosition(i,powerLead.useWorldSpace?point:powerLead.transform.InverseTransformPoint(point));}
            }
            // On each animated frame the lead's first point is pinned to the wire's first node,
            // joining the two lines.
            if(powerLead&&powerLead.positionCount>0)powerLead.SetPosition(0,powerLead.useWorldSpace?nodes[0]:powerLead.transform.InverseTransformPoint(nodes[0]));
            // The frame that reaches the end writes the final positions before animation stops.
            if(linear>=1)IsAnimating=false;
        }
        /// <summary>
        /// Converts world-space nodes to the wire's local space when it is not in world space, and
        /// sets its point count to the node count.
        /// </summary>
        void ApplyWire(){wire.positionCount=nodes.Length;for(int i=0;i<nodes.Length;i++)wire.SetPosition(i,wire.useWorldSpace?nodes[i]:wire.transform.InverseTransformPoint(nodes[i]));}
    }
}
