/*
 * Scale tool panel without controls: initialisation, disposal and the open and close handlers all
 * do nothing.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Unity.Cloud.CSEDemo
{
    public class ScaleToolUIController : StreamToolUIBase
    {
        public override void InitialiseUI(VisualElement parent, GameObject controller)
        {
        }

        private void OnToolOpened() { }

        private void OnToolClosed() { }

        public override void DisposeUI()
        {
        }
    }
}
