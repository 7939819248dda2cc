/*
 * Exercises each PropAnimationPresentation in the living room. The player is placed with Stand,
 * interacts with E or held input, and the test reads the transforms, line renderers, audio and
 * renderer flags the presentation drives. Prop returns the one presentation of a kind; Single
 * throws if there are none or several. The constructor boots, enters the living room and turns off
 * the cat's hunting of the player before every test.
 */
using System.Linq;
using SeldeTor.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace SeldeTor.Tests
{
    /// <summary>The props' art in the living room: it moves over the toys, the laser, the car and the zipline as they are used.</summary>
    public class PropAnimationTests : GameTest
    {
        public PropAnimationTests()
        {
            Boot();
            EnterLivingRoom();
            Session.Cat.SetPlayerHuntAllowed(false);
        }

        static PropAnimationPresentation Prop(PropPresentationKind kind) =>
            Object.FindObjectsByType<PropAnimationPresentation>(FindObjectsSortMode.None).Single(p => p.kind == kind);

        [Fact]
        public void TheMouseWindsTheLaserRisesIntoViewAndTheCarsWheelArtSteersOnItsWheels()
        {
            var mouse = Prop(PropPresentationKind.Mouse);
            // Rest poses are captured before use, so the later asserts compare against them.
            Quaternion keyHome = mouse.key.localRotation;
            Vector3 tip = mouse.tail.GetPosition(5);
            Stand(-0.9f, 0, -1.5f, 90);
            Press(Key.E);
            Seconds(0.3f);
            // A third of a second after winding, the key has turned between 120 and 180 degrees,
            // and tail point 5 has moved.
            Assert.InRange(Quaternion.Angle(keyHome, mouse.key.localRotation), 120, 180);
            Assert.NotEqual(tip, mouse.tail.GetPosition(5));

            var held = Prop(PropPresentationKind.HeldLaser);
            Vector3 lowered = held.art.localPosition;
            Stand(-1.1f, 0, -1.25f, 0);
            Press(Key.E);
            // Picking up the laser hides the world copy and shows the held art, starting no more
            // than 3 mm above its lowered pose.
            Assert.False(Prop(PropPresentationKind.WorldLaser).art.gameObject.activeSelf);
            Assert.True(held.art.gameObject.activeSelf && held.art.localPosition.y < lowered.y + 0.003f);
            Seconds(0.3f);
            // After 0.3 s the held art has risen 45 mm above the lowered pose, checked to four
            // decimals.
            Assert.Equal(lowered.y + 0.045f, held.art.localPosition.y, 4);
            Session.Player.View.SetLook(0, 20);
            // A queued state event holds the left button down; two frames later the beam starts 2
            // mm in front of the lens.
            InputSystem.QueueStateEvent(Mouse, new MouseState().WithButton(MouseButton.Left));
            Frames(2);
            Assert.Equal(held.lens.transform.position + held.lens.transform.forward * 0.002f, held.laserBeam.GetPosition(0));
            // While firing, the laser sound plays and the in-hand mesh is hidden so that only the
            // presentation art draws.
            Assert.True(held.audioSource.isPlaying && held.art.parent.Find("Laser in hand").GetComponent<MeshRenderer>().forceRenderingOff);
            // An empty mouse state releases the button before the car part of the test.
            InputSystem.QueueStateEvent(Mouse, new MouseState());

            var car = Prop(PropPresentationKind.Car);
            Stand(-0.8f, 0, 0.08f, 0);
            Press(Key.E);
            // W and D together drive forward while steering.
            InputSystem.QueueStateEvent(Keyboard, new KeyboardState(Key.W, Key.D));
            Seconds(0.5f);
            for (int i = 0; i < 4; i++)
            {
                Assert.True(Vector3.Distance(car.wheelArt[i].position, car.sourceWheels[i].position) < 1e-4f);
                float steer = Vector3.Angle(car.wheelArt[i].right, car.car.transform.right);
                // Wheels 0 and 1 steer between 13 and 19 degrees, while wheels 2 and 3 stay
                // straight within 0.1 degree.
                if (i < 2) Assert.InRange(steer, 13, 19); else Assert.True(steer < 0.1f);
            }
            // The source wheels are hidden while their art copies follow them within 0.1 mm, and
            // the car body art still draws.
            Assert.True(car.sourceWheels.All(w => w.GetComponent<MeshRenderer>().forceRenderingOff) && !car.art.GetComponent<MeshRenderer>().forceRenderingOff);
        }

        [Fact]
        public void RestartPutsTheSealsTheWheelsAndTheGripBackAtOnce()
        {
            var packet = Prop(PropPresentationKind.Packet);
            var car = Prop(PropPresentationKind.Car);
            var ride = Prop(PropPresentationKind.Zipline);
            Quaternion sealHome = packet.sealLeft.localRotation;
            Vector3 gripRest = ride.grip.localPosition;
            Stand(1.25f, 0.5f, 1.66f, 90);
            Press(Key.E);
            Seconds(0.5f);
            // Opening the packet turns its left seal 75 degrees, to one decimal place.
            Assert.Equal(75, Quaternion.Angle(sealHome, packet.sealLeft.localRotation), 1);
            Stand(-0.8f, 0, 0.08f, 0);
            Press(Key.E);
            Hold(0.5f, Key.W, Key.D);
            // The second E leaves the car before the player is moved to the zipline.
            Press(Key.E);
            Stand(1.5f, 0.45f, -0.4f, 180);
            Press(Key.E);
            Seconds(0.5f);
            Assert.True(ride.grip.localPosition.y > gripRest.y + 0.015f && ride.hands[0].gameObject.activeSelf);

            Press(Key.Escape);
            // Restart must return the seal, grip, hands and wheels to rest at once; no frames pass
            // before the checks.
            Click("Заново");
            Assert.Equal(sealHome, packet.sealLeft.localRotation);
            Assert.Equal(gripRest, ride.grip.localPosition);
            Assert.False(ride.hands[0].gameObject.activeSelf);
            foreach (Transform wheel in car.wheelArt)
                Assert.True(Quaternion.Angle(car.car.transform.rotation, wheel.rotation) < 0.01f);
        }
    }
}
