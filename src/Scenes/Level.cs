/*
 * Builds a level scene in code through protected steps that a level's builder calls in order.
 * Begin clears navigation and makes five roots. The middle steps add components to those roots and
 * connect them through Wire and Set. Finish passes the collected lists on, and End bakes the floor
 * and activates the roots. The steps share the protected fields, so order matters: Session runs
 * before Player, Garland before Cat, and Player before Hud, and menu, sequence and plan must be
 * set before Flow.
 */
using System.Collections.Generic;
using SeldeTor.Presentation;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using static SeldeTor.Scenes.SceneKit;

namespace SeldeTor.Scenes
{
    /// <summary>
    /// What every level scene is built of: the session objects, the hero, the cat with its rig, the garland, the HUD,
    /// the menu and the flow that joins them. A level's builder adds its room and props between Begin and End.
    /// </summary>
    public abstract partial class Level
    {
        /// <summary>
        /// world holds the room, hero, garland and props; core holds the session components and
        /// router; catRoot is itself the cat's agent object; hudRoot and menuRoot hold the two
        /// interfaces.
        /// </summary>
        protected GameObject world, core, catRoot, hudRoot, menuRoot;
        /// <summary>
        /// Filled by a level's parts before Finish, which copies each list to an array, so entries
        /// added afterwards reach neither the session, the director nor the cat.
        /// </summary>
        protected readonly List<CatDistraction> distractions = new List<CatDistraction>();
        protected readonly List<MonoBehaviour> resets = new List<MonoBehaviour>();
        protected readonly List<LevelEventTrigger> triggers = new List<LevelEventTrigger>();
        protected GameSession session;
        protected GameInput input;
        protected LevelDirector director;
        protected PlayerController player;
        protected PlayerInteractor interactor;
        protected CameraController view;
        protected CatController cat;
        protected GarlandController garland;
        protected Canvas hudCanvas;
        protected CozySettings settings;
        protected CozyMenuController menu;
        protected RoomComicFlow flow;
        protected ComicSequenceController sequence;
        protected LevelPlanUI plan;
        protected Camera previewCamera;
        /// <summary>
        /// Set by Garland and handed to the cat in Cat, so Garland has to run first or the cat
        /// receives null.
        /// </summary>
        protected Transform attackPoint;

        /// <summary>The scene's roots, created inactive; the navigation starts empty.</summary>
        protected void Begin(string room)
        {
            // Drops navigation data left from any earlier build, so the bake in End gives the only
            // walkable area.
            NavMesh.RemoveAllNavMeshData();
            world = Root(room);
            core = Root("Session");
            catRoot = Root("Cat");
            hudRoot = Root("HUD");
            menuRoot = Root("Menu");
        }

        /// <summary>A floor and four walls, and the preview camera the menu shows the room through.</summary>
        protected void Room(float width, float depth, Vector3 preview, float pitch)
        {
            // The floor's top is at y = 0. Each wall is centred 0.05 beyond the floor edge, so its
            // inner face meets the edge, and the extra 0.2 of length overlaps the corners: with
            // width 4, the left wall's centre is at x = -2.05.
            Box("Floor", world.transform, new Vector3(0, -0.05f, 0), new Vector3(width, 0.1f, depth));
            Box("Wall far", world.transform, new Vector3(0, 1.2f, depth / 2 + 0.05f), new Vector3(width + 0.2f, 2.4f, 0.1f));
            Box("Wall near", world.transform, new Vector3(0, 1.2f, -depth / 2 - 0.05f), new Vector3(width + 0.2f, 2.4f, 0.1f));
            Box("Wall left", world.transform, new Vector3(-width / 2 - 0.05f, 1.2f, 0), new Vector3(0.1f, 2.4f, depth + 0.2f));
            Box("Wall right", world.transform, new Vector3(width / 2 + 0.05f, 1.2f, 0), new Vector3(0.1f, 2.4f, depth + 0.2f));
            GameObject camera = Node("Preview camera", world.transform, preview);
            camera.transform.rotation = Quaternion.Euler(pitch, 0, 0);
            previewCamera = camera.AddComponent<Camera>();
        }

        protected void Session()
        {
            // Everything later wires to these, so this step precedes Player, Garland, Cat and Hud;
            // input receives its actions under sourceActions.
            session = core.AddComponent<GameSession>();
            input = Wire(core.AddComponent<GameInput>(), "sourceActions", PlayerActions());
            director = core.AddComponent<LevelDirector>();
            settings = core.AddComponent<CozySettings>();
        }

