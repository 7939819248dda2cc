using SeldeTor.Presentation;
using UnityEngine;
using static SeldeTor.Scenes.SceneKit;

namespace SeldeTor.Scenes
{
    /// <summary>
    /// The room's contents: the furniture as plain boxes, the five distractions, the laser, the toy car, the zipline
    /// and the household props, each within the 10 cm hero's reach from the floor or from the furniture it climbs.
    /// </summary>
    public sealed partial class LivingRoom
    {
        void Props()
        {
            Furnish();
            Toys();
            Car();
            Zipline();
            Household();
        }

        /// <summary>
        /// The sofa by the left wall stands on 7 cm legs, so the hero passes under it only sneaking; the record cabinet
        /// (35 cm) is the ledge to mantle; the table and the cabinet with the drawer are climbed by their grips.
        /// </summary>
        void Furnish()
        {
            Transform room = world.transform;
            foreach (float x in new[] { -1.93f, -1.37f })
                foreach (float z in new[] { -1.68f, -0.32f })
                    Box("Sofa leg", room, new Vector3(x, 0.035f, z), new Vector3(0.04f, 0.07f, 0.04f), Furniture);
            Box("Sofa seat", room, new Vector3(-1.65f, 0.245f, -1), new Vector3(0.6f, 0.35f, 1.4f), Furniture);
            Box("Sofa back", room, new Vector3(-1.875f, 0.61f, -1), new Vector3(0.15f, 0.38f, 1.4f), Furniture);
            Grip("Sofa grip", "Обивка дивана", null, new Vector3(-1.35f, 0, -1), Vector3.right, 0.42f);

            Box("Table top", room, new Vector3(1.3f, 0.43f, -0.2f), new Vector3(0.8f, 0.04f, 0.8f), Furniture);
            foreach (float x in new[] { 0.92f, 1.68f })
                foreach (float z in new[] { -0.58f, 0.18f })
                    Box("Table leg", room, new Vector3(x, 0.205f, z), new Vector3(0.04f, 0.41f, 0.04f), Furniture);
            Grip("Table grip", "Ножка и край стола", null, new Vector3(0.9f, 0, -0.2f), Vector3.left, 0.45f);

            Box("Record cabinet", room, new Vector3(-1.6f, 0.175f, 1.725f), new Vector3(0.6f, 0.35f, 0.45f), Furniture);
            Grip("Record cabinet grip", "Край тумбы проигрывателя", null, new Vector3(-1.3f, 0, 1.72f), Vector3.right, 0.35f);

            Box("Cabinet", room, new Vector3(1.4f, 0.345f, 1.75f), new Vector3(0.6f, 0.31f, 0.4f), Furniture);
            Grip("Cabinet grip", "Край тумбы", "Забраться к корму", new Vector3(1.1f, 0, 1.75f), Vector3.left, 0.5f);
        }

        /// <summary>
        /// A grip on the face at the floor point `face` (facing `outward`) of furniture `height` tall: the path goes up
        /// in front of the face and over its edge onto the top; a trigger strip at the foot of the face takes the focus.
        /// </summary>
        void Grip(string name, string surface, string action, Vector3 face, Vector3 outward, float height)
        {
            GameObject node = Node(name, world.transform, face);
            Vector3 strip = outward.x != 0 ? new Vector3(0.02f, 0.2f, 0.2f) : new Vector3(0.2f, 0.2f, 0.02f);
            Box("Edge", node.transform, outward * 0.01f + Vector3.up * 0.1f, strip, Interactable).isTrigger = true;
            RoomSurfaceClimb grip = node.AddComponent<RoomSurfaceClimb>();
            grip.session = session;
            grip.input = input;
            grip.interactionPoint = Node("Grab point", node.transform, outward * 0.01f + Vector3.up * 0.06f).transform;
            grip.path = new[]
            {
                Node("Foot", node.transform, outward * 0.03f).transform,
                Node("Edge top", node.transform, outward * 0.03f + Vector3.up * (height + 0.005f)).transform,
                Node("Top", node.transform, -outward * 0.1f + Vector3.up * (height + 0.003f)).transform,
            };
            grip.surfaceName = surface;
            grip.actionLabel = action ?? grip.actionLabel;
            grip.outward = outward;
            LineRenderer mark = Node("Mark", node.transform, outward * 0.012f).AddComponent<LineRenderer>();
            mark.useWorldSpace = false;
            mark.positionCount = 3;
            mark.SetPositions(new[] { Vector3.zero, Vector3.up * height * 0.5f, Vector3.up * height });
            mark.widthMultiplier = 0.006f;
            node.AddComponent<FurnitureGripCue>().Configure(grip, new[] { mark });
            resets.Add(grip);
        }

