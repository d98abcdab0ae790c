/*
 * Hands the assigned UIDocument to the static Dialog during Awake, so dialogs are ready before
 * use.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Unity.Cloud.CSEDemo
{
    public class InputDialogInitializer : MonoBehaviour
    {
        [Tooltip("The UI Document containing the dialog UI elements.")]
        [SerializeField]
        UIDocument uiDocument;

        void Awake()
        {
            Dialog.Initialize(uiDocument);
        }
    }
}
