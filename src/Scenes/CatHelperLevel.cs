using SeldeTor.Level02;
using UnityEngine;
using static SeldeTor.Scenes.SceneKit;

namespace SeldeTor.Scenes
{
    /// <summary>
    /// Builds level 2 (LevelSceneRouter.SecondScene), the cat-helper level: a box room 4.4 × 4 m whose far side is a
    /// shelf run 0.5 m up behind a partition as high as the walls, so the cat never sees the hero. The hero crosses the
    /// run from right to left. Each prop's cord on the run draws the cat to the prop's part on the room side, and the
    /// mechanism the cat works there opens the run's next stretch: a door, a book and a drawbridge over two gaps, a
    /// curtain and a counterweight gate. The garland hangs on the partition between the props.
    /// </summary>
    public sealed partial class CatHelperLevel : Level
    {
        public static readonly Vector3 PlayerSpawn = new Vector3(2, 0.5f, 1.75f);
        public static readonly Vector3 CatSpawn = new Vector3(0.6f, 0, -0.6f);
        /// <summary>The run's middle line and its floor.</summary>
        const float Run = 1.75f, Shelf = 0.5f;

        CatHelperDirector helpers;

        public static void Build() => new CatHelperLevel().Make();

        void Make()
        {
            Begin("Cat helper room");
            Room(4.4f, 4, new Vector3(0, 1.2f, -1.9f), 15);
            Session();
            Player(PlayerSpawn);
            player.transform.rotation = Quaternion.Euler(0, -90, 0);
            Garland(new Vector3(0.45f, 1.3f, 1.37f), new Vector3(0, 0, 0.9f));
            Cat(CatSpawn);
            Shelves();
            helpers = Node("Cat helper director", core.transform).AddComponent<CatHelperDirector>();
            CatHelperInteraction[] props = { Vacuum(), Feathers(), Yarn(), Tassel(), BoxOnTheShelf() };
            helpers.Configure(session, props);
            resets.Add(helpers);
            CatRig();
            BreakSequence();
            Hud();
            Menu();
            Plan();
            Flow(2);
            Finish(180, true);
            End();
        }

        /// <summary>The partition and the run's three stretches, split by two gaps the hero cannot jump.</summary>
        void Shelves()
        {
            Box("Partition", world.transform, new Vector3(0, 1.2f, 1.475f), new Vector3(4.4f, 2.4f, 0.05f));
            Box("Shelf right", world.transform, new Vector3(1.75f, Shelf / 2, Run), new Vector3(0.9f, Shelf, 0.5f), Furniture);
            Box("Shelf middle", world.transform, new Vector3(0.5f, Shelf / 2, Run), new Vector3(0.4f, Shelf, 0.5f), Furniture);
            Box("Shelf left", world.transform, new Vector3(-1.25f, Shelf / 2, Run), new Vector3(1.9f, Shelf, 0.5f), Furniture);
        }

        /// <summary>The robot vacuum drives its route on the floor; the cat hears it, chases it and paws its lid, which swings the door open.</summary>
        CatHelperInteraction Vacuum()
        {
            GameObject body = Node("Robot vacuum", world.transform, new Vector3(1.7f, 0, 0.3f));
            Visual("Shell", body.transform, new Vector3(0, 0.03f, 0), new Vector3(0.16f, 0.06f, 0.16f));
            Transform lid = Volume("Lid", body.transform, new Vector3(0, 0.06f, 0), new Vector3(0.16f, 0.01f, 0.16f)).transform;
            CatHelperMover mover = Mover(body.transform, Point("Route 1", 1.7f, 0, -1.2f), Point("Route 2", 0.9f, 0, -1.2f));
            mover.loop = true;
            mover.speed = 0.15f;
            Transform door = Board("Door", new Vector3(1.7f, Shelf, 2), new Vector3(0, 0.95f, -0.25f), new Vector3(0.04f, 1.9f, 0.5f), out _);
            CatHelperMechanism shortcut = Mechanism(door, CatHelperMechanismKind.VacuumShortcut, "vacuum_shortcut", door.position, Quaternion.Euler(0, 90, 0), lid);
            CatHelperInteraction prop = Prop("Робот-пылесос", CatHelperInteractionKind.RobotVacuum, 1.9f, body.transform,
                new CatHelperActionSettings { approach = Point("Vacuum approach", 1.4f, 0, -0.3f), paw = lid }, shortcut, mover);
            prop.attractionSound = Source(body, Clip("Vacuum hum", 1), true);
            return prop;
        }

