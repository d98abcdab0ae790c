using System;
using System.Threading.Tasks;
using Unity.AppUI.UI;
using UnityEngine.UIElements;
using TextField = UnityEngine.UIElements.TextField;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Provides static methods to display dialog prompts in Unity, such as text input, confirmation dialogs, and
    /// informational messages. Handles user interaction and invokes callbacks based on the dialog result.
    /// </summary>
    /// <remarks> Initialize the dialog system before use with the Initialize method. Dialog prompts are
    /// modal, meaning only one dialog can be displayed at a time. Use appropriate methods for the desired dialog type.
    /// </remarks>
    public static class Dialog
    {
        const string k_TextInputName = "TextInput";
        const string k_ConfirmButtonName = "ConfirmButton";
        const string k_CancelButtonName = "CancelButton";
        const string k_MessageLabelName = "MessageLabel";
        const string k_ConfirmLocaleKey = "Confirm";
        const string k_CancelLocaleKey = "Cancel";

        /// <summary>
        /// Set only by DisplayTextInput and cleared by either button, so confirmation and info
        /// dialogs leave it unchanged.
        /// </summary>
        public static bool IsAcceptingInput;
        /// <summary>
        /// Only one callback slot of each kind exists, so opening any dialog replaces the pending
        /// callback of the previous one without invoking it.
        /// </summary>
        static Func<string, Task> m_StringCallback;
        static Action<bool> m_BoolCallback;

        static UIDocument m_UiDocument;
        static VisualElement m_Root;

        static LocaleService m_LocaleService;

        static TextField m_TextInput;
        static ActionButton m_ConfirmButton;
        static ActionButton m_CancelButton;
        static Label m_MessageLabel;

        static VisualElement m_ProgressIndicator;

        /// <summary>
        /// Initializes the dialog system with the specified UI document.
        /// </summary>
        /// <param name="document">The UI document used to manage and display dialogs. Cannot be null.</param>
        public static void Initialize(UIDocument document)
        {
            // The locale service must be fetched before SetupUI, which reads it to label the
            // confirm and cancel buttons.
            m_LocaleService = ProjectContext.Instance.LocaleService;
            m_UiDocument = document;
            m_Root = m_UiDocument.rootVisualElement;
            SetupUI();
        }

        /// <summary>
        /// Subscribes the button handlers, so calling Initialize twice would attach them twice and
        /// each click would run the callback twice.
        /// </summary>
        static void SetupUI()
        {
            m_TextInput = m_Root.Q<TextField>(k_TextInputName);
            m_ConfirmButton = m_Root.Q<ActionButton>(k_ConfirmButtonName);
            m_ConfirmButton.label = m_LocaleService.GetString(k_ConfirmLocaleKey);
            m_CancelButton = m_Root.Q<ActionButton>(k_CancelButtonName);
            m_CancelButton.label = m_LocaleService.GetString(k_CancelLocaleKey);
            m_MessageLabel = m_Root.Q<Label>(k_MessageLabelName);
            m_ConfirmButton.clicked += OnConfirm;
            m_CancelButton.clicked += OnCancel;
            // The dialog starts hidden; it is only shown by one of the Display methods.
            m_Root.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Displays a text input dialog with a message and an initial text value.
        /// </summary>
        /// <param name="message">The message to display to the user in the dialog.</param>
        /// <param name="initText">The initial text to populate the input field.</param>
        /// <param name="onComplete">The callback to invoke when the dialog is completed. The callback receives the entered text as its argument.</param>
        public static void DisplayTextInput(string message, string initText, Func<string, Task> onComplete)
        {
            m_MessageLabel.text = message;
            m_TextInput.value = initText;
            m_TextInput.style.display = DisplayStyle.Flex;
            m_Root.style.display = DisplayStyle.Flex;
            m_CancelButton.style.display = DisplayStyle.Flex;
            m_StringCallback = onComplete;
            // Clearing the bool callback keeps a confirm from also reporting true to a
            // confirmation that was replaced by this input prompt.
            m_BoolCallback = null;
            IsAcceptingInput = true;
        }

        /// <summary>
        /// Displays a confirmation dialog to the user with the specified message.
        /// </summary>
        /// <remarks>The confirmation dialog provides options for the user to confirm or cancel the
        /// action. The specified callback is invoked with <see langword="true"/> if the user confirms and <see
        /// langword="false"/> if cancelled.</remarks>
        /// <param name="message">The message to display in the confirmation dialog. Cannot be null or empty.</param>
        /// <param name="onComplete">An action to execute when the user responds to the confirmation dialog. The action receives <see
        /// langword="true"/> if the user confirms; otherwise, <see langword="false"/>.</param>
        public static void DisplayConfirmation(string message, Action<bool> onComplete)
        {
            m_MessageLabel.text = message;

            // Unlike DisplayTextInput, this tolerates a document without a text field.
            if (m_TextInput != null)
            {
                m_TextInput.style.display = DisplayStyle.None;
            }
            
            m_Root.style.display = DisplayStyle.Flex;
            m_CancelButton.style.display = DisplayStyle.Flex;
            m_BoolCallback = onComplete;
            m_StringCallback = null;
        }
        
        /// <summary>
        /// Displays an informational dialog with the specified message.
        /// </summary>
        /// <param name="message">The message to display in the dialog. Cannot be null or empty.</param>
        public static void DisplayInfo(string message)
        {
            m_MessageLabel.text = message;
            
            if (m_TextInput != null)
            {
                m_TextInput.style.display = DisplayStyle.None;
            }
            
            // With cancel hidden, confirm is the only way to close an info dialog, and it invokes
            // no callback.
            m_CancelButton.style.display = DisplayStyle.None;
            m_Root.style.display = DisplayStyle.Flex;
            m_BoolCallback = null;
            m_StringCallback = null;
        }

        static void OnConfirm()
        {
            // The dialog is hidden before the callback runs, so a callback that opens another
            // dialog leaves it visible.
            m_Root.style.display = DisplayStyle.None;
            // The returned task is not awaited, so the dialog closes and IsAcceptingInput clears
            // before async work in the callback finishes, and any exception it throws goes
            // unobserved. The bool callback is read first, so a confirmation opened by the text
            // callback waits for its own answer.
            var boolCallback = m_BoolCallback;
            m_StringCallback?.Invoke(m_TextInput?.value ?? string.Empty);
            boolCallback?.Invoke(true);
            IsAcceptingInput = false;
        }

        static void OnCancel()
        {
            m_Root.style.display = DisplayStyle.None;
            // A text input prompt gets no call on cancel, since only the bool callback is invoked.
            m_BoolCallback?.Invoke(false);
            IsAcceptingInput = false;
        }
    }
}
