/*
 * Declares three tutorial enumerations: book phases, card identifiers and steps, with no behaviour
 * attached to their values.
 */
namespace SeldeTor.Tutorial
{
    public enum TutorialBookPhase { None, Prepare, Stroke }
    public enum TutorialCardId { Intro, Danger, Health, States, Laser, Success, BookHint, Bridge, Complete, Hide, Timer, EscapeSuccess }
    public enum TutorialStep { Intro, Observe, AwaitFirstLaser, ReadingBookHint, AwaitBook, AwaitCrossing, ExitCard, Complete, HideCard, AwaitHide, AwaitExit }
}
