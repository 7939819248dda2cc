using SeldeTor.Presentation;
using Xunit;

namespace SeldeTor.Tests
{
    public class ProgressTests : GameTest
    {
        [Fact]
        public void LevelsUnlockInOrderAndStayUnlockedAfterARestart()
        {
            Assert.True(LevelProgress.IsUnlocked(0));
            Assert.False(LevelProgress.IsUnlocked(1));
            Assert.False(LevelProgress.IsUnlocked(2));
            LevelProgress.MarkCompleted(0);
            Assert.True(LevelProgress.IsUnlocked(1));
            Assert.False(LevelProgress.IsUnlocked(2));

            RestartProgram();
            Assert.True(LevelProgress.IsCompleted(0));
            Assert.True(LevelProgress.IsUnlocked(1));
            LevelProgress.MarkCompleted(1);
            Assert.True(LevelProgress.IsUnlocked(2));
            Assert.False(LevelProgress.IsUnlocked(3));
        }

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
