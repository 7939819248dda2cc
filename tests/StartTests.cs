/*
 * Boots a fresh game per test and follows the round through its lifecycle: the main menu at boot,
 * page navigation, starting, pausing, restarting, returning to the menu, quitting, winning by the
 * timer and the HUD. Assertions read Session.State and Remaining, Menu.CurrentPage,
 * Time.timeScale, the preview camera and the cursor lock.
 */
using SeldeTor.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Page = SeldeTor.Presentation.CozyMenuController.Page;

namespace SeldeTor.Tests
{
    /// <summary>The living room from its start: the menu, a round, pause and the timer's win.</summary>
    public class StartTests : GameTest
    {
        public StartTests() => Boot();

        [Fact]
        public void BootOpensTheMainMenuWithTheRoundStopped()
        {
            Assert.Equal(SessionState.Menu, Session.State);
            Assert.Equal(Page.Main, Menu.CurrentPage);
            Assert.True(Shows("Играть"));
            // In the menu, time is stopped, the full 300 seconds remain and the menu preview
            // camera renders.
            Assert.Equal(0, Time.timeScale);
            Assert.Equal(300, Session.Remaining);
            Assert.True(Menu.PreviewCamera.enabled);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
        }

        [Fact]
        public void PagesOpenFromTheirButtonsAndBackOrEscapeReturns()
        {
            Click("Настройки");
            Assert.Equal(Page.Settings, Menu.CurrentPage);
            Press(Key.Escape);
            Assert.Equal(Page.Main, Menu.CurrentPage);
            Click("Управление");
            Assert.Equal(Page.Controls, Menu.CurrentPage);
            Click("Назад");
            Assert.Equal(Page.Main, Menu.CurrentPage);
            Click("Играть");
            // Play opens the level page, not the round, and Escape backs out of it.
            Assert.Equal(Page.Levels, Menu.CurrentPage);
            Press(Key.Escape);
            Assert.Equal(Page.Main, Menu.CurrentPage);
        }

        [Fact]
        public void EnteringTheLivingRoomStartsA300SecondRoundAndRestartResetsIt()
        {
            EnterLivingRoom();
            Assert.Equal(SessionState.Running, Session.State);
            Assert.Equal(1, Time.timeScale);
            Assert.False(Menu.PreviewCamera.enabled);
            Seconds(2);
            // Two simulated seconds leave 298 seconds, within 0.1.
            Assert.InRange(Session.Remaining, 297.9f, 298.1f);
            // Moving the player off spawn makes the restart's return to Spawn observable.
            Session.Player.Warp(Session.Player.transform.position + Vector3.right * 0.3f);
            Press(Key.Escape);
            Click("Заново");
            Assert.Equal(SessionState.Running, Session.State);
            Assert.True(Session.Remaining > 299.9f);
            Assert.Equal(Session.Player.Spawn, Session.Player.transform.position);
        }

        [Fact]
        public void EscapePausesAndResumesTheRound()
        {
            EnterLivingRoom();
            Press(Key.Escape);
            Assert.Equal(SessionState.Paused, Session.State);
            Assert.Equal(Page.Pause, Menu.CurrentPage);
            float remaining = Session.Remaining;
            Seconds(1);
            // A paused second must leave Remaining exactly unchanged.
            Assert.Equal(remaining, Session.Remaining);
            Press(Key.Escape);
            Assert.Equal(SessionState.Running, Session.State);
            // Escape pauses again so that the pause page's continue button can be tested as a
            // second way back.
            Press(Key.Escape);
            Click("Продолжить");
            Assert.Equal(SessionState.Running, Session.State);
        }

        [Fact]
        public void MainMenuResetsTheRoundAndQuitEndsTheProgram()
        {
            EnterLivingRoom();
            Seconds(3);
            Press(Key.Escape);
            Click("В главное меню");
            Assert.Equal(SessionState.Menu, Session.State);
            // Leaving to the main menu refills the timer to 300 without starting a round.
            Assert.Equal(300, Session.Remaining);
            Assert.Equal(Page.Main, Menu.CurrentPage);
            Click("Выход");
            // Quitting from the menu requests exit with code 0.
            Assert.True(Application.QuitRequested);
            Assert.Equal(0, Application.ExitCode);
        }

        [Fact]
        public void TheTimerWinsTheLevelAndRecordsIt()
        {
            OutlastTheTimer();
            Assert.Equal(SessionState.Won, Session.State);
            // Winning the living room records level 1 as completed and unlocks level 2.
            Assert.True(LevelProgress.IsCompleted(1));
            Assert.True(LevelProgress.IsUnlocked(2));
        }

        [Fact]
        public void TheHudShowsTheTimerAndTheGarlandsHealth()
        {
            Assert.False(Shows("05:00"));
            EnterLivingRoom();
            Session.Cat.enabled = false; // nothing else here keeps the cat off the garland for 300 s
            Assert.True(Shows("05:00"));
            // Sixty-one seconds after 05:00 the timer shows 03:59.
            Seconds(61);
            Assert.True(Shows("03:59"));
            GarlandHealthPips pips = Find<GameHUD>().HealthPips;
            // The garland has three health pips, all still alive.
            Assert.Equal(3, pips.Count);
            Assert.Equal(3, pips.AliveCount);
        }
    }
}
