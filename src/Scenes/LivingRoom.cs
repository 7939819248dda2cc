using System.Collections.Generic;
using SeldeTor.Presentation;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using static SeldeTor.Scenes.SceneKit;

namespace SeldeTor.Scenes
{
    /// <summary>
    /// Builds the living room, level 1 (LevelSceneRouter.FirstScene), which opens on the main menu: a plain box room
    /// 4 × 4 m with the garland on the far wall (+z), the hero by the near wall and the cat between them.
    /// </summary>
    public sealed partial class LivingRoom
    {
        public static readonly Vector3 PlayerSpawn = new Vector3(-1.2f, 0, -1.5f);
        public static readonly Vector3 CatSpawn = new Vector3(0.7f, 0, 0.9f);
        public static readonly Vector3 GarlandCenter = new Vector3(0, 1.3f, 1.92f);

        GameObject world, core, catRoot, hudRoot, menuRoot;
        readonly List<CatDistraction> distractions = new List<CatDistraction>();
        readonly List<MonoBehaviour> resets = new List<MonoBehaviour>();
        readonly List<LevelEventTrigger> triggers = new List<LevelEventTrigger>();
        GameSession session;
        GameInput input;
        LevelDirector director;
        PlayerController player;
        PlayerInteractor interactor;
        CameraController view;
        CatController cat;
        GarlandController garland;
        Canvas hudCanvas;
        CozySettings settings;
        CozyMenuController menu;
        RoomComicFlow flow;
        ComicSequenceController sequence;
        LevelPlanUI plan;

        /// <summary>The room's furniture, toys and props (LivingRoom.Props.cs).</summary>
        partial void Props();
        /// <summary>The cat's rig, its garland attack and stage actions, the garland's break sequence, the director's zones (LivingRoom.Cat.cs).</summary>
        partial void CatParts();
        /// <summary>The comic, the room plan, audio, the credits and the menu's and HUD's dressing (LivingRoom.Presentation.cs).</summary>
        partial void Presentation();

        public static void Build() => new LivingRoom().Make();

        void Make()
        {
            NavMesh.RemoveAllNavMeshData();
            world = Root("Living room");
            core = Root("Session");
            catRoot = Root("Cat");
            hudRoot = Root("HUD");
            menuRoot = Root("Menu");
            Room();
            Session();
            Player();
            Garland();
            Cat();
            Props();
            CatParts();
            Hud();
            Menu();
            Presentation();
            Flow();
            Finish();
            Bake(world, 0.1f, 0.46f);
            Activate(core, world, catRoot, hudRoot, menuRoot);
        }

        void Room()
        {
            Box("Floor", world.transform, new Vector3(0, -0.05f, 0), new Vector3(4, 0.1f, 4));
            Box("Wall far", world.transform, new Vector3(0, 1.2f, 2.05f), new Vector3(4.2f, 2.4f, 0.1f));
            Box("Wall near", world.transform, new Vector3(0, 1.2f, -2.05f), new Vector3(4.2f, 2.4f, 0.1f));
            Box("Wall left", world.transform, new Vector3(-2.05f, 1.2f, 0), new Vector3(0.1f, 2.4f, 4.2f));
            Box("Wall right", world.transform, new Vector3(2.05f, 1.2f, 0), new Vector3(0.1f, 2.4f, 4.2f));
            GameObject preview = Node("Preview camera", world.transform, new Vector3(0, 0.9f, -1.8f));
            preview.transform.rotation = Quaternion.Euler(12, 0, 0);
            previewCamera = preview.AddComponent<Camera>();
        }

        Camera previewCamera;

        void Session()
        {
            session = Add<GameSession>(core);
            input = Wire(Add<GameInput>(core), "sourceActions", PlayerActions());
            director = Add<LevelDirector>(core);
            settings = Add<CozySettings>(core);
        }

        void Player()
        {
            GameObject body = Node("Player", world.transform, PlayerSpawn);
            CharacterController controller = body.AddComponent<CharacterController>();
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
            eye.tag = "MainCamera";
            Camera camera = eye.AddComponent<Camera>();
            eye.AddComponent<AudioListener>();
            view = Wire(Add<CameraController>(eye), "session", session, "input", input);
            player = Wire(body.AddComponent<PlayerController>(), "session", session, "input", input, "firstPersonCamera", view, "visual", visual);
            Set(view, "player", player);
            interactor = Wire(body.AddComponent<PlayerInteractor>(), "session", session, "input", input, "view", camera);
        }

