// The stand-in's own UI hooks for a host (not a Unity API): what the screen shows, clicks by text, controls set by object name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.StandIn
{
    public static class Ui
    {
        /// <summary>
        /// The texts of active, enabled UI Texts under enabled canvases (not under a CanvasGroup faded to 0),
        /// in drawing order, then the labels and buttons of the last GUI pass.
        /// </summary>
        public static List<string> Shown()
        {
            var found = new List<(Canvas root, List<int> path, string text)>();
            foreach (Text t in Object.Live<Text>(false))
            {
                if (!t.isActiveAndEnabled || !GraphicRaycaster.UnderEnabledCanvases(t.transform) || CanvasGroup.AlphaAt(t.transform) <= 0) continue;
                string text = TextGenerator.Visible(t.text, t.supportRichText).Trim();
                if (text.Length > 0) found.Add((RootCanvas(t.transform), GraphicRaycaster.Path(t.transform), text));
            }
            found.Sort((a, b) => a.root.sortingOrder != b.root.sortingOrder ? a.root.sortingOrder.CompareTo(b.root.sortingOrder)
                : a.root.Id != b.root.Id ? a.root.Id.CompareTo(b.root.Id) : GraphicRaycaster.Later(a.path, b.path) ? 1 : GraphicRaycaster.Later(b.path, a.path) ? -1 : 0);
            var shown = found.Select(f => f.text).ToList();
            foreach (GuiPass.Entry e in GuiPass.Last) if (e.text.Trim().Length > 0) shown.Add(e.text);
            return shown;
        }

        /// <summary>
        /// Clicks the active, interactable Button or Toggle whose label Text shows this text, or picks the Dropdown
        /// option with this text: pointer enter, press (selection), click and exit reach the handlers under the
        /// control's centre as the event system sends them, so a control covered by another UI element is not reached.
        /// Otherwise clicks whatever takes clicks under a shown Text with this text (a click-through overlay's hint), or
        /// queues a click on the IMGUI button with this label for the next GUI pass. Returns whether one was clicked.
        /// </summary>
        public static bool Click(string text)
        {
            foreach (Selectable control in Object.Live<Selectable>(false).ToArray())
            {
                if (!(control is Button || control is Toggle || control is Dropdown) || !Usable(control)) continue;
                int option = -1;
                if (control is Dropdown dropdown)
                {
                    option = dropdown.options.FindIndex(o => Matches(o.text, text, true));
                    if (option < 0) continue;
                }
                else if (!control.GetComponentsInChildren<Text>().Any(t => t.isActiveAndEnabled && Matches(t.text, text, t.supportRichText))) continue;
                if (Press(control.transform, control, option)) return true;
            }
            foreach (Text t in Object.Live<Text>(false).ToArray())
                if (t.isActiveAndEnabled && t.GetComponentInParent<Selectable>() == null && GraphicRaycaster.UnderEnabledCanvases(t.transform)
                    && CanvasGroup.AlphaAt(t.transform) > 0 && Matches(t.text, text, t.supportRichText) && Press(t.transform, null, -1)) return true;
            foreach (GuiPass.Entry e in GuiPass.Last)
                if (e.button && Matches(e.text, text, false)) { GuiPass.QueueClick(e.text); return true; }
            return false;
        }

        /// <summary>
        /// Sets the Slider (a number), Toggle (true/false) or Dropdown (an index or an option's text) on the active
        /// object with this name through its value setter, so its events fire. Returns whether a control took the value.
        /// </summary>
        public static bool Set(string objectName, string value)
        {
            value = (value ?? "").Trim();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go || !go.activeInHierarchy || go.name != objectName) continue;
                var slider = go.GetComponent<Slider>();
                if (slider != null && Usable(slider) && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
                {
                    slider.value = number;
                    return true;
                }
                var toggle = go.GetComponent<Toggle>();
                if (toggle != null && Usable(toggle) && TryBool(value, out bool on))
                {
                    toggle.isOn = on;
                    return true;
                }
                var dropdown = go.GetComponent<Dropdown>();
                if (dropdown != null && Usable(dropdown))
                {
                    int index = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) && i >= 0 && i < dropdown.options.Count
                        ? i : dropdown.options.FindIndex(o => Matches(o.text, value, true));
                    if (index < 0) continue;
                    dropdown.value = index;
                    return true;
                }
            }
            return false;
        }

        static bool Usable(Selectable control) =>
            control.IsActive() && control.IsInteractable() && GraphicRaycaster.UnderEnabledCanvases(control.transform);

        static bool Matches(string shown, string wanted, bool richText) =>
            string.Equals(TextGenerator.Visible(shown, richText).Trim(), (wanted ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        static bool TryBool(string value, out bool on)
        {
            switch (value.ToLowerInvariant())
            {
                case "true": case "on": case "1": case "yes": on = true; return true;
                case "false": case "off": case "0": case "no": on = false; return true;
                default: on = false; return false;
            }
        }

        static Canvas RootCanvas(Transform t)
        {
            Canvas root = null;
            for (; t != null; t = t.parent) if (t.gameObject.GetComponent(typeof(Canvas)) is Canvas c) root = c;
            return root;
        }

        /// <summary>Clicks at the centre of the rect: the control (when given) must be what takes the click there.</summary>
        static bool Press(Transform at, Selectable control, int option)
        {
            if (!(at is RectTransform rt)) return false;
            Canvas root = RootCanvas(rt);
            Camera cam = root != null && root.renderMode == RenderMode.WorldSpace ? root.worldCamera : null;
            Vector2 point = RectTransformUtility.ScreenRect(rt, cam).center;
            Graphic hit = GraphicRaycaster.Topmost(point);
            GameObject target = hit != null ? Dispatch.Handler<IPointerClickHandler>(hit.gameObject) : null;
            if (target == null || control != null && target != control.gameObject) return false;

            EventSystem events = EventSystem.current;
            var data = new PointerEventData(events) { button = PointerEventData.InputButton.Left, position = point };
            var chain = new List<GameObject>();
            for (Transform t = hit.transform; t != null; t = t.parent) chain.Add(t.gameObject);
            foreach (GameObject go in chain) Dispatch.Execute<IPointerEnterHandler>(go, h => h.OnPointerEnter(data));
            if (events != null)
            {
                if (Dispatch.Handler<ISelectHandler>(hit.gameObject) != events.currentSelectedGameObject) events.SetSelectedGameObject(null);
                if (control != null && control.IsInteractable()) events.SetSelectedGameObject(control.gameObject);
            }
            Dispatch.ExecuteHierarchy<IPointerClickHandler>(hit.gameObject, h => h.OnPointerClick(data));
            if (option >= 0 && control is Dropdown dropdown && dropdown.expanded)
            {
                dropdown.value = option;
                dropdown.Hide();
            }
            foreach (GameObject go in chain) Dispatch.Execute<IPointerExitHandler>(go, h => h.OnPointerExit(data));
            return true;
        }
    }
}
