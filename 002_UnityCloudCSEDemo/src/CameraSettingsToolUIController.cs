/*
 * Binds a camera settings panel to a CameraSettingsToolController. Buttons switch the projection
 * and point the camera along an axis. Sliders and float fields push field of view, orthographic
 * size, light direction, shadow height and navigation sensitivity into the controller. Every
 * caption comes from the locale service. InitialiseUI finds the elements under the given parent,
 * wires their callbacks, localizes them and subscribes to the controller's open and close events.
 * When the tool opens, the controller's current values are copied back into the fields, and
 * DisposeUI removes the handlers that initialisation added.
 */
using Unity.AppUI.UI;
using UnityEngine;
using UnityEngine.UIElements;
using FloatField = UnityEngine.UIElements.FloatField;
using Slider = UnityEngine.UIElements.Slider;

namespace Unity.Cloud.CSEDemo
{
    public class CameraSettingsToolUIController : StreamToolUIBase
    {
        /// <summary>
        /// Element names looked up under the parent by InitializeActionButtons and
        /// InitializeUIFields; the layout needs an element of the expected type under each name.
        /// </summary>
        private const string k_PerspectiveButtonName = "PerspectiveButton";
        private const string k_OrthographicButtonName = "OrthographicButton";
        
        /// <summary>
        /// These names carry the axis and sign of the vector each button sends, not the caption it
        /// shows.
        /// </summary>
        private const string k_XNegativeButtonName = "XNegative";
        private const string k_XPositiveButtonName = "XPositive";
        private const string k_YNegativeButtonName = "YNegative";
        private const string k_YPositiveButtonName = "YPositive";
        private const string k_ZNegativeButtonName = "ZNegative";
        private const string k_ZPositiveButtonName = "ZPositive";
        
        private const string k_FovSliderFieldName = "FovSlider";
        private const string k_HorDirectionSliderFieldName = "HorDirectionSlider";
        private const string k_VerDirectionSliderFieldName = "VerDirectionSlider";
        private const string k_ShadowHeightFieldName = "ShadowHeightField";
        private const string k_LightingLabelName = "LightingLabel";
        private const string k_OrthoSizeFieldName = "OrthoSizeField";
        private const string k_RotationSensitivityFieldName = "RotationSensitivityField";
        private const string k_PanSensitivityFieldName = "PanSensitivityField";
        private const string k_ZoomSensitivityFieldName = "ZoomSensitivityField";
        private const string k_FlySensitivityFieldName = "FlySensitivityField";
        private const string k_CameraSettingsTextName = "CameraSettingsText";
        private const string k_PerspectiveLabelName = "PerspectiveLabel";
        private const string k_DirectionLabelName = "DirectionLabel";
        private const string k_MouseLabelName = "MouseLabel";
        
        /// <summary>
        /// Keys passed to LocaleService.GetString; k_PerspectiveLocaleKey captions both the
        /// perspective button and the perspective section label.
        /// </summary>
        private const string k_PerspectiveLocaleKey = "Perspective";
        private const string k_FieldOfViewLocaleKey = "FieldOfView";
        private const string k_OrthographicSizeLocaleKey = "OrthographicSize";
        private const string k_OrthographicLocaleKey = "Orthographic";
        
        private const string k_LeftLocaleKey = "Left";
        private const string k_RightLocaleKey = "Right";
        private const string k_UpLocaleKey = "Up";
        private const string k_DownLocaleKey = "Down";
        private const string k_FrontLocaleKey = "Front"; 
        private const string k_BackLocaleKey = "Back";
        
        private const string k_RotationSensitivityLocaleKey = "RotationSensitivity";
        private const string k_PanSensitivityLocaleKey = "PanSensitivity";
        private const string k_ZoomSensitivityLocaleKey = "ZoomSensitivity";
        private const string k_FlySensitivityLocaleKey = "FlySensitivity";
        
        private const string k_CameraSettingsLocaleKey = "CameraSettings";
        private const string k_DirectionLocaleKey = "Direction";
        private const string k_MouseLocaleKey = "Mouse";
        private const string k_LightingKey = "Lighting";
        private const string k_HorDirectionKey = "HorizontalDirection";
        private const string k_VerDirectionKey = "VerticalDirection";
        private const string k_ShadowHeightKey = "ShadowHeight";
        
