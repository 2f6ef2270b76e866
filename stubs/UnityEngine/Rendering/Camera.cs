// Stand-in for the Unity engine: Camera. It renders nothing, but projects like Unity's (orthographic, or a 60°
// perspective), so screen points and world points map onto each other: screen origin bottom-left, in pixels
// of the target texture or the screen.
using System;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// The field of view is fixed at 60 degrees in this stub. Unity's Camera has a settable
        /// fieldOfView, 60 by default, and its projections follow that value.
        /// </summary>
        const float FieldOfView = 60f;

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }

        // The first enabled camera tagged "MainCamera" on an active GameObject.
        public static Camera main
        {
            get
            {
                foreach (GameObject go in PlayerLoop.GameObjects)
                {
                    if (go.m_Destroyed || go.tag != "MainCamera" || !go.activeInHierarchy) continue;
                    Camera camera = go.GetComponent<Camera>();
                    if (camera != null && camera.enabled) return camera;
                }
                return null;
            }
        }

        float PixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        float PixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }

        /// <summary>
        /// Here aspect only follows the pixel size and cannot be set. Unity's aspect has a setter
        /// that overrides the pixel ratio until ResetAspect is called.
        /// </summary>
        public float aspect { get { return PixelHeight > 0f ? PixelWidth / PixelHeight : 1f; } }

        Matrix4x4 CameraToWorld { get { return Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one); } }

        static float TanHalfFov { get { return (float)Math.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad); } }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = CameraToWorld.inverse.MultiplyPoint(position);
            float nx, ny;
            if (orthographic)
            {
                nx = local.x / (orthographicSize * aspect);
                ny = local.y / orthographicSize;
            }
            else
            {
                float z = local.z == 0f ? 1e-6f : local.z;
                nx = local.x / (z * TanHalfFov * aspect);
                ny = local.y / (z * TanHalfFov);
            }
            return new Vector3((nx * 0.5f + 0.5f) * PixelWidth, (ny * 0.5f + 0.5f) * PixelHeight, local.z);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            return RayThrough(pos.x / PixelWidth * 2f - 1f, pos.y / PixelHeight * 2f - 1f);
        }

        public Ray ViewportPointToRay(Vector3 pos)
        {
            return RayThrough(pos.x * 2f - 1f, pos.y * 2f - 1f);
        }

        Ray RayThrough(float nx, float ny)
        {
            Matrix4x4 toWorld = CameraToWorld;
            if (orthographic)
            {
                Vector3 origin = new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, nearClipPlane);
                return new Ray(toWorld.MultiplyPoint(origin), toWorld.MultiplyVector(Vector3.forward));
            }
            Vector3 direction = new Vector3(nx * TanHalfFov * aspect, ny * TanHalfFov, 1f);
            return new Ray(toWorld.MultiplyPoint(direction * nearClipPlane), toWorld.MultiplyVector(direction));
        }
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Nothing = 4
    }
}
