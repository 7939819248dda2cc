/*
 * Drives a living-room round through the shared GameTest frame loop to check the cat's garland
 * routine, the garland's staged breaking and reset, the chase and escape, toys that pull the cat
 * away, the director's car chase and zone events, and the cat's animation rig. The constructor
 * boots and enters the room before every Fact, so each starts at the round's beginning. Time moves
 * only through Seconds, Frames and Until, and Until fails once its game-second budget passes or
 * the round stops running. Isolate and Hide park the hero under the sofa so the cat's garland
 * behaviour plays out without a chase.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SeldeTor.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;
using Page = SeldeTor.Presentation.CozyMenuController.Page;

namespace SeldeTor.Tests
{
    /// <summary>The cat in the living room: its garland routine, the garland's breaking, the chase, the director and the rig.</summary>
    public class CatTests : GameTest
    {
        public CatTests()
        {
            // Boot must come first: EnterLivingRoom clicks through the menu that the first scene
            // puts on screen.
            Boot();
            EnterLivingRoom();
        }

        /// <summary>
        /// These accessors look the session up again on every read, so they follow whatever
        /// GameSession exists at that moment.
        /// </summary>
        static CatController Cat => Session.Cat;
        static GarlandController Garland => Session.Garland;
        static CatGarlandAttack Attack => Cat.GarlandAttack;
        /// <summary>
        /// First throws if the room holds no distraction of the Mouse kind.
        /// </summary>
        static CatDistraction MouseToy => Session.Distractions.First(d => d.Kind == DistractionKind.Mouse);

        /// <summary>The refuge under the low sofa (its seat is 7 cm up): only a sneaking hero fits, and the cat neither reaches nor sees it.</summary>
        static readonly Vector3 UnderTheSofa = new Vector3(-1.65f, 0, -1);

        /// <summary>The player-isolation fixture CozyCatGarlandChecks.Run takes: Ctrl held, then the hero set under the sofa.</summary>
        IEnumerator Isolate()
        {
            // A queued keyboard state stays in force until another state replaces it, so Ctrl
            // stays held for the rest of the test and the hero keeps sneaking.
            InputSystem.QueueStateEvent(Keyboard, new KeyboardState(Key.LeftCtrl));
            yield return new WaitForSeconds(0.3f);
            Session.Player.Warp(UnderTheSofa);
        }

        /// <summary>Runs the fixture as a round's frames do.</summary>
        void Hide()
        {
            // MoveNext runs Isolate up to its one yield, and the loop body advances 0.3 s in place
            // of the yielded wait. The next MoveNext performs the warp and returns false, which
            // ends the loop.
            for (IEnumerator step = Isolate(); step.MoveNext();) Seconds(0.3f);
            // One more frame lets the warp take effect before the test goes on.
            Frames(1);
        }

        /// <summary>
        /// The toy is started from its own InteractionPosition, so wherever the hero stands does
        /// not matter; the result tells whether the toy started.
        /// </summary>
        static bool Wake(CatDistraction toy) => toy.TryActivate(toy.InteractionPosition);

        [Fact]
        public void TheCatWatchesTheGarlandWalksUpPreparesAndLeapsForABulb()
        {
            // One second in, the cat is still only watching the garland.
            Seconds(1);
            Assert.Equal(CatState.ObserveGarland, Cat.State);
            Vector3 start = Cat.transform.position;
            Until(() => Cat.State == CatState.ApproachGarland, 2, "approach");
            Until(() => Cat.State == CatState.PrepareAttack, 4, "preparation");
            // Between the round's start and the crouch, the cat has walked more than 0.8 m towards
            // the garland.
            Assert.True(Vector3.Distance(start, Cat.transform.position) > 0.8f);
            float peak = 0;
            Until(() => Attack.IsAirborne, 2.5f, "leap");
            // The cat's height is sampled every frame while it is airborne, so peak ends up
            // holding the top of the arc.
            Until(() => { peak = Mathf.Max(peak, Cat.transform.position.y); return !Attack.IsAirborne; }, 1.2f, "landing");
            Assert.True(peak > 1, "the leap peaks at " + peak);
            // One leap takes exactly one point of garland health.
            Assert.Equal(2, Garland.Health);
            Assert.True(Cat.Movement.Agent.isOnNavMesh);
        }

        [Fact]
        public void AGoalAskedForAgainRightAfterAStopIsWalkedTo()
        {
            // With the controller off, only the test's own GoTo and Stop calls steer the agent.
            Cat.enabled = false;
            Vector3 goal = Session.Player.transform.position;
            Assert.True(Cat.Movement.GoTo(goal, true));
            Cat.Movement.Stop();
            Assert.True(Cat.Movement.GoTo(goal, true));
            Assert.True(Cat.Movement.Agent.hasPath);
        }

        [Fact]
        public void TwoPawHitsSagAndDropTheGarlandAndAChewPutsItOut()
        {
            GarlandBreakSequence strand = Garland.BreakSequence;
            // Each socket's starting height is recorded so that sagging can be measured against it
            // now and the reset can be checked later.
            float[] homes = strand.Sockets.Select(s => s.position.y).ToArray();
            Until(() => Garland.Health == 2, 9, "first bulb");
            Until(() => !strand.IsAnimating, 1, "sag");
            Assert.Equal(1, strand.Stage);
            // After the first hit, at least one socket hangs more than 0.3 m below where it
            // started.
            Assert.True(strand.Sockets.Select((s, i) => s.position.y - homes[i]).Min() < -0.3f);
            Garland.EvaluateBulbVisual(2, 0, out _, out float dark);
            Garland.EvaluateBulbVisual(1, 0, out _, out float lit);
            // The final out value is zero for a first argument of 2 and positive for 1.
            Assert.True(dark == 0 && lit > 0);
            Until(() => Garland.Health == 1, 8, "second bulb");
            Until(() => !strand.IsAnimating, 1.2f, "fall");
            // Once the strand falls, every bulb lies between the floor and 15 cm above it.
            Assert.True(Garland.Bulbs.All(b => b.bounds.min.y >= 0 && b.bounds.max.y < 0.15f));
            Until(() => Attack.IsChewing, 5, "chewing");
            Until(() => Session.State == SessionState.GarlandLost, 2, "loss");
            Assert.Equal(0, Garland.Health);
            Assert.Equal(Page.Result, Menu.CurrentPage);
            Assert.True(Shows("Свет погас"));
            Click("Сыграть снова");
            // Replaying restores health to 3 and puts every socket back within 1e-5 m of its
            // recorded height.
            Assert.Equal(3, Garland.Health);
            Assert.True(strand.Sockets.Select((s, i) => Mathf.Abs(s.position.y - homes[i])).Max() < 1e-5f);
        }

        [Fact]
        public void ASeenHeroIsChasedAndCaught()
        {
            // The hero is placed 0.8 m straight in front of the cat, inside its view.
            Session.Player.Warp(Cat.transform.position + Cat.transform.forward * 0.8f);
            Until(() => Cat.IsPursuing, 1, "pursuit");
            Assert.Equal(CatState.ChasePlayer, Cat.State);
            Until(() => Session.State == SessionState.Caught, 3, "catch");
            Assert.Equal(Page.Result, Menu.CurrentPage);
            Assert.True(Shows("Кот тебя нашёл"));
        }

        [Fact]
        public void AToyTurnsTheCatAwayAndItReturnsWhenTheToyEnds()
        {
            // The hero hides first, so the cat has nobody to chase and the toy is the only thing
            // that pulls it away.
            Hide();
            CatDistraction toy = MouseToy;
            Assert.True(Wake(toy));
            Frames(1);
            Assert.Equal(CatState.Distracted, Cat.State);
            Assert.Same(toy, Cat.CurrentDistraction);
            Until(() => Vector3.Distance(Cat.transform.position, toy.CatTarget) < 0.3f, 5, "play");
            // The mouse toy gets up to 16 s to finish by itself.
            Until(() => !toy.IsActive, 16, "the toy's end");
            Frames(1);
            // The frame after the toy ends, the cat has gone back to watching the garland.
            Assert.Equal(CatState.ObserveGarland, Cat.State);
            Until(() => Cat.State == CatState.ApproachGarland, 3, "return to the garland");
        }

        [Fact]
        public void AToyStartedDuringALeapWaitsForTheLanding()
        {
            Hide();
            // With the hero hidden, the cat's garland routine reaches a leap within 9 s.
            Until(() => Attack.IsAirborne, 9, "leap");
            Assert.True(Wake(MouseToy));
            Frames(1);
            // A toy started in mid-air does not interrupt the leap; the cat stays in its attack
            // state for that frame.
            Assert.Equal(CatState.AttackGarland, Cat.State);
            Until(() => Cat.State == CatState.Distracted, 2, "the deferred toy");
            Assert.Same(MouseToy, Cat.CurrentDistraction);
        }

        [Fact]
        public void AChasedHeroEscapesUnderTheSofaWhereTheCatCannotFollow()
        {
            int escapes = 0;
            // Escapes are counted, so the assertion below can require exactly one.
            Cat.PlayerEscaped += () => escapes++;
            Session.Player.Warp(new Vector3(-1.2f, 0, -0.9f));
            // A yaw of -90 faces the hero towards -x, towards the refuge under the sofa.
            Session.Player.View.SetLook(-90, 0);
            Assert.True(Wake(MouseToy));
            Until(() => Cat.IsPursuing, 3, "pursuit");
            // Two seconds of sneaking forward carry the hero from x -1.2 under the sofa, where the
            // standing hero would have been stopped at the seat.
            Hold(2, Key.LeftCtrl, Key.W);
            Until(() => escapes == 1, 10, "escape");
            Assert.False(Cat.IsPursuing);
            Assert.Equal(CatState.ObserveGarland, Cat.State);
        }

        [Fact]
        public void AMovingCarDrawsAChaseAndTheCatsPawStopsIt()
        {
            ToyCarController car = Session.Director.Car;
            // This is the spot where E takes the car's wheel, as MovingTests also uses it.
            Session.Player.Warp(new Vector3(-0.8f, 0, 0.08f));
            Seconds(0.2f);
            Press(Key.E);
            // W is queued and never released, so the car keeps moving until the cat's paw stuns
            // it.
            InputSystem.QueueStateEvent(Keyboard, new KeyboardState(Key.W));
            Until(() => Session.Director.Actor.IsCarChase, 1, "chase");
            Assert.Equal(CatState.Distracted, Cat.State);
            Until(() => car.Stunned, 4, "paw");
            Assert.Equal(0, car.Speed);
            // The cat ends the chase within 23 cm of the car.
            Assert.True(Vector3.Distance(Cat.transform.position, car.Position) < 0.23f);
            Assert.Equal("КОТ ОСТАНОВИЛ МАШИНКУ ЛАПОЙ — МОЖНО ВЫСКОЧИТЬ!", Session.Director.Warning);
            Assert.True(Session.Director.Has("car_chase"));
        }

        [Fact]
        public void EnteringAZoneRecordsItsEventAndTheLastMinuteTurnsTheCatBack()
        {
            LevelDirector director = Session.Director;
            Assert.False(director.Has("garland"));
            Session.Player.Warp(new Vector3(1.5f, 0, 1.6f));
            // Two frames let the director register that the hero has entered the zone.
            Frames(2);
            Assert.True(director.Has("garland"));
            Assert.Equal("У гирлянды", director.CurrentArea);
            // With the cat off, the garland survives long enough for the timer to reach its last
            // minute.
            Cat.enabled = false;
            Seconds(239);
            // The final_threat event is recorded between 239 and 241 s of play after entering the
            // room, and these two checks bracket that moment.
            Assert.False(director.Has("final_threat"));
            Seconds(2);
            Assert.True(director.Has("final_threat"));
            Assert.Equal("КОТ СНОВА ИНТЕРЕСУЕТСЯ ГИРЛЯНДОЙ!", director.Warning);
        }

        [Fact]
        public void TheRigPlaysEachStateAndTurnsItsHeadWithinLimits()
        {
            var bridge = Cat.GetComponent<CatAnimationBridge>();
            Animator animator = Cat.GetComponentInChildren<Animator>();
            Transform head = bridge.AttentionTarget, tail = animator.transform.Find("spine.lower/tail_07");
            var played = new List<string>();
            float turn = 0, sway = 0;
            Until(() =>
            {
                // Only changes are appended, so played lists the sequence of distinct animations
                // in the order they began.
                if (played.LastOrDefault() != bridge.CurrentAnimation) played.Add(bridge.CurrentAnimation);
                turn = Mathf.Max(turn, Quaternion.Angle(head.localRotation, Quaternion.identity));
                // Tail sway is measured only while the cat crouches to leap.
                if (Cat.State == CatState.PrepareAttack) sway = Mathf.Max(sway, Quaternion.Angle(tail.localRotation, Quaternion.identity));
                // Sampling stops after the first hit, once the attack is no longer busy.
                return Garland.Health == 2 && !Attack.IsBusy;
            }, 10, "first attack");
            Assert.Equal(new[] { "Cat_Observe", "Locomotion", "Cat_PrepareJump", "Cat_Jump", "Cat_Land", "Cat_Observe" }, played);
            // At some point the head has turned, but never more than 41 degrees from rest.
            Assert.InRange(turn, 1, 41);
            Assert.True(sway > 10);
        }

        [Fact]
        public void TheFirstCommitsLiveCheckSuitePasses()
        {
            string folder = Directory.GetCurrentDirectory();
            Directory.CreateDirectory(DataPath);
            // The suite's report path is relative, so switching to DataPath places it in the
            // per-test folder that Dispose deletes. The finally block restores the folder for the
            // tests that follow.
            Directory.SetCurrentDirectory(DataPath); // the suite writes its report under the working folder
            try
            {
                var suite = new GameObject("Live checks").AddComponent<CozyLiveChecks>();
                suite.StartCoroutine(suite.Run(Session));
                // The suite gets at most 3600 frames; on failure, the JSON report becomes the
                // assertion message.
                for (int frame = 0; frame < 3600 && !suite.Complete; frame++) Frames(1);
                Assert.True(suite.Passed, File.ReadAllText("Logs/SeldeTor/CozyRoomV2/Live/live-checks.json"));
            }
            finally { Directory.SetCurrentDirectory(folder); }
        }

        [Fact]
        public void TheFirstCommitsCatAndGarlandCheckSuitePasses()
        {
            string folder = Path.Combine(DataPath, "Cat");
            var suite = new GameObject("Cat and garland checks").AddComponent<CozyCatGarlandChecks>();
            // This suite takes its output folder directly, along with Isolate as its hiding
            // fixture, and gets up to 36000 frames.
            suite.StartCoroutine(suite.Run(Session, folder, Isolate));
            for (int frame = 0; frame < 36000 && !suite.Complete; frame++) Frames(1);
            Assert.True(suite.Passed, File.ReadAllText(Path.Combine(folder, "cat-garland-checks.json")));
        }
    }
}
