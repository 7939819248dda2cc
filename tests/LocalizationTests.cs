/*
 * Checks that GameLocalization.Translate with language 1 translates composite texts piece by
 * piece: markup tags, separate lines and surrounding spaces are kept while each piece is looked
 * up, and an unknown text is returned unchanged and recorded as missing.
 */
using SeldeTor.Localization;
using Xunit;

namespace SeldeTor.Tests
{
    public class LocalizationTests : GameTest
    {
        [Fact]
        public void CompositeTextsAreTranslatedPieceByPiece()
        {
            Assert.Equal("LEVEL 3", GameLocalization.Translate("УРОВЕНЬ 3", 1));
            Assert.Equal("Level 2", GameLocalization.Translate("Уровень 2", 1));
            Assert.Equal("<b>Exit the toy car</b>", GameLocalization.Translate("<b>Выйти из машинки</b>", 1));
            Assert.Equal("Exit the toy car\nToy castle", GameLocalization.Translate("Выйти из машинки\nИгрушечный замок", 1));
            // The leading and trailing spaces survive the translation unchanged.
            Assert.Equal("  Toy castle ", GameLocalization.Translate("  Игрушечный замок ", 1));
            // The expected result is not a line-by-line join, so this two-line text has an entry
            // of its own as a whole.
            Assert.Equal("VASYA THE CAT", GameLocalization.Translate("НЕ ДАЙ\nПОГАСНУТЬ", 1));
            Assert.Equal("Нет такого текста", GameLocalization.Translate("Нет такого текста", 1));
            Assert.Contains("Нет такого текста", GameLocalization.MissingTranslations);
        }
    }
}
