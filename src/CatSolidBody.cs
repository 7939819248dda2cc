/*
 * Gives the cat a solid body that only the player can touch. Initialize builds, once, a child
 * object on layer 11 with a capsule body, a sphere head and a kinematic rigidbody, limits those
 * shapes to the player's layer, and ignores collisions with every existing collider except the
 * player's CharacterController. Then, each LateUpdate while the session runs and the cat may hunt,
 * it pushes the player's controller out of any overlap with those shapes.
 */
using UnityEngine;

namespace SeldeTor
{
    /// <summary>
    /// A kinematic body contact. Finalisation corrects movement after all MonoBehaviour updates,
    /// before rendering, so neither controller's sweep can pass through the other.
    /// </summary>
    [DefaultExecutionOrder(90), DisallowMultipleComponent]
    public sealed class CatSolidBody : MonoBehaviour
    {
        public const int CollisionLayer = 11;

        private GameSession session;
        private PlayerController player;
        private Collider[] shapes;
    public Collider[] Shapes => shapes;

        public void Initialize(GameSession source, PlayerController hero)
        {
            // Later calls do nothing, including ignoring any new session or player passed in.
            if (shapes != null) return;
            session = source;
            player = hero;
            var colliderRoot = new GameObject("Solid cat - player contact");
            colliderRoot.transform.SetParent(transform, false);
            colliderRoot.layer = CollisionLayer;
            var body = colliderRoot.AddComponent<CapsuleCollider>();
            body.direction = 1;
            body.center = new Vector3(0f, .22f, -.02f);
            body.height = .44f;
            body.radius = .16f;
            var head = colliderRoot.AddComponent<SphereCollider>();
            head.center = new Vector3(0f, .32f, .18f);
            head.radius = .125f;
            shapes = new Collider[] { body, head };
            var kinematicPresence = colliderRoot.AddComponent<Rigidbody>();
            kinematicPresence.isKinematic = true;
            kinematicPresence.useGravity = false;
            var controller = player.GetComponent<CharacterController>();
            int playerLayerMask = 1 << player.gameObject.layer;
            // Only acknowledge the player's own body; every other collider is ignored.
            foreach (var shape in shapes)
            {
                shape.isTrigger = false;
                shape.contactOffset = .0015f;
                shape.includeLayers = playerLayerMask;
                // Include and exclude masks reduce each shape to the player's layer only; the
                // priority of 50 decides how these overrides combine with the other collider's own
                // masks.
                shape.excludeLayers = ~playerLayerMask;
                shape.layerOverridePriority = 50;
                // The scan covers inactive objects too, but only colliders that exist at this
                // moment get ignored.
                var allColliders = FindObjectsByType<Collider>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None);
                foreach (var collider in allColliders)
                {
                    if (!collider || collider == controller || collider.transform.IsChildOf(transform)) continue;
                    Physics.IgnoreCollision(shape, collider, true);
                }
            }
            // Syncing here means the new colliders are in place before any physics query.
            Physics.SyncTransforms();
        }

        private void LateUpdate()
        {
            if (shapes == null || !session || !session.IsRunning
                || !player.Body || !player.Body.enabled) return;
            // This sync runs before the hunt check, so it happens on every running frame.
            Physics.SyncTransforms();
            var controller = player.Body;
            if (!session.Cat.PlayerHuntAllowed) return;
            // Two passes handle the case where separating from one shape pushes the player into
            // the other. Each push is capped at 0.08 with a 0.001 margin, so a depth of 0.02 moves
            // the player 0.021; overlaps of 0.0005 or less are left alone.
            for (int pass = 0; pass < 2; pass++)
                foreach (var shape in shapes)
                    if (Physics.ComputePenetration(controller, controller.transform.position, controller.transform.rotation,
                            shape, shape.transform.position, shape.transform.rotation,
                            out var direction, out float depth) && depth > .0005f)
                        controller.Move(direction * Mathf.Min(.08f, depth + .001f));
        }
    }
}
