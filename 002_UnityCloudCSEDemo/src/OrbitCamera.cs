/*
 * Moves the main camera around a pivot transform, the target, driven by held input. Input action
 * callbacks cache the latest values in fields, and LateUpdate hands them once per frame to the
 * movement methods. Zoom, Orbit and DragZoom place the camera m_CurrentDist behind the target
 * along its forward axis. Rotate swings the target with the camera, and Pan, Fly and Elevation
 * move camera and target by the same offset, so the pair keeps its spacing. Focus, SetPosition and
 * SetDirection reposition both from outside, scene bounds build up through ResetBounds and
 * EncapsulateBounds, and the Update methods persist settings that Awake reloads.
 */
using System;
using System.Threading.Tasks;
using RuntimeGizmos;
using Unity.Cloud.DataStreaming.Runtime;
using Unity.Cloud.HighPrecision.Runtime;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Ray = UnityEngine.Ray;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Orbit Camera script that basically handles orbit, pan, fly, elevation, focus and zoom.
    /// </summary>
    public class OrbitCamera : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs keys read by LoadPlayerPrefs and written by the Update methods;
        /// orbitSensitivity is saved under the base-sensitivity key.
        /// </summary>
        const string k_BaseSensitivityKey = "BaseSensitivity";
        const string k_PanSensitivityKey = "PanSensitivity";
        const string k_FlySensitivityKey = "FlySensitivity";
        const string k_ZoomSensitivityKey = "ZoomSensitivity";
        const string k_FovKey = "FOV";
        const string k_OrthoSizeKey = "OrthoSize";

        /// <summary>
        /// These names must exist in the asset's Player map, because InitializeInputActions uses
        /// each lookup result without a null check.
        /// </summary>
        const string k_PlayerActionMapName = "Player";
        const string k_AltModifierActionName = "AltModifier";
        const string k_ShiftModifierActionName = "ShiftModifier";
        const string k_OrbitActionName = "Orbit";
        const string k_RotateActionName = "Rotate";
        const string k_ZoomActionName = "Zoom";
        const string k_PanActionName = "Pan";
        const string k_FLyMoveActionName = "FlyMove";
        const string k_FlyUpDownActionName = "FlyUpDown";
        const string k_FocusActionName = "Focus";
        
        /// <summary>
        /// The input action asset containing input mappings for the player controls.
        /// </summary>
        [Header("References")]
        [Tooltip("The input action asset containing input mappings for the player controls.")]
        [SerializeField]
        InputActionAsset inputActionAsset;

        /// <summary>
        /// The target transform around which the camera orbits.
        /// </summary>
        [Tooltip("The target transform around which the camera orbits.")]
        [SerializeField]
        Transform target;
        
        [Header("Properties")]
        [Tooltip("The sensitivity for orbiting the camera around the target.")]
        [SerializeField]
        float orbitSensitivity = 1f;

        /// <summary>
        /// The sensitivity for panning the camera.
        /// </summary>
        [Tooltip("The sensitivity for panning the camera.")]
        [SerializeField]
        float panSensitivity = 1f;

        /// <summary>
        /// The sensitivity for flying the camera.
        /// </summary>
        [Tooltip("The sensitivity for flying the camera.")]
        [SerializeField]
        float flySensitivity = 1f;

        /// <summary>
        /// The sensitivity for zooming the camera.
        /// </summary>
        [Tooltip("The sensitivity for zooming the camera.")]
        [SerializeField]
        float zoomSensitivity = 1f;

        [Space]

        /// <summary>
        /// Enables or disables the panning functionality.
        /// </summary>
        [Tooltip("Enables or disables the panning functionality.")]
        [SerializeField]
        bool usePan = true;

        /// <summary>
        /// Enables or disables the flying functionality.
        /// </summary>
        [Tooltip("Enables or disables the flying functionality.")]
        [SerializeField]
        bool useFly = true;

        [Space]

        /// <summary>
        /// Whether to clamp the vertical orbit angle (Y-axis).
        /// </summary>
        [Tooltip("Whether to clamp the vertical orbit angle (Y-axis).")]
        [SerializeField]
        bool clampYOrbit = true;

        /// <summary>
        /// The minimum vertical angle (in degrees) when clamping Y orbit.
        /// </summary>
        [Tooltip("The minimum vertical angle (in degrees) when clamping Y orbit.")]
        [SerializeField]
        float yMinLimit = -20f;

        /// <summary>
        /// The maximum vertical angle (in degrees) when clamping Y orbit.
        /// </summary>
        [Tooltip("The maximum vertical angle (in degrees) when clamping Y orbit.")]
        [SerializeField]
        float yMaxLimit = 80f;

        [Space]

        /// <summary>
        /// Whether to clamp the camera's distance from the target.
        /// </summary>
        [Tooltip("Whether to clamp the camera's distance from the target.")]
        [SerializeField]
        bool clampDistance = true;

        /// <summary>
        /// The initial distance of the camera from the target.
        /// </summary>
        [Tooltip("The initial distance of the camera from the target.")]
        [SerializeField]
        float initialDistance = 10f;

        /// <summary>
        /// The minimum distance the camera can be from the target.
        /// </summary>
        [Tooltip("The minimum distance the camera can be from the target.")]
        [SerializeField]
        float distanceMin = 5f;

        /// <summary>
        /// The maximum distance the camera can be from the target.
        /// </summary>
        [Tooltip("The maximum distance the camera can be from the target.")]
        [SerializeField]
        float distanceMax = 20f;

        /// <summary>
        /// Written by Zoom as the signed step for the current frame and otherwise reset to
        /// initialDistance; Zoom is its only reader.
        /// </summary>
        float m_TargetDist;

        /// <summary>
        /// Distance kept between target and camera along the camera's forward axis by Zoom, Orbit
        /// and DragZoom; FocusObject sets it without clamping.
        /// </summary>
        float m_CurrentDist;

        /// <summary>
        /// Last zoom value read from input; Zoom uses only its sign, and the 0 written on cancel
        /// stops zooming.
        /// </summary>
        float m_InputDistance;

        /// <summary>
        /// Recomputed every LateUpdate; while false, each movement method returns without moving
        /// anything.
        /// </summary>
        bool m_IsCameraMovable;

        bool m_IsAltPressed;

        bool m_IsShiftPressed;

        /// <summary>
        /// Accumulated angles in degrees, with x as yaw and y as pitch, applied as
        /// Quaternion.Euler(y, x, 0).
        /// </summary>
        Vector2 m_TargetOrbit;

        Vector2 m_OrbitInput;

        Vector2 m_PanInput;

        Vector2 m_FlyAxisInput;

        Vector2 m_FlyUpDownInput;

        /// <summary>
        /// Shared by DragZoom and Rotate; whether Alt is held decides which of the two consumes it.
        /// </summary>
        Vector2 m_RotateInput;

        /// <summary>
        /// Per-frame offsets that are recomputed right before each use, so they carry nothing from
        /// one frame to the next.
        /// </summary>
        Vector3 m_TargetFlyMove;

        Vector3 m_TargetFlyUpDown;

        Vector3 m_TargetPan;

        InputAction m_OrbitAction;

        InputAction m_ZoomAction;

        InputAction m_PanAction;

        InputAction m_FlyMoveAction;

        InputAction m_FlyUpDownAction;

        InputAction m_FocusAction;

        InputAction m_RotateAction;

        InputAction m_ShiftModifier;

        InputAction m_AltModifier;

        LayoutService m_LayoutService;

        /// <summary>
        /// Union of the bounds passed to EncapsulateBounds since the last ResetBounds; FocusObject
        /// frames it when nothing is selected.
        /// </summary>
        Bounds m_SceneBounds;

        TransformGizmo m_TransformGizmo;

        Camera m_MainCamera;

        /// <summary>
        /// Set by the StageCreated handler and cleared on StageDestroyed; GetRaycastHitPoint needs
        /// it to be non-null.
        /// </summary>
        IStage m_Stage;
        
        public float OrbitSensitivity => orbitSensitivity;

        public float PanSensitivity => panSensitivity;

        public float FlySensitivity => flySensitivity;

        public float ZoomSensitivity => zoomSensitivity;

        void Awake()
        {
            m_MainCamera = Camera.main;
            // Everything below needs the camera: LoadPlayerPrefs writes its field of view and
            // orthographic size, and the gizmo is read from it.
            if (!m_MainCamera)
            {
                Debug.LogError("No camera was found. Aborting " + gameObject.name + "'s OrbitCamera component initialization.");
                return;
            }

            LoadPlayerPrefs();

            m_TransformGizmo = m_MainCamera.GetComponent<TransformGizmo>();
            
            // Reads the singleton, so ProjectContext.Instance must already be set when this Awake
            // runs.
            m_LayoutService = ProjectContext.Instance.LayoutService;

            InitializeInputActions();

            // Runs after the saved settings load and seeds the orbit angles from the transform's
            // current rotation.
            SetInitialValue();
        }

        void Start()
        {
            // The stage reference follows the data streamer's lifecycle events, and the raycast in
            // GetRaycastHitPoint depends on it.
            PlatformServices.DataStreamer.StageCreated.Subscribe(stage =>
            {
                m_Stage = stage;
            });
            
            PlatformServices.DataStreamer.StageDestroyed.Subscribe(() =>
            {
                m_Stage = null;
            });
        }

        void OnDisable()
        {
            // Awake made no actions when there was no camera.
            if (!m_MainCamera)
            {
                return;
            }

            m_AltModifier.Disable();
            m_OrbitAction.Disable();
            m_ZoomAction.Disable();
            m_PanAction.Disable();
            m_FlyMoveAction.Disable();
            m_FlyUpDownAction.Disable();
            m_FocusAction.Disable();
            m_RotateAction.Disable();
        }

        void OnDestroy()
        {
            // The input action asset outlives this component.
            m_ShiftModifier?.Disable();
        }

        void LateUpdate()
        {
            // Needs an active EventSystem and a TransformGizmo on the main camera, because both
            // are dereferenced every frame; pointing at UI or dragging the gizmo blocks all camera
            // movement.
            m_IsCameraMovable = !EventSystem.current.IsPointerOverGameObject() && !m_TransformGizmo.isTransforming;
            // While a dialog accepts input, every movement step is skipped for the frame, and the
            // cached inputs keep their values.
            if (Dialog.IsAcceptingInput)
            {
                return;
            }

            // Zoom, Orbit and DragZoom each rebuild the position from m_CurrentDist, and Rotate
            // shares its input with DragZoom but runs only while Alt is up.
            Zoom();
            Orbit();
            DragZoom();
            Rotate();
            Pan();
            Fly();
            Elevation();
        }

        void LoadPlayerPrefs()
        {
            // Each value is replaced only when its key has been saved; otherwise the inspector
            // value stays.
            if (PlayerPrefs.HasKey(k_BaseSensitivityKey))
            {
                orbitSensitivity = PlayerPrefs.GetFloat(k_BaseSensitivityKey);
            }

            if (PlayerPrefs.HasKey(k_PanSensitivityKey))
            {
                panSensitivity = PlayerPrefs.GetFloat(k_PanSensitivityKey);
            }

            if (PlayerPrefs.HasKey(k_FlySensitivityKey))
            {
                flySensitivity = PlayerPrefs.GetFloat(k_FlySensitivityKey);
            }

            if (PlayerPrefs.HasKey(k_ZoomSensitivityKey))
            {
                zoomSensitivity = PlayerPrefs.GetFloat(k_ZoomSensitivityKey);
            }

            if (PlayerPrefs.HasKey(k_FovKey))
            {
                m_MainCamera.fieldOfView = PlayerPrefs.GetFloat(k_FovKey);
            }

            if (PlayerPrefs.HasKey(k_OrthoSizeKey))
            {
                m_MainCamera.orthographicSize = PlayerPrefs.GetFloat(k_OrthoSizeKey);
            }
        }

        void InitializeInputActions()
        {
            // Each axis action caches its value on performed and resets it to zero on canceled, so
            // the movement methods see held input every frame until release.
            var actionMap = inputActionAsset.FindActionMap(k_PlayerActionMapName);

            m_AltModifier = actionMap.FindAction(k_AltModifierActionName);
            // Modifiers track held state as a flag that the movement methods check each frame.
            m_AltModifier.performed += _ => m_IsAltPressed = true;
            m_AltModifier.canceled += _ => m_IsAltPressed = false;
            m_AltModifier.Enable();

            m_ShiftModifier = actionMap.FindAction(k_ShiftModifierActionName);
            m_ShiftModifier.performed += _ => m_IsShiftPressed = true;
            m_ShiftModifier.canceled += _ => m_IsShiftPressed = false;
            m_ShiftModifier.Enable();

            m_OrbitAction = actionMap.FindAction(k_OrbitActionName);
            m_OrbitAction.performed += ctx => m_OrbitInput = ctx.ReadValue<Vector2>();
            m_OrbitAction.canceled += _ => m_OrbitInput = Vector2.zero;
            m_OrbitAction.Enable();

            m_RotateAction = actionMap.FindAction(k_RotateActionName);
            m_RotateAction.performed += ctx => m_RotateInput = ctx.ReadValue<Vector2>();
            m_RotateAction.canceled += _ => m_RotateInput = Vector2.zero;
            m_RotateAction.Enable();
            
            m_ZoomAction = actionMap.FindAction(k_ZoomActionName);
            m_ZoomAction.performed += ctx => m_InputDistance = ctx.ReadValue<float>();
            m_ZoomAction.canceled += _ => m_InputDistance = 0f;
            m_ZoomAction.Enable();

            m_PanAction = actionMap.FindAction(k_PanActionName);
            m_PanAction.performed += ctx => m_PanInput = ctx.ReadValue<Vector2>();
            m_PanAction.canceled += _ => m_PanInput = Vector2.zero;
            m_PanAction.Enable();

            m_FlyMoveAction = actionMap.FindAction(k_FLyMoveActionName);
            m_FlyMoveAction.performed += ctx => m_FlyAxisInput = ctx.ReadValue<Vector2>();
            m_FlyMoveAction.canceled += _ => m_FlyAxisInput = Vector2.zero;
            m_FlyMoveAction.Enable();

            m_FlyUpDownAction = actionMap.FindAction(k_FlyUpDownActionName);
            m_FlyUpDownAction.performed += ctx => m_FlyUpDownInput = ctx.ReadValue<Vector2>();
            m_FlyUpDownAction.canceled += _ => m_FlyUpDownInput = Vector2.zero;
            m_FlyUpDownAction.Enable();

            m_FocusAction = actionMap.FindAction(k_FocusActionName);
            // Focus acts inside the callback instead of in LateUpdate, so neither
            // m_IsCameraMovable nor an open dialog blocks it.
            m_FocusAction.performed += _ => FocusObject();
            m_FocusAction.Enable();
        }

        void SetInitialValue()
        {
            // eulerAngles gives pitch in x and yaw in y, each from 0 to 360; they are swapped into
            // m_TargetOrbit's yaw-then-pitch order.
            var angles = transform.eulerAngles;
            m_TargetOrbit = new Vector2(angles.y, angles.x);

            m_CurrentDist = initialDistance;
            m_TargetDist = initialDistance;
        }

        void Zoom()
        {
            if (!m_IsCameraMovable || m_InputDistance == 0)
            {
                return;
            }

            // Only the sign of the input counts: each frame the distance changes by a fixed
            // zoomSensitivity step, and positive input moves the camera away. At sensitivity 1 a
            // distance of 10 becomes 11, and with the defaults it is clamped to the range 5 to 20.
            m_TargetDist = m_InputDistance > 0 ? zoomSensitivity : -zoomSensitivity;
            m_CurrentDist += m_TargetDist;

            if (clampDistance)
            {
                m_CurrentDist = Mathf.Clamp(m_CurrentDist, distanceMin, distanceMax);
            }

            // The camera keeps its rotation and is placed back along its own forward from the
            // target.
            transform.position = target.position - transform.forward * m_CurrentDist;
        }

        void Orbit()
        {
            // Orbiting needs Alt held together with some orbit input.
            if (!m_IsCameraMovable || m_OrbitInput.sqrMagnitude <= 0 || !m_IsAltPressed)
            {
                return;
            }

            // Horizontal input adds to yaw and vertical input subtracts from pitch. At sensitivity
            // 1, a pitch of 30 with input y of 5 becomes 25, and the clamp keeps pitch between
            // yMinLimit and yMaxLimit, -20 to 80 by default.
            var orbitDelta = m_OrbitInput * orbitSensitivity;

            m_TargetOrbit.x += orbitDelta.x;
            m_TargetOrbit.y -= orbitDelta.y;

            if (clampYOrbit)
            {
                m_TargetOrbit.y = Mathf.Clamp(m_TargetOrbit.y, yMinLimit, yMaxLimit);
            }

            // Rotation is set first, so the position below uses the new forward and swings the
            // camera around the target at m_CurrentDist.
            transform.rotation = Quaternion.Euler(m_TargetOrbit.y, m_TargetOrbit.x, 0);
            transform.position = target.position - transform.forward * m_CurrentDist;
        }

        void DragZoom()
        {
            // With Alt held, rotate input becomes zoom, and Rotate skips that same input.
            if (!m_IsCameraMovable || m_RotateInput.sqrMagnitude <= 0 || !m_IsAltPressed)
            {
                return;
            }

            // Both axes are summed and scaled by a quarter of zoomSensitivity, and a positive sum
            // moves the camera closer: input (4, 2) at sensitivity 1 gives 1.5, so a distance of
            // 10 becomes 8.5.
            var zoomSum = (m_RotateInput.x + m_RotateInput.y) * zoomSensitivity * 0.25f;
            m_CurrentDist -= zoomSum;

            if (clampDistance)
            {
                m_CurrentDist = Mathf.Clamp(m_CurrentDist, distanceMin, distanceMax);
            }

            transform.position = target.position - transform.forward * m_CurrentDist;
        }

        void Rotate()
        {
            // Without Alt, rotate input turns the camera in place rather than around the target.
            if (!m_IsCameraMovable || m_RotateInput.sqrMagnitude <= 0 || m_IsAltPressed)
            {
                return;
            }

            var rotateDelta = m_RotateInput * orbitSensitivity;

            m_TargetOrbit.x += rotateDelta.x;
            m_TargetOrbit.y -= rotateDelta.y;

            // While parented, the target swings with the camera and keeps its offset in camera
            // space, so afterwards it sits at the same spot in front of the camera; it is then
            // returned to the scene root.
            target.parent = transform;
            transform.rotation = Quaternion.Euler(m_TargetOrbit.y, m_TargetOrbit.x, 0);
            target.parent = null;
        }

        void Pan()
        {
            // No zero-input check is made here; zero input produces a zero offset, and nothing
            // moves.
            if (!usePan || !m_IsCameraMovable)
            {
                return;
            }

            // Input is scaled by 30 times panSensitivity and then divided per axis by the screen
            // size: 100 pixels across a 1920-wide screen at sensitivity 1 moves 3000 / 1920, about
            // 1.56 units.
            var panDelta = m_PanInput * (panSensitivity * 30f);
            panDelta /= new Vector2(Screen.width, Screen.height); // Convert pixel delta to NDC

            // Negated so the scene follows the pointer; moving the target by the same offset keeps
            // the orbit distance unchanged, and the orbit angles stay as they are.
            m_TargetPan = transform.right * -panDelta.x + transform.up * -panDelta.y;
            transform.position += m_TargetPan;
            target.position += m_TargetPan;
        }

        void Fly()
        {
            if (!useFly || !m_IsCameraMovable || m_FlyAxisInput.sqrMagnitude <= 0)
            {
                return;
            }

            // Input is scaled by a tenth of flySensitivity and doubled while Shift is held:
            // forward input of 1 at sensitivity 1 moves 0.1 units per frame, or 0.2 with Shift.
            var moveDelta = m_FlyAxisInput * (flySensitivity * 0.1f);
            if (m_IsShiftPressed)
            {
                moveDelta *= 2f;
            }


            // Movement follows the camera's own forward, so a tilted camera also changes height;
            // the target moves by the same vector to keep the orbit offset.
            m_TargetFlyMove = transform.forward * moveDelta.y + transform.right * moveDelta.x;
            transform.position += m_TargetFlyMove;
            target.position += m_TargetFlyMove;
        }

        void Elevation()
        {
            if (!useFly || !m_IsCameraMovable || m_FlyUpDownInput.sqrMagnitude <= 0)
            {
                return;
            }

            // Only the y axis of the up/down input is read. It moves along world up whatever the
            // camera tilt, with the same 0.1 scale and Shift doubling as Fly.
            var moveDelta = m_FlyUpDownInput.y * (flySensitivity * 0.1f);

            if (m_IsShiftPressed)
            {
                moveDelta *= 2f;
            }

            m_TargetFlyUpDown = Vector3.up * moveDelta;

            transform.position += m_TargetFlyUpDown;
            target.position += m_TargetFlyUpDown;
        }

        void FocusObject()
        {
            // Defaults to the accumulated scene bounds; a selected object replaces them.
            var focusBounds = m_SceneBounds;
            
            var selectedObject = m_LayoutService.SelectedObject;
            if (selectedObject != null)
            {
                // The selection's bounds center is treated as relative to its transform, so the
                // transform position is added to reach world space.
                focusBounds = selectedObject.Bounds;
                focusBounds.center += selectedObject.Transform.position;
            }

            var center = focusBounds.center;
            var radius = focusBounds.extents.magnitude;
            var marginScale = 1.1f;
            // Fits a sphere of the bounds' half-diagonal, widened by 10 percent, inside the
            // vertical field of view: a radius of 5 at FOV 60 gives 5 × 1.1 / sin 30°, which is
            // 11.
            var distance = radius * marginScale / Mathf.Sin(m_MainCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);

            target.position = center;
            // The camera keeps its rotation and backs off along its forward from the new pivot;
            // m_CurrentDist takes the distance unclamped, so a later clamped zoom or drag-zoom can
            // pull it back into range.
            transform.position = center - transform.forward * distance;
            
            m_CurrentDist = distance;
            
            Debug.Log($"Focusing object at {center} with radius {radius} and new distance {distance}");
        }
        
        public void ResetBounds()
        {
            // A default Bounds has zero size at the origin, and Encapsulate grows from it, so the
            // accumulated bounds always include the origin: encapsulating a box spanning 10 to 12
            // on x gives 0 to 12.
            m_SceneBounds = new Bounds();
        }

        public void EncapsulateBounds(Bounds bounds)
        {
            Debug.Log($"Encapsulating bounds {bounds}");
            m_SceneBounds.Encapsulate(bounds);
        }

        public void SetPosition(Vector3 position, Vector3 rotation)
        {
            Debug.Log($"Setting camera position to {position} with rotation {rotation}");
            // Parenting the target during the move keeps its offset relative to the camera. The
            // orbit angles are then taken from the given Euler angles, y as yaw and x as pitch,
            // and the distance resets to initialDistance whatever the target's real offset.
            target.parent = transform;
            transform.position = position;
            transform.rotation = Quaternion.Euler(rotation);
            target.parent = null;
            
            m_TargetOrbit = new Vector2(rotation.y, rotation.x);
            m_CurrentDist = initialDistance;
            m_TargetDist = initialDistance;
        }

        Bounds CalculateBounds(Transform targetTransform)
        {
            // Combines the world-space bounds of active renderers on the transform and its
            // children; with no renderer it returns a one-unit cube at the transform's position.
            var renderers = targetTransform.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
            {
                return new Bounds(targetTransform.position, Vector3.one);
            }

            var bounds = renderers[0].bounds;
            for (var i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }

            return bounds;
        }
        
        /// <summary>
        /// Uses a raycast to determine the point on the stage where the camera is focused.
        /// </summary>
        public async Task<Vector3> GetRaycastHitPoint()
        {
            // The ray starts at the camera and follows its forward; m_Stage must be set, which
            // happens only after a stage is created.
            var ray = new Ray(transform.position, transform.forward);
            // Stage hits up to 2000 units away take priority; only on a miss is the horizontal
            // plane tried.
            var hitResult = await m_Stage.RaycastAsync(ray, 2000f);
            if (hitResult.HasIntersected)
            {
                var hitPointUnity = hitResult.Point.ToVector3();
                Debug.Log($"Raycast hit at {hitPointUnity}");
                return hitPointUnity;
            }

            Debug.Log("Raycast missed, using ground plane intersection");
            var groundPlane = new Plane(Vector3.up, Vector3.zero); // Assuming the ground plane is at y = 0
            // Plane.Raycast returns false when the ray is parallel to the plane or points away
            // from it, for example a camera above ground looking up, and Vector3.zero is returned
            // then.
            if (groundPlane.Raycast(ray, out var enter))
            {
                var groundHitPoint = ray.GetPoint(enter);
                Debug.Log($"Ground plane intersection at {groundHitPoint}");
                return groundHitPoint;
            }
            
            Debug.Log("No intersection with ground plane");
            return Vector3.zero;
        }

        public void SetDirection(Vector3 direction)
        {
            // The target is parented while the camera turns, then moved to initialDistance ahead
            // on the new forward, wherever it was before.
            target.parent = transform;
            transform.forward = direction;
            target.parent = null;
            
            target.position = transform.position + transform.forward * initialDistance;
            
            // Angles are read back from the transform, so later orbit and rotate steps continue
            // from the new direction.
            var angles = transform.eulerAngles;
            m_TargetOrbit = new Vector2(angles.y, angles.x);
            m_TargetDist = initialDistance;
            m_CurrentDist = initialDistance;

            // With a selection, the camera keeps this direction but refocuses on the selected
            // object, replacing the distance just set.
            if (m_LayoutService.SelectedObject != null)
            {
                FocusObject();
            }
        }

        /// <summary>
        /// Each setter below applies its value at once and persists it under the key that
        /// LoadPlayerPrefs reads on the next Awake.
        /// </summary>
        public void UpdateFov(float fov)
        {
            m_MainCamera.fieldOfView = fov;
            PlayerPrefs.SetFloat(k_FovKey, fov);
        }
        
        public void UpdateOrthographicSize(float size)
        {
            m_MainCamera.orthographicSize = size;
            PlayerPrefs.SetFloat(k_OrthoSizeKey, size);
        }
        
        public void UpdateBaseSensitivity(float sensitivity)
        {
            orbitSensitivity = sensitivity;
            PlayerPrefs.SetFloat(k_BaseSensitivityKey, sensitivity);
        }
        
        public void UpdatePanSensitivity(float sensitivity)
        {
            panSensitivity = sensitivity;
            PlayerPrefs.SetFloat(k_PanSensitivityKey, sensitivity);
        }
        
        public void UpdateFlySensitivity(float sensitivity)
        {
            flySensitivity = sensitivity;
            PlayerPrefs.SetFloat(k_FlySensitivityKey, sensitivity);
        }

        public void UpdateZoomSensitivity(float sensitivity)
        {
            zoomSensitivity = sensitivity;
            PlayerPrefs.SetFloat(k_ZoomSensitivityKey, sensitivity);
        }
    }
}
