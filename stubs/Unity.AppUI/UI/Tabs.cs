// Stand-in for Unity's AppUI package: Tabs, TabItem and Popover as plain UI Toolkit elements.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Unity.AppUI.UI
{
    /// <summary>One tab: a label and whether it is the selected one. A click on it selects it in its Tabs.</summary>
    public class TabItem : PressableElement
    {
        readonly LocalizedTextElement m_Label;

        public TabItem()
        {
            AddToClassList("appui-tabitem");
            m_Label = new LocalizedTextElement { name = "appui-tabitem__label" };
            hierarchy.Add(m_Label);
        }

        public string label
        {
            get => m_Label.text;
            set => m_Label.text = value;
        }

        public bool selected { get; set; }

        protected override void ExecuteDefaultAction(EventBase evt)
        {
            base.ExecuteDefaultAction(evt);
            if (evt is ClickEvent && enabledInHierarchy)
            {
                for (var p = parent; p != null; p = p.parent)
                {
                    if (p is Tabs tabs)
                    {
                        tabs.value = tabs.items.IndexOf(this);
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A row of tabs whose <see cref="value"/> is the selected tab's index (-1 for none); setting a
    /// different value sends ChangeEvent&lt;int&gt; and marks the tabs' selected state. Setting
    /// <see cref="sourceItems"/> rebuilds the tabs: <see cref="unbindItem"/> for each old tab, then
    /// one tab per source item (the item itself when it is a TabItem) with <see cref="bindItem"/>.
    /// A rebuild keeps the value, moved into range without a change event (0 when tabs appear,
    /// -1 when none are left).
    /// </summary>
    public class Tabs : VisualElement, INotifyValueChanged<int>
    {
        readonly List<TabItem> m_Items = new List<TabItem>();
        IList m_SourceItems;
        int m_Value = -1;

        public Tabs()
        {
            AddToClassList("appui-tabs");
        }

        public IList sourceItems
        {
            get => m_SourceItems;
            set
            {
                m_SourceItems = value;
                Rebuild();
            }
        }

        public Action<TabItem, int> bindItem { get; set; }

        public Action<TabItem, int> unbindItem { get; set; }

        public IList<TabItem> items => m_Items;

        public int value
        {
            get => m_Value;
            set
            {
                if (value == m_Value)
                {
                    return;
                }

                var previous = m_Value;
                SetValueWithoutNotify(value);
                using (var evt = ChangeEvent<int>.GetPooled(previous, m_Value))
                {
                    SendEvent(evt);
                }
            }
        }

        public void SetValueWithoutNotify(int newValue)
        {
            m_Value = newValue;
            for (var i = 0; i < m_Items.Count; i++)
            {
                m_Items[i].selected = i == m_Value;
            }
        }

        void Rebuild()
        {
            for (var i = 0; i < m_Items.Count; i++)
            {
                unbindItem?.Invoke(m_Items[i], i);
            }

            m_Items.Clear();
            Clear();
            var count = m_SourceItems?.Count ?? 0;
            m_Value = count == 0 ? -1 : Math.Max(0, Math.Min(m_Value, count - 1));
            for (var i = 0; i < count; i++)
            {
                var item = m_SourceItems[i] as TabItem ?? new TabItem();
                m_Items.Add(item);
                Add(item);
                bindItem?.Invoke(item, i);
                item.selected = i == m_Value;
            }
        }
    }

    /// <summary>
    /// A floating panel next to a reference element. <see cref="Show"/> adds its content as the last
    /// child of the reference element's root (so it is part of the displayed UI);
    /// <see cref="Dismiss"/> removes it.
    /// </summary>
    public sealed class Popover
    {
        readonly VisualElement m_ReferenceView;
        readonly VisualElement m_Content;

        Popover(VisualElement referenceView, VisualElement content)
        {
            m_ReferenceView = referenceView;
            m_Content = content;
        }

        public VisualElement referenceView => m_ReferenceView;

        public VisualElement contentView => m_Content;

        public bool outsideClickDismissEnabled { get; private set; }

        public bool isShown => m_Content.parent != null;

        public static Popover Build(VisualElement referenceView, VisualElement content) => new Popover(referenceView, content);

        public Popover SetOutsideClickDismiss(bool dismissEnabled)
        {
            outsideClickDismissEnabled = dismissEnabled;
            return this;
        }

        public void Show()
        {
            if (isShown)
            {
                return;
            }

            var root = m_ReferenceView;
            while (root.parent != null)
            {
                root = root.parent;
            }

            root.Add(m_Content);
        }

        public void Dismiss()
        {
            if (isShown)
            {
                m_Content.RemoveFromHierarchy();
            }
        }
    }
}