        void Toys()
        {
            GameObject ball = Toy("Ball", new Vector3(-0.4f, 0, -0.9f));
            Transform sphere = Visual("Ball body", ball.transform, new Vector3(0, 0.035f, 0), Vector3.one * 0.07f);
            sphere.gameObject.layer = Interactable;
            sphere.gameObject.AddComponent<SphereCollider>();
            Rigidbody body = sphere.gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            Toy(Wire(ball.AddComponent<BallDistraction>(), "ballBody", body), "Мячик", "Толкнуть мячик", sphere);

            // The mouse runs its route; its art bobs on it, the key winds and the tail sways.
            GameObject mouse = Toy("Wind-up mouse", new Vector3(-0.7f, 0, -1.5f));
            Transform runner = Node("Mouse", mouse.transform, new Vector3(0, 0.018f, 0)).transform;
            Transform art = Node("Mouse art", runner).transform;
            Visual("Mouse body", art, Vector3.zero, new Vector3(0.04f, 0.035f, 0.08f));
            var route = new Transform[4];
            for (int i = 0; i < route.Length; i++)
                route[i] = Node("Route " + i, mouse.transform, new Vector3(i == 1 || i == 2 ? 0.4f : 0, 0.018f, i >= 2 ? 0.4f : 0)).transform;
            MouseDistraction runs = Wire(mouse.AddComponent<MouseDistraction>(), "route", route);
            Toy(runs, "Мышка", "Завести мышку", runner);
            PropAnimationPresentation wind = Animate(mouse, PropPresentationKind.Mouse, art);
            wind.distraction = runs;
            wind.key = Visual("Key", art, new Vector3(0, 0.022f, -0.02f), new Vector3(0.002f, 0.012f, 0.012f));
            wind.tail = Node("Tail", art).AddComponent<LineRenderer>();
            wind.tail.transform.localScale = Vector3.one * 0.1f;
            wind.tail.useWorldSpace = false;
            wind.tail.positionCount = 6;
            wind.tail.widthMultiplier = 0.002f;
            Laser(new Vector3(-1.1f, 0, -1.05f), false); // the third of the five distractions

            // The food packet stands on the cabinet by the far wall; its pellets fall to the floor in front of it.
            GameObject food = Toy("Food packet", new Vector3(1.45f, 0.5f, 1.66f));
            Transform packet = Visual("Packet", food.transform, new Vector3(0, 0.06f, 0), new Vector3(0.08f, 0.12f, 0.04f));
            SpillDistraction spill = Spill(food, DistractionKind.Food, new Vector3(0, 0.12f, -0.03f), new Vector3(0, -0.495f, -0.3f));
            Toy(spill, "Корм", "Вскрыть упаковку", packet);
            PropAnimationPresentation seals = Animate(food, PropPresentationKind.Packet, packet);
            seals.distraction = spill;
            seals.sealLeft = Visual("Seal left", food.transform, new Vector3(-0.02f, 0.122f, 0), new Vector3(0.04f, 0.004f, 0.04f));
            seals.sealRight = Visual("Seal right", food.transform, new Vector3(0.02f, 0.122f, 0), new Vector3(0.04f, 0.004f, 0.04f));

            // The catnip jar: opened, then pushed, it releases its catnip (RoomCatnipJar).
            GameObject jar = Node("Catnip jar", world.transform, new Vector3(-0.8f, 0, -0.6f));
            RoomCatnipJar holder = jar.AddComponent<RoomCatnipJar>();
            holder.session = session;
            holder.interactionPoint = Node("Jar point", jar.transform, new Vector3(0, 0.06f, 0)).transform;
            holder.body = Box("Jar", jar.transform, new Vector3(0, 0.05f, 0), new Vector3(0.06f, 0.1f, 0.06f), Interactable).gameObject.AddComponent<Rigidbody>();
            holder.lid = Box("Lid", jar.transform, new Vector3(0, 0.1075f, 0), new Vector3(0.066f, 0.015f, 0.066f), Interactable).gameObject.AddComponent<Rigidbody>();
            holder.body.isKinematic = holder.lid.isKinematic = true;
            holder.audioSource = Source(jar, null, false);
            holder.openingSound = Clip("Jar opening", 0.6f);
            GameObject catnip = Node("Catnip", jar.transform);
            Ring(catnip.transform);
            holder.contents = Spill(catnip, DistractionKind.Catnip, new Vector3(0, 0.1f, -0.03f), new Vector3(0, 0.005f, -0.15f));
            Toy(Set(holder.contents, "interactionPoint", holder.interactionPoint), "Кошачья мята", null, catnip.transform.Find("Drop point"));
            resets.Add(holder);
        }

