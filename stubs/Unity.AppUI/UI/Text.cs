// Stand-in for Unity's AppUI package: Text, TextField (with its changing event) as plain UI Toolkit elements.
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Unity.AppUI.UI
{
    /// <summary>A text element whose text may be a localization reference (kept as written).</summary>
    public class LocalizedTextElement : TextElement
    {
        public LocalizedTextElement()
        {
        }

        public LocalizedTextElement(string text)
        {
            this.text = text;
        }
    }

    /// <summary>A typographic text element.</summary>
    public class Text : LocalizedTextElement
    {
        public Text()
        {
            AddToClassList("appui-text");
        }

        public Text(string text) : this()
        {
            this.text = text;
        }

        public TextSize size { get; set; } = TextSize.M;
    }

    /// <summary>Sent by a control while its value is being edited, before the edit is committed with a ChangeEvent.</summary>
    public sealed class ChangingEvent<T> : EventBase<ChangingEvent<T>>
    {
        public T previousValue { get; set; }

        public T newValue { get; set; }
    }

    /// <summary>A control that sends ChangingEvent while its value is being edited.</summary>
    public interface INotifyValueChanging<T> : INotifyValueChanged<T>
    {
    }

    public static class INotifyValueChangingExtensions
    {
        public static bool RegisterValueChangingCallback<T>(this INotifyValueChanging<T> control, EventCallback<ChangingEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.RegisterCallback(callback);
                return true;
            }

            return false;
        }

        public static bool UnregisterValueChangingCallback<T>(this INotifyValueChanging<T> control, EventCallback<ChangingEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.UnregisterCallback(callback);
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// A single-line text input. Setting <see cref="value"/> to a different text sends ChangeEvent;
    /// a host typing into it (IHostTextInput) sends a ChangingEvent for each character typed and
    /// then the ChangeEvent of the whole text.
    /// </summary>
    public class TextField : VisualElement, INotifyValueChanging<string>, IHostTextInput
    {
        string m_Value = string.Empty;

        public TextField()
        {
            AddToClassList("appui-textfield");
        }

        public TextField(string value) : this()
        {
            m_Value = value ?? string.Empty;
        }

        public string placeholder { get; set; }

        public Size size { get; set; } = Size.M;

        public bool isReadOnly { get; set; }

        public string value
        {
            get => m_Value;
            set
            {
                var newValue = value ?? string.Empty;
                if (newValue == m_Value)
                {
                    return;
                }

                var previous = m_Value;
                m_Value = newValue;
                using (var evt = ChangeEvent<string>.GetPooled(previous, newValue))
                {
                    SendEvent(evt);
                }
            }
        }

        public void SetValueWithoutNotify(string newValue)
        {
            m_Value = newValue ?? string.Empty;
        }

        void IHostTextInput.HostType(string text)
        {
            text = text ?? string.Empty;
            var committed = m_Value;
            var typed = new List<char>();
            var previous = committed;
            foreach (var c in text)
            {
                typed.Add(c);
                var next = new string(typed.ToArray());
                using (var evt = ChangingEvent<string>.GetPooled())
                {
                    evt.previousValue = previous;
                    evt.newValue = next;
                    SendEvent(evt);
                }

                previous = next;
            }

            value = text;
        }
    }
}