        /// <summary>
        /// Found on the controller GameObject in InitialiseUI. Every callback below reads this
        /// field when its event fires, and DisposeUI uses it to reach the same GameObject again.
        /// </summary>
        private CameraSettingsToolController m_CameraSettingsToolController;
        private LocaleService m_LocaleService;
        
        /// <summary>
        /// Section headings; only their text is set, during localization.
        /// </summary>
        private Text m_CameraSettingsText;        
        private Label m_PerspectiveLabel;
        private Label m_DirectionLabel;
        private Label m_MouseLabel;
        
        private Slider m_FovSlider;
        private Slider m_HorDirectionSlider;
        private Slider m_VerDirectionSlider;
        private FloatField m_ShadowHeightField;
        private Label m_LightingLabel;

        /// <summary>
        /// Filled by reference through ActionButtonExtensions.Initialize, which takes the element
        /// name and the click action.
        /// </summary>
        private ActionButton m_PerspectiveButton;
        private ActionButton m_OrthographicButton;
        
        private ActionButton m_CameraLeftButton;
        private ActionButton m_CameraRightButton;
        private ActionButton m_CameraUpButton;
        private ActionButton m_CameraDownButton;
        private ActionButton m_CameraFrontButton;
        private ActionButton m_CameraBackButton;
        
        private FloatField m_RotateSensitivityField;
        private FloatField m_PanSensitivityField;
        private FloatField m_ZoomSensitivityField;
        private FloatField m_FlySensitivityField;
        private FloatField m_OrthoSizeField;
        
        /// <summary>
        /// The locale service is fetched before anything else because InitializeUILocalization
        /// reads it. The controller component is resolved first so the click and change callbacks
        /// have a target.
        /// </summary>
        public override void InitialiseUI(VisualElement parent, GameObject controller)
        {
            m_LocaleService = ProjectContext.Instance.LocaleService;
            m_CameraSettingsToolController = controller.GetComponent<CameraSettingsToolController>();
            
            InitializeActionButtons(parent);
            InitializeUIFields(parent);
            InitializeUILocalization();

            // Subscribe events
            if (controller.TryGetComponent(out StreamToolControllerBase streamToolController))
            {
                // Uses the StreamToolControllerBase on the same GameObject; without one, the panel
                // still works but ReloadValues never runs when the tool opens.
                streamToolController.onToolOpened += OnToolOpened;
                streamToolController.onToolClosed += OnToolClosed;
            }
        }

        private void InitializeActionButtons(VisualElement parent)
        {
            // Setup projection buttons 
            ActionButtonExtensions.Initialize(ref m_PerspectiveButton, parent, k_PerspectiveButtonName, () => m_CameraSettingsToolController.IsPerspective = true);
            // Both projection buttons write to the same IsPerspective property with opposite
            // values, so the last click wins.
            ActionButtonExtensions.Initialize(ref m_OrthographicButton, parent, k_OrthographicButtonName, () => m_CameraSettingsToolController.IsPerspective = false);

            // Setup Direction Buttons
            ActionButtonExtensions.Initialize(ref m_CameraLeftButton, parent, k_XNegativeButtonName,    () => m_CameraSettingsToolController.SetCameraDirection(Vector3.left));
            ActionButtonExtensions.Initialize(ref m_CameraRightButton, parent, k_XPositiveButtonName,   () => m_CameraSettingsToolController.SetCameraDirection(Vector3.right));
            // Element name and vector always share a sign, so YNegative sends Vector3.down while
            // carrying the Up caption, and YPositive sends Vector3.up with the Down caption.
            ActionButtonExtensions.Initialize(ref m_CameraUpButton, parent, k_YNegativeButtonName,      () => m_CameraSettingsToolController.SetCameraDirection(Vector3.down));
            ActionButtonExtensions.Initialize(ref m_CameraDownButton, parent, k_YPositiveButtonName,    () => m_CameraSettingsToolController.SetCameraDirection(Vector3.up));
            ActionButtonExtensions.Initialize(ref m_CameraFrontButton, parent, k_ZNegativeButtonName,   () => m_CameraSettingsToolController.SetCameraDirection(Vector3.back));
            ActionButtonExtensions.Initialize(ref m_CameraBackButton, parent, k_ZPositiveButtonName,    () => m_CameraSettingsToolController.SetCameraDirection(Vector3.forward));
        }
        
