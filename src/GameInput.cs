/*
 * Gives gameplay code polled input. Movement, sprint and jump come from a private runtime copy of
 * the assigned action asset, looked up by path on every read. Sneak, interact, pause, mouse look
 * and laser fire are standalone actions bound in code. All are created in Awake, enabled and
 * disabled together with the component, and released in OnDestroy.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace SeldeTor
{
    /// <summary>Owns the project's Cozy player and pause actions; scene scripts never construct InputActionReference.action.</summary>
    public sealed class GameInput : MonoBehaviour
    {
        [SerializeField] InputActionAsset sourceActions;
        InputActionAsset actions;
        InputAction crouch;
        InputAction interact;
        InputAction pause;
        InputAction look;
        InputAction fire;

        /// <summary>Reads the existing Space binding (Player/Jump) as a press this frame.</summary>
        public bool JumpPressed => actions.FindAction("Player/Jump", false).WasPressedThisFrame();
        /// <summary>Consumes the existing Space binding for hold-to-jump height.</summary>
        public bool JumpHeld => actions.FindAction("Player/Jump", false).IsPressed();
        /// <summary>Laser-hold input.</summary>
        public bool FireHeld => fire.IsPressed();
        public Vector2 Look => look.ReadValue<Vector2>();
        public Vector2 Move => actions.FindAction("Player/Move", false).ReadValue<Vector2>();
        public bool Sprint => actions.FindAction("Player/Sprint", false).IsPressed();
        /// <summary>Left and right Control are deliberately equivalent keyboard bindings.</summary>
        public bool Sneak => crouch.IsPressed();
        public bool InteractPressed => interact.WasPressedThisFrame();
        public bool PausePressed => pause.WasPressedThisFrame();

        void Awake()
        {
            // Instantiating gives this component its own copy of the asset, so enabling, disabling
            // and destroying it here leaves the source asset untouched.
            actions = Instantiate(sourceActions);
            crouch = new InputAction("Sneak", type: InputActionType.Button, binding: "<Keyboard>/leftCtrl");
            crouch.AddBinding("<Keyboard>/rightCtrl");
            interact = new InputAction("InteractTap", type: InputActionType.Button, binding: "<Keyboard>/e");
            pause = new InputAction("Pause", type: InputActionType.Button, binding: "<Keyboard>/escape");
            // PassThrough reports every delta change without button-style processing, so Look
            // returns the raw mouse movement.
            look = new InputAction("MouseLook", type: InputActionType.PassThrough, binding: "<Mouse>/delta");
            fire = new InputAction("LaserFire", type: InputActionType.Button, binding: "<Mouse>/leftButton");
        }

        void OnEnable() { actions.Enable(); crouch.Enable(); interact.Enable(); pause.Enable(); look.Enable(); fire.Enable(); }
        void OnDisable() { actions.Disable(); crouch.Disable(); interact.Disable(); pause.Disable(); look.Disable(); fire.Disable(); }
        /// <summary>
        /// The copied asset is a Unity object and is destroyed; the actions built in code are
        /// disposed.
        /// </summary>
        void OnDestroy() { Destroy(actions); crouch.Dispose(); interact.Dispose(); pause.Dispose(); look.Dispose(); fire.Dispose(); }
    }
}
