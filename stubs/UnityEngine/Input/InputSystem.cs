// Stand-in for the Input System package (UnityEngine.InputSystem): action assets read from .inputactions JSON, maps, actions and their callbacks; a host performs actions with values. No devices.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value = 0,
        Button = 1,
        PassThrough = 2,
    }

    public enum InputActionPhase
    {
        Disabled = 0,
        Waiting = 1,
        Started = 2,
        Performed = 3,
        Canceled = 4,
    }

    /// <summary>
    /// A set of action maps, read from the JSON of an .inputactions file:
    /// <c>{"name": …, "maps": [{"name": "Player", "actions": [{"name": "Orbit", "type": "Value",
    /// "expectedControlType": "Vector2"}, …], "bindings": [{"path": "&lt;Mouse&gt;/delta", "action":
    /// "Orbit"}, …]}]}</c>. Resources.Load&lt;InputActionAsset&gt; reads such a file
    /// (".inputactions" or ".json").
    /// </summary>
    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> m_Maps = new List<InputActionMap>();

        public IReadOnlyList<InputActionMap> actionMaps => m_Maps;

        public bool enabled => m_Maps.Count > 0 && m_Maps.All(m => m.enabled);

        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            var root = JObject.Parse(json);
            asset.name = (string)root["name"] ?? string.Empty;
            foreach (var mapJson in root["maps"] as JArray ?? new JArray())
            {
                var map = new InputActionMap((string)mapJson["name"]) { asset = asset };
                foreach (var actionJson in mapJson["actions"] as JArray ?? new JArray())
                {
                    var type = Enum.TryParse<InputActionType>((string)actionJson["type"], out var t) ? t : InputActionType.Value;
                    map.AddAction((string)actionJson["name"], type, (string)actionJson["expectedControlType"]);
                }

                foreach (var bindingJson in mapJson["bindings"] as JArray ?? new JArray())
                {
                    map.FindAction((string)bindingJson["action"])?.AddBindingPath((string)bindingJson["path"]);
                }

                asset.m_Maps.Add(map);
            }

            return asset;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var map = m_Maps.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (map == null && throwIfNotFound)
            {
                throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{name}'");
            }

            return map;
        }

        /// <summary>An action by "Map/Action" or by action name in any map.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction action = null;
            var slash = actionNameOrId.IndexOf('/');
            if (slash >= 0)
            {
                action = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            }
            else
            {
                action = m_Maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
            }

            if (action == null && throwIfNotFound)
            {
                throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'");
            }

            return action;
        }

        public void Enable()
        {
            foreach (var map in m_Maps)
            {
                map.Enable();
            }
        }

        public void Disable()
        {
            foreach (var map in m_Maps)
            {
                map.Disable();
            }
        }
    }

    /// <summary>A named group of actions.</summary>
    public sealed class InputActionMap
    {
        readonly List<InputAction> m_Actions = new List<InputAction>();

        public InputActionMap(string name = null)
        {
            this.name = name;
        }

        public string name { get; }

        public InputActionAsset asset { get; internal set; }

        public IReadOnlyList<InputAction> actions => m_Actions;

        public bool enabled => m_Actions.Count > 0 && m_Actions.All(a => a.enabled);

        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string expectedControlLayout = null)
        {
            var action = new InputAction(name, type) { actionMap = this, expectedControlType = expectedControlLayout };
            m_Actions.Add(action);
            return action;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            var action = m_Actions.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (action == null && throwIfNotFound)
            {
                throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'");
            }

            return action;
        }

        public void Enable()
        {
            foreach (var action in m_Actions)
            {
                action.Enable();
            }
        }

        public void Disable()
        {
            foreach (var action in m_Actions)
            {
                action.Disable();
            }
        }
    }

    /// <summary>
    /// An action with started/performed/canceled callbacks. No device drives it: a host performs
    /// it with <see cref="Trigger"/> (a press and release), or <see cref="Begin"/> and
    /// <see cref="End"/> (held, e.g. a modifier key), passing the value that ReadValue returns
    /// (none for a button, a float, or a Vector2). A disabled action ignores them.
    /// </summary>
    public sealed class InputAction
    {
        readonly List<string> m_Bindings = new List<string>();
        object m_Value;

        public InputAction(string name = null, InputActionType type = InputActionType.Value)
        {
            this.name = name;
            this.type = type;
        }

        public string name { get; }

        public InputActionType type { get; }

        public string expectedControlType { get; internal set; }

        public InputActionMap actionMap { get; internal set; }

        /// <summary>The binding paths read from the asset (kept for display; nothing reads devices).</summary>
        public IReadOnlyList<string> bindingPaths => m_Bindings;

        public bool enabled { get; private set; }

        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;

        public bool inProgress => phase == InputActionPhase.Started || phase == InputActionPhase.Performed;

        public event Action<CallbackContext> started;

        public event Action<CallbackContext> performed;

        public event Action<CallbackContext> canceled;

        internal void AddBindingPath(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                m_Bindings.Add(path);
            }
        }

        public void Enable()
        {
            if (!enabled)
            {
                enabled = true;
                phase = InputActionPhase.Waiting;
            }
        }

        /// <summary>Disables the action; one in progress is canceled first.</summary>
        public void Disable()
        {
            if (!enabled)
            {
                return;
            }

            if (inProgress)
            {
                End();
            }

            enabled = false;
            phase = InputActionPhase.Disabled;
        }

        public TValue ReadValue<TValue>() where TValue : struct => Convert<TValue>(m_Value);

        public object ReadValueAsObject() => m_Value;

        public bool IsPressed() => inProgress;

        /// <summary>Host: the action starts (started) and is performed (performed) with <paramref name="value"/>, and stays in progress until End.</summary>
        public void Begin(object value = null)
        {
            if (!enabled)
            {
                return;
            }

            m_Value = value ?? 1f;
            if (phase != InputActionPhase.Started && phase != InputActionPhase.Performed)
            {
                phase = InputActionPhase.Started;
                started?.Invoke(new CallbackContext(this, InputActionPhase.Started));
            }

            phase = InputActionPhase.Performed;
            performed?.Invoke(new CallbackContext(this, InputActionPhase.Performed));
        }

        /// <summary>Host: the action ends (canceled); its value goes back to none.</summary>
        public void End()
        {
            if (!enabled || !inProgress)
            {
                return;
            }

            m_Value = null;
            phase = InputActionPhase.Canceled;
            canceled?.Invoke(new CallbackContext(this, InputActionPhase.Canceled));
            phase = InputActionPhase.Waiting;
        }

        /// <summary>Host: Begin with the value, then End (a press and release in one step).</summary>
        public void Trigger(object value = null)
        {
            Begin(value);
            End();
        }

        static TValue Convert<TValue>(object value) where TValue : struct
        {
            switch (value)
            {
                case null:
                    return default;
                case TValue same:
                    return same;
            }

            object result = null;
            if (typeof(TValue) == typeof(float))
            {
                result = value switch
                {
                    double d => (float)d,
                    int i => (float)i,
                    bool b => b ? 1f : 0f,
                    Vector2 v => v.magnitude,
                    _ => null,
                };
            }
            else if (typeof(TValue) == typeof(Vector2))
            {
                result = value switch
                {
                    float f => new Vector2(f, 0f),
                    double d => new Vector2((float)d, 0f),
                    Vector3 v => new Vector2(v.x, v.y),
                    _ => null,
                };
            }
            else if (typeof(TValue) == typeof(bool))
            {
                result = value switch
                {
                    float f => f != 0f,
                    double d => d != 0.0,
                    _ => null,
                };
            }

            if (result == null)
            {
                throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from an action holding a '{value.GetType().Name}'");
            }

            return (TValue)result;
        }

        public override string ToString() => actionMap != null ? $"{actionMap.name}/{name}" : name;

        /// <summary>What a callback receives: the action, the phase and the value.</summary>
        public readonly struct CallbackContext
        {
            internal CallbackContext(InputAction action, InputActionPhase phase)
            {
                this.action = action;
                this.phase = phase;
            }

            public InputAction action { get; }

            public InputActionPhase phase { get; }

            public bool started => phase == InputActionPhase.Started;

            public bool performed => phase == InputActionPhase.Performed;

            public bool canceled => phase == InputActionPhase.Canceled;

            public TValue ReadValue<TValue>() where TValue : struct => action.ReadValue<TValue>();

            public object ReadValueAsObject() => action.ReadValueAsObject();
        }
    }
}

namespace UnityEngine
{
    /// <summary>The legacy input state: the pointer position, set by the host (default: the screen's centre).</summary>
    public static class Input
    {
        static Vector3? s_MousePosition;

        /// <summary>The pointer in screen pixels (origin bottom left). The host sets it to point into the scene.</summary>
        public static Vector3 mousePosition
        {
            get => s_MousePosition ?? new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            set => s_MousePosition = value;
        }
    }
}