        /// <summary>Five pellets that leave through the exit and scatter around the drop point (local positions).</summary>
        SpillDistraction Spill(GameObject owner, DistractionKind kind, Vector3 exit, Vector3 drop)
        {
            var chunks = new Transform[5];
            for (int i = 0; i < chunks.Length; i++)
            {
                chunks[i] = Visual("Pellet " + i, owner.transform, exit + Vector3.down * 0.04f, Vector3.one * 0.01f);
                chunks[i].gameObject.SetActive(false);
            }
            return Wire(owner.AddComponent<SpillDistraction>(), "kind", kind, "chunks", chunks,
                "spillExit", Node("Spill exit", owner.transform, exit).transform, "dropPoint", Node("Drop point", owner.transform, drop).transform);
        }

        /// <summary>
        /// The toy car in the open floor left of the cat, facing the far wall: a kinematic body the hero sits on. Its art
        /// leans and its wheels' art steers and rolls over the body and wheels the controller moves.
        /// </summary>
        void Car()
        {
            GameObject root = Node("Toy car", world.transform, new Vector3(-0.8f, 0.003f, 0.3f));
            root.AddComponent<Rigidbody>().isKinematic = true;
            BoxCollider body = Box("Car body", root.transform, new Vector3(0, 0.065f, 0), new Vector3(0.17f, 0.09f, 0.28f), Furniture);
            var wheels = new Transform[4];
            var wheelArt = new Transform[4];
            var sources = new Renderer[5];
            sources[4] = body.GetComponent<MeshRenderer>();
            for (int i = 0; i < wheels.Length; i++)
            {
                wheels[i] = Visual("Wheel " + i, root.transform, new Vector3(i % 2 == 0 ? -0.09f : 0.09f, 0.025f, i < 2 ? 0.09f : -0.09f), new Vector3(0.015f, 0.05f, 0.05f));
                wheelArt[i] = Visual("Wheel art " + i, root.transform, wheels[i].localPosition, wheels[i].localScale);
                sources[i] = wheels[i].GetComponent<MeshRenderer>();
            }
            ToyCarController car = Wire(root.AddComponent<ToyCarController>(), "session", session, "input", input, "displayName", "Машинка",
                "actionLabel", "Сесть за руль", "interactionPoint", Node("Car point", root.transform, new Vector3(0, 0.06f, 0)).transform,
                "seat", Node("Seat", root.transform, new Vector3(0, 0.012f, -0.03f)).transform, "wheels", wheels);
            Set(director, "car", car);
            resets.Add(car);
            PropAnimationPresentation drive = Animate(root, PropPresentationKind.Car, Visual("Car art", root.transform, body.transform.localPosition, body.transform.localScale), sources);
            drive.car = car;
            drive.sourceWheels = wheels;
            drive.wheelArt = wheelArt;
            drive.audioSource = Source(drive.art.gameObject, null, false);
            drive.actionSound = Clip("Engine start", 0.6f);
            drive.secondarySound = Clip("Engine stop", 0.5f);
        }

