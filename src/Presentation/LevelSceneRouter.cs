/*
 * Loads a requested level's scene and, once that scene starts, tells its RoomComicFlow to enter
 * the level; it also marks a level completed when its session reaches the Won state.
 * TryLaunchLevel stores the target id in the static pendingEntry and sets the static loading flag
 * before a single-mode async load. The router in the new scene clears loading in Start, waits two
 * frames, and enters the level only if pendingEntry equals its own levelId. These statics carry
 * the handoff across the scene change.
 */
using System.Collections;
using SeldeTor.Presentation;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeldeTor.Presentation {
    /// <summary>
    /// Marks the level a scene belongs to. A requested level is loaded as its own scene, and the newly
    /// loaded scene enters that level once it has started.
    /// </summary>
    public sealed class LevelSceneRouter : MonoBehaviour {
        public const string FirstScene = "Assets/SeldeTor/Scenes/SeldeTor.unity";
        public const string SecondScene = "Assets/Game/Scenes/Level02_CatHelper.unity";
        public const string TutorialScene = "Assets/Game/Scenes/Level00_Tutorial.unity";
        public int levelId = 1;
        public RoomComicFlow flow;
        static bool loading;
        static int pendingEntry = -1;
        GameSession observedSession;

        public static bool IsLoading => loading;

        /// <summary>
        /// Returns false only for an id outside 0 to 2 or for the level already current. Every
        /// other case returns true, including a locked level, a load already in progress and a
        /// scene missing from Build Settings, none of which starts a load.
        /// </summary>
        public static bool TryLaunchLevel(int id) {
            if (id < 0 || id > 2) return false;
            if (!LevelProgress.IsUnlocked(id)) return true;
            LevelSceneRouter current = FindAnyObjectByType<LevelSceneRouter>();
            // With no router in the scene, level 1 counts as current.
            int currentId = current ? current.levelId : 1;
            if (id == currentId) return false;
            if (loading) return true;
            string scene = id == 2 ? SecondScene : id == 0 ? TutorialScene : FirstScene;
            if (!Application.CanStreamedLevelBeLoaded(scene)) {
                Debug.LogError("Level scene is not available in Build Settings: " + scene); return true;
            }
            pendingEntry = id;
            loading = true;
            // Time.timeScale is static and outlives the scene, so any changed scale is reset here.
            Time.timeScale = 1f;
            SceneManager.LoadSceneAsync(scene, LoadSceneMode.Single);
            return true;
        }

        private void OnEnable() {
            if (!flow) { flow = FindAnyObjectByType<RoomComicFlow>(); }
            observedSession = flow ? flow.session : null;
            if (observedSession) { observedSession.Changed += SessionChanged; SessionChanged(); }
        }
        private void OnDisable() {
            if (observedSession) { observedSession.Changed -= SessionChanged; }
            observedSession = null;
        }
        private void SessionChanged() { if (observedSession && observedSession.State == SessionState.Won) LevelProgress.MarkCompleted(levelId); }

        private IEnumerator Start() {
            loading = false;
            yield return null; yield return null;
            if (pendingEntry == levelId) {
                pendingEntry = -1;
                if (!flow) { flow = FindAnyObjectByType<RoomComicFlow>(); }
                if (flow) { flow.EnterLevel(); }
            }
        }

        /// <summary>
        /// Requests the first level through TryLaunchLevel.
        /// </summary>
        public void EnterFirstLevel() { TryLaunchLevel(1); }
    }
}
