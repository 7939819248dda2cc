/*
 * Drives a player movement and vehicle-exit test sequence by queuing virtual keyboard and mouse
 * state into the Input System, then measuring what the player, car and interactor actually do. Run
 * snapshots global input, time, cursor, audio, session and preference state in Initialize, then
 * steps Cases through a hand-driven coroutine stack, so an exception in any nested case is caught,
 * recorded and ends the sequence. Each case starts from Begin, builds box fixtures near Floor
 * through Box, holds keys with Keys and Wait, and records a named result with evidence through
 * Check, which rewrites the JSON report each time. Finish runs Cleanup to restore the snapshot,
 * adds console-error and restoration checks and writes the final report; OnDestroy cleans up and
 * saves an incomplete report if the component is destroyed mid-run.
 */
#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace SeldeTor.Tests
{
    /// <summary>
    /// Exercises the shipped GameInput action bindings through real InputSystem
    /// events and the shipped PlayerController, CharacterController,
    /// BoxCollider, Rigidbody and PlayerInteractor. Scene fixtures outside the
    /// cozy room are this suite's setup: the real camera ray/E preflight
    /// decides whether the target is focused.
    /// </summary>
    public sealed class CozyMovementChecks : MonoBehaviour
    {
        /// <summary>
        /// Report directory, relative to the working directory; Run replaces it when it is given an
        /// outputFolder.
        /// </summary>
        string Folder = "Logs/SeldeTor/CozyRoomV2/Movement";
        /// <summary>
        /// Set only by Run when an outputFolder is passed, so the JumpVariants cases run only in
        /// that mode.
        /// </summary>
        bool runJumpVariants;
        /// <summary>
        /// Layer mask passed to every overlap, ray and sweep query the suite makes itself; Box puts
        /// fixtures on layer 8, and the clearance case moves some to layer 9.
        /// </summary>
        const int SolidMask = 768;
        const int InteractMask = 1792;
        /// <summary>
        /// World anchor for all fixtures and warps. baseFloor is centred 0.08 below it with height
        /// 0.16, so its top surface lies exactly at Floor.y.
        /// </summary>
        static readonly Vector3 Floor = new Vector3(20, 3, 20);
        /// <summary>
        /// Anonymous objects serialised into the report: one entry per Check call and one per Trace
        /// frame sample.
        /// </summary>
        readonly List<object> checks = new List<object>();
        readonly List<object> samples = new List<object>();
        /// <summary>
        /// Setup, coroutine, console and cleanup errors; any entry makes Passed false.
        /// </summary>
        readonly List<string> errors = new List<string>();
        /// <summary>
        /// Temporary fixtures that Begin removes before each case; baseFloor is not listed here and
        /// lives until Cleanup destroys the whole fixture object.
        /// </summary>
        readonly List<GameObject> obstacles = new List<GameObject>();

        /// <summary>
        /// Set only by Finish, after cleanup and the final checks; OnDestroy leaves it false.
        /// </summary>
        public bool Complete
        {
            get;
            private set;
        }

        public bool Passed
        {
            get
            {
                // passed == total also covers the two checks Finish adds after Cleanup, so a
                // failed restoration fails the suite too.
                return Complete && sequenceFinished && cleanupComplete && passed == total && errors.Count == 0;
            }
        }

        /// <summary>
        /// Snapshot of one PlayerPrefs key. integer chooses whether intValue or floatValue is
        /// meaningful; existed false means the key is deleted on restore.
        /// </summary>
        sealed class Preference
        {
            public string key;
            public bool existed;
            public bool integer;
            public int intValue;
            public float floatValue;
        }

        /// <summary>
        /// Callers start this as a coroutine and poll Complete and Passed. The nested IEnumerators
        /// from Cases are driven by hand on a stack rather than yielded to Unity, because C#
        /// forbids yield return inside a try block that has a catch; this way every MoveNext runs
        /// inside try/catch and a failure anywhere in the tree is caught here.
        /// </summary>
        public IEnumerator Run(GameSession source, string outputFolder = null)
        {
            // An explicit folder also turns on the jump variant cases.
            if (outputFolder != null)
            {
                Folder = outputFolder;
                runJumpVariants = true;
            }

            var ready = false;
            // A rejected second Run leaves the running suite's state to that suite.
            var running = initialized;
            try
            {
                Initialize(source);
                ready = true;
            }
            catch (Exception exception)
            {
                errors.Add("SETUP: " + exception);
            }

            // Setup failed: Finish restores and reports whatever was captured, unless another run
            // owns that state.
            if (!ready)
            {
                if (!running) Finish();
                yield break;
            }

            var coroutines = new Stack<IEnumerator>();
            coroutines.Push(Cases());
            while (coroutines.Count > 0)
            {
                object yielded = null;
                var advanced = false;
                var stopForError = false;
                IEnumerator child;
                try
                {
                    // Real time is used because Time.time follows the fixed capture delta and no
                    // longer tracks the wall clock; 170 seconds bounds the whole run.
                    if (Time.realtimeSinceStartup - began > 170f)
                    {
                        throw new TimeoutException("Movement suite exceeded170 real seconds.");
                    }

                    // Only the innermost enumerator advances; when it ends it is popped below and
                    // its parent resumes on the next pass.
                    advanced = coroutines.Peek().MoveNext();
                    if (advanced)
                    {
                        yielded = coroutines.Peek().Current;
                    }
                }
                catch (Exception exception)
                {
                    errors.Add(exception.ToString());
                    stopForError = true;
                }

                if (stopForError)
                {
                    // The first error ends the whole sequence. sequenceFinished then stays false,
                    // so Passed is false even if every recorded check passed.
                    break;
                }

                if (!advanced)
                {
                    coroutines.Pop();
                    continue;
                }

                // A yielded IEnumerator is a sub-case and runs inline on this stack; anything
                // else, such as null for one frame, is handed to Unity's scheduler. Example: Cases
                // yields Step(...), which is pushed; Step yields Begin(), pushed; Begin yields
                // Wait(...), pushed; Wait yields null, which reaches Unity.
                child = yielded as IEnumerator;
                if (child != null)
                {
                    coroutines.Push(child);
                }
                else
                {
                    yield return yielded;
                }
            }

            // Reached both after Cases ends and after the first error, so cleanup and the final
            // report follow every run that got past setup.
            Finish();
        }

        /// <summary>
        /// Scene objects under test, resolved once in Initialize.
        /// </summary>
        GameSession session;
        PlayerController player;
        PlayerInteractor interactor;
        GameInput input;
        ToyCarController car;
        /// <summary>
        /// Virtual devices this suite adds and later removes; the previous fields hold the devices
        /// that were current before, made current again in Cleanup.
        /// </summary>
        Keyboard keyboard;
        Keyboard previousKeyboard;
        Mouse mouse;
        Mouse previousMouse;
        InputActionAsset actions;
        /// <summary>
        /// The action asset's device filter at start; null means the asset was not restricted to
        /// particular devices, and Finish compares against this value.
        /// </summary>
        ReadOnlyArray<InputDevice>? oldActionDevices;
        InputSettings.BackgroundBehavior oldBackground;
        GameObject fixture;
        Collider baseFloor;
        /// <summary>
        /// Real-time start, used by the timeout in Run and by realTime in the report.
        /// </summary>
        float began;
        float oldCapture;
        float oldTimeScale;
        float oldFixedDelta;
        /// <summary>
        /// True from the end of the state snapshot until Cleanup, so Cleanup restores only values
        /// that were captured and a second Run is rejected.
        /// </summary>
        bool initialized;
        bool sequenceFinished;
        bool cleanupComplete;
        bool preferencesRestored;
        bool oldCatEnabled;
        bool oldDirectorEnabled;
        bool oldActorEnabled;
        bool oldPlayerEnabled;
        bool oldViewEnabled;
        bool oldAudioPause;
        bool oldCursorVisible;
        CursorLockMode oldCursorLock;
        readonly List<Preference> preferences = new List<Preference>();
        SessionState originalSessionState;
        int total;
        int passed;
        /// <summary>
        /// Results handed from SetupCar and PressE to the case that yielded them, since a coroutine
        /// cannot return a value.
        /// </summary>
        bool lastEntered;
        bool lastInputDelivered;
        bool lastConsumed;

        /// <summary>
        /// Resolves private fields by reflection and throws if any required object is missing,
        /// before anything is changed. Every old value and the preference snapshot are taken before
        /// initialized is set; everything after that line mutates global state, so an exception
        /// there still leads Cleanup to restore it.
        /// </summary>
        void Initialize(GameSession source)
        {
            if (initialized)
            {
                throw new InvalidOperationException("This suite is already running.");
            }
            if (!source)
            {
                throw new ArgumentNullException("source");
            }

            session = source;
            player = session.Player;
            // Without a Director the car is any ToyCarController found in the loaded scenes.
            car = session.Director ? session.Director.Car : FindAnyObjectByType<ToyCarController>();
            interactor = player.GetComponent<PlayerInteractor>();
            input = Field<GameInput>(player, "input");
            actions = Field<InputActionAsset>(input, "actions");
            if (!car || !interactor || !input || !actions)
            {
                throw new InvalidOperationException("Missing actual car/interactor/GameInput/actions.");
            }

            began = Time.realtimeSinceStartup;
            originalSessionState = session.State;
            oldTimeScale = Time.timeScale;
            oldCapture = Time.captureDeltaTime;
            oldFixedDelta = Time.fixedDeltaTime;
            oldBackground = InputSystem.settings.backgroundBehavior;
            previousKeyboard = Keyboard.current;
            previousMouse = Mouse.current;
            oldActionDevices = actions.devices;
            oldCursorLock = Cursor.lockState;
            oldCursorVisible = Cursor.visible;
            oldAudioPause = AudioListener.pause;
            oldCatEnabled = session.Cat.enabled;
            // With no Director these record false; Cleanup writes them back only when a Director
            // exists.
            oldDirectorEnabled = session.Director && session.Director.enabled;
            oldActorEnabled = session.Director && session.Director.Actor.enabled;
            oldPlayerEnabled = player.enabled;
            oldViewEnabled = player.View.enabled;
            SavePreferences();
            initialized = true;

            Application.logMessageReceived += Log;
            // Lets the queued virtual events be processed while the application window lacks
            // focus.
            InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
            keyboard = InputSystem.AddDevice<Keyboard>("Cozy movement real input checks");
            mouse = InputSystem.AddDevice<Mouse>("Cozy movement neutral mouse");
            // Restricting the actions to the two virtual devices keeps physical keyboard and mouse
            // input from reaching the bindings during the run.
            actions.devices = new InputDevice[] { keyboard, mouse };
            // Fixes Time.deltaTime at 1/60 per rendered frame whatever the real frame rate, so
            // Time.time advances 1/60 per frame and every Wait is a frame count: Wait(0.16f) is
            // about ten frames.
            Time.captureDeltaTime = 1f / 60f;
            Time.timeScale = 1f;

            fixture = new GameObject("TEST ONLY - Cozy movement physics fixtures outside room");
            // Passed as non-temporary so it survives ClearObstacles; the step and jump cases stand
            // on it as a continuous floor.
            baseFloor = Box("Continuous real floor", Floor + Vector3.down * 0.08f,
                new Vector3(8f, 0.16f, 8f), false).GetComponent<Collider>();
            // Writes a first report so a run that dies early still leaves a file.
            Save(false);
        }

        /// <summary>
        /// Each case yields Begin first, resetting session, input and fixtures. sequenceFinished is
        /// set only when the last case returns.
        /// </summary>
        IEnumerator Cases()
        {
            yield return Begin();

            var start = player.transform.position;
            Keys(Key.W);
            yield return Wait(0.16f);
            // W is queued, and about ten frames later the key, the bound Move axis, the controller
            // speed and a forward z gain must all show it.
            bool routeMove = keyboard.wKey.isPressed &&
                             input.Move.y > 0.5f && player.Speed > 0.1f &&
                             player.transform.position.z > start.z + 0.01f;
            Keys(Key.W, Key.Space);
            // One frame lets Space be processed; JumpPressed is sampled on that frame.
            yield return null;
            bool routeJumpDispatch = keyboard.spaceKey.isPressed &&
                                     input.JumpHeld && input.JumpPressed;
            Check("Input routing: real bound W and Space reach the current controller",
                  routeMove && routeJumpDispatch && session.IsRunning,
                  new
                  {
                      wDelivered = routeMove,
                      spaceDelivered = routeJumpDispatch,
                      move = new[] { input.Move.x, input.Move.y },
                      jumpHeld = input.JumpHeld,
                      jumpPressed = input.JumpPressed,
                      backgroundBehavior = InputSystem.settings.backgroundBehavior.ToString()
                  });
            // Every later case drives the same bindings, so if routing fails they cannot mean
            // anything. The sequence ends here with sequenceFinished false.
            if (!routeMove || !routeJumpDispatch)
            {
                yield break;
            }

            // Tolerance is 0.1 mm; autoStepHeight is a private field read by reflection.
            Check("Production player is the10cm capsule with25mm automatic step",
                  Mathf.Abs(player.Body.height - 0.10f) < 0.0001f &&
                  Mathf.Abs(Field<float>(player, "autoStepHeight") - 0.025f) < 0.0001f,
                  new
                  {
                      player.Body.height,
                      player.Body.radius,
                      skin = player.Body.skinWidth,
                      stepOffset = player.Body.stepOffset
                  });

            // Heights from 2 mm up to 25 mm, the step limit asserted above, must be climbed by
            // walking alone.
            foreach (var height in new[] { 0.002f, 0.005f, 0.010f, 0.020f, 0.025f })
            {
                yield return Step(height, false, false);
            }
            // 55 mm exceeds the step limit and must block; 20 mm is climbable, but the ceiling
            // fixture leaves too little headroom above it.
            yield return Step(0.055f, true, false);
            yield return Step(0.020f, true, true);
            yield return OrdinaryJump();
            if (runJumpVariants)
            {
                yield return JumpVariants();
            }
            yield return CrouchUnderCeiling();
            yield return CapsuleClearance();
            yield return FastCarExit();
            yield return WallExit(false);
            yield return WallExit(true);
            yield return ThinWallExit();
            sequenceFinished = true;
        }

        /// <summary>
        /// Releases every key and mouse input, removes earlier fixtures and restarts the session,
        /// then disables Director, Actor and Cat so only the player moves. The player is warped 3
        /// mm above Floor and 0.20 m behind it, looking along +z, and 0.12 seconds (about 7 frames)
        /// let it settle. Throws, ending the sequence, if Restart did not leave the session
        /// running.
        /// </summary>
        IEnumerator Begin()
        {
            Keys();
            NeutralMouse();
            ClearObstacles();
            session.Restart();
            // Re-enabled because the coyote case in JumpVariants disables it.
            baseFloor.enabled = true;
            if (session.Director)
            {
                session.Director.enabled = false;
                session.Director.Actor.enabled = false;
            }
            session.Cat.enabled = false;
            session.Cat.Movement.Stop();
            player.enabled = true;
            player.View.enabled = true;
            player.Warp(Floor + new Vector3(0, 0.003f, -0.20f));
            player.View.SetLook(0, 0);
            // Warp moves the transform; syncing makes physics queries see the new pose at once.
            Physics.SyncTransforms();
            yield return Wait(0.12f);
            if (!session.IsRunning)
            {
                throw new InvalidOperationException(
                    "Isolated session.Restart did not leave Running; dismiss " +
                    "menu/introduction before starting this suite.");
            }
        }

        /// <summary>
        /// Walks into a box step with W only for 1.45 seconds (about 87 frames), tracking peak
        /// height, the largest per-frame move, and whether any jump input or non-walking mode
        /// appeared.
        /// </summary>
        IEnumerator Step(float height, bool blocked, bool ceiling)
        {
            yield return Begin();
            // Centred at half its height, so its base is on the floor and its top at height; it
            // spans z from 0.1 to 0.3 past Floor.z and is 0.6 m wide.
            Box("Step " + height, Floor + new Vector3(0, height * 0.5f, 0.2f), new Vector3(0.6f, height, 0.2f));
            if (ceiling)
            {
                // Slab spanning 0.105 to 0.145 above Floor.y and z from -0.1 to 0.5 past Floor.z:
                // with a 20 mm step, only 0.085 m is left above the step top, less than the 0.10 m
                // standing capsule.
                Box("Ceiling blocks step head clearance", Floor + new Vector3(0, 0.125f, 0.2f), new Vector3(0.65f, 0.040f, 0.6f));
            }

            Physics.SyncTransforms();
            var start = player.transform.position;
            var previous = start;
            var maxY = start.y;
            var maxFrameMove = 0f;
            var noJump = true;
            var walking = true;
            Keys(Key.W);
            var end = Time.time + 1.45f;
            while (Time.time < end)
            {
                yield return null;
                var now = player.transform.position;
                maxY = Mathf.Max(maxY, now.y);
                maxFrameMove = Mathf.Max(maxFrameMove, Vector3.Distance(now, previous));
                previous = now;
                // Any jump input, from the key or the action, fails the case, so a climb must come
                // from stepping.
                noJump &= !input.JumpHeld && !input.JumpPressed && !keyboard.spaceKey.isPressed;
                walking &= player.Mode == PlayerMovementMode.Walking;
                Trace("step-" + height + (ceiling ? "-ceiling" : ""));
            }
            Keys();

            var delta = maxY - start.y;
            var endPosition = player.transform.position;
            // 0.34 past Floor.z is 4 cm beyond the step's far edge at 0.3.
            var traverses = endPosition.z > Floor.z + 0.34f;
            var label = (blocked ? "Blocked " : "W-only traverses ") +
                         Mathf.RoundToInt(height * 1000) + "mm step" +
                         (ceiling ? " under low headroom" : "");
            // Traversal needs a rise within -4 mm to +16 mm of the step: for 25 mm, between 21 and
            // 41 mm. Blocked needs the player to stay before z 0.15, only 5 cm past the step's
            // near edge. Both need no frame to move more than 5 cm, which rules out a pop.
            bool pass = noJump && walking && ((blocked ? !traverses && endPosition.z < Floor.z + 0.15f
                                                         : traverses && delta >= height - 0.004f && delta < height + 0.016f)
                                              && maxFrameMove < 0.05f);
            Check(label, pass,
                  new
                  {
                      step = height,
                      ceiling,
                      noJump,
                      walking,
                      traverses,
                      yGain = delta,
                      maxFrameMove,
                      start = V(start),
                      end = V(endPosition),
                      stepOffset = player.Body.stepOffset
                  });
        }

        /// <summary>
        /// Walks 0.25 seconds to reach speed, then holds W and Space together for 0.85 seconds.
        /// airborne needs the player off the ground and over 5 mm up; landed needs it grounded
        /// again within 12 mm of the start after that. The peak rise must be within 9 mm of the
        /// controller's private jumpHeight, and Mantling must never appear.
        /// </summary>
        IEnumerator OrdinaryJump()
        {
            yield return Begin();
            Keys(Key.W);
            yield return Wait(0.25f);
            var start = player.transform.position;
            var maxY = start.y;
            var end = Time.time + 0.85f;
            var airborne = false;
            var landed = false;
            var mantle = false;
            Keys(Key.W, Key.Space);
            while (Time.time < end)
            {
                yield return null;
                var now = player.transform.position;
                maxY = Mathf.Max(maxY, now.y);
                mantle |= player.Mode == PlayerMovementMode.Mantling;
                airborne |= !player.Grounded && now.y > start.y + 0.005f;
                landed |= airborne && player.Grounded && now.y < start.y + 0.012f;
                Trace("ordinary-held-jump");
            }
            Keys();
            var height = Field<float>(player, "jumpHeight");
            Check("Ordinary held ballistic jump reaches the authored height and lands",
                  airborne && landed && !mantle &&
                  maxY - start.y >= height - 0.009f && maxY - start.y <= height + 0.009f,
                  new
                  {
                      rise = maxY - start.y,
                      airborne,
                      landed,
                      mantle,
                      deltaTime = Time.captureDeltaTime
                  });
        }

        /// <summary>
        /// Five sub-cases, each after its own Begin: tap height, air steering, ceiling cut, a jump
        /// just after leaving an edge, and a press buffered before landing.
        /// </summary>
        IEnumerator JumpVariants()
        {
            yield return Begin();
            var floor = player.transform.position.y;
            var peak = floor;
            Keys(Key.Space);
            // Space is held for exactly two frames before release, a short press. The rise must
            // fall between 35 and 130 mm, with the player back on the ground 0.8 seconds later.
            yield return null;
            yield return null;
            Keys();
            var end = Time.time + 0.8f;
            while (Time.time < end)
            {
                yield return null;
                peak = Mathf.Max(peak, player.transform.position.y);
                Trace("tap-jump");
            }
            Check("Short real Space tap gives a lower controllable jump",
                  peak - floor > 0.035f && peak - floor < 0.13f && player.Grounded,
                  new { rise = peak - floor, player.Grounded });

            yield return Begin();
            var start = player.transform.position;
            Keys(Key.Space);
            yield return Wait(0.06f);
            // D is added 0.06 seconds into the jump while Space stays held through landing; ending
            // grounded within 12 mm of the start shows no second jump fired from the held key, and
            // x must gain more than 5 cm.
            Keys(Key.Space, Key.D);
            end = Time.time + 0.65f;
            while (Time.time < end)
            {
                yield return null;
                Trace("air-steering");
            }
            Check("Held Space allows air steering and never auto-jumps on landing",
                  player.transform.position.x - start.x > 0.05f && player.Grounded &&
                  player.transform.position.y < start.y + 0.012f,
                  new
                  {
                      start = V(start),
                      end = V(player.transform.position),
                      player.Grounded
                  });

            yield return Begin();
            floor = player.transform.position.y;
            peak = floor;
            // Slab 0.03 thick centred 0.170 above Floor.y, so its underside is at 0.155, the
            // figure recorded in the evidence. The rise must stay between 15 and 65 mm.
            Box("Actual jump headroom", Floor + Vector3.up * 0.170f, new Vector3(1f, 0.03f, 1f));
            Physics.SyncTransforms();
            Keys(Key.Space);
            end = Time.time + 0.8f;
            while (Time.time < end)
            {
                yield return null;
                peak = Mathf.Max(peak, player.transform.position.y);
                Trace("jump-headroom");
            }
            Check("Ceiling collision cuts ascent without penetrating or repeated jumps",
                  peak - floor < 0.065f && peak - floor > 0.015f && player.Grounded,
                  new { rise = peak - floor, ceiling = Floor.y + 0.170f - 0.015f, player.Grounded });

            yield return Begin();
            // Only the platform supports the player now: its top is at Floor.y and it ends 0.15 m
            // past Floor.z, so walking forward from -0.1 runs off its far edge.
            baseFloor.enabled = false;
            Box("Actual short coyote platform", Floor + new Vector3(0, -0.05f, 0), new Vector3(0.5f, 0.10f, 0.3f));
            Physics.SyncTransforms();
            player.Warp(Floor + new Vector3(0, 0.003f, -0.1f));
            yield return Wait(0.12f);
            Keys(Key.W);
            end = Time.time + 1.5f;
            // Waits for the first frame without ground, capped at 1.5 seconds; start is the
            // position there, and Space comes one frame later.
            while (player.Grounded && Time.time < end)
            {
                yield return null;
            }
            start = player.transform.position;
            yield return null;
            Keys(Key.W, Key.Space);
            peak = start.y;
            end = Time.time + 0.4f;
            while (Time.time < end)
            {
                yield return null;
                peak = Mathf.Max(peak, player.transform.position.y);
                Trace("coyote-jump");
            }
            Check("Real Space one frame after walking off an edge still jumps",
                  peak - start.y > 0.18f,
                  new
                  {
                      start = V(start),
                      rise = peak - start.y,
                      note = "Outside-room platform fixture; real W and Space after support loss."
                  });

            yield return Begin();
            floor = player.transform.position.y;
            Keys(Key.Space);
            yield return Wait(0.32f);
            Keys();
            end = Time.time + 1f;
            // Holds Space for 0.32 seconds, then waits until the player is falling
            // (verticalVelocity below zero) and within 40 mm of the floor, or until 1 second
            // passes, before pressing Space again.
            while ((player.transform.position.y > floor + 0.04f || Field<float>(player, "verticalVelocity") >= 0f) && Time.time < end)
            {
                yield return null;
            }
            start = player.transform.position;
            Keys(Key.Space);
            peak = start.y;
            end = Time.time + 0.5f;
            while (Time.time < end)
            {
                yield return null;
                peak = Mathf.Max(peak, player.transform.position.y);
                Trace("buffered-landing-jump");
            }
            Keys();
            yield return Wait(0.25f);
            // start above floor plus 5 mm shows the press came while still airborne; a rise over
            // 0.19 m afterwards shows it produced a full new jump.
            Check("Real Space just before landing is buffered into the next jump",
                  start.y > floor + 0.005f && peak - floor > 0.19f && player.Grounded,
                  new
                  {
                      start = V(start),
                      floor,
                      rise = peak - floor,
                      player.Grounded
                  });
        }

        /// <summary>
        /// Calls FreeCapsule directly with the controller disabled, so the player's own update
        /// cannot move it between fixture placement and query; the finally restores the flag even
        /// if a check throws. 0.10 matches the standing height asserted earlier, and 0.055 lies
        /// under the crouched bound of 0.057 used by CrouchUnderCeiling. Each fixture's collider is
        /// disabled after its check because Destroy is deferred to the end of the frame, while a
        /// disabled collider leaves queries at once.
        /// </summary>
        IEnumerator CapsuleClearance()
        {
            yield return Begin();
            Keys();
            var origin = player.transform.position;
            var controllerWasEnabled = player.enabled;
            player.enabled = false;
            try
            {
                Check("FreeCapsule ignores its own CharacterController",
                      player.FreeCapsule(origin, 0.10f),
                      new { origin = V(origin) });

                var ownChild = Box("Own child collider ignored", origin + Vector3.up * 0.045f,
                    Vector3.one * 0.006f);
                // A 6 mm layer 9 box parented to the player, which FreeCapsule must skip as part
                // of the player.
                ownChild.layer = 9;
                ownChild.transform.SetParent(player.transform, true);
                Physics.SyncTransforms();
                Check("FreeCapsule ignores self children",
                      player.FreeCapsule(origin, 0.10f), new { ownChild.name });
                ownChild.GetComponent<Collider>().enabled = false;

                var solid = Box("Layer9 solid clearance blocker", origin + Vector3.up * 0.04f,
                    Vector3.one * 0.012f);
                solid.layer = 9;
                Physics.SyncTransforms();
                Check("FreeCapsule includes layer9 solid obstacles",
                      !player.FreeCapsule(origin, 0.10f), new { solid.layer });
                solid.GetComponent<Collider>().enabled = false;

                // Occupies 0.074 to 0.090 above origin: inside a 0.10 standing capsule but above a
                // 0.055 crouched one.
                var ceilingBox = Box("Standing clearance only", origin + Vector3.up * 0.082f,
                    new Vector3(0.03f, 0.016f, 0.03f));
                Physics.SyncTransforms();
                Check("Crouch clearance stays available below a standing obstruction",
                      !player.FreeCapsule(origin, 0.10f) && player.FreeCapsule(origin, 0.055f),
                      new
                      {
                          standClear = player.FreeCapsule(origin, 0.10f),
                          crouchClear = player.FreeCapsule(origin, 0.055f)
                      });
                ceilingBox.GetComponent<Collider>().enabled = false;

                // 32 overlapping 3 mm boxes packed 0.7 m to the side: x offsets of (i%4 - 1.5) mm
                // run from -1.5 to +1.5 mm, and integer i/4 raises each row of four by 1 mm, from
                // 40 to 47 mm above the origin.
                var saturationOrigin = origin + Vector3.right * 0.7f;
                const int occupants = 32;
                for (int i = 0; i < occupants; i++)
                {
                    Box("Capsule overlap saturation " + i,
                        saturationOrigin + new Vector3((i % 4 - 1.5f) * 0.001f,
                            0.04f + i / 4 * 0.001f, 0),
                        Vector3.one * 0.003f);
                }
                Physics.SyncTransforms();
                // Confirms all 32 really lie inside the capsule volume, so FreeCapsule is judged
                // against a full overlap.
                var saturated = Physics.OverlapCapsule(
                    saturationOrigin + Vector3.up * 0.015f,
                    saturationOrigin + Vector3.up * 0.087f, 0.012f,
                    SolidMask, QueryTriggerInteraction.Ignore);
                Check("All32 overlap slots fail closed instead of missing blockers",
                      saturated.Length >= occupants && !player.FreeCapsule(saturationOrigin, 0.10f),
                      new { returned = saturated.Length });
            }
            finally
            {
                player.enabled = controllerWasEnabled;
            }
            // Keeps this a coroutine that yields at least one frame.
            yield return null;
        }

        /// <summary>
        /// Ctrl is held 0.20 seconds first so the player is already crouched when the ceiling
        /// appears. The slab spans 0.07 to 0.10 above Floor.y and z 0.0 to 0.4 past Floor.z: below
        /// the 0.10 standing height but above the crouched bound of 0.057.
        /// </summary>
        IEnumerator CrouchUnderCeiling()
        {
            yield return Begin();
            Keys(Key.LeftCtrl);
            yield return Wait(0.20f);
            Box("Real crouch ceiling", Floor + new Vector3(0, 0.085f, 0.2f),
                new Vector3(0.6f, 0.03f, 0.4f));
            Physics.SyncTransforms();
            Keys(Key.LeftCtrl, Key.W);
            yield return Wait(1.55f);
            // Sampled while Ctrl is still down: sneak input active, short capsule, and at least
            // 0.1 m under the slab.
            bool entered = input.Sneak && player.IsSneaking &&
                           player.Body.height < 0.057f &&
                           player.transform.position.z > Floor.z + 0.1f;
            // After Ctrl is released the player must still be sneaking, because CanStand is false
            // beneath the slab.
            Keys();
            yield return Wait(0.15f);
            Check("Actual Ctrl enters low headroom and cannot stand until clear",
                  entered && !input.Sneak && player.IsSneaking && !player.CanStand &&
                  player.Body.height < 0.057f,
                  new
                  {
                      entered,
                      input.Sneak,
                      player.IsSneaking,
                      player.CanStand,
                      player.Body.height,
                      position = V(player.transform.position)
                  });
            // W alone for 1.8 seconds must carry the player past the slab's far edge at 0.4 to
            // beyond 0.48, where standing height returns without Ctrl.
            Keys(Key.W);
            yield return Wait(1.8f);
            Keys();
            Check("Crouch releases naturally after leaving the ceiling",
                  player.transform.position.z > Floor.z + 0.48f && !player.IsSneaking &&
                  player.Body.height > 0.099f,
                  new
                  {
                      player.IsSneaking,
                      player.Body.height,
                      position = V(player.transform.position)
                  });
        }

        /// <summary>
        /// With acquireLaser, first picks up the Director's laser through the real preflight and E.
        /// The car is then parked 0.15 m ahead of Floor, at rest and unrotated, on both Rigidbody
        /// and Transform so physics and the transform agree, given two frames, and entered with E.
        /// </summary>
        IEnumerator SetupCar(bool acquireLaser)
        {
            yield return Begin();
            if (acquireLaser && session.Director && session.Director.Laser)
            {
                var laser = session.Director.Laser;
                yield return PoseInteraction(laser, laser.InteractionPosition, "laser pickup precondition");
                yield return PressE(false);
                Check("Real E acquires laser before vehicle exit overlap test",
                      laser.Acquired && laser.Held,
                      new { acquired = laser.Acquired, held = laser.Held, eDelivered = lastInputDelivered });
            }
            var body = car.GetComponent<Rigidbody>();
            var carSpawn = Floor + new Vector3(0, 0.003f, 0.15f);
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.position = carSpawn;
            body.rotation = Quaternion.identity;
            car.transform.SetPositionAndRotation(carSpawn, Quaternion.identity);
            Physics.SyncTransforms();
            yield return null;
            yield return null;
            yield return PoseInteraction(car, car.InteractionPosition, "car enter pose");
            yield return PressE(false);
            // Read by FastCarExit, WallExit and ThinWallExit, which end early when entry failed.
            lastEntered = car.Driving && player.Mode == PlayerMovementMode.Car;
            Check("Actual camera ray and E enter the placed car",
                  lastEntered && lastInputDelivered,
                  new { car.Driving, mode = player.Mode.ToString(), input = lastInputDelivered });
        }

        /// <summary>
        /// Drives 0.42 seconds on W, then requests exit with W still held. The parking zone is the
        /// car's private safeExit collider; outsideOldZone is true if it is absent or does not
        /// contain the car position lifted 3 cm. Delivery, consumption and readiness are sampled on
        /// the press frame, and heldStable compares the laser's Held flag before and a few frames
        /// after.
        /// </summary>
        IEnumerator FastCarExit()
        {
            yield return SetupCar(true);
            if (!lastEntered)
            {
                yield break;
            }
            Keys(Key.W);
            yield return Wait(0.42f);
            var speed = car.Speed;
            var atRequest = car.Position;
            var safe = Field<BoxCollider>(car, "safeExit");
            var outsideOldZone = !safe || !safe.bounds.Contains(atRequest + Vector3.up * 0.03f);
            var heldBefore = session.Director && session.Director.Laser && session.Director.Laser.Held;
            Keys(Key.W, Key.E);
            yield return null;
            lastInputDelivered = keyboard.eKey.isPressed && input.InteractPressed;
            lastConsumed = player.InteractionConsumedThisFrame;
            // Sampled on the press frame: the car must not report ready to be entered again in the
            // frame it was left.
            var noReadySameFrame = !car.IsReady;
            yield return null;
            Keys();
            yield return null;
            yield return null;
            var heldStable = !session.Director || !session.Director.Laser || session.Director.Laser.Held == heldBefore;
            Check("E exits above0.3m/s outside old parking zone",
                  speed > 0.3f && outsideOldZone && lastInputDelivered && !car.Driving && player.Mode == PlayerMovementMode.Walking,
                  new
                  {
                      speed,
                      outsideOldZone,
                      at = V(atRequest),
                      end = V(player.transform.position),
                      delivered = lastInputDelivered
                  });
            Check("Exit E is consumed: no same-frame re-entry or laser toggle",
                  lastConsumed && noReadySameFrame && !car.Driving && heldStable,
                  new { lastConsumed, noReadySameFrame, heldStable, heldBefore, held = session.Director && session.Director.Laser && session.Director.Laser.Held });
            AssertExitCapsule("Fast exit capsule is collision-free");
        }

        /// <summary>
        /// Places a 1.2 m wall 0.17 m to +x of the parked car and, with corner, a second wall 0.22
        /// m behind it. E must land the player on the -x side, and the final capsule must be clear.
        /// </summary>
        IEnumerator WallExit(bool corner)
        {
            yield return SetupCar(false);
            if (!lastEntered)
            {
                yield break;
            }
            var origin = car.Position;
            Box("Right wall blocks nearest exit", origin + new Vector3(0.17f, 0.15f, 0), new Vector3(0.025f, 0.30f, 1.2f));
            if (corner)
            {
                Box("Rear corner wall", origin + new Vector3(0, 0.15f, -0.22f), new Vector3(1.2f, 0.30f, 0.025f));
            }
            Physics.SyncTransforms();
            yield return PressE(false);
            // With the wall at +0.17, ending below origin.x - 0.15 means the player left on the -x
            // side.
            var exited = lastInputDelivered && !car.Driving && player.Mode == PlayerMovementMode.Walking &&
                         player.transform.position.x < origin.x - 0.15f;
            Check(corner ? "Corner exit chooses accessible open side" : "Wall-side exit chooses the open side",
                  exited,
                  new
                  {
                      origin = V(origin),
                      end = V(player.transform.position),
                      input = lastInputDelivered,
                      corner
                  });
            AssertExitCapsule(corner ? "Corner exit capsule clears wall volume" : "Wall exit capsule clears wall volume");
        }

        /// <summary>
        /// Builds a sliver that a centre ray from the seat to a point 0.22 m to +x misses but a
        /// capsule sweep of nearly the player's radius hits, checks that this holds, then requires
        /// E to exit to -x instead.
        /// </summary>
        IEnumerator ThinWallExit()
        {
            yield return SetupCar(false);
            if (!lastEntered)
            {
                yield break;
            }
            var origin = car.Position;
            var seat = Field<Transform>(car, "seat");
            var target = origin + Vector3.right * 0.22f;
            target.y = Floor.y + 0.003f;
            // 1 mm under the body radius, floored at 1 mm, the same shrink AssertExitCapsule uses.
            var radius = Mathf.Max(0.001f, player.Body.radius - 0.001f);
            var toward = Vector3.ProjectOnPlane(target - seat.position, Vector3.up).normalized;
            var sideNormal = Vector3.Cross(Vector3.up, toward).normalized;
            // Halfway along the path, offset sideways by 0.65 of that radius. Rotated so its 3 mm
            // depth lies along sideNormal, its near face is about 0.65r minus 1.5 mm from the
            // path: off the ray but inside the swept radius.
            var sliverCenter = Vector3.Lerp(seat.position, target, 0.5f) + sideNormal * (radius * 0.65f);
            sliverCenter.y = Floor.y + 0.08f;
            var sliver = Box("Thin wall off actual centre line", sliverCenter,
                new Vector3(0.006f, 0.16f, 0.003f));
            sliver.transform.rotation = Quaternion.LookRotation(sideNormal, Vector3.up);
            Physics.SyncTransforms();
            var rayEnd = target + Vector3.up * 0.05f;
            var centerRay = rayEnd - seat.position;
            var rayClear = true;
            // The ray ends 5 cm above the target floor point; hits on the car or the player are
            // excluded by External below.
            var rayHits = Physics.RaycastAll(seat.position, centerRay.normalized, centerRay.magnitude,
                                             SolidMask, QueryTriggerInteraction.Ignore);
            foreach (var hit in rayHits)
            {
                // Hits on the car or the player themselves are not a wall sample.
                if (External(hit.collider))
                {
                    rayClear = false;
                }
            }
            var volumeMotion = target - seat.position;
            // Sweeps a capsule of standing height from the seat to the target and counts only a
            // hit on the sliver itself.
            var volumeBlocked = Physics.CapsuleCastAll(
                seat.position + Vector3.up * (player.Body.radius + 0.002f),
                seat.position + Vector3.up * (0.10f - player.Body.radius),
                radius, volumeMotion.normalized, volumeMotion.magnitude,
                SolidMask, QueryTriggerInteraction.Ignore)
                .Any(hit => hit.collider == sliver.GetComponent<Collider>());
            // Also requires the target itself to be free for standing, so only the path, not the
            // destination, is blocked.
            Check("Thin-wall fixture discriminates volume sweep from centre ray",
                  rayClear && volumeBlocked && player.FreeCapsule(target, 0.10f), new
                  {
                      rayClear,
                      volumeBlocked,
                      legacyTargetStand = player.FreeCapsule(target, 0.10f),
                      playerRadius = radius,
                      eye = V(seat.position),
                      target = V(target),
                      sliver = V(sliverCenter),
                      sideOffset = radius * 0.65f
                  });
            yield return PressE(false);
            var exited = rayClear && volumeBlocked && lastInputDelivered && !car.Driving &&
                         player.transform.position.x < origin.x - 0.15f;
            Check("E rejects ray-clear volume-blocked side and exits through open side",
                  exited,
                  new
                  {
                      origin = V(origin),
                      end = V(player.transform.position),
                      input = lastInputDelivered
                  });
            AssertExitCapsule("Thin-wall exit capsule stays out of wall");
        }

        /// <summary>
        /// Searches for a standing pose from which the interactor focuses target: radii 0.15 to
        /// 0.26 m, six headings each, stopping at the first pose that works. Each sample needs flat
        /// floor under a downward ray, a free capsule there and target.CanReach from 0.086 above
        /// the feet; then the player is warped, aimed at targetPoint and given two frames. The
        /// check fails if none of the 24 poses focuses.
        /// </summary>
        IEnumerator PoseInteraction(IPlayerInteraction target, Vector3 targetPoint, string label)
        {
            Keys();
            var focused = false;
            foreach (var radius in new[] { 0.150f, 0.190f, 0.230f, 0.260f })
            {
                if (focused)
                {
                    break;
                }
                // Fixed order keeps this preflight reproducible.
                foreach (var degrees in new[] { 180f, 90f, -90f, 0f, 135f, -135f })
                {
                    var angle = degrees * Mathf.Deg2Rad;
                    // 0 degrees is +z and 90 is +x; the first sample, 180 degrees at 0.15 m, lies
                    // 0.15 m toward -z from the target.
                    var sample = targetPoint +
                        new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * radius;
                    // The ray starts 0.22 above the target's height and reaches 1 m down; surfaces
                    // tilted more than about 37 degrees (normal.y below 0.8) are skipped.
                    if (!Physics.Raycast(new Vector3(sample.x, targetPoint.y + 0.22f, sample.z),
                            Vector3.down, out var floor, 1f, SolidMask,
                            QueryTriggerInteraction.Ignore) ||
                        floor.normal.y < 0.8f)
                    {
                        continue;
                    }
                    var ground = floor.point + Vector3.up * 0.003f;
                    if (!player.FreeCapsule(ground, 0.10f) ||
                        !target.CanReach(ground + Vector3.up * 0.086f))
                    {
                        continue;
                    }
                    player.Warp(ground);
                    Aim(targetPoint);
                    yield return null;
                    yield return null;
                    // Focus must be exactly this target, the interactor must allow interaction and
                    // the player must be grounded before the pose counts.
                    if (interactor.Focus == target &&
                        interactor.CanInteract && player.Grounded)
                    {
                        focused = true;
                        break;
                    }
                }
            }
            Check("Real interaction ray preflight / " + label,
                  focused, new
                  {
                      focused = target.DisplayName,
                      actual = interactor.Focus?.DisplayName,
                      pose = V(player.transform.position),
                      target = V(targetPoint),
                      grounded = player.Grounded
                  });
        }

        /// <summary>
        /// Releases all keys for two frames so E is a fresh press, holds E (plus W if retainW) for
        /// one frame and samples on that frame whether it reached the action and whether the
        /// controller consumed an interaction, then releases and waits two frames for the result to
        /// settle.
        /// </summary>
        IEnumerator PressE(bool retainW)
        {
            Keys();
            yield return null;
            yield return null;
            Keys(retainW ? new[] { Key.W, Key.E } : new[] { Key.E });
            yield return null;
            lastInputDelivered = keyboard.eKey.isPressed && input.InteractPressed;
            lastConsumed = player.InteractionConsumedThisFrame;
            yield return null;
            Keys();
            yield return null;
            yield return null;
        }

        /// <summary>
        /// Overlap test of the standing capsule at the player's feet, from radius plus 2 mm to
        /// height minus radius, with the radius shrunk by 1 mm so touching surfaces do not count.
        /// Colliders on the player or its children are removed; any remaining collider, still
        /// driving, or a disabled body fails the check.
        /// </summary>
        void AssertExitCapsule(string label)
        {
            var standRadius = Mathf.Max(0.001f, player.Body.radius - 0.001f);
            var standHeight = player.Body.height;
            var position = player.transform.position;
            var overlaps = Physics.OverlapCapsule(
                position + Vector3.up * (player.Body.radius + 0.002f),
                position + Vector3.up * (standHeight - player.Body.radius),
                standRadius, SolidMask, QueryTriggerInteraction.Ignore)
                .Where(c => c != player.Body && !c.transform.IsChildOf(player.transform))
                .ToArray();
            Check(label, !car.Driving && player.Body.enabled && overlaps.Length == 0,
                  new { position = V(position), standHeight, standRadius, overlaps = overlaps.Select(c => c.name).ToArray() });
        }

        /// <summary>
        /// True for a live collider in neither the car's nor the player's hierarchy; a null or
        /// destroyed collider gives false.
        /// </summary>
        bool External(Collider collider)
        {
            return collider && !collider.transform.IsChildOf(car.transform) &&
                   !collider.transform.IsChildOf(player.transform);
        }

        /// <summary>
        /// Turns the eye-to-target direction into yaw and pitch degrees for SetLook; pitch is
        /// negated, so a target 1 m ahead and 1 m up gives yaw 0 and pitch -45.
        /// </summary>
        void Aim(Vector3 target)
        {
            var direction = target - player.EyePosition;
            player.View.SetLook(
                Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg,
                -Mathf.Atan2(direction.y, new Vector2(direction.x, direction.z).magnitude) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Each box is a child of fixture placed by world position, on layer 8, with an unrotated
        /// BoxCollider of the given size centred there. Temporary boxes are tracked for
        /// ClearObstacles, and transforms are synced so the next query sees the box.
        /// </summary>
        GameObject Box(string name, Vector3 center, Vector3 size, bool temporary = true)
        {
            var box = new GameObject("TEST - " + name);
            box.transform.SetParent(fixture.transform, true);
            box.layer = 8;
            box.transform.position = center;
            box.AddComponent<BoxCollider>().size = size;
            if (temporary)
            {
                obstacles.Add(box);
            }
            Physics.SyncTransforms();
            return box;
        }

        /// <summary>
        /// Colliders are disabled before Destroy because destruction happens only at frame end, and
        /// the next case's queries may run sooner.
        /// </summary>
        void ClearObstacles()
        {
            foreach (var box in obstacles)
            {
                if (box)
                {
                    foreach (var collider in box.GetComponentsInChildren<Collider>())
                    {
                        collider.enabled = false;
                    }
                    Destroy(box);
                }
            }
            obstacles.Clear();
        }

        /// <summary>
        /// Counts scaled game time, which the capture delta advances 1/60 per frame, so seconds
        /// become frame counts that do not depend on real frame rate.
        /// </summary>
        IEnumerator Wait(float seconds)
        {
            var until = Time.time + seconds;
            while (Time.time < until)
            {
                yield return null;
            }
        }

        /// <summary>
        /// Queues a full keyboard state with only the listed keys down, so each call replaces the
        /// previous one and Keys() releases everything. The event is processed at the next input
        /// update, which is why callers yield before sampling. Does nothing once the device is
        /// removed.
        /// </summary>
        void Keys(params Key[] keys)
        {
            if (keyboard != null && keyboard.added)
            {
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(keys), -1);
            }
        }

        /// <summary>
        /// Queues a default mouse state: no buttons, movement or scroll.
        /// </summary>
        void NeutralMouse()
        {
            if (mouse != null && mouse.added)
            {
                InputSystem.QueueStateEvent(mouse, default(MouseState), -1);
            }
        }

        /// <summary>
        /// Adds one frame sample of position, grounding, speed, mode and input to the report; the
        /// timed loops in Step and the jump cases call it every frame.
        /// </summary>
        void Trace(string test)
        {
            samples.Add(new
            {
                test,
                time = Time.time,
                delta = Time.deltaTime,
                position = V(player.transform.position),
                grounded = player.Grounded,
                speed = player.Speed,
                mode = player.Mode.ToString(),
                move = new[] { input.Move.x, input.Move.y },
                jumpHeld = input.JumpHeld,
                jumpPressed = input.JumpPressed,
                w = keyboard.wKey.isPressed,
                space = keyboard.spaceKey.isPressed
            });
        }

        /// <summary>
        /// Rewrites the whole report after each result, so a crash or timeout still leaves every
        /// check recorded so far.
        /// </summary>
        void Check(string name, bool ok, object evidence)
        {
            checks.Add(new { name, ok, evidence });
            total++;
            if (ok)
            {
                passed++;
            }
            Save(false);
        }

        /// <summary>
        /// Subscribed only between Initialize and Cleanup; any error, assert or exception logged by
        /// any code in that window is recorded and fails the suite.
        /// </summary>
        void Log(string message, string trace, LogType type)
        {
            if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert)
            {
                errors.Add(message + "\n" + trace);
            }
        }

        /// <summary>
        /// Vector as a plain three-element array for the JSON report.
        /// </summary>
        static float[] V(Vector3 value)
        {
            return new float[] { value.x, value.y, value.z };
        }

        /// <summary>
        /// Walks the owner's type and each base type, because reflection finds a private field only
        /// on the type that declares it. Throws MissingFieldException when no level has the field,
        /// and the cast throws if the value has another type.
        /// </summary>
        static T Field<T>(object owner, string name)
        {
            for (var type = owner.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    return (T)field.GetValue(owner);
                }
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        /// <summary>
        /// Snapshots nine settings keys, using the float or int getter per key; an absent key reads
        /// as 0 and is marked existed false.
        /// </summary>
        void SavePreferences()
        {
            foreach (var key in new[] { "Master", "Music", "Effects", "Sensitivity" })
            {
                var full = "SeldeTor.CozyRoomV2." + key;
                preferences.Add(new Preference
                {
                    key = full,
                    existed = PlayerPrefs.HasKey(full),
                    floatValue = PlayerPrefs.GetFloat(full)
                });
            }
            foreach (var key in new[] { "InvertY", "Fullscreen", "Quality", "Width", "Height" })
            {
                var full = "SeldeTor.CozyRoomV2." + key;
                preferences.Add(new Preference
                {
                    key = full,
                    integer = true,
                    existed = PlayerPrefs.HasKey(full),
                    intValue = PlayerPrefs.GetInt(full)
                });
            }
        }

        /// <summary>
        /// Puts each key back, or deletes it if it was absent, saves, then reads every key again to
        /// set preferencesRestored; floats must match within 1e-6.
        /// </summary>
        void RestorePreferences()
        {
            foreach (var preference in preferences)
            {
                if (!preference.existed)
                {
                    PlayerPrefs.DeleteKey(preference.key);
                }
                else if (preference.integer)
                {
                    PlayerPrefs.SetInt(preference.key, preference.intValue);
                }
                else
                {
                    PlayerPrefs.SetFloat(preference.key, preference.floatValue);
                }
            }
            PlayerPrefs.Save();
            preferencesRestored = preferences.All(preference =>
                PlayerPrefs.HasKey(preference.key) == preference.existed &&
                (!preference.existed || (preference.integer
                    ? PlayerPrefs.GetInt(preference.key) == preference.intValue
                    : Mathf.Abs(PlayerPrefs.GetFloat(preference.key) - preference.floatValue) < 0.000001f)));
            // Every loaded CozySettings behaviour, active or not, has its private loaded flag
            // cleared and its public EnsureLoaded and ApplyCurrent called, so it rereads the
            // restored keys; absent members are skipped by the null-conditional calls.
            foreach (var behaviour in FindObjectsByType<MonoBehaviour>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (behaviour.GetType().FullName == "SeldeTor.Presentation.CozySettings")
                {
                    var type = behaviour.GetType();
                    type.GetField("loaded", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(behaviour, false);
                    type.GetMethod("EnsureLoaded")?.Invoke(behaviour, null);
                    type.GetMethod("ApplyCurrent")?.Invoke(behaviour, null);
                }
            }
        }

        /// <summary>
        /// Restores everything Initialize changed, each group inside step so a failing group
        /// becomes a CLEANUP error while the others still run. initialized is cleared at the end,
        /// so a later call from Finish or OnDestroy does nothing.
        /// </summary>
        void Cleanup()
        {
            if (!initialized)
            {
                return;
            }

            Action<Action> step = action =>
            {
                try { action(); }
                catch (Exception exception) { errors.Add("CLEANUP: " + exception); }
            };

            step(() =>
            {
                // Released while the virtual devices still exist, before the asset's device filter
                // is handed back.
                Keys();
                NeutralMouse();
                if (actions)
                {
                    actions.devices = oldActionDevices;
                }
            });
            step(() =>
            {
                ClearObstacles();
                if (fixture)
                {
                    foreach (var collider in fixture.GetComponentsInChildren<Collider>())
                    {
                        collider.enabled = false;
                    }
                    Destroy(fixture);
                }
            });
            step(() =>
            {
                if (session)
                {
                    // Returns the session to the state it had at Initialize: menu, or a restarted
                    // run toggled to paused if it was paused.
                    if (originalSessionState == SessionState.Menu)
                    {
                        session.ReturnToMenu();
                    }
                    else
                    {
                        session.Restart();
                        if (originalSessionState == SessionState.Paused)
                        {
                            session.TogglePause();
                        }
                    }
                    session.Cat.enabled = oldCatEnabled;
                    if (session.Director)
                    {
                        session.Director.enabled = oldDirectorEnabled;
                        session.Director.Actor.enabled = oldActorEnabled;
                    }
                    player.enabled = oldPlayerEnabled;
                    player.View.enabled = oldViewEnabled;
                }
            });
            // Removed after the session and controllers are restored; the next step makes the
            // devices that were current before the run current again.
            step(() =>
            {
                if (keyboard != null && keyboard.added)
                {
                    InputSystem.RemoveDevice(keyboard);
                }
                if (mouse != null && mouse.added)
                {
                    InputSystem.RemoveDevice(mouse);
                }
            });
            step(() =>
            {
                if (previousKeyboard != null && previousKeyboard.added)
                {
                    previousKeyboard.MakeCurrent();
                }
                if (previousMouse != null && previousMouse.added)
                {
                    previousMouse.MakeCurrent();
                }
            });
            step(() =>
            {
                InputSystem.settings.backgroundBehavior = oldBackground;
                Time.captureDeltaTime = oldCapture;
                Time.fixedDeltaTime = oldFixedDelta;
                Time.timeScale = oldTimeScale;
            });
            step(() => RestorePreferences());
            step(() =>
            {
                Cursor.lockState = oldCursorLock;
                Cursor.visible = oldCursorVisible;
                AudioListener.pause = oldAudioPause;
            });

            // Unsubscribed after all steps, so errors logged during cleanup are still recorded.
            Application.logMessageReceived -= Log;
            initialized = false;
            cleanupComplete = true;
        }

        /// <summary>
        /// Cleans up first, then adds two checks: no recorded errors, and each restoration
        /// (preferences, action device filter, background behaviour, time values, virtual devices
        /// removed) verified against the snapshot. Complete is set only after these, and the final
        /// report's complete flag is sequenceFinished, which is false when a case ended early.
        /// </summary>
        void Finish()
        {
            Cleanup();
            Check("Runtime console and coroutine exceptions", errors.Count == 0, new { errors });
            // Both null, or both present with the same devices in the same order.
            var devicesRestored = actions &&
                ((actions.devices == null && oldActionDevices == null) ||
                 (actions.devices != null && oldActionDevices != null &&
                  actions.devices.Value.SequenceEqual(oldActionDevices.Value)));
            var backgroundRestored = InputSystem.settings.backgroundBehavior == oldBackground;
            var timingRestored = Mathf.Abs(Time.timeScale - oldTimeScale) < 0.000001f &&
                                 Mathf.Abs(Time.captureDeltaTime - oldCapture) < 0.000001f &&
                                 Mathf.Abs(Time.fixedDeltaTime - oldFixedDelta) < 0.000001f;
            var devicesRemoved = (keyboard == null || !keyboard.added) &&
                                 (mouse == null || !mouse.added);
            Check("Cleanup restored preferences and runtime input/time ownership",
                  cleanupComplete && preferencesRestored && devicesRestored &&
                  backgroundRestored && timingRestored && devicesRemoved, new
                  {
                      cleanupComplete,
                      preferencesRestored,
                      devicesRestored,
                      backgroundRestored,
                      timingRestored,
                      devicesRemoved
                  });

            Complete = true;
            Save(sequenceFinished);
            // Logged after Log is unsubscribed, so this line never lands in errors.
            Debug.Log("[Cozy movement] " + passed + "/" + total + "; complete=" + sequenceFinished + "; passed=" + Passed);
        }

        /// <summary>
        /// Writes movement-checks.json under Folder, creating the folder if needed. Its passed flag
        /// uses the complete argument: every intermediate save passes false, so only the final save
        /// from Finish can report a pass.
        /// </summary>
        void Save(bool complete)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Folder + "/movement-checks.json",
                JsonConvert.SerializeObject(new
                {
                    generated = DateTime.UtcNow.ToString("o"),
                    scene = gameObject.scene.path,
                    complete,
                    passed = complete && cleanupComplete && passed == total && errors.Count == 0,
                    runnerSequenceComplete = sequenceFinished,
                    cleanupComplete,
                    preferencesRestored,
                    checks,
                    errors,
                    samples,
                    realTime = Time.realtimeSinceStartup - began,
                    method = "Actual current GameInput bound W/Space/E via virtual InputSystem KeyboardState, actual CharacterController/BoxCollider/Rigidbody/PlayerInteractor. Outside-room fixtures and initial Warp/car placement are explicit setup; no per-frame trajectory warps, direct TryActivate or direct TryExit. Fixed1/60 simulation delta is a physics consistency measurement, not FPS or human feel/traversal evidence. Real E laser pickup is the overlap precondition. 32-overlap saturation is an explicit fail-closed clearance fixture. Session.Restart bypasses the menu only for isolated physics; AI/director disabled and restored. No scene/asset save or Play Mode control. Input routing, devices, previous action device filters, cursor, time and saved preference keys restored and runtime CozySettings cache reloaded."
                }, Formatting.Indented));
        }

        /// <summary>
        /// Covers destruction mid-run: the error is recorded, global state restored and an
        /// incomplete report written. Complete stays false, so Passed stays false.
        /// </summary>
        void OnDestroy()
        {
            if (initialized && !Complete)
            {
                errors.Add("Suite destroyed before completion.");
                Cleanup();
                Save(false);
            }
        }
    }
}
