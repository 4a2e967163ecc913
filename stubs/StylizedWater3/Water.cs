// Stand-in for the Stylized Water 3 asset (StylizedWater3): water objects, dynamic effects and the render feature, written from src's calls.
using System;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace StylizedWater3
{
    // A water surface in the scene. CustomTime is the clock the game gives the waves (shared play sets it to server time).
    public partial class WaterObject : MonoBehaviour
    {
        public static float CustomTime;
        public Material material;
        public MeshFilter meshFilter;
        public MeshRenderer meshRenderer;
    }

    // Something that pushes foam and ripples into the water around it.
    public partial class DynamicEffect : MonoBehaviour
    {
        public float foamAmount = 1;

        // Copies the effect's settings into the material of its renderer.
        public void UpdateMaterial()
        {
            var r = GetComponent<Renderer>();
            if (r && r.sharedMaterial) r.sharedMaterial.SetFloat("_FoamStrength", foamAmount);
        }
    }

    // The pipeline feature's settings; nothing is drawn here.
    public partial class StylizedWaterRenderFeature : ScriptableRendererFeature
    {
        [Serializable]
        public partial class DynamicEffectsSettings
        {
            public bool enabled = true;
            public float renderRange = 200;
            public float texelsPerUnit = 4;
            public int maxResolution = 4096;
            public bool enableDisplacement = true;
            public bool enableNormals = true;
            public bool halfResolutionNormals;
            public bool ignoreSceneView;
        }

        [Serializable]
        public partial class HeightPrePassSettings
        {
            public bool enable = true;
            public int maxResolution = 4096;
        }

        [Serializable]
        public partial class UnderwaterRenderingSettings
        {
            public enum RenderMethod { AfterOpaques, AfterTransparents }
            public bool enable;
            public bool ignoreSceneView;
            public RenderMethod renderMethod = RenderMethod.AfterTransparents;
        }

        public DynamicEffectsSettings dynamicEffectsSettings = new DynamicEffectsSettings();
        public HeightPrePassSettings heightPrePassSettings = new HeightPrePassSettings();
        public UnderwaterRenderingSettings underwaterRenderingSettings = new UnderwaterRenderingSettings();
        public UnderwaterRendering.UnderwaterResources underwaterResources;
    }
}

namespace StylizedWater3.UnderwaterRendering
{
    // The shaders underwater rendering draws with.
    public partial class UnderwaterResources : ScriptableObject
    {
        public Shader underwaterShader;
        public Shader waterlineShader;
    }

    // A trigger box inside which the camera counts as underwater, with the water level and the look there.
    public partial class UnderwaterArea : MonoBehaviour
    {
        public enum WaterLevelSource { FixedValue, Transform }

        [Serializable]
        public partial class ShadingSettings
        {
            public float fogDensity = 0.1f;
            public float fogStartDistance;
            public float fogBrightness = 1;
            public float colorAbsorption;
            public float heightFogDensity;
            public float heightFogStart;
            public float heightFogEnd = 100;
            public float heightFogBrightness = 1;
            public float causticsBrightness = 1;
            public float translucencyStrength;
            public float translucencyExponent = 4;
        }

        public BoxCollider boxCollider;
        public Material waterMaterial;
        public WaterLevelSource waterLevelSource = WaterLevelSource.Transform;
        public float waterLevel;
        public float waterlineOffset;
        public float waterlineThickness = 0.05f;
        public UnderwaterResources underwaterResources;
        public ShadingSettings shadingSettings = new ShadingSettings();
    }
}
