/*
 * Runs a live integration pass on a running game session, using virtual keyboard and mouse devices
 * and the game's own input and interaction code. Run snapshots input, time and AI settings,
 * installs the virtual devices and a log handler, then steps Sequence frame by frame under a 15 s
 * real-time limit. Sequence restarts the round, walks with W until the player's ray focuses the
 * mouse toy, presses E, and waits half a second for the cat to move. Each check records a pass
 * flag and evidence. Cleanup restores the snapshot, a JSON report is written, and OnDestroy covers
 * the case where the object is destroyed mid-run.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using Newtonsoft.Json;

namespace SeldeTor.Tests
{
    /// <summary>Real-driver integration for the Cozy default scene.</summary>
    /// <remarks>Uses one Session.Restart and its running cat director.
    /// It owns nominal W,E, restores exact virtual devices and log handler, avoids Warp/private-state/fixture-collider
    /// shortcuts, restores frame-rate capture, and verifies mouse focus, activation and 0.5 s physical cat movement only (not
    /// a 35 s timer or complete player route).</remarks>
    public sealed class CozyLiveChecks : MonoBehaviour
    {
        /// <summary>
        /// A relative path, so the report lands under the process's current working directory.
        /// </summary>
        const string Folder = "Logs/SeldeTor/CozyRoomV2/Live";

        GameSession session;
        PlayerController player;
        PlayerInteractor interactor;
        GameInput input;
        CatDistraction mouseToy;
        Keyboard keyboard, oldKeyboard;
        Mouse neutralMouse, oldMouse;
        InputActionAsset actions;
        /// <summary>
        /// Each entry is an anonymous object holding name, ok and evidence; passed counts the
        /// entries whose ok was true.
        /// </summary>
        readonly List<object> checks = new List<object>();
        readonly List<string> errors = new List<string>();
        /// <summary>
        /// Nullable because an asset's device filter can be null, meaning no filter, and that state
        /// must be restored as it was.
        /// </summary>
        ReadOnlyArray<InputDevice>? oldDevices;
        InputSettings.BackgroundBehavior oldBackground;
        float began, oldCapture;
        /// <summary>
        /// initialized tells Cleanup and OnDestroy whether there is a snapshot to restore.
        /// </summary>
        bool initialized, sequenceFinished, oldCatEnabled, oldDirectorEnabled, oldActorEnabled;
        int activations;
        int passed;

        public bool Complete { get; private set; }
        /// <summary>
        /// The errors check added at the end of Run is itself in checks, so any recorded error
        /// fails this twice over.
        /// </summary>
        public bool Passed { get { return Complete && sequenceFinished && errors.Count == 0 && passed == checks.Count; } }

        public IEnumerator Run(GameSession source)
        {
            bool ready = false;
            try { Initialize(source); ready = true; }
            catch (System.Exception ex) { errors.Add(ex.ToString()); }

            if (ready)
            {
                // Nested enumerators are pushed and stepped here rather than handed to Unity, so a
                // MoveNext at any depth runs inside the try; C# forbids a yield return inside a
                // try that has a catch, so the yield sits outside it.
                Stack<IEnumerator> routines = new Stack<IEnumerator>();
                routines.Push(Sequence());
                while (routines.Count > 0)
                {
                    object current = null; bool next = false; bool fatal = false;
                    try
                    {
                        // Measured in real time from began, so a paused or slowed game clock still
                        // hits the 15 s limit.
                        if (Time.realtimeSinceStartup - began > 15f) throw new System.TimeoutException("Live integration timed out.");
                        next = routines.Peek().MoveNext();
                        if (next) current = routines.Peek().Current;
                    }
                    catch (System.Exception ex) { errors.Add(ex.ToString()); fatal = true; }
                    // A fatal error abandons every routine on the stack; Cleanup and Save still
                    // run below.
                    if (fatal) break;
                    if (!next) { routines.Pop(); continue; }
                    // Anything that is not an enumerator, such as null, goes to Unity and waits
                    // one frame.
                    if (current is IEnumerator nested) routines.Push(nested);
                    else yield return current;
                }
            }

            // Runs before the errors check, so failures during cleanup are counted in the report.
            Cleanup();
            Check("Runtime console and coroutine errors", errors.Count == 0, new { errors });
            Complete = true; Save(sequenceFinished);
            Debug.Log("[Cozy live] " + passed + "/" + checks.Count + "; complete=" + sequenceFinished + "; passed=" + Passed);
        }

        void Initialize(GameSession source)
        {
            if (!source) throw new System.ArgumentNullException("source");
            session = source; player = session.Player;
            interactor = player.GetComponent<PlayerInteractor>();
            // Reads private fields by reflection; a missing field makes GetField return null and
            // the GetValue call throw.
            input = Field<GameInput>(player, "input");
            actions = Field<InputActionAsset>(input, "actions");
            // First throws if no distraction of the Mouse kind exists, which Run records as an
            // error.
            mouseToy = session.Distractions.First(t => t.Kind == DistractionKind.Mouse);
            if (!session.Director || !interactor || !input || !actions) throw new System.InvalidOperationException("Live scene input/director references missing.");

            // Snapshot taken before any change, so Cleanup can put back exactly these values.
            began = Time.realtimeSinceStartup; oldCapture = Time.captureDeltaTime; oldBackground = InputSystem.settings.backgroundBehavior;
            oldDevices = actions.devices; oldKeyboard = Keyboard.current; oldMouse = Mouse.current;
            oldCatEnabled = session.Cat.enabled; oldDirectorEnabled = session.Director.enabled; oldActorEnabled = session.Director.Actor.enabled;
            // Set before the devices are added, so a failure on any later line still gets a full
            // Cleanup.
            initialized = true; Application.logMessageReceived += Log;
            // IgnoreFocus lets the queued virtual input reach the actions even when the game
            // window lacks focus.
            InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
            keyboard = InputSystem.AddDevice<Keyboard>("Cozy live E with enabled AI");
            neutralMouse = InputSystem.AddDevice<Mouse>("Cozy live neutral mouse");
            // Limits the asset to the two virtual devices, so real hardware cannot add or steal
            // input.
            actions.devices = new ReadOnlyArray<InputDevice>(new InputDevice[] { keyboard, neutralMouse });
            // An all-zero mouse state gives no look delta, so only Aim steers the camera.
            InputSystem.QueueStateEvent(neutralMouse, new MouseState(), -1);
            mouseToy.Activated += Activated;
        }

        IEnumerator Sequence()
        {
            // AI is switched on after Restart, so the round begins with the cat, director and
            // actor running.
            session.Restart(); session.Director.enabled = session.Director.Actor.enabled = session.Cat.enabled = true;
            // With no keys given, Keys queues an all-released keyboard state.
            Keys();
            yield return null; yield return null;
            Vector3 start = player.transform.position;
            Check("One real Restart starts at authored spawn with AI enabled", session.IsRunning &&
                Vector3.Distance(start, player.Spawn) < .006f && session.Cat.enabled && session.Director.enabled,
                new { session = V(player.Spawn), start = V(start), target = V(mouseToy.InteractionPosition), cat = session.Cat.enabled, director = session.Director.enabled });

            Aim(mouseToy.InteractionPosition);
            float walkStart = Time.time, walkSeconds = 0f;
            // The nominal 0.15 s of W before the focus check.
            Keys(Key.W); yield return Wait(.15f);
            // Checks both the device key and the bound Move action, proving the key travelled
            // through the game's input path.
            bool wDelivered = keyboard.wKey.isPressed && input.Move.y > .5f; walkSeconds += Time.time - walkStart;
            Keys(); yield return null; yield return null; Aim(mouseToy.InteractionPosition); yield return null; yield return null;
            // Up to 0.8 s more walking is allowed only if focus has not yet been reached;
            // walkSeconds adds both phases.
            walkStart = Time.time; const float budget = .80f; float deadline = Time.time + budget;
            // Re-aims every frame because the eye moves as the player walks.
            if (interactor.Focus != mouseToy || !interactor.CanInteract) { Keys(Key.W); while (Time.time < deadline && (interactor.Focus != mouseToy || !interactor.CanInteract)) { Aim(mouseToy.InteractionPosition); yield return null; } walkSeconds += Time.time - walkStart; Keys(); yield return null; yield return null; }
            Aim(mouseToy.InteractionPosition); yield return null; yield return null;
            bool focused = interactor.Focus == mouseToy && interactor.CanInteract;
            Check("Actual W from spawn reaches real mouse ray focus", focused && wDelivered && Vector3.Distance(start, player.transform.position) > .005f, new { focused, wDelivered, walkSeconds, moved = Vector3.Distance(start, player.transform.position), eye = V(player.EyePosition), target = V(mouseToy.InteractionPosition), prompt = interactor.Prompt });
            // Stopping here leaves sequenceFinished false, so Passed is false even though no later
            // check was recorded.
            if (!focused) yield break;

            // E is held for one frame, and InteractPressed is read in that same frame.
            Keys(Key.E); yield return null; bool delivered = keyboard.eKey.isPressed && input.InteractPressed;
            yield return null; Keys(); yield return null; yield return null;
            // Requires exactly one activation, so a double trigger from a single press fails.
            Check("Bound E activates mouse and selects it in live AI", delivered && activations == 1 && mouseToy.IsActive &&
                session.Cat.State == CatState.Distracted && session.Cat.CurrentDistraction == mouseToy,
                new { delivered, activations, active = mouseToy.IsActive, mouseToy.ActiveRemaining, state = session.Cat.State.ToString(), selected = session.Cat.CurrentDistraction == mouseToy });

            Vector3 catStart = session.Cat.transform.position;
            // Waits 0.5 s of scaled game time, counted frame by frame through Wait.
            yield return Wait(.5f); var agent = session.Cat.Movement.Agent;
            Check("Enabled cat physically reacts on NavMesh within0.5s", session.IsRunning && mouseToy.IsActive && session.Cat.State == CatState.Distracted && session.Cat.CurrentDistraction == mouseToy && agent.enabled && agent.isOnNavMesh && Vector3.Distance(catStart, session.Cat.transform.position) > .015f, new { catStart = V(catStart), catNow = V(session.Cat.transform.position), moved = Vector3.Distance(catStart, session.Cat.transform.position), agent.hasPath, status = agent.pathStatus.ToString(), destination = V(agent.destination), target = V(mouseToy.CatTarget) });
            sequenceFinished = true;
        }
        void Activated(CatDistraction toy) { if (toy == mouseToy) activations++; }
        /// <summary>
        /// Yaw is atan2(x, z) and pitch is minus the elevation angle; for d = (0, 1, 1) this gives
        /// yaw 0 and pitch -45, so a target above the eye gives a negative pitch.
        /// </summary>
        void Aim(Vector3 target) { Vector3 d = target - player.EyePosition; player.View.SetLook(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg); }
        IEnumerator Wait(float seconds) { float until = Time.time + seconds; while (Time.time < until) yield return null; }
        void Keys(params Key[] keys)
        {
            // Skipped once the keyboard has been removed, so calls made after cleanup queue
            // nothing.
            if (keyboard != null && keyboard.added) InputSystem.QueueStateEvent(keyboard, new KeyboardState(keys), -1);
        }
        /// <summary>
        /// Warnings and plain logs are ignored; only errors, exceptions and asserts fail the run.
        /// </summary>
        void Log(string message, string trace, LogType type) { if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) errors.Add(message + "\n" + trace); }
        void Check(string name, bool ok, object evidence) { checks.Add(new { name, ok, evidence }); if (ok) passed++; }
        static float[] V(Vector3 value) { return new float[] { value.x, value.y, value.z }; }
        static T Field<T>(object owner, string name) { return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner); }
        void Cleanup()
        {
            if (!initialized) return;
            try
            {
                // Releases all keys before the device is removed, then restores the original
                // device filter.
                mouseToy.Activated -= Activated; Keys(); actions.devices = oldDevices;
                if (keyboard != null && keyboard.added) InputSystem.RemoveDevice(keyboard);
                if (neutralMouse != null && neutralMouse.added) InputSystem.RemoveDevice(neutralMouse);
                // Makes the old devices current again, since adding the virtual ones can replace
                // Keyboard.current and Mouse.current.
                if (oldKeyboard != null && oldKeyboard.added) oldKeyboard.MakeCurrent(); if (oldMouse != null && oldMouse.added) oldMouse.MakeCurrent();
                InputSystem.settings.backgroundBehavior = oldBackground; Time.captureDeltaTime = oldCapture;
                session.Cat.enabled = oldCatEnabled; session.Director.enabled = oldDirectorEnabled; session.Director.Actor.enabled = oldActorEnabled;
            }
            catch (System.Exception ex) { errors.Add("Cleanup: " + ex); }
            finally { initialized = false; Application.logMessageReceived -= Log; }
        }
        /// <summary>
        /// The passed field uses the given complete flag, so an interrupted save reports failure
        /// whatever the checks say.
        /// </summary>
        void Save(bool complete)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Folder + "/live-checks.json", JsonConvert.SerializeObject(new {
                 completedUtc = System.DateTime.UtcNow.ToString("o"), complete, passed = complete && passed == checks.Count && errors.Count == 0,
                 checks, errors, seconds = Time.realtimeSinceStartup - began,
                 note = "One actual Session.Restart at authored spawn, bound virtual KeyboardState W/E through production GameInput and PlayerInteractor, AI/director enabled. Camera aim only; no Warp, cat teleport, direct TryActivate, private state writes or fixture colliders. Nominal0.15s W may continue up to0.8s for actual ray focus; actual duration/distance recorded. Verifies mouse activation and0.5s physical NavMesh response only, not35s boredom or complete player route. Input devices/routing/action device filters and unchanged capture delta restored. No PlayerPrefs/UI settings writes. The real running round remains available to the coordinator."
             }, Formatting.Indented));
        }
        /// <summary>
        /// Destroyed while still initialized means Run never reached its own Cleanup, so the
        /// interruption is recorded and a failed report is saved.
        /// </summary>
        void OnDestroy() { if (initialized) { errors.Add("Live suite interrupted."); Cleanup(); Save(false); } }
    }
}
