/*
 * Builds the menu canvas under menuRoot: a dimmed full-screen surface holding one child page each
 * for main, level choice, settings, controls, pause, result and credits. Every page comes from
 * Page, so it starts inactive, and none of them is activated here. Every button made by Bind,
 * Column or LevelButton adds a ButtonBinding to the shared bindings list. Page objects, value
 * labels and widgets go into the View fields as they are built. Once the whole view is filled, it
 * is handed to a new CozyMenuController together with session, settings and previewCamera.
 */
using System.Collections.Generic;
using SeldeTor.Localization;
using SeldeTor.Presentation;
using UnityEngine;
using UnityEngine.UI;
using static SeldeTor.Scenes.SceneKit;
using Command = SeldeTor.Presentation.CozyMenuController.Command;

namespace SeldeTor.Scenes
{
    /// <summary>The menu canvas: every page of CozyMenuController's View and a binding for every button.</summary>
    public abstract partial class Level
    {
        /// <summary>
        /// Shown as one block on the Controls page; the newline splits it into two rows inside a
        /// 1500 × 200 label.
        /// </summary>
        const string Controls = "WASD — движение    Мышь — обзор    Space — прыжок / выступ    Ctrl — присесть\nShift — бег    E — предмет    Esc — пауза";
        const string CreditsText =
            "Toon Cat FREE — Omabuarts Studio\nCreative Commons Attribution 4.0 (CC BY 4.0).\nМодель также доступна через Objaverse — Allen Institute for AI.\nИзменены масштаб, ориентация, материалы и анимации.\n\n" +
            "Окружение: Kay Lousberg — KayKit Furniture Bits / Holiday Bits (CC0).\nПредметы: Kenney — Toy Car / Castle / Furniture / Food Kit (CC0).\n\n" +
            "Звуки предметов: предоставленная пользователем подборка Zvukogram.\nМузыка: Claude Debussy — The Little Shepherd; запись предоставлена пользователем.\nМяуканье: OpenGameArt (CC0). Шаги и дополнительные звуки: Kenney (CC0).\n\n" +
            "Комиксы и фотографии предоставлены пользователем.\nШрифты: Cormorant — Christian Thalmann; Noto Sans — The Noto Project.\nЛицензия шрифтов: SIL Open Font License 1.1.";

        /// <summary>
        /// Filled in creation order by every button helper, then copied into View.buttons at the
        /// end of Menu; the list itself is never cleared.
        /// </summary>
        protected readonly List<CozyMenuController.ButtonBinding> bindings = new List<CozyMenuController.ButtonBinding>();
        protected CozyMenuController.View menuView;
        protected ScrollRect creditsScroll;
        protected Text creditsText;

        protected static readonly Vector2 Center = new Vector2(0.5f, 0.5f);

