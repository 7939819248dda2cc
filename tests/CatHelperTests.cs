/*
 * Drives level 2 through the shared game-test helpers. Each fact starts from a fresh run: its
 * constructor marks levels 0 and 1 completed, clicks through the menu labels, waits five frames
 * and starts the level. The facts look up props by their interaction kind on the scene's
 * CatHelperDirector. They trigger the props either with key presses or with TryActivate at the
 * prop's own position, then wait on mechanism and director state. The first two facts also restart
 * from the pause menu to check that the scene state is put back.
 */
using System;
using System.Linq;
using SeldeTor.Level02;
using SeldeTor.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SeldeTor.Tests
{
    /// <summary>Level 2: the props that draw the cat and the mechanisms its paw, its leap and its weight work.</summary>
    public class CatHelperTests : GameTest
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so this boot and menu walk runs once per
        /// test.
        /// </summary>
        public CatHelperTests()
        {
            Boot();
            LevelProgress.MarkCompleted(0);
            LevelProgress.MarkCompleted(1);
            Click("Играть");
            Click("Кошачья помощь");
            Frames(5);
            Click("Начать");
        }

        static CatHelperDirector Helpers => Find<CatHelperDirector>();
        /// <summary>
        /// First throws when no prop has the kind; when several share it, the earliest in the
        /// director's list is used.
        /// </summary>
        static CatHelperInteraction Prop(CatHelperInteractionKind kind) => Helpers.interactions.First(p => p.kind == kind);
        static bool Use(CatHelperInteraction prop) => prop.TryActivate(prop.InteractionPosition);

        [Fact]
        public void TheVacuumAndTheFeathersDrawTheCatWhosePawOpensTheRunUntilARestart()
        {
            // Confirms that the constructor's menu walk really landed in level 2.
            Assert.Equal(2, Find<LevelSceneRouter>().levelId);
            CatHelperInteraction vacuum = Prop(CatHelperInteractionKind.RobotVacuum), feathers = Prop(CatHelperInteractionKind.Feather);
            Transform door = vacuum.mechanism.movingRoot, robot = vacuum.mover.movingRoot;
            Vector3 dock = robot.position;
            Assert.True(Shows("Робот-пылесос — Включить пылесос"));
            Press(Key.E);
            Seconds(0.5f);
            AudioSource hum = vacuum.attractionSound;
            // The hum's playback time is sampled before pausing. After resuming, it must be
            // playing again at that time or later, which shows it resumed rather than started over
            // from zero.
            float heard = hum.time;
            Press(Key.Escape);
            Assert.False(hum.isPlaying);
            Click("Продолжить");
            Assert.True(hum.isPlaying && hum.time >= heard, "the hum restarted at " + hum.time);
            Until(() => vacuum.mechanism.Latched, 8, "open door");
            Hold(0.9f, Key.W);
            Assert.True(Shows("Подвесные перья — Раскачать перья"));
            Press(Key.E);
            Until(() => feathers.mechanism.Latched, 12, "fallen book");
            Assert.True(feathers.mechanism.availableColliders[0].enabled);
            Hold(1.8f, Key.W);
            Assert.True(Shows("Клубок — Столкнуть клубок"));

            Press(Key.Escape);
            Click("Заново");
            Assert.True(Shows("Робот-пылесос — Включить пылесос"));
            // After the restart nothing may stay committed. The door must be back at identity
            // rotation, the robot back at the dock captured before any activation, and the book's
            // collider disabled again.
            Assert.False(vacuum.mechanism.Committed || feathers.mechanism.Committed || vacuum.mover.Active);
            Assert.Equal(Quaternion.identity, door.rotation);
            Assert.True(dock == robot.position);
            Assert.False(feathers.mechanism.availableColliders[0].enabled);
        }

        [Fact]
        public void TheCurtainRisesOnlyWhenTheSwatInMidLeapMeetsTheTasselsLiveEnd()
        {
            CatHelperInteraction tassel = Prop(CatHelperInteractionKind.CurtainTassel);
            CatHelperMechanism curtain = tassel.mechanism;
            // With the contact collider off, the swat cannot meet the tassel, so the leap must end
            // with the curtain uncommitted.
            curtain.contactCollider.enabled = false;
            Assert.True(Use(tassel));
            Until(() => Helpers.Phase == CatHelperPhase.Land, 12, "landing");
            Until(() => !Helpers.Active, 1, "the end of the missed leap");
            Assert.False(curtain.Committed);

            Press(Key.Escape);
            Click("Заново");
            curtain.contactCollider.enabled = true;
            Assert.True(Use(tassel));
            Until(() => curtain.Committed, 12, "swat");
            // Still being in the Jump phase at the moment of commit shows the swat landed
            // mid-leap, not after landing.
            Assert.Equal(CatHelperPhase.Jump, Helpers.Phase);
            Until(() => !Helpers.Active && curtain.Latched, 3, "landing and open curtain");
            Assert.True(Session.Cat.Movement.Agent.isOnNavMesh);
            Assert.True(tassel.action.landing.position == Session.Cat.transform.position);
        }

        [Fact]
        public void TheGateRisesOnlyOnceTheCatsWeightHasRestedInTheBoxAndTheCatLeapsBackDown()
        {
            CatHelperInteraction box = Prop(CatHelperInteractionKind.CardboardBox);
            CatHelperMechanism gate = box.mechanism;
            Assert.True(Use(box));
            Until(() => Helpers.Phase == CatHelperPhase.Play, 12, "the cat in the box");
            // For example, with settledWeightSeconds at 0.5, the commit must come between 0.48 and
            // 0.55 seconds after the cat enters the Play phase.
            float landed = Time.time;
            Until(() => gate.Committed, 1, "weight");
            Assert.InRange(Time.time - landed, gate.settledWeightSeconds - 0.02f, gate.settledWeightSeconds + 0.05f);
            Assert.True(gate.weightSupport.position == Session.Cat.transform.position);
            Until(() => !Helpers.Active, 12, "the way out");
            Assert.True(gate.Latched);
            Assert.True(Session.Cat.Movement.Agent.isOnNavMesh);
            // The cat ends on the nav mesh at the box's approach point, having left the box.
            Assert.True(box.action.approach.position == Session.Cat.transform.position);
        }

        [Fact]
        public void TheDrawbridgeComesDownWhereTheBallStopsBeforeTheCatPlays()
        {
            CatHelperInteraction yarn = Prop(CatHelperInteractionKind.Yarn);
            CatHelperMechanism bridge = yarn.mechanism;
            Vector3 stop = bridge.contactPoint.position;
            // A settle reported 0.06 units away from the contact point must not commit the bridge.
            Assert.False(bridge.TryReelSettled(stop + Vector3.right * 0.06f));
            string reason = null;
            // ??= keeps only the first trace, so the assertion below checks what caused the commit
            // rather than any later message.
            bridge.Trace += s => reason ??= s;
            Assert.True(Use(yarn));
            Until(() => bridge.Latched, 4, "drawbridge");
            Assert.Equal("yarn_bridge:commit:actual_reel_arrival", reason);
            Assert.True(Vector3.Distance(stop, yarn.mover.movingRoot.position) < 0.005f);
            // More than two points on the thread show the line was drawn along the ball's path,
            // not only from its start to its end.
            Assert.True(yarn.mover.unrolledThread.positionCount > 2);
            Assert.True(bridge.availableColliders[0].enabled);
            Assert.False(yarn.IsReady);
        }
    }
}
