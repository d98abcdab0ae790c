/*
 * Per-instance mask state: a highlight color and a visibility byte, both readable and settable.
 */
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Filtering
{
    interface IMaskState
    {
        Color32 Highlight { get; set; }
        byte Visibility { get; set; }

        void SetHighlight(Color32 highlight);
        void SetVisibility(byte visibility);
    }
}
