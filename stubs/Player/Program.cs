// Stand-in for the engine's player executable: starts build index 0 and plays the game from typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.StandIn;

namespace SeldeTor.Player
{
    /// <summary>
    /// Commands, one a line, on simulated time: press &lt;keys&gt;, hold &lt;keys&gt; &lt;seconds&gt;, look &lt;dx&gt; &lt;dy&gt;,
    /// click &lt;text&gt;, set &lt;name&gt; &lt;value&gt;, wait &lt;seconds&gt;, quit. Keys use the Input System's names, joined by
    /// spaces or '+'. After each command the screen's texts and the log's new lines are printed. At the end of input
    /// the game runs on until it quits, or for the game seconds that --player-seconds gives.
    /// </summary>
    static class Program
    {
        static readonly HashSet<Key> held = new HashSet<Key>();
        static bool leftButton;
        static Keyboard keyboard;
        static Mouse mouse;
        static readonly List<string> log = new List<string>();

        static int Main(string[] args)
        {
            Application.logMessageReceived += (message, stack, type) =>
                log.Add((type == LogType.Log ? "" : type + ": ") + message + (type == LogType.Exception ? "\n" + stack : ""));
            Scenes.GameBuild.Register();
            keyboard = InputSystem.AddDevice<Keyboard>("Keyboard");
            mouse = InputSystem.AddDevice<Mouse>("Mouse");
            BuildSettings.StartFirstScene();
            Frames(3);
            Print();
            string line;
            while (!Application.QuitRequested && (line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                if (!Run(line)) Console.WriteLine("? " + line);
                Print();
            }
            float limit = Option(args, "--player-seconds", float.PositiveInfinity);
            float end = Time.realtimeSinceStartup + limit;
            while (!Application.QuitRequested && Time.realtimeSinceStartup < end) Loop.Step();
            FlushLog();
            return Application.ExitCode;
        }

        static bool Run(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(words[0].Length).Trim();
            switch (words[0])
            {
                case "press":
                    Down(words.Skip(1), true); Frames(1); Down(words.Skip(1), false); Frames(1);
                    return true;
                case "hold" when words.Length >= 3 && TryNumber(words[^1], out float holdSeconds):
                    Down(words.Skip(1).Take(words.Length - 2), true); Seconds(holdSeconds);
                    Down(words.Skip(1).Take(words.Length - 2), false); Frames(1);
                    return true;
                case "look" when words.Length == 3 && TryNumber(words[1], out float dx) && TryNumber(words[2], out float dy):
                    Send(new Vector2(dx, dy)); Loop.Step(); Send(Vector2.zero); Frames(1);
                    return true;
                case "click":
                    if (!Ui.Click(rest)) return false;
                    Frames(2);
                    return true;
                case "set" when words.Length >= 3:
                    if (!Ui.Set(words[1], line.Substring(line.IndexOf(words[1], StringComparison.Ordinal) + words[1].Length).Trim())) return false;
                    Frames(1);
                    return true;
                case "wait" when words.Length == 2 && TryNumber(words[1], out float seconds):
                    Seconds(seconds);
                    return true;
                case "quit":
                    Application.Quit();
                    return true;
            }
            return false;
        }

        static void Down(IEnumerable<string> names, bool down)
        {
            foreach (string name in names.SelectMany(n => n.Split('+', StringSplitOptions.RemoveEmptyEntries)))
            {
                if (name.Equals("leftButton", StringComparison.OrdinalIgnoreCase)) leftButton = down;
                else if (Enum.TryParse(name, true, out Key key)) { if (down) held.Add(key); else held.Remove(key); }
                else Console.WriteLine("? key " + name);
            }
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(held.ToArray()));
            Send(Vector2.zero);
        }

        static void Send(Vector2 delta) =>
            InputSystem.QueueStateEvent(mouse, new MouseState { delta = delta }.WithButton(MouseButton.Left, leftButton));

        static void Frames(int count) { for (int i = 0; i < count && !Application.QuitRequested; i++) Loop.Step(); }

        static void Seconds(float seconds)
        {
            float end = Time.realtimeSinceStartup + seconds - 1e-4f;
            while (!Application.QuitRequested && Time.realtimeSinceStartup < end) Loop.Step();
        }

        static void Print()
        {
            FlushLog();
            Console.WriteLine("-- screen --");
            foreach (string text in Ui.Shown()) Console.WriteLine("  " + text.Replace("\n", " / "));
        }

        static void FlushLog()
        {
            foreach (string entry in log) Console.WriteLine("[log] " + entry);
            log.Clear();
        }

        static bool TryNumber(string text, out float value) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        static float Option(string[] args, string name, float fallback)
        {
            int i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length && TryNumber(args[i + 1], out float value) ? value : fallback;
        }
    }
}