        /// <summary>A rope handle at the table's near edge: the ride goes down from the table top to the floor by the right wall.</summary>
        void Zipline()
        {
            GameObject root = Node("Zipline", world.transform, new Vector3(1.5f, 0.53f, -0.6f));
            Box("Handle", root.transform, Vector3.zero, new Vector3(0.06f, 0.06f, 0.04f), Interactable).isTrigger = true;
            var path = new[]
            {
                Node("Start", world.transform, new Vector3(1.5f, 0.46f, -0.64f)).transform,
                Node("End", world.transform, new Vector3(1.5f, 0.003f, -1.55f)).transform,
            };
            Transform trolley = Visual("Trolley", world.transform, path[0].position + Vector3.up * 0.14f, new Vector3(0.03f, 0.03f, 0.05f));
            ZiplineController zipline = Wire(root.AddComponent<ZiplineController>(), "session", session, "displayName", "Ручка на канате",
                "actionLabel", "Спуститься", "interactionPoint", root.transform, "path", path, "trolley", trolley);
            resets.Add(zipline);
            // The trolley's art follows it with the grip the hero's hands hold while riding.
            Transform art = Node("Trolley art", world.transform, trolley.position).transform;
            Visual("Pulley", art, Vector3.zero, trolley.localScale);
            PropAnimationPresentation ride = Animate(root, PropPresentationKind.Zipline, art, trolley.GetComponent<MeshRenderer>());
            ride.zipline = zipline;
            ride.trolleySource = trolley;
            ride.grip = Visual("Grip", art, new Vector3(0, -0.045f, 0), new Vector3(0.03f, 0.006f, 0.006f));
            ride.hands = new[] { Visual("Left hand", art, new Vector3(-0.01f, -0.05f, 0), Vector3.one * 0.008f), Visual("Right hand", art, new Vector3(0.01f, -0.05f, 0), Vector3.one * 0.008f) };
            ride.audioSource = Source(art.gameObject, null, false);
            ride.actionSound = Clip("Zipline", 0.5f);
            ride.secondarySound = Clip("Landing", 0.3f);
        }

        /// <summary>The drawer under the cabinet, the door to the hall, the record player on its cabinet and the garland's switch.</summary>
        void Household()
        {
            Transform drawer = Box("Drawer", world.transform, new Vector3(1.4f, 0.1f, 1.75f), new Vector3(0.56f, 0.18f, 0.38f), Furniture).transform;
            resets.Add(Wire(drawer.gameObject.AddComponent<SlidingDrawer>(), "session", session, "displayName", "Ящик", "actionLabel", "Выдвинуть",
                "interactionPoint", Node("Drawer point", world.transform, new Vector3(1.4f, 0.1f, 1.55f)).transform, "drawer", drawer));

            GameObject hinge = Node("Door hinge", world.transform, new Vector3(0.4f, 0, -1.97f));
            Box("Door", hinge.transform, new Vector3(0.4f, 1, 0), new Vector3(0.8f, 2, 0.04f), Furniture);
            RoomDoor door = hinge.AddComponent<RoomDoor>();
            door.session = session;
            door.hinge = hinge.transform;
            door.interactionPoint = Node("Door point", hinge.transform, new Vector3(0.4f, 0.06f, 0.025f)).transform;
            door.audioSource = Source(hinge, null, false);
            door.doorSound = Clip("Door", 1.2f);
            resets.Add(door);

            GameObject deck = Node("Record player", world.transform, new Vector3(-1.65f, 0.35f, 1.78f));
            Box("Plinth", deck.transform, new Vector3(0, 0.05f, 0), new Vector3(0.34f, 0.1f, 0.28f), Furniture);
            RoomTurntable turntable = deck.AddComponent<RoomTurntable>();
            turntable.session = session;
            turntable.music = Source(deck, Clip("Record", 152.5f), true);
            turntable.vinyl = Source(deck, Clip("Vinyl crackle", 4), true);
            turntable.record = Visual("Record", deck.transform, new Vector3(-0.05f, 0.105f, 0), new Vector3(0.2f, 0.005f, 0.2f));
            turntable.tonearm = Node("Tonearm", deck.transform, new Vector3(0.12f, 0.11f, 0.08f)).transform;
            turntable.stylus = Node("Stylus", turntable.tonearm, new Vector3(-0.02f, 0, -0.13f)).transform;
            turntable.interactionPoint = Node("Player button", deck.transform, new Vector3(0.1f, 0.06f, -0.15f)).transform;
            resets.Add(turntable);

            GameObject box = Node("Garland switch", world.transform, new Vector3(-0.9f, 0, 1.96f));
            Box("Switch", box.transform, new Vector3(0, 0.05f, 0), new Vector3(0.08f, 0.1f, 0.06f), Interactable);
            GarlandModeSwitch modes = box.AddComponent<GarlandModeSwitch>();
            modes.session = session;
            modes.garland = garland;
            modes.interactionPoint = Node("Switch point", box.transform, new Vector3(0, 0.05f, -0.035f)).transform;
            modes.audioSource = Source(box, null, false);
            modes.click = Clip("Click", 0.1f);
        }
    }
}
