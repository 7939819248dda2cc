/*
 * Drives the booted game through its menu by clicking visible labels, pressing keys and advancing
 * simulated time, then asserts on the presentation components found in the scene. The tests cover
 * the comic sequence, the level plan, saved settings, language switching, credits links, audio and
 * the menu dressing. The constructor boots the game for every test. Any
 * LevelProgress.MarkCompleted calls come before the first click, so they decide which levels the
 * level page offers. Assertions read both component state, such as Comic.Kind and Session.State,
 * and what Shows reports on screen.
 */
using System.Collections.Generic;
using System.Linq;
using SeldeTor.Presentation;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using SequenceKind = SeldeTor.Presentation.ComicSequenceController.SequenceKind;

namespace SeldeTor.Tests
{
    /// <summary>The presentation: the comic, the room plan, settings, language, credits, audio and the dressing.</summary>
    public class PresentationTests : GameTest
    {
        public PresentationTests() => Boot();

        /// <summary>
        /// Resolved through Find on every access, so it always reads the controller that is in the
        /// scene at that moment.
        /// </summary>
        static ComicSequenceController Comic => Find<ComicSequenceController>();

        [Fact]
        public void EnteringShowsTheIntroWhichClicksAndSpaceAdvanceAndItsEndStartsTheRound()
        {
            // Level 0 is marked completed before the level page opens, the same starting progress
            // the smoke tests seed for the built player.
            LevelProgress.MarkCompleted(0);
            Click("Играть");
            Click("Гостиная");
            // The intro comic covers the level page, and the round has not started yet.
            Assert.True(Comic.IsShowing);
            Assert.Equal(SequenceKind.Intro, Comic.Kind);
            Assert.False(Shows("Гостиная"));
            // Space and the on-screen hint button each advance one step; the test waits a
            // simulated second after each before reading CurrentStep.
            Press(Key.Space);
            Seconds(1);
            Assert.Equal(1, Comic.CurrentStep);
            Click("ЛКМ / Space — дальше");
            Seconds(1);
            Assert.Equal(2, Comic.CurrentStep);
            // Two steps were already taken, so seven more make the same nine steps the English
            // test reads from the start. After the last step the round runs without any further
            // click.
            ReadComic(7);
            Assert.False(Comic.IsShowing);
            Assert.Equal(SessionState.Running, Session.State);
        }

        [Fact]
        public void TheRoomPlanBeforeLevelTwoStartsTheRoundFromItsButton()
        {
            // Completing levels 0 and 1 makes the second level choosable.
            LevelProgress.MarkCompleted(0);
            LevelProgress.MarkCompleted(1);
            Click("Играть");
            Click("Кошачья помощь");
            // Choosing that level shows its room plan instead of a comic, and the session stays in
            // Menu until the plan's start button is clicked.
            Frames(5);
            Assert.True(Find<LevelPlanUI>().IsShowing);
            Assert.Equal(SessionState.Menu, Session.State);
            Click("Начать");
            Assert.Equal(SessionState.Running, Session.State);
        }

        [Fact]
        public void WinningShowsTheEndingComicBeforeTheResultPageWhoseRetryStartsAgain()
        {
            // Winning by the timer opens the ending comic first; the result page text appears only
            // after its four steps are read.
            OutlastTheTimer();
            Assert.Equal(SequenceKind.Ending, Comic.Kind);
            Assert.True(Comic.IsShowing);
            Assert.False(Shows("Гирлянда спасена"));
            ReadComic(4);
            Assert.True(Shows("Гирлянда спасена"));
            Click("Сыграть снова");
            Assert.Equal(SessionState.Running, Session.State);
            // Retry restores the full 300-second round, compared to one decimal place.
            Assert.Equal(300, Session.Remaining, 1);
        }

        [Fact]
        public void SettingsChangeAndAreKeptAcrossARestart()
        {
            Click("Настройки");
            // Ui.Set reports whether the control took the value, so each of these five assignments
            // must succeed.
            foreach ((string slider, string value) in new[] { ("Master", "0.5"), ("Music", "0.3"), ("Effects", "0.7"), ("Sensitivity", "0.4"), ("Resolution", "1280 × 720") })
                Assert.True(Ui.Set(slider, value));
            Click("Инверсия по вертикали");
            Click("Полный экран");
            Click("Экономное");
            Click("Назад");
            // The program is restarted and booted again, so the assertions below can only pass if
            // the values were stored and reloaded.
            RestartProgram();
            Boot();
            var settings = Find<CozySettings>();
            // The master level comes back as the AudioListener volume; the effects level is also
            // checked on the room audio director's effects source.
            Assert.Equal((0.5f, 0.3f, 0.7f), (AudioListener.volume, settings.Music, settings.Effects));
            Assert.Equal(0.7f, Find<RoomAudioDirector>().effects.volume, 3);
            Assert.Equal((0.4f, true), (Session.Player.View.Sensitivity, Session.Player.View.InvertY));
            Assert.Equal((1280, 720, false), (Screen.width, Screen.height, Screen.fullScreen));
            // The economical quality choice is expected to leave quality level 0 selected.
            Assert.Equal(0, QualitySettings.GetQualityLevel());
        }