        protected void Player(Vector3 spawn)
        {
            GameObject body = Node("Player", world.transform, spawn);
            CharacterController controller = body.AddComponent<CharacterController>();
            // A 10 cm hero: height 0.1 with centre 0.05 puts the capsule's base at the body
            // origin, so spawn is a floor point; steps up to 2.5 cm are walked over.
            controller.height = 0.1f;
            controller.radius = 0.02f;
            controller.center = new Vector3(0, 0.05f, 0);
            controller.skinWidth = 0.002f;
            controller.stepOffset = 0.025f;
            controller.slopeLimit = 45;
            Transform visual = Node("Body", body.transform, new Vector3(0, 0.05f, 0)).transform;
            visual.localScale = new Vector3(0.04f, 0.1f, 0.04f);
            visual.gameObject.AddComponent<MeshRenderer>();
            GameObject eye = Node("Eye", body.transform, new Vector3(0, 0.086f, 0));
            // Tagged MainCamera so Camera.main returns this eye, 8.6 cm up near the top of the
            // body.
            eye.tag = "MainCamera";
            Camera camera = eye.AddComponent<Camera>();
            eye.AddComponent<AudioListener>();
            // The camera controller and the player refer to each other: the view is wired first
            // without a player, and the Set after the player exists fills the gap.
            view = Wire(eye.AddComponent<CameraController>(), "session", session, "input", input);
            player = Wire(body.AddComponent<PlayerController>(), "session", session, "input", input, "firstPersonCamera", view, "visual", visual);
            Set(view, "player", player);
            interactor = Wire(body.AddComponent<PlayerInteractor>(), "session", session, "input", input, "view", camera);
        }

        /// <summary>25 bulbs along the wall, with the floor point the cat walks up to.</summary>
        protected void Garland(Vector3 center, Vector3 approach)
        {
            GameObject strand = Node("Garland", world.transform, center);
            garland = strand.AddComponent<GarlandController>();
            var bulbs = new Renderer[25];
            for (int i = 0; i < bulbs.Length; i++)
            {
                // Bulbs sit 5 cm apart: i = 0 gives x = -0.6, i = 12 gives 0, i = 24 gives 0.6.
                // The cosine sags the middle 4 cm, while at x = ±0.6 cos(1.56) ≈ 0.01 lifts the
                // ends almost level.
                float x = (i - 12) * 0.05f;
                GameObject bulb = Node("Bulb " + (i + 1), strand.transform, new Vector3(x, -0.04f * Mathf.Cos(x * 2.6f), 0));
                bulb.transform.localScale = Vector3.one * 0.018f;
                bulbs[i] = bulb.AddComponent<MeshRenderer>();
            }
            Wire(garland, "session", session, "bulbs", bulbs);
            attackPoint = Node("Garland approach", world.transform, approach).transform;
        }

        protected void Cat(Vector3 spawn)
        {
            // The cat's root is the moving object itself, placed on spawn and turned to face +z
            // before the agent is added.
            catRoot.transform.position = spawn;
            catRoot.transform.rotation = Quaternion.LookRotation(Vector3.forward);
            // Radius 0.1 and height 0.46 are the same values End passes to Bake; change them
            // together.
            NavMeshAgent agent = catRoot.AddComponent<NavMeshAgent>();
            agent.radius = 0.1f;
            agent.height = 0.46f;
            agent.speed = 0.65f;
            agent.angularSpeed = 360;
            agent.stoppingDistance = 0.05f;
            Transform visual = Node("Body", catRoot.transform, new Vector3(0, 0.14f, 0)).transform;
            visual.localScale = new Vector3(0.16f, 0.28f, 0.42f);
            visual.gameObject.AddComponent<MeshRenderer>();
            Wire(catRoot.AddComponent<CatPerception>(), "player", player);
            cat = Wire(catRoot.AddComponent<CatController>(), "session", session, "player", player, "garland", garland,
                "attackPoint", attackPoint, "visual", visual);
        }

