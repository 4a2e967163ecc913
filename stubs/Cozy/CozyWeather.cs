// Stand-in for the COZY weather asset (DistantLands.Cozy): the weather sphere and its atmosphere, written from src's calls.
using System.Collections.Generic;
using DistantLands.Cozy.Data;
using UnityEngine;

namespace DistantLands.Cozy
{
    // Holds the atmosphere profile the sphere evaluates over the day.
    [DefaultExecutionOrder(-60)]
    public partial class CozyAtmosphereModule : MonoBehaviour
    {
        public AtmosphereProfile atmosphereProfile;

        void Awake()
        {
            if (!atmosphereProfile) atmosphereProfile = ScriptableObject.CreateInstance<AtmosphereProfile>();
        }
    }

    // The weather sphere: follows the camera, and each frame takes its sky, fog, cloud and sun values from the
    // atmosphere profile at the current time and the cloud cover from the weather blend.
    [DefaultExecutionOrder(-50)]
    public partial class CozyWeather : MonoBehaviour
    {
        public enum LockToCameraStyle { Position, useCameraHeight, useCustomCamera, LockWithFixedOffset }
        public enum FogStyle { Unity, Stylized, Both }

        public bool handleSceneLighting = true;
        public LockToCameraStyle lockToCamera = LockToCameraStyle.useCameraHeight;
        public Camera cozyCamera;
        public FogStyle fogStyle = FogStyle.Stylized;
        public MeshRenderer fogMesh;
        public Transform sunTransform;

        public Color skyZenithColor, skyHorizonColor, fogColor1, fogColor2, fogColor3, fogColor4, fogColor5, heightFogColor;
        public Color cloudColor, cloudHighlightColor;
        public float fogDensityMultiplier, heightFogIntensity, heightFogDistance, fogBase;
        public float cumulus, nimbus, cloudThickness, cloudMainScale, cloudWindSpeed;

        Vector3 cameraOffset;
        bool offsetTaken;

        void Awake()
        {
            // The sphere comes with its modules, fog mesh and sun; anything a scene didn't set up is made here.
            if (!GetComponentInChildren<CozyTimeModule>(true)) gameObject.AddComponent<CozyTimeModule>();
            if (!GetComponentInChildren<CozyWeatherModule>(true)) gameObject.AddComponent<CozyWeatherModule>();
            if (!GetComponentInChildren<CozyAtmosphereModule>(true)) gameObject.AddComponent<CozyAtmosphereModule>();
            if (!fogMesh)
            {
                var fog = new GameObject("Fog");
                fog.transform.SetParent(transform, false);
                fog.AddComponent<MeshFilter>();
                fogMesh = fog.AddComponent<MeshRenderer>();
                fogMesh.sharedMaterial = new Material(Shader.Find("Distant Lands/Cozy/Stylized Fog"));
            }
            if (!sunTransform)
            {
                var sun = new GameObject("Sun");
                sun.transform.SetParent(transform, false);
                sunTransform = sun.transform;
            }
        }

        public T GetModule<T>() where T : Component => GetComponentInChildren<T>(true);

