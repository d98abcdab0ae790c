// Stand-in for part of the Unity engine: Camera (projection and view matrices, pixel size, screen rays) and Light, as data (nothing is drawn).
using System;

namespace UnityEngine
{
    /// <summary>
    /// A camera's view settings. Matrices follow the engine's conventions: the view matrix is
    /// right-handed (the camera looks down -Z of camera space) and the projection is OpenGL-style
    /// (depth to -1..1). The pixel size is the target texture's, else the Screen's.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        float? m_Aspect;
        Matrix4x4? m_Projection;

        public float fieldOfView { get; set; } = 60f;

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        public bool orthographic { get; set; }

        public float orthographicSize { get; set; } = 5f;

        public bool usePhysicalProperties { get; set; }

        public int cullingMask { get; set; } = -1;

        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;

        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>Width over height: pixelWidth / pixelHeight unless set.</summary>
        public float aspect
        {
            get => m_Aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => m_Aspect = value;
        }

        /// <summary>Perspective (or orthographic) projection from the settings, unless a matrix was set.</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_Projection.HasValue)
                {
                    return m_Projection.Value;
                }

                if (orthographic)
                {
                    var halfWidth = orthographicSize * aspect;
                    return Matrix4x4.Ortho(-halfWidth, halfWidth, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane);
                }

                return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set => m_Projection = value;
        }

        /// <summary>World to camera space: the inverse of the camera's position and rotation, with Z flipped.</summary>
        public Matrix4x4 worldToCameraMatrix =>
            Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        /// <summary>The first enabled camera tagged "MainCamera" on an active GameObject, or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (var go in GameObject.All)
                {
                    if (go.activeInHierarchy && go.CompareTag("MainCamera"))
                    {
                        var camera = go.GetComponent<Camera>();
                        if (camera != null && camera.enabled)
                        {
                            return camera;
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Ray from the near plane through a screen position in pixels (origin at the bottom left);
        /// z is ignored.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            var x = 2f * pos.x / pixelWidth - 1f;
            var y = 2f * pos.y / pixelHeight - 1f;
            var inverse = (projectionMatrix * worldToCameraMatrix).inverse;
            var near = inverse.MultiplyPoint(new Vector3(x, y, -1f));
            var far = inverse.MultiplyPoint(new Vector3(x, y, 1f));
            return new Ray(near, far - near);
        }
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
    }

    /// <summary>A light's settings; nothing is lit.</summary>
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public Color color { get; set; } = Color.white;

        public float intensity { get; set; } = 1f;

        public float range { get; set; } = 10f;

        /// <summary>Outer cone angle in degrees.</summary>
        public float spotAngle { get; set; } = 30f;

        public float innerSpotAngle { get; set; }
    }
}
