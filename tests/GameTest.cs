using System;
using System.IO;
using System.Linq;
using SeldeTor.Presentation;
using SeldeTor.Scenes;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeldeTor.Tests
{
    /// <summary>Each test starts a fresh engine with its own PlayerPrefs folder, and drives the game as the player host does.</summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "seldetor-tests", Guid.NewGuid().ToString("N"));
        protected Keyboard Keyboard;
        protected Mouse Mouse;

        protected GameTest()
        {
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", DataPath);
            Loop.Reset();
        }

        /// <summary>Ends the program and starts it again on the same saved data.</summary>
        protected void RestartProgram() => Loop.Reset();

        /// <summary>Starts build index 0 as the player host does.</summary>
        protected void Boot()
        {
            GameBuild.Register();
            Keyboard = InputSystem.AddDevice<Keyboard>();
            Mouse = InputSystem.AddDevice<Mouse>();
            BuildSettings.StartFirstScene();
            Frames(3);
        }

        protected static T Find<T>() where T : Object => Object.FindAnyObjectByType<T>();
        protected static GameSession Session => Find<GameSession>();
        protected static CozyMenuController Menu => Find<CozyMenuController>();

        protected static void Frames(int count) { for (int i = 0; i < count; i++) Loop.Step(); }
        protected static void Seconds(float seconds) => Loop.Run(seconds);

        protected static void Click(string text)
        {
            Assert.True(Ui.Click(text), "nothing on screen to click: " + text);
            Frames(2);
        }

        protected static bool Shows(string text) => Ui.Shown().Contains(text);

        protected void Press(params Key[] keys)
        {
            InputSystem.QueueStateEvent(Keyboard, new KeyboardState(keys));
            Frames(1);
            InputSystem.QueueStateEvent(Keyboard, new KeyboardState());
            Frames(1);
        }

        protected void Hold(float seconds, params Key[] keys)
        {
            InputSystem.QueueStateEvent(Keyboard, new KeyboardState(keys));
            Seconds(seconds);
            InputSystem.QueueStateEvent(Keyboard, new KeyboardState());
            Frames(1);
        }

        /// <summary>Puts the hero's feet here, looking level along the yaw (degrees from +z), and lets it settle.</summary>
        protected static void Stand(float x, float y, float z, float yaw)
        {
            Session.Player.Warp(new Vector3(x, y, z));
            Session.Player.View.SetLook(yaw, 0);
            Seconds(0.2f);
        }

        /// <summary>Steps frames until the condition holds, failing after the game seconds given or when the round ends.</summary>
        protected static void Until(Func<bool> condition, float seconds, string what)
        {
            for (float end = Time.time + seconds; !condition(); Frames(1))
                Assert.True(Time.time < end && Session.IsRunning, "no " + what + " by " + Time.time + " s; cat " + Session.Cat.State);
        }

        /// <summary>Records the tutorial as done and enters the living room from the Levels page, through the intro.</summary>
        protected void EnterLivingRoom()
        {
            LevelProgress.MarkCompleted(0);
            Click("Играть");
            Click("Гостиная");
            ReadComic(9);
            Frames(2);
        }

        /// <summary>Enters the living room and lets its 300 s run out with the cat held back, as nothing else keeps it off the garland.</summary>
        protected void OutlastTheTimer()
        {
            EnterLivingRoom();
            Session.Cat.enabled = false;
            Seconds(301);
        }

        /// <summary>Reads through the comic on screen as a person does: Space for each of its steps, then waits until it closes.</summary>
        protected void ReadComic(int steps)
        {
            for (int i = 0; i < steps; i++) Press(Key.Space);
            for (int i = 0; i < 600 && Find<ComicSequenceController>().IsShowing; i++) Frames(1);
        }

        public void Dispose()
        {
            Loop.Reset();
            if (Directory.Exists(DataPath)) Directory.Delete(DataPath, true);
        }
    }
}
