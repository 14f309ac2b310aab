// Stand-in for the Input System's UnityEngine.InputSystem.InputActionMap and InputActionAsset: named sets of actions, enabled together, read from the .inputactions JSON.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public sealed partial class InputActionMap : IEnumerable<InputAction>
    {
        readonly List<InputAction> _actions = new List<InputAction>();

        public InputActionMap(string name = null) => this.name = name;

        public string name { get; }
        public ReadOnlyArray<InputAction> actions => new ReadOnlyArray<InputAction>(_actions.ToArray());
        /// <summary>
        /// The map counts as enabled in this stub only when it has actions and every one of them is
        /// enabled. Unity reports a map as enabled as soon as any of its actions is enabled.
        /// </summary>
        public bool enabled => _actions.Count > 0 && _actions.All(a => a.enabled);

        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            var action = new InputAction(name, type, binding);
            _actions.Add(action);
            return action;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // This stub matches by name only, ignoring case, while Unity's FindAction also accepts
            // the action's ID.
            var action = _actions.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (action == null && throwIfNotFound)
                throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'");
            return action;
        }

        public void Enable()
        {
            foreach (var action in _actions)
                action.Enable();
        }

        public void Disable()
        {
            foreach (var action in _actions)
                action.Disable();
        }

        public IEnumerator<InputAction> GetEnumerator() => _actions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        readonly List<InputActionMap> _maps = new List<InputActionMap>();

        public ReadOnlyArray<InputActionMap> actionMaps => new ReadOnlyArray<InputActionMap>(_maps.ToArray());

        // Reads the maps, their actions and their bindings from an .inputactions JSON text.
        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            var root = JObject.Parse(json);
            asset.name = (string)root["name"] ?? "";
            foreach (JObject m in root["maps"] as JArray ?? new JArray())
            {
                var map = asset.AddActionMap((string)m["name"]);
                var ids = new Dictionary<string, InputAction>();
                foreach (JObject a in m["actions"] as JArray ?? new JArray())
                {
                    Enum.TryParse((string)a["type"], true, out InputActionType type);
                    var action = map.AddAction((string)a["name"], type);
                    ids[(string)a["id"] ?? action.name] = action;
                }
                // Only each binding's path is kept in this stub. The interactions, processors,
                // groups and composite flags that Unity also reads from the JSON are ignored, and
                // bindings with no path are dropped.
                foreach (JObject b in m["bindings"] as JArray ?? new JArray())
                {
                    var target = (string)b["action"];
                    var action = target == null ? null : ids.TryGetValue(target, out var byId) ? byId : map.FindAction(target);
                    if (action != null && !string.IsNullOrEmpty((string)b["path"]))
                        action.AddBinding((string)b["path"]);
                }
            }
            return asset;
        }

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name);
            _maps.Add(map);
            return map;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            // This stub matches maps by name only, while Unity also accepts a map's ID.
            var map = _maps.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (map == null && throwIfNotFound)
                throw new ArgumentException($"No action map '{nameOrId}' in asset '{name}'");
            return map;
        }

        // "Map/Action", or the first action of that name in any map.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            var slash = actionNameOrId.IndexOf('/');
            var action = slash >= 0
                ? FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1))
                : _maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
            if (action == null && throwIfNotFound)
                throw new ArgumentException($"No action '{actionNameOrId}' in asset '{name}'");
            return action;
        }

        public void Enable()
        {
            foreach (var map in _maps)
                map.Enable();
        }

        public void Disable()
        {
            foreach (var map in _maps)
                map.Disable();
        }

        public IEnumerator<InputAction> GetEnumerator() => _maps.SelectMany(m => m).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
