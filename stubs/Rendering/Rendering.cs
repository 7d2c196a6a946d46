// Stands in for UnityEngine.Rendering (graphics settings, volumes) and URP (post-processing overrides, camera data, pipeline asset): plain holders.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Rendering.Universal;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        static RenderPipelineAsset pipeline;
        /// <summary>The game is built for URP: a URP asset that keeps the quality values set on it.</summary>
        public static RenderPipelineAsset defaultRenderPipeline
        {
            get => pipeline ??= ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
            set => pipeline = value;
        }
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
        public virtual T value { get; set; }
        public void Override(T x) { overrideState = true; value = x; }
        public static implicit operator T(VolumeParameter<T> p) => p.value;
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class ClampedFloatParameter : VolumeParameter<float>
    {
        float v;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) { this.min = min; this.max = max; this.value = value; this.overrideState = overrideState; }
        public float min, max;
        public override float value { get => v; set => v = Math.Clamp(value, min, max); }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
        /// <summary>The component's parameter fields.</summary>
        public IReadOnlyList<VolumeParameter> parameters
        {
            get
            {
                var l = new List<VolumeParameter>();
                foreach (var f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType) && f.GetValue(this) is VolumeParameter p) l.Add(p);
                return l;
            }
        }
        public void SetAllOverridesTo(bool state) { foreach (var p in parameters) p.overrideState = state; }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            var c = CreateInstance<T>();
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }
        public bool Has<T>() where T : VolumeComponent => components.Exists(c => c is T);
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = (T)components.Find(c => c is T);
            return component != null;
        }
        public void Remove<T>() where T : VolumeComponent => components.RemoveAll(c => c is T);
    }

    public class Volume : Behaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public float blendDistance { get; set; }
        public VolumeProfile sharedProfile { get; set; }
        /// <summary>
        /// profile hands back the shared asset itself, so edits made through it change every Volume
        /// that uses that profile; Unity's Volume.profile instead makes and keeps an instance copy
        /// of sharedProfile on first access.
        /// </summary>
        public VolumeProfile profile { get => sharedProfile; set => sharedProfile = value; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum AntialiasingQuality { Low, Medium, High }

    public sealed class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white);
    }

    public class UniversalAdditionalCameraData : Behaviour
    {
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        int msaa = 1;
        /// <summary>
        /// renderScale and shadowDistance keep any value set here; URP clamps renderScale to the
        /// range 0.1 to 2 and raises a negative shadowDistance to 0.
        /// </summary>
        public float renderScale { get; set; } = 1f;
        public float shadowDistance { get; set; } = 50f;
        /// <summary>1, 2, 4 or 8 samples, as URP accepts.</summary>
        public int msaaSampleCount { get => msaa; set => msaa = value >= 8 ? 8 : value >= 4 ? 4 : value >= 2 ? 2 : 1; }
    }
}
