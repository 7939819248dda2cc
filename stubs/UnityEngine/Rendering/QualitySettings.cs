// Stand-in for UnityEngine.QualitySettings: the project's quality levels and the current one.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class QualitySettings : Object
    {
        static int? current;

        static QualitySettings() => StandIn.Loop.Resetting += () => current = null;
        QualitySettings() { }

        public static string[] names => StandIn.ProjectSettings.QualityLevels.ToArray();

        /// <summary>The level set last, else the project's last level.</summary>
        public static int GetQualityLevel()
        {
            int last = StandIn.ProjectSettings.QualityLevels.Count - 1;
            return Mathf.Clamp(current ?? last, 0, Mathf.Max(0, last));
        }

        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            int count = StandIn.ProjectSettings.QualityLevels.Count;
            if (count > 0) current = Mathf.Clamp(index, 0, count - 1);
        }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>The stand-in's own: project settings that the game's build settings fill.</summary>
    public static partial class ProjectSettings
    {
        /// <summary>Quality level names in order (Project Settings > Quality); the last one is the default.</summary>
        public static readonly List<string> QualityLevels = new List<string>();
    }
}
