/*
 * Adds the living room's presentation once the session, menu, HUD and props exist; Presentation
 * runs Comic, Sounds and Dressing in that order. Comic assigns sequence, which Flow later reads.
 * Sounds looks up the ball and the record player under world, so the props must already be built.
 * Dressing decorates the menu's pages, credits and buttons and both canvases. Lookups pass true to
 * GetComponentInChildren because the roots stay inactive until End.
 */
using System.Linq;
using SeldeTor.Presentation;
using UnityEngine;
using UnityEngine.UI;
using static SeldeTor.Scenes.SceneKit;

namespace SeldeTor.Scenes
{
    /// <summary>What the player sees and hears around the round: the comic, the audio and the menu's and HUD's dressing.</summary>
    public sealed partial class LivingRoom
    {
        void Presentation()
        {
            Comic();
            Sounds();
            Dressing();
        }

        /// <summary>The comic's modal over everything but the plan: a click shield, the safe area, a page of four panels, the hint and the dots.</summary>
        void Comic()
        {
            Canvas canvas = Canvas("Comic canvas", menuRoot.transform, 200);
            RectTransform modal = Fill("Comic", canvas.transform);
            // The shield is a nearly opaque image (alpha 0.96) across the whole modal.
            Image shield = Image(Fill("Input shield", modal), new Color(0.02f, 0.02f, 0.03f, 0.96f));
            RectTransform safe = Fill("Safe area", modal);
            RectTransform page = Fill("Page", safe);
            // The stage fills the page less an inset of 80 at each side, 120 below and 60 above;
            // the band below holds the hint at 40 and the dots at 84.
            RectTransform stage = Rect("Stage", page, Vector2.zero, Vector2.one, new Vector2(80, 120), new Vector2(-80, -60));
            var panels = new ComicSequenceController.PanelView[4];
            for (int i = 0; i < panels.Length; i++)
            {
                // All four panels fill the stage and overlap; each has a white backing, a
                // CanvasGroup for its fade and an Art child image.
                RectTransform root = Fill("Panel " + (i + 1), stage);
                Image(root, Color.white);
                panels[i] = new ComicSequenceController.PanelView { root = root, fade = root.gameObject.AddComponent<CanvasGroup>(), art = Image(Fill("Art", root), Color.white) };
            }
            Text hint = Label("Hint", safe, "", 24, new Vector2(0.5f, 0), new Vector2(0, 40), new Vector2(600, 40));
            RectTransform progress = Place("Progress", safe, new Vector2(0.5f, 0), new Vector2(0, 84), new Vector2(160, 10));
            // Nine dots, one per intro page (nine Intro sprites), named Dot 1 to Dot 9.
            Image[] dots = Enumerable.Range(1, 9).Select(i => Image(Place("Dot " + i, progress, Center, Vector2.zero, new Vector2(8, 8)), Color.white)).ToArray();
            sequence = canvas.gameObject.AddComponent<ComicSequenceController>();
            sequence.Configure(shield, modal.gameObject.AddComponent<CanvasGroup>(), page.gameObject.AddComponent<CanvasGroup>(), safe, stage, panels,
                hint, dots, Sprites("Intro", 9, 360, 240), Sprites("Ending", 4, 240, 320));
        }

        /// <summary>
        /// Names count from 1: Sprites("Ending", 4, 240, 320) yields Ending 1 to Ending 4.
        /// </summary>
        static Sprite[] Sprites(string name, int count, int width, int height) =>
            Enumerable.Range(1, count).Select(i => Sprite(name + " " + i, width, height)).ToArray();

