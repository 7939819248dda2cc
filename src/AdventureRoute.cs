/*
 * Holds four serialized arrays of scene transforms, one per named waypoint route, with no
 * behaviour.
 */
using UnityEngine;

namespace SeldeTor
{
    /// <summary>Fixed waypoint routes.</summary>
    public sealed class AdventureRoute : MonoBehaviour
    {
        public Transform[] main;
        public Transform[] alternate;
        public Transform[] upperAlternate;
        public Transform[] carCourse;
    }
}
