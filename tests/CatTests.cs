using System;
using System.Collections.Generic;
using System.Linq;
using SeldeTor.Presentation;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Page = SeldeTor.Presentation.CozyMenuController.Page;

namespace SeldeTor.Tests
{
    /// <summary>The cat in the living room: its garland routine, the garland's breaking, the chase, the director and the rig.</summary>
    public class CatTests : GameTest
    {
        public CatTests()
        {
            Boot();
            EnterLivingRoom();
        }

        static CatController Cat => Session.Cat;
        static GarlandController Garland => Session.Garland;
        static CatGarlandAttack Attack => Cat.GarlandAttack;

        /// <summary>Steps frames until the condition holds, failing after the game seconds given.</summary>
        static void Until(Func<bool> condition, float seconds, string what)
        {
            for (float end = Time.time + seconds; !condition(); Frames(1))
                Assert.True(Time.time < end && Session.IsRunning, "no " + what + " by " + Time.time + " s; cat " + Cat.State);
        }

        [Fact]
        public void TheCatWatchesTheGarlandWalksUpPreparesAndLeapsForABulb()
        {
            Seconds(1);
            Assert.Equal(CatState.ObserveGarland, Cat.State);
            Vector3 start = Cat.transform.position;
            Until(() => Cat.State == CatState.ApproachGarland, 2, "approach");
            Until(() => Cat.State == CatState.PrepareAttack, 4, "preparation");
            Assert.True(Vector3.Distance(start, Cat.transform.position) > 0.8f);
            float peak = 0;
            Until(() => Attack.IsAirborne, 2.5f, "leap");
            Until(() => { peak = Mathf.Max(peak, Cat.transform.position.y); return !Attack.IsAirborne; }, 1.2f, "landing");
            Assert.True(peak > 1, "the leap peaks at " + peak);
            Assert.Equal(2, Garland.Health);
            Assert.True(Cat.Movement.Agent.isOnNavMesh);
        }

        [Fact]
        public void TwoPawHitsSagAndDropTheGarlandAndAChewPutsItOut()
        {
            GarlandBreakSequence strand = Garland.BreakSequence;
            float[] homes = strand.Sockets.Select(s => s.position.y).ToArray();
            Until(() => Garland.Health == 2, 9, "first bulb");
            Until(() => !strand.IsAnimating, 1, "sag");
            Assert.Equal(1, strand.Stage);
            Assert.True(strand.Sockets.Select((s, i) => s.position.y - homes[i]).Min() < -0.3f);
            Garland.EvaluateBulbVisual(2, 0, out _, out float dark);
            Garland.EvaluateBulbVisual(1, 0, out _, out float lit);
            Assert.True(dark == 0 && lit > 0);
            Until(() => Garland.Health == 1, 8, "second bulb");
            Until(() => !strand.IsAnimating, 1.2f, "fall");
            Assert.True(Garland.Bulbs.All(b => b.bounds.min.y >= 0 && b.bounds.max.y < 0.15f));
            Until(() => Attack.IsChewing, 5, "chewing");
            Until(() => Session.State == SessionState.GarlandLost, 2, "loss");
            Assert.Equal(0, Garland.Health);
            Assert.Equal(Page.Result, Menu.CurrentPage);
            Assert.True(Shows("Свет погас"));
            Click("Сыграть снова");
            Assert.Equal(3, Garland.Health);
            Assert.True(strand.Sockets.Select((s, i) => Mathf.Abs(s.position.y - homes[i])).Max() < 1e-5f);
        }

        [Fact]
        public void ASeenHeroIsChasedAndCaught()
        {
            Session.Player.Warp(Cat.transform.position + Cat.transform.forward * 1.2f);
            Until(() => Cat.IsPursuing, 1, "pursuit");
            Assert.Equal(CatState.ChasePlayer, Cat.State);
            Until(() => Session.State == SessionState.Caught, 3, "catch");
            Assert.Equal(Page.Result, Menu.CurrentPage);
            Assert.True(Shows("Кот тебя нашёл"));
        }

        [Fact]
        public void EnteringAZoneRecordsItsEventAndTheLastMinuteTurnsTheCatBack()
        {
            LevelDirector director = Session.Director;
            Assert.False(director.Has("garland"));
            Session.Player.Warp(new Vector3(1.5f, 0, 1.6f));
            Frames(2);
            Assert.True(director.Has("garland"));
            Assert.Equal("У гирлянды", director.CurrentArea);
            Cat.enabled = false;
            Seconds(239);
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
                if (played.LastOrDefault() != bridge.CurrentAnimation) played.Add(bridge.CurrentAnimation);
                Assert.True(animator.GetCurrentAnimatorStateInfo(0).IsName(bridge.CurrentAnimation));
                turn = Mathf.Max(turn, Quaternion.Angle(head.localRotation, Quaternion.identity));
                if (Cat.State == CatState.PrepareAttack) sway = Mathf.Max(sway, Quaternion.Angle(tail.localRotation, Quaternion.identity));
                return Garland.Health == 2 && !Attack.IsBusy;
            }, 10, "first attack");
            Assert.Equal(new[] { "Cat_Observe", "Locomotion", "Cat_PrepareJump", "Cat_Jump", "Cat_Land", "Cat_Observe" }, played);
            Assert.InRange(turn, 1, 41);
            Assert.True(sway > 10);
            Assert.True(animator.avatar.isValid);
        }
    }
}
