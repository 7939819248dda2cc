/*
 * First-person look camera that turns look input into player yaw and camera pitch while the
 * session runs, and locks or releases the cursor to follow the session's running state. Update
 * scales the look input and passes it to SetLook, which turns the player body around Y and this
 * camera around X. LateUpdate then pins the camera to the player's eye height. SyncCursor runs
 * both on session change events and every frame, but acts only when the running flag flips.
 * Locking the cursor, regaining focus or calling ResetLook makes the next frame skip look input.
 */
using UnityEngine;

namespace SeldeTor
{
    /// <summary>
    /// The negative order makes this Update run before scripts left at the default order of zero.
    /// </summary>
    [DefaultExecutionOrder(-40)]
    [RequireComponent(typeof(Camera))]
    public sealed class CameraController : MonoBehaviour
    {
        [SerializeField] private GameSession session;
        [SerializeField] private GameInput input;
        [SerializeField] private PlayerController player;
        [SerializeField, Range(0.01f, 1f)] private float mouseSensitivity = 0.12f;
        [SerializeField, Range(50f, 110f)] private float fieldOfView = 80f;
        [SerializeField, Range(1f, 89f)] private float pitchLimit = 85f;
        [SerializeField] private bool invertY;
        public bool InvertY => invertY;

        public void SetSensitivity(float value) => mouseSensitivity = Mathf.Clamp(value, 0.01f, 1f);
        public void SetInvertY(bool value) => invertY = value;

        private Camera view;
        private float pitch;
        private bool wasRunning;
        private int ignoreLookFrames;

        public float Pitch => pitch;
        public float Sensitivity => mouseSensitivity;

        private void Awake()
        {
            view = GetComponent<Camera>();
            view.orthographic = false;
            view.nearClipPlane = 0.003f;
        }

        private void OnEnable() => session.Changed += SyncCursor;
        private void OnDisable()
        {
            session.Changed -= SyncCursor;
            ReleaseCursor();
        }

        private void Update()
        {
            SyncCursor();
            view.fieldOfView = fieldOfView;
            if (!session.IsRunning) return;
            if (ignoreLookFrames > 0)
            {
                ignoreLookFrames--;
                return;
            }
            Vector2 delta = input.Look * mouseSensitivity;
            // Yaw builds on the player's current world yaw. With invertY off, positive look y
            // lowers pitch, which tilts a Unity camera up. Example: Look (0, 10) at sensitivity
            // 0.12 gives delta.y 1.2, so pitch goes from 0 to -1.2.
            SetLook(player.transform.eulerAngles.y + delta.x,
                pitch + delta.y * (invertY ? 1f : -1f));
        }

        private void LateUpdate()
        {
            // Reapplied every frame so the camera follows eye height changes and keeps the pitch
            // SetLook stored.
            transform.localPosition = Vector3.up * player.EyeHeight;
            transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
        }

        public void SetLook(float yaw, float verticalPitch)
        {
            // Only pitch is clamped. With the default limit of 85, a request of 100 becomes 85,
            // while yaw may grow without bound.
            pitch = Mathf.Clamp(verticalPitch, -pitchLimit, pitchLimit);
            player.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
        }

        public void ResetLook(float yaw)
        {
            SetLook(yaw, 0f);
            ignoreLookFrames = 1;
        }

        private void SyncCursor()
        {
            // Edge triggered: repeated calls with an unchanged running flag do nothing.
            if (wasRunning == session.IsRunning) return;
            wasRunning = session.IsRunning;
            if (wasRunning)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                ignoreLookFrames = 1;
            }
            else ReleaseCursor();
        }

        private void OnApplicationFocus(bool focused)
        {
            if (!focused) ReleaseCursor();
            else if (session.IsRunning)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                ignoreLookFrames = 1;
            }
        }

        private static void ReleaseCursor()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }


    }
}
