// Stand-in for UnityEngine lighting (Unity engine): Light, ReflectionProbe, RenderSettings, Skybox kept as data.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public partial class Light : Behaviour
    {
        internal static readonly List<Light> All = new List<Light>();

        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows = LightShadows.None;
        public float shadowStrength = 1f;
        public float shadowBias = 0.05f;
        public float shadowNormalBias = 0.4f;
        public LightRenderMode renderMode;
        public int cullingMask = -1;
        readonly Dictionary<LightEvent, List<CommandBuffer>> buffers = new Dictionary<LightEvent, List<CommandBuffer>>();

        public Light()
        {
            All.Add(this);
        }

        /// <summary>
        /// The buffer is only stored here, for GetCommandBuffers to hand back. Unity, in contrast,
        /// also executes each added buffer at the given light event while it renders that light.
        /// </summary>
        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out var list)) buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer)
        {
            if (buffers.TryGetValue(evt, out var list)) list.Remove(buffer);
        }

        public CommandBuffer[] GetCommandBuffers(LightEvent evt)
        {
            return buffers.TryGetValue(evt, out var list) ? list.ToArray() : new CommandBuffer[0];
        }
    }

    public partial class ReflectionProbe : Behaviour
    {
        public ReflectionProbeMode mode = ReflectionProbeMode.Baked;
        public Texture bakedTexture;
        public Texture customBakedTexture;
        public RenderTexture realtimeTexture;
        public float intensity = 1f;
    }

    public partial class Skybox : Behaviour
    {
        public Material material;
    }

    public static partial class RenderSettings
    {
        public static bool fog;
        public static Color fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity = 0.01f;
        public static float fogStartDistance;
        public static float fogEndDistance = 300f;
        public static FogMode fogMode = FogMode.ExponentialSquared;
        public static AmbientMode ambientMode = AmbientMode.Skybox;
        public static Color ambientSkyColor = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static float ambientIntensity = 1f;
        public static float reflectionIntensity = 1f;
        public static Material skybox;
        static Light sunSet;

        // With no sun assigned, Unity takes the brightest directional light.
        public static Light sun
        {
            get
            {
                if (sunSet != null) return sunSet;
                Light best = null;
                All().ForEach(l =>
                {
                    if (l.type == LightType.Directional && l.isActiveAndEnabled && (best == null || l.intensity > best.intensity)) best = l;
                });
                return best;
            }
            set { sunSet = value; }
        }

        static List<Light> All()
        {
            Light.All.RemoveAll(l => l == null);
            return Light.All;
        }
    }
}