        private void InitializeUIFields(VisualElement parent)
        {
            // Setup FOV slider
            m_FovSlider = parent.Q<Slider>(k_FovSliderFieldName);
            // Writes each new slider value straight to FieldOfView; this also fires when
            // ReloadValues assigns the slider's value.
            m_FovSlider.RegisterValueChangedCallback(evt => m_CameraSettingsToolController.FieldOfView = evt.newValue);
            
            // Setup orientation sliders
            m_HorDirectionSlider = parent.Q<Slider>(k_HorDirectionSliderFieldName);
            // The two direction sliders and the shadow height field share one handler that resends
            // all three values. A change to any one of them passes the other two along unchanged.
            m_HorDirectionSlider.RegisterValueChangedCallback(evt => UpdateLightSettings());
            m_VerDirectionSlider = parent.Q<Slider>(k_VerDirectionSliderFieldName);
            m_VerDirectionSlider.RegisterValueChangedCallback(evt => UpdateLightSettings());
            m_ShadowHeightField = parent.Q<FloatField>(k_ShadowHeightFieldName);
            m_ShadowHeightField.RegisterValueChangedCallback(evt => UpdateLightSettings());
            m_LightingLabel = parent.Q<Label>(k_LightingLabelName);
            
            // Setup perspective fields
            m_CameraSettingsText = parent.Q<Text>(k_CameraSettingsTextName);
            m_PerspectiveLabel = parent.Q<Label>(k_PerspectiveLabelName);
            m_DirectionLabel = parent.Q<Label>(k_DirectionLabelName);
            m_MouseLabel = parent.Q<Label>(k_MouseLabelName);
            
            // Setup ortho size field
            m_OrthoSizeField = parent.Q<FloatField>(k_OrthoSizeFieldName);
            // Like the FOV slider, this also fires from ReloadValues, which writes the
            // controller's own value back to it.
            m_OrthoSizeField.RegisterValueChangedCallback(evt => m_CameraSettingsToolController.OrthographicSize = evt.newValue);
            
            // Setup sensitivity fields
            m_RotateSensitivityField = parent.Q<FloatField>(k_RotationSensitivityFieldName);
            // All four sensitivity fields share UpdateSensitivity, which sends the full set on
            // every edit.
            m_RotateSensitivityField.RegisterValueChangedCallback(_ => UpdateSensitivity());
            m_PanSensitivityField = parent.Q<FloatField>(k_PanSensitivityFieldName);
            m_PanSensitivityField.RegisterValueChangedCallback(_ => UpdateSensitivity());
            m_ZoomSensitivityField = parent.Q<FloatField>(k_ZoomSensitivityFieldName);
            m_ZoomSensitivityField.RegisterValueChangedCallback(_ => UpdateSensitivity());
            m_FlySensitivityField = parent.Q<FloatField>(k_FlySensitivityFieldName);
            m_FlySensitivityField.RegisterValueChangedCallback(_ => UpdateSensitivity());
        }

