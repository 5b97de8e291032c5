// Stand-in for the Unity engine: Camera (+ CameraClearFlags, DepthTextureMode, RenderingPath).
// A camera holds its settings and draws nothing; its projections (world <-> viewport/screen, rays)
// are computed for real from its transform, field of view / orthographic size and the screen size.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    [Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1,
        DepthNormals = 2,
        MotionVectors = 4,
    }

    public enum RenderingPath
    {
        UsePlayerSettings = -1,
        VertexLit = 0,
        Forward = 1,
        DeferredLighting = 2,
        DeferredShading = 3,
    }

    public sealed class Camera : Behaviour
    {
        private readonly Dictionary<CameraEvent, List<CommandBuffer>> mCommandBuffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public RenderTexture targetTexture { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public OpaqueSortMode opaqueSortMode { get; set; }
        public bool allowHDR { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        /// <summary>The enabled camera tagged "MainCamera" (null when there is none).</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>())
                {
                    if (c != null && c.isActiveAndEnabled && c.gameObject.tag == "MainCamera")
                        return c;
                }
                return null;
            }
        }

        /// <summary>The camera being drawn; nothing is drawn here, so none.</summary>
        public static Camera current => null;

        public int pixelWidth => Math.Max(1, (int)((targetTexture != null ? targetTexture.width : Screen.width) * rect.width));

        public int pixelHeight => Math.Max(1, (int)((targetTexture != null ? targetTexture.height : Screen.height) * rect.height));

        /// <summary>
        /// Here aspect is only derived from the pixel size; Unity also lets it be set, overriding
        /// the screen ratio until ResetAspect.
        /// </summary>
        public float aspect => (float)pixelWidth / pixelHeight;

        /// <summary>Camera space looks down -z, as in Unity.</summary>
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, -1f)).inverse;

        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        public Matrix4x4 projectionMatrix => ComputeProjection();

        private Matrix4x4 ComputeProjection()
        {
            var m = Matrix4x4.zero;
            float n = nearClipPlane, f = farClipPlane;
            if (orthographic)
            {
                float h = orthographicSize, w = orthographicSize * aspect;
                m[0, 0] = 1f / w;
                m[1, 1] = 1f / h;
                m[2, 2] = -2f / (f - n);
                m[2, 3] = -(f + n) / (f - n);
                m[3, 3] = 1f;
            }
            else
            {
                float t = 1f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
                m[0, 0] = t / aspect;
                m[1, 1] = t;
                m[2, 2] = -(f + n) / (f - n);
                m[2, 3] = -2f * f * n / (f - n);
                m[3, 2] = -1f;
            }
            return m;
        }

        // Camera frame (position and rotation, no scale): local +z is the view direction.
        private Matrix4x4 ViewToWorld => Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);

        private float HalfHeightAt(float distance)
        {
            return orthographic ? orthographicSize : distance * (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
        }

        /// <summary>Viewport point (0..1 across the view, z = distance in front of the camera).</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = ViewToWorld.inverse.MultiplyPoint(position);
            float halfH = HalfHeightAt(local.z);
            if (Math.Abs(halfH) < 1e-12f)
                return new Vector3(0.5f, 0.5f, local.z);
            float halfW = halfH * aspect;
            return new Vector3(0.5f + 0.5f * local.x / halfW, 0.5f + 0.5f * local.y / halfH, local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float halfH = HalfHeightAt(position.z);
            float halfW = halfH * aspect;
            var local = new Vector3((position.x - 0.5f) * 2f * halfW, (position.y - 0.5f) * 2f * halfH, position.z);
            return ViewToWorld.MultiplyPoint(local);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            return ViewportToScreenPoint(WorldToViewportPoint(position));
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorldPoint(ScreenToViewportPoint(position));
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            return new Vector3(position.x * pixelWidth + rect.x * Screen.width, position.y * pixelHeight + rect.y * Screen.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            return new Vector3((position.x - rect.x * Screen.width) / pixelWidth, (position.y - rect.y * Screen.height) / pixelHeight, position.z);
        }

        /// <summary>The ray from the near plane through the viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 far = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane + 1f));
            return new Ray(near, (far - near).normalized);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            return ViewportPointToRay(ScreenToViewportPoint(position));
        }

        /// <summary>
        /// In this stub, buffers are only stored and never run; Unity executes them at the given
        /// camera event while rendering.
        /// </summary>
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            List<CommandBuffer> list;
            if (!mCommandBuffers.TryGetValue(evt, out list))
                mCommandBuffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void SetTargetBuffers(RenderBuffer colorBuffer, RenderBuffer depthBuffer)
        {
            targetTexture = colorBuffer.Owner;
        }

        /// <summary>Takes over the other camera's settings and place, as Unity's CopyFrom does.</summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            cullingMask = other.cullingMask;
            depth = other.depth;
            depthTextureMode = other.depthTextureMode;
            renderingPath = other.renderingPath;
            targetTexture = other.targetTexture;
            useOcclusionCulling = other.useOcclusionCulling;
            opaqueSortMode = other.opaqueSortMode;
            allowHDR = other.allowHDR;
            rect = other.rect;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
        }

        /// <summary>
        /// This is empty in this stub, so nothing is rendered; Unity renders the camera once with
        /// the replacement shader.
        /// </summary>
        public void RenderWithShader(Shader shader, string replacementTag)
        {
        }
    }
}
