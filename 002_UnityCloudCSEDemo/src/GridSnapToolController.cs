/*
 * Drives grid snapping for object placement. It scales a grid shader on this object's
 * MeshRenderer, configures the TransformGizmo on the main camera for move and rotate snapping, and
 * edits the transform of the LayoutService's selected object. SetGridSize stores the cell size
 * that SnapToGrid uses, and SetSnapping decides whether SnapObjectToGrid acts at all. GroundObject
 * casts a ray through the current data-streaming stage, which Start tracks through the streamer's
 * created and destroyed events. The open and close overrides raise the events that UI controllers
 * subscribe to.
 */
using UnityEngine;
using Unity.Cloud.DataStreaming.Runtime;
using RuntimeGizmos;

namespace Unity.Cloud.CSEDemo
{
    public class GridSnapToolController : StreamToolControllerBase
    {
        private const string k_GridSnapEnabledKey = "GridSnapEnabled";
        
        private float m_GridSize = 1.0f;
        private bool m_IsGridSnappingEnabled;
        private readonly int m_GridSizeId = Shader.PropertyToID("_GridSize");
        private Material m_Material;
        
        private LayoutService m_LayoutService;
        private TransformGizmo m_TransformGizmo;
        
        private IStage m_Stage;

        private void Awake()
        {
            // Places the grid object 0.001 above the world origin plane.
            transform.position = new Vector3(0, 0.001f, 0);
            
            m_LayoutService = ProjectContext.Instance.LayoutService;
            m_TransformGizmo = Camera.main?.GetComponent<TransformGizmo>();
        }
        
        void Start()
        {
            // m_Stage is null until a stage is created and again after it is destroyed;
            // GroundObject raycasts against it.
            PlatformServices.DataStreamer.StageCreated.Subscribe(stage => { m_Stage = stage; });
            PlatformServices.DataStreamer.StageDestroyed.Subscribe(() => { m_Stage = null; });
        }

        // Controls the size of the grid cells
        public void SetGridSize(float gridSize)
        {
            // For example, gridSize 10 sends 0.1 to the shader and sets a gizmo move snap of 0.01,
            // while SnapToGrid uses cells of 0.1.
            m_GridSize = gridSize;
            // sharedMaterial is the material shared by every renderer using it, so the new grid
            // size shows on all of them.
            m_Material = GetComponent<MeshRenderer>().sharedMaterial;
            
            // Adjust size due to shader scaling
            m_Material.SetFloat(m_GridSizeId, gridSize * 0.01f);
            
            // Set gizmo snap
            m_TransformGizmo.movementSnap = gridSize * 0.001f;
        }

        public void SetSnapping(bool isEnabled)
        {
            // Stores the flag in PlayerPrefs as 1 or 0 under k_GridSnapEnabledKey.
            PlayerPrefs.SetInt(k_GridSnapEnabledKey, isEnabled ? 1 : 0);
            
            m_IsGridSnappingEnabled = isEnabled;

            // Set gizmo snap
            m_TransformGizmo.snapOverride = isEnabled;
            // Rotation snap is set to 5 degrees both when enabling and when disabling; only
            // snapOverride follows isEnabled.
            m_TransformGizmo.rotationSnap = 5.0f;
        }

        public void SetLocalSpace()
        {
            m_TransformGizmo.space = TransformSpace.Local;
        }

        public void SetGlobalSpace()
        {
            m_TransformGizmo.space = TransformSpace.Global;
        }

