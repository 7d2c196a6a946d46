// Stands in for Unity's Camera and AudioListener: nothing is drawn or heard; projections are computed from the transform, field of view and screen.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        static readonly List<Camera> live = new List<Camera>();
        float? fixedAspect;

        /// <summary>The first-made enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                Camera best = null;
                foreach (var c in live)
                    if (c != null && c.isActiveAndEnabled && c.gameObject.tag == "MainCamera" && (best == null || c.instanceId < best.instanceId)) best = c;
                return best;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect
        {
            get => fixedAspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => fixedAspect = value;
        }
        public void ResetAspect() { fixedAspect = null; }

        /// <summary>Copies the other camera's settings and its pose, as Unity does.</summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            depth = other.depth; targetTexture = other.targetTexture; fixedAspect = other.fixedAspect;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        float TanHalf => MathF.Tan(fieldOfView * 0.5f * MathF.PI / 180f);

        /// <summary>The ray from the near plane through a pixel (origin bottom-left).</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float nx = pos.x / pixelWidth * 2f - 1f, ny = pos.y / pixelHeight * 2f - 1f;
            var local = new Vector3(nx * TanHalf * aspect, ny * TanHalf, 1f);
            var rot = transform.rotation;
            return new Ray(transform.position + rot * (local * nearClipPlane), (rot * local).normalized);
        }

        /// <summary>Pixel coordinates (origin bottom-left) and, in z, the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float x = v.x / (v.z * TanHalf * aspect), y = v.y / (v.z * TanHalf);
            return new Vector3((x + 1f) * 0.5f * pixelWidth, (y + 1f) * 0.5f * pixelHeight, v.z);
        }

        internal override void EngineEnable() { if (!live.Contains(this)) live.Add(this); }
        internal override void EngineDisable() { live.Remove(this); }
        internal override void EngineDestroy() { live.Remove(this); }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}