        void Garland()
        {
            GameObject strand = Node("Garland", world.transform, GarlandCenter);
            garland = strand.AddComponent<GarlandController>();
            var bulbs = new Renderer[25];
            for (int i = 0; i < bulbs.Length; i++)
            {
                float x = (i - 12) * 0.05f;
                GameObject bulb = Node("Bulb " + (i + 1), strand.transform, new Vector3(x, -0.04f * Mathf.Cos(x * 2.6f), 0));
                bulb.transform.localScale = Vector3.one * 0.018f;
                bulbs[i] = bulb.AddComponent<MeshRenderer>();
            }
            Wire(garland, "session", session, "bulbs", bulbs);
            attackPoint = Node("Garland approach", world.transform, new Vector3(0, 0, 1.55f)).transform;
        }

        Transform attackPoint;

        void Cat()
        {
            catRoot.transform.position = CatSpawn;
            catRoot.transform.rotation = Quaternion.LookRotation(Vector3.forward);
            NavMeshAgent agent = catRoot.AddComponent<NavMeshAgent>();
            agent.radius = 0.1f;
            agent.height = 0.46f;
            agent.speed = 0.65f;
            agent.angularSpeed = 360;
            agent.stoppingDistance = 0.05f;
            Transform visual = Node("Body", catRoot.transform, new Vector3(0, 0.14f, 0)).transform;
            visual.localScale = new Vector3(0.16f, 0.28f, 0.42f);
            visual.gameObject.AddComponent<MeshRenderer>();
            Wire(Add<CatPerception>(catRoot), "player", player);
            cat = Wire(Add<CatController>(catRoot), "session", session, "player", player, "garland", garland,
                "attackPoint", attackPoint, "visual", visual);
        }

        void Hud()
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
            Image suspicionFill = Image(Fill("Fill", suspicion), new Color(1, 0.5f, 0.2f));
            RectTransform overlay = Fill("Overlay", ui);
            Text overlayTitle = Label("Title", overlay, "", 48, new Vector2(0.5f, 0.6f), Vector2.zero, new Vector2(900, 80));
            Text overlayBody = Label("Body", overlay, "", 28, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(900, 80));
            Button primary = Button("Primary", overlay, "Начать", new Vector2(0.5f, 0.35f), Vector2.zero, new Vector2(320, 70));
            // The scene's own event wiring: GameHUD adds no listener to its primary button, which starts the room.
            primary.onClick.AddListener(session.StartGame);
            Button restart = Button("Restart", overlay, "Заново", new Vector2(0.5f, 0.25f), Vector2.zero, new Vector2(320, 70));
            Wire(Add<GameHUD>(hudCanvas.gameObject), "session", session, "interactor", interactor, "timer", timer, "health", health,
                "catState", catState, "detection", detection, "warning", warning, "prompt", prompt, "toyStatus", toyStatus,
                "suspicionFill", suspicionFill, "reticle", reticle, "overlay", overlay.gameObject, "overlayTitle", overlayTitle,
                "overlayBody", overlayBody, "primaryLabel", primary.GetComponentInChildren<Text>(), "primaryButton", primary,
                "restartButton", restart);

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

        void Flow()
        {
            flow = menuRoot.AddComponent<RoomComicFlow>();
            flow.session = session;
            flow.hud = hudCanvas;
            flow.hudRaycaster = hudCanvas.GetComponent<GraphicRaycaster>();
            flow.gameplayInput = input;
            flow.menu = menu;
            flow.sequence = sequence;
            flow.plan = plan;
            LevelSceneRouter router = Node("Level router", core.transform).AddComponent<LevelSceneRouter>();
            router.levelId = 1;
            router.flow = flow;
        }

        /// <summary>Hands the lists that the parts filled to the objects that iterate them.</summary>
        void Finish()
        {
            Wire(session, "levelDuration", 300f, "director", director, "pauseMenu", menu, "input", input, "player", player,
                "interactor", interactor, "cat", cat, "garland", garland, "distractions", distractions.ToArray());
            Wire(director, "session", session, "triggers", triggers.ToArray(), "resetObjects", resets.ToArray());
            Set(cat, "distractions", distractions.ToArray());
        }
    }
}