        protected void Menu()
        {
            Canvas canvas = Canvas("Menu canvas", menuRoot.transform, 100);
            EventSystem(menuRoot.transform);
            RectTransform surface = Fill("Surface", canvas.transform);
            // An alpha of 0.55 leaves the scene visible behind the dark tint.
            Image(surface, new Color(0.06f, 0.05f, 0.05f, 0.55f));
            // Kept in the menuView field as well as the local, so other code in the class can
            // reach the built pages.
            var view = menuView = new CozyMenuController.View { surface = surface.gameObject };

            RectTransform main = Page(surface, "Main");
            Label("Title", main, "НЕ ДАЙ\nПОГАСНУТЬ", 72, Center, new Vector2(0, 300), new Vector2(900, 200));
            Label("Subtitle", main, "Тихий вечер в гостиной", 30, Center, new Vector2(0, 170), new Vector2(900, 50));
            // Column stacks the buttons 90 apart downward from top 60, so they sit at y 60, -30,
            // -120, -210 and -300.
            Column(main, 60, ("Играть", Command.Play), ("Настройки", Command.Settings), ("Управление", Command.Controls),
                ("Авторы", Command.Credits), ("Выход", Command.Quit));
            view.main = main.gameObject;

            RectTransform levels = Page(surface, "Levels");
            Label("Title", levels, "Выбор уровня", 56, Center, new Vector2(0, 320), new Vector2(900, 90));
            // The lock image is added hidden, low on the Levels page at y -600, and nothing here
            // shows it.
            Image template = Image(Place("Individual PSD lock", levels, Center, new Vector2(0, -600), new Vector2(48, 48)), Color.white, Sprite("Lock", 48, 48));
            template.gameObject.SetActive(false);
            // The three paw buttons are 340 wide and sit at x -420, 0 and 420, which leaves an
            // 80-unit gap between neighbours.
            LevelButton(levels, -420, "0", "Обучение", Command.EnterTutorial);
            LevelButton(levels, 0, "1", "Гостиная", Command.EnterLivingRoom);
            LevelButton(levels, 420, "2", "Кошачья помощь", Command.EnterCatHelper);
            Bind(levels, "Назад", Command.Back, new Vector2(0, -340));
            view.levels = levels.gameObject;

            RectTransform page = Page(surface, "Settings");
            Label("Title", page, "Настройки", 56, Center, new Vector2(0, 400), new Vector2(900, 90));
            // Each row's slider goes to its View field and its value label comes back through out;
            // the rows step down 60 from y 300 to y 120.
            view.master = Setting(page, "Master", "Общая громкость", 300, out view.masterValue);
            view.music = Setting(page, "Music", "Музыка", 240, out view.musicValue);
            view.effects = Setting(page, "Effects", "Звуки", 180, out view.effectsValue);
            view.sensitivity = Setting(page, "Sensitivity", "Чувствительность мыши", 120, out view.sensitivityValue);
            // Raises the slider's lowest value to 0.01, so the sensitivity can never be set to
            // zero.
            view.sensitivity.minValue = 0.01f;
            view.invertY = Toggle("InvertY", page, "Инверсия по вертикали", Center, new Vector2(120, 60));
            view.fullscreen = Toggle("Fullscreen", page, "Полный экран", Center, new Vector2(120, 0));
            Label("Quality label", page, "Качество изображения", 26, Center, new Vector2(-300, -60), new Vector2(420, 44));
            view.quality = Dropdown("Quality", page, Center, new Vector2(120, -60));
            Label("Resolution label", page, "Разрешение", 26, Center, new Vector2(-300, -120), new Vector2(420, 44));
            view.resolution = Dropdown("Resolution", page, Center, new Vector2(120, -120));
            // Starts with empty text; this method never writes to it.
            view.displayStatus = Label("Display status", page, "", 22, Center, new Vector2(0, -180), new Vector2(900, 40));
            Label("Language label", page, "Язык", 26, Center, new Vector2(-300, -240), new Vector2(420, 44));
            // This dropdown is not stored in the view; the LanguageSelector added to it owns its
            // behaviour.
            Dropdown("Language", page, Center, new Vector2(120, -240)).gameObject.AddComponent<LanguageSelector>();
            Bind(page, "Назад", Command.Back, new Vector2(0, -400));
            view.settings = page.gameObject;

            RectTransform controls = Page(surface, "Controls");
            Label("Title", controls, "Управление", 56, Center, new Vector2(0, 320), new Vector2(900, 90));
            Label("Keys", controls, Controls, 26, Center, new Vector2(0, 60), new Vector2(1500, 200));
            Bind(controls, "Назад", Command.Back, new Vector2(0, -340));
            view.controls = controls.gameObject;

            RectTransform pause = Page(surface, "Pause");
            Label("Title", pause, "Пауза", 56, Center, new Vector2(0, 300), new Vector2(900, 90));
            // With top 120 and a 90 step, the four pause buttons sit at y 120, 30, -60 and -150.
            Column(pause, 120, ("Продолжить", Command.Resume), ("Настройки", Command.Settings), ("Заново", Command.Restart),
                ("В главное меню", Command.MainMenu));
            view.pause = pause.gameObject;

            RectTransform result = Page(surface, "Result");
            // Title and body are created empty and kept in the view so that the result can be
            // written into them later.
            view.resultTitle = Label("Result title", result, "", 56, Center, new Vector2(0, 260), new Vector2(1200, 90));
            view.resultBody = Label("Result body", result, "", 30, Center, new Vector2(0, 160), new Vector2(1200, 60));
            // The two buttons sit at y 0 and -90, below the body at 160.
            Column(result, 0, ("Сыграть снова", Command.Restart), ("В главное меню", Command.MainMenu));
            view.result = result.gameObject;

            RectTransform credits = Page(surface, "Credits");
            Label("Title", credits, "Авторы", 56, Center, new Vector2(0, 420), new Vector2(900, 90));
            RectTransform viewport = Place("Scroll", credits, Center, new Vector2(0, 120), new Vector2(1500, 460));
            // The ScrollRect sits on the viewport itself and scrolls only vertically.
            creditsScroll = viewport.gameObject.AddComponent<ScrollRect>();
            creditsScroll.horizontal = false;
            creditsScroll.viewport = viewport;
            // Anchors (0,1)–(1,1) with a top pivot pin the content to the viewport's top edge and
            // stretch it to the viewport's width; its 460 height matches the 460-high viewport.
            creditsScroll.content = Rect("Content", viewport, new Vector2(0, 1), Vector2.one);
            creditsScroll.content.pivot = new Vector2(0.5f, 1);
            creditsScroll.content.sizeDelta = new Vector2(0, 460);
            // The credits text fills the content rect and is anchored upper centre, so it starts
            // at the top of the scroll area.
            creditsText = Text(Fill("Text", creditsScroll.content), CreditsText, 22, TextAnchor.UpperCenter);
            Bind(credits, "Модель и автор на Sketchfab", Command.ModelCredit, new Vector2(-440, -200));
            Bind(credits, "Лицензия CC BY 4.0", Command.ModelLicence, new Vector2(0, -200));
            Bind(credits, "Звуки", Command.SoundCredit, new Vector2(440, -200));
            Bind(credits, "Назад", Command.Back, new Vector2(0, -400));
            view.credits = credits.gameObject;

            // A snapshot of the bindings: the buttons must all be bound before this line, because
            // a binding added afterwards would be missing from the view.
            view.buttons = bindings.ToArray();
            // The controller is added last, so it receives a view whose pages and bindings are all
            // in place.
            menu = canvas.gameObject.AddComponent<CozyMenuController>();
            menu.Configure(session, settings, previewCamera, view);
        }