        void Update()
        {
            FollowCamera();
            var clock = GetModule<CozyTimeModule>();
            float t = clock ? (float)clock.currentTime : 0.5f;
            var atmosphere = GetModule<CozyAtmosphereModule>();
            var p = atmosphere ? atmosphere.atmosphereProfile : null;
            if (p)
            {
                skyZenithColor = p.skyZenithColor.GetColorValue(t); skyHorizonColor = p.skyHorizonColor.GetColorValue(t);
                fogColor1 = p.fogColor1.GetColorValue(t); fogColor2 = p.fogColor2.GetColorValue(t); fogColor3 = p.fogColor3.GetColorValue(t);
                fogColor4 = p.fogColor4.GetColorValue(t); fogColor5 = p.fogColor5.GetColorValue(t); heightFogColor = p.heightFogColor.GetColorValue(t);
                cloudColor = p.cloudColor.GetColorValue(t); cloudHighlightColor = p.cloudHighlightColor.GetColorValue(t);
                fogDensityMultiplier = p.fogDensityMultiplier.GetFloatValue(t); heightFogIntensity = p.heightFogIntensity.GetFloatValue(t);
                heightFogDistance = p.heightFogDistance.GetFloatValue(t); fogBase = p.fogBase.GetFloatValue(t);
                cloudThickness = p.cloudThickness.GetFloatValue(t); cloudMainScale = p.cloudMainScale.GetFloatValue(t); cloudWindSpeed = p.cloudWindSpeed.GetFloatValue(t);
                // The sun turns once a day: level at 6:00, overhead at noon, below the ground at night.
                if (sunTransform) sunTransform.rotation = Quaternion.Euler(0, p.sunDirection.GetFloatValue(t), p.sunPitch.GetFloatValue(t)) * Quaternion.Euler(t * 360 - 90, 0, 0);
            }
            // Cloud cover is the weight-averaged cover of the weathers in the blend.
            var weather = GetModule<CozyWeatherModule>();
            List<WeatherRelation> blend = weather && weather.ecosystem != null ? weather.ecosystem.weightedWeatherProfiles : null;
            if (blend != null)
            {
                float sum = 0, c = 0, n = 0;
                foreach (var r in blend) if (r.profile && r.weight > 0) { sum += r.weight; c += r.profile.cumulus * r.weight; n += r.profile.nimbus * r.weight; }
                if (sum > 0) { cumulus = c / sum; nimbus = n / sum; }
            }
            if (handleSceneLighting)
            {
                RenderSettings.fog = fogStyle != FogStyle.Stylized;
                RenderSettings.fogColor = fogColor1;
                RenderSettings.ambientSkyColor = skyZenithColor;
                RenderSettings.ambientEquatorColor = skyHorizonColor;
            }
            UpdateShaderVariables();
        }

        void FollowCamera()
        {
            var cam = cozyCamera ? cozyCamera : Camera.main;
            if (!cam) return;
            Vector3 c = cam.transform.position, p = transform.position;
            switch (lockToCamera)
            {
                case LockToCameraStyle.Position: transform.position = new Vector3(c.x, p.y, c.z); break;
                case LockToCameraStyle.useCameraHeight: case LockToCameraStyle.useCustomCamera: transform.position = c; break;
                case LockToCameraStyle.LockWithFixedOffset:
                    if (!offsetTaken) { cameraOffset = p - c; offsetTaken = true; }
                    transform.position = c + cameraOffset;
                    break;
            }
        }

        // Publishes the current values to the sky, fog and cloud shaders.
        public void UpdateShaderVariables()
        {
            Shader.SetGlobalColor("CZY_ZenithColor", skyZenithColor); Shader.SetGlobalColor("CZY_HorizonColor", skyHorizonColor);
            Shader.SetGlobalColor("CZY_FogColor1", fogColor1); Shader.SetGlobalColor("CZY_FogColor2", fogColor2); Shader.SetGlobalColor("CZY_FogColor3", fogColor3);
            Shader.SetGlobalColor("CZY_FogColor4", fogColor4); Shader.SetGlobalColor("CZY_FogColor5", fogColor5); Shader.SetGlobalColor("CZY_HeightFogColor", heightFogColor);
            Shader.SetGlobalColor("CZY_CloudColor", cloudColor); Shader.SetGlobalColor("CZY_CloudHighlightColor", cloudHighlightColor);
            Shader.SetGlobalFloat("CZY_FogDepthMultiplier", fogDensityMultiplier); Shader.SetGlobalFloat("CZY_HeightFogIntensity", heightFogIntensity);
            Shader.SetGlobalFloat("CZY_HeightFogDistance", heightFogDistance); Shader.SetGlobalFloat("CZY_HeightFogBase", fogBase);
            Shader.SetGlobalFloat("CZY_CumulusCoverage", cumulus); Shader.SetGlobalFloat("CZY_NimbusCoverage", nimbus);
            Shader.SetGlobalFloat("CZY_CloudThickness", cloudThickness); Shader.SetGlobalFloat("CZY_MainCloudScale", cloudMainScale); Shader.SetGlobalFloat("CZY_WindSpeed", cloudWindSpeed);
            if (sunTransform) Shader.SetGlobalVector("CZY_SunDirection", -sunTransform.forward);
        }
    }
}
