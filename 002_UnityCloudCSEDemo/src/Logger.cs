using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Provides a simple mechanism to display, update, and clear log messages within a UI label.
    /// </summary>
    /// <remarks>Use the static methods on <see cref="Logger"/> to initialize the logging display, add new
    /// log messages, or clear the current output. The class methods must be initialized with a valid <see
    /// cref="UIDocument"/> containing a label named "LogLabel" before use. Log messages are displayed most recent last,
    /// and the output is cleared automatically after a period of inactivity. </remarks>
    public static class Logger
    {
        const string k_LogLabelName = "LogLabel";
        
        static UIDocument m_UiDocument;
        static VisualElement m_Root;
        static Label m_LogLabel;
        /// <summary>
        /// Seconds since the last Log call; reset by Log, advanced by UpdateTimer.
        /// </summary>
        static float m_Timer; // Timer to keep track of log timeout.

        /// <summary>
        /// Initializes the logger with the specified UI document for displaying log messages.
        /// </summary>
        /// <param name="document">The UI document that contains the log label. Must not be null and must include the log label element.</param>
        public static void Initialize(UIDocument document)
        {
            m_UiDocument = document;
            m_Root = m_UiDocument.rootVisualElement;
            m_LogLabel = m_Root.Q<Label>(k_LogLabelName);
        }

        /// <summary>
        /// Logs a message to the UI log display, adding it on a new line and removing older entries if necessary.
        /// </summary>
        /// <remarks>If the log display exceeds five lines, the oldest entries are removed to keep the log
        /// concise. This method updates the log display synchronously and does not write to the console or external
        /// logs.</remarks>
        /// <param name="message">The message to add to the log. This string is displayed as a new line in the log output.</param>
        public static void Log(string message)
        {
            // Every entry ends in a newline, so Split yields one extra empty element: five
            // messages give six parts.
            m_LogLabel.text += message + "\n";

            // Only one line is dropped per call, which suffices because each call adds exactly one
            // message; a message containing newlines can leave more than five lines.
            if (m_LogLabel.text.Split('\n').Length > 6)
            {
                // Drops everything up to and including the first newline, i.e. the oldest entry.
                m_LogLabel.text = m_LogLabel.text[(m_LogLabel.text.IndexOf('\n') + 1)..];
            }

            m_Timer = 0;
        }

        /// <summary>
        /// Clears the contents of the log label. Use this method to remove all logged information from the label.
        /// </summary>
        public static void Clear()
        {
            m_LogLabel.text = string.Empty;
        }

        /// <summary>
        /// Updates the fade and timeout timer for the logger, gradually reducing log opacity and clearing the displayed
        /// log message after a period of inactivity.
        /// </summary>
        /// <remarks>Call this method on a regular update loop to ensure smooth fading and automatic
        /// clearing of log messages. The timer resets to zero each time a log message is displayed, and the message is
        /// cleared when opacity reaches zero.</remarks>
        /// <param name="deltaTime">The time elapsed since the last update, in seconds. Must be a non-negative value.</param>
        public static void UpdateTimer(float deltaTime)
        {
            // Keeps growing while idle; the clamp below keeps opacity at 0 after 5 seconds.
            m_Timer += deltaTime;
            
            // Fade out linearly over 5 seconds
            m_Root.style.opacity = Mathf.Clamp01((5 - m_Timer) / 5);

            // Once faded, the text is cleared every frame until the next Log resets the timer.
            if (m_Root.style.opacity == 0)
            {   
                Clear();
            }
        }
    }
}
