// Stand-in for part of the Unity engine: UI Toolkit's controls (Label, Button, TextField, Toggle, Slider, FloatField, ScrollView, ListView) with working values, events and callbacks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>An element that displays text.</summary>
    public class TextElement : VisualElement
    {
        string m_Text = string.Empty;

        public virtual string text
        {
            get => m_Text;
            set => m_Text = value ?? string.Empty;
        }
    }

    public class Label : TextElement
    {
        public Label()
        {
        }

        public Label(string text)
        {
            this.text = text;
        }
    }

    /// <summary>A text button: a click (ClickEvent on it or below it) runs <see cref="clicked"/> while it is enabled.</summary>
    public class Button : TextElement
    {
        public Button()
        {
        }

        public Button(Action clickEvent)
        {
            clicked += clickEvent;
        }

        public event Action clicked;

        protected override void ExecuteDefaultAction(EventBase evt)
        {
            if (evt is ClickEvent && enabledInHierarchy)
            {
                clicked?.Invoke();
            }
        }
    }

    /// <summary>
    /// Base of value controls: a label and a value. Setting <see cref="value"/> to a different
    /// value sends ChangeEvent&lt;T&gt; from the control; SetValueWithoutNotify does not.
    /// </summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType m_Value;

        protected BaseField(string label)
        {
            this.label = label;
        }

        public string label { get; set; }

        public virtual TValueType value
        {
            get => m_Value;
            set
            {
                var newValue = Coerce(value);
                if (EqualityComparer<TValueType>.Default.Equals(m_Value, newValue))
                {
                    return;
                }

                var previous = m_Value;
                m_Value = newValue;
                using (var evt = ChangeEvent<TValueType>.GetPooled(previous, newValue))
                {
                    SendEvent(evt);
                }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            m_Value = Coerce(newValue);
        }

        /// <summary>Adjusts a value before it is stored (sliders clamp to their range).</summary>
        protected virtual TValueType Coerce(TValueType newValue) => newValue;
    }

    public class TextField : BaseField<string>
    {
        public TextField() : this(null)
        {
        }

        public TextField(string label) : base(label)
        {
            SetValueWithoutNotify(string.Empty);
        }

        public string text
        {
            get => value;
            set => this.value = value;
        }

        public bool multiline { get; set; }

        public bool isReadOnly { get; set; }

        protected override string Coerce(string newValue) => newValue ?? string.Empty;
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null)
        {
        }

        public Toggle(string label) : base(label)
        {
        }

        public string text { get; set; }

        protected override void ExecuteDefaultAction(EventBase evt)
        {
            if (evt is ClickEvent && enabledInHierarchy)
            {
                value = !value;
            }
        }
    }

    public enum SliderDirection
    {
        Horizontal = 0,
        Vertical = 1,
    }

    /// <summary>A slider over [lowValue, highValue] (default 0 to 10): values set are clamped into the range.</summary>
    public class Slider : BaseField<float>
    {
        float m_LowValue;
        float m_HighValue = 10f;

        public Slider() : this(null)
        {
        }

        public Slider(string label, float start = 0f, float end = 10f) : base(label)
        {
            m_LowValue = start;
            m_HighValue = end;
        }

        public float lowValue
        {
            get => m_LowValue;
            set
            {
                m_LowValue = value;
                SetValueWithoutNotify(this.value);
            }
        }

        public float highValue
        {
            get => m_HighValue;
            set
            {
                m_HighValue = value;
                SetValueWithoutNotify(this.value);
            }
        }

        public SliderDirection direction { get; set; }

        public bool showInputField { get; set; }

        protected override float Coerce(float newValue) =>
            Math.Max(Math.Min(m_LowValue, m_HighValue), Math.Min(Math.Max(m_LowValue, m_HighValue), newValue));
    }

    public class FloatField : BaseField<float>
    {
        public FloatField() : this(null)
        {
        }

        public FloatField(string label) : base(label)
        {
        }

        /// <summary>The value as the field shows it.</summary>
        public string text => value.ToString(CultureInfo.InvariantCulture);
    }

    public enum ScrollViewMode
    {
        Vertical = 0,
        Horizontal = 1,
        VerticalAndHorizontal = 2,
    }

    /// <summary>A scrolled area: children added with Add go to its inner content container.</summary>
    public class ScrollView : VisualElement
    {
        readonly VisualElement m_Content;

        public ScrollView() : this(ScrollViewMode.Vertical)
        {
        }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            m_Content = new VisualElement { name = "unity-content-container" };
            m_Content.AddToClassList("unity-scroll-view__content-container");
            hierarchy.Add(m_Content);
        }

        public ScrollViewMode mode { get; set; }

        public Vector2 scrollOffset { get; set; }

        public override VisualElement contentContainer => m_Content;

        /// <summary>
        /// Does nothing in this stub and leaves scrollOffset unchanged, unlike Unity, which scrolls
        /// so that the child is in view.
        /// </summary>
        public void ScrollTo(VisualElement child)
        {
        }
    }

    public enum SelectionType
    {
        None = 0,
        Single = 1,
        Multiple = 2,
    }

    /// <summary>
    /// A list of one element per item of <see cref="itemsSource"/>, made with <see cref="makeItem"/>
    /// and filled with <see cref="bindItem"/> (all items at once; no virtualization). The items are
    /// rebuilt whenever itemsSource, makeItem or bindItem is set and on Rebuild/RefreshItems.
    /// Setting <see cref="selectedIndex"/> (or a click on an item) selects an item and raises
    /// <see cref="selectionChanged"/> and <see cref="selectedIndicesChanged"/>.
    /// </summary>
    public class ListView : VisualElement
    {
        readonly ScrollView m_ScrollView;
        readonly List<VisualElement> m_Items = new List<VisualElement>();
        IList m_ItemsSource;
        Func<VisualElement> m_MakeItem;
        Action<VisualElement, int> m_BindItem;
        int m_SelectedIndex = -1;

        public ListView()
        {
            m_ScrollView = new ScrollView { name = "unity-list-view__scroll-view" };
            hierarchy.Add(m_ScrollView);
        }

        public ListView(IList itemsSource, float itemHeight = -1f, Func<VisualElement> makeItem = null, Action<VisualElement, int> bindItem = null) : this()
        {
            fixedItemHeight = itemHeight;
            m_MakeItem = makeItem;
            m_BindItem = bindItem;
            this.itemsSource = itemsSource;
        }

        public IList itemsSource
        {
            get => m_ItemsSource;
            set
            {
                m_ItemsSource = value;
                m_SelectedIndex = -1;
                Rebuild();
            }
        }

        public Func<VisualElement> makeItem
        {
            get => m_MakeItem;
            set
            {
                m_MakeItem = value;
                Rebuild();
            }
        }

        public Action<VisualElement, int> bindItem
        {
            get => m_BindItem;
            set
            {
                m_BindItem = value;
                Rebuild();
            }
        }

        public Action<VisualElement, int> unbindItem { get; set; }

        /// <summary>
        /// Only stored in this stub, since no layout is done; Unity uses it to size and place the
        /// rows.
        /// </summary>
        public float fixedItemHeight { get; set; } = -1f;

        /// <summary>
        /// Multiple still keeps a single selected index in this stub, unlike Unity, which can hold
        /// several selected items.
        /// </summary>
        public SelectionType selectionType { get; set; } = SelectionType.Single;

        public override VisualElement contentContainer => m_ScrollView.contentContainer;

        public event Action<IEnumerable<object>> selectionChanged;

        public event Action<IEnumerable<int>> selectedIndicesChanged;

        /// <summary>
        /// Never raised in this stub, unlike Unity, which raises it when items are chosen, for
        /// example by a double-click.
        /// </summary>
        public event Action<IEnumerable<object>> itemsChosen;

        public int selectedIndex
        {
            get => m_SelectedIndex;
            set
            {
                if (value == m_SelectedIndex || selectionType == SelectionType.None)
                {
                    return;
                }

                m_SelectedIndex = value;
                var items = selectedItems.ToList();
                selectedIndicesChanged?.Invoke(selectedIndices.ToList());
                selectionChanged?.Invoke(items);
            }
        }

        public IEnumerable<int> selectedIndices => m_SelectedIndex >= 0 ? new[] { m_SelectedIndex } : Array.Empty<int>();

        public object selectedItem => m_ItemsSource != null && m_SelectedIndex >= 0 && m_SelectedIndex < m_ItemsSource.Count ? m_ItemsSource[m_SelectedIndex] : null;

        public IEnumerable<object> selectedItems => selectedItem != null ? new[] { selectedItem } : Array.Empty<object>();

        /// <summary>The element shown for item <paramref name="index"/>, or null.</summary>
        public VisualElement GetRootElementForIndex(int index) => index >= 0 && index < m_Items.Count ? m_Items[index] : null;

        public void SetSelection(int index) => selectedIndex = index;

        /// <summary>
        /// Drops the selection without raising selectionChanged or selectedIndicesChanged in this
        /// stub, unlike Unity, which raises them when something was selected.
        /// </summary>
        public void ClearSelection() => m_SelectedIndex = -1;

        public void RefreshItems() => Rebuild();

        public void Rebuild()
        {
            for (var i = 0; i < m_Items.Count; i++)
            {
                unbindItem?.Invoke(m_Items[i], i);
            }

            m_Items.Clear();
            m_ScrollView.Clear();
            if (m_ItemsSource == null)
            {
                return;
            }

            for (var i = 0; i < m_ItemsSource.Count; i++)
            {
                var item = m_MakeItem != null ? m_MakeItem() : new Label();
                var index = i;
                item.RegisterCallback<ClickEvent>(_ => selectedIndex = index);
                m_Items.Add(item);
                m_ScrollView.Add(item);
                if (m_BindItem != null)
                {
                    m_BindItem(item, i);
                }
                else if (item is Label label)
                {
                    label.text = m_ItemsSource[i]?.ToString();
                }
            }
        }
    }
}