        /// <summary>The feathers hang on a string from the partition; a swat at their tip pulls the book over the first gap.</summary>
        CatHelperInteraction Feathers()
        {
            Transform feathers = Node("Hanging feathers", world.transform, new Vector3(1.2f, 0.6f, 1.4f)).transform;
            Visual("Feathers", feathers, new Vector3(0, -0.25f, 0), new Vector3(0.03f, 0.1f, 0.03f));
            Transform tip = Volume("Feather tip", world.transform, new Vector3(1.2f, 0.28f, 1.32f), Vector3.one * 0.03f).transform;
            Transform book = Board("Book", new Vector3(0.7f, Shelf, Run), new Vector3(0, 0.3f, 0), new Vector3(0.03f, 0.6f, 0.4f), out BoxCollider bridge);
            CatHelperMechanism mechanism = Mechanism(book, CatHelperMechanismKind.BookBridge, "book_bridge", book.position, Quaternion.Euler(0, 0, -90), tip, bridge);
            return Prop("Подвесные перья", CatHelperInteractionKind.Feather, 1.45f, feathers, new CatHelperActionSettings
            {
                approach = Point("Feathers approach", 1.2f, 0, 1.1f), facing = Point("Feathers facing", 1.2f, 0, 2), paw = tip
            }, mechanism);
        }

        /// <summary>The pushed ball rolls along the partition unrolling its thread; where it stops, the drawbridge over the second gap comes down.</summary>
        CatHelperInteraction Yarn()
        {
            Transform ball = Node("Yarn ball", world.transform, new Vector3(0.75f, 0, 1.25f)).transform;
            Visual("Ball", ball, new Vector3(0, 0.025f, 0), Vector3.one * 0.05f);
            Transform top = Node("Ball top", ball, new Vector3(0, 0.05f, 0)).transform;
            Transform stop = Point("Reel stop", 0.35f, 0, 1.25f);
            CatHelperMover mover = Mover(ball, stop);
            mover.roll = true;
            mover.unrolledThread = Node("Thread", world.transform).AddComponent<LineRenderer>();
            mover.unrolledThread.widthMultiplier = 0.004f;
            Transform drawbridge = Board("Drawbridge", new Vector3(0.3f, Shelf, Run), new Vector3(0, 0.3f, 0), new Vector3(0.03f, 0.6f, 0.4f), out BoxCollider bridge);
            mover.settledMechanism = Mechanism(drawbridge, CatHelperMechanismKind.YarnBridge, "yarn_bridge", drawbridge.position, Quaternion.Euler(0, 0, 90), stop, bridge);
            CatHelperInteraction prop = Prop("Клубок", CatHelperInteractionKind.Yarn, 0.55f, ball, new CatHelperActionSettings
            {
                approach = Point("Yarn approach", 0.35f, 0, 1.03f), facing = Point("Yarn facing", 0.35f, 0, 2), look = top
            }, mover.settledMechanism, mover);
            prop.interestSeconds = 8;
            return prop;
        }

        /// <summary>The tassel hangs from the curtain rod; the cat leaps along the partition and swats it in the air, and the curtain rises.</summary>
        CatHelperInteraction Tassel()
        {
            Transform tassel = Node("Curtain tassel", world.transform, new Vector3(-0.72f, 1, 1.3f)).transform;
            Visual("Tassel", tassel, new Vector3(0, -0.38f, 0), new Vector3(0.03f, 0.06f, 0.03f));
            Transform end = Volume("Tassel end", world.transform, new Vector3(-0.72f, 0.62f, 1.3f), Vector3.one * 0.03f).transform;
            Transform curtain = Board("Curtain", new Vector3(-0.6f, Shelf, Run), new Vector3(0, 0.95f, 0), new Vector3(0.04f, 1.9f, 0.5f), out _);
            CatHelperMechanism rope = Mechanism(curtain, CatHelperMechanismKind.CurtainRope, "curtain_rope", curtain.position + Vector3.up * 0.3f, Quaternion.identity, end);
            Transform landing = Point("Tassel landing", -0.9f, 0, 1.2f);
            return Prop("Кисточка шторы", CatHelperInteractionKind.CurtainTassel, -0.45f, tassel, new CatHelperActionSettings
            {
                approach = Point("Tassel approach", -0.2f, 0, 1.2f), arcApex = Point("Tassel apex", -0.55f, 0.35f, 1.2f), landing = landing,
                exit = landing, facing = Point("Tassel facing", -2, 0, 1.2f), paw = end, jump = true
            }, rope);
        }

