using UnityEngine;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Allow's custom camera updates from UI elements.
    /// </summary>
    public class CameraSettingsToolController : StreamToolControllerBase
    {
        Camera m_MainCamera;
        OrbitCamera m_OrbitCamera;
        Light m_directionalLight;
        /// <summary>
        /// The property id is looked up once, so each light update avoids a string lookup.
        /// </summary>
        readonly int m_ShadowHeightId = Shader.PropertyToID("_ShadowHeight");
        /// <summary>
        /// Camera's orthographic size.
        /// </summary>
        public float OrthographicSize
        {
            get => m_MainCamera.orthographicSize;
            // The getter reads from the camera but the setter goes through the orbit camera, so
            // the value read back may differ from the value set.
            set => m_OrbitCamera.UpdateOrthographicSize(value);
        }
        
        /// <summary>
        /// Camera's field of view.
        /// </summary>
        public float FieldOfView
        {
            get => m_MainCamera.fieldOfView;
            set => m_OrbitCamera.UpdateFov(value);
        }

        /// <summary>
        /// Should camera be perspective.
        /// </summary>
        public bool IsPerspective
        { 
            get => !m_MainCamera.orthographic;
            set => m_MainCamera.orthographic = !value;
        }

        /// <summary>
        /// Camera's rotation sensitivity.
        /// </summary>
        public float RotationSensitivity => m_OrbitCamera.OrbitSensitivity;
        /// <summary>
        /// Camera's pan sensitivity.
        /// </summary>
        public float PanSensitivity => m_OrbitCamera.PanSensitivity;
        /// <summary>
        /// Camera's zoom sensitivity.
        /// </summary>
        public float ZoomSensitivity => m_OrbitCamera.ZoomSensitivity;
        /// <summary>
        /// Camera's fly sensitivity.
        /// </summary>
        public float FlySensitivity => m_OrbitCamera.FlySensitivity;

        void Awake()
        {
            m_MainCamera = Camera.main;
            var sceneLights = FindObjectsByType<Light>(FindObjectsSortMode.None);
            // Falls back to the first light of any type, and to none if the scene contains no
            // lights.
            m_directionalLight = sceneLights.Length > 0 ? sceneLights[0] : null;
            foreach (var sceneLight in sceneLights)
            {
                if (sceneLight.type == LightType.Directional && sceneLight.gameObject.activeInHierarchy)
                {
                    // if there is more than one active directional light pick the last one as the primary
                    m_directionalLight = sceneLight;
                }
            }

            if (!m_MainCamera)
            {
                // Without a main camera the orbit camera stays null, and the setters and
                // SetCameraDirection would then throw.
                return;
            }

            m_OrbitCamera = m_MainCamera.GetComponent<OrbitCamera>();
        }

        /// <summary>
        /// Set the new direction.
        /// </summary>
        /// <param name="direction">A Vector3 value containing the new camera direction.</param>
        public void SetCameraDirection(Vector3 direction)
        {
            m_OrbitCamera.SetDirection(direction);
        }
        
        /// <summary>
        /// Updates the sensitivity of the orbit camera's different operations.
        /// </summary>
        /// <param name="rotate">Rotation sensitivity.</param>
        /// <param name="pan">Pan sensitivity.</param>
        /// <param name="zoom">Zoom sensitivity.</param>
        /// <param name="fly">Fly sensitivity.</param>
        public void SetCameraSensitivity(float rotate, float pan, float zoom, float fly)
        {
            // Only this method and SetLightSettings guard against missing components.
            if (!m_OrbitCamera)
            {
                return;
            }
            m_OrbitCamera.UpdateBaseSensitivity(rotate);
            m_OrbitCamera.UpdatePanSensitivity(pan);
            m_OrbitCamera.UpdateZoomSensitivity(zoom);
            m_OrbitCamera.UpdateFlySensitivity(fly);
        }
        
        /// <summary>
        /// Sets the lighting values in the scene wide light and clip values.
        /// </summary>
        /// <param name="yaw">Horizontal direction of the Directional Light.</param>
        /// <param name="pitch">Vertical direction of the Directional Light.</param>
        /// <param name="shadowHeight">Shadow clip height.</param>
        public void SetLightSettings(float yaw, float pitch, float shadowHeight)
        {
            if (!m_directionalLight)
            {
                return;
            }
            
            // Pitch tilts the light around the x axis and yaw turns it around the y axis; roll is
            // always zero.
            m_directionalLight.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
            // Set as a global shader value, so every material that reads _ShadowHeight is
            // affected.
            Shader.SetGlobalFloat(m_ShadowHeightId, shadowHeight);
        }

        /// <summary>
        /// Invokes any callbacks registered for the tool being opened.
        /// </summary>
        public override void OnToolOpened()
        {
            onToolOpened?.Invoke();
        }

        /// <summary>
        /// Invokes any callbacks registered for the tool being closed.
        /// </summary>
        public override void OnToolClosed()
        {
            onToolClosed?.Invoke();
        }
    }
}
