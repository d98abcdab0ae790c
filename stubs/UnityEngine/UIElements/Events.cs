// Stand-in for part of the Unity engine: UI Toolkit's events (ClickEvent, ChangeEvent), callback registration and dispatch with bubbling.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public delegate void EventCallback<in TEventType, in TCallbackArgs>(TEventType evt, TCallbackArgs userArgs);

    /// <summary>Marks events that only enabled elements receive (clicks).</summary>
    interface IPointerEventLike
    {
    }

    /// <summary>Base of all UI events: its target and whether it still propagates.</summary>
    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }

        public IEventHandler currentTarget { get; internal set; }

        public bool bubbles { get; protected set; } = true;

        public bool isPropagationStopped { get; private set; }

        public bool isDefaultPrevented { get; private set; }

        public long timestamp { get; } = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;

        public void StopPropagation() => isPropagationStopped = true;

        public void StopImmediatePropagation() => isPropagationStopped = true;

        public void PreventDefault() => isDefaultPrevented = true;

        public virtual void Dispose()
        {
        }
    }

    /// <summary>An event type with a new-instance GetPooled (no pooling in the stand-in).</summary>
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    /// <summary>A click (pointer down and up) on an element; buttons run their clicked action on it.</summary>
    public sealed class ClickEvent : EventBase<ClickEvent>, IPointerEventLike
    {
        public Vector3 position { get; set; }

        public int clickCount { get; set; } = 1;

        public int button { get; set; }
    }

    /// <summary>Sent by a control when its value changes (not for SetValueWithoutNotify).</summary>
    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; private set; }

        public T newValue { get; private set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            var e = GetPooled();
            e.previousValue = previousValue;
            e.newValue = newValue;
            return e;
        }
    }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);

        void HandleEvent(EventBase evt);

        bool HasTrickleDownHandlers();

        bool HasBubbleUpHandlers();
    }

    public enum TrickleDown
    {
        NoTrickleDown = 0,
        TrickleDown = 1,
    }

    /// <summary>
    /// Holds callbacks by event type. SendEvent dispatches at once: trickle-down callbacks from the
    /// root to the target, then the target's and (for bubbling events) each parent's callbacks, then
    /// the target's default action (<see cref="ExecuteDefaultAction"/>). Pointer events (clicks) do
    /// not reach disabled elements.
    /// </summary>
    public abstract class CallbackEventHandler : IEventHandler
    {
        readonly List<(Type type, Delegate callback, TrickleDown phase, Action<EventBase> invoke)> m_Callbacks =
            new List<(Type, Delegate, TrickleDown, Action<EventBase>)>();

        internal virtual CallbackEventHandler ParentHandler => null;

        internal virtual bool CanReceive(EventBase evt) => true;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null)
            {
                return;
            }

            foreach (var entry in m_Callbacks)
            {
                if (entry.type == typeof(TEventType) && Equals(entry.callback, callback) && entry.phase == useTrickleDown)
                {
                    return;
                }
            }

            m_Callbacks.Add((typeof(TEventType), callback, useTrickleDown, e => callback((TEventType)e)));
        }

        public void RegisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TUserArgsType userArgs, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            if (callback != null)
            {
                m_Callbacks.Add((typeof(TEventType), callback, useTrickleDown, e => callback((TEventType)e, userArgs)));
            }
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            m_Callbacks.RemoveAll(entry => entry.type == typeof(TEventType) && Equals(entry.callback, callback) && entry.phase == useTrickleDown);
        }

        public void UnregisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            m_Callbacks.RemoveAll(entry => entry.type == typeof(TEventType) && Equals(entry.callback, callback) && entry.phase == useTrickleDown);
        }

        public bool HasTrickleDownHandlers() => m_Callbacks.Exists(c => c.phase == TrickleDown.TrickleDown);

        public bool HasBubbleUpHandlers() => m_Callbacks.Exists(c => c.phase == TrickleDown.NoTrickleDown);

        /// <summary>Dispatches the event with this element as its target (see the class summary).</summary>
        public void SendEvent(EventBase e)
        {
            if (e == null)
            {
                return;
            }

            e.target = this;
            if (!CanReceive(e))
            {
                return;
            }

            var path = new List<CallbackEventHandler>();
            for (var h = this; h != null; h = h.ParentHandler)
            {
                path.Add(h);
            }

            for (var i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--)
            {
                path[i].Invoke(e, TrickleDown.TrickleDown);
            }

            for (var i = 0; i < path.Count && !e.isPropagationStopped; i++)
            {
                if (i > 0 && !e.bubbles)
                {
                    break;
                }

                path[i].Invoke(e, TrickleDown.NoTrickleDown);
            }

            e.currentTarget = this;
            if (!e.isDefaultPrevented)
            {
                ExecuteDefaultAction(e);
            }
        }

        void IEventHandler.HandleEvent(EventBase evt) => Invoke(evt, TrickleDown.NoTrickleDown);

        void Invoke(EventBase e, TrickleDown phase)
        {
            e.currentTarget = this;
            var type = e.GetType();
            foreach (var entry in m_Callbacks.ToArray())
            {
                if (entry.type == type && entry.phase == phase)
                {
                    entry.invoke(e);
                    if (e.isPropagationStopped)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>What the target itself does with the event after its callbacks (buttons click here).</summary>
        protected virtual void ExecuteDefaultAction(EventBase evt)
        {
        }
    }

    /// <summary>A control that holds a value and sends ChangeEvent when it changes.</summary>
    public interface INotifyValueChanged<T>
    {
        T value { get; set; }

        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.RegisterCallback(callback);
                return true;
            }

            return false;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.UnregisterCallback(callback);
                return true;
            }

            return false;
        }
    }
}
