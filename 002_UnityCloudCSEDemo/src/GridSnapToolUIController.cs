/*
 * Binds a UI Toolkit panel to a GridSnapToolController. It finds named elements under the parent,
 * sets their labels through the locale service, and sends slider, toggle, button and per-axis
 * field edits to the controller. InitialiseUI must run first, because every other method uses the
 * elements and services it stores. Each LateUpdate reads the layout service's selected object,
 * asks the controller to snap when the selection changes, and copies position, Euler rotation and
 * local scale into the nine fields with SetValueWithoutNotify, so these refreshes never send edits
 * back to the controller. DisposeUI removes the tool open/close handlers added in InitialiseUI.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Text = Unity.AppUI.UI.Text;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// -100 runs this component's Unity callbacks, such as LateUpdate, ahead of scripts left at the
    /// default order 0.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class GridSnapToolUIController : StreamToolUIBase
    {
        /// <summary>
        /// PlayerPrefs key read once in InitialiseUI to set the snap toggle; this class only reads
        /// it and never writes it.
        /// </summary>
        const string k_GridSnapEnabledKey = "GridSnapEnabled";
        /// <summary>
        /// Element names, matched by Q against the parent's hierarchy.
        /// </summary>
        const string k_GridSizeTextName = "GridSizeText";
        const string k_SnappingTextName = "SnappingText";
        const string k_TransformSpaceTextName = "TransformSpaceText";
        const string k_ObjectTransformTextName = "ObjectTransformText";
        const string k_GridSizeSliderName = "GridSizeSlider";
        const string k_SnapToggleName = "SnapToggle";
        const string k_ResetButtonName = "ResetButton";
        const string k_GroundSnapButtonName = "GroundSnapButton";
        const string k_LocalSpaceButtonName = "LocalButton";
        const string k_GlobalSpaceButtonName = "GlobalButton";
        /// <summary>
        /// Keys passed to LocaleService.GetString; SnapToGrid and GridSize each label two elements.
        /// </summary>
        const string k_GridSizeLocaleKey = "GridSize";
        const string k_SnapToGridLocaleKey = "SnapToGrid";
        const string k_TransformSpaceLocaleKey = "TransformSpace";
        const string k_ObjectTransformLocaleKey = "ObjectTransform";
        const string k_ResetLocaleKey = "Reset";
        const string k_GroundSnapLocaleKey = "GroundSnap";
        const string k_LocalSpaceLocaleKey = "LocalSpace";
        const string k_GlobalSpaceLocaleKey = "GlobalSpace";

        Slider m_Slider;
        Toggle m_SnapToggle;
        Button m_ResetButton;
        Button m_GroundSnapButton;
        Button m_LocalSpaceButton;
        Button m_GlobalSpaceButton;
        Text m_GridSizeText;
        Text m_SnappingText;
        Text m_TransformSpaceText;
        Text m_ObjectTransformText;

        /// <summary>
        /// Index 0, 1 and 2 hold the X, Y and Z fields, and that same index is passed to
        /// UpdateObjectTransform as the axis.
        /// </summary>
        FloatField[] m_PositionFields = new FloatField[3];
        FloatField[] m_RotationFields = new FloatField[3];
        FloatField[] m_ScaleFields = new FloatField[3];

        GridSnapToolController m_GridSnapController;
        /// <summary>
        /// Selection seen in the previous LateUpdate, used to detect a change; null while nothing
        /// is selected.
        /// </summary>
        PlaceableObject m_LastSelectedObject;
        LayoutService m_LayoutService;
        LocaleService m_LocaleService;

        public override void InitialiseUI(VisualElement parent, GameObject controller)
        {
            m_LocaleService = ProjectContext.Instance.LocaleService;
            m_LayoutService = ProjectContext.Instance.LayoutService;

            // Must be set before InitializeUIFields, since the element callbacks registered there
            // call into this controller.
            m_GridSnapController = controller.GetComponent<GridSnapToolController>();

            InitializeUIFields(parent);
            // Must follow InitializeUIFields, because it writes text into the elements that method
            // looks up.
            InitializeLocalization();
            InitializeTextFields(parent, "Pos", m_PositionFields);
            InitializeTextFields(parent, "Rot", m_RotationFields);
            InitializeTextFields(parent, "Scale", m_ScaleFields);

            // A default of 1 turns snapping on when no preference has been stored.
            m_SnapToggle.value = PlayerPrefs.GetInt(k_GridSnapEnabledKey, 1) == 1;
            // Sends the slider's starting value to the controller so both begin with the same grid
            // size.
            m_GridSnapController.SetGridSize(m_Slider.value);

            // Fills the inherited Controller field. If there is none, the tool events are not
            // subscribed, and DisposeUI later returns early.
            if (!controller.TryGetComponent(out Controller))
            {
                return;
            }

            Controller.onToolOpened += OnToolOpened;
            Controller.onToolClosed += OnToolClosed;
        }

        void OnDestroy()
        {
            DisposeUI();
        }

        void LateUpdate()
        {
            var selectedObject = m_LayoutService.SelectedObject;

            // A new selection, including a change to nothing, is snapped once, and then the fields
            // are refreshed or reset.
            if (m_LastSelectedObject != selectedObject)
            {
                m_LastSelectedObject = selectedObject;
                m_GridSnapController.SnapObjectToGrid();
                // Clears the fields once nothing is selected.
                UpdateUIFromTransform();
            }

            // Refreshes every frame while an object is selected, so transform changes made
            // elsewhere appear in the fields.
            if (selectedObject != null)
            {
                UpdateUIFromTransform();
            }
        }

        void InitializeUIFields(VisualElement parent)
        {
            m_GridSizeText = parent.Q<Text>(k_GridSizeTextName);
            m_SnappingText = parent.Q<Text>(k_SnappingTextName);
            m_TransformSpaceText = parent.Q<Text>(k_TransformSpaceTextName);
            m_ObjectTransformText = parent.Q<Text>(k_ObjectTransformTextName);

            m_Slider = parent.Q<Slider>(k_GridSizeSliderName);
            // Goes through GridSizeSliderValueChanged so the value is rounded before it reaches
            // the controller.
            m_Slider.RegisterValueChangedCallback(evt => GridSizeSliderValueChanged(evt.newValue));

            m_SnapToggle = parent.Q<Toggle>(k_SnapToggleName);
            m_SnapToggle.RegisterValueChangedCallback(evt => m_GridSnapController.SetSnapping(evt.newValue));

            m_ResetButton = parent.Q<Button>(k_ResetButtonName);
            // Setting the slider raises its change callback, so the reset also passes through
            // rounding and on to SetGridSize.
            m_ResetButton.clicked += () => m_Slider.value = 10f;

            m_GroundSnapButton = parent.Q<Button>(k_GroundSnapButtonName);
            m_GroundSnapButton.clicked += () => m_GridSnapController.GroundObject();

            m_LocalSpaceButton = parent.Q<Button>(k_LocalSpaceButtonName);
            m_LocalSpaceButton.clicked += () => m_GridSnapController.SetLocalSpace();

            m_GlobalSpaceButton = parent.Q<Button>(k_GlobalSpaceButtonName);
            m_GlobalSpaceButton.clicked += () => m_GridSnapController.SetGlobalSpace();
        }

        void InitializeLocalization()
        {
            m_Slider.label = m_LocaleService.GetString(k_GridSizeLocaleKey);
            m_GridSizeText.text = m_LocaleService.GetString(k_GridSizeLocaleKey);
            m_SnappingText.text = m_LocaleService.GetString(k_SnapToGridLocaleKey);
            m_TransformSpaceText.text = m_LocaleService.GetString(k_TransformSpaceLocaleKey);
            m_ObjectTransformText.text = m_LocaleService.GetString(k_ObjectTransformLocaleKey);
            m_ResetButton.text = m_LocaleService.GetString(k_ResetLocaleKey);
            m_SnapToggle.label = m_LocaleService.GetString(k_SnapToGridLocaleKey);
            m_GroundSnapButton.text = m_LocaleService.GetString(k_GroundSnapLocaleKey);
            m_LocalSpaceButton.text = m_LocaleService.GetString(k_LocalSpaceLocaleKey);
            m_GlobalSpaceButton.text = m_LocaleService.GetString(k_GlobalSpaceLocaleKey);
        }

        void InitializeTextFields(VisualElement parent, string prefix, FloatField[] fields)
        {
            var selectedObject = m_LayoutService.SelectedObject;
            var suffixes = new[] { "X", "Y", "Z" };
            for (var i = 0; i < 3; i++)
            {
                // A per-iteration copy, because the loop variable i is shared by all iterations
                // and each lambda would otherwise see its final value, 3.
                int index = i;
                // Element names join the prefix and the axis, for example "Pos" + "X" gives
                // "PosX"; the same prefix tells UpdateObjectTransform which component to change.
                fields[i] = parent.Q<FloatField>(prefix + suffixes[i]);
                fields[i].RegisterValueChangedCallback(evt => m_GridSnapController.UpdateObjectTransform(prefix, index, evt.newValue));

                if (selectedObject != null)
                {
                    // If the prefix matches none of these cases, the field keeps its current
                    // value.
                    switch (prefix)
                    {
                        case "Pos":
                            fields[i].value = selectedObject.Transform.position[index];
                            break;
                        case "Rot":
                            fields[i].value = selectedObject.Transform.eulerAngles[index];
                            break;
                        case "Scale":
                            fields[i].value = selectedObject.Transform.localScale[index];
                            break;
                    }
                }
                else
                {
                    // With no selection all fields start at 0, scale included, whereas
                    // ResetTransformFields puts scale at 1.
                    fields[i].value = 0f;
                }
            }
        }

        /// <summary>
        /// Reads m_LastSelectedObject rather than the live selection, so it shows the object
        /// LateUpdate recorded.
        /// </summary>
        void UpdateUIFromTransform()
        {
            if (m_LastSelectedObject == null)
            {
                ResetTransformFields();
                return;
            }

            UpdateFields(m_PositionFields, m_LastSelectedObject.Transform.position);
            UpdateFields(m_RotationFields, m_LastSelectedObject.Transform.eulerAngles);
            UpdateFields(m_ScaleFields, m_LastSelectedObject.Transform.localScale);
        }

        void ResetTransformFields()
        {
            for (var i = 0; i < 3; i++)
            {
                m_PositionFields[i].SetValueWithoutNotify(0f);
                m_RotationFields[i].SetValueWithoutNotify(0f);
                // Scale resets to 1, which means unscaled; position and rotation reset to 0.
                m_ScaleFields[i].SetValueWithoutNotify(1f);
            }
        }

        /// <summary>
        /// Reads indices 0 to 2 only, so each list needs at least three fields; the arrays passed
        /// in have exactly three.
        /// </summary>
        void UpdateFields(IReadOnlyList<FloatField> fields, Vector3 values)
        {
            for (var i = 0; i < 3; i++)
            {
                fields[i].SetValueWithoutNotify(values[i]);
            }
        }

        void GridSizeSliderValueChanged(float value)
        {
            // Rounds to one decimal: 3.46 becomes 34.6, which rounds to 35 and gives 3.5.
            value = Mathf.Round(value * 10f) / 10f;
            // Assigning the rounded value raises the change callback again. That second pass
            // rounds to the same value, so the chain stops, and SetGridSize may receive 3.5 twice.
            m_Slider.value = value;
            m_GridSnapController.SetGridSize(value);
        }

        public override void DisposeUI()
        {
            // Unity's bool conversion is false both for a missing Controller and for one that has
            // been destroyed.
            if (!Controller)
            {
                return;
            }

            Controller.onToolOpened -= OnToolOpened;
            Controller.onToolClosed -= OnToolClosed;
        }

        // ReSharper disable Unity.PerformanceAnalysis
        void OnToolOpened()
        {
        }

        // ReSharper disable Unity.PerformanceAnalysis
        void OnToolClosed()
        {
        }
    }
}
