// Stand-in for UnityEngine.InputSystem.InputAction: reads its bound device controls (and 2D vector composites) while enabled.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public class InputAction : ICloneable, IDisposable
    {
        const float PressPoint = 0.5f;

        internal readonly string actionName;
        internal readonly InputActionType actionType;
        internal string mapName;
        internal string id;
        internal InputActionAsset asset;
        internal readonly List<ActionBinding> bindings = new List<ActionBinding>();

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            actionName = name ?? "";
            actionType = type;
            if (!string.IsNullOrEmpty(binding)) bindings.Add(new ActionBinding(binding));
        }

        public bool enabled { get; private set; }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Dispose() => enabled = false;

        public bool IsPressed() => Read(false, out Vector2 v, out bool _) && v.magnitude >= PressPoint;
        public bool WasPressedThisFrame() => IsPressed() && !WasPressed(true);

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!Read(false, out Vector2 value, out bool isVector)) return default;
            if (typeof(TValue) == typeof(Vector2) && isVector) return (TValue)(object)value;
            if (typeof(TValue) == typeof(float) && !isVector) return (TValue)(object)value.x;
            throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from action '{this}' " +
                $"(its control gives {(isVector ? "Vector2" : "float")})");
        }

        public override string ToString() => string.IsNullOrEmpty(mapName) ? actionName : mapName + "/" + actionName;

        object ICloneable.Clone()
        {
            var copy = new InputAction(actionName, actionType) { mapName = mapName, id = id };
            copy.bindings.AddRange(bindings);
            return copy;
        }

        bool WasPressed(bool previous) => Read(previous, out Vector2 v, out bool _) && v.magnitude >= PressPoint;

        IEnumerable<InputDevice> Sources()
        {
            var filter = asset != null ? asset.devices : null;
            return filter.HasValue ? filter.Value.Where(d => d != null && d.added) : InputSystem.Devices;
        }

        /// <summary>The value of the most actuated binding, at this or the previous frame; false if disabled or nothing is bound.</summary>
        bool Read(bool previous, out Vector2 value, out bool isVector)
        {
            value = default;
            isVector = false;
            // actionType plays no part here, so every action keeps the largest magnitude, whereas
            // in Unity a PassThrough action skips this choice and follows whichever control
            // changed last.
            if (!enabled) return false;
            bool found = false;
            var sources = Sources().ToList();
            foreach (ActionBinding binding in bindings)
            {
                if (!binding.TryRead(sources, previous, out Vector2 v, out bool vector)) continue;
                if (!found || v.magnitude > value.magnitude) { value = v; isVector = vector; }
                found = true;
            }
            return found;
        }
    }

    /// <summary>One binding of an action: a control path, or a 2D vector composite of up/down/left/right parts.</summary>
    internal sealed class ActionBinding
    {
        readonly string path;
        readonly bool composite;
        readonly bool vector2D;
        readonly int mode = 1; // 0 analog, 1 digital normalized (the default), 2 digital
        readonly List<(string part, string path)> parts = new List<(string, string)>();

        internal ActionBinding(string path) => this.path = path;

        /// <summary>A composite binding, e.g. "2DVector" or "2DVector(mode=2)"; its parts are added after it.</summary>
        internal ActionBinding(string compositePath, bool isComposite)
        {
            composite = isComposite;
            path = compositePath;
            int open = compositePath.IndexOf('(');
            string kind = (open < 0 ? compositePath : compositePath.Substring(0, open)).Trim();
            vector2D = kind.Equals("2DVector", StringComparison.OrdinalIgnoreCase) || kind.Equals("Dpad", StringComparison.OrdinalIgnoreCase);
            if (open < 0) return;
            foreach (string parameter in compositePath.Substring(open + 1).TrimEnd(')').Split(','))
            {
                string[] pair = parameter.Split('=');
                if (pair.Length == 2 && pair[0].Trim().Equals("mode", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(pair[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int m)) mode = m;
            }
        }

        internal void AddPart(string part, string partPath) => parts.Add((part, partPath));

        internal bool TryRead(List<InputDevice> devices, bool previous, out Vector2 value, out bool isVector)
        {
            if (!composite) return ReadPath(path, devices, previous, out value, out isVector);
            value = default;
            isVector = true;
            // Only 2DVector and Dpad composites are read, so composites such as 1DAxis or
            // ButtonWithOneModifier give nothing here, though Unity evaluates them.
            if (!vector2D) return false;
            bool found = false;
            float up = Part("up", devices, previous, ref found), down = Part("down", devices, previous, ref found);
            float left = Part("left", devices, previous, ref found), right = Part("right", devices, previous, ref found);
            if (!found) return false;
            if (mode != 0)
            {
                up = up >= 0.5f ? 1f : 0f; down = down >= 0.5f ? 1f : 0f;
                left = left >= 0.5f ? 1f : 0f; right = right >= 0.5f ? 1f : 0f;
            }
            value = new Vector2(right - left, up - down);
            if (mode == 1 && value.magnitude > 0f) value = value.normalized;
            return true;
        }

        float Part(string name, List<InputDevice> devices, bool previous, ref bool found)
        {
            float best = 0f;
            foreach (var p in parts)
            {
                if (!p.part.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
                if (!ReadPath(p.path, devices, previous, out Vector2 v, out bool _)) continue;
                found = true;
                best = Mathf.Max(best, v.magnitude);
            }
            return best;
        }

        /// <summary>Reads "&lt;Layout&gt;/control" from every matching device and keeps the most actuated value.</summary>
        static bool ReadPath(string path, List<InputDevice> devices, bool previous, out Vector2 value, out bool isVector)
        {
            value = default;
            isVector = false;
            // Only <Layout>/control paths resolve, so usages, wildcards and nested controls such
            // as leftStick/x, which Unity's paths allow, match nothing here.
            if (string.IsNullOrEmpty(path) || path[0] != '<') return false;
            int close = path.IndexOf('>');
            if (close < 0 || close + 2 > path.Length || path[close + 1] != '/') return false;
            string layout = path.Substring(1, close - 1);
            string control = path.Substring(close + 2);
            bool found = false;
            foreach (InputDevice device in devices)
            {
                if (!IsLayout(device, layout) || !device.TryRead(control, previous, out Vector2 v, out bool vector)) continue;
                if (!found || v.magnitude > value.magnitude) { value = v; isVector = vector; }
                found = true;
            }
            return found;
        }

        static bool IsLayout(InputDevice device, string layout)
        {
            for (Type t = device.GetType(); t != null && t != typeof(InputControl); t = t.BaseType)
                if (t.Name.Equals(layout, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    public static class InputActionSetupExtensions
    {
        public struct BindingSyntax
        {
        }

        public static BindingSyntax AddBinding(this InputAction action, string path, string interactions = null,
            string processors = null, string groups = null)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            // interactions, processors and groups are ignored here, whereas Unity stores them on
            // the new binding.
            action.bindings.Add(new ActionBinding(path));
            return new BindingSyntax();
        }
    }
}
