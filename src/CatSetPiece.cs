/*
 * Holds inspector-set data for one authored cat event: its cue kind, id and warning text, the
 * transforms for approach, landing, paw and search, and priority and timing values. It has no
 * behaviour of its own.
 */
using UnityEngine;

namespace SeldeTor
{
    /// <summary>Authored telegraphs and purpose-built answers to important furniture shapes.</summary>
    public sealed class CatSetPiece : MonoBehaviour
    {
        public CatCueKind kind;
        public string eventId;
        public string warning;
        public Transform approach;
        public Transform landing;
        public Transform pawTarget;
        public Transform[] searchPoints;
        public BoxCollider searchBounds;
        public int priority = 60;
        public float warningTime = 3.5f;
        public float searchTime = 7f;
        public float jumpTime = .85f;
    }
}
