/*
 * Shows menu pages over a game session. It picks the visible page from the session's state,
 * toggles the page objects, and wires the view's buttons, sliders, toggles and dropdowns to the
 * settings object. Attach subscribes to session, settings and level-progress events and adds one
 * click listener per bound button; Detach undoes that, and Configure detaches before swapping
 * references and reattaching. RefreshState and Execute both end in ApplyVisibility, which also
 * redraws level locks and raises ViewChanged. Settings widgets are filled without notification, so
 * redrawing them never writes values back into preferences.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeldeTor.Presentation
{
    /// <summary>Transient Cozy UI controller; no gameplay state or behaviours live here.</summary>
    [DefaultExecutionOrder(-120)]
    [DisallowMultipleComponent]
    public sealed class CozyMenuController : MonoBehaviour
    {
        /// <summary>
        /// None means no page is visible; RefreshState picks it while the session is Running.
        /// </summary>
        public enum Page { None, Main, Levels, Settings, Controls, Pause, Result, Credits }
        /// <summary>
        /// Each button gets its command through ButtonBinding. EnterTutorial, EnterLivingRoom and
        /// EnterCatHelper stand for level indexes 0, 1 and 2 in Execute and RefreshLevelLocks.
        /// </summary>
        public enum Command { Play, EnterLivingRoom, Settings, Controls, Quit, Back, Resume, Restart, MainMenu, Credits, ModelCredit, ModelLicence, SoundCredit, EnterCatHelper, EnterTutorial, LevelSelect }

        /// <summary>
        /// Attach wraps each binding's command in its own click delegate.
        /// </summary>
        [Serializable]
        public sealed class ButtonBinding
        {
            public Button button;
            public Command command;
        }

        /// <summary>
        /// Integrator-owned references to one transient menu surface.
        /// </summary>
        [Serializable]
        public sealed class View
        {
            /// <summary>
            /// The surface is the menu's root, active exactly when IsShowing is true. The page
            /// objects are toggled separately, and a missing surface makes ApplyVisibility do
            /// nothing.
            /// </summary>
            public GameObject surface;
            public GameObject main, levels, settings, controls, pause, result, credits;
            public Text resultTitle, resultBody, displayStatus;
            public Slider master, music, effects, sensitivity;
            public Text masterValue, musicValue, effectsValue, sensitivityValue;
            public Toggle invertY, fullscreen;
            public Dropdown quality, resolution;
            /// <summary>
            /// This array is read both for click wiring and for finding the level buttons whose
            /// locks are redrawn.
            /// </summary>
            public ButtonBinding[] buttons;
        }

        [SerializeField] private GameSession session;
        [SerializeField] private CozySettings preferences;
        [SerializeField] private Camera previewCamera;
        [SerializeField] private View view;

        public Page CurrentPage { get { return page; } }
        /// <summary>
        /// This is false while a comic blocks the menu, when there is no session, while the session
        /// runs, or when the page is None.
        /// </summary>
        public bool IsShowing { get { return !comicBlocked && session && !session.IsRunning && page != Page.None; } }
        /// <summary>
        /// This is true only during the frame in which Update handled Escape, so anything checked
        /// later in that frame can tell the press was already taken.
        /// </summary>
        public bool ConsumedEscapeThisFrame { get { return escapeFrame == Time.frameCount; } }
        public bool WantsRoomPreview { get { return IsShowing && session.State == SessionState.Menu; } }
        public Camera PreviewCamera { get { return previewCamera; } }
        public CozySettings Settings { get { return preferences; } }
        public event Action EnterLevelRequested;
        public event Action ReturnToMainRequested;
        public event Action ViewChanged;

        /// <summary>
        /// This keeps the exact delegate added to each button so Detach can remove it. The key
        /// check in Attach also stops a button listed twice from getting two listeners.
        /// </summary>
        private readonly Dictionary<Button, UnityEngine.Events.UnityAction> listeners = new Dictionary<Button, UnityEngine.Events.UnityAction>();
        private Page page = Page.Main, backPage = Page.Main;
        /// <summary>
        /// SessionChanged compares against this so it only rebuilds the page when the session state
        /// actually changes.
        /// </summary>
        private SessionState previousState;
        /// <summary>
        /// attached guards against double subscription. stateKnown forces the first SessionChanged
        /// to refresh.
        /// </summary>
        private bool stateKnown, comicBlocked, attached;
        private float nextDisplayRefresh;
        /// <summary>
        /// It starts at -1, and Time.frameCount is never negative, so no Escape counts as consumed
        /// before the first press.
        /// </summary>
        private int escapeFrame = -1;

        private void Awake() { SeldeTor.Localization.GameLocalization.Ensure(); }

        /// <summary>
        /// The old session and settings lose their handlers before the new references are assigned.
        /// Outside play mode, only the fields change.
        /// </summary>
        public void Configure(GameSession sourceSession, CozySettings settings, Camera preview, View sourceView)
        {
            if (Application.isPlaying) Detach();
            session = sourceSession; preferences = settings; previewCamera = preview; view = sourceView;
            if (Application.isPlaying) { Attach(); RefreshState(); }
        }

        private void OnEnable() { Attach(); }
        private void Start() { RefreshState(); RefreshSettings(); }
        /// <summary>
        /// Pending setting changes are flushed whenever the controller is disabled.
        /// </summary>
        private void OnDisable() { Detach(); if (preferences) preferences.Flush(); }

        private void Attach()
        {
            // If any reference is missing, this returns with attached still false, so a later
            // OnEnable or Configure can try again.
            if (attached || !session || !preferences || view == null) return;
            attached = true; session.Changed += SessionChanged; preferences.Changed += RefreshSettings;
            // The command is copied into a local first, so each closure captures its own binding's
            // value.
            LevelProgress.Changed += RefreshLevelLocks; if (view.buttons != null)
                foreach (var b in view.buttons) if (b != null && b.button && !listeners.ContainsKey(b.button))
                { var command = b.command; UnityEngine.Events.UnityAction action = () => Execute(command); listeners.Add(b.button, action); b.button.onClick.AddListener(action); }
            // Widget value changes go straight into the preferences setters. RefreshSettings fills
            // the widgets without notification so these setters don't fire back.
            view.master.onValueChanged.AddListener(preferences.SetMaster); view.music.onValueChanged.AddListener(preferences.SetMusic);
            view.effects.onValueChanged.AddListener(preferences.SetEffects); view.sensitivity.onValueChanged.AddListener(preferences.SetSensitivity);
            view.invertY.onValueChanged.AddListener(preferences.SetInvertY); view.fullscreen.onValueChanged.AddListener(preferences.SetFullscreen);
            view.quality.onValueChanged.AddListener(preferences.SetQuality); view.resolution.onValueChanged.AddListener(preferences.SetResolution);
        }

        private void Detach()
        {
            if (!attached) return;
            // This removes the same subscriptions Attach added; the null checks allow teardown
            // after the session or settings are destroyed.
            LevelProgress.Changed -= RefreshLevelLocks; if (session) session.Changed -= SessionChanged; if (preferences) preferences.Changed -= RefreshSettings;
            // Buttons that were already destroyed are skipped.
            foreach (var pair in listeners) if (pair.Key) pair.Key.onClick.RemoveListener(pair.Value);
            listeners.Clear();
            if (preferences && view != null)
            {
                view.master.onValueChanged.RemoveListener(preferences.SetMaster); view.music.onValueChanged.RemoveListener(preferences.SetMusic);
                view.effects.onValueChanged.RemoveListener(preferences.SetEffects); view.sensitivity.onValueChanged.RemoveListener(preferences.SetSensitivity);
                view.invertY.onValueChanged.RemoveListener(preferences.SetInvertY); view.fullscreen.onValueChanged.RemoveListener(preferences.SetFullscreen);
                view.quality.onValueChanged.RemoveListener(preferences.SetQuality); view.resolution.onValueChanged.RemoveListener(preferences.SetResolution);
            }
            attached = false;
        }

        /// <summary>
        /// Example: a Paused-to-Paused change event leaves an open Settings page alone, where a
        /// refresh would jump back to Pause.
        /// </summary>
        private void SessionChanged() { if (!stateKnown || previousState != session.State) RefreshState(); }

        public void RefreshState()
        {
            if (!session || view == null) return;
            stateKnown = true; previousState = session.State;
            switch (session.State)
            {
                // Returning to Menu resets the back target, so Back never leads to a stale Pause
                // or Result page.
                case SessionState.Menu: page = Page.Main; backPage = Page.Main; break;
                // While Running, page None makes IsShowing false and hides the whole surface.
                case SessionState.Running: page = Page.None; break;
                case SessionState.Paused: page = Page.Pause; break;
                // Every state other than Menu, Running and Paused is treated as an end state;
                // only Won and Caught get their own titles.
                default: page = Page.Result; bool won = session.State == SessionState.Won;
                    // Won and Caught each get their own title; any other end state shares a third.
                    view.resultTitle.text = won ? "Гирлянда спасена" : session.State == SessionState.Caught ? "Кот тебя нашёл" : "Свет погас";
                    view.resultBody.text = won ? "Хозяин вернулся. Тихий вечер продолжается." : "Попробуем ещё раз?"; break;
            }
            ApplyVisibility();
        }

        /// <summary>
        /// The value is ignored if unchanged. Otherwise any open dropdown list is closed, settings
        /// are flushed, and visibility is recomputed, since IsShowing depends on comicBlocked.
        /// </summary>
        public void SetComicBlocking(bool value) { if (comicBlocked == value) return; comicBlocked = value; if (view != null) { if (view.quality) view.quality.Hide(); if (view.resolution) view.resolution.Hide(); } if (preferences) preferences.Flush(); ApplyVisibility(); }
        private void Update()
        {
            // Escape is handled only while the menu is visible. Main and Result ignore it but
            // still mark the press as consumed.
            if (IsShowing && Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                escapeFrame = Time.frameCount;
                // On the Pause page, Escape toggles pause on the session.
                if (page == Page.Pause) session.TogglePause();
                else if (page == Page.Settings || page == Page.Controls || page == Page.Credits) Back();
                else if (page == Page.Levels) Show(Page.Main);
            }
            // The display line is polled every 0.25 s of unscaled time, so it keeps updating while
            // the game is paused.
            if (IsShowing && page == Page.Settings && Time.unscaledTime >= nextDisplayRefresh) { nextDisplayRefresh = Time.unscaledTime + 0.25f; RefreshDisplayStatus(); }
        }

        public void Execute(Command command)
        {
            // Commands do nothing while the menu is hidden, for example clicks arriving during
            // play.
            if (!IsShowing) return;
            switch (command)
            {
                case Command.Play:
                // Both commands open the level list, and Back from there returns to Main.
                case Command.LevelSelect: backPage = Page.Main; Show(Page.Levels); break;
                case Command.EnterLivingRoom:
                case Command.EnterCatHelper:
                case Command.EnterTutorial:
                {
                    // Example: EnterCatHelper gives 2, EnterLivingRoom gives 1, EnterTutorial
                    // gives 0.
                    int level = command == Command.EnterCatHelper ? 2 : command == Command.EnterLivingRoom ? 1 : 0;
                    // Locked levels do nothing. The scene router is tried first, and
                    // EnterLevelRequested is the fallback when it fails.
                    if (LevelProgress.IsUnlocked(level) && !LevelSceneRouter.TryLaunchLevel(level))
                    { if (EnterLevelRequested != null) EnterLevelRequested(); else Debug.LogError("Cozy menu requires the integrator's EnterLevel hook.", this); }
                    break;
                }
                // backPage records the page Settings was opened from. Settings are loaded and the
                // resolution list rebuilt before the widgets are filled.
                case Command.Settings: backPage = page; preferences.EnsureLoaded(); preferences.RebuildResolutions(); RefreshSettings(); Show(Page.Settings); break;
                case Command.Controls: backPage = page; Show(Page.Controls); break;
                case Command.Credits: backPage = page; Show(Page.Credits); break;
                case Command.Back: Back(); break;
                case Command.Resume:
                    // This is guarded so Resume never toggles pause from any state other than
                    // Paused.
                    if (session.State == SessionState.Paused) session.TogglePause();
                    break;
                // Settings are flushed before each command that leaves the menu: restart, main
                // menu and quit.
                case Command.Restart: preferences.Flush(); session.Restart(); break;
                case Command.MainMenu: preferences.Flush(); if (ReturnToMainRequested != null) ReturnToMainRequested(); else Debug.LogError("Cozy menu requires the integrator's ReturnToMenu hook.", this); break;
                case Command.Quit: preferences.Flush(); Application.Quit(); break;
                // These three commands open external credit and licence pages in the system
                // browser.
                case Command.ModelCredit: Application.OpenURL("https://sketchfab.com/3d-models/toon-cat-free-b2bd1ee7858444bda366110a2d960386"); break;
                case Command.ModelLicence: Application.OpenURL("https://creativecommons.org/licenses/by/4.0/"); break;
                case Command.SoundCredit: Application.OpenURL("https://zvukogram.com/"); break;
            }
        }
        /// <summary>
        /// Settings are flushed on every Back, so closing the settings page keeps pending changes.
        /// </summary>
        private void Back() { preferences.Flush(); Show(backPage); }
        private void Show(Page next) { page = next; ApplyVisibility(); }
        private void ApplyVisibility()
        {
            if (view == null || !view.surface) return;
            bool show = IsShowing; view.surface.SetActive(show);
            // A page object is active only if the menu is showing and it is the current page.
            Set(view.main, show && page == Page.Main); Set(view.levels, show && page == Page.Levels); Set(view.settings, show && page == Page.Settings); Set(view.controls, show && page == Page.Controls);
            Set(view.pause, show && page == Page.Pause); Set(view.result, show && page == Page.Result); Set(view.credits, show && page == Page.Credits);
            RefreshLevelLocks();
            // Clearing the selection first stops focus from staying on a hidden control. The first
            // interactable Selectable under the surface is then focused for keyboard navigation.
            if (EventSystem.current) { EventSystem.current.SetSelectedGameObject(null); if (show) { var target = view.surface.GetComponentInChildren<Selectable>(); if (target && target.IsInteractable()) EventSystem.current.SetSelectedGameObject(target.gameObject); } }
            if (ViewChanged != null) ViewChanged();
        }
        private static void Set(GameObject target, bool value) { if (target) target.SetActive(value); }

        private void RefreshLevelLocks()
        {
            if (view == null || !view.levels || view.buttons == null) return;
            // The template is searched for among inactive children too, so a hidden lock image
            // still qualifies as long as it has a sprite.
            Image reusable = null; Image[] found = view.levels.GetComponentsInChildren<Image>(true);
            // The first image with that exact name and a sprite becomes the template for buttons
            // that have no lock.
            for (int i = 0; i < found.Length; i++) if (found[i].name == "Individual PSD lock" && found[i].sprite) { reusable = found[i]; break; }
            for (int i = 0; i < view.buttons.Length; i++)
            {
                ButtonBinding binding = view.buttons[i];
                if (binding == null || !binding.button) continue;
                // Only the three level-entry commands get lock visuals; other commands map to -1
                // and are skipped.
                int level = binding.command == Command.EnterTutorial ? 0 : binding.command == Command.EnterLivingRoom ? 1 : binding.command == Command.EnterCatHelper ? 2 : -1;
                if (level < 0) continue;
                bool unlocked = LevelProgress.IsUnlocked(level); Button button = binding.button;
                button.interactable = unlocked;
                Transform lockImage = button.transform.Find("Individual PSD lock");
                // The copy is renamed to the looked-up name, so Find reuses it next time and a
                // button is cloned into at most once.
                if (!lockImage && reusable) { lockImage = Instantiate(reusable.gameObject, button.transform, false).transform; lockImage.name = "Individual PSD lock"; }
                if (lockImage) lockImage.gameObject.SetActive(!unlocked);
                Transform label = button.transform.Find("Label"); if (label) label.gameObject.SetActive(unlocked);
                Transform number = button.transform.Find("Level number inside paw"); Text text = number ? number.GetComponent<Text>() : null;
                // Locked level numbers are dimmed to 0.55 alpha rather than hidden.
                if (text) { var color = text.color; color.a = unlocked ? 1 : .55f; text.color = color; }
            }
        }

        private void RefreshSettings()
        {
            if (!preferences || view == null) return;
            preferences.EnsureLoaded(); view.master.SetValueWithoutNotify(preferences.Master); view.music.SetValueWithoutNotify(preferences.Music);
            view.effects.SetValueWithoutNotify(preferences.Effects); view.sensitivity.SetValueWithoutNotify(preferences.Sensitivity);
            view.masterValue.text = Percent(preferences.Master); view.musicValue.text = Percent(preferences.Music); view.effectsValue.text = Percent(preferences.Effects); view.sensitivityValue.text = Percent(preferences.Sensitivity);
            view.invertY.SetIsOnWithoutNotify(preferences.InvertY); view.fullscreen.SetIsOnWithoutNotify(preferences.Fullscreen);
            // The quality names "Mobile" and "PC" get Russian display labels; other names appear
            // as they are.
            var qualities = new List<string>(); foreach (string name in preferences.QualityNames) qualities.Add(name == "Mobile" ? "Экономное" : name == "PC" ? "Высокое" : name);
            view.quality.ClearOptions(); view.quality.AddOptions(qualities); view.quality.SetValueWithoutNotify(preferences.Quality); view.quality.RefreshShownValue();
            var resolutions = new List<string>(); foreach (var mode in preferences.Resolutions) resolutions.Add(mode.ToString());
            // The option indexes match the order of preferences.Resolutions, so ResolutionIndex
            // selects the matching entry.
            view.resolution.ClearOptions(); view.resolution.AddOptions(resolutions); view.resolution.SetValueWithoutNotify(preferences.ResolutionIndex); view.resolution.RefreshShownValue();
            RefreshDisplayStatus();
        }
        /// <summary>
        /// The value is scaled and rounded, for example 0.756 becomes "76%" and 0 becomes "0%".
        /// </summary>
        private static string Percent(float value) { return Mathf.RoundToInt(value * 100).ToString() + "%"; }
        /// <summary>
        /// This reads the live screen size and mode rather than stored settings, so it shows what
        /// is actually applied.
        /// </summary>
        private void RefreshDisplayStatus() { if (view.displayStatus) view.displayStatus.text = Screen.width.ToString() + " × " + Screen.height.ToString() + " · " + (Screen.fullScreen ? "Полный экран" : "Окно"); }
    }
}