        /// <summary>
        /// Dereferences every element field, so it has to run after InitializeActionButtons and
        /// InitializeUIFields.
        /// </summary>
        private void InitializeUILocalization()
        {
            m_PerspectiveButton.label   = m_LocaleService.GetString(k_PerspectiveLocaleKey);
            m_FovSlider.label           = m_LocaleService.GetString(k_FieldOfViewLocaleKey);
            m_OrthoSizeField.label      = m_LocaleService.GetString(k_OrthographicSizeLocaleKey);
            m_OrthographicButton.label  = m_LocaleService.GetString(k_OrthographicLocaleKey);
            
            m_CameraLeftButton.label    = m_LocaleService.GetString(k_LeftLocaleKey);
            m_CameraRightButton.label   = m_LocaleService.GetString(k_RightLocaleKey);
            m_CameraUpButton.label      = m_LocaleService.GetString(k_UpLocaleKey);
            m_CameraDownButton.label    = m_LocaleService.GetString(k_DownLocaleKey);
            m_CameraFrontButton.label   = m_LocaleService.GetString(k_FrontLocaleKey);
            m_CameraBackButton.label    = m_LocaleService.GetString(k_BackLocaleKey);
            
            m_RotateSensitivityField.label  = m_LocaleService.GetString(k_RotationSensitivityLocaleKey);
            m_PanSensitivityField.label     = m_LocaleService.GetString(k_PanSensitivityLocaleKey);
            m_ZoomSensitivityField.label    = m_LocaleService.GetString(k_ZoomSensitivityLocaleKey);
            m_FlySensitivityField.label     = m_LocaleService.GetString(k_FlySensitivityLocaleKey);
            
            // Text and Label elements take their string through text; buttons, sliders and float
            // fields take it through label.
            m_CameraSettingsText.text       = m_LocaleService.GetString(k_CameraSettingsLocaleKey);
            m_PerspectiveLabel.text          = m_LocaleService.GetString(k_PerspectiveLocaleKey);
            m_DirectionLabel.text          = m_LocaleService.GetString(k_DirectionLocaleKey);
            m_MouseLabel.text          = m_LocaleService.GetString(k_MouseLocaleKey);
            
            m_LightingLabel.text =  m_LocaleService.GetString(k_LightingKey);
            m_HorDirectionSlider.label = m_LocaleService.GetString(k_HorDirectionKey);
            m_VerDirectionSlider.label = m_LocaleService.GetString(k_VerDirectionKey);
            m_ShadowHeightField.label =  m_LocaleService.GetString(k_ShadowHeightKey);
        }

        /// <summary>
        /// Reads all four fields instead of the event's new value, so the controller always gets
        /// one complete set. For example, editing pan to 2 sends (rotate, 2, zoom, fly) with the
        /// other three as they currently stand.
        /// </summary>
        private void UpdateSensitivity()
        {
            m_CameraSettingsToolController.SetCameraSensitivity(
                m_RotateSensitivityField.value,
                m_PanSensitivityField.value,
                m_ZoomSensitivityField.value,
                m_FlySensitivityField.value);
        }

        /// <summary>
        /// Follows the same pattern as UpdateSensitivity: horizontal direction, vertical direction
        /// and shadow height are always sent together from their fields.
        /// </summary>
        private void UpdateLightSettings()
        {
            m_CameraSettingsToolController.SetLightSettings(
                m_HorDirectionSlider.value,
                m_VerDirectionSlider.value,
                m_ShadowHeightField.value);
        }

        /// <summary>
        /// Refresh the UI values from the controller (call when panel opens)
        /// </summary>
        private void ReloadValues()
        {
            // Assigning value fires the callbacks registered in InitializeUIFields, which write
            // these same numbers back into the controller.
            m_FovSlider.value = m_CameraSettingsToolController.FieldOfView;
            m_OrthoSizeField.value = m_CameraSettingsToolController.OrthographicSize;

            // SetValueWithoutNotify skips UpdateSensitivity. Otherwise each of these four lines
            // would call SetCameraSensitivity with a mix of new and old values.
            m_RotateSensitivityField.SetValueWithoutNotify(m_CameraSettingsToolController.RotationSensitivity);
            m_PanSensitivityField.SetValueWithoutNotify(m_CameraSettingsToolController.PanSensitivity);
            m_ZoomSensitivityField.SetValueWithoutNotify(m_CameraSettingsToolController.ZoomSensitivity);
            m_FlySensitivityField.SetValueWithoutNotify(m_CameraSettingsToolController.FlySensitivity);

        }

        /// <summary>
        /// Mirrors the subscription in InitialiseUI, reaching the GameObject through the controller
        /// component.
        /// </summary>
        public override void DisposeUI()
        {
            // UnityEngine.Object's bool check is false for both an unset and a destroyed
            // controller. Disposal before initialisation or after teardown therefore stops here.
            if (!m_CameraSettingsToolController)
            {
                return;
            }

            // Unsubscribe events
            if (m_CameraSettingsToolController.TryGetComponent(out StreamToolControllerBase streamToolController))
            {
                streamToolController.onToolOpened -= OnToolOpened;
                streamToolController.onToolClosed -= OnToolClosed;
            }
        }
        
        // -------------------- Callbacks --------------------
        private void OnToolOpened()
        {
            // Opening the tool refreshes the fields from the controller; closing it does nothing.
            ReloadValues();
        }
        
        private void OnToolClosed() { }
    }
}