        static RectTransform Page(Transform surface, string name)
        {
            // Page fills the surface and is switched off, so that no page shows until the
            // controller activates one.
            RectTransform page = Fill(name, surface);
            page.gameObject.SetActive(false);
            return page;
        }

        void Column(Transform page, float top, params (string label, Command command)[] buttons)
        {
            // For button i, y = top - 90·i; for example, with top 0 the result buttons land at 0
            // and -90.
            for (int i = 0; i < buttons.Length; i++) Bind(page, buttons[i].label, buttons[i].command, new Vector2(0, top - i * 90));
        }

        Button Bind(Transform page, string label, Command command, Vector2 position)
        {
            // Every bound button is 420 × 70 and centre-anchored; its label text also becomes its
            // object name.
            Button button = Button(label, page, label, Center, position, new Vector2(420, 70));
            bindings.Add(new CozyMenuController.ButtonBinding { button = button, command = command });
            return button;
        }

        /// <summary>A level's paw button with the children RefreshLevelLocks shows and hides by name.</summary>
        void LevelButton(Transform page, float x, string number, string title, Command command)
        {
            // The paw image itself is the button, so the binding is added directly instead of
            // going through Bind, which would make a separate button. The number label sits 30 up
            // and the title 120 down inside the 340 square.
            RectTransform rect = Place("Level " + number, page, Center, new Vector2(x, 40), new Vector2(340, 340));
            Image(rect, new Color(0.2f, 0.16f, 0.13f, 0.9f), Sprite("Paw", 340, 340));
            Button button = rect.gameObject.AddComponent<Button>();
            Label("Level number inside paw", rect, number, 96, Center, new Vector2(0, 30), new Vector2(200, 140));
            Label("Label", rect, title, 30, Center, new Vector2(0, -120), new Vector2(320, 50));
            bindings.Add(new CozyMenuController.ButtonBinding { button = button, command = command });
        }

        Slider Setting(Transform page, string name, string label, float y, out Text value)
        {
            // Each setting row shares one y: the name label at x -300, the slider at 120 and the
            // value label at 420.
            Label(name + " label", page, label, 26, Center, new Vector2(-300, y), new Vector2(420, 44));
            value = Label(name + " value", page, "", 26, Center, new Vector2(420, y), new Vector2(120, 44));
            return Slider(name, page, Center, new Vector2(120, y));
        }
    }
}