        /// <summary>The box stands on a low cabinet; the cat jumps in and sits, and its weight raises the gate at the run's end.</summary>
        CatHelperInteraction BoxOnTheShelf()
        {
            Box("Cabinet", world.transform, new Vector3(-1.5f, 0.15f, 1.1f), new Vector3(0.5f, 0.3f, 0.5f), Furniture);
            Transform box = Node("Cardboard box", world.transform, new Vector3(-1.5f, 0.3f, 1.1f)).transform;
            foreach (float side in new[] { -0.19f, 0.19f })
            {
                Box("Wall", box, new Vector3(0, 0.04f, side), new Vector3(0.4f, 0.08f, 0.02f), Furniture);
                Box("Wall", box, new Vector3(side, 0.04f, 0), new Vector3(0.02f, 0.08f, 0.4f), Furniture);
            }
            BoxCollider inside = Volume("Inside", box, new Vector3(0, 0.15f, 0), new Vector3(0.34f, 0.3f, 0.34f));
            Transform gate = Board("Gate", new Vector3(-0.95f, Shelf, Run), new Vector3(0, 0.95f, 0), new Vector3(0.04f, 1.9f, 0.5f), out _);
            CatHelperMechanism counterweight = Mechanism(gate, CatHelperMechanismKind.Counterweight, "counterweight", gate.position + Vector3.up * 0.3f, Quaternion.identity, null);
            counterweight.weightSupport = box;
            counterweight.weightVolume = inside;
            CatHelperInteraction prop = Prop("Коробка на полке", CatHelperInteractionKind.CardboardBox, -0.8f, box, new CatHelperActionSettings
            {
                approach = Point("Box approach", -1.5f, 0, 0.45f), arcApex = Point("Box apex", -1.5f, 0.55f, 0.8f), landing = box,
                look = Node("Box rim", box, new Vector3(0, 0.1f, 0)).transform, facing = Point("Box facing", -1.5f, 0, 2), jump = true
            }, counterweight);
            prop.interestSeconds = 12;
            return prop;
        }

        /// <summary>A prop's cord across the run at x, where the hero uses it; motion is its part on the room side.</summary>
        CatHelperInteraction Prop(string name, CatHelperInteractionKind kind, float x, Transform motion, CatHelperActionSettings action,
            CatHelperMechanism mechanism, CatHelperMover mover = null)
        {
            GameObject cord = Node(name, world.transform, new Vector3(x, Shelf, Run));
            Box("Cord", cord.transform, new Vector3(0, 0.07f, 0), new Vector3(0.02f, 0.14f, 0.5f), Interactable).isTrigger = true;
            CatHelperInteraction prop = cord.AddComponent<CatHelperInteraction>();
            prop.session = session;
            prop.director = helpers;
            prop.kind = kind;
            prop.itemName = name;
            prop.interactionPoint = Node("Pull", cord.transform, new Vector3(0, 0.086f, 0)).transform;
            prop.motionRoot = motion;
            prop.action = action;
            prop.mechanism = mechanism;
            prop.mover = mover;
            resets.Add(prop);
            return prop;
        }

        CatHelperMover Mover(Transform root, params Transform[] path)
        {
            CatHelperMover mover = root.gameObject.AddComponent<CatHelperMover>();
            mover.session = session;
            mover.movingRoot = root;
            mover.path = path;
            resets.Add(mover);
            return mover;
        }

        /// <summary>A mechanism that carries root to the given pose once the cat works it, then opens the colliders given.</summary>
        CatHelperMechanism Mechanism(Transform root, CatHelperMechanismKind kind, string eventId, Vector3 position, Quaternion rotation,
            Transform contact, params Collider[] opened)
        {
            Transform destination = Node(root.name + " open", world.transform, position).transform;
            destination.rotation = rotation;
            CatHelperMechanism mechanism = root.gameObject.AddComponent<CatHelperMechanism>();
            mechanism.session = session;
            mechanism.kind = kind;
            mechanism.eventId = eventId;
            mechanism.movingRoot = root;
            mechanism.destination = destination;
            mechanism.contactPoint = contact;
            mechanism.contactCollider = contact ? contact.GetComponent<Collider>() : null;
            mechanism.availableColliders = opened;
            resets.Add(mechanism);
            return mechanism;
        }

        /// <summary>A board on its hinge (the moving root): a door, a book, a drawbridge or a gate.</summary>
        Transform Board(string name, Vector3 hinge, Vector3 center, Vector3 size, out BoxCollider board)
        {
            Transform root = Node(name, world.transform, hinge).transform;
            board = Box("Board", root, center, size, Furniture);
            return root;
        }

        Transform Point(string name, float x, float y, float z) => Node(name, world.transform, new Vector3(x, y, z)).transform;
    }
}
