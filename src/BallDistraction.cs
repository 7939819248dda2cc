/*
 * Ball variant of a cat distraction: starting motion makes the rigidbody dynamic and pushes it
 * along rollDirection with spin, and ending or resetting stops it and makes it kinematic again.
 */
using UnityEngine;

namespace SeldeTor
{
    public sealed class BallDistraction : CatDistraction
    {
        [SerializeField] private Rigidbody ballBody; [SerializeField] private Vector3 rollDirection=Vector3.back; [SerializeField] private float pushSpeed=.38f;

        public override DistractionKind Kind=>DistractionKind.Ball;
        protected override void BeginMotion(){ballBody.isKinematic=false;ballBody.linearVelocity=rollDirection.normalized*pushSpeed;ballBody.angularVelocity=Vector3.right*6;}
        protected override void AnimateMotion(float dt){}
        /// <summary>
        /// Acts only while the body exists and is still dynamic, so repeated calls do nothing.
        /// </summary>
        protected override void EndMotion(){if(ballBody&&!ballBody.isKinematic){ballBody.linearVelocity=Vector3.zero;ballBody.angularVelocity=Vector3.zero;ballBody.isKinematic=true;}}
        public override void ResetDistraction(){EndMotion();base.ResetDistraction();}
    }
}
