/*
 * Holds the tutorial's tunable timings and distances plus all card content in one ScriptableObject
 * asset. TutorialDirector reads the timings each frame and fetches cards through Card. Card
 * searches the authored array first and falls back to built-in cards for three ids. A new asset
 * starts with the card list from DefaultCards and five state explanations, the count the
 * director's startup check demands.
 */
using UnityEngine;

namespace SeldeTor.Tutorial
{
    /// <summary>
    /// Content and display options for one card, serialized inside TutorialConfig.cards and matched
    /// by id. Fields left out of an initializer keep these defaults, so every default card pauses
    /// the game, blocks controls and uses the same button label unless it overrides them, as the
    /// Complete card does.
    /// </summary>
    [System.Serializable]
    public sealed class TutorialCardData
    {
        public TutorialCardId id;
        public string title;
        [TextArea(2, 6)] public string body;
        public bool lifeArrow;
        public bool stateTable;
        public string button = "Продолжить";
        public bool pauseGame = true;
        public bool blockControls = true;
    }

    [CreateAssetMenu(menuName = "SeldeTor/Tutorial configuration")]
    public sealed class TutorialConfig : ScriptableObject
    {
        /// <summary>
        /// Seconds the cat must spend observing, approaching or preparing to attack the garland
        /// before the Danger card sequence starts; [Min] only bounds inspector input.
        /// </summary>
        [Min(0.2f)] public float observationSeconds = 1.4f;
        /// <summary>
        /// Seconds of counted cooperative laser play needed to pass the first laser step.
        /// </summary>
        [Min(0.2f)] public float firstPlaySeconds = 0.6f;
        public float firstPlayDistance = 0.27f;
        public float bookDotRadius = 0.18f;
        /// <summary>
        /// Maximum world distance between the cat and the book approach point at which the director
        /// will request the book action.
        /// </summary>
        public float bookArrivalDistance = 0.10f;
        [Min(0.1f)] public float bookPrepareSeconds = 1.10f;
        [Min(0.1f)] public float bookStrokeSeconds = 1.40f;
        /// <summary>
        /// Minimum seconds between two book action requests.
        /// </summary>
        [Min(0.1f)] public float retryDelay = 0.75f;
        /// <summary>
        /// The field initializer gives each newly created asset its own array built by
        /// DefaultCards.
        /// </summary>
        public TutorialCardData[] cards = DefaultCards();
        /// <summary>
        /// Indexed in the same order as the card UI's state sprites; TutorialDirector.Start rejects
        /// anything but five non-blank entries.
        /// </summary>
        public string[] stateExplanations =
        {
            "Кот заинтересовался гирляндой. Скоро он попытается к ней подобраться.",
            "Кот готовится прыгнуть! Самое время его отвлечь.",
            "Кот атакует гирлянду! Она может потерять одну жизнь.",
            "Кот занят игрушкой. Пока он играет, гирлянда в безопасности.",
            "Кот заметил тебя! Быстро спрячься, иначе он тебя поймает."
        };

        /// <summary>
        /// Returns the first non-null card whose id matches, so a duplicate later in the array is
        /// ignored. Hide, Timer and EscapeSuccess fall back to freshly built defaults. Any other
        /// missing id throws, and the director's startup validation turns that into a fault.
        /// </summary>
        public TutorialCardData Card(TutorialCardId id)
        {
            foreach (var card in cards) if (card != null && card.id == id) return card;
            if (id == TutorialCardId.Hide) return HideCard();
            if (id == TutorialCardId.Timer) return TimerCard();
            if (id == TutorialCardId.EscapeSuccess) return EscapeSuccessCard();
            throw new System.InvalidOperationException("Tutorial card missing: " + id);
        }

        /// <summary>
        /// Builds a new array on each call, covering the nine content cards plus the three that
        /// Card can also build on its own.
        /// </summary>
        public static TutorialCardData[] DefaultCards()
        {
            return new[]
            {
                new TutorialCardData { id = TutorialCardId.Intro, body = "Твоя задача — сохранить гирлянду до возвращения хозяина. Но коту очень хочется с ней поиграть!\n\nCtrl — присесть.\nShift — бег.\nShift + Пробел — прыгнуть дальше." },
                new TutorialCardData { id = TutorialCardId.Danger, lifeArrow = true, body = "Если долго не отвлекать кота, он нападёт на гирлянду. Не дай ей погаснуть!" },
                new TutorialCardData { id = TutorialCardId.Health, lifeArrow = true, body = "Здесь показана прочность гирлянды. Если все жизни закончатся — ты проиграешь!" },
                new TutorialCardData { id = TutorialCardId.States, title = "Следи за состоянием кота!", stateTable = true },
                new TutorialCardData { id = TutorialCardId.Laser, body = "Коты обожают лазер! Зажми левую кнопку мыши и направь красную точку на пол, чтобы отвлечь кота." },
                new TutorialCardData { id = TutorialCardId.Success, body = "Отлично! Пока кот занят игрушкой, он не трогает гирлянду. Но рано или поздно ему надоест!" },
                new TutorialCardData { id = TutorialCardId.BookHint, body = "Наведи красную точку в центр отмеченного круга на полу рядом с книгой и удерживай луч. Кот подойдёт и толкнёт книгу лапой." },
                new TutorialCardData { id = TutorialCardId.Bridge, body = "Получилось! Кот сам открыл тебе дорогу. Иногда его поведение можно использовать в своих интересах!" },
                new TutorialCardData { id = TutorialCardId.Complete, body = "Обучение завершено! Теперь ты знаешь, как отвлекать кота и использовать его проделки. Пора спасать гирлянду!", button = "Начать игру" },
                HideCard(), TimerCard(), EscapeSuccessCard()
            };
        }

        public static TutorialCardData EscapeSuccessCard()
        {
            return new TutorialCardData { id = TutorialCardId.EscapeSuccess, title = "Кот отстал!", body = "Кот снова занялся гирляндой. Первый уровень открыт! Можешь вернуться в меню или дойти до выхода." };
        }

        public static TutorialCardData HideCard()
        {
            return new TutorialCardData { id = TutorialCardId.Hide, title = "Теперь прячься от кота", body = "Кот тебя заметил! Закрой подсказку и спрячься. С каждой погоней он сдаётся быстрее. Но если слишком часто его дразнить, он перестанет отвлекаться и займётся только гирляндой." };
        }

        public static TutorialCardData TimerCard()
        {
            return new TutorialCardData { id = TutorialCardId.Timer, title = "Таймер", body = "На игровых уровнях нужно продержаться 3 минуты. Таймер показывает, сколько осталось до возвращения хозяина. В обучении время не ограничено." };
        }
    }
}
