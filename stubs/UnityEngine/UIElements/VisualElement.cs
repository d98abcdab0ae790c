// Stand-in for part of the Unity engine: UI Toolkit's VisualElement tree (names, classes, children, enabled state, user data) and its queries. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// A node of the UI tree. Children added with <see cref="Add"/> go to the
    /// <see cref="contentContainer"/> (the element itself unless a control has an inner content
    /// element, as ScrollView does); <see cref="hierarchy"/> adds to the element itself.
    /// Events sent with <see cref="CallbackEventHandler.SendEvent"/> reach the target's callbacks
    /// and then bubble up through its parents.
    /// </summary>
    public class VisualElement : CallbackEventHandler
    {
        readonly List<VisualElement> m_Children = new List<VisualElement>();
        readonly List<string> m_Classes = new List<string>();
        readonly InlineStyle m_Style = new InlineStyle();
        bool m_EnabledSelf = true;

        public VisualElement()
        {
            hierarchy = new Hierarchy(this);
        }

        public string name { get; set; }

        public object userData { get; set; }

        public string tooltip { get; set; }

        /// <summary>The focus order number (not the selected item of any control).</summary>
        public int tabIndex { get; set; }

        public bool focusable { get; set; }

        public PickingMode pickingMode { get; set; }

        /// <summary>The inline style: what the program (or a UXML "style" attribute) set on this element.</summary>
        public IStyle style => m_Style;

        /// <summary>Style sheets attached to this element; kept, not applied.</summary>
        public VisualElementStyleSheetSet styleSheets { get; } = new VisualElementStyleSheetSet();

        public VisualElement parent { get; private set; }

        /// <summary>The element children added with Add go to.</summary>
        public virtual VisualElement contentContainer => this;

        /// <summary>Direct access to this element's own children, bypassing contentContainer.</summary>
        public Hierarchy hierarchy { get; }

        public int childCount => contentContainer == this ? m_Children.Count : contentContainer.childCount;

        public VisualElement this[int index] => contentContainer == this ? m_Children[index] : contentContainer[index];

        public bool enabledSelf => m_EnabledSelf;

        public bool enabledInHierarchy => m_EnabledSelf && (parent == null || parent.enabledInHierarchy);

        /// <summary>
        /// Here visible is a plain flag of its own; Unity reads and writes visible through the
        /// visibility style, whereas in this stub it changes no style, and neither
        /// IsDisplayedInHierarchy nor UIHost reads it.
        /// </summary>
        public bool visible { get; set; } = true;

        /// <summary>False when this element or a parent has display None in its inline style.</summary>
        public bool IsDisplayedInHierarchy()
        {
            for (var e = this; e != null; e = e.parent)
            {
                if (e.m_Style.display.keyword == StyleKeyword.Undefined && e.m_Style.display.value == DisplayStyle.None)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only the flag changes in this stub; Unity's SetEnabled also puts the element and its
        /// children into the disabled pseudo-state that USS :disabled rules match.
        /// </summary>
        public void SetEnabled(bool value) => m_EnabledSelf = value;

        public void Add(VisualElement child)
        {
            if (contentContainer == this)
            {
                hierarchy.Add(child);
            }
            else
            {
                contentContainer.Add(child);
            }
        }

        public void Insert(int index, VisualElement child)
        {
            if (contentContainer == this)
            {
                hierarchy.Insert(index, child);
            }
            else
            {
                contentContainer.Insert(index, child);
            }
        }

        /// <summary>Removes a child of the content container; throws when it is not one, as the engine does.</summary>
        public void Remove(VisualElement child)
        {
            if (contentContainer == this)
            {
                hierarchy.Remove(child);
            }
            else
            {
                contentContainer.Remove(child);
            }
        }

        public void RemoveAt(int index) => Remove(this[index]);

        public void Clear()
        {
            if (contentContainer == this)
            {
                hierarchy.Clear();
            }
            else
            {
                contentContainer.Clear();
            }
        }

        public void RemoveFromHierarchy() => parent?.hierarchy.Remove(this);

        public IEnumerable<VisualElement> Children() => contentContainer == this ? m_Children.ToList() : contentContainer.Children();

        public int IndexOf(VisualElement element) => contentContainer == this ? m_Children.IndexOf(element) : contentContainer.IndexOf(element);

        public bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e.parent)
            {
                if (e == this)
                {
                    return true;
                }
            }

            return false;
        }

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !m_Classes.Contains(className))
            {
                m_Classes.Add(className);
            }
        }

        public void RemoveFromClassList(string className) => m_Classes.Remove(className);

        public void ClearClassList() => m_Classes.Clear();

        public bool ClassListContains(string cls) => m_Classes.Contains(cls);

        public void EnableInClassList(string className, bool enable)
        {
            if (enable)
            {
                AddToClassList(className);
            }
            else
            {
                RemoveFromClassList(className);
            }
        }

        public IEnumerable<string> GetClasses() => m_Classes.ToList();

        internal override CallbackEventHandler ParentHandler => parent;

        internal override bool CanReceive(EventBase evt) => !(evt is IPointerEventLike) || enabledInHierarchy;

        public override string ToString() => $"{GetType().Name} {name}".TrimEnd();

        /// <summary>The element's own children, whatever its content container is.</summary>
        public struct Hierarchy
        {
            readonly VisualElement m_Owner;

            internal Hierarchy(VisualElement owner)
            {
                m_Owner = owner;
            }

            public int childCount => m_Owner.m_Children.Count;

            public VisualElement parent => m_Owner.parent;

            public VisualElement this[int index] => m_Owner.m_Children[index];

            public void Add(VisualElement child) => Insert(m_Owner.m_Children.Count, child);

            /// <summary>
            /// Inserting an element into itself is not refused here, whereas Unity throws
            /// ArgumentException for it.
            /// </summary>
            public void Insert(int index, VisualElement child)
            {
                if (child == null)
                {
                    throw new ArgumentNullException(nameof(child));
                }

                if (child.parent == m_Owner)
                {
                    var current = m_Owner.m_Children.IndexOf(child);
                    m_Owner.m_Children.RemoveAt(current);
                    if (current < index)
                    {
                        index--;
                    }
                }
                else
                {
                    child.RemoveFromHierarchy();
                }

                child.parent = m_Owner;
                m_Owner.m_Children.Insert(Math.Min(index, m_Owner.m_Children.Count), child);
            }

            public void Remove(VisualElement child)
            {
                if (child == null || child.parent != m_Owner)
                {
                    throw new ArgumentException("This VisualElement is not my child");
                }

                m_Owner.m_Children.Remove(child);
                child.parent = null;
            }

            public void RemoveAt(int index) => Remove(m_Owner.m_Children[index]);

            public void Clear()
            {
                foreach (var child in m_Owner.m_Children)
                {
                    child.parent = null;
                }

                m_Owner.m_Children.Clear();
            }

            public IEnumerable<VisualElement> Children() => m_Owner.m_Children.ToList();

            public int IndexOf(VisualElement element) => m_Owner.m_Children.IndexOf(element);
        }
    }

    public enum PickingMode
    {
        Position = 0,
        Ignore = 1,
    }

    /// <summary>Style sheets attached to an element (kept as data; nothing is styled).</summary>
    public sealed class VisualElementStyleSheetSet
    {
        readonly List<StyleSheet> m_Sheets = new List<StyleSheet>();

        public int count => m_Sheets.Count;

        public StyleSheet this[int index] => m_Sheets[index];

        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet != null && !m_Sheets.Contains(styleSheet))
            {
                m_Sheets.Add(styleSheet);
            }
        }

        public bool Remove(StyleSheet styleSheet) => m_Sheets.Remove(styleSheet);

        public void Clear() => m_Sheets.Clear();
    }

    /// <summary>An element holding a copy of a UXML tree (what VisualTreeAsset.Instantiate returns).</summary>
    public class TemplateContainer : VisualElement
    {
        public TemplateContainer()
        {
        }

        public TemplateContainer(string templateId)
        {
            this.templateId = templateId;
        }

        public string templateId { get; }
    }

    /// <summary>
    /// Queries over an element and everything below it (the element itself included), depth first
    /// in child order, through every child whatever the content containers are.
    /// </summary>
    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement =>
            e.Query<T>(name, classes).First();

        public static T Q<T>(this VisualElement e, string name, string className) where T : VisualElement =>
            e.Query<T>(name, className).First();

        public static VisualElement Q(this VisualElement e, string name = null, params string[] classes) => e.Q<VisualElement>(name, classes);

        public static VisualElement Q(this VisualElement e, string name, string className) => e.Q<VisualElement>(name, className);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, classes);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name, string className) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, className == null ? null : new[] { className });

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, params string[] classes) =>
            new UQueryBuilder<VisualElement>(e, name, classes);
    }

    /// <summary>The matches of a query, found when asked for.</summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement m_Root;
        readonly string m_Name;
        readonly string[] m_Classes;

        public UQueryBuilder(VisualElement visualElement)
        {
            m_Root = visualElement;
            m_Name = null;
            m_Classes = null;
        }

        internal UQueryBuilder(VisualElement root, string name, string[] classes)
        {
            m_Root = root;
            m_Name = name;
            m_Classes = classes;
        }

        IEnumerable<T> Matches()
        {
            var stack = new Stack<VisualElement>();
            if (m_Root != null)
            {
                stack.Push(m_Root);
            }

            while (stack.Count > 0)
            {
                var e = stack.Pop();
                if (e is T match && (m_Name == null || e.name == m_Name) && (m_Classes == null || m_Classes.All(e.ClassListContains)))
                {
                    yield return match;
                }

                for (var i = e.hierarchy.childCount - 1; i >= 0; i--)
                {
                    stack.Push(e.hierarchy[i]);
                }
            }
        }

        public T First() => Matches().FirstOrDefault();

        public T Last() => Matches().LastOrDefault();

        public T AtIndex(int index) => Matches().ElementAtOrDefault(index);

        public List<T> ToList() => Matches().ToList();

        public void ToList(List<T> results) => results.AddRange(Matches());

        public void ForEach(Action<T> funcCall)
        {
            foreach (var e in Matches())
            {
                funcCall(e);
            }
        }

        public UQueryBuilder<T> Name(string name) => new UQueryBuilder<T>(m_Root, name, m_Classes);

        public UQueryBuilder<T> Class(string className) => new UQueryBuilder<T>(m_Root, m_Name, (m_Classes ?? Array.Empty<string>()).Append(className).ToArray());

        /// <summary>
        /// Build hands back this same builder in this stub, whereas Unity returns a
        /// UQueryState&lt;T&gt;; each First, ToList or ForEach call still walks the tree afresh.
        /// </summary>
        public UQueryBuilder<T> Build() => this;
    }
}