        /// <summary>
        /// The soundscape and the toys' director on one object (so the director plays the toy sounds), and the menu's music
        /// with its own source, a copy of the record player's clip.
        /// </summary>
        void Sounds()
        {
            GameObject node = Node("Room audio", core.transform);
            RoomAudioDirector toys = node.AddComponent<RoomAudioDirector>();
            toys.session = session;
            toys.ball = Clip("Ball impact", 0.3f);
            toys.foodPour = Clip("Food pour", 1.2f);
            toys.effects = Source(Node("Effects", node.transform), null, false, 1);
            // The mouse and eating clips are each stored in the director and also set on their own
            // sources; the effects source starts with no clip.
            toys.mouseSource = Source(Node("Wind-up mouse", node.transform), toys.mouse = Clip("Wind-up mouse", 1.5f), true, 1);
            toys.eatingSource = Source(Node("Eating", node.transform), toys.eating = Clip("Eating", 2), true, 1);
            Wire(node.AddComponent<ProductionSoundscape>(), "session", session, "footsteps", new[] { Clip("Step 1", 0.4f), Clip("Step 2", 0.4f) },
                "softImpact", Clip("Soft impact", 0.3f), "click", Clip("Click", 0.1f), "garlandSnap", Clip("Garland snap", 0.6f),
                "meow", Clip("Meow", 0.8f), "foodMeow", Clip("Food meow", 0.9f), "purr", Clip("Purr", 2));
            // Requires Toys to have built the ball; true includes inactive objects. The impact
            // audio goes on the ball's Rigidbody object.
            BallDistraction ball = world.GetComponentInChildren<BallDistraction>(true);
            Wire(ball.GetComponentInChildren<Rigidbody>(true).gameObject.AddComponent<RoomBallImpactAudio>(), "ball", ball, "audioDirector", toys);
            // The music gets a fresh AudioSource on the menu object and the record player found
            // under world.
            menu.gameObject.AddComponent<PawMenuMusic>().Configure(session, menu, settings, world.GetComponentInChildren<RoomTurntable>(true), menu.gameObject.AddComponent<AudioSource>());
        }

        /// <summary>The menu's lights, wash, 1080p layout, credits scroll, button corners and captions, and the ornaments.</summary>
        void Dressing()
        {
            RectTransform canvas = (RectTransform)menu.transform;
            RectTransform lights = Fill("Menu lights", canvas);
            // As the first sibling, the lights draw behind the rest of the menu.
            lights.SetAsFirstSibling();
            // Three strips across the top 7 % of the menu: i = 1 spans x from 1/3 to 2/3 and y
            // from 0.93 to 1.
            Image[] groups = Enumerable.Range(0, 3).Select(i => Image(Rect("Lights " + (i + 1), lights, new Vector2(i / 3f, 0.93f), new Vector2((i + 1) / 3f, 1)), Color.white)).ToArray();
            // Decorative, so clicks pass through to the buttons.
            foreach (Image group in groups) group.raycastTarget = false;
            menu.gameObject.AddComponent<PawMenuBackground>().Configure(menu, lights.gameObject, canvas, groups);
            GameObject[] pages = { menuView.main, menuView.levels, menuView.settings, menuView.controls, menuView.pause, menuView.result, menuView.credits };
            menu.gameObject.AddComponent<PawMenuLayout>().Configure(canvas, pages.Select(p => (RectTransform)p.transform).ToArray());
            // The wash goes first under the menu surface so it draws behind the surface's other
            // children.
            RectTransform wash = Fill("Wash", menuView.surface.transform);
            wash.SetAsFirstSibling();
            wash.gameObject.AddComponent<PawMenuWash>();
            creditsScroll.gameObject.AddComponent<PawMenuScrollFit>().Configure(creditsScroll, creditsText);
            foreach (CozyMenuController.ButtonBinding binding in bindings)
            {
                Button button = binding.button;
                RectTransform frame = Fill("Corners", button.transform);
                var corners = new RectTransform[4];
                for (int i = 0; i < corners.Length; i++)
                {
                    // Corner anchors go clockwise from top-left: i = 0 at (0,1), 1 at (1,1), 2 at
                    // (1,0), 3 at (0,0).
                    corners[i] = Place("Corner " + (i + 1), frame, new Vector2(i == 1 || i == 2 ? 1 : 0, i < 2 ? 1 : 0), Vector2.zero, new Vector2(14, 14));
                    Image(corners[i], new Color(1, 0.84f, 0.52f)).raycastTarget = false;
                }
                button.gameObject.AddComponent<PawButtonHover>().Configure(button, frame.gameObject.AddComponent<CanvasGroup>(), corners);
                PawCaptionFit fit = button.gameObject.AddComponent<PawCaptionFit>();
                // Each button needs a child named Label holding a Text; the caption's current font
                // size becomes maximumSize.
                fit.caption = button.transform.Find("Label").GetComponent<Text>();
                fit.maximumSize = fit.caption.fontSize;
            }
            Ornament(hudCanvas.transform, RoomHudStyle.Ornament.Hud);
            Ornament(menuView.main.transform, RoomHudStyle.Ornament.Menu);
        }

        static void Ornament(Transform parent, RoomHudStyle.Ornament kind)
        {
            // Each ornament fills its parent and takes no clicks.
            RoomHudStyle ornament = Fill("Ornament", parent).gameObject.AddComponent<RoomHudStyle>();
            ornament.Kind = kind;
            ornament.raycastTarget = false;
        }
    }
}
