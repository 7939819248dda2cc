/*
 * Runs a self-test in the built player, but only when the command line contains --room-smoke. Boot
 * adds this component to a new GameObject after the scene loads. Start, a coroutine, then drives
 * the intro comic, the HUD primary button, pause, resume and restart, and records each outcome
 * through Check. Log collects error, exception and assert messages meanwhile. Finish writes the
 * report as JSON, either to the path after --room-smoke-report or to room-smoke.json under
 * persistentDataPath. It then quits with exit code 0 only if no error was logged and every check
 * passed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace SeldeTor.Presentation
{
    public sealed class RoomStandaloneSmoke : MonoBehaviour
    {
        [Serializable]
        sealed class Entry { public string name, detail; public bool passed; }

        [Serializable]
        sealed class Report
        {
            public bool complete, passed; public string utc, engine, scope;
            public List<Entry> checks = new List<Entry>();
            public List<string> errors = new List<string>();
        }

        readonly Report report = new Report();
        string output;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (!Environment.GetCommandLineArgs().Contains("--room-smoke")) return;
            new GameObject("Opt-in built-player verification").AddComponent<RoomStandaloneSmoke>();
        }

        IEnumerator Start()
        {
            var args = Environment.GetCommandLineArgs();
            int reportFlagIndex = Array.IndexOf(args, "--room-smoke-report");
            // The path is the argument after --room-smoke-report; if that flag is absent or last,
            // the default path is used.
            output = reportFlagIndex >= 0 && reportFlagIndex + 1 < args.Length ? args[reportFlagIndex + 1] : Path.Combine(Application.persistentDataPath, "room-smoke.json");
            report.utc = DateTime.UtcNow.ToString("O"); report.engine = Application.unityVersion;
            report.scope = "Actual standalone startup, UI button, bindings, pause/resume and reset. Headless mode; no visual quality, human traversal or audible mix certification.";
            // Subscribed before any step so errors raised during the steps are captured.
            Application.logMessageReceived += Log;
            // Two frames pass so the scene's components have started before they are inspected.
            yield return null; yield return null;

            var session = FindAnyObjectByType<GameSession>();
            var hud = FindAnyObjectByType<GameHUD>();
            var record = FindAnyObjectByType<RoomTurntable>();
            var jar = FindAnyObjectByType<RoomCatnipJar>();
            Check("Standalone starts in the saved 300-second room",
                session && session.State == SessionState.Menu && session.Duration == 300f && session.Player && session.Cat && session.Garland && session.Distractions.Length == 5, "Scene/session references after Start");
            // Later steps need all four objects; without them the report is written now with just
            // the first check.
            if (!session || !hud || !record || !jar) { Finish(); yield break; }

            var comic = FindAnyObjectByType<ComicSequenceController>();
            var comicFlow = FindAnyObjectByType<RoomComicFlow>();
            Check("Intro automatically opens before gameplay", comic && comic.IsShowing && comicFlow && comicFlow.IsBlocking && !hud.GetComponent<Canvas>().enabled, "Actual new-scene comic flow");
            if (comic)
            {
                // Nine advances are queued at once, then the loop waits up to 15 s of real time
                // for the comic to close.
                for (int step = 0; step < 9; step++) comic.Advance();
                float deadline = Time.realtimeSinceStartup + 15f;
                while (comic.IsShowing && Time.realtimeSinceStartup < deadline) yield return null;
            }
            // Remaining still at 300 shows the timer did not run during the comic.
            Check("Comic finishes at Ready without starting the timer", comic && !comic.IsShowing && session.State == SessionState.Menu && session.Remaining == 300f && hud.GetComponent<Canvas>().enabled,
                "Queued public advances verify built art and unscaled sequence; real clicks checked separately in Editor"); 
            Check("First-person camera, grey cat rig and four furniture grips", Camera.main && Camera.main.transform.parent == session.Player.transform && !Camera.main.orthographic && session.Cat.GetComponentInChildren<Animator>().avatar.isValid && FindObjectsByType<RoomSurfaceClimb>(FindObjectsSortMode.None).Length == 4,
                "Actual player components");

            var texts = hud.GetComponentsInChildren<Text>(true);
            Check("Embedded UI fonts support Cyrillic", texts.All(t => t.font && t.font.HasCharacter('Ж') && t.font.HasCharacter('я')), "Actual Font.HasCharacter in standalone");

            // The private primaryButton field is read by reflection so the button's real onClick
            // listeners run.
            var button = (Button)typeof(GameHUD).GetField("primaryButton", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(hud);
            button.onClick.Invoke();
            yield return null; yield return new WaitForSecondsRealtime(.15f);
            Check("Actual primary UI button starts the room and record", session.IsRunning && record.Playing && record.music.isPlaying && record.vinyl.isPlaying && record.music.clip.length > 152f && record.music.clip.length < 153f,
                "Primary button listener and two supplied audio sources");
            Check("Jar physics and door/switch bindings survive the build", jar.body && jar.lid && jar.body != jar.lid && jar.body.isKinematic && jar.lid.isKinematic && FindAnyObjectByType<RoomDoor>() && FindAnyObjectByType<GarlandModeSwitch>(), "Closed physical jar; real household controllers");

            // A real-time wait is used so the 0.2 s passes whatever the time scale; Remaining must
            // stay unchanged across it.
            session.TogglePause();
            float time = session.Remaining;
            yield return new WaitForSecondsRealtime(.2f);
            bool paused = session.State == SessionState.Paused && session.Remaining == time;
            session.TogglePause();
            yield return null;
            Check("Pause/resume survives standalone", paused && session.IsRunning, "Session timer frozen then resumed");

            session.Restart(); yield return null;
            // Remaining above 299 one frame after Restart shows the timer was reset.
            Check("Restart restores the room", session.IsRunning && session.Remaining > 299f && session.Garland.Health == 3 && !jar.Opened && !jar.Pushed && record.Playing && session.Player.Mode == SeldeTor.PlayerMovementMode.Walking, "Actual reset path");
            Finish();
        }

        void Check(string name, bool passed, string detail)
        {
            report.checks.Add(new Entry { name = name, passed = passed, detail = detail });
        }

        void Log(string text, string stack, LogType type)
        {
            // Each such message is stored with its stack and alone makes the report fail.
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) report.errors.Add(text + "\n" + stack);
            // An exception in these checks' own steps ends their coroutine, so the report is finished here.
            if (type == LogType.Exception && stack.Contains(nameof(RoomStandaloneSmoke))) Finish();
        }

        void Finish()
        {
            Application.logMessageReceived -= Log;
            report.complete = true;
            // Passes only with no logged error and every check passed.
            report.passed = report.errors.Count == 0 && report.checks.All(c => c.passed);
            string directory = Path.GetDirectoryName(output);
            // A bare file name has no directory part, so nothing is created.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(output, JsonUtility.ToJson(report, true));
            // The exit code tells the launching process whether the run passed.
            Application.Quit(report.passed ? 0 : 1);
        }
    }
}
