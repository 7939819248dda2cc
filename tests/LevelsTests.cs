/*
 * Checks the Levels page's locks and their persistence across a program restart, the routing
 * between the living-room and tutorial scenes, and a full tutorial played card by card. Each test
 * only boots the game, then plays through the menu. Read confirms each expected card and continues
 * it with Space. Lure aims the laser at a floor point by computing yaw and pitch from the eye.
 * Walk holds W for the horizontal distance divided by 0.5, which is the walking speed of about
 * half a metre per second that MovingTests measures.
 */
using System.Linq;
using SeldeTor.Presentation;
using SeldeTor.Tutorial;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using static SeldeTor.Tutorial.TutorialCardId;
using Lesson = SeldeTor.Scenes.Tutorial;

namespace SeldeTor.Tests
{
    /// <summary>The Levels page's locks and saved progress, the scene router, and the tutorial from its first card to the living room.</summary>
    public class LevelsTests : GameTest
    {
        public LevelsTests() => Boot();

        static TutorialDirector Lessons => Find<TutorialDirector>();

        [Fact]
        public void TheLevelsPageShowsLocksUntilTheTutorialIsDoneAlsoAfterARestart()
        {
            Click("Играть");
            // Before the tutorial is done, only the first level button can be pressed, and the
            // other two show their lock child.
            Assert.Equal(new[] { true, false, false }, LevelButtons().Select(b => b.interactable));
            Assert.Equal(new[] { false, true, true }, LevelButtons().Select(b => b.transform.Find("Individual PSD lock")?.gameObject.activeSelf ?? false));
            Assert.False(Shows("Гостиная"));
            LevelProgress.MarkCompleted(0);
            // Marking the tutorial complete unlocks the living room on the open page without a
            // restart.
            Assert.True(LevelButtons()[1].interactable && Shows("Гостиная"));

            // RestartProgram resets the engine but keeps DataPath, so the saved completion
            // survives into the second boot.
            RestartProgram();
            Boot();
            Click("Играть");
            Assert.Equal(new[] { true, true, false }, LevelButtons().Select(b => b.interactable));
            Click("Гостиная");
            // Choosing the living room loads the first scene and opens with its comic.
            Assert.Equal(LevelSceneRouter.FirstScene, SceneManager.GetActiveScene().path);
            Assert.True(Find<ComicSequenceController>().IsShowing);
        }

        [Fact]
        public void EnteringTheTutorialLoadsItsSceneAndEntersItThroughItsRouter()
        {
            GameSession livingRoom = Session;
            EnterTutorial();
            Assert.Equal(LevelSceneRouter.TutorialScene, SceneManager.GetActiveScene().path);
            // A destroyed Unity object converts to false, so this asserts that loading the
            // tutorial scene removed the living-room session.
            Assert.False(livingRoom);
            Assert.Equal(0, Find<LevelSceneRouter>().levelId);
            Assert.Equal(SessionState.Running, Session.State);
            Assert.Equal(Intro, Lessons.cards.CurrentId);

            // The card's menu button leaves to the scene's own main menu; the tutorial chosen there starts again in place.
            GameSession tutorial = Session;
            Click("В меню");
            Seconds(0.5f);
            Assert.Equal(SessionState.Menu, Session.State);
            Click("Играть");
            // Inside the tutorial's own menu the living room is still locked, because the tutorial
            // has not been finished.
            Assert.False(Ui.Click("Гостиная"));
            Click("Обучение");
            // Choosing the tutorial again resumes the same session object rather than loading a
            // new one.
            Assert.Same(tutorial, Session);
            Assert.Equal(SessionState.Running, Session.State);
        }

        [Fact]
        public void TheTutorialsCardsLeadThroughEachLessonToTheExitAndOnToTheLivingRoom()
        {
            EnterTutorial();
            Read(Intro);
            Seconds(2);
            Read(Danger, Health, Timer, States, Laser);
            // Holding the laser dot for 1 s, 0.4 m along +z, completes the first distraction
            // lesson.
            Lure(new Vector3(0, 0, 0.4f), 1);
            Assert.True(Lessons.FirstDistractionSucceeded);
            Read(Success, BookHint);
            PushTheBook();
            Read(Bridge);

            Walk(new Vector3(0.4f, 0, -0.2f));
            Session.Player.View.SetLook(90, 0);
            // The bridge lesson relies on this exact key timing: two Space presses, half a second,
            // W for 0.4 s, a held Space, then one more Space. Both bridge flags must be set
            // afterwards.
            Press(Key.Space);
            Press(Key.Space);
            Seconds(0.5f);
            Hold(0.4f, Key.W);
            Hold(0.25f, Key.Space);
            Press(Key.Space);
            Seconds(0.5f);
            Assert.True(Lessons.BridgeTouched && Lessons.BridgeCrossed);
            Read(Hide);
            Assert.True(Session.Cat.IsPursuing);
            // The hero walks up to shelf height while the cat pursues. Six seconds hidden there
            // completes the lesson and saves level 0 as done.
            Walk(new Vector3(1.15f, Lesson.ShelfHeight, -0.75f));
            Seconds(6);
            Assert.True(Lessons.HidingSucceeded && LevelProgress.IsCompleted(0));
            Read(EscapeSuccess);
            Hold(1.2f, Key.W);
            Seconds(0.3f);
            Assert.Equal(Complete, Lessons.cards.CurrentId);
            // Closed away from the exit, the card waits for the exit again.
            Vector3 exit = Session.Player.transform.position;
            // Closing the last card away from the exit hides it. Walking back to the exit spot
            // brings it up again.
            Session.Player.Warp(new Vector3(1.15f, Lesson.ShelfHeight, -0.75f));
            Click("Начать игру");
            Seconds(0.3f);
            Assert.False(Lessons.cards.Showing);
            Session.Player.Warp(exit);
            Seconds(0.3f);
            Assert.Equal(Complete, Lessons.cards.CurrentId);
            Click("Начать игру");
            Seconds(1);
            Assert.Equal(LevelSceneRouter.FirstScene, SceneManager.GetActiveScene().path);
            Assert.True(Find<ComicSequenceController>().IsShowing);
        }

