using SeldeTor.Presentation;
using UnityEngine.StandIn;

namespace SeldeTor.Scenes
{
    /// <summary>The project's build settings: the scenes in build order (index 0 opens on the main menu) and the quality levels.</summary>
    public static class GameBuild
    {
        public static void Register()
        {
            BuildSettings.Scenes.Clear();
            BuildSettings.Add(LevelSceneRouter.FirstScene, LivingRoom.Build);
            BuildSettings.Add(LevelSceneRouter.TutorialScene, Tutorial.Build);
            BuildSettings.Add(LevelSceneRouter.SecondScene, CatHelperLevel.Build);
            ProjectSettings.QualityLevels.Clear();
            ProjectSettings.QualityLevels.AddRange(new[] { "Mobile", "PC" });
        }
    }
}
