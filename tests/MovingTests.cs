/*
 * Checks the hero's controls in the living room: mouse look and the cursor lock, walking,
 * sprinting, jumping, sneaking, mantling and climbing, and each interactive object the hero can
 * use with E or the mouse. Every test boots and enters the room with cat hunting switched off, so
 * no catch ends the round mid-test. Stand places the hero and lets it settle before a prompt is
 * read, and the expected ranges come from distances measured after timed key holds. A final Fact
 * runs the movement check suite and passes its JSON report as the failure message.
 */
using System.IO;
using SeldeTor.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace SeldeTor.Tests
{
    /// <summary>The hero in the living room: looking, moving, and everything in the room it can use.</summary>
    public class MovingTests : GameTest
    {
        public MovingTests()
        {
            Boot();
            EnterLivingRoom();
            // Here the cat must not catch the hero mid-test.
            Session.Cat.SetPlayerHuntAllowed(false);
        }

        static PlayerController Hero => Session.Player;

        void Look(float dx, float dy)
        {
            // The delta applies for one frame and is then cleared, so each call makes a single
            // turn.
            InputSystem.QueueStateEvent(Mouse, new MouseState { delta = new Vector2(dx, dy) });
            Frames(1);
            InputSystem.QueueStateEvent(Mouse, new MouseState());
            Frames(1);
        }

        [Fact]
        public void TheMouseTurnsTheHeroWhileTheRoundLocksTheCursor()
        {
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Look(750, 250);
            // A delta of 750 gives a 90 degree turn and 250 gives -30 degrees of pitch, the same
            // 0.12 degrees per unit on both axes.
            Assert.Equal(90, Hero.transform.eulerAngles.y, 1);
            Assert.Equal(-30, Hero.View.Pitch, 1);
            Look(0, 2000);
            // A large upward delta stops at the -85 degree pitch limit.
            Assert.Equal(-85, Hero.View.Pitch, 1);
            Press(Key.Escape);
            // Escape opens the pause menu and releases the cursor.
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
        }

        [Fact]
        public void TheHeroWalksSprintsJumpsSneaksUnderTheSofaAndMantlesTheCabinet()
        {
            Vector3 start = Hero.transform.position;
            Hold(1, Key.W);
            float walked = Hero.transform.position.z - start.z;
            // One second of walking covers 0.4 to 0.5 m.
            Assert.InRange(walked, 0.4f, 0.5f);
            Hold(1, Key.W, Key.LeftShift);
            // With Shift held, the next second covers 0.7 to 0.8 m.
            Assert.InRange(Hero.transform.position.z - start.z - walked, 0.7f, 0.8f);

            // A held Space rises the authored 22 cm and comes down again.
            InputSystem.QueueStateEvent(Keyboard, new KeyboardState(Key.Space));
            float peak = 0;
            for (int i = 0; i < 20; i++) { Frames(1); peak = Mathf.Max(peak, Hero.transform.position.y); }
            // Holding no keys for a second releases Space and lets the hero land.
            Hold(1);
            Assert.InRange(peak, 0.2f, 0.23f);
            Assert.True(Hero.Grounded);

            // The sofa's seat is 7 cm up: standing, the hero stops at it; sneaking, it gets under.
            Stand(-1.2f, 0, -1.2f, -90);
            Hold(1, Key.W);
            // Standing, the hero is stopped between x -1.35 and -1.3 at the sofa's edge.
            Assert.InRange(Hero.transform.position.x, -1.35f, -1.3f);
            Hold(1, Key.W, Key.LeftCtrl);
            Assert.True(Hero.transform.position.x < -1.5f);
            Hold(0.5f);
            // After the keys are released, the hero is still sneaking.
            Assert.True(Hero.IsSneaking);

            // A second Space in the air mantles onto the 35 cm record cabinet.
            Stand(-1.6f, 0, 1.4f, 0);
            Hold(0.2f, Key.W, Key.Space);
            // The second W and Space press comes while the hero is airborne from the first jump,
            // which starts the mantle.
            Press(Key.W, Key.Space);
            Assert.Equal(PlayerMovementMode.Mantling, Hero.Mode);
            Seconds(0.6f);
            Assert.Equal(PlayerMovementMode.Walking, Hero.Mode);
            // After 0.6 s the mantle ends with the hero standing on the 35 cm cabinet top.
            Assert.InRange(Hero.transform.position.y, 0.35f, 0.36f);
        }

        [Fact]
        public void WalkingUpToAToyShowsItsPromptAndEStartsIt()
        {
            var mouse = Find<MouseDistraction>();
            Vector3 home = mouse.CatTarget;
            Hero.View.SetLook(90, 0);
            Frames(2);
            Assert.False(Shows("Мышка — Завести мышку"));
            // Turned towards +x, 0.7 s of walking brings the hero into the mouse toy's prompt
            // range.
            Hold(0.7f, Key.W);
            Assert.True(Shows("Мышка — Завести мышку"));
            Press(Key.E);
            Assert.True(mouse.IsActive);
            Assert.False(Shows("Мышка — Завести мышку"));
            Seconds(1);
            // Once started, the toy's cat target moves more than 0.2 m within a second.
            Assert.True(Vector3.Distance(home, mouse.CatTarget) > 0.2f);
        }

        [Fact]
        public void TheBallRollsAwayAndTheFoodSpillsDownToTheFloor()
        {
            var ball = Find<BallDistraction>();
            Stand(-0.4f, 0, -0.7f, 180);
            Assert.True(Shows("Мячик — Толкнуть мячик"));
            Press(Key.E);
            Seconds(1);
            Assert.True(ball.IsActive);
            // A second after the push, the ball's target has rolled to z between -1.6 and -1.2.
            Assert.InRange(ball.CatTarget.z, -1.6f, -1.2f);

            var food = System.Array.Find(Session.Distractions, d => d.Kind == DistractionKind.Food);
            Stand(1.25f, 0.5f, 1.66f, 90);
            Assert.True(Shows("Корм — Вскрыть упаковку"));
            Press(Key.E);
            Seconds(1.5f);
            Assert.True(food.IsActive);
            foreach (Transform pellet in food.transform)
                if (pellet.name.StartsWith("Pellet"))
                    Assert.InRange(Vector3.Distance(pellet.position, food.CatTarget), 0.07f, 0.09f);
        }

        [Fact]
        public void TheLaserIsPickedUpFiredWithTheMouseButtonAndPutAway()
        {
            var laser = Session.Director.Laser;
            Stand(-1.1f, 0, -1.25f, 0);
            Assert.True(Shows("Лазер — Включить лазер"));
            Press(Key.E);
            Assert.True(laser.Acquired && laser.Held);
            Assert.True(Shows("Убрать указку"));
            // A 20 degree downward pitch puts the laser's dot on the floor, within 1 cm of height
            // zero.
            Hero.View.SetLook(0, 20);
            InputSystem.QueueStateEvent(Mouse, new MouseState().WithButton(MouseButton.Left));
            Frames(2);
            Transform dot = laser.transform.Find("Dot");
            Assert.True(laser.IsProjecting && dot.gameObject.activeSelf);
            Assert.InRange(dot.position.y, 0, 0.01f);
            InputSystem.QueueStateEvent(Mouse, new MouseState());
            Frames(2);
            // Releasing the mouse button hides the dot.
            Assert.False(dot.gameObject.activeSelf);
            Press(Key.E);
            Assert.False(laser.Held);
            Assert.True(Shows("Достать указку"));
        }

        [Fact]
        public void TheCarIsEnteredDrivenAndLeft()
        {
            var car = Session.Director.Car;
            Vector3 home = car.Position;
            Stand(-0.8f, 0, 0.08f, 0);
            Assert.True(Shows("Машинка — Сесть за руль"));
            Press(Key.E);
            Assert.True(car.Driving);
            Assert.Equal(PlayerMovementMode.Car, Hero.Mode);
            Assert.True(Shows("Выйти из машинки"));
            Hold(1, Key.W);
            // One second of W moves the car 0.5 to 1 m along +z, with the hero riding within 10 cm
            // of it.
            Assert.InRange(car.Position.z - home.z, 0.5f, 1);
            Assert.True(Vector3.Distance(Hero.transform.position, car.Position) < 0.1f);
            Seconds(0.5f);
            Press(Key.E);
            Assert.False(car.Driving);
            Assert.Equal(PlayerMovementMode.Walking, Hero.Mode);
            // Leaving the car sets the hero 20 to 25 cm away from it.
            Assert.InRange(Vector3.Distance(Hero.transform.position, car.Position), 0.2f, 0.25f);
        }

        [Fact]
        public void TheZiplineCarriesTheHeroFromTheTableDownToTheFloor()
        {
            Stand(1.5f, 0.45f, -0.4f, 180);
            Assert.True(Shows("Ручка на канате — Спуститься"));
            Press(Key.E);
            Assert.Equal(PlayerMovementMode.Zipline, Hero.Mode);
            Seconds(2);
            Assert.Equal(PlayerMovementMode.Walking, Hero.Mode);
            // The two-second ride ends within 3 cm of its floor point at the bottom of the line.
            Assert.True(Vector3.Distance(Hero.transform.position, new Vector3(1.5f, 0, -1.55f)) < 0.03f);
        }

        [Fact]
        public void TheSofaEdgeIsGrabbedAndClimbed()
        {
            Stand(-1.2f, 0, -1, -90);
            Assert.True(Shows("Обивка дивана — Ухватиться"));
            Press(Key.E);
            Assert.Equal(PlayerMovementMode.Climbing, Hero.Mode);
            Assert.True(Shows("Отпустить край"));
            Hold(2.5f, Key.W);
            Assert.Equal(PlayerMovementMode.Walking, Hero.Mode);
            // Climbing ends with the hero standing at the seat's height of 0.42 to 0.43 m, past
            // the edge towards -x.
            Assert.InRange(Hero.transform.position.y, 0.42f, 0.43f);
            Assert.True(Hero.transform.position.x < -1.4f);
        }

        [Fact]
        public void TheDrawerJarDoorRecordPlayerAndGarlandSwitchRespond()
        {
            var drawer = Find<SlidingDrawer>();
            Stand(1.4f, 0, 1.33f, 0);
            Assert.True(Shows("Ящик — Выдвинуть"));
            Press(Key.E);
            Seconds(1);
            Assert.True(drawer.Open);

            var jar = Find<RoomCatnipJar>();
            Stand(-0.8f, 0, -0.42f, 180);
            Assert.True(Shows("Банка кошачьей мяты — Открыть банку"));
            Press(Key.E);
            Assert.True(jar.Opened && !jar.lid.isKinematic);
            Seconds(1);
            // A second E, a second after opening, pushes the jar over and starts its contents.
            Press(Key.E);
            Assert.True(jar.Pushed && jar.contents.IsActive);

            var door = Find<RoomDoor>();
            Stand(0.8f, 0, -1.78f, 180);
            Assert.True(Shows("Дверь в прихожую — Открыть дверь"));
            Press(Key.E);
            Seconds(2);
            Assert.True(door.Open);
            // A precision of 0 compares the hinge's yaw rounded to whole degrees.
            Assert.Equal(264, door.hinge.eulerAngles.y, 0);

            var record = Find<RoomTurntable>();
            // The record player is already playing when the round starts, and E stops and restarts
            // it.
            Assert.True(record.music.isPlaying && record.vinyl.isPlaying);
            Stand(-1.55f, 0.35f, 1.56f, 0);
            Assert.True(Shows("Виниловый проигрыватель — Приостановить пластинку"));
            Press(Key.E);
            Assert.False(record.Playing || record.music.isPlaying || record.vinyl.isPlaying);
            Press(Key.E);
            Assert.True(record.music.isPlaying);

            Stand(-0.9f, 0, 1.75f, 0);
            Assert.True(Shows("Режим гирлянды — Сменить свет"));
            Press(Key.E);
            // One press moves the garland from its first light mode to mode 1.
            Assert.Equal(1, Session.Garland.Mode);
        }

        [Fact]
        public void RestartPutsTheCarTheDrawerAndTheLaserBack()
        {
            var car = Session.Director.Car;
            var laser = Session.Director.Laser;
            var drawer = Find<SlidingDrawer>();
            Vector3 home = car.Position;
            Stand(1.4f, 0, 1.33f, 0);
            Press(Key.E);
            Stand(-1.1f, 0, -1.25f, 0);
            Press(Key.E);
            Stand(-0.8f, 0, 0.08f, 0);
            Press(Key.E);
            Hold(1, Key.W);
            Assert.True(drawer.Open && laser.Acquired && car.Driving);
            // Escape opens the pause menu. Choosing restart there closes the drawer, returns the
            // laser, and puts the car back at its recorded position with the hero walking.
            Press(Key.Escape);
            Click("Заново");
            Assert.False(drawer.Open || laser.Acquired || car.Driving);
            Assert.Equal(home, car.Position);
            Assert.Equal(PlayerMovementMode.Walking, Hero.Mode);
            Stand(-1.1f, 0, -1.25f, 0);
            Assert.True(Shows("Лазер — Включить лазер"));
        }

        [Fact]
        public void TheFirstCommitsMovementCheckSuitePasses()
        {
            string folder = Path.Combine(DataPath, "Movement");
            var suite = new GameObject("Movement checks").AddComponent<CozyMovementChecks>();
            suite.StartCoroutine(suite.Run(Session, folder));
            for (int frame = 0; frame < 36000 && !suite.Complete; frame++) Frames(1);
            // The suite gets up to 36000 frames to complete; its JSON report from the per-test
            // folder is the failure message.
            Assert.True(suite.Passed, File.ReadAllText(Path.Combine(folder, "movement-checks.json")));
        }
    }
}
