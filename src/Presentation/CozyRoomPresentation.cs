/*
 * Stores player settings (three volumes, look sensitivity, inverted look, window mode, resolution
 * and quality level) in PlayerPrefs under one key prefix, applies them to the engine, and rescales
 * every AudioSource it finds in the scene. It also holds a command-line-triggered check run that
 * drives the menu and session through public commands, writes a JSON report and quits with a pass
 * or fail exit code. It also holds a hint that fades a piece of furniture's line-renderer marks in
 * as the player's eye comes near and sees them. Last, it has a UI strip of round glowing pips that
 * shows how many garland lives remain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace SeldeTor.Presentation
{
    /// <summary>
    /// Execution order 3000 runs this LateUpdate after components with a lower order, so
    /// ApplyVolumes sees volume changes other scripts made earlier in the same frame.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(3_000)]
    public sealed class CozySettings : MonoBehaviour {
        /// <summary>
        /// Every stored key starts with this prefix, so changing it leaves saved values unread and
        /// all reads fall back to their defaults.
        /// </summary>
        public const string PreferencePrefix = "SeldeTor.CozyRoomV2.";
        /// <summary>
        /// Set on the first EnsureLoaded, so loading happens once and Flush only saves after
        /// settings were actually read.
        /// </summary>
        private bool loaded;
        /// <summary>
        /// Unscaled time of the next scene scan for new AudioSources, which throttles scans to one
        /// every half second.
        /// </summary>
        private float nextAudioScan;
        private readonly List<DisplayMode> modes = new List<DisplayMode>();
        /// <summary>
        /// Entries are only ever added, one per AudioSource, with `registered` blocking duplicates;
        /// destroyed sources stay in the list and are skipped by their null check.
        /// </summary>
        private readonly List<VolumeState> sources = new List<VolumeState>();
        private readonly HashSet<AudioSource> registered = new HashSet<AudioSource>();
        /// <summary>
        /// Sources in this set are scaled by Music, all others by Effects; the set only grows.
        /// </summary>
        private readonly HashSet<AudioSource> musicSources = new HashSet<AudioSource>();
        public float Master { get; private set; } = 1f;
        public float Music { get; private set; } = 1f;
        public float Effects { get; private set; } = 1f;
        public float Sensitivity { get; private set; } = .12f;
        public bool InvertY { get; private set; }
        public bool Fullscreen { get; private set; }
        public int Quality { get; private set; }
        public int ResolutionIndex { get; private set; }
        public IReadOnlyList<DisplayMode> Resolutions => modes;
        public string[] QualityNames => QualitySettings.names;
        /// <summary>
        /// The Actual* values read live engine state, which can differ from the stored values until
        /// ApplyDisplay or SetQuality runs.
        /// </summary>
        public bool ActualFullscreen => Screen.fullScreen;
        public int ActualQuality => QualitySettings.GetQualityLevel();
        public Vector2Int ActualResolution => new Vector2Int(Screen.width, Screen.height);
        public event Action Changed;
        public event Action<float> SensitivityChanged;
        public event Action<bool> InvertYChanged;
        [Serializable]
        public struct DisplayMode { public int width, height; public DisplayMode(int w, int h) { width = w; height = h; } public override string ToString() => width + " × " + height; }
        
        /// <summary>
        /// Loads and then applies at once, so audio, quality and any saved display mode take effect
        /// before the first frame.
        /// </summary>
        private void Awake() { EnsureLoaded(); ApplyCurrent(); }
        private void OnApplicationQuit() { Flush(); }
        private void OnApplicationPause(bool pause) { if (pause) Flush(); }
        private void OnDisable() { Flush(); }
        /// <summary>
        /// Missing keys fall back to defaults; Fullscreen and Quality default to the engine's
        /// current state, so a first run keeps what the player already has. With no quality levels
        /// the clamp range is 0 to 0.
        /// </summary>
        public void EnsureLoaded() {
            if (loaded) return; loaded = true;
            Master = Mathf.Clamp01(PlayerPrefs.GetFloat(PreferencePrefix + "Master", 1f));
            Music = Mathf.Clamp01(PlayerPrefs.GetFloat(PreferencePrefix + "Music", 1f));
            Effects = Mathf.Clamp01(PlayerPrefs.GetFloat(PreferencePrefix + "Effects", 1f));
            Sensitivity = Mathf.Clamp(PlayerPrefs.GetFloat(PreferencePrefix + "Sensitivity", .12f), .01f, 1f);
            InvertY = PlayerPrefs.GetInt(PreferencePrefix + "InvertY", 0) != 0;
            Fullscreen = PlayerPrefs.GetInt(PreferencePrefix + "Fullscreen", Screen.fullScreen ? 1 : 0) != 0;
            Quality = Mathf.Clamp(PlayerPrefs.GetInt(PreferencePrefix + "Quality", QualitySettings.GetQualityLevel()), 0, Mathf.Max(0, QualitySettings.names.Length - 1));
            RebuildResolutions();
        }
        public void RebuildResolutions() {
            // Builds a distinct, size-only list from Screen.resolutions plus the current window
            // size; AddMode drops anything under 320 × 240 and merges entries of the same size
            // that differ only in refresh rate.
            modes.Clear(); foreach (Resolution r in Screen.resolutions) AddMode(r.width, r.height); AddMode(Screen.width, Screen.height);
            // Fallback so the list is never empty; it is at least 640 × 480, so AddMode accepts
            // it.
            if (modes.Count == 0) AddMode(Mathf.Max(640, Screen.currentResolution.width), Mathf.Max(480, Screen.currentResolution.height));
            // Sorts by width, then height: 1280 × 1024 comes before 1920 × 1080, which comes
            // before 1920 × 1200.
            modes.Sort((a, b) => a.width == b.width ? a.height.CompareTo(b.height) : a.width.CompareTo(b.width));
            // Index choice goes saved size, then current window size, then the last entry (the
            // widest). The list is non-empty here, so the index ends at zero or above.
            int wantedW = PlayerPrefs.GetInt(PreferencePrefix + "Width", Screen.width), wantedH = PlayerPrefs.GetInt(PreferencePrefix + "Height", Screen.height);
            ResolutionIndex = modes.FindIndex(m => m.width == wantedW && m.height == wantedH);
            if (ResolutionIndex < 0) ResolutionIndex = modes.FindIndex(m => m.width == Screen.width && m.height == Screen.height);
            if (ResolutionIndex < 0) ResolutionIndex = modes.Count - 1;
        }
        private void AddMode(int width, int height) { if (width >= 320 && height >= 240 && !modes.Exists(m => m.width == width && m.height == height)) modes.Add(new DisplayMode(width, height)); }
        /// <summary>
        /// Resets the display only when a width or fullscreen key was ever saved, so a first launch
        /// never resizes the window. It raises all three events so listeners attached before this
        /// call sync to the loaded values.
        /// </summary>
        public void ApplyCurrent() { EnsureLoaded(); AudioListener.volume = Master; if (QualitySettings.names.Length > 0 && QualitySettings.GetQualityLevel() != Quality) QualitySettings.SetQualityLevel(Quality, true); if (PlayerPrefs.HasKey(PreferencePrefix + "Width") || PlayerPrefs.HasKey(PreferencePrefix + "Fullscreen")) ApplyDisplay(); RefreshAudioSources(); ApplyVolumes(); SensitivityChanged?.Invoke(Sensitivity); InvertYChanged?.Invoke(InvertY); Changed?.Invoke(); }
        /// <summary>
        /// Master drives AudioListener.volume rather than each source, so it multiplies on top of
        /// the per-source Music and Effects scaling.
        /// </summary>
        public void SetMaster(float value) { Master = Mathf.Clamp01(value); AudioListener.volume = Master; Put("Master", Master); }
        /// <summary>
        /// Put writes the value to PlayerPrefs and raises Changed; nothing reaches disk until
        /// Flush.
        /// </summary>
        public void SetMusic(float value) { Music = Mathf.Clamp01(value); ApplyVolumes(); Put("Music", Music); }
        public void SetEffects(float value) { Effects = Mathf.Clamp01(value); ApplyVolumes(); Put("Effects", Effects); }
        public void SetSensitivity(float value) { Sensitivity = Mathf.Clamp(value, .01f, 1f); SensitivityChanged?.Invoke(Sensitivity); Put("Sensitivity", Sensitivity); }
        public void SetInvertY(bool value) { InvertY = value; InvertYChanged?.Invoke(value); PlayerPrefs.SetInt(PreferencePrefix + "InvertY", value ? 1 : 0); Changed?.Invoke(); }
        /// <summary>
        /// Reapplies the display at the current ResolutionIndex, so the window mode changes without
        /// moving the chosen size.
        /// </summary>
        public void SetFullscreen(bool value) { Fullscreen = value; PlayerPrefs.SetInt(PreferencePrefix + "Fullscreen", value ? 1 : 0); ApplyDisplay(); Changed?.Invoke(); }
        /// <summary>
        /// Does nothing when no quality levels exist, which also keeps the clamp range valid.
        /// </summary>
        public void SetQuality(int value) { if (QualitySettings.names.Length == 0) return; Quality = Mathf.Clamp(value, 0, QualitySettings.names.Length - 1); QualitySettings.SetQualityLevel(Quality, true); PlayerPrefs.SetInt(PreferencePrefix + "Quality", Quality); Changed?.Invoke(); }
        /// <summary>
        /// Stores width and height rather than the index, so a saved choice is found again by
        /// RebuildResolutions even if the mode list changes.
        /// </summary>
        public void SetResolution(int value) { EnsureLoaded(); ResolutionIndex = Mathf.Clamp(value, 0, modes.Count - 1); var m = modes[ResolutionIndex]; PlayerPrefs.SetInt(PreferencePrefix + "Width", m.width); PlayerPrefs.SetInt(PreferencePrefix + "Height", m.height); ApplyDisplay(); Changed?.Invoke(); }
        /// <summary>
        /// Fullscreen uses the borderless FullScreenWindow mode; otherwise the game runs in a
        /// window at the chosen size.
        /// </summary>
        private void ApplyDisplay() { if (modes.Count == 0) return; var m = modes[Mathf.Clamp(ResolutionIndex, 0, modes.Count - 1)]; Screen.SetResolution(m.width, m.height, Fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed); }
        private void Put(string name, float value) { PlayerPrefs.SetFloat(PreferencePrefix + name, value); Changed?.Invoke(); }
        public void Flush() { if (loaded) PlayerPrefs.Save(); }
        /// <summary>
        /// Flags any existing entry for this source as music before registering it, so an
        /// already-known source switches from Effects to Music scaling at once.
        /// </summary>
        public void RegisterMusicSource(AudioSource source) { if (source == null) return; musicSources.Add(source); foreach (var s in sources) if (s.source == source) s.music = true; Register(source); ApplyVolumes(); }
        public void RefreshAudioSources() {
            // Music and vinyl sources on every turntable, including inactive ones, are added to
            // the music set; every other AudioSource counts as an effect.
            foreach (var turntable in FindObjectsByType<RoomTurntable>(FindObjectsInactive.Include)) { if (turntable.music) musicSources.Add(turntable.music); if (turntable.vinyl) musicSources.Add(turntable.vinyl); }
            foreach (AudioSource source in FindObjectsByType<AudioSource>(FindObjectsInactive.Include)) Register(source);
            // Recomputes each entry's flag, since a source may have been registered before it was
            // known to be music.
            foreach (VolumeState state in sources) if (state.source) state.music = musicSources.Contains(state.source);
        }
        /// <summary>
        /// `authored` records the volume at first sight as the unscaled baseline; `applied` starts
        /// equal to it.
        /// </summary>
        private void Register(AudioSource source) { if (source == null || registered.Contains(source)) return; registered.Add(source); sources.Add(new VolumeState { source = source, authored = source.volume, applied = source.volume, music = musicSources.Contains(source) }); }
        /// <summary>
        /// Uses unscaled time so scanning keeps going while the game's time scale is zero, for
        /// example in pause menus.
        /// </summary>
        private void LateUpdate() { if (Time.unscaledTime >= nextAudioScan) { nextAudioScan = Time.unscaledTime + .5f; RefreshAudioSources(); } ApplyVolumes(); }
        /// <summary>
        /// If a source's volume no longer matches the value last written, another script changed
        /// it, and that value becomes the new baseline; this stops the scaling from compounding
        /// each frame. Example: authored 0.8 with Effects 0.5 writes 0.4; if a script later sets
        /// 1.0, authored becomes 1.0 and 0.5 is written.
        /// </summary>
        private void ApplyVolumes() { foreach (VolumeState state in sources) if (state.source) { if (Mathf.Abs(state.source.volume - state.applied) > .00001f) state.authored = state.source.volume; state.applied = state.authored * (state.music ? Music : Effects); state.source.volume = state.applied; } }
        /// <summary>
        /// A class rather than a struct, so changes made to the loop variable inside foreach
        /// persist in the list.
        /// </summary>
        private sealed class VolumeState { public AudioSource source; public float authored, applied; public bool music; }
    }

    
    /// <summary>
    /// Created only when the player starts with --cozy-smoke, this runs one scripted pass through
    /// menu, intro comic, gameplay, pause and restart.
    /// </summary>
    public sealed class CozyStandaloneSmoke : MonoBehaviour {
        private readonly Report report = new Report();
        private string output;
        [Serializable] private sealed class Entry { public string name; public bool passed; }
        /// <summary>
        /// Public fields so JsonUtility serializes the whole report, including each check and each
        /// logged error.
        /// </summary>
        [Serializable] private sealed class Report { public string utc,scope; public bool complete,passed; public List<Entry> checks=new List<Entry>(); public List<string> errors=new List<string>();
        }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot() { if (System.Linq.Enumerable.Contains(Environment.GetCommandLineArgs(), "--cozy-smoke")) new GameObject("Explicit Cozy standalone checks").AddComponent<CozyStandaloneSmoke>(); }
        private IEnumerator Start() {
            string[] args = Environment.GetCommandLineArgs(); int at = Array.IndexOf(args, "--cozy-smoke-report");
            // The report goes to the argument after --cozy-smoke-report; if that flag is missing
            // or is the last argument, it goes to cozy-smoke.json under persistentDataPath.
            output = at >= 0 && at + 1 < args.Length ? args[at + 1] : System.IO.Path.Combine(Application.persistentDataPath, "cozy-smoke.json");
            report.utc = DateTime.UtcNow.ToString("O"); report.scope = "Actual Windows standalone startup, serialized menu commands, original comic queue, gameplay, navigation path, autonomous first leap/contact and pause/reset. Public commands rather than mouse input. Headless: no visual/audio/display-mode certification. Runtime listener starts after scene load; inspect player log separately for earlier initialization messages.";
            // From here on every error, assert or exception is recorded, and any one fails the
            // report.
            Application.logMessageReceived += Log;
            // Waits two frames so scene components finish their own startup before being
            // inspected.
            yield return null; yield return null;
            GameSession session = FindAnyObjectByType<GameSession>(); CozyMenuController menu = FindAnyObjectByType<CozyMenuController>(); ComicSequenceController comic=FindAnyObjectByType<ComicSequenceController>(); RoomComicFlow flow=FindAnyObjectByType<RoomComicFlow>();
            Check("Main menu first; timer stopped; intro closed", session && menu && comic && flow && session.State == SessionState.Menu && session.Remaining==300 && menu.CurrentPage == CozyMenuController.Page.Main && !comic.IsShowing && menu.PreviewCamera.enabled);
            // If any core object is missing, the failed first check is written out at once and the
            // run stops.
            if (!session || !menu || !comic || !flow) { Finish(); yield break; }
            PawMenuMusic menuMusic = menu.GetComponent<PawMenuMusic>();
            Check("Menu uses the supplied game clip while world audio is paused", menuMusic && menuMusic.PlayingInMenu && menuMusic.Source.ignoreListenerPause && menuMusic.Source.clip == FindAnyObjectByType<RoomTurntable>().music.clip && AudioListener.pause);
            menu.Execute(CozyMenuController.Command.Play); yield return null;
            Check("Only real level selectable", menu.CurrentPage == CozyMenuController.Page.Levels);
            menu.Execute(CozyMenuController.Command.EnterLivingRoom); yield return null;
            Check("Level entry opens supplied intro with gameplay blocked", comic.IsShowing && flow.IsBlocking && !session.IsRunning);
            // Advances the comic nine times, then waits up to 20 real seconds for it to close. A
            // timeout fails nothing here, but the checks after it will then fail.
            for(int i=0;i<9;i++)comic.Advance(); float until=Time.realtimeSinceStartup+20; while(comic.IsShowing&&Time.realtimeSinceStartup<until)yield return null; yield return null;
            RoomTurntable turntable = FindAnyObjectByType<RoomTurntable>(); RoomCatnipJar jar=FindAnyObjectByType<RoomCatnipJar>();
            Check("Intro completion starts 300-second gameplay and supplied record", session.IsRunning && session.Remaining>295 && turntable && turntable.Playing && turntable.music.isPlaying && turntable.vinyl.isPlaying && turntable.music.clip.length>152);
            Check("Gameplay stops the separate menu source", menuMusic && !menuMusic.PlayingInMenu && !menuMusic.Source.isPlaying);
            Check("Real rig, physical jar and staged garland wired", session.Cat.GetComponentInChildren<Animator>().avatar.isValid && jar && jar.body && jar.lid && session.Cat.GetComponent<CatGarlandAttack>() && session.Garland.BreakSequence && session.Garland.Bulbs.Length==25);
            UnityEngine.AI.NavMeshAgent agent=session.Cat.Movement.Agent; var path=new UnityEngine.AI.NavMeshPath();
            // The query uses the agent's own type and area mask, so a complete path means this
            // agent could walk to the garland approach point.
            bool pathReady=agent.enabled&&agent.isOnNavMesh&&UnityEngine.AI.NavMesh.CalculatePath(session.Cat.transform.position,session.Cat.GarlandAttack.ApproachPosition,new UnityEngine.AI.NavMeshQueryFilter{agentTypeID=agent.agentTypeID,areaMask=agent.areaMask},path)&&path.status==UnityEngine.AI.NavMeshPathStatus.PathComplete;
            Check("Built cat is attached to saved navigation and has a complete approach path", pathReady);
            // Waits up to 25 real seconds for the garland to drop from 3 health, tracking the
            // cat's highest y; a peak above 1 is counted as a leap.
            float peak=session.Cat.transform.position.y; until=Time.realtimeSinceStartup+25; while(session.IsRunning&&session.Garland.Health==3&&Time.realtimeSinceStartup<until){peak=Mathf.Max(peak,session.Cat.transform.position.y);yield return null;}
            Check("Built AI autonomously leaps and makes actual first paw contact", session.IsRunning && session.Garland.Health==2 && peak>1f);
            session.TogglePause();
            float time = session.Remaining;
            // A real-time wait, so it elapses even if pausing stops scaled time, and the timer
            // must still equal the snapshot afterwards.
            yield return new WaitForSecondsRealtime(.15f);
            Check("Pause freezes timer and opens new menu", session.State == SessionState.Paused && session.Remaining == time && menu.CurrentPage == CozyMenuController.Page.Pause);
            Check("Pause restarts menu music without unpausing world sounds", menuMusic && menuMusic.PlayingInMenu && AudioListener.pause);
            menu.Execute(CozyMenuController.Command.MainMenu);
            yield return null;
            Check("Return to main resets round", session.State == SessionState.Menu && session.Remaining == 300 && menu.CurrentPage == CozyMenuController.Page.Main);
            // Restart runs straight from the main menu state, so this check covers a reset after
            // the round was already torn down.
            session.Restart(); yield return null;
            Check("Retry resets physical objects and garland", session.IsRunning && session.Garland.Health == 3 && !jar.Opened && !jar.Pushed && session.Player.Mode == PlayerMovementMode.Walking);
            Finish();
        }
        private void Check(string name, bool passed) { report.checks.Add(new Entry { name = name, passed = passed }); }
        /// <summary>
        /// Warnings and plain log messages are ignored; only errors, asserts and exceptions are
        /// kept, with their stack traces.
        /// </summary>
        private void Log(string text, string stack, LogType type) { if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert) report.errors.Add(text + "\n" + stack); }
        /// <summary>
        /// Passing needs no logged errors and every check passed. The report folder is created if
        /// absent, and the exit code is 0 for pass, 1 for fail.
        /// </summary>
        private void Finish() { Application.logMessageReceived -= Log; report.complete = true; report.passed = report.errors.Count == 0 && System.Linq.Enumerable.All(report.checks, c => c.passed); string directory = System.IO.Path.GetDirectoryName(output); if (!string.IsNullOrEmpty(directory)) System.IO.Directory.CreateDirectory(directory); System.IO.File.WriteAllText(output, JsonUtility.ToJson(report, true)); Application.Quit(report.passed ? 0 : 1); }
    }

    /// <summary>
    /// Fades a climbable surface's marks in when the player's eye is near and has a clear line to
    /// them, brighter when that surface is the interaction focus.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FurnitureGripCue : MonoBehaviour
    {
        [SerializeField] private RoomSurfaceClimb grip;
        [SerializeField] private LineRenderer[] marks;
        /// <summary>
        /// Compared against the distance from the player's eye to LowerMarker.
        /// </summary>
        [SerializeField] private float revealDistance = 1.1f;
        [SerializeField] private Color quietColour = new Color(.65f,.48f,.25f,.72f);
        [SerializeField] private Color focusedColour = new Color(.96f,.84f,.55f,.95f);
        /// <summary>
        /// Period of the alpha pulse; LateUpdate treats any value below 1 second as 1.
        /// </summary>
        [SerializeField] private float breathingSeconds=4.5f;
        /// <summary>
        /// One property block reused for all marks, so colour changes need no per-renderer material
        /// copies.
        /// </summary>
        private MaterialPropertyBlock block;
        private PlayerInteractor interactor;
        private float opacity, clock;
        public RoomSurfaceClimb Grip => grip;
        public float VisibleOpacity => opacity;
        public int MarkCount => marks != null ? marks.Length : 0;
        /// <summary>
        /// World position of the middle vertex of the first mark, e.g. index 2 of 5 points; falls
        /// back to this object's position when that mark is missing or empty.
        /// </summary>
        public Vector3 LowerMarker
        {
            get
            {
                if (marks == null || marks.Length == 0 || !marks[0] || marks[0].positionCount <= 0)
                {
                    return transform.position;
                }
                return marks[0].transform.TransformPoint(marks[0].GetPosition(marks[0].positionCount / 2));
            }
        }

        /// <summary>
        /// Used when building the object: sets owner and marks, resets the fade, and starts hidden.
        /// </summary>
        public void Configure(RoomSurfaceClimb owner, LineRenderer[] authoredMarks)
        {
            grip = owner;
            marks = authoredMarks;
            opacity = 0f;
            clock = 0f;
            EnsureReferences();
            ApplyColour(quietColour, 0f);
        }

        private void OnEnable()
        {
            EnsureReferences();
            opacity = 0f;
            clock = 0f;
            ApplyColour(quietColour, 0f);
        }

        private void EnsureReferences()
        {
            if (block == null)
            {
                block = new MaterialPropertyBlock();
            }
            // The interactor can only be found once the grip's session has a player, so LateUpdate
            // retries while it is still unset.
            if (grip && grip.session && grip.session.Player)
            {
                interactor = grip.session.Player.GetComponent<PlayerInteractor>();
            }
        }

        private void LateUpdate()
        {
            if (!grip || !grip.session || !grip.session.Player || marks == null || marks.Length == 0)
            {
                return;
            }
            // While paused the marks keep their last look instead of fading out.
            if (grip.session.State == SessionState.Paused) return;
            if (!grip.session.IsRunning)
            {
                opacity = 0f;
                ApplyColour(quietColour, 0f);
                return;
            }
            if (!interactor)
            {
                EnsureReferences();
            }
            Vector3 eye = grip.session.Player.EyePosition;
            Vector3 marker = LowerMarker;
            float distance = Vector3.Distance(eye, marker);
            // Focused only when the interactor targets this exact grip and reports it can interact
            // right now.
            bool focused = interactor && ReferenceEquals(interactor.Focus, grip) && interactor.CanInteract;
            // Hidden beyond revealDistance or when anything on the layers in mask 768 blocks the
            // line from eye to marker; triggers are ignored.
            bool visible = distance < revealDistance && !Physics.Linecast(eye, marker, 768, QueryTriggerInteraction.Ignore);
            // Target alpha is 1 when focused, 0.6 when just visible, and 0 while the grip is
            // disabled, being climbed or out of sight.
            float target = grip.enabled && !grip.Climbing && visible ? (focused ? 1f : .6f) : 0f;
            // Moves at 3.5 per second, so a full fade takes about 0.29 s and 0 to 0.6 about 0.17
            // s.
            opacity = Mathf.MoveTowards(opacity, target, Time.deltaTime * 3.5f);
            clock += Time.deltaTime;
            // Pulses alpha by ±8% over breathingSeconds; at 4.5 s, opacity 0.6 swings between
            // about 0.55 and 0.65.
            float breath = 1f + .08f * Mathf.Sin(clock * Mathf.PI * 2f / Mathf.Max(1f, breathingSeconds));
            // Unfocused marks sit 12% of the way from the quiet to the focused colour.
            ApplyColour(Color.Lerp(quietColour, focusedColour, focused ? 1f : .12f), Mathf.Clamp01(opacity * breath));
        }

        /// <summary>
        /// Multiplies the colour's own alpha by the given alpha. Both colour property names are
        /// set, so the colour applies whichever of the two the line's shader uses.
        /// </summary>
        private void ApplyColour(Color colour, float alpha)
        {
            if (marks == null) return;
            if (block == null) block = new MaterialPropertyBlock();
            colour.a *= alpha;
            foreach (LineRenderer line in marks)
            {
                if (!line) continue;
                // Renderers below a tiny alpha are switched off rather than drawn fully
                // transparent.
                line.enabled = alpha > .002f;
                line.GetPropertyBlock(block);
                block.SetColor("_BaseColor", colour);
                block.SetColor("_Color", colour);
                line.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// Hides the marks so a disabled cue leaves nothing drawn.
        /// </summary>
        private void OnDisable() { ApplyColour(quietColour, 0f); }
    }

    /// <summary>
    /// Builds a row of life pips in the parent's top-right corner and lights the first AliveCount
    /// of them.
    /// </summary>
    public sealed class GarlandHealthPips : MonoBehaviour
    {
        private GarlandPipGraphic[] dots;
        public RectTransform Target { get; private set; }
        public int AliveCount { get; private set; }
        public int Count => dots != null ? dots.Length : 0;

        public void Configure(int count)
        {
            // Rebuilds only when the count changes; the old strip is destroyed first so pips never
            // pile up.
            if (dots != null && dots.Length == count) return;
            if (Target) { Destroy(Target.gameObject); }
            var strip = new GameObject("Garland glowing lives", typeof(RectTransform));
            Target = strip.GetComponent<RectTransform>();
            Target.SetParent(transform, false);
            Target.anchorMin = Target.anchorMax = Vector2.one;
            Target.pivot = Vector2.one;
            Target.anchoredPosition = new Vector2(0f, -2f);
            // Each pip takes 38 px, with the last gap removed: 3 pips give 112 px.
            Target.sizeDelta = new Vector2(count * 38f - 2f, 40f);
            dots = new GarlandPipGraphic[count];
            for (int i = 0; i < count; i++)
            {
                var dot = new GameObject("Life " + (i + 1), typeof(RectTransform), typeof(CanvasRenderer)).GetComponent<RectTransform>();
                dot.SetParent(Target, false);
                dot.anchorMin = dot.anchorMax = new Vector2(.5f, .5f);
                // Centres the row: with 3 pips the x positions are -38, 0 and 38.
                dot.anchoredPosition = new Vector2((i - (count - 1) * .5f) * 38f, 0f);
                dot.sizeDelta = Vector2.one * 36f;
                dots[i] = dot.gameObject.AddComponent<GarlandPipGraphic>();
                dots[i].color = GarlandController.BulbTint(i);
                dots[i].raycastTarget = false;
            }
        }

        /// <summary>
        /// Example: alive 2 with count 3 lights pips 0 and 1 and dims pip 2. Alive is clamped to
        /// 0..count, and only pips whose state changed are rebuilt.
        /// </summary>
        public void Refresh(int alive, int count)
        {
            Configure(count);
            AliveCount = Mathf.Clamp(alive, 0, count);
            for (int i = 0; i < count; i++)
            {
                if (dots[i].lit == (i < AliveCount)) continue;
                dots[i].lit = i < AliveCount;
                dots[i].SetVerticesDirty();
            }
        }
    }

    /// <summary>
    /// Draws one pip as six concentric rings of 48 vertices joined into bands, coloured as a
    /// glowing disc or a dim grey one.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class GarlandPipGraphic : MaskableGraphic
    {
        public bool lit = true;
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Vector2 c = rectTransform.rect.center;
            float side = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height);
            Color bright = color, soft = lit ? Color.Lerp(bright, Color.white, .72f) : new Color(.25f,.28f,.31f,.6f);
            // Fractions of the rect's shorter side; radius 0 folds ring 0 onto the centre, and 0.5
            // reaches the rect edge.
            float[] radii = new[] { 0f, .16f, .23f, .31f, .4f, .5f };
            // A lit pip has a white-tinted core and a halo fading to transparent; an unlit pip is
            // a grey disc out to 0.31 that drops to clear.
            Color[] colours = lit
                ? new[] { soft, soft, bright, new Color(bright.r,bright.g,bright.b,.28f), new Color(bright.r,bright.g,bright.b,.07f), new Color(bright.r,bright.g,bright.b,0f) }
                : new[] { soft, soft, soft, new Color(.25f,.28f,.31f,0f), Color.clear, Color.clear };
            for (int ring = 0; ring < radii.Length; ring++)
            {
                for (int seg = 0; seg < 48; seg++)
                {
                    float a = seg * Mathf.PI * 2f / 48f;
                    vh.AddVert(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * side * radii[ring], colours[ring], Vector2.zero);
                }
            }
            for (int ring = 0; ring < radii.Length - 1; ring++)
            {
                for (int seg = 0; seg < 48; seg++)
                {
                    // Vertex a sits in ring `ring` and c2 straight outward in the next ring; the
                    // modulo joins segment 47 back to 0, giving 5 bands × 48 × 2 = 480 triangles.
                    int a = ring * 48 + seg, b = ring * 48 + ((seg + 1) % 48), c2 = a + 48, d = b + 48;
                    vh.AddTriangle(a, c2, b); vh.AddTriangle(b, c2, d);
                }
            }
        }
    }
}