        [Fact]
        public void RestartingTheTutorialPutsTheBookBackAndBeginsWithTheFirstCard()
        {
            EnterTutorial();
            Read(Intro);
            Seconds(2);
            Read(Danger, Health, Timer, States, Laser);
            Lure(new Vector3(0, 0, 0.4f), 1);
            Read(Success, BookHint);
            // The book's starting position is recorded so that restarting can be checked to put it
            // back exactly.
            Vector3 home = Lessons.bookAction.mechanism.movingRoot.position;
            PushTheBook();
            Read(Bridge);
            Press(Key.Escape);
            Click("Заново");
            // Restarting from the pause menu unlatches the book and returns to the first card.
            Assert.False(Lessons.bookAction.mechanism.Latched);
            Assert.Equal(home, Lessons.bookAction.mechanism.movingRoot.position);
            Assert.Equal(Intro, Lessons.cards.CurrentId);
        }

        /// <summary>
        /// Inactive buttons are included, and sorting by name puts them in page order.
        /// </summary>
        static Button[] LevelButtons() => Object.FindObjectsByType<Button>(FindObjectsInactive.Include)
            .Where(b => b.name.StartsWith("Level ")).OrderBy(b => b.name).ToArray();

        void EnterTutorial()
        {
            Click("Играть");
            Click("Обучение");
            Seconds(0.3f);
        }

        /// <summary>Reads each card as it opens and continues it with Space.</summary>
        void Read(params TutorialCardId[] cards)
        {
            foreach (TutorialCardId card in cards)
            {
                // Each card gets half a second to open before it is checked and continued.
                Seconds(0.5f);
                Assert.True(Lessons.cards.Showing);
                Assert.Equal(card, Lessons.cards.CurrentId);
                Press(Key.Space);
            }
            Seconds(0.3f);
        }

        /// <summary>Holds the laser's dot on a floor point.</summary>
        void Lure(Vector3 point, float seconds)
        {
            Vector3 sight = point - Session.Player.EyePosition;
            // Yaw is measured from +z, and pitch is the negated elevation angle, so a floor point
            // below the eye gives a positive, downward pitch. For a point 1 m ahead and 0.1 m
            // below the eye, the pitch is about 5.7 degrees.
            Session.Player.View.SetLook(Mathf.Atan2(sight.x, sight.z) * Mathf.Rad2Deg, -Mathf.Atan2(sight.y, new Vector2(sight.x, sight.z).magnitude) * Mathf.Rad2Deg);
            // The left mouse button stays down for the whole lure and is released afterwards.
            InputSystem.QueueStateEvent(Mouse, new MouseState().WithButton(MouseButton.Left));
            Seconds(seconds);
            InputSystem.QueueStateEvent(Mouse, new MouseState());
            Frames(1);
        }

        /// <summary>Leads the cat from the garland to the ring, where it pushes the book against the shelf.</summary>
        void PushTheBook()
        {
            // The cat is first drawn a little off the garland, then held at the ring for 4 s until
            // the book is pushed and latches.
            Lure(new Vector3(0, 0, 0.2f), 1.5f);
            Lure(Lesson.Ring, 4);
            Assert.True(Lessons.bookAction.RealContact && Lessons.bookAction.mechanism.Latched);
        }

        void Walk(Vector3 to)
        {
            Vector3 way = to - Session.Player.transform.position;
            Session.Player.View.SetLook(Mathf.Atan2(way.x, way.z) * Mathf.Rad2Deg, 0);
            // For example, a target 0.4 m away horizontally gives a 0.8 s hold of W.
            Hold(new Vector2(way.x, way.z).magnitude / 0.5f, Key.W);
        }
    }
}
