/*
 * Keeps UI Text and Dropdown components in loaded scenes showing either their Russian source
 * string or an English rendering, switching on a language preference stored in PlayerPrefs. A
 * single persistent manager registers components by scanning scenes on scene load, on language
 * change and every LateUpdate. For each component it remembers the Russian source and the last
 * text it wrote, so text that other code changes is adopted as a new source. Translation tries an
 * exact LocalizationCatalog lookup, then splits the string on tags, separators, level numbers and
 * labelled suffixes, and records any string it cannot resolve. LanguageSelector drives the switch
 * from a two-option dropdown.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SeldeTor.Presentation;
using UnityEngine;
using UnityEngine.SceneManagement;
using UI = UnityEngine.UI;

namespace SeldeTor.Localization {
    /// <summary>
    /// The very late execution order makes this LateUpdate run after most other scripts'
    /// LateUpdate, so text they set in the same frame is translated before rendering.
    /// </summary>
    [DefaultExecutionOrder(32000), DisallowMultipleComponent]
    public sealed class GameLocalization : MonoBehaviour {
        public const string PreferenceKey = "VasyaTheCat.Language";
        public const string FontResourcePath = "UI/Comfortaa";
        const string ManagerName = "Vasya UI localization";
        static GameLocalization instance;
        /// <summary>
        /// Guards a single PlayerPrefs read; language is 0 for Russian and 1 for English.
        /// </summary>
        static bool loaded;
        static int language;
        static Font interfaceFont;
        /// <summary>
        /// While the font is missing, each InterfaceFont access retries Resources.Load, but the
        /// warning is logged only once.
        /// </summary>
        static bool warnedFont;
        public static event Action<int> LanguageChanged;
        /// <summary>
        /// Loads the preference lazily, so it can be read before any manager exists.
        /// </summary>
        public static int CurrentLanguage { get { LoadPreference(); return language; } }
        public static IReadOnlyCollection<string> MissingTranslations => missing;
        public static Font InterfaceFont {
            get {
                if (!interfaceFont) interfaceFont = Resources.Load<Font>(FontResourcePath);
                if (!interfaceFont && !warnedFont) { warnedFont = true; Debug.LogWarning("Comfortaa resource missing: Resources/UI/Comfortaa.ttf. Existing fonts are kept until it is available."); }
                return interfaceFont;
            }
        }

        /// <summary>
        /// source is the Russian key and last is the text written at the previous refresh; a
        /// mismatch with the live text means other code changed it.
        /// </summary>
        sealed class TextRow { public UI.Text text; public string source, last; }
        sealed class OptionRow { public string source, last; }
        sealed class DropdownRow { public UI.Dropdown dropdown; public readonly Dictionary<UI.Dropdown.OptionData,OptionRow> options = new Dictionary<UI.Dropdown.OptionData,OptionRow>(); }
        /// <summary>
        /// Each map gives duplicate-free lookup, and its paired list is walked backwards so
        /// destroyed entries can be removed mid-loop.
        /// </summary>
        readonly Dictionary<UI.Text,TextRow> textMap = new Dictionary<UI.Text,TextRow>();
        readonly List<TextRow> texts = new List<TextRow>();
        readonly Dictionary<UI.Dropdown,DropdownRow> dropdownMap = new Dictionary<UI.Dropdown,DropdownRow>();
        readonly List<DropdownRow> dropdowns = new List<DropdownRow>();
        /// <summary>
        /// Ordinal set, so each untranslated string is recorded once.
        /// </summary>
        static readonly HashSet<string> missing = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// English-to-Russian map, used to turn English text found in a scene back into its Russian
        /// key.
        /// </summary>
        static readonly Dictionary<string,string> reverse = BuildReverse();

        /// <summary>
        /// AddComponent runs Awake immediately, which sets instance, so later Ensure calls return
        /// the same manager.
        /// </summary>
        public static GameLocalization Ensure() {
            if (instance) return instance;
            return new GameObject(ManagerName).AddComponent<GameLocalization>();
        }
        /// <summary>
        /// Creates the manager after the first scene loads, with no scene object needed.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Bootstrap() => Ensure();
        void Awake() {
            if (instance && instance != this) { enabled = false; Destroy(this); return; }
            // Only a bare root object with the manager name, no children and exactly two
            // components (Transform and this) may host the manager; any other copy has Ensure
            // create a proper one and then removes itself.
            if (gameObject.name != ManagerName || transform.parent || transform.childCount > 0 || GetComponents<Component>().Length != 2) { Ensure(); enabled = false; Destroy(this); return; }
            instance = this; DontDestroyOnLoad(gameObject); LoadPreference(); Scan(); RefreshAll();
        }
        /// <summary>
        /// Only the live instance subscribes; the unconditional unsubscribe in OnDisable does
        /// nothing if it never subscribed.
        /// </summary>
        void OnEnable() { if (instance == this) SceneManager.sceneLoaded += SceneLoaded; }
        void OnDisable() => SceneManager.sceneLoaded -= SceneLoaded;
        void OnDestroy() { if (instance == this) instance = null; }
        void SceneLoaded(Scene scene, LoadSceneMode mode) { Scan(); RefreshAll(); }

        /// <summary>
        /// Any stored value other than 1 falls back to Russian.
        /// </summary>
        static void LoadPreference() { if (loaded) return; loaded = true; language = PlayerPrefs.GetInt(PreferenceKey, 0) == 1 ? 1 : 0; }
        /// <summary>
        /// Any value other than 1 selects Russian, so SetLanguage(5) stores 0. The language is
        /// saved, every component is rescanned and retranslated, and only then is LanguageChanged
        /// raised.
        /// </summary>
        public static void SetLanguage(int value) {
            LoadPreference(); language = value == 1 ? 1 : 0;
            PlayerPrefs.SetInt(PreferenceKey, language); PlayerPrefs.Save();
            GameLocalization manager = Ensure(); manager.Scan(); manager.RefreshAll(); LanguageChanged?.Invoke(language);
        }
        public static void ApplyAll(Transform root) {
            if (!root) return;
            // In edit mode only the font is applied; nothing is registered or translated.
            if (!Application.isPlaying) {
                Font font = InterfaceFont;
                if (font) foreach (UI.Text text in root.GetComponentsInChildren<UI.Text>(true)) text.font = font;
                return;
            }
            GameLocalization manager = Ensure();
            foreach (UI.Text text in root.GetComponentsInChildren<UI.Text>(true)) manager.Register(text);
            foreach (UI.Dropdown dropdown in root.GetComponentsInChildren<UI.Dropdown>(true)) manager.Register(dropdown);
            manager.RefreshAll();
        }
        /// <summary>
        /// last is set to the current text so Refresh does not treat it as an outside edit and
        /// overwrite the new source.
        /// </summary>
        public static void SetSource(UI.Text text, string russian) {
            if (!text) return;
            GameLocalization manager = Ensure(); TextRow row = manager.Register(text); row.source = russian ?? ""; row.last = text.text; manager.Refresh(row);
        }

        /// <summary>
        /// A full scene search every frame, so its cost grows with the number of UI components.
        /// </summary>
        void LateUpdate() { if (instance != this) return; Scan(); RefreshAll(); }
        void Scan() {
            // Inactive objects are included, but only objects whose scene is valid and loaded.
            foreach (UI.Text text in FindObjectsByType<UI.Text>(FindObjectsInactive.Include)) if (text.gameObject.scene.IsValid() && text.gameObject.scene.isLoaded) Register(text);
            foreach (UI.Dropdown dropdown in FindObjectsByType<UI.Dropdown>(FindObjectsInactive.Include)) if (dropdown.gameObject.scene.IsValid() && dropdown.gameObject.scene.isLoaded) Register(dropdown);
        }
        TextRow Register(UI.Text text) {
            if (textMap.TryGetValue(text, out TextRow row)) return row;
            // If the starting text is a known English string, its Russian key becomes the source.
            row = new TextRow { text = text, source = AdoptSource(text.text), last = text.text };
            textMap.Add(text, row); texts.Add(row); return row;
        }
        void Register(UI.Dropdown dropdown) {
            if (dropdownMap.ContainsKey(dropdown)) return;
            DropdownRow row = new DropdownRow { dropdown = dropdown }; dropdownMap.Add(dropdown, row); dropdowns.Add(row);
        }
        void RefreshAll() {
            // A destroyed component tests false, and its row is dropped from both collections.
            // Dropdowns go first because they register and update their caption Text, which the
            // text loop below then translates in the same pass.
            for (int d = dropdowns.Count - 1; d >= 0; d--) { DropdownRow row = dropdowns[d]; if (!row.dropdown) { dropdownMap.Remove(row.dropdown); dropdowns.RemoveAt(d); continue; } Refresh(row); }
            for (int i = texts.Count - 1; i >= 0; i--) { TextRow row = texts[i]; if (!row.text) { textMap.Remove(row.text); texts.RemoveAt(i); continue; } Refresh(row); }
        }
        void Refresh(TextRow row) {
            UI.Text text = row.text; Font font = InterfaceFont; if (font && text.font != font) text.font = font;
            // The text component of an InputField is skipped, so what the user types is never
            // rewritten.
            UI.InputField input = text.GetComponentInParent<UI.InputField>(); if (input && input.textComponent == text) return;
            // Outside code changed the text since the last refresh, so the new text becomes the
            // source.
            if (text.text != row.last) row.source = AdoptSource(text.text);
            // Layout is marked for rebuild only when the string actually changes.
            string desired = Translate(row.source); if (text.text != desired) { text.text = desired; UI.LayoutRebuilder.MarkLayoutForRebuild(text.rectTransform); }
            row.last = desired;
        }
        void Refresh(DropdownRow row) {
            UI.Dropdown dropdown = row.dropdown; bool changed = false;
            HashSet<UI.Dropdown.OptionData> current = new HashSet<UI.Dropdown.OptionData>(dropdown.options);
            // Keys are copied first so rows for removed OptionData objects can be deleted during
            // the loop.
            foreach (UI.Dropdown.OptionData option in new List<UI.Dropdown.OptionData>(row.options.Keys)) if (!current.Contains(option)) row.options.Remove(option);
            // A language selector shows its option names untranslated.
            bool raw = dropdown.GetComponent<LanguageSelector>();
            foreach (UI.Dropdown.OptionData option in dropdown.options) {
                if (!row.options.TryGetValue(option, out OptionRow item)) { item = new OptionRow { source = AdoptSource(option.text), last = option.text }; row.options.Add(option, item); }
                if (option.text != item.last) item.source = AdoptSource(option.text);
                string desired = raw ? item.source : Translate(item.source); if (option.text != desired) { option.text = desired; changed = true; }
                item.last = desired;
            }
            // Redraws the caption when any option text changed.
            if (changed) dropdown.RefreshShownValue();
            // The option assets change in place, so the collapsed caption must
            // come from the recognized source, never from its current Russian text.
            if (dropdown.captionText && dropdown.options.Count > 0) {
                // The clamp keeps the index inside the list, and the loop above has just added a
                // row for every current option, so the lookup always finds one.
                OptionRow selected = row.options[dropdown.options[Mathf.Clamp(dropdown.value, 0, dropdown.options.Count - 1)]];
                // Setting last to the live caption text stops the text refresh from adopting that
                // text in place of the selected option's source.
                TextRow caption = Register(dropdown.captionText); caption.source = selected.source; caption.last = dropdown.captionText.text;
            }
        }
        /// <summary>
        /// Null becomes empty. Text containing Cyrillic, or not found in the reverse map, stays as
        /// it is; known English text is replaced by its Russian key.
        /// </summary>
        static string AdoptSource(string value) { value = value ?? ""; return Cyrillic.IsMatch(value) || !reverse.TryGetValue(value, out string source) ? value : source; }
        static Dictionary<string,string> BuildReverse() {
            Dictionary<string,string> result = new Dictionary<string,string>(StringComparer.Ordinal);
            // When two Russian keys share one English value, the first key in catalog order wins.
            foreach (KeyValuePair<string,string> pair in LocalizationCatalog.English) if (!result.ContainsKey(pair.Value)) result.Add(pair.Value, pair.Key);
            return result;
        }
        public static string Translate(string russian) {
            return Translate(russian, CurrentLanguage);
        }
        /// <summary>
        /// Both languages receive the normalized title; only the English target goes through the
        /// English fallback chain.
        /// </summary>
        public static string Translate(string russian, int targetLanguage) {
            string normalized = LocalizationCatalog.NormalizeTitle(russian ?? "");
            if (normalized == "VASYA THE CAT") return normalized;
            if (normalized == "НЕ ДАЙ ПОГАСНУТЬ — АВТОРЫ")
                return targetLanguage == 1 ? "VASYA THE CAT — CREDITS" : "VASYA THE CAT — АВТОРЫ";
            return targetLanguage == 1 ? English(normalized) : normalized;
        }
        /// <summary>
        /// The capture group makes Regex.Split keep each tag as its own element. The Cyrillic class
        /// covers U+0400 to U+04FF.
        /// </summary>
        static readonly Regex Tags = new Regex("(<[^>]+>)", RegexOptions.Compiled), Cyrillic = new Regex("[\\u0400-\\u04ff]", RegexOptions.Compiled);
        static readonly Regex LevelNumber = new Regex("^(УРОВЕНЬ|Уровень) ([0-9]+)$", RegexOptions.Compiled);
        /// <summary>
        /// The lazy first group takes the shortest label before a colon (ASCII or full-width),
        /// followed by a suffix that starts with a sign or digit.
        /// </summary>
        static readonly Regex NumericSuffix = new Regex("^(.+?)([:：]\\s*)([-+0-9][0-9.,:% ×x/ ]*)$", RegexOptions.Compiled);
        /// <summary>
        /// Tries these rules in order and recurses on the pieces it splits off.
        /// </summary>
        static string English(string value) {
            if (LocalizationCatalog.English.TryGetValue(value, out string exact)) return exact;
            if (value == "Русский" || value == "English") return value;
            // Text with no Cyrillic is returned unchanged and is not recorded as missing.
            if (string.IsNullOrEmpty(value) || !Cyrillic.IsMatch(value)) return value;
            foreach (KeyValuePair<string,string> pair in LocalizationCatalog.English)
                if (pair.Key.Contains("\n") && value.Contains(pair.Key)) return English(value.Replace(pair.Key, pair.Value));
            string trimmed = value.Trim();
            // Leading and trailing whitespace is kept as it is and only the trimmed core is
            // translated.
            if (trimmed != value) return value.Substring(0,value.IndexOf(trimmed,StringComparison.Ordinal)) + English(trimmed) + value.Substring(value.IndexOf(trimmed,StringComparison.Ordinal)+trimmed.Length);
            // Tags are kept and only the text between them is translated.
            if (Tags.IsMatch(value)) { var parts = Tags.Split(value); for (int i=0;i<parts.Length;i++) if (!parts[i].StartsWith("<", StringComparison.Ordinal)) parts[i]=English(parts[i]); return string.Concat(parts); }
            // Only the first separator found is used. CRLF is checked before LF, so line breaks
            // are not split in half.
            foreach (string separator in new[]{"\r\n","\n"," — "," · "}) if (value.Contains(separator)) { var parts = value.Split(new string[]{separator},StringSplitOptions.None); for(int i=0;i<parts.Length;i++) parts[i]=English(parts[i]); return string.Join(separator, parts); }
            // "УРОВЕНЬ 3" becomes "LEVEL 3" and "Уровень 12" becomes "Level 12", keeping the
            // original case style.
            Match level = LevelNumber.Match(value); if (level.Success) return (level.Groups[1].Value == "УРОВЕНЬ" ? "LEVEL " : "Level ") + level.Groups[2].Value;
            // If the catalog has the label, "label: 1:30" keeps the separator and the numbers and
            // translates only the label.
            Match suffix = NumericSuffix.Match(value); if (suffix.Success && LocalizationCatalog.English.TryGetValue(suffix.Groups[1].Value, out string localized)) return localized + suffix.Groups[2].Value + suffix.Groups[3].Value;
            // A known label before ": " is swapped, and the rest of the string is translated
            // recursively.
            int colon = value.IndexOf(": ", StringComparison.Ordinal); if (colon > 0 && LocalizationCatalog.English.TryGetValue(value.Substring(0,colon), out string label)) return label + ": " + English(value.Substring(colon+2));
            // Unresolved text is recorded and shown in Russian.
            missing.Add(value); return value;
        }
    }
    /// <summary>
    /// Dropdown that lists the two languages by index, 0 for Russian and 1 for English, and
    /// forwards the user's choice to GameLocalization.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LanguageSelector : MonoBehaviour {
        public UI.Dropdown dropdown; public UI.Text label; bool attached;
        void OnEnable() {
            if (!dropdown) dropdown = GetComponent<UI.Dropdown>(); if (!dropdown) return;
            // The options are rebuilt on each enable, so their indices always match the language
            // values.
            GameLocalization.Ensure(); dropdown.ClearOptions(); dropdown.AddOptions(new List<string>{ "Русский", "English" });
            // attached is set only after subscribing, so OnDisable unsubscribes only after an
            // enable that found a dropdown.
            dropdown.onValueChanged.AddListener(Change); GameLocalization.LanguageChanged += Refresh; attached = true; Refresh(GameLocalization.CurrentLanguage);
            // Registers the label with Russian source "Язык", then brings the whole subtree under
            // the manager.
            if (label) GameLocalization.SetSource(label, "Язык"); GameLocalization.ApplyAll(transform);
        }
        void Change(int value) => GameLocalization.SetLanguage(value);
        void Refresh(int language) {
            if (!dropdown) return;
            // SetValueWithoutNotify still rebuilds the localized caption without
            // sending a fake click through controller or keyboard navigation.
            dropdown.SetValueWithoutNotify(language);
            // Redraws the caption with the newly selected option.
            dropdown.RefreshShownValue();
        }
        /// <summary>
        /// Removes exactly the listener and handler added in OnEnable.
        /// </summary>
        void OnDisable() { if (!attached) return; attached = false; dropdown.onValueChanged.RemoveListener(Change); GameLocalization.LanguageChanged -= Refresh; }
        public void SetLanguage(int value) => GameLocalization.SetLanguage(value);
    }
}