        /// <summary>
        /// property picks the component: "Pos" is world position, "Rot" world Euler angles and
        /// "Scale" local scale. index picks the axis: 0 is x, 1 is y, 2 is z. Any other property
        /// string changes nothing, and any other index makes the Vector3 indexer throw.
        /// </summary>
        public void UpdateObjectTransform(string property, int index, float value)
        {
            if (m_LayoutService.SelectedObject == null) return;

            var selectedObject = m_LayoutService.SelectedObject;
            switch (property)
            {
                case "Pos":
                {
                    // Transform properties return copies, so each vector is edited and then
                    // assigned back.
                    var pos = selectedObject.Transform.position;
                    pos[index] = value;
                    selectedObject.Transform.position = pos;
                    break;
                }
                case "Rot":
                {
                    var rot = selectedObject.Transform.eulerAngles;
                    rot[index] = value;
                    selectedObject.Transform.eulerAngles = rot;
                    break;
                }
                case "Scale":
                {
                    var scale = selectedObject.Transform.localScale;
                    scale[index] = value;
                    selectedObject.Transform.localScale = scale;
                    break;
                }
            }
        }

        /// <summary>
        /// Being async void, this cannot be awaited by the caller, and its exceptions do not reach
        /// the caller.
        /// </summary>
        public async void GroundObject()
        {
            var target = m_LayoutService.SelectedObject;
            if (target == null) return;
            
            // disable colliders to avoid raycasting ourselves
            var colliders = target.GameObject.GetComponentsInChildren<Collider>(true);
            // The search includes inactive children. The colliders stay off across the await until
            // the raycast result arrives, and the finally block turns them back on even if the
            // raycast throws.
            foreach (var col in colliders) col.enabled = false;
            
            try
            {
                var pos = target.Transform.position;
                // The ray starts one full bounds height (twice extents.y) above the pivot and
                // points down; 2000 is passed to RaycastAsync with it.
                var height = target.Bounds.extents.y * 2;

                var ray = new Ray(pos + Vector3.up * height, Vector3.down);

                // Get bounds offset
                var boundOffsetY = target.Bounds.center.y;
                // The bottom of the bounds is measured along Y from the pivot. For example,
                // center.y 3 with extents.y 1 gives 2.
                var boundOffset = boundOffsetY - target.Bounds.extents.y;
                
                // The pivot goes that offset above the surface hit, so the bottom rests on it.
                var result = await m_Stage.RaycastAsync(ray, 2000);
                if(result.HasIntersected)
                {
                    // Example: a hit at y 5 with boundOffset 2 sets the pivot to y 3.
                    pos.y = (float)result.Point.y - boundOffset;
                }
                else
                {
                    // On a miss, the bottom rests on the ground height 0.
                    pos.y = -boundOffset;
                }
                
                target.Transform.position = pos;
            }
            finally
            {
                // re-enable colliders
                foreach (var col in colliders) col.enabled = true;
            }
        }

        /// <summary>
        /// Rounds to the nearest multiple of m_GridSize * 0.01. For example, m_GridSize 50 gives
        /// cells of 0.5, so 1.3 becomes Round(2.6) * 0.5 = 1.5. Mathf.Round sends exact halves to
        /// the even integer. A grid size of 0 yields NaN, and with snapping off the value passes
        /// through unchanged.
        /// </summary>
        private float SnapToGrid(float value)
        {
            if (!m_IsGridSnappingEnabled) return value;
            
            // Get size of the grid cell
            var size = m_GridSize * 0.01f;
            
            // Snap object to nearest cell value
            return Mathf.Round(value / size) * size;
        }

        public void SnapObjectToGrid()
        {
            // Acts only while an object is selected and the last SetSnapping call passed true.
            if (m_LayoutService.SelectedObject == null || !m_IsGridSnappingEnabled) return;

            Debug.Log("Snap to grid");
            
            var selectedObject = m_LayoutService.SelectedObject;
            
            var currPos = selectedObject.Transform.position;
            // Snaps all three axes, height included.
            selectedObject.Transform.position = new Vector3(SnapToGrid(currPos.x), SnapToGrid(currPos.y), SnapToGrid(currPos.z));
        }

        // -------------------- Callbacks --------------------
        public override void OnToolOpened() { onToolOpened?.Invoke(); }

        /// <summary>
        /// Like OnToolOpened, this only raises the base class event that UI controllers subscribe
        /// to.
        /// </summary>
        public override void OnToolClosed() { onToolClosed?.Invoke(); }
    }
}
