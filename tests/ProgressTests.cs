/*
 * Checks that LevelProgress.Changed fires only for a first completion: repeating level 0 and
 * marking level 5 add no further event.
 */
using SeldeTor.Presentation;
using Xunit;

namespace SeldeTor.Tests
{
    public class ProgressTests : GameTest
    {
        [Fact]
        public void OnlyAFirstCompletionRaisesChanged()
        {
            int changes = 0;
            void Count() => changes++;
            LevelProgress.Changed += Count;
            LevelProgress.MarkCompleted(0);
            LevelProgress.MarkCompleted(0);
            LevelProgress.MarkCompleted(5);
            LevelProgress.Changed -= Count;
            Assert.Equal(1, changes);
        }
    }
}