        protected void Hud()
        {
            hudCanvas = Canvas("HUD canvas", hudRoot.transform, 10);
            Transform ui = hudCanvas.transform;
            Text timer = Label("Timer", ui, "05:00", 40, new Vector2(0.5f, 1), new Vector2(0, -50), new Vector2(240, 60));
            Text health = Label("Health", ui, "", 32, new Vector2(1, 1), new Vector2(-140, -50), new Vector2(200, 50));
            Text prompt = Label("Prompt", ui, "", 28, new Vector2(0.5f, 0), new Vector2(0, 140), new Vector2(900, 50));
            Image reticle = Image(Place("Reticle", ui, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(8, 8)), Color.white);
            Text catState = Label("Cat state", ui, "", 24, new Vector2(0, 1), new Vector2(200, -50), new Vector2(360, 40));
            Text detection = Label("Detection", ui, "", 24, new Vector2(0, 1), new Vector2(200, -90), new Vector2(360, 40));
            Text warning = Label("Warning", ui, "", 30, new Vector2(0.5f, 1), new Vector2(0, -120), new Vector2(900, 50));
            Text toyStatus = Label("Toy status", ui, "", 24, new Vector2(0, 1), new Vector2(200, -130), new Vector2(360, 40));
            RectTransform suspicion = Place("Suspicion", ui, new Vector2(0, 1), new Vector2(200, -170), new Vector2(200, 12));
            // The suspicion bar is a 200 × 12 strip whose fill image covers it.
            Image suspicionFill = Image(Fill("Fill", suspicion), new Color(1, 0.5f, 0.2f));
            // Title, body and both buttons are children of the overlay, so showing or hiding the
            // overlay object handed to GameHUD carries all of them.
            RectTransform overlay = Fill("Overlay", ui);
            Text overlayTitle = Label("Title", overlay, "", 48, new Vector2(0.5f, 0.6f), Vector2.zero, new Vector2(900, 80));
            Text overlayBody = Label("Body", overlay, "", 28, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(900, 80));
            Button primary = Button("Primary", overlay, "Начать", new Vector2(0.5f, 0.35f), Vector2.zero, new Vector2(320, 70));
            // The scene's own event wiring: GameHUD adds no listener to its primary button, which starts the room.
            primary.onClick.AddListener(session.StartGame);
            Button restart = Button("Restart", overlay, "Заново", new Vector2(0.5f, 0.25f), Vector2.zero, new Vector2(320, 70));
            Wire(hudCanvas.gameObject.AddComponent<GameHUD>(), "session", session, "interactor", interactor, "timer", timer, "health", health,
                "catState", catState, "detection", detection, "warning", warning, "prompt", prompt, "toyStatus", toyStatus,
                "suspicionFill", suspicionFill, "reticle", reticle, "overlay", overlay.gameObject, "overlayTitle", overlayTitle,
                "overlayBody", overlayBody, "primaryLabel", primary.GetComponentInChildren<Text>(), "primaryButton", primary,
                "restartButton", restart);

            // The cat icon stacks two full-size images, previous and current, under one
            // CanvasGroup, with one sprite per cat state; fields are set directly, not through
            // Wire.
            RectTransform icons = Place("Cat state icon", ui, new Vector2(0, 1), new Vector2(90, -90), new Vector2(96, 96));
            CatBehaviorHud catHud = icons.gameObject.AddComponent<CatBehaviorHud>();
            catHud.session = session;
            catHud.group = icons.gameObject.AddComponent<CanvasGroup>();
            catHud.previous = Image(Fill("Previous", icons), Color.white);
            catHud.current = Image(Fill("Current", icons), Color.white);
            catHud.interested = Sprite("Cat interested", 96, 96);
            catHud.preparing = Sprite("Cat preparing", 96, 96);
            catHud.noticed = Sprite("Cat noticed", 96, 96);
            catHud.attacking = Sprite("Cat attacking", 96, 96);
            catHud.distracted = Sprite("Cat distracted", 96, 96);
        }

        protected void Flow(int levelId)
        {
            // Reads menu, sequence and plan as they stand, so those fields must be assigned before
            // this step.
            flow = menuRoot.AddComponent<RoomComicFlow>();
            flow.session = session;
            flow.hud = hudCanvas;
            flow.hudRaycaster = hudCanvas.GetComponent<GraphicRaycaster>();
            flow.gameplayInput = input;
            flow.menu = menu;
            flow.sequence = sequence;
            flow.plan = plan;
            LevelSceneRouter router = Node("Level router", core.transform).AddComponent<LevelSceneRouter>();
            router.levelId = levelId;
            router.flow = flow;
        }

        /// <summary>Hands the lists that the parts filled to the objects that iterate them.</summary>
        protected void Finish(float levelDuration, bool timerWinsLevel)
        {
            // Each ToArray is a snapshot taken now; the session and the cat get separate arrays
            // holding the same distractions.
            Wire(session, "levelDuration", levelDuration, "timerWinsLevel", timerWinsLevel, "director", director, "pauseMenu", menu, "input", input, "player", player,
                "interactor", interactor, "cat", cat, "garland", garland, "distractions", distractions.ToArray());
            Wire(director, "session", session, "triggers", triggers.ToArray(), "resetObjects", resets.ToArray());
            Set(cat, "distractions", distractions.ToArray());
        }

        /// <summary>The room's plan, shown before the round begins; its paw button starts it.</summary>
        protected void Plan()
        {
            plan = Node("Room plan", menuRoot.transform).AddComponent<LevelPlanUI>();
            plan.plan = Sprite("Room plan", 480, 270);
            plan.paw = Sprite("Start paw", 184, 150);
            plan.font = Resources.Load<Font>(Localization.GameLocalization.FontResourcePath);
        }

        /// <summary>Declares the walkable floor and wakes the roots as a loaded scene wakes.</summary>
        protected void End()
        {
            // Only world is baked, with the agent radius 0.1 and height 0.46 used in Cat; the
            // cat's own body sits under catRoot and is left out.
            Bake(world, 0.1f, 0.46f);
            // Activation comes last so components waking on these roots find every reference
            // already wired.
            Activate(core, world, catRoot, hudRoot, menuRoot);
        }
    }
}
