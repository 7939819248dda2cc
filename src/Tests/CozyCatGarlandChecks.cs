/*
 * Runs a live game session through a scripted garland-attack scenario as a coroutine and records
 * pass/fail checks, sampled frames, console errors and PNG captures into one Report written as
 * JSON. Run binds the session, subscribes AttackTrace to the attack's Trace event and RuntimeLog
 * to Unity's log, then advances by waiting on conditions with Until, which also samples frames and
 * takes the falling-strand shot. Captures are queued through Shot, which counts pending renders
 * that finish at end of frame, and Run waits for that count to reach zero before judging them.
 * Freeze pauses the session and compares snapshots to prove nothing moves. Run's finally block
 * unsubscribes, sets Complete and writes the report, so an interrupted run still leaves a file
 * marked incomplete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SeldeTor.Presentation;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace SeldeTor.Tests
{
    /// <summary>
    /// A MonoBehaviour so it can start the capture coroutines; Run must be started as a coroutine
    /// by the caller, and it sets every field below.
    /// </summary>
    public sealed class CozyCatGarlandChecks : MonoBehaviour
    {
        /// <summary>
        /// Bound in Run; the helpers read these without null checks except Sample, which returns
        /// early while the session is unset.
        /// </summary>
        private GameSession session;
        private CatGarlandAttack attack;
        private CatAnimationBridge bridge;
        private readonly Report report = new Report();
        /// <summary>
        /// Folder for PNGs and the JSON report; Run creates it before any capture is queued.
        /// </summary>
        private string output;
        /// <summary>
        /// Game time at which Until takes its next periodic sample, giving one sample per 0.04 s,
        /// about 25 per second of game time.
        /// </summary>
        private float nextFrame;
        /// <summary>
        /// Never reset, so the falling-strand shot is taken at most once per run, even after a
        /// Restart.
        /// </summary>
        private bool capturedFalling;
        /// <summary>
        /// Raised in Shot and lowered in AfterEndOfFrame's finally, so waiting for zero also covers
        /// renders that failed.
        /// </summary>
        private int pendingCaptures;
        public bool Complete { get; private set; }
        /// <summary>
        /// Reads live state, unlike report.allpassed, which is computed only in Run's finally; the
        /// two agree once Complete is set.
        /// </summary>
        public bool Passed => Complete && report.finishedExpectedSequence &&
                              report.errors.Count == 0 && report.checks.All(c => c.passed);

        /// <summary>
        /// Only records the result; a failed check never stops the scenario.
        /// </summary>
        private void Assert(string name, bool passed, string details = "") =>
            report.checks.Add(new Check { name = name, passed = passed, details = details });

        /// <summary>
        /// Any error, exception or assert counts as a failure, as does a "Failed to create agent"
        /// message at any severity (case-insensitive), since passing needs an empty error list.
        /// </summary>
        private void RuntimeLog(string message, string trace, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception ||
                type == LogType.Assert ||
                message.IndexOf("Failed to create agent",
                    StringComparison.OrdinalIgnoreCase) >= 0)
                report.errors.Add(message + "\n" + trace);
        }

        /// <summary>
        /// Periodic samples pass an empty eventName; AttackTrace passes the trace event name, which
        /// Run later finds with LastOrDefault.
        /// </summary>
        private void Sample(string eventName = "")
        {
            if (!session) return;
            // preparationTime is nonzero only while the cat is in PrepareAttack, so the maximum
            // over those frames measures how long preparation was observed.
            report.frames.Add(new Frame {
                time = Time.time,
                health = session.Garland.Health,
                state = session.Cat.State.ToString(),
                phase = attack.Phase.ToString(),
                animation = bridge.CurrentAnimation,
                eventName = eventName,
                preparationTime = session.Cat.State == CatState.PrepareAttack
                    ? session.Cat.StateTime : 0f,
                preparationDuration = session.Cat.PreparationDuration,
                chewElapsed = attack.ChewElapsed,
                contactError = attack.LastContactError,
                root = session.Cat.transform.position,
                paw = bridge.VisiblePawContact,
                mouth = bridge.VisibleMouthContact,
                target = attack.ContactTarget
            });
        }

        /// <summary>
        /// Every trace event is sampled; the two paw-contact events also queue rig shots at the
        /// contact frame plus a delayed held-strike shot.
        /// </summary>
        private void AttackTrace(string eventName)
        {
            Sample(eventName);
            if (eventName == "paw_contact_health_2")
            {
                RigShots("01-leap1-real-paw-contact");
                StartCoroutine(HeldStrike("01b-leap1-visible-strike-hold"));
            }
            else if (eventName == "paw_contact_health_1")
            {
                RigShots("03-leap2-real-paw-contact");
                StartCoroutine(HeldStrike("03a-leap2-visible-strike-hold"));
            }
        }

        /// <summary>
        /// Waits 0.08 s of scaled game time, then shoots only if the cat is still airborne with paw
        /// pose weight above 0.8, so these images may be absent.
        /// </summary>
        private IEnumerator HeldStrike(string name)
        {
            yield return new WaitForSeconds(0.08f);
            if (attack.IsAirborne && attack.PawPoseWeight > 0.8f)
                RigShots(name);
        }

        /// <summary>
        /// Aims 0.17 m above the cat root, or 32% of the way toward the contact target when it is
        /// within 0.9 m. For a root aim at (0,0.17,0) and a target at (0.5,0.17,0), distance 0.5
        /// gives an aim of (0.16,0.17,0).
        /// </summary>
        private void RigShots(string name)
        {
            var cat = session.Cat.transform;
            var root = cat.position + Vector3.up * 0.17f;
            var target = Vector3.Distance(root, attack.ContactTarget) < 0.9f
                ? Vector3.Lerp(root, attack.ContactTarget, 0.32f) : root;
            // Left view sits 0.72 m to the cat's left, 0.25 m up and 0.12 m behind; the quarter
            // view is 0.64 m right, 0.34 m up and 0.46 m behind, both at 54° FOV.
            Shot(name + "-left", target + cat.right * -0.72f + Vector3.up * 0.25f - cat.forward * 0.12f, target, 54f);
            Shot(name + "-quarter", target + cat.right * 0.64f + Vector3.up * 0.34f - cat.forward * 0.46f, target, 54f);
        }

        /// <summary>
        /// Targets the mean of all bulb bounds centers and places the eye 3.4 m along the
        /// normalized FloorInward direction and 1.25 m up, with height capped at 2.2 m.
        /// </summary>
        private void StrandShot(string name)
        {
            var center = Vector3.zero;
            foreach (var bulb in session.Garland.Bulbs) center += bulb.bounds.center;
            center /= session.Garland.Bulbs.Length;
            var direction = session.Garland.BreakSequence.FloorInward.normalized;
            var eye = center + direction * 3.4f + Vector3.up * 1.25f;
            eye.y = Mathf.Min(2.2f, eye.y);
            Shot(name, eye, center, 60f);
        }
        /// <summary>
        /// The counter rises before the coroutine starts, so a waiter polling pendingCaptures sees
        /// the shot at once.
        /// </summary>
        private void Shot(string name, Vector3 eye, Vector3 target, float fov)
        {
            pendingCaptures++;
            StartCoroutine(AfterEndOfFrame(name, eye, target, fov));
        }
        /// <summary>
        /// Renders after WaitForEndOfFrame so the image shows the skinned pose of the frame in
        /// which the shot was queued.
        /// </summary>
        private IEnumerator AfterEndOfFrame(string name, Vector3 eye, Vector3 target, float fov)
        {
            try
            {
                yield return new WaitForEndOfFrame();
                RenderShot(name, eye, target, fov);
            }
            finally
            {
                // Runs even if the coroutine is disposed before rendering, keeping the counter
                // balanced.
                pendingCaptures--;
            }
        }

        /// <summary>
        /// Renders one 1280×720 view through a temporary camera and writes it as PNG. Any exception
        /// becomes a report error, which fails the run, while the finally block restores render
        /// state and removes the temporary objects.
        /// </summary>
        private void RenderShot(string name, Vector3 eye, Vector3 target, float fov)
        {
            GameObject camObj = null; RenderTexture rt = null; Texture2D tex = null;
            // Saved so the globally active render texture is restored after ReadPixels changes it.
            var oldActive = RenderTexture.active;
            RenderTexture oldTarget = null; Camera cam = null;
            try
            {
                var playerCamera = session.Player.View.GetComponent<Camera>();
                camObj = new GameObject("Temporary actual cat stage inspection camera");
                camObj.hideFlags = HideFlags.DontSave;
                // Copies the player camera's settings, then disables the copy so it renders only
                // through the explicit Render call below.
                cam = camObj.AddComponent<Camera>(); cam.CopyFrom(playerCamera); cam.enabled = false;
                oldTarget = cam.targetTexture;
                cam.fieldOfView = fov; cam.aspect = 16f / 9f; cam.nearClipPlane = 0.01f;
                var data = camObj.AddComponent<UniversalAdditionalCameraData>();
                var source = playerCamera.GetComponent<UniversalAdditionalCameraData>();
                // Without player URP data, post-processing is off and shadows stay on;
                // antialiasing is copied only when that data exists.
                data.renderPostProcessing = source && source.renderPostProcessing;
                data.renderShadows = !source || source.renderShadows;
                if (source) data.antialiasing = source.antialiasing;
                cam.transform.position = eye; cam.transform.LookAt(target);
                rt = new RenderTexture(1280, 720, 24, RenderTextureFormat.ARGB32);
                rt.Create();
                tex = new Texture2D(1280, 720, TextureFormat.RGB24, false);
                cam.targetTexture = rt; cam.Render();
                // ReadPixels reads from RenderTexture.active, so the target must become active
                // first.
                RenderTexture.active = rt;
                tex.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0); tex.Apply();
                var path = Path.Combine(output, name + ".png");
                // A file of the same name from an earlier run is overwritten.
                File.WriteAllBytes(path, tex.EncodeToPNG());
                report.captures.Add(new Capture {
                    path = path, time = Time.time, health = session.Garland.Health,
                    phase = attack.Phase.ToString(), contactError = attack.LastContactError,
                    eye = eye, target = target,
                    method = "Queued from actual phase/contact then same-frame WaitForEndOfFrame after normal skinning; temporary explicitly positioned inspection camera manually renders actual rig/geometry/production lights. Player-camera rendering settings; no AudioListener, pose edits, added lights, scene save or simulation time changes."
                });
            }
            catch (Exception ex) { report.errors.Add("Screenshot " + name + ": " + ex); }
            finally {
                // Restores in reverse of setup; each Destroy is guarded because setup may have
                // failed before the object existed.
                RenderTexture.active = oldActive;
                if (cam) cam.targetTexture = oldTarget;
                if (rt) { rt.Release(); Destroy(rt); }
                if (tex) Destroy(tex);
                if (camObj) Destroy(camObj);
            }
        }

        /// <summary>
        /// Polls once per frame until the condition holds or the real-time deadline passes. A
        /// timeout is not a failure in itself, so callers assert afterwards, and real time means a
        /// paused session still times out.
        /// </summary>
        private IEnumerator Until(Func<bool> ready, float seconds)
        {
            var deadline = Time.realtimeSinceStartup + seconds;
            while (!ready() && Time.realtimeSinceStartup < deadline)
            {
                if (Time.time >= nextFrame) { Sample(); nextFrame = Time.time + 0.04f; }
                var sequence = session.Garland.BreakSequence;
                // Takes the falling-strand shot once, while health is 1 and the break animation
                // runs, when mean bulb height above the floor is between 0.2 m and 1 m.
                if (!capturedFalling && session.Garland.Health == 1 && sequence.IsAnimating)
                {
                    var heightAboveFloor = session.Garland.Bulbs.Average(
                        r => r.bounds.center.y - sequence.FloorHeight(r.bounds.center));
                    if (heightAboveFloor > 0.2f && heightAboveFloor < 1f)
                    {
                        capturedFalling = true;
                        StrandShot("03b-actual-strand-falling");
                    }
                }
                yield return null;
            }
            // A final sample records the state at which the wait ended.
            Sample();
        }

        /// <summary>
        /// Pauses, waits one frame for the pause to apply, snapshots root, paw, mouth, sockets and
        /// chew time, then waits 0.25 s of real time, which timeScale does not stretch.
        /// </summary>
        private IEnumerator Freeze(string label)
        {
            session.TogglePause(); yield return null;
            var root = session.Cat.transform.position;
            var paw = bridge.VisiblePawContact;
            var mouth = bridge.VisibleMouthContact;
            var positions = session.Garland.BreakSequence.Sockets.Select(s => s.position).ToArray();
            var chew = attack.ChewElapsed;
            yield return new WaitForSecondsRealtime(0.25f);
            // Vector3 == is Unity's approximate comparison; chew time must stay within 0.0001 and
            // each socket within 0.00001 m.
            bool frozen = root == session.Cat.transform.position && paw == bridge.VisiblePawContact &&
                mouth == bridge.VisibleMouthContact && Mathf.Abs(chew - attack.ChewElapsed) < 0.0001f &&
                positions.Select((p, i) => Vector3.Distance(p, session.Garland.BreakSequence.Sockets[i].position))
                    .All(d => d < 0.00001f);
            Assert(label + " pause freezes root, paw, mouth, wire and chew", frozen);
            // Unpauses and yields a frame so the session resumes before the caller's next wait.
            session.TogglePause(); yield return null;
        }

        public IEnumerator Run(GameSession liveSession,
            string outputFolder = "Logs/SeldeTor/CozyRoomV2/Cat",
            Func<IEnumerator> isolatePlayer = null)
        {
            session = liveSession;
            attack = session.Cat.GarlandAttack;
            bridge = session.Cat.GetComponent<CatAnimationBridge>();
            output = outputFolder;
            Directory.CreateDirectory(output);
            attack.Trace += AttackTrace;
            Application.logMessageReceived += RuntimeLog;
            report.scope = "Live selected scene and frozen Elverio rig: actual NavMesh approach, " +
                "root leap, evaluated skeletal paw contact, moving assigned25 glass renderers, floor raycasts and 1.8s evaluated mouth contact. Includes public Restart during a subsequent autonomous leap above" +
                "0.5m with NavMeshAgent disabled; console errors and Failed to create agent at any severity are failures. Toy activation uses real TryActivate API at its interaction point; no claim of keyboard/traversal testing. Phase PNGs use explicitly positioned temporary inspection cameras rendering the actual current rig and production lights; they are not the player's first-person view or evidence of human traversal. No pose edits or additional lights for captures.";
            try
            {
                // Restart gives a known starting state; the optional isolatePlayer fixture is
                // rerun after every Restart.
                session.Restart();
                if (isolatePlayer != null) yield return isolatePlayer();
                yield return null;
                if (isolatePlayer != null)
                    report.scope += " Player-isolation fixture after each public Restart: real Ctrl " +
                        "lowers the character before setup-only Warp into an actual preverified low " +
                        "sofa refuge. No perception disable, cat relocation or private AI state " +
                        "writes. This is garland/rig regression, not proof of human escape; the pursuit suite tests continuous real-input escape separately.";
                // Baselines for the restore checks after Restart: renderer references and socket
                // home positions.
                var originalRenderers = session.Garland.Bulbs.ToArray();
                var homes = session.Garland.BreakSequence.Sockets.Select(s => s.position).ToArray();
                StrandShot("00-healthy-production-strand");
                // Reads private fields by name; a missing field makes GetValue throw, ending the
                // run through finally as incomplete.
                var flags = BindingFlags.Instance | BindingFlags.NonPublic;
                var upper = typeof(CatAnimationBridge).GetField("foreUpper", flags).GetValue(bridge) as Transform;
                var lower = typeof(CatAnimationBridge).GetField("foreLower", flags).GetValue(bridge) as Transform;
                var foot = typeof(CatAnimationBridge).GetField("foreFoot", flags).GetValue(bridge) as Transform;
                var visibleSkins = session.Cat.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                Assert("Real front-left strike chain belongs to the visible skin",
                    upper && lower && foot && upper.name == "leg.upper.F.L_014" &&
                    lower.name == "leg.lower.FL_015" && foot.name == "foot.F.L_016" &&
                    foot.IsChildOf(lower) && visibleSkins.Any(s => s.bones.Contains(upper) && s.bones.Contains(lower)),
                    "upper=" + (upper ? upper.name : "null") + "; lower=" + (lower ? lower.name : "null") +
                    "; foot=" + (foot ? foot.name : "null") + "; skins=" + visibleSkins.Length);
                Assert("Exactly25 original live glass renderers",
                    originalRenderers.Length == 25 && originalRenderers.Distinct().Count() == 25);
                var initial = session.Garland.Health;
                // Damage called without paw contact must leave health unchanged.
                session.Garland.Damage();
                Assert("Timer-only legacy Damage cannot damage", session.Garland.Health == initial);
                Assert("No visible proxy paw", !session.Cat.GetComponent<CatStageActions>().PawTarget
                    .GetComponentsInChildren<Renderer>(true).Any(r => r.enabled));

                // Waits up to 25 s of real time for the first leap or for the session to stop.
                yield return Until(() => attack.IsAirborne || !session.IsRunning, 25f);
                Assert("Actual autonomous leap begins", attack.IsAirborne, session.State.ToString());
                var prepFrames = report.frames.Where(f => f.state == CatState.PrepareAttack.ToString()).ToArray();
                // With 0.04 s sampling the observed maximum can trail the real value, hence 2.3 s
                // observed against the 2.4 s requested duration.
                Assert("Jump preparation visibly lasts2.4 seconds before launch",
                    prepFrames.Length > 0 && prepFrames.Max(f => f.preparationTime) >= 2.3f &&
                    Mathf.Abs(session.Cat.PreparationDuration - 2.4f) < 0.01f,
                    "requested=" + session.Cat.PreparationDuration + "; observedPrepareTime=" +
                    (prepFrames.Length > 0 ? prepFrames.Max(f => f.preparationTime) : 0f).ToString());
                // Leaving here skips the remaining phases, so finishedExpectedSequence stays
                // false.
                if (!attack.IsAirborne) yield break;
                yield return Freeze("Leap");
                yield return Until(() => session.Garland.Health == 2 || !session.IsRunning, 5f);
                Assert("Leap1 real paw contact damages once", session.Garland.Health == 2 &&
                    attack.LastContactError <= attack.ContactRadius,
                    "error=" + attack.LastContactError + "; rootY=" + session.Cat.transform.position.y);
                // The root must rise above a point 0.5 m below socket 18's home height.
                Assert("Leap1 body reaches hanging bulbs", session.Cat.transform.position.y > homes[18].y - 0.5f);
                if (session.Garland.BreakSequence.IsAnimating) yield return Freeze("Partial release");
                yield return Until(() => !session.Garland.BreakSequence.IsAnimating, 3f);
                // Stage 1 must be reached and at least one socket must sit more than 0.2 m below
                // its home.
                Assert("Leap1 releases nearby clip and sags thread",
                    session.Garland.BreakSequence.Stage == 1 &&
                    session.Garland.BreakSequence.Sockets.Select((s, i) => s.position.y - homes[i].y).Min() < -0.2f);
                StrandShot("02-partial-release-production-lights");
                yield return Until(() => session.Garland.Health == 1 || !session.IsRunning, 15f);
                Assert("Leap2 real paw contact damages once", session.Garland.Health == 1 &&
                    attack.LastContactError <= attack.ContactRadius, "error=" + attack.LastContactError);
                if (session.Garland.BreakSequence.IsAnimating) yield return Freeze("Total fall");
                yield return Until(() => !session.Garland.BreakSequence.IsAnimating, 4f);
                var sequence = session.Garland.BreakSequence;
                var min = session.Garland.Bulbs.Min(
                    r => r.bounds.min.y - sequence.FloorHeight(r.bounds.center));
                var max = session.Garland.Bulbs.Max(
                    r => r.bounds.max.y - sequence.FloorHeight(r.bounds.center));
                // A bottom more than 1 mm under the floor counts as penetrating; every top must
                // stay under 0.15 m above the floor.
                Assert("All25 bulbs reach actual floor without penetrating", min >= -0.001f && max < 0.15f,
                    "min=" + min + ";max=" + max);
                Assert("Entire wire falls with bulbs", Enumerable.Range(0, sequence.Wire.positionCount)
                    .All(i => sequence.Wire.GetPosition(i).y -
                        sequence.FloorHeight(sequence.Wire.GetPosition(i)) < 0.15f));
                StrandShot("04-entire-strand-on-floor");
                // Chewing must have run past 0.35 s so the interruption below happens mid-chew.
                yield return Until(() => (attack.IsChewing && attack.ChewElapsed > 0.35f) || !session.IsRunning, 15f);
                Assert("Attempt3 mouth reaches fallen thread",
                    attack.IsChewing && attack.ChewElapsed > 0.35f, "error=" + attack.LastContactError);
                if (!attack.IsChewing) yield break;
                RigShots("05-real-mouth-chew-before-interruption");
                yield return Freeze("Chewing");
                var toy = session.Distractions.FirstOrDefault(d => d.Kind == DistractionKind.Mouse && d.IsReady);
                // With no ready mouse toy, toy is null and activated is false.
                bool activated = toy && toy.TryActivate(toy.InteractionPosition);
                // One frame lets the cat react to the toy before its state is checked.
                yield return null;
                Assert("Active item interrupts chewing before destruction",
                    activated && session.Cat.State == CatState.Distracted && !attack.IsChewing &&
                    attack.ChewElapsed == 0f && session.Garland.Health == 1 && session.IsRunning);
                RigShots("06-chewing-interrupted-by-item");
                if (!activated) yield break;
                yield return Until(() => !toy.IsActive || !session.IsRunning, 35f);
                yield return Until(() => session.State == SessionState.GarlandLost || !session.IsRunning, 30f);
                // Uses the latest chew events; 1.75 s gives sampling slack against the 1.8 s chew.
                var chewStart = report.frames.LastOrDefault(f => f.eventName == "chew_begin");
                var destroyed = report.frames.LastOrDefault(f => f.eventName == "chew_destroyed");
                Assert("Boredom returns to garland and visible1.8s chew causes loss", session.State ==
                    SessionState.GarlandLost && chewStart != null && destroyed != null &&
                    destroyed.time - chewStart.time >= 1.75f);
                RigShots("07-final-chew-loss");
                // The loss shots must render before Restart, or they would record health other
                // than 0.
                yield return Until(() => pendingCaptures == 0, 3f);
                var lostShots = report.captures.Where(c => c.path.Contains("07-final-chew-loss")).ToArray();
                Assert("Loss screenshots complete before Restart", pendingCaptures == 0 &&
                    lostShots.Length == 2 && lostShots.All(c => c.health == 0),
                    "pending=" + pendingCaptures + "; lossShots=" + lostShots.Length);

                session.Restart();
                if (isolatePlayer != null) yield return isolatePlayer();
                yield return null;
                // The bulb list must hold the same 25 renderer objects in order, and each socket
                // must be back within 0.00001 m of home.
                Assert("Restart restores health, mode, original25MPB references and geometry",
                    session.Garland.Health == 3 && session.Garland.Mode == 0 &&
                    originalRenderers.SequenceEqual(session.Garland.Bulbs) &&
                    homes.Select((p, i) => Vector3.Distance(p, sequence.Sockets[i].position))
                        .Max() < 0.00001f);
                Assert("Restart restores AI, NavMesh and animation", session.Cat.State == CatState.ObserveGarland &&
                    !attack.IsBusy && attack.ChewElapsed == 0f && session.Cat.Movement.Agent.enabled &&
                    session.Cat.Movement.Agent.isOnNavMesh && bridge.CurrentAnimation == "Cat_Observe");
                RigShots("08-reset-original-rig-pose");
                StrandShot("09-reset-restored-strand-lights");
                yield return Until(() => pendingCaptures == 0, 3f);
                // The count covers every capture so far, including the conditional held-strike and
                // falling shots.
                Assert("Phase screenshots rendered without capture errors",
                    report.errors.Count == 0 && report.captures.Count >= 12,
                    "captures=" + report.captures.Count + "; errors=" + report.errors.Count);

                // Private spawn position, read by reflection to check where the midair Restart
                // puts the cat.
                var spawn = (Vector3)typeof(CatController).GetField("spawn", flags).GetValue(session.Cat);
                // Waits for the next leap past 30% progress with the root above 0.5 m, so Restart
                // happens truly midair.
                yield return Until(() => (attack.IsAirborne && attack.Progress >= 0.3f &&
                    session.Cat.transform.position.y > 0.5f) || !session.IsRunning, 25f);
                bool midair = session.IsRunning && attack.IsAirborne && attack.Progress >= 0.3f &&
                    session.Cat.transform.position.y > 0.5f && !session.Cat.Movement.Agent.enabled;
                Assert("Midair Restart setup uses the next autonomous leap", midair,
                    "progress=" + attack.Progress + "; rootY=" + session.Cat.transform.position.y +
                    "; agentEnabled=" + session.Cat.Movement.Agent.enabled);
                if (midair)
                {
                    session.Restart();
                    if (isolatePlayer != null) yield return isolatePlayer();
                    // Two frames let the agent and AI settle before the restore checks.
                    yield return null;
                    yield return null;
                }
                Assert("Public Restart midair restores NavMesh, spawn, AI and garland",
                    midair && session.Cat.Movement.Agent.enabled && session.Cat.Movement.Agent.isOnNavMesh &&
                    session.Cat.State == CatState.ObserveGarland && attack.Phase == GarlandAttackPhase.None &&
                    !attack.IsBusy && session.Garland.Health == 3 &&
                    Vector3.Distance(session.Cat.transform.position, spawn) < 0.03f,
                    "state=" + session.Cat.State + "; phase=" + attack.Phase + "; health=" + session.Garland.Health +
                    "; spawnError=" + Vector3.Distance(session.Cat.transform.position, spawn) + "; errors=" + report.errors.Count);
                // Reached only when no early exit happened; finally reports the run as complete
                // only when this is set.
                report.finishedExpectedSequence = true;
            }
            finally
            {
                attack.Trace -= AttackTrace;
                Application.logMessageReceived -= RuntimeLog;
                Complete = true;
                // Round-trip ISO 8601 format.
                report.utc = DateTime.UtcNow.ToString("o");
                report.complete = report.finishedExpectedSequence;
                // Matches the Passed property, but stored in the report so the JSON carries the
                // verdict.
                report.allpassed = report.complete && report.errors.Count == 0 &&
                    report.checks.All(c => c.passed);
                report.completionDetails = report.finishedExpectedSequence
                    ? "All planned phases and final reset checks executed."
                    : "INCOMPLETE: early exit, cancellation or unexpected exception before final reset checks; inspect Unity console. This report cannot pass.";
                // JsonUtility writes the public fields of the serializable classes below;
                // properties such as Passed are not included.
                File.WriteAllText(Path.Combine(output, "cat-garland-checks.json"), JsonUtility.ToJson(report, true));
                Debug.Log("[Cozy cat checks] " + report.checks.Count(c => c.passed) + "/" + report.checks.Count + " " + Path.GetFullPath(output));
            }
        }

        [Serializable] public sealed class Check { public string name; public bool passed; public string details; }
        /// <summary>
        /// One sample row; Vector3 fields serialize as x, y, z objects.
        /// </summary>
        [Serializable] public sealed class Frame { public float time, chewElapsed, contactError, preparationTime, preparationDuration; public int health; public string state, phase, animation, eventName; public Vector3 root, paw, mouth, target; }
        [Serializable] public sealed class Capture { public string path, phase, method; public float time, contactError; public int health; public Vector3 eye, target; }
        [Serializable] public sealed class Report { public string utc, scope; public bool complete, allpassed, finishedExpectedSequence; public string completionDetails; public List<Check> checks = new List<Check>(); public List<Frame> frames = new List<Frame>(); public List<Capture> captures = new List<Capture>(); public List<string> errors = new List<string>(); }
    }
}
