/*
 * Sends at most one impact sound per ball activation: Activated rearms the flag, and the first
 * collision at a relative speed of 0.05 or more while the ball is active calls
 * RoomAudioDirector.BallImpact at the ball's position.
 */
using UnityEngine;

namespace SeldeTor.Presentation
{
    public sealed class RoomBallImpactAudio : MonoBehaviour
    {
        public BallDistraction ball;
        public RoomAudioDirector audioDirector;
        bool played;

        void OnEnable() => ball.Activated += Activated;
        void OnDisable() { if (ball) ball.Activated -= Activated; }

        void Activated(CatDistraction unused) => played = false;

        void OnCollisionEnter(Collision collision)
        {
            if (!ball.IsActive || played || collision.relativeVelocity.magnitude < 0.05f) return;
            played = true;
            audioDirector.BallImpact(transform.position);
        }
    }
}
