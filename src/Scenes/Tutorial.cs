using System.Linq;
using SeldeTor.Level02;
using SeldeTor.Presentation;
using SeldeTor.Tutorial;
using UnityEngine;
using static SeldeTor.Scenes.SceneKit;

namespace SeldeTor.Scenes
{
    /// <summary>
    /// Builds the tutorial, level 0 (LevelSceneRouter.TutorialScene): a box room 3 × 3 m with the garland on the far
    /// wall (+z) and a shelf 45 cm high by the right wall, too high for the hero to climb from the floor. A book lies
    /// on the floor before the shelf; the cat, led by the laser to the ring beside it, shoves it against the shelf,
    /// where it is the step up. The hiding box and the exit stand on the shelf.
    /// </summary>
    public sealed partial class Tutorial : Level
    {
        public static readonly Vector3 PlayerSpawn = new Vector3(-0.6f, 0, -1);
        public static readonly Vector3 CatSpawn = new Vector3(0.3f, 0, 0.6f);
        /// <summary>Bulb 3, whose leap approach is the cat's place, hangs above x = 0.</summary>
        public static readonly Vector3 GarlandCenter = new Vector3(0.45f, 1.3f, 1.42f);
        /// <summary>The ring's centre, and where the cat stops before it (its 24 cm play distance) coming from the garland.</summary>
        public static readonly Vector3 Ring = new Vector3(0, 0, -0.44f), Approach = new Vector3(0, 0, -0.2f);
        public const float ShelfHeight = 0.45f, ShelfEdge = 0.77f;

        public static void Build() => new Tutorial().Make();

        void Make()
        {
            Begin("Tutorial room");
            Room(3, 3, new Vector3(0, 0.9f, -1.3f), 15);
            Session();
            Player(PlayerSpawn);
            Garland(GarlandCenter, new Vector3(0, 0, 1.05f));
            Cat(CatSpawn);
            CatRig();
            Laser(PlayerSpawn, true);
            Hud();
            Menu();
            Flow(0);
            Lessons();
            Finish(180, false);
            End();
        }

        void Lessons()
        {
            Transform room = world.transform;
            Box("Shelf", room, new Vector3((ShelfEdge + 1.5f) / 2, ShelfHeight / 2, -0.55f), new Vector3(1.5f - ShelfEdge, ShelfHeight, 1.9f));
            // A roof on legs on the shelf, low enough that the hero stands under it and the cat does not fit.
            Transform hide = Node("Hiding box", room, new Vector3(1.15f, ShelfHeight, -0.75f)).transform;
            Box("Roof", hide, new Vector3(0, 0.14f, 0), new Vector3(0.3f, 0.02f, 0.3f), Furniture);
            foreach (float x in new[] { -0.14f, 0.14f })
                foreach (float z in new[] { -0.14f, 0.14f })
                    Box("Leg", hide, new Vector3(x, 0.065f, z), new Vector3(0.02f, 0.13f, 0.02f), Furniture);

            // The book moves, so it is a kinematic body and no part of the baked floor.
            BoxCollider book = Box("Book", room, new Vector3(0.31f, 0.05f, Approach.z), new Vector3(0.3f, 0.1f, 0.22f), Furniture);
            book.gameObject.AddComponent<Rigidbody>().isKinematic = true;
            Transform contact = Node("Book contact", room, new Vector3(0.16f, 0.05f, Approach.z)).transform;
            CatHelperMechanism mechanism = book.gameObject.AddComponent<CatHelperMechanism>();
            mechanism.session = session;
            mechanism.kind = CatHelperMechanismKind.BookBridge;
            mechanism.eventId = "tutorial_book";
            mechanism.movingRoot = book.transform;
            mechanism.destination = Node("Book against the shelf", room, new Vector3(ShelfEdge - 0.155f, 0.05f, Approach.z)).transform;
            mechanism.contactPoint = contact;
            mechanism.contactCollider = book;

            TutorialConfig config = ScriptableObject.CreateInstance<TutorialConfig>();
            LaserDistraction laser = director.Laser;
            TutorialBookAction push = book.gameObject.AddComponent<TutorialBookAction>();
            TutorialCardUI cards = Node("Tutorial cards", hudRoot.transform).AddComponent<TutorialCardUI>();
            cards.session = session;
            cards.gameplayInput = input;
            cards.player = player;
            cards.interactor = interactor;
            cards.lifeTarget = (RectTransform)hudCanvas.transform.Find("Health");
            cards.stateSprites = new[] { "Interested", "Preparing", "Attacking", "Distracted", "Noticed" }.Select(s => Sprite("State " + s, 96, 96)).ToArray();

            TutorialDirector lessons = Node("Tutorial", core.transform).AddComponent<TutorialDirector>();
            lessons.session = session;
            lessons.laser = laser;
            lessons.config = config;
            lessons.cards = cards;
            lessons.bookAction = push;
            lessons.bridgeEntry = Volume("Bridge entry", room, new Vector3(0.5f, 0.1f, Approach.z), new Vector3(0.6f, 0.2f, 0.5f));
            lessons.bridgeFar = Volume("Bridge far end", room, new Vector3(1, ShelfHeight + 0.05f, Approach.z), new Vector3(0.46f, 0.1f, 0.6f));
            lessons.exitVolume = Volume("Exit", room, new Vector3(1.2f, ShelfHeight + 0.05f, -1.3f), new Vector3(0.5f, 0.1f, 0.4f));
            // The scene's own event wiring: nothing else hands the finished tutorial on to the living room.
            lessons.onCompleted.AddListener(core.GetComponentInChildren<LevelSceneRouter>(true).EnterFirstLevel);

            push.session = session;
            push.laser = laser;
            push.director = lessons;
            push.config = config;
            push.mechanism = mechanism;
            push.approach = Node("Book approach", room, Approach).transform;
            push.contact = contact;
            push.dotGoal = Node("Book ring", room, Ring).transform;
            resets.AddRange(new MonoBehaviour[] { lessons, push, mechanism });
        }
    }
}
