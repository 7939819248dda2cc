/*
 * Maps Russian interface, hint and credit strings to English through one shared static table, and
 * folds several older spellings of the game's title into one current title. NormalizeTitle stands
 * alone and reads nothing from the table. The two agree only in that the Russian title keys in
 * English translate to the same text as GameTitle, so a title that is normalized and one that is
 * translated come out identical. The only shared state is the English dictionary, built once
 * during type initialization and read by exact ordinal key. The runtime finishes that
 * initialization before the first read, so callers need no call order of their own.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace SeldeTor.Localization
{
    /// <summary>
    /// Being static, the class has no instances and no per-object state, and every member is
    /// reached through the type name. The readonly on English fixes only the field reference: a
    /// Dictionary stays writable, so an Add, Remove or indexer write from any caller changes the
    /// one table that every reader sees.
    /// </summary>
    public static class LocalizationCatalog
    {
        /// <summary>
        /// As a const, this text is copied into each call site when that code is compiled, so code
        /// in another assembly keeps the old text until it is rebuilt. It is the English title and
        /// only ever appears in English as a value, never as a key. So TryGetValue("VASYA THE CAT")
        /// on English finds nothing, and a lookup of an already-normalized title has to fall back
        /// to the string itself.
        /// </summary>
        public const string GameTitle = "VASYA THE CAT";

        /// <summary>
        /// Every recognized form, the Russian ones included, becomes the English GameTitle, so the
        /// result does not follow the selected language. A null argument never equals any of these
        /// non-null literals, so it falls through and comes back as null. An empty string likewise
        /// comes back unchanged. Matching is literal, so near misses pass straight through: "НЕ
        /// ДАЙ\r\nПОГАСНУТЬ" with a Windows line ending, two spaces between the words, or a
        /// trailing space all differ from every literal. Worked example: "SELDETOR" becomes "VASYA
        /// THE CAT", while "SELDETOR " with a trailing space is returned as given.
        /// </summary>
        public static string NormalizeTitle(string value)
        {
            // Each test is an exact, case-sensitive == comparison. "SELDETOR" and "SeldeTor"
            // both match, but any other casing, such as "seldetor", is returned
            // unchanged. The two Russian forms differ only by the "\n" line break, so a title laid
            // out over two lines is caught as well as the one-line form. Comparing against
            // GameTitle makes the method idempotent: normalizing the current title returns it as
            // is.
            if (value == "НЕ ДАЙ ПОГАСНУТЬ" || value == "НЕ ДАЙ\nПОГАСНУТЬ" || value == "SELDETOR" || value == "SeldeTor" || value == GameTitle)
                return GameTitle;
            // The unmatched argument itself is returned. Comparing the result with the argument
            // therefore shows whether a rewrite happened, with one exception: an argument already
            // equal to GameTitle also matches above and returns equal text, so equality alone
            // cannot tell "was already current" from "left alone".
            return value;
        }

        /// <summary>
        /// StringComparer.Ordinal makes each lookup a case-sensitive, culture-independent,
        /// character-by-character match. "Уровень 1" and "УРОВЕНЬ 1" are separate keys, and "Елк"
        /// misses "Ёлк". Embedded "\n" and trailing "\n\n" are part of a key, so text must reach
        /// the lookup exactly as written here. The indexer-style initializer assigns rather than
        /// adds, so a repeated key would silently keep its last value. Several keys share one value
        /// ("Заново", "Начать заново" and "Перезапустить" all give "Restart"), so the table cannot
        /// be inverted to recover the Russian. Credit blocks keep their trailing "\n\n" in both key
        /// and value, so blocks joined end to end stay spaced.
        /// </summary>
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>(StringComparer.Ordinal) {
            ["Играет с машинкой"] = "Playing with the toy car",
            ["Выйти из машинки"] = "Exit the toy car",
            ["Отпустить край"] = "Let go of the edge",
            ["Убрать указку"] = "Put away the laser",
            ["Достать указку"] = "Take out the laser",
            ["Игрушечный замок"] = "Toy castle",
            ["КОТ СНОВА ИНТЕРЕСУЕТСЯ ГИРЛЯНДОЙ!"] = "THE CAT IS INTERESTED IN THE GARLAND AGAIN!",
            ["недоступно"] = "unavailable",
            ["КОТ ОСТАНОВИЛ МАШИНКУ ЛАПОЙ — МОЖНО ВЫСКОЧИТЬ!"] = "THE CAT STOPPED THE CAR WITH A PAW — JUMP OUT!",
            ["Пошуршать изнутри"] = "Rustle from inside",
            ["Открыть коробку"] = "Open the box",
            ["Раскачать перья"] = "Swing the feathers",
            ["Столкнуть клубок"] = "Push the yarn ball",
            ["Открыть штору"] = "Open the curtain",
            ["Остановить пылесос"] = "Stop the vacuum",
            ["Включить пылесос"] = "Start the vacuum",
            ["Включить рыбок"] = "Turn on the fish",
            ["Раскачать кисточку"] = "Swing the tassel",
            ["Приоткрыть кран"] = "Turn on the tap",
            ["Раскрутить волчок"] = "Spin the top",
            ["ЛКМ / Space — дальше"] = "LMB / Space — next",
            ["Гирлянда спасена"] = "Garland saved",
            ["Кот тебя нашёл"] = "The cat found you",
            ["Свет погас"] = "The lights went out",
            ["Хозяин вернулся. Тихий вечер продолжается."] = "The owner is home. A quiet evening continues.",
            ["Попробуем ещё раз?"] = "Try again?",
            ["Экономное"] = "Low",
            ["Высокое"] = "High",
            ["Полный экран"] = "Fullscreen",
            ["Окно"] = "Windowed",
            ["Режим гирлянды"] = "Garland mode",
            ["Сменить свет"] = "Change the lights",
            ["Начать"] = "Start",
            ["Авторы / Credits"] = "Credits",
            ["НЕ ДАЙ ПОГАСНУТЬ — АВТОРЫ"] = "VASYA THE CAT — CREDITS",
            ["Модель и автор на Sketchfab"] = "Model and creator on Sketchfab",
            ["Лицензия CC BY 4.0"] = "CC BY 4.0 licence",
            ["Публичная CC-копия того же UID: Allen Institute for AI / Objaverse.\nИзменения: нормализация масштаба и осей, материалы URP, новые костные анимации. Исходный авторский ZIP не получен."] = "A public CC copy of the same UID: Allen Institute for AI / Objaverse.\nChanges: normalized scale and axes, URP materials and new skeletal animations. The creator's original ZIP was not obtained.",
            ["Окружение: Kay Lousberg — KayKit Furniture Bits / Holiday Bits (CC0).\nПредметы: Kenney — Toy Car / Castle / Furniture / Food Kit (CC0).\nЗвуки предметов: подборка пользователя, Zvukogram (ссылки в RoomRefreshRequest).\nМузыка: Claude Debussy — The Little Shepherd, предоставленный пользователем файл.\nМяуканье: OpenGameArt (CC0); шаги: Kenney (CC0).\nФотографии кота: пользователь. Шрифты: Cormorant/Noto Sans (OFL)."] = "Environment: Kay Lousberg — KayKit Furniture Bits / Holiday Bits (CC0).\nProps: Kenney — Toy Car / Castle / Furniture / Food Kit (CC0).\nProp sounds: user-provided selection, Zvukogram (links in RoomRefreshRequest).\nMusic: Claude Debussy — Le Petit Berger, user-provided recording.\nMeows: OpenGameArt (CC0); footsteps: Kenney (CC0).\nCat photos: provided by the user. Fonts: Comfortaa (OFL); earlier assets include Cormorant/Noto Sans (OFL).",
            ["Закрыть"] = "Close",
            ["Банка кошачьей мяты"] = "Catnip jar",
            ["Столкнуть банку"] = "Push the jar",
            ["Открыть банку"] = "Open the jar",
            ["Дверь в прихожую"] = "Hallway door",
            ["Закрыть дверь"] = "Close the door",
            ["Открыть дверь"] = "Open the door",
            ["Край мебели"] = "Furniture edge",
            ["Ухватиться"] = "Grab the edge",
            ["Виниловый проигрыватель"] = "Record player",
            ["Приостановить пластинку"] = "Pause the record",
            ["Включить пластинку"] = "Play the record",
            ["Назад"] = "Back",
            ["Продолжить"] = "Continue",
            ["В меню"] = "Main menu",
            ["Кот заинтересовался гирляндой. Скоро он попытается к ней подобраться."] = "The cat is interested in the garland. It will soon try to get closer.",
            ["Кот готовится прыгнуть! Самое время его отвлечь."] = "The cat is about to jump! Now is the time to distract it.",
            ["Кот атакует гирлянду! Она может потерять одну жизнь."] = "The cat is attacking the garland! The garland may lose one life.",
            ["Кот занят игрушкой. Пока он играет, гирлянда в безопасности."] = "The cat is busy with a toy. The garland is safe while it plays.",
            ["Кот заметил тебя! Быстро спрячься, иначе он тебя поймает."] = "The cat spotted you! Hide quickly, or it will catch you.",
            ["Твоя задача — сохранить гирлянду до возвращения хозяина. Но коту очень хочется с ней поиграть!"] = "Your goal is to keep the garland lit until the owner returns. But the cat really wants to play with it!",
            ["Твоя задача — сохранить гирлянду до возвращения хозяина. Но коту очень хочется с ней поиграть!\n\nCtrl — присесть.\nShift — бег.\nShift + Пробел — прыгнуть дальше."] = "Your goal is to keep the garland lit until the owner returns. But the cat really wants to play with it!\n\nCtrl — crouch.\nShift — run.\nShift + Space — jump farther.",
            ["Если долго не отвлекать кота, он нападёт на гирлянду. Не дай ей погаснуть!"] = "If you leave the cat alone for too long, it will attack the garland. Keep the lights on!",
            ["Здесь показана прочность гирлянды. Если все жизни закончатся — ты проиграешь!"] = "This shows the garland's health. If you lose all its lives, you lose!",
            ["Следи за состоянием кота!"] = "Watch the cat's state!",
            ["Коты обожают лазер! Зажми левую кнопку мыши и направь красную точку на пол, чтобы отвлечь кота."] = "Cats love lasers! Hold the left mouse button and aim the red dot at the floor to distract the cat.",
            ["Отлично! Пока кот занят игрушкой, он не трогает гирлянду. Но рано или поздно ему надоест!"] = "Great! The cat leaves the garland alone while it plays. But sooner or later, it will get bored!",
            ["Кот может не только мешать, но и помогать! Попробуй заманить его лазером к книге."] = "The cat can help as well as cause trouble! Try luring it towards the book with the laser.",
            ["Наведи красную точку в центр отмеченного круга на полу рядом с книгой и удерживай луч. Кот подойдёт и толкнёт книгу лапой."] = "Aim the red dot at the centre of the marked floor circle beside the book and hold the beam. The cat will approach and push the book with its paw.",
            ["Свети в центр круга на полу рядом с книгой и удерживай луч"] = "Aim at the centre of the floor circle beside the book and hold the beam",
            ["Получилось! Кот сам открыл тебе дорогу. Иногда его поведение можно использовать в своих интересах!"] = "You did it! The cat opened the way for you. Sometimes you can use its mischief to your advantage!",
            ["Обучение завершено! Теперь ты знаешь, как отвлекать кота и использовать его проделки. Пора спасать гирлянду!"] = "Tutorial complete! Now you know how to distract the cat and use its mischief. Time to save the garland!",
            ["Начать игру"] = "Start game",
            ["Теперь прячься от кота"] = "Now hide from the cat",
            ["Ты спрятался!"] = "You escaped!",
            ["Кот отстал!"] = "The cat gave up!",
            ["Кот снова занялся гирляндой. Первый уровень открыт! Можешь вернуться в меню или дойти до выхода."] = "The cat is interested in the garland again. Level 1 is unlocked! You can return to the menu or reach the exit.",
            ["Кот тебя заметил! Закрой подсказку и спрячься. С каждой погоней он сдаётся быстрее. Но если слишком часто его дразнить, он перестанет отвлекаться и займётся только гирляндой."] = "The cat spotted you! Close this hint and hide. It gives up sooner with each chase. Tease it too often, though, and it will ignore distractions and focus only on the garland.",
            ["Кот потерял тебя и снова заинтересовался гирляндой. Теперь доберись до выхода."] = "The cat lost you and turned back to the garland. Now reach the exit.",
            ["Кот потерял тебя и снова заинтересовался гирляндой. Первый уровень открыт! Можешь вернуться в меню или дойти до выхода."] = "The cat lost you and turned back to the garland. Level 1 is unlocked! You can return to the menu or reach the exit.",
            ["Кот тебя заметил! Как только закроешь подсказку, он бросится в погоню. Спрячься в коробке и затаись, чтобы он потерял тебя."] = "The cat spotted you! As soon as you close this hint, it will start chasing you. Hide in a box and stay quiet until it loses you.",
            ["Теперь кот может тебя заметить или услышать. Если он начнёт погоню — спрячься в коробке. Пока ты читаешь эту подсказку, игра стоит на паузе."] = "The cat can now see or hear you. If it starts chasing you, hide in a box. The game is paused while you read this tip.",
            ["Таймер"] = "Timer",
            ["На игровых уровнях нужно продержаться 3 минуты. Таймер показывает, сколько осталось до возвращения хозяина. В обучении время не ограничено."] = "In the main levels, survive for 3 minutes. The timer shows how long until the owner returns. There is no time limit in the tutorial.",
            ["НЕ ДАЙ\nПОГАСНУТЬ"] = "VASYA THE CAT",
            ["Тихий вечер в гостиной"] = "A quiet evening in the living room",
            ["Играть"] = "Play",
            ["Настройки"] = "Settings",
            ["Управление"] = "Controls",
            ["Выход"] = "Quit",
            ["Авторы"] = "Credits",
            ["Выбор уровня"] = "Select level",
            ["УРОВЕНЬ 1"] = "LEVEL 1",
            ["Гостиная"] = "Living room",
            ["Сохрани свет до возвращения хозяина."] = "Keep the lights on until the owner returns.",
            ["Общая громкость"] = "Master volume",
            ["Музыка"] = "Music",
            ["Звуки"] = "Sound effects",
            ["Чувствительность мыши"] = "Mouse sensitivity",
            ["Инверсия по вертикали"] = "Invert vertical look",
            ["Качество изображения"] = "Graphics quality",
            ["Разрешение"] = "Resolution",
            ["Мышь"] = "Mouse",
            ["ЛКМ"] = "LMB",
            ["Движение · газ и руль в машинке"] = "Move · accelerate and steer the toy car",
            ["WASD — движение    Мышь — обзор    Space — прыжок / выступ    Ctrl — присесть\nShift — бег    E — предмет    Esc — пауза"] = "WASD — move    Mouse — look    Space — jump / climb    Ctrl — crouch\nShift — run    E — interact    Esc — pause",
            ["Обзор"] = "Look around",
            ["Прыжок · удерживай для высокого прыжка"] = "Jump · hold for a higher jump",
            ["Бег"] = "Run",
            ["Присесть"] = "Crouch",
            ["Предмет · край мебели · выйти из машинки"] = "Interact · grab an edge · exit the toy car",
            ["Луч указки"] = "Laser beam",
            ["Пауза"] = "Pause",
            ["В главное меню"] = "Main menu",
            ["Сыграть снова"] = "Play again",
            ["Toon Cat FREE — Omabuarts Studio\nCreative Commons Attribution 4.0 (CC BY 4.0).\nМодель также доступна через Objaverse — Allen Institute for AI.\nИзменены масштаб, ориентация, материалы и анимации.\n\n"] = "Toon Cat FREE — Omabuarts Studio\nCreative Commons Attribution 4.0 (CC BY 4.0).\nThe model is also available through Objaverse — Allen Institute for AI.\nScale, orientation, materials and animations were modified.\n\n",
            ["Окружение: Kay Lousberg — KayKit Furniture Bits / Holiday Bits (CC0).\nПредметы: Kenney — Toy Car / Castle / Furniture / Food Kit (CC0).\n\n"] = "Environment: Kay Lousberg — KayKit Furniture Bits / Holiday Bits (CC0).\nProps: Kenney — Toy Car / Castle / Furniture / Food Kit (CC0).\n\n",
            ["Звуки предметов: предоставленная пользователем подборка Zvukogram.\nМузыка: Claude Debussy — The Little Shepherd; запись предоставлена пользователем.\nМяуканье: OpenGameArt (CC0). Шаги и дополнительные звуки: Kenney (CC0).\n\n"] = "Prop sounds: user-provided Zvukogram selection.\nMusic: Claude Debussy — Le Petit Berger; recording provided by the user.\nMeows: OpenGameArt (CC0). Footsteps and additional sounds: Kenney (CC0).\n\n",
            ["Комиксы и фотографии предоставлены пользователем.\nШрифты: Cormorant — Christian Thalmann; Noto Sans — The Noto Project.\nЛицензия шрифтов: SIL Open Font License 1.1."] = "Comics and photos were provided by the user.\nInterface font: Comfortaa — The Comfortaa Project Authors.\nEarlier fonts: Cormorant — Christian Thalmann; Noto Sans — The Noto Project.\nFont licence: SIL Open Font License 1.1.",
            ["НЕ ДАЙ ПОГАСНУТЬ"] = "VASYA THE CAT",
            ["Сыграть\nснова"] = "Play\nagain",
            ["Главное\nменю"] = "Main\nmenu",
            ["Обучение"] = "Tutorial",
            ["Детская"] = "Children's room",
            ["Заново"] = "Restart",
            ["Ёлк"] = "Tree",
            ["Гирлянда у окна"] = "Garland by the window",
            ["Край тумбы проигрывателя"] = "Record cabinet edge",
            ["Мячик"] = "Ball",
            ["Толкнуть мячик"] = "Push the ball",
            ["Машинка"] = "Toy car",
            ["Сесть за руль"] = "Drive the car",
            ["Мышка"] = "Toy mouse",
            ["Завести мышку"] = "Wind up the mouse",
            ["Ящик"] = "Drawer",
            ["Выдвинуть"] = "Pull out",
            ["Корм"] = "Cat food",
            ["Вскрыть упаковку"] = "Open the packet",
            ["Переправа"] = "Crossing",
            ["Зацепиться"] = "Grab on",
            ["Край тумбы"] = "Cabinet edge",
            ["Забраться к корму"] = "Climb up to the food",
            ["Лазер"] = "Laser pointer",
            ["Включить лазер"] = "Turn on the laser",
            ["Ножка и край стола"] = "Table leg and edge",
            ["Обивка дивана"] = "Sofa upholstery",
            ["Начать заново"] = "Restart",
            ["Кошачья мята"] = "Catnip",
            ["Клубок"] = "Yarn ball",
            ["Ручка на канате"] = "Rope handle",
            ["Спуститься"] = "Slide down",
            ["Волчок"] = "Spinning top",
            ["Окно с птицами"] = "Birdwatching window",
            ["Коробка на полке"] = "Box on the shelf",
            ["Край тумбочки"] = "Bedside table edge",
            ["Подвесные перья"] = "Hanging feathers",
            ["Кисточка шторы"] = "Curtain tassel",
            ["Робот-пылесос"] = "Robot vacuum",
            ["Кран"] = "Tap",
            ["Телевизор с рыбками"] = "TV with fish",
            ["Бумажный пакет"] = "Paper bag",
            ["Язык"] = "Language",
            ["Кошачья помощь"] = "Cat's Help",
            ["Новая игра"] = "New game",
            ["Уровни"] = "Levels",
            ["Главное меню"] = "Main menu",
            ["Уровень 0"] = "Level 0", ["Уровень 1"] = "Level 1", ["Уровень 2"] = "Level 2", ["УРОВЕНЬ 0"] = "LEVEL 0", ["УРОВЕНЬ 2"] = "LEVEL 2",
            ["Недоступно"] = "Unavailable", ["Откроется позже"] = "Coming later", ["Продолжить игру"] = "Continue", ["Оконный режим"] = "Windowed",
            ["Вкл."] = "On", ["Выкл."] = "Off", ["Низкое"] = "Low", ["Среднее"] = "Medium", ["Применить"] = "Apply", ["Отмена"] = "Cancel", ["Загрузка..."] = "Loading...",
            ["Готово"] = "Done", ["Вернуться"] = "Return", ["План комнаты"] = "Room plan", ["План уровня"] = "Level map", ["Начать обучение"] = "Start tutorial", ["Кот отвлечён"] = "Cat distracted", ["Кот заметил тебя"] = "The cat spotted you", ["Прочность гирлянды"] = "Garland health", ["Вернуться в меню"] = "Return to menu", ["Перезапустить"] = "Restart", ["Гирлянда"] = "Garland", ["Кот"] = "Cat", ["Подозрение"] = "Suspicion", ["Осталось"] = "Remaining", ["Прочность"] = "Health", ["Время"] = "Time", ["Очень низкое"] = "Very low", ["Очень высокое"] = "Very high",
            ["Музыка: Claude Debussy — The Little Shepherd; запись предоставлена пользователем."] = "Music: Claude Debussy — Le Petit Berger; recording provided by the user.",
            ["Музыка: Claude Debussy — The Little Shepherd, предоставленный пользователем файл."] = "Music: Claude Debussy — Le Petit Berger, user-provided recording.",
        };
    }
}
