// Stand-in for UnityEngine.InputSystem.InputActionAsset: action maps read from .inputactions JSON, found by "Map/Action".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        readonly List<InputAction> actions = new List<InputAction>();

        /// <summary>When set, the asset's actions read only these devices.</summary>
        public ReadOnlyArray<InputDevice>? devices { get; set; }

        public void Enable() { foreach (InputAction action in actions) action.Enable(); }
        public void Disable() { foreach (InputAction action in actions) action.Disable(); }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (actionNameOrId == null) throw new ArgumentNullException(nameof(actionNameOrId));
            int slash = actionNameOrId.IndexOf('/');
            string map = slash < 0 ? null : actionNameOrId.Substring(0, slash);
            string action = slash < 0 ? actionNameOrId : actionNameOrId.Substring(slash + 1);
            InputAction found = actions.FirstOrDefault(a => Same(a.actionName, action) && (map == null || Same(a.mapName, map)))
                ?? actions.FirstOrDefault(a => a.id != null && Same(a.id.Trim('{', '}'), actionNameOrId.Trim('{', '}')));
            if (found == null && throwIfNotFound)
                throw new ArgumentException($"No action '{actionNameOrId}' in '{this}'", nameof(actionNameOrId));
            return found;
        }

        public IEnumerator<InputAction> GetEnumerator() => actions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Reads the .inputactions JSON format: maps with actions and bindings (composites by isComposite/isPartOfComposite).</summary>
        public static InputActionAsset FromJson(string json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            // Processors, interactions, control schemes and binding groups in the JSON are not
            // read here, whereas Unity's FromJson loads them.
            var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
            using JsonDocument document = JsonDocument.Parse(json, options);
            JsonElement root = document.RootElement;
            var asset = CreateInstance<InputActionAsset>();
            asset.name = Text(root, "name") ?? "";
            if (!root.TryGetProperty("maps", out JsonElement maps)) return asset;
            foreach (JsonElement map in maps.EnumerateArray())
            {
                string mapName = Text(map, "name") ?? "";
                var mapActions = new List<InputAction>();
                if (map.TryGetProperty("actions", out JsonElement actionList))
                    foreach (JsonElement a in actionList.EnumerateArray())
                    {
                        string typeName = Text(a, "type");
                        var type = typeName != null && Enum.TryParse(typeName, true, out InputActionType t) ? t : InputActionType.Value;
                        mapActions.Add(new InputAction(Text(a, "name"), type) { mapName = mapName, id = Text(a, "id"), asset = asset });
                    }
                if (map.TryGetProperty("bindings", out JsonElement bindingList))
                {
                    ActionBinding composite = null;
                    foreach (JsonElement b in bindingList.EnumerateArray())
                    {
                        string path = Text(b, "path") ?? "";
                        if (Flag(b, "isPartOfComposite"))
                        {
                            composite?.AddPart(Text(b, "name") ?? "", path);
                            continue;
                        }
                        InputAction target = Target(mapActions, mapName, Text(b, "action"));
                        bool isComposite = Flag(b, "isComposite");
                        var binding = isComposite ? new ActionBinding(path, true) : new ActionBinding(path);
                        composite = isComposite ? binding : null;
                        target?.bindings.Add(binding);
                    }
                }
                asset.actions.AddRange(mapActions);
            }
            return asset;
        }

        /// <summary>An independent copy: same maps, actions and bindings, disabled, without a device filter.</summary>
        internal override Object CloneAsset()
        {
            var copy = CreateInstance<InputActionAsset>();
            copy.name = name + "(Clone)";
            foreach (InputAction action in actions)
            {
                var clone = (InputAction)((ICloneable)action).Clone();
                clone.asset = copy;
                copy.actions.Add(clone);
            }
            return copy;
        }

        internal override void DestroyNow()
        {
            Disable();
            base.DestroyNow();
        }

        static InputAction Target(List<InputAction> mapActions, string mapName, string action)
        {
            if (string.IsNullOrEmpty(action)) return null;
            if (action.StartsWith(mapName + "/", StringComparison.OrdinalIgnoreCase)) action = action.Substring(mapName.Length + 1);
            return mapActions.FirstOrDefault(a => Same(a.actionName, action))
                ?? mapActions.FirstOrDefault(a => a.id != null && Same(a.id.Trim('{', '}'), action.Trim('{', '}')));
        }

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        static string Text(JsonElement e, string property) =>
            e.TryGetProperty(property, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        static bool Flag(JsonElement e, string property) =>
            e.TryGetProperty(property, out JsonElement v) && (v.ValueKind == JsonValueKind.True ||
                v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out bool b) && b);
    }
}