        [Fact]
        public void ChoosingEnglishTurnsTheMenuAndTheHudToEnglishAtOnceAndBack()
        {
            LevelProgress.MarkCompleted(0);
            Click("Настройки");
            Click("English");
            Assert.True(Shows("Language") && Shows("Back"));
            Click("Back");
            Click("Play");
            Click("Living room");
            Assert.True(Shows("LMB / Space — next"));
            // Nine steps finish the intro, as in the first test, so the HUD is live when it is
            // read.
            ReadComic(9);
            Text[] hud = Find<GameHUD>().GetComponentsInChildren<Text>(true);
            // The true argument includes inactive HUD texts. None may contain a letter between
            // Cyrillic А and я, so every HUD label must have switched language.
            Assert.DoesNotContain(hud, t => t.text.Any(c => c >= 'А' && c <= 'я'));
            // Escape opens the pause page, whose Settings button leads back to the language choice
            // during the round.
            Press(Key.Escape);
            Click("Settings");
            Click("Русский");
            Assert.True(Shows("Настройки") && Shows("Назад"));
            // The hud array was gathered before the switch back, so this shows the same Text
            // components are rewritten in place.
            Assert.Contains(hud, t => t.text == "Заново");
        }

        [Fact]
        public void TheCreditsShowTheirTextInAScrollAndTheLinksPrintTheirAddresses()
        {
            var log = new List<string>();
            // The handler records every log message; the link buttons are checked through the
            // "OpenURL" lines they log, filtered below.
            Application.logMessageReceived += (message, stack, type) => log.Add(message);
            Click("Авторы");
            Assert.Contains(Ui.Shown(), t => t.StartsWith("Toon Cat FREE — Omabuarts Studio"));
            ScrollRect scroll = Find<ScrollRect>();
            // The scroll content must be at least as tall as its text's preferred height,
            // otherwise part of the credits could not be scrolled to.
            Assert.True(scroll.content.rect.height >= scroll.content.GetComponentInChildren<Text>().preferredHeight);
            Click("Модель и автор на Sketchfab");
            Click("Лицензия CC BY 4.0");
            Click("Звуки");
            // The three clicks must log exactly these three addresses, in this order.
            Assert.Equal(new[] { "OpenURL https://sketchfab.com/3d-models/toon-cat-free-b2bd1ee7858444bda366110a2d960386",
                "OpenURL https://creativecommons.org/licenses/by/4.0/", "OpenURL https://zvukogram.com/" }, log.Where(l => l.StartsWith("OpenURL")));
        }

        [Fact]
        public void WorldSoundsPauseOutsideTheRoundAndStepsSoundInIt()
        {
            // At boot the world sounds are paused by pausing the whole AudioListener.
            Assert.True(AudioListener.pause);
            EnterLivingRoom();
            Assert.False(AudioListener.pause);
            AudioSource feet = Session.Player.GetComponentInChildren<AudioSource>();
            // Holding W for 0.6 s walks the player, which must start the footstep source.
            Hold(0.6f, Key.W);
            Assert.True(feet.isPlaying);
            // Pausing the round pauses the listener again.
            Press(Key.Escape);
            Assert.True(AudioListener.pause);
        }

        [Fact]
        public void TheMenuMusicGivesWayToTheRecordInTheRoundAndTheBallSoundsWhenItLands()
        {
            var music = Find<PawMenuMusic>();
            Assert.True(music.PlayingInMenu);
            EnterLivingRoom();
            // Entering the round stops the menu music, and the room record starts both its music
            // and vinyl sources.
            Assert.False(music.Source.isPlaying);
            var record = Find<RoomTurntable>();
            Assert.True(record.Playing && record.music.isPlaying && record.vinyl.isPlaying);
            var ball = Find<BallDistraction>();
            // The ball is activated at its own interaction position; two seconds let it land, and
            // the impact must show up under its key in the director's Played record.
            Assert.True(ball.TryActivate(ball.InteractionPosition));
            Seconds(2);
            Assert.Contains("ball-impact", Find<RoomAudioDirector>().Played.Keys);
        }

        [Fact]
        public void TheMenuLightsCycleAndTheSelectedButtonShowsItsCornersWhileTheMenuShows()
        {
            var background = Find<PawMenuBackground>();
            // The first light group's color is sampled, and one second later it must have changed.
            Color first = background.LightGroups[0].color;
            Seconds(1);
            Assert.NotEqual(first, background.LightGroups[0].color);
            // The button selected at boot must have its corners fully shown, and they drop to
            // alpha 0 once the menu background hides.
            var play = EventSystem.current.currentSelectedGameObject.GetComponent<PawButtonHover>();
            Assert.True(play.CurrentAlpha > 0.99f);
            EnterLivingRoom();
            Assert.False(background.IsVisible);
            Assert.Equal(0, play.CurrentAlpha);
        }
    }
}
