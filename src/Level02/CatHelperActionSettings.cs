/*
 * Holds one interaction's authored setup: transforms for approach, arc, landing, exit, paw and
 * facing, a jump flag, fallback exits and timing limits.
 */
using System;
using UnityEngine;

namespace SeldeTor.Level02
{
    [Serializable]
    public sealed class CatHelperActionSettings
    {
        public Transform approach, arcApex, landing, exit, look, paw, facing;
        public bool jump;
        public Transform[] fallbackExits = Array.Empty<Transform>();
        public float prepareSeconds = 2.4f, leapSeconds = .9f, approachTimeout = 12f, recoveryTimeout = 4f, pawRadius = .04f;
    }
}
