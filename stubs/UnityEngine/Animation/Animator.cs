// Stand-in for UnityEngine.Animator: keeps layer 0's current state (a controller clip), its time and the parameters; the state's clip poses the transforms it names (no blending).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, Fixed, UnscaledTime }

    public sealed class Animator : Behaviour
    {
        internal const string BaseLayer = "Base Layer";
        static readonly List<Animator> enabledAnimators = new List<Animator>();

        static Animator()
        {
            StandIn.Loop.AfterUpdate += () => AdvanceAll(false);
            StandIn.Loop.PhysicsStep += () => AdvanceAll(true);
            StandIn.Loop.Resetting += enabledAnimators.Clear;
        }

        [SerializeField] RuntimeAnimatorController controller;
        [SerializeField] Avatar avatarValue;
        [SerializeField] float speedValue = 1f;
        [SerializeField] bool applyRootMotionValue;
        [SerializeField] AnimatorCullingMode cullingModeValue = AnimatorCullingMode.AlwaysAnimate;
        [SerializeField] AnimatorUpdateMode updateModeValue = AnimatorUpdateMode.Normal;

        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        AnimationClip state;
        float stateTime;
        bool initialized;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { controller = value; Rebind(); }
        }
        public Avatar avatar { get => avatarValue; set => avatarValue = value; }
        public float speed { get => speedValue; set => speedValue = value; }
        /// <summary>
        /// applyRootMotion is only stored: the stub never moves the object by root motion, unlike
        /// Unity, which applies the clip's root motion when it is true.
        /// </summary>
        public bool applyRootMotion { get => applyRootMotionValue; set => applyRootMotionValue = value; }
        /// <summary>
        /// cullingMode is only stored: every enabled Animator is advanced each frame, unlike Unity,
        /// which can skip animating while its renderers are not visible.
        /// </summary>
        public AnimatorCullingMode cullingMode { get => cullingModeValue; set => cullingModeValue = value; }
        public AnimatorUpdateMode updateMode { get => updateModeValue; set => updateModeValue = value; }

        public void SetFloat(string name, float value) => floats[name] = value;

        /// <summary>Moves the parameter toward value, closing (1 - 1/e) of the gap every dampTime seconds.</summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime)
        {
            if (dampTime <= 0f || !floats.TryGetValue(name, out float current)) { floats[name] = value; return; }
            floats[name] = current + (value - current) * (1f - Mathf.Exp(-Mathf.Max(0f, deltaTime) / dampTime));
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            AnimationClip target = Target(stateName, layer);
            if (!target) return;
            float time = float.IsNegativeInfinity(normalizedTime) ? (target == state ? stateTime : 0f) : normalizedTime * target.length;
            state = target;
            stateTime = time;
        }

        /// <summary>Switches to the state at once (the fade is not blended) and starts it fixedTimeOffset seconds in.</summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            AnimationClip target = Target(stateName, layer);
            if (!target) return;
            state = target;
            stateTime = fixedTimeOffset;
        }

        /// <summary>Back to the default state at time 0, with the parameters cleared.</summary>
        public void Rebind()
        {
            floats.Clear();
            state = controller ? controller.DefaultState : null;
            stateTime = 0f;
            initialized = true;
        }

        public void Update(float deltaTime)
        {
            Initialize();
            if (!state) return;
            stateTime += deltaTime * speedValue;
            state.SampleAnimation(gameObject, stateTime);
        }

        void Initialize() { if (!initialized) Rebind(); }

        AnimationClip Target(string stateName, int layer)
        {
            if (!controller) { Debug.LogWarning("Animator is not playing an AnimatorController"); return null; }
            if (layer > 0) { Debug.LogWarning("Invalid Layer Index '" + layer + "'"); return null; }
            Initialize();
            AnimationClip target = controller.FindState(stateName);
            if (!target && stateName != null && stateName.StartsWith(BaseLayer + ".")) target = controller.FindState(stateName.Substring(BaseLayer.Length + 1));
            if (!target) Debug.LogWarning("Animator.GotoState: State could not be found");
            return target;
        }

        internal override void EngineEnable()
        {
            enabledAnimators.Add(this);
            Initialize();
        }

        internal override void EngineDisable()
        {
            enabledAnimators.Remove(this);
            initialized = false;
        }

        static void AdvanceAll(bool physicsStep)
        {
            foreach (Animator animator in enabledAnimators.ToArray())
            {
                if ((animator.updateModeValue == AnimatorUpdateMode.Fixed) != physicsStep) continue;
                animator.Update(animator.updateModeValue == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
            }
        }
    }
}
