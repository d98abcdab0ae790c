/*
 * A mutable highlight and visibility pair for one instance. It starts with the default Color32,
 * equal to Black, and visibility 255, a state MaskGenerator leaves out of the mask.
 */
using UnityEngine;

namespace Unity.Cloud.DataStreaming.Filtering
{
    internal class MaskState : IMaskState
    {
        public static Color32 Black => new(0, 0, 0, 0);
        public static Color32 DefaultHighlightColor => new Color32(30, 160, 230, 180);
        public static byte DefaultVisibility => byte.MaxValue;

        public Color32 Highlight { get; set; }

        public byte Visibility { get; set; } = DefaultVisibility;

        public void SetHighlight(Color32 highlight)
        {
            Highlight = highlight;
        }

        public void SetVisibility(byte visibility)
        {
            Visibility = visibility;
        }
    }
}
