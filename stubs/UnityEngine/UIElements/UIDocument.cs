// Stand-in for part of the Unity engine: UI Toolkit's UIDocument component, and the host's hands on the UI (find, click, type, set, pick, show).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// A component showing a UXML tree. <see cref="rootVisualElement"/> is built from
    /// <see cref="visualTreeAsset"/> the first time it is read (so scripts can query it in their
    /// Awake whatever the component order), and again when another asset is assigned. Documents
    /// whose GameObject is active are the UI the host sees (<see cref="UIHost"/>).
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class UIDocument : MonoBehaviour
    {
        [SerializeField]
        PanelSettings m_PanelSettings;

        [SerializeField]
        VisualTreeAsset sourceAsset;

        [SerializeField]
        float m_SortingOrder;

        VisualElement m_Root;
        VisualTreeAsset m_BuiltFrom;

        /// <summary>Every enabled UIDocument on an active GameObject, by sorting order then scene order.</summary>
        public static IReadOnlyList<UIDocument> ActiveDocuments =>
            FindObjectsByType<UIDocument>(FindObjectsSortMode.None).Where(d => d.isActiveAndEnabled).OrderBy(d => d.sortingOrder).ToList();

        public VisualTreeAsset visualTreeAsset
        {
            get => sourceAsset;
            set
            {
                sourceAsset = value;
                if (m_Root != null && m_BuiltFrom != value)
                {
                    Rebuild();
                }
            }
        }

        public PanelSettings panelSettings
        {
            get => m_PanelSettings;
            set => m_PanelSettings = value;
        }

        public float sortingOrder
        {
            get => m_SortingOrder;
            set => m_SortingOrder = value;
        }

        public VisualElement rootVisualElement
        {
            get
            {
                if (m_Root == null)
                {
                    Rebuild();
                }

                return m_Root;
            }
        }

        /// <summary>A copy builds its own tree from the asset.</summary>
        internal override Object CloneObject()
        {
            var clone = (UIDocument)base.CloneObject();
            clone.m_Root = null;
            clone.m_BuiltFrom = null;
            return clone;
        }

        void Rebuild()
        {
            m_Root = m_Root ?? new TemplateContainer { name = gameObject != null ? gameObject.name + "-container" : null };
            m_Root.Clear();
            m_BuiltFrom = sourceAsset;
            if (sourceAsset != null)
            {
                sourceAsset.CloneTree(m_Root);
            }
        }
    }

    /// <summary>Implemented by text inputs so the host can type into them as a user would.</summary>
    public interface IHostTextInput
    {
        /// <summary>Enters <paramref name="text"/> as the new value, raising the control's editing events and then its change event.</summary>
        void HostType(string text);
    }

    /// <summary>
    /// What a host program (standing in for the user) does with the UI: find displayed elements,
    /// click, type, set values, pick list items and print what is shown. The UI is the root
    /// elements of <see cref="UIDocument.ActiveDocuments"/>.
    /// </summary>
    public static class UIHost
    {
        /// <summary>The root elements of the active documents.</summary>
        public static IEnumerable<VisualElement> Roots => UIDocument.ActiveDocuments.Select(d => d.rootVisualElement);

        /// <summary>
        /// The first element named <paramref name="name"/> (any type) in the active documents,
        /// preferring one that is displayed (no display None on it or above it); null when none.
        /// </summary>
        public static VisualElement Find(string name) => Find<VisualElement>(name);

        public static T Find<T>(string name) where T : VisualElement
        {
            var all = Roots.SelectMany(r => r.Query<T>(name).ToList()).ToList();
            return all.FirstOrDefault(e => e.IsDisplayedInHierarchy()) ?? all.FirstOrDefault();
        }

        /// <summary>Sends a ClickEvent to the element (buttons run clicked; callbacks on it and its parents run). False when it is disabled.</summary>
        public static bool Click(VisualElement element)
        {
            if (element == null || !element.enabledInHierarchy)
            {
                return false;
            }

            using (var evt = ClickEvent.GetPooled())
            {
                element.SendEvent(evt);
            }

            return true;
        }

        /// <summary>Types text into a text input (IHostTextInput) or sets a string value; false when the element takes no text.</summary>
        public static bool Type(VisualElement element, string text)
        {
            switch (element)
            {
                case IHostTextInput input:
                    input.HostType(text);
                    return true;
                case INotifyValueChanged<string> field:
                    field.value = text;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Sets the value of a value control from text (float, int, double, bool or string values,
        /// invariant culture), raising its change event; false when the element has no such value
        /// or the text does not parse.
        /// </summary>
        public static bool SetValue(VisualElement element, string text)
        {
            if (element == null)
            {
                return false;
            }

            var notify = element.GetType().GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(INotifyValueChanged<>));
            if (notify == null || !VisualTreeAsset.TryParse(text, notify.GetGenericArguments()[0], out var value))
            {
                return false;
            }

            notify.GetProperty("value").SetValue(element, value);
            return true;
        }

        /// <summary>Selects item <paramref name="index"/> of the list view (or of the first list view under the element).</summary>
        public static bool Pick(VisualElement element, int index)
        {
            var list = element as ListView ?? element?.Q<ListView>();
            if (list == null || list.itemsSource == null || index < 0 || index >= list.itemsSource.Count)
            {
                return false;
            }

            list.selectedIndex = index;
            return true;
        }

        /// <summary>
        /// The displayed tree under <paramref name="element"/> as indented lines: type, name, and
        /// text, label, value and tooltip where the element has them; elements with display None are left out.
        /// </summary>
        public static string Describe(VisualElement element)
        {
            var sb = new StringBuilder();
            Describe(element, 0, sb);
            return sb.ToString();
        }

        static void Describe(VisualElement element, int depth, StringBuilder sb)
        {
            if (!element.IsDisplayedInHierarchy())
            {
                return;
            }

            var parts = new List<string> { element.GetType().Name };
            if (!string.IsNullOrEmpty(element.name))
            {
                parts.Add("#" + element.name);
            }

            foreach (var property in new[] { "text", "label", "title", "value", "tooltip" })
            {
                var info = element.GetType().GetProperty(property);
                if (info == null || info.GetIndexParameters().Length != 0)
                {
                    continue;
                }

                var v = info.GetValue(element);
                if (v != null && !(v is string s && s.Length == 0))
                {
                    parts.Add($"{property}=\"{Convert.ToString(v, CultureInfo.InvariantCulture)}\"");
                }
            }

            if (!element.enabledInHierarchy)
            {
                parts.Add("(disabled)");
            }

            sb.Append(' ', depth * 2).AppendLine(string.Join(" ", parts));
            for (var i = 0; i < element.hierarchy.childCount; i++)
            {
                Describe(element.hierarchy[i], depth + 1, sb);
            }
        }
    }
}
