using System;
using UnityEngine;

namespace SeldeTor.Presentation {
    /// <summary>
    /// Permanent completion flags for the three playable game levels. Each level after the first
    /// unlocks once the one before it is completed.
    /// </summary>
    public static class LevelProgress {
        /// <summary>
        /// Saved progress is keyed by this prefix plus the id; changing it loses existing saves.
        /// </summary>
        const string CompletedKeyPrefix = "VasyaTheCat.Progress.Completed.";
        public static event Action Changed;

        public static bool IsCompleted(int id) =>
            id >= 0 && id <= 2 && PlayerPrefs.GetInt(CompletedKeyPrefix + id, 0) == 1;
        /// <summary>
        /// Level 0 is always unlocked, 1 needs 0 completed, and 2 needs 1. Any other id is never
        /// unlocked.
        /// </summary>
        public static bool IsUnlocked(int id) =>
            id == 0 || (id == 1 && IsCompleted(0)) || (id == 2 && IsCompleted(1));

        public static void MarkCompleted(int id) {
            // Out-of-range and already-completed ids return early, so Changed fires only on a
            // level's first completion.
            if (id < 0 || id > 2 || IsCompleted(id)) return;
            PlayerPrefs.SetInt(CompletedKeyPrefix + id, 1); PlayerPrefs.Save(); Changed?.Invoke();
        }
    }
}
