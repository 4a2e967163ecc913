// Stand-in for UnityEngine.Rendering and UnityEngine.Rendering.Universal (Unity's render pipeline packages): settings kept as data, camera events raised.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class QualitySettings
    {
        // The current quality level's pipeline asset; null means the graphics settings' default applies.
        public static UnityEngine.Rendering.RenderPipelineAsset renderPipeline { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeMode { Baked = 0, Realtime = 1, Custom = 2 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum LightEvent { BeforeShadowMap = 0, AfterShadowMap = 1, BeforeScreenspaceMask = 2, AfterScreenspaceMask = 3, BeforeShadowMapPass = 4, AfterShadowMapPass = 5 }
    public enum ShadowSamplingMode { CompareDepths = 0, RawDepth = 1, None = 2 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum BuiltinRenderTextureType { None = 0, CurrentActive = 1, CameraTarget = 2, Depth = 3, DepthNormals = 4 }

    // Handed to the camera events; nothing is recorded because nothing is drawn.
    public partial struct ScriptableRenderContext
    {
    }

    public static partial class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void RaiseBegin(ScriptableRenderContext ctx, Camera camera)
        {
            Camera.current = camera;
            beginCameraRendering?.Invoke(ctx, camera);
        }

        internal static void RaiseEnd(ScriptableRenderContext ctx, Camera camera)
        {
            try
            {
                endCameraRendering?.Invoke(ctx, camera);
            }
            finally
            {
                Camera.current = null;
            }
        }
    }

    public abstract partial class RenderPipelineAsset : ScriptableObject
    {
    }

    public static partial class GraphicsSettings
    {
        static RenderPipelineAsset defaultPipeline;
        static bool defaultMade;

        // The project renders with URP, so the graphics settings hold one URP asset with its usual defaults.
        public static RenderPipelineAsset defaultRenderPipeline
        {
            // Unlike Unity, which returns whatever asset the project's graphics settings hold
            // (null when none is set), this getter creates a fresh URP asset on first read, and
            // again whenever the previous one has been destroyed. Assigning null stops that:
            // defaultMade is then true and the null field is not an object, so later reads return
            // null.
            get
            {
                if (!defaultMade || (defaultPipeline is object && defaultPipeline == null))
                {
                    defaultMade = true;
                    defaultPipeline = ScriptableObject.CreateInstance<UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset>();
                    defaultPipeline.name = "UniversalRenderPipelineAsset";
                }
                return defaultPipeline;
            }
            set
            {
                defaultMade = true;
                defaultPipeline = value;
            }
        }

        // The quality level's asset wins over the default one, as in Unity.
        public static RenderPipelineAsset currentRenderPipeline =>
            QualitySettings.renderPipeline != null ? QualitySettings.renderPipeline : defaultRenderPipeline;
    }

    // A volume parameter: a value plus whether this profile overrides it.
    public partial class VolumeParameter
    {
        public bool overrideState;
    }

    public partial class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter() { }

        public VolumeParameter(T value, bool overrideState = false)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        public static implicit operator T(VolumeParameter<T> prop) => prop.m_Value;
    }

    public partial class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public partial class ClampedFloatParameter : FloatParameter
    {
        public float min, max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override float value
        {
            get { return m_Value; }
            set { m_Value = Mathf.Clamp(value, min, max); }
        }
    }

    public partial class MinFloatParameter : FloatParameter
    {
        public float min;

        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
        }

        public override float value
        {
            get { return m_Value; }
            set { m_Value = Mathf.Max(value, min); }
        }
    }

    public partial class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }

    public partial class VolumeComponent : ScriptableObject
    {
        // Every parameter field of the override, found once per instance.
        public IEnumerable<VolumeParameter> parameters
        {
            get
            {
                // Unlike Unity, which collects the parameter list once when the component is
                // enabled, this getter scans the fields by reflection on every enumeration. A
                // parameter field assigned later is therefore picked up, and a field left null is
                // skipped.
                foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType) && f.GetValue(this) is VolumeParameter p) yield return p;
                }
            }
        }

        public void SetAllOverridesTo(bool state)
        {
            foreach (var p in parameters) p.overrideState = state;
        }
    }

    public partial class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            var c = ScriptableObject.CreateInstance<T>();
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }

        public bool Has<T>() where T : VolumeComponent
        {
            foreach (var c in components)
            {
                if (c is T) return true;
            }
            return false;
        }
    }

    public partial class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
        VolumeProfile instanceProfile;

        // Reading profile gives this volume its own copy of the shared profile, as in Unity.
        public VolumeProfile profile
        {
            get
            {
                if (instanceProfile == null)
                {
                    instanceProfile = ScriptableObject.CreateInstance<VolumeProfile>();
                    if (sharedProfile != null)
                    {
                        instanceProfile.name = sharedProfile.name + " (Instance)";
                        // Unlike Unity, which instantiates a copy of each component for the new
                        // profile, this adds the shared profile's own component objects. Overrides
                        // changed through profile therefore also change sharedProfile and every
                        // other volume that uses it. Only the component list itself is separate.
                        instanceProfile.components.AddRange(sharedProfile.components);
                    }
                }
                return instanceProfile;
            }
            set { instanceProfile = value; }
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum TonemappingMode { None = 0, Neutral = 1, ACES = 2 }

    public partial class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed partial class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
    }

    public sealed partial class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public sealed partial class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed partial class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
    }

    public abstract partial class ScriptableRendererFeature : ScriptableObject
    {
    }

    public abstract partial class ScriptableRendererData : ScriptableObject
    {
        public List<ScriptableRendererFeature> rendererFeatures = new List<ScriptableRendererFeature>();
    }

    public partial class UniversalRendererData : ScriptableRendererData
    {
    }

    public partial class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        // Private like Unity's own list; src reaches it by reflection under this name.
        ScriptableRendererData[] m_RendererDataList;

        public float renderScale = 1f;
        public int msaaSampleCount = 1;
        public float shadowDistance = 50f;
        public int shadowCascadeCount = 1;
        public float cascade2Split = 0.25f;
        public int mainLightShadowmapResolution = 2048;
        public int maxAdditionalLightsCount = 4;
        public bool supportsCameraDepthTexture;

        public UniversalRenderPipelineAsset()
        {
            // One forward renderer with no features, as a new URP asset has.
            m_RendererDataList = new ScriptableRendererData[] { ScriptableObject.CreateInstance<UniversalRendererData>() };
        }
    }

    public partial class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool requiresDepthTexture;
        public bool requiresColorTexture;
        public bool renderPostProcessing;
    }

    public static partial class CameraExtensions
    {
        // Adds the data component on first use, as URP does for cameras that lack it.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            if (data == null) data = camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
            return data;
        }
    }
}
