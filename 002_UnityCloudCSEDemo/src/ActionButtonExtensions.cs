using System;
using Unity.AppUI.UI;
using UnityEngine.UIElements;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Wires an ActionButton found by name under a root element to a click handler in a single
    /// call.
    /// </summary>
    public static class ActionButtonExtensions
    {
        /// <summary>
        /// Initializes an action button with the specified name and action.
        /// </summary>
        public static void Initialize(ref ActionButton button, VisualElement root, string buttonName, Action action)
        {
            // The button is passed by ref so the caller's field holds the queried element; if no
            // element has that name, the following line dereferences null.
            button = root.Q<ActionButton>(buttonName);
            // Each call adds another handler, so initializing the same button twice runs the
            // action twice per click.
            button.clicked += action;
        }
    }
}
