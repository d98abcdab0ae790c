// Stand-in for Unity's AppUI package: ActionButton, Button, IconButton and Icon as plain UI Toolkit elements.
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Unity.AppUI.UI
{
    /// <summary>
    /// Base of AppUI's pressable controls: a click (ClickEvent on it or below it) runs
    /// <see cref="clicked"/> while the control is enabled.
    /// </summary>
    public abstract class PressableElement : VisualElement
    {
        public event Action clicked;

        protected override void ExecuteDefaultAction(EventBase evt)
        {
            if (evt is ClickEvent && enabledInHierarchy)
            {
                clicked?.Invoke();
            }
        }
    }

    /// <summary>An image element: shows <see cref="image"/> (or the icon named <see cref="iconName"/>).</summary>
    public class Icon : VisualElement
    {
        public Icon()
        {
            AddToClassList("appui-icon");
        }

        public Texture image { get; set; }

        public string iconName { get; set; }
    }

    /// <summary>
    /// A toolbar-style button with an icon and a label. Its children are an Icon named
    /// "appui-actionbutton__icon" and a label text named "appui-actionbutton__label".
    /// </summary>
    public class ActionButton : PressableElement
    {
        const string k_IconName = "appui-actionbutton__icon";
        const string k_LabelName = "appui-actionbutton__label";

        readonly Icon m_Icon;
        readonly LocalizedTextElement m_Label;

        public ActionButton()
        {
            AddToClassList("appui-actionbutton");
            m_Icon = new Icon { name = k_IconName };
            m_Icon.AddToClassList(k_IconName);
            hierarchy.Add(m_Icon);
            m_Label = new LocalizedTextElement { name = k_LabelName };
            m_Label.AddToClassList(k_LabelName);
            hierarchy.Add(m_Label);
        }

        public ActionButton(Action clickEvent) : this()
        {
            clicked += clickEvent;
        }

        public string label
        {
            get => m_Label.text;
            set => m_Label.text = value;
        }

        public string icon
        {
            get => m_Icon.iconName;
            set => m_Icon.iconName = value;
        }

        public Size size { get; set; } = Size.M;

        public bool quiet { get; set; }

        public bool accent { get; set; }

        public bool selected { get; set; }
    }

    /// <summary>A text button.</summary>
    public class Button : PressableElement
    {
        readonly LocalizedTextElement m_Title;

        public Button()
        {
            AddToClassList("appui-button");
            m_Title = new LocalizedTextElement { name = "appui-button__title" };
            hierarchy.Add(m_Title);
        }

        public string title
        {
            get => m_Title.text;
            set => m_Title.text = value;
        }

        public Size size { get; set; } = Size.M;

        public bool quiet { get; set; }
    }

    /// <summary>A button showing only an icon.</summary>
    public class IconButton : PressableElement
    {
        readonly Icon m_Icon;

        public IconButton()
        {
            AddToClassList("appui-button");
            m_Icon = new Icon { name = "appui-button__leadingicon" };
            hierarchy.Add(m_Icon);
        }

        public string icon
        {
            get => m_Icon.iconName;
            set => m_Icon.iconName = value;
        }

        public Size size { get; set; } = Size.M;

        public bool quiet { get; set; }
    }
}
