/*
 * Runs the built player as a separate dotnet process with a smoke flag, a report file name and a
 * 600-second limit, then parses its JSON report. Before each run, PlayerPrefs.json is written into
 * the test's data folder so level 0 counts as completed. The report's checks array gives a name
 * and a passed flag per check, beside an errors list and, for the room run, a complete flag. The
 * last test instead runs RoomStandaloneSmoke inside the test process with one HUD field emptied.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using SeldeTor.Presentation;
using UnityEngine;
using Xunit;

namespace SeldeTor.Tests
{
    /// <summary>The built player's self-checks, started as the player host starts them, with level 0 completed.</summary>
    public class SmokeTests : GameTest
    {
        (int code, JObject report) RunPlayer(string flag)
        {
            Directory.CreateDirectory(DataPath);
            File.WriteAllText(Path.Combine(DataPath, "PlayerPrefs.json"), "{\"VasyaTheCat.Progress.Completed.0\":1}");
            // The report is named by a bare file name, so it lands in the player's working folder.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = DataPath };
            foreach (string arg in new[] { Path.Combine(System.AppContext.BaseDirectory, "Player.dll"), flag, flag + "-report", "report.json", "--player-seconds", "600" })
                start.ArgumentList.Add(arg);
            // The persistent data path points at the same folder, so the player reads the seeded
            // prefs.
            start.Environment["UNITY_PERSISTENT_DATA_PATH"] = DataPath;
            using Process player = Process.Start(start);
            // Closing input and draining output before WaitForExit keeps the child from blocking
            // on a full output pipe.
            player.StandardInput.Close();
            player.StandardOutput.ReadToEnd();
            player.WaitForExit();
            return (player.ExitCode, JObject.Parse(File.ReadAllText(Path.Combine(DataPath, "report.json"))));
        }

        [Fact]
        public void CozySmokePassesEveryCheck()
        {
            var (code, report) = RunPlayer("--cozy-smoke");
            // The names of failed checks are collected; an empty result means every check passed.
            Assert.Empty(report["checks"].Where(c => !(bool)c["passed"]).Select(c => (string)c["name"]));
            Assert.Empty(report["errors"]);
            Assert.Equal(0, code);
        }

        [Fact]
        public void RoomSmokeFailsOnlyTheChecksThatExpectGameplayAtStartUpInsteadOfTheMenu()
        {
            var (code, report) = RunPlayer("--room-smoke");
            Assert.True((bool)report["complete"]);
            // Exactly these three checks fail, in this order, and the exit code is 1.
            Assert.Equal(new[] { "Intro automatically opens before gameplay", "Comic finishes at Ready without starting the timer",
                "First-person camera, grey cat rig and four furniture grips" },
                report["checks"].Where(c => !(bool)c["passed"]).Select(c => (string)c["name"]));
            Assert.Empty(report["errors"]);
            Assert.Equal(1, code);
        }

        [Fact]
        public void RoomSmokeStoppedByAMissingPartStillWritesItsFailedReportAndQuits()
        {
            Boot();
            // Reflection clears the HUD's private primaryButton, so the smoke run hits a
            // NullReferenceException.
            typeof(GameHUD).GetField("primaryButton", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Find<GameHUD>(), null);
            new GameObject("Opt-in built-player verification").AddComponent<RoomStandaloneSmoke>();
            Frames(5);
            // Even after that error the smoke writes room-smoke.json to the data folder and
            // requests quit with code 1.
            JObject report = JObject.Parse(File.ReadAllText(Path.Combine(DataPath, "room-smoke.json")));
            Assert.False((bool)report["passed"]);
            Assert.Contains(report["errors"], e => ((string)e).StartsWith("NullReferenceException"));
            Assert.True(Application.QuitRequested && Application.ExitCode == 1);
        }
    }
}
