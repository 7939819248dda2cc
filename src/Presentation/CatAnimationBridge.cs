/*
 * Drives the cat's Animator from the controller's state and its measured movement, then reshapes
 * bones after the animator has posed them. Update turns the frame's horizontal displacement into a
 * speed, sets the Gait, CycleRate and ActionRate parameters, picks a state through Choose and
 * crossfades only when that state changes. LateUpdate then layers one bone adjustment on the
 * animated pose (scripted or attack paw IK, a spine bend while chewing, or a head look), adds a
 * tail sway and caches every bone's local transform. While the session is paused, the cached pose
 * is written back each frame so the last adjusted pose stays frozen. The tail offsets applied in
 * LateUpdate are remembered so that Update can remove them on the next frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeldeTor.Presentation
{
    /// <summary>
    /// Update and LateUpdate run after components with a lower execution order, so this frame's cat
    /// movement and state changes are already visible here.
    /// </summary>
    [DefaultExecutionOrder(80)]
    public sealed class CatAnimationBridge : MonoBehaviour
    {
        [SerializeField] GameSession session;
        [SerializeField] CatController cat;
        [SerializeField] CatStageActions stage;
        /// <summary>
        /// Speeds that map to CycleRate 1; walking at .192 units per second plays the cycle at half
        /// rate.
        /// </summary>
        [SerializeField] float walkReferenceSpeed = .384f;
        [SerializeField] float runReferenceSpeed = .5769231f;
        [SerializeField] Animator animator;
        [SerializeField] Transform head, foreUpper, foreLower, foreFoot;
        [SerializeField] Transform spineLower, spineUpper, neck, mouth;
        [SerializeField] Transform rightUpper, rightLower, rightFoot;
        [SerializeField] AnimationClip[] clips;
        /// <summary>
        /// Distance along the cat's forward axis from the foot bone to the visible toe; IK goals
        /// are moved back by it so the toe, not the bone, lands on the target.
        /// </summary>
        [SerializeField] float pawToeOffset = .025f;
        /// <summary>
        /// Clip lengths keyed by clip name; Length reads them, and Choose uses them to accept
        /// scripted animation keys.
        /// </summary>
        readonly Dictionary<string, float> durations = new Dictionary<string, float>();
        Vector3 lastPosition;
        string playing;
        float actualSpeed, arrivalElapsed;
        CatDistraction arrivedToy;
        /// <summary>
        /// The three arrays below share freezeBones' indices and hold the pose restored during a
        /// pause.
        /// </summary>
        Transform[] freezeBones;
        Vector3[] frozenPositions;
        Vector3[] frozenScales;
        Quaternion[] frozenRotations;
        /// <summary>
        /// Tail sway last multiplied in by ApplyPreparationTail; Update divides it out so the sway
        /// never accumulates.
        /// </summary>
        Quaternion lastTailRootOffset = Quaternion.identity;
        Quaternion lastTailMiddleOffset = Quaternion.identity;
        Transform tailRoot, tailMiddle;
        /// <summary>
        /// LateUpdate dereferences the head and the foreleg chain without checks, so skeletal work
        /// runs only when all of them are assigned.
        /// </summary>
        public bool UsesSkeletalAnimation => isActiveAndEnabled && animator && animator.runtimeAnimatorController
            && head && foreUpper && foreLower && foreFoot;
        public float ActualSpeed => actualSpeed;
        public string CurrentAnimation => playing;
        public Transform AttentionTarget => head;
        public float PawReachError { get; private set; }
        public Vector3 VisiblePawContact => foreFoot ? foreFoot.position + cat.transform.forward * pawToeOffset : transform.position;
        /// <summary>
        /// Falls back to the head, which UsesSkeletalAnimation requires.
        /// </summary>
        public Vector3 VisibleMouthContact => mouth ? mouth.position : head.position;

        void Awake()
        {
            // A later clip with the same name overwrites the earlier length.
            foreach (var c in clips) if (c) durations[c.name] = c.length;
            if (animator)
            {
                animator.applyRootMotion = false;
                // Keeps bones evaluated and skinned bounds current while off screen, so IK and
                // contact positions read live bone positions.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.updateMode = AnimatorUpdateMode.Normal;
                foreach (var mesh in animator.GetComponentsInChildren<SkinnedMeshRenderer>(true)) mesh.updateWhenOffscreen = true;
            }
            if (stage && stage.PawTarget) foreach (var renderer in stage.PawTarget.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            // Every transform under the animator, including the animator's own, is snapshotted and
            // restored.
            freezeBones = animator ? animator.GetComponentsInChildren<Transform>(true) : new Transform[0];
            foreach (var bone in freezeBones)
            {
                // Tail bones are found by name; if either is missing, its sway is skipped.
                if (bone.name == "tail_07") tailRoot = bone;
                if (bone.name == "tail.01_08") tailMiddle = bone;
            }
            frozenPositions = new Vector3[freezeBones.Length]; frozenScales = new Vector3[freezeBones.Length]; frozenRotations = new Quaternion[freezeBones.Length];
            // Seeds the cache so a pause before the first LateUpdate restores the starting pose.
            CachePose();

            lastPosition = cat.transform.position;
        }

        /// <summary>
        /// A clip missing from the list counts as 1 second; the .01 floor keeps derived rates
        /// positive.
        /// </summary>
        float Length(string name) => durations.TryGetValue(name, out var d) ? Mathf.Max(.01f, d) : 1f;

        /// <summary>
        /// Clears speed, arrival and tail tracking, then rebinds the animator and forces
        /// Cat_Observe at time 0. Update(0) evaluates that pose at once, and CachePose stores it so
        /// a paused session shows it. Without a controller, only the tracked values are cleared.
        /// </summary>
        public void ResetPresentation()
        {
            lastTailRootOffset = lastTailMiddleOffset = Quaternion.identity;
            lastPosition = cat.transform.position; actualSpeed = arrivalElapsed = PawReachError = 0; arrivedToy = null; playing = null;
            if (!animator || !animator.runtimeAnimatorController) return;
            animator.speed = 1;
            animator.Rebind();
            animator.SetFloat("Gait", 0); animator.SetFloat("CycleRate", 1); animator.SetFloat("ActionRate", 1);
            animator.Play("Cat_Observe", 0, 0);
            animator.Update(0);
            playing = "Cat_Observe";
            CachePose();
        }

        void Update()
        {
            if (!UsesSkeletalAnimation) return;
            if (session.IsRunning)
            {
                // Removes last frame's tail sway before the animator runs; while paused, the
                // offset stays in the frozen pose and is removed once play resumes.
                if (tailRoot) tailRoot.localRotation *= Quaternion.Inverse(lastTailRootOffset);
                if (tailMiddle) tailMiddle.localRotation *= Quaternion.Inverse(lastTailMiddleOffset);
                lastTailRootOffset = lastTailMiddleOffset = Quaternion.identity;
            }
            animator.speed = session.IsRunning ? 1 : 0;
            // lastPosition advances even while paused, so resuming does not turn the whole pause's
            // movement into one frame's delta.
            var delta = cat.transform.position - lastPosition;
            lastPosition = cat.transform.position;
            if (!session.IsRunning || Time.deltaTime <= 0) return;
            // A jump over .5 units in one frame reads as a teleport and gives zero speed; vertical
            // motion is ignored. For example, .01 units horizontally in 1/60 s gives .6 units per
            // second.
            actualSpeed = delta.magnitude > .5f ? 0 : Vector3.ProjectOnPlane(delta, Vector3.up).magnitude / Time.deltaTime;
            // The arrival timer restarts whenever the toy changes or the cat leaves Distracted.
            if (arrivedToy != cat.CurrentDistraction || cat.State != CatState.Distracted) { arrivedToy = cat.CurrentDistraction; arrivalElapsed = 0; }
            // Time spent almost still within .3 units of the toy's target; Choose switches from
            // sniffing after 1.25 seconds.
            if (arrivedToy && actualSpeed < .05f && Vector3.Distance(cat.transform.position, arrivedToy.CatTarget) < .3f) arrivalElapsed += Time.deltaTime;
            bool fastLocomotion = cat.State == CatState.ChasePlayer || stage && stage.IsCarChase ||
                (cat.State == CatState.Distracted && cat.CurrentDistraction && cat.CurrentDistraction.Kind == DistractionKind.Laser);
            // Gait 0 is idle, 1 walk and 2 fast locomotion, damped over .09 s so the blend eases
            // between them.
            animator.SetFloat("Gait", actualSpeed < .015f ? 0 : fastLocomotion ? 2 : 1, .09f, Time.deltaTime);
            // At .5769 units per second while running, the rate is 1; it is clamped to .15 to 3.5
            // and held at 1 when idle.
            animator.SetFloat("CycleRate", actualSpeed < .015f ? 1 : Mathf.Clamp(actualSpeed / (fastLocomotion ? runReferenceSpeed : walkReferenceSpeed), .15f, 3.5f), .06f, Time.deltaTime);
            string action = Choose();
            var stageAction = cat.CurrentScriptedAction;
            // Scripted actions give their own rate; otherwise the jump is stretched to the leap
            // duration and the preparation to its duration. A .8 s jump clip with a .4 s leap
            // plays at rate 2.
            float authoredRate =
                stageAction != null && stageAction.Active ? Mathf.Clamp(stageAction.AnimationRate, .1f, 4f) :
                action == "Cat_Jump" && cat.GarlandAttack ? Length(action) / cat.GarlandAttack.LeapDuration :
                action == "Cat_PrepareJump" ? Length(action) / cat.PreparationDuration : 1;
            animator.SetFloat("ActionRate", authoredRate);
            // Crossfading only on change keeps the current state from restarting every frame.
            if (action == playing) return;
            // Jump and land blend in over .045 s, everything else over .1 s, starting at time 0 on
            // layer 0.
            animator.CrossFadeInFixedTime(action, action == "Cat_Jump" || action == "Cat_Land" ? .045f : .1f, 0, 0);
            playing = action;
        }

        /// <summary>
        /// Returns the first match in priority order: scripted action, garland attack phase,
        /// preparation, search, car chase play, toy handling, then plain locomotion or observing.
        /// </summary>
        string Choose()
        {
            var stageAction = cat.CurrentScriptedAction;
            if (stageAction != null && stageAction.Active)
            {
                string requested = stageAction.AnimationKey;
                // A scripted key is used only if it is Locomotion or a known clip name; any other
                // key plays Cat_Observe.
                return requested == "Locomotion" || durations.ContainsKey(requested) ? requested : "Cat_Observe";
            }
            var attack = cat.GarlandAttack;
            if (attack && attack.IsBusy)
                return attack.IsChewing ? "Cat_Eat" : attack.IsAirborne ? "Cat_Jump" : "Cat_Land";
            if (cat.State == CatState.PrepareAttack) return "Cat_PrepareJump";
            if (cat.State == CatState.Suspicious && actualSpeed < .015f) return "Cat_Search";
            if (cat.State == CatState.Distracted && !cat.CurrentDistraction && stage && stage.IsCarChase)
                return actualSpeed > .015f ? "Locomotion" : "Cat_Play";
            if (cat.State == CatState.Distracted)
            {
                var toy = cat.CurrentDistraction;
                // With no toy, or moving faster than .035, the cat is still walking to it.
                if (!toy || actualSpeed > .035f) return "Locomotion";
                if (toy.Kind == DistractionKind.Food || toy.Kind == DistractionKind.Catnip)
                    return arrivalElapsed < 1.25f ? "Cat_Sniff" : toy.Kind == DistractionKind.Food ? "Cat_Eat" : "Cat_Catnip";
                return "Cat_Play";
            }
            return actualSpeed > .015f ? "Locomotion" : "Cat_Observe";
        }

        void LateUpdate()
        {
            if (!UsesSkeletalAnimation) return;
            // A stopped animator still writes its frozen frame; restoring the cache brings back
            // the last pose with its IK and sway.
            if (!session.IsRunning || Time.deltaTime <= 0) { RestorePose(); return; }
            ApplyBonePresentation();
            ApplyPreparationTail();
            // Cached after every adjustment so a pause freezes exactly what was shown.
            CachePose();
        }

        void ApplyPreparationTail()
        {
            var stageAction = cat.CurrentScriptedAction;
            // The sway plays during a real preparation only while the garland's health is above 1,
            // or during a scripted Cat_PrepareJump, and never while pursuing.
            bool preparing = !cat.IsPursuing && ((cat.State == CatState.PrepareAttack && session.Garland.Health > 1)
                || (stageAction != null && stageAction.Active && stageAction.AnimationKey == "Cat_PrepareJump"));
            if (!preparing) return;
            // Sways at .9 Hz, 22 degrees at the tail root; the middle swings 12 degrees and lags
            // by .65 radians.
            float sway = Mathf.Sin(Time.time * Mathf.PI * 2f * .9f);
            lastTailRootOffset = Quaternion.AngleAxis(22f * sway, Vector3.forward);
            lastTailMiddleOffset = Quaternion.AngleAxis(12f * Mathf.Sin(Time.time * Mathf.PI * 2f * .9f - .65f), Vector3.forward);
            if (tailRoot) tailRoot.localRotation *= lastTailRootOffset;
            if (tailMiddle) tailMiddle.localRotation *= lastTailMiddleOffset;
        }

        void CachePose()
        {
            if (freezeBones == null) return;
            for (int i = 0; i < freezeBones.Length; i++) { frozenPositions[i] = freezeBones[i].localPosition; frozenRotations[i] = freezeBones[i].localRotation; frozenScales[i] = freezeBones[i].localScale; }
        }

        void RestorePose()
        {
            if (freezeBones == null) return;
            for (int i = 0; i < freezeBones.Length; i++) { freezeBones[i].localPosition = frozenPositions[i]; freezeBones[i].localRotation = frozenRotations[i]; freezeBones[i].localScale = frozenScales[i]; }
        }

        /// <summary>
        /// Only the first applicable case runs, since each one returns: scripted paw reach, attack
        /// paw reach, chewing spine bend, then head look.
        /// </summary>
        void ApplyBonePresentation()
        {
            PawReachError = 0f;
            var attack = cat.GarlandAttack;
            var stageAction = cat.CurrentScriptedAction;
            if (stageAction != null && stageAction.Active && !cat.IsPursuing && stageAction.PawWeight > 0f)
            {
                float authorWeight = Mathf.Clamp01(stageAction.PawWeight);
                // The animated rotations are kept so the IK result can be blended in by the
                // authored weight.
                var oldUpper = foreUpper.localRotation; var oldLower = foreLower.localRotation; var oldFoot = foreFoot.localRotation;
                ReachLimb(foreUpper, foreLower, foreFoot, stageAction.PawTarget - cat.transform.forward * pawToeOffset);
                foreUpper.localRotation = Quaternion.Slerp(oldUpper, foreUpper.localRotation, authorWeight);
                foreLower.localRotation = Quaternion.Slerp(oldLower, foreLower.localRotation, authorWeight);
                foreFoot.localRotation = Quaternion.Slerp(oldFoot, foreFoot.localRotation, authorWeight);
                // Measured after blending, so a partial weight leaves a nonzero error.
                PawReachError = Vector3.Distance(VisiblePawContact, stageAction.PawTarget);
                stageAction.ResolvePawContact(VisiblePawContact);
                return;
            }
            if (attack && attack.PawPoseWeight > 0f)
            {
                // This weight is used unclamped, unlike the scripted weight.
                float weight = attack.PawPoseWeight;
                var oldUpper = foreUpper.localRotation; var oldLower = foreLower.localRotation; var oldFoot = foreFoot.localRotation;
                ReachLimb(foreUpper, foreLower, foreFoot, attack.ContactTarget - cat.transform.forward * pawToeOffset);
                var newUpper = foreUpper.localRotation; var newLower = foreLower.localRotation; var newFoot = foreFoot.localRotation;
                foreUpper.localRotation = Quaternion.Slerp(oldUpper, newUpper, weight);
                foreLower.localRotation = Quaternion.Slerp(oldLower, newLower, weight);
                foreFoot.localRotation = Quaternion.Slerp(oldFoot, newFoot, weight);
                PawReachError = Vector3.Distance(VisiblePawContact, attack.ContactTarget);
                attack.ResolvePawContact(VisiblePawContact);
                return;
            }
            // While chewing, the head, neck and spine are bent to bring the mouth to the target,
            // and the legs are then solved back to where they stood.
            if (attack && attack.IsChewing && spineLower && spineUpper && neck && mouth)
            {
                // Foot positions are captured before the spine moves them, so the IK below can
                // plant them again.
                var frontFootPosition = foreFoot.position;
                var rightFootPosition = rightFoot ? rightFoot.position : Vector3.zero;
                var spineChain = new[] { head, neck, spineUpper, spineLower };
                var mouthTarget = attack.ContactTarget;
                // Ten passes over four bones, each step capped at 16 degrees, let the chain
                // converge without snapping.
                for (int iteration = 0; iteration < 10; iteration++)
                    foreach (var bone in spineChain)
                    {
                        var from = mouth.position - bone.position; var to = mouthTarget - bone.position;
                        if (from.sqrMagnitude < .000001f || to.sqrMagnitude < .000001f) continue;
                        var delta = Quaternion.FromToRotation(from, to);
                        delta.ToAngleAxis(out var angle, out var axis);
                        bone.rotation = Quaternion.AngleAxis(Mathf.Min(angle, 16f), axis) * bone.rotation;
                    }
                ReachLimb(foreUpper, foreLower, foreFoot, frontFootPosition);
                if (rightUpper && rightLower && rightFoot) ReachLimb(rightUpper, rightLower, rightFoot, rightFootPosition);
                attack.ResolveMouthContact(VisibleMouthContact);
                return;
            }
            // No head look while an attack, preparation, catnip or eating animation owns the pose.
            if (attack && attack.IsBusy || playing == "Cat_PrepareJump" || playing == "Cat_Catnip" || playing == "Cat_Eat") return;
            // The look goal is the pursuit target, then the scripted look target, then an active
            // toy, then the garland contact.
            Vector3 goal = (cat.State == CatState.ChasePlayer || cat.State == CatState.Suspicious ? cat.PursuitTarget
                : (stageAction != null && stageAction.Active) ? stageAction.LookTarget
                : cat.CurrentDistraction && cat.CurrentDistraction.IsActive ? cat.CurrentDistraction.CatTarget : session.Garland.ContactTarget) - head.position;
            if (goal.sqrMagnitude < .0001f) return;
            // Yaw is measured about the cat's up axis and clamped to 35 degrees each side.
            float yaw = Mathf.Clamp(Vector3.SignedAngle(cat.transform.forward, Vector3.ProjectOnPlane(goal, cat.transform.up), cat.transform.up), -35, 35);
            // The sign is flipped so that a goal above the head tilts it upward; limited to 20
            // degrees.
            float pitch = Mathf.Clamp(-Mathf.Atan2(goal.y, Vector3.ProjectOnPlane(goal, Vector3.up).magnitude) * Mathf.Rad2Deg, -20, 20);
            // Moves 35 percent of the way toward the turned pose.
            head.rotation = Quaternion.Slerp(head.rotation, Quaternion.AngleAxis(yaw, cat.transform.up) * Quaternion.AngleAxis(pitch, cat.transform.right) * head.rotation, .35f);
        }

        // Two-bone IK that preserves measured bone lengths and makes the visible
        // paw contact the effector.  The bend plane is stabilized from the rest
        // pose; controller-driven authored rotations remain on every non-chain bone.
        static void ReachLimb(Transform upper, Transform lower, Transform foot, Vector3 goal)
        {
            Vector3 shoulder = upper.position, elbow = lower.position, wrist = foot.position;
            float l0 = Vector3.Distance(shoulder, elbow), l1 = Vector3.Distance(elbow, wrist);
            // Zero-length bones give no solvable triangle.
            if (l0 < .0001f || l1 < .0001f) return;
            var toGoal = goal - shoulder; float dGoal = toGoal.magnitude;
            // Keeps the goal distance where the law of cosines has a solution and the arm never
            // fully straightens. With bones .1 and .08 and a goal .25 away, d becomes .1791.
            float minReach = Mathf.Abs(l0 - l1) + .0001f, maxReach = (l0 + l1) * .995f;
            float d = Mathf.Clamp(dGoal, minReach, maxReach);
            if (toGoal.sqrMagnitude < .000001f) return;
            toGoal.Normalize();
            // The bend plane comes from the current elbow; if the arm is straight, a fixed axis is
            // used instead.
            Vector3 restNormal = Vector3.Cross(elbow - shoulder, wrist - elbow);
            if (restNormal.sqrMagnitude < .000001f) restNormal = Vector3.Cross(toGoal, Vector3.right);
            Vector3 restElbow = elbow - shoulder;
            Vector3 bend = Vector3.Cross(restNormal.normalized, toGoal).normalized;
            // Flips the bend to the side the elbow already points to, so the joint does not
            // invert.
            if (Vector3.Dot(bend, restElbow - toGoal * Vector3.Dot(restElbow, toGoal)) < 0) bend = -bend;
            // The elbow's distance along the shoulder-to-goal line. With both bones .1 and d .1,
            // this is .05, and the elbow sits .0866 off the line.
            float shoulderDistance = (l0 * l0 + d * d - l1 * l1) / (2 * d);
            Vector3 desiredElbow = shoulder + toGoal * shoulderDistance + bend * Mathf.Sqrt(Mathf.Max(0, l0 * l0 - shoulderDistance * shoulderDistance));
            // The foot's world rotation is restored after its parents turn, so the animated paw
            // orientation is kept.
            Quaternion footRotation = foot.rotation;
            upper.rotation = Quaternion.FromToRotation(lower.position - shoulder, desiredElbow - shoulder) * upper.rotation;
            lower.rotation = Quaternion.FromToRotation(foot.position - lower.position, shoulder + toGoal * d - lower.position) * lower.rotation;
            foot.rotation = footRotation;
        }
    }
}
