// Stand-in for UnityEngine.Rigidbody and Collision: kinematic bodies go where they are put; dynamic ones fall, keep their velocity and rest on what is below.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        [SerializeField] bool m_IsKinematic;
        [SerializeField] bool m_UseGravity = true;
        Vector3 linear, angular;
        bool moving, turning;
        Vector3 moveTarget;
        Quaternion turnTarget = Quaternion.identity;

        public Rigidbody() => PhysicsWorld.Register(this);

        public bool isKinematic { get => m_IsKinematic; set => m_IsKinematic = value; }
        public bool useGravity { get => m_UseGravity; set => m_UseGravity = value; }
        public Vector3 linearVelocity { get => linear; set => linear = value; }
        /// <summary>Spin in radians per second about the world axis.</summary>
        public Vector3 angularVelocity { get => angular; set => angular = value; }

        public Vector3 position
        {
            get => transform.position;
            set { transform.position = value; moving = false; }
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set { transform.rotation = value; turning = false; }
        }

        /// <summary>Moves the body to the position at the next physics step.</summary>
        public void MovePosition(Vector3 position) { moveTarget = position; moving = true; }
        public void MoveRotation(Quaternion rot) { turnTarget = rot; turning = true; }

        internal void ApplyMoves()
        {
            if (turning) transform.rotation = turnTarget;
            if (moving) transform.position = moveTarget;
            moving = turning = false;
        }

        internal void SetVelocities(Vector3 linearVelocity, Vector3 angularVelocity)
        {
            linear = linearVelocity;
            angular = angularVelocity;
        }
    }

    public class Collision
    {
        internal Collision(Vector3 relativeVelocity) => this.relativeVelocity = relativeVelocity;

        /// <summary>The velocity of this object relative to the other at the moment of contact.</summary>
        public Vector3 relativeVelocity { get; }
    }
}
