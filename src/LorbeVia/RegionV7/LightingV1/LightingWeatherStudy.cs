/*
 * Builds a switchable lighting and weather study on top of an already running Cozy weather sphere.
 * Start waits for the travel controls and region environment, then Initialize captures the scene's
 * lighting, fog, clock, atmosphere and ecosystem settings. It also creates private copies of the
 * clock and atmosphere profiles, the fog material, four weather profiles and the URP asset with
 * its renderer data, plus a volume, a key light, lanterns and lava lights. SetOriginal swaps
 * between the captured state and these copies, and LateUpdate drives time, weather blending,
 * light, fog and volcano tint each frame while in study mode. In a shared world, time, weather and
 * mist come from the realm through ApplySharedEnvironment, and the panel sends commands instead.
 * OnDestroy puts back everything captured and destroys every object registered through Own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MeldeMex.LorbeVia.RegionV7.RealmV1;
using DistantLands.Cozy;
using DistantLands.Cozy.Data;
using StylizedWater3;
using StylizedWater3.UnderwaterRendering;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace MeldeMex.LorbeVia.RegionV7.LightingV1
{
    /// <summary>
    /// With this high execution order value, its Start and LateUpdate run after components with
    /// lower order values, so the light, ambient and fog values written in LateUpdate are the last
    /// ones those components see that frame.
    /// </summary>
    [DefaultExecutionOrder(20000)]
    public sealed class LightingWeatherStudy : MonoBehaviour
    {
        /// <summary>
        /// Stays true until Start finishes, because Start ends by calling SetOriginal(false).
        /// </summary>
        public bool Original {get;private set;}=true;
        public bool showPanel=true;
        /// <summary>
        /// hour is kept in the range 0 to 24 by Mathf.Repeat wherever it is set. mist scales fog
        /// density and height fog, and the panel limits it to 0 to 1.7.
        /// </summary>
        public float hour=14,mist=1;
        /// <summary>
        /// weather indexes weatherProfiles and weights, and is clamped to 0 to 3: Clear, Cloudy,
        /// Rain, Snow.
        /// </summary>
        public bool cycle; public int weather;
        public string failure="";
        /// <summary>
        /// Filled by Log with engine errors and exceptions, and by Start if Initialize throws.
        /// Diagnostics reports it.
        /// </summary>
        public readonly List<string> errors=new();
        /// <summary>
        /// Every object passed through Own is destroyed in OnDestroy, after the original settings
        /// have been restored.
        /// </summary>
        readonly List<UnityEngine.Object> owned=new();
        public TravelControls controls; public CozyWeather cozy; CozyTimeModule clock; CozyWeatherModule atmosphereWeather; CozyAtmosphereModule atmosphere;
        public StudyOcean ocean; public WeatherAtmosphere weatherAir; public WeatherEvents events;
        public GameObject shoreWavePrefab,boatWakePrefab;
        /// <summary>
        /// Values captured once in Initialize; SetOriginal(true) and OnDestroy write them back.
        /// </summary>
        PerennialProfile originalClock,testClock; AtmosphereProfile originalAtmosphere,testAtmosphere;
        Material originalFog,testFog; CozyWeather.FogStyle originalFogStyle; bool originalFogEnabled,originalHandleLighting;
        float originalTime; CozyEcosystem.EcosystemStyle originalSelection; WeatherProfile originalWeather,originalChangeCheck;
        bool originalRemoveEmptyProfiles; List<WeatherRelation> originalWeights;
        /// <summary>
        /// Snapshot of one directional light. source is NonSerialized, so the JSON from Diagnostics
        /// carries the values but not the Light reference. Restore does nothing once the light has
        /// been destroyed.
        /// </summary>
        [Serializable]public sealed class LightState{public string name;public bool enabled;public float intensity;public Color color;public Quaternion rotation;public LightShadows shadows;[NonSerialized]public Light source;
            public LightState(Light l){source=l;name=l.name;enabled=l.enabled;intensity=l.intensity;color=l.color;rotation=l.transform.rotation;shadows=l.shadows;}
            public void Restore(){if(!source)return;source.enabled=enabled;source.intensity=intensity;source.color=color;source.transform.rotation=rotation;source.shadows=shadows;}}
        /// <summary>
        /// Snapshot of the global RenderSettings ambient, reflection and fog values. The sun
        /// reference is kept out of serialization, as in LightState.
        /// </summary>
        [Serializable]public sealed class RenderState{public Color sky,equator,ground,fogColor;public float ambient,reflection,fogDensity,fogStart,fogEnd;public AmbientMode mode;public bool fog;public FogMode fogMode;[NonSerialized]public Light sun;
            public static RenderState Capture()=>new(){sky=RenderSettings.ambientSkyColor,equator=RenderSettings.ambientEquatorColor,ground=RenderSettings.ambientGroundColor,ambient=RenderSettings.ambientIntensity,reflection=RenderSettings.reflectionIntensity,mode=RenderSettings.ambientMode,fog=RenderSettings.fog,fogColor=RenderSettings.fogColor,fogDensity=RenderSettings.fogDensity,fogStart=RenderSettings.fogStartDistance,fogEnd=RenderSettings.fogEndDistance,fogMode=RenderSettings.fogMode,sun=RenderSettings.sun};
            public void Restore(){RenderSettings.ambientSkyColor=sky;RenderSettings.ambientEquatorColor=equator;RenderSettings.ambientGroundColor=ground;RenderSettings.ambientIntensity=ambient;RenderSettings.reflectionIntensity=reflection;RenderSettings.ambientMode=mode;RenderSettings.fog=fog;RenderSettings.fogColor=fogColor;RenderSettings.fogDensity=fogDensity;RenderSettings.fogStartDistance=fogStart;RenderSettings.fogEndDistance=fogEnd;RenderSettings.fogMode=fogMode;RenderSettings.sun=sun;}}
        /// <summary>
        /// Every directional light in the scene, inactive ones included, as it was at
        /// initialization. LateUpdate disables them while the study key light is in use.
        /// </summary>
        readonly List<LightState> directions=new();
        /// <summary>
        /// lamps is a fixed pool of 16 point lights. lampSites is rebuilt by RefreshLamps.
        /// litMaterials maps each original material to its study clone, or to null when no
        /// supported study shader exists, so a failed lookup is not repeated.
        /// </summary>
        List<Light> lamps=new(); List<Vector3> lampSites=new(); Dictionary<Material,Material> litMaterials=new();
        /// <summary>
        /// Renderer to its original shared material, for every renderer RefreshLamps switched to a
        /// study material. It is emptied when the renderers are restored.
        /// </summary>
        readonly Dictionary<Renderer,Material> replacedMaterials=new();
        readonly List<Light> lavaLights=new();
        Light key; Volume volume; RenderPipelineAsset originalQuality; UniversalRenderPipelineAsset pipeline; ColorAdjustments grade;
        /// <summary>
        /// weights holds the current crossfade weight of each of the four study weather profiles,
        /// in the same order as weatherProfiles.
        /// </summary>
        RenderState baseline; WeatherProfile[] weatherProfiles=new WeatherProfile[4]; float[] weights=new float[4];
        /// <summary>
        /// nextLamps is the unscaled time at which RefreshLamps next runs.
        /// </summary>
        float weatherBlend,nextLamps; Camera camera; bool postProcessing;
        /// <summary>
        /// Camera, speed and god-mode state from before the first ocean boat visit, used by
        /// ReturnFromOceanBoat.
        /// </summary>
        bool oceanPriorGod; Vector3 oceanPriorEye,oceanLastBoat; Quaternion oceanPriorRotation; float oceanPriorSpeed;
        public bool Ready {get;private set;} public float Transition=>weatherBlend;
        /// <summary>
        /// Maps the hour to a 0 to 1 daylight factor through a sine that is 0 at 6 and 18, 1 at
        /// noon and -1 at midnight. For example, hour 14 gives sin 120° = 0.87, which clamps to 1.
        /// Hour 6 gives (0+0.13)/0.41 = 0.32, which SmoothStep turns into about 0.24. Midnight
        /// gives 0.
        /// </summary>
        public float Daylight=>Mathf.SmoothStep(0,1,Mathf.InverseLerp(-.13f,.28f,Mathf.Sin((hour-6)*Mathf.PI/12)));
        IEnumerator Start()
        {
            // Subscribed before any waiting, so errors raised while the scene is still loading are
            // also collected.
            Application.logMessageReceived+=Log;
            while(!(controls=FindAnyObjectByType<TravelControls>()) || !controls.Ready)yield return null;
            // The region environment is optional. When none is found the loop exits at once;
            // otherwise it waits for the environment to report Ready.
            var environment=FindAnyObjectByType<RegionEnvironment>();while(environment && !environment.Ready)yield return null;
            // One more frame after both are ready, before touching their state.
            yield return null;
            // Ready must be true before SetOriginal, which returns early otherwise. If Initialize
            // throws, Ready stays false: LateUpdate and OnGUI then do nothing, and OnDestroy skips
            // the restore but still destroys owned objects.
            try{Initialize(environment);Ready=true;SetOriginal(false);}
            catch(Exception e){failure=e.Message;errors.Add(e.ToString());Debug.LogException(e);}
        }
        /// <summary>
        /// Registers a created object for destruction in OnDestroy and returns it, so creation and
        /// registration happen in one expression.
        /// </summary>
        T Own<T>(T value) where T:UnityEngine.Object {owned.Add(value);return value;}
        /// <summary>
        /// Wraps a fixed number as a Cozy VariableProperty in Exact mode.
        /// </summary>
        static VariableProperty Constant(float v)=>new(){mode=VariableProperty.Mode.Exact,floatVal=v};
        /// <summary>
        /// Builds a day-cycle colour property whose gradient position is the time of day as a
        /// fraction. Night holds from 0 to 0.2, dawn peaks at 0.25 (06:00), day holds from 0.34 to
        /// 0.66, dusk peaks at 0.75 (18:00), and night returns from 0.82. The eight colour keys are
        /// the most a Unity Gradient accepts.
        /// </summary>
        static VariableProperty Colors(Color night,Color dawn,Color day,Color dusk)
        {
            Gradient g=new();g.SetKeys(new[]{new GradientColorKey(night,0),new GradientColorKey(night,.2f),new GradientColorKey(dawn,.25f),new GradientColorKey(day,.34f),new GradientColorKey(day,.66f),new GradientColorKey(dusk,.75f),new GradientColorKey(night,.82f),new GradientColorKey(night,1)},new[]{new GradientAlphaKey(1,0),new GradientAlphaKey(1,1)});
            return new VariableProperty{mode=VariableProperty.Mode.Gradient,gradientVal=g};
        }
        /// <summary>
        /// The order matters here. Cozy and its modules must exist before anything is captured, and
        /// originals are captured before any copy replaces them. The cloned pipeline must exist
        /// before CloneRendererData, and the helper components are created last because they
        /// receive this fully set up study.
        /// </summary>
        void Initialize(RegionEnvironment environment)
        {
            // Prefers the environment's own Cozy sphere and searches the scene only when no
            // environment was found.
            cozy=environment?environment.cozy:FindAnyObjectByType<CozyWeather>();if(!cozy)throw new InvalidOperationException("The regional weather sphere is not loaded.");
            clock=cozy.GetModule<CozyTimeModule>();atmosphereWeather=cozy.GetModule<CozyWeatherModule>();atmosphere=cozy.GetModule<CozyAtmosphereModule>();
            if(!clock || !atmosphereWeather || !atmosphere)throw new InvalidOperationException("The local weather study needs the installed time, atmosphere and weather modules.");
            // The camera's post-processing flag is remembered because study mode forces it on.
            camera=controls.cameraControl.GetComponent<Camera>();postProcessing=camera.GetUniversalAdditionalCameraData().renderPostProcessing;
            // Captured before anything below or in SetOriginal changes RenderSettings;
            // BaselineRestored compares against it.
            baseline=RenderState.Capture();
            directions.AddRange(FindObjectsByType<Light>(FindObjectsInactive.Include,FindObjectsSortMode.None).Where(l=>l.type==LightType.Directional).Select(l=>new LightState(l)));
            originalHandleLighting=cozy.handleSceneLighting;originalTime=(float)clock.currentTime;originalClock=clock.perennialProfile;
            // The copied clock is paused and not reset on start, so time only moves when
            // LateUpdate writes clock.currentTime from hour.
            testClock=Own(Instantiate(originalClock));testClock.name="Lighting study clock";testClock.pauseTime=true;testClock.resetTimeOnStart=false;
            originalAtmosphere=atmosphere.atmosphereProfile;testAtmosphere=Own(Instantiate(originalAtmosphere));testAtmosphere.name="Saltrock lighting study atmosphere";
            testAtmosphere.skyZenithColor=Colors(new Color(.007f,.017f,.042f),new Color(.19f,.25f,.4f),new Color(.19f,.38f,.56f),new Color(.13f,.17f,.31f));
            testAtmosphere.skyHorizonColor=Colors(new Color(.022f,.041f,.07f),new Color(.53f,.37f,.3f),new Color(.53f,.65f,.69f),new Color(.55f,.28f,.24f));
            var fogColor=Colors(new Color(.016f,.033f,.052f),new Color(.32f,.32f,.39f),new Color(.30f,.46f,.52f),new Color(.26f,.25f,.34f));
            // One gradient is shared by all five fog layers and the height fog, so fog colour
            // varies only with time of day.
            testAtmosphere.fogColor1=testAtmosphere.fogColor2=testAtmosphere.fogColor3=testAtmosphere.fogColor4=testAtmosphere.fogColor5=testAtmosphere.heightFogColor=fogColor;
            testAtmosphere.fogStart1=Constant(2);testAtmosphere.fogStart2=Constant(5);testAtmosphere.fogStart3=Constant(10);testAtmosphere.fogStart4=Constant(30);
            testAtmosphere.fogDensityMultiplier=Constant(.025f);testAtmosphere.heightFogIntensity=Constant(.16f);testAtmosphere.heightFogDistance=Constant(300);testAtmosphere.heightFogTransition=Constant(40);
            testAtmosphere.fogBase=Constant(22);testAtmosphere.fogVariationAmount=Constant(.25f);testAtmosphere.fogVariationScale=Constant(6);testAtmosphere.fogVariationDistance=Constant(80);
            testAtmosphere.sunPitch=Constant(18);testAtmosphere.sunDirection=Constant(140);
            // The fog style, mesh material and mesh enabled flag are captured because study mode
            // replaces all three.
            originalFogStyle=cozy.fogStyle;originalFog=cozy.fogMesh.sharedMaterial;originalFogEnabled=cozy.fogMesh.enabled;
            // The study fog material starts as a copy of the current one. If the reference
            // material is found in Resources, only its shader is taken; otherwise the copy keeps
            // the original shader.
            testFog=Own(new Material(originalFog)); var stylizedFog=Resources.Load<Material>("Materials/Height Fog Reference");
            if(stylizedFog)testFog.shader=stylizedFog.shader;
            // The ecosystem's selection mode, current and check weather, weighted list and
            // empty-profile flag are captured, because SetOriginal(false) replaces each of them.
            var eco=atmosphereWeather.ecosystem;originalSelection=eco.weatherSelectionMode;originalWeather=eco.currentWeather;originalChangeCheck=eco.weatherChangeCheck;originalWeights=eco.weightedWeatherProfiles;originalRemoveEmptyProfiles=eco.removeProfilesWithNoWeight;
            // The order of these paths fixes the weather index: 0 Clear, 1 Overcast (shown as
            // Cloudy), 2 Light Rain, 3 Light Snow.
            string[] paths={"Profiles/Weather Profiles/Clear","Profiles/Weather Profiles/Overcast","Profiles/Weather Profiles/Legacy/Light Rain","Profiles/Weather Profiles/Legacy/Light Snow"};
            for(int i=0;i<paths.Length;i++){
                var original=Resources.Load<WeatherProfile>(paths[i]); if(!original)throw new InvalidOperationException("Missing installed weather preset: "+paths[i]);
                // Each profile is copied, and its FX list is rebuilt without null entries,
                // ParticleFX, AudioFX or FilterFX. Every remaining effect is copied under a name
                // holding the profile index, initialized against this Cozy sphere and started with
                // PlayEffect(0).
                var profile=Own(Instantiate(original)); profile.name="Lighting study "+original.name; profile.FX=original.FX.Where(f=>f&&f is not ParticleFX&&f is not AudioFX&&f is not FilterFX).Select(f=>{
                    var c=Own(Instantiate(f));c.name="Lighting study "+i+" "+f.name;c.InitializeEffect(cozy);c.PlayEffect(0);return c;}).ToArray();
                weatherProfiles[i]=profile;}
            // A single directional light serves as both sun and moon. It stays off until study
            // mode enables it.
            var sun=new GameObject("Lighting study sun and moon");sun.transform.SetParent(transform);key=sun.AddComponent<Light>();key.type=LightType.Directional;key.shadows=LightShadows.Soft;key.shadowStrength=.95f;key.shadowBias=.035f;key.shadowNormalBias=.22f;key.enabled=false;
            // The pipeline is cloned only when the active pipeline is URP. Otherwise pipeline
            // stays null, and SetOriginal keeps the current pipeline in study mode.
            originalQuality=QualitySettings.renderPipeline;if(GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset current){
                pipeline=Own(Instantiate(current));pipeline.name="Lighting comparison renderer";pipeline.supportsCameraDepthTexture=true;pipeline.maxAdditionalLightsCount=4;pipeline.shadowDistance=180;
                // Uses two shadow cascades when the realm reports SharedEntry and four otherwise.
                // The 0.15 split below is set only in the two-cascade case.
                pipeline.shadowCascadeCount=RealmV1.SaltrockRealm.SharedEntry?2:4;
                // CloneRendererData runs last, after pipeline has been assigned, because it reads
                // and replaces that asset's renderer list.
                if(pipeline.shadowCascadeCount==2)pipeline.cascade2Split=.15f;pipeline.mainLightShadowmapResolution=2048;CloneRendererData();}
            // A global volume at priority 100 holds the study grade, bloom and tonemapping. Its
            // weight stays 0 until study mode sets it to 1.
            volume=gameObject.AddComponent<Volume>();volume.isGlobal=true;volume.priority=100;volume.weight=0;volume.sharedProfile=Own(ScriptableObject.CreateInstance<VolumeProfile>());
            grade=volume.sharedProfile.Add<ColorAdjustments>(true);grade.contrast.Override(7);grade.saturation.Override(2);grade.postExposure.Override(0);
            var bloom=volume.sharedProfile.Add<Bloom>(true);bloom.intensity.Override(.17f);bloom.threshold.Override(1.25f);bloom.scatter.Override(.55f);
            var tone=volume.sharedProfile.Add<Tonemapping>(true);tone.mode.Override(TonemappingMode.ACES);
            // weights starts with Clear fully weighted. The 16 warm point lanterns start disabled;
            // RefreshLamps moves them and switches them on.
            weights[0]=1;for(int i=0;i<16;i++){var light=new GameObject("Study warm lantern "+i);light.transform.SetParent(transform);var l=light.AddComponent<Light>();l.type=LightType.Point;l.color=new Color(1,.57f,.23f);l.range=11;l.shadows=LightShadows.None;l.enabled=false;lamps.Add(l);}
            // The ocean helper needs the prefabs and a back-reference to this study before its own
            // Initialize runs.
            ocean=gameObject.AddComponent<StudyOcean>(); ocean.study=this;ocean.shorelinePrefab=shoreWavePrefab;ocean.wakePrefab=boatWakePrefab;ocean.Initialize(environment);
            CreateVolcanoLights();
            weatherAir=gameObject.AddComponent<WeatherAtmosphere>();weatherAir.Initialize(this);events=gameObject.AddComponent<WeatherEvents>();events.Initialize(this);
            gameObject.AddComponent<UnderwaterCoast>().Initialize(this);
        }
        /// <summary>
        /// Switches between the captured scene state (true) and the study state (false), and keeps
        /// the helpers, lava lights, clock, ecosystem, pipeline and lights consistent with that
        /// choice.
        /// </summary>
        public void SetOriginal(bool original) {
            // Does nothing until Initialize has succeeded.
            if(!Ready)return;
            // In a shared world the study cannot be turned back to the original look.
            if(SharedWorld&&original)return;
            Original=original;
            // Any running weather event is stopped when returning to the original look.
            if(original&&events)events.StopEvent();
            if(weatherAir)weatherAir.SetActive(!original);
            if(ocean)ocean.SetActive(!original);
            foreach(var light in lavaLights)light.enabled=!original;
            // Chooses between the captured clock and the paused study clock.
            clock.perennialProfile=original?originalClock:testClock;
            if(original) {
                // Puts back every renderer's original material, skipping renderers that have since
                // been destroyed.
                foreach(var item in replacedMaterials)if(item.Key)item.Key.sharedMaterial=item.Value;
                replacedMaterials.Clear();
            }
            var cozyAtmosphereArguments=atmosphereWeather.ecosystem;
            // Study mode turns this flag off. LateUpdate addresses the weighted list by indices 0
            // to 3, so the list has to keep all four entries.
            cozyAtmosphereArguments.removeProfilesWithNoWeight=original?originalRemoveEmptyProfiles:false;
            // All four study profiles start at zero weight in both directions. LateUpdate rebuilds
            // the weights from the weights array.
            foreach(var profile in weatherProfiles)if(profile)profile.SetWeatherWeight(0);
            if(original) {
                // Stops the cycle and puts back the atmosphere, clock time, scene-lighting
                // handling and fog setup exactly as captured.
                cycle=false;atmosphere.atmosphereProfile=originalAtmosphere;clock.currentTime=(MeridiemTime)originalTime;cozy.handleSceneLighting=originalHandleLighting;cozy.fogStyle=originalFogStyle;cozy.fogMesh.sharedMaterial=originalFog;cozy.fogMesh.enabled=originalFogEnabled;
                var eco=cozyAtmosphereArguments;eco.weatherSelectionMode=originalSelection;eco.currentWeather=originalWeather;eco.weatherChangeCheck=originalChangeCheck;eco.weightedWeatherProfiles=originalWeights;
                QualitySettings.renderPipeline=originalQuality;camera.GetUniversalAdditionalCameraData().renderPostProcessing=postProcessing;
                // The baseline restore runs after the directional lights, so RenderSettings.sun
                // ends up pointing at the captured sun and not the study key light.
                foreach(var item in directions)item.Restore();baseline.Restore();key.enabled=false;volume.weight=0;foreach(var l in lamps)l.enabled=false;
            } else {
                // Clears the weight of the scene's own weighted profiles so they do not mix with
                // the study ones.
                foreach(var relation in originalWeights)if(relation.profile)relation.profile.SetWeatherWeight(0);
                // Cozy stops driving scene lighting because LateUpdate sets the sun and ambient
                // itself. Fog uses both styles with the study fog material.
                atmosphere.atmosphereProfile=testAtmosphere;cozy.handleSceneLighting=false;cozy.fogStyle=CozyWeather.FogStyle.Both;cozy.fogMesh.sharedMaterial=testFog;cozy.fogMesh.enabled=true;
                // Manual selection pins the ecosystem to the chosen study profile.
                var eco=cozyAtmosphereArguments;eco.weatherSelectionMode=CozyEcosystem.EcosystemStyle.Manual;eco.currentWeather=eco.weatherChangeCheck=weatherProfiles[weather];
                // A new four-entry list, in weather index order, with the current crossfade
                // weights.
                eco.weightedWeatherProfiles=new();for(int i=0;i<4;i++)eco.weightedWeatherProfiles.Add(new(){profile=weatherProfiles[i],weight=weights[i]});
                // The pipeline is swapped only when a URP copy was made. Post-processing is forced
                // on so the study volume renders.
                if(pipeline)QualitySettings.renderPipeline=pipeline;camera.GetUniversalAdditionalCameraData().renderPostProcessing=true;
                volume.weight=1;key.enabled=true;
            }
        }
        /// <summary>
        /// In a shared world the hour goes to the realm as a world-time command and is not changed
        /// here. Otherwise it wraps into 0 to 24 (for example -1 becomes 23), stops the cycle and
        /// switches to study mode.
        /// </summary>
        public void SetHour(float value){
            if(SharedWorld){
                RealmV1.SaltrockRealm.Shared.Command("world-time",("hour",value));
                return;
            }
            hour=Mathf.Repeat(value,24);cycle=false;if(Original)SetOriginal(false);
        }
        /// <summary>
        /// In a shared world this only sends a world-weather command. Locally it clamps the index
        /// and resets the weather helper. With instant set, weights jumps straight to the target
        /// and skips the four-second crossfade in LateUpdate.
        /// </summary>
        public void SetWeather(int value,bool instant=false)
        {
            if(SharedWorld){
                RealmV1.SaltrockRealm.Shared.Command("world-weather",("weather",value));
                return;
            }
            weather=Mathf.Clamp(value,0,3);if(weatherAir)weatherAir.ResetWeather();if(instant){for(int i=0;i<4;i++)weights[i]=i==weather?1:0;}
            if(Original)SetOriginal(false);
            var eco=atmosphereWeather.ecosystem;
            eco.currentWeather=eco.weatherChangeCheck=weatherProfiles[weather];
        }
        void LateUpdate()
        {
            // Ocean camera following runs before the study-mode check, so a boat visit keeps
            // tracking even in the original look.
            if(!Ready)return;UpdateOceanNavigation();
            if(Input.GetKeyDown(KeyCode.F9))showPanel=!showPanel;
            // F7 toggles the comparison only outside a shared world.
            if(!SharedWorld && Input.GetKeyDown(KeyCode.F7))SetOriginal(!Original);
            if(Original)return;
            // The cycle advances 24 hours every 240 unscaled seconds, so a full day takes four
            // minutes and still runs while game time is paused.
            if(cycle)hour=Mathf.Repeat(hour+Time.unscaledDeltaTime*24/240,24);
            // Cozy time is a fraction of a day: hour 18 becomes 0.75. The pause flag is set again
            // each frame so the clock never advances on its own.
            clock.currentTime=(MeridiemTime)(hour/24);testClock.pauseTime=true;
            // Each weight moves toward 1 for the chosen weather and toward 0 for the rest, at a
            // quarter per second, so a full change takes four seconds. For example, one second
            // after switching from Clear to Rain the weights are 0.75, 0, 0.25, 0.
            for(int i=0;i<4;i++){weights[i]=Mathf.MoveTowards(weights[i],i==weather?1:0,Time.unscaledDeltaTime/4);atmosphereWeather.ecosystem.weightedWeatherProfiles[i].weight=weights[i];}
            // Normalizes the weights written to the ecosystem so they sum to 1. When all are zero
            // the division is skipped.
            float sum=weights.Sum();if(sum>0)for(int i=0;i<4;i++)atmosphereWeather.ecosystem.weightedWeatherProfiles[i].weight/=sum;
            weatherBlend=weights[weather];
            // Combines how overcast and stormy it is into one factor: cloudy counts 0.65; rain and
            // snow count 0.85 and 0.8, scaled between 0.35 and 1 by the helper's severity. Full
            // rain at severity 0 gives 0.85 × 0.35 ≈ 0.30.
            float bad=weights[1]*.65f+(weights[2]*.85f+weights[3]*.8f)*Mathf.Lerp(.35f,1,weatherAir?weatherAir.Severity:0);
            // warm is 1 at sunrise and sunset and falls to 0 once the sine passes one third. Hour
            // 6.5 gives sin 7.5° ≈ 0.13, times 3 is 0.39, so warm is 0.61. By hour 8 warm is
            // already 0.
            float day=Daylight,warm=1-Mathf.Clamp01(Mathf.Abs(Mathf.Sin((hour-6)*Mathf.PI/12))*3f);
            Shader.SetGlobalFloat("_StudyDaylight",day);
            // The scene's own directional lights are switched off every frame, so only the key
            // light casts the main light.
            foreach(var st in directions)if(st.source)st.source.enabled=false;
            // Above a daylight of 0.15 the key light follows Cozy's sun. Below it, the light is
            // turned 180° about X to face the opposite way and acts as the moon.
            key.enabled=true;key.transform.rotation=day>.15f?cozy.sunTransform.rotation:cozy.sunTransform.rotation*Quaternion.Euler(180,0,0);
            // The colour goes from cool moonlight to white daylight, tinted orange near sunrise
            // and sunset. Intensity ranges from 0.8 to 1.7 by daylight and is halved in full bad
            // weather.
            key.color=Color.Lerp(new Color(.51f,.66f,1),Color.Lerp(new Color(1,.96f,.91f),new Color(1,.56f,.35f),warm*.75f),day);key.intensity=Mathf.Lerp(.8f,1.7f,day)*Mathf.Lerp(1,.5f,bad);key.shadowStrength=Mathf.Lerp(.9f,.65f,bad);
            RenderSettings.sun=key;RenderSettings.ambientMode=AmbientMode.Trilight;RenderSettings.ambientSkyColor=Color.Lerp(new Color(.14f,.18f,.27f),new Color(.48f,.55f,.63f),day)*Mathf.Lerp(1,.85f,bad);
            RenderSettings.ambientEquatorColor=Color.Lerp(new Color(.06f,.09f,.15f),new Color(.28f,.34f,.39f),day);RenderSettings.ambientGroundColor=Color.Lerp(new Color(.025f,.04f,.07f),new Color(.14f,.16f,.17f),day);
            // Unity's built-in fog is turned off because the Cozy fog mesh supplies the fog.
            RenderSettings.ambientIntensity=1;RenderSettings.reflectionIntensity=Mathf.Lerp(.16f,.55f,day);RenderSettings.fog=false;
            // Height fog fades out with camera height: full below y 35, none above y 170.
            float altitude=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(35,170,camera.transform.position.y));
            // Slow Perlin noise over the camera's horizontal position varies fog density between
            // 85% and 100%.
            float localVariation=.85f+.15f*Mathf.PerlinNoise(camera.transform.position.x*.002f,camera.transform.position.z*.002f);
            // With mist 1, clear weather and no variation, density is 0.025. In full bad weather
            // it reaches 0.052.
            cozy.fogDensityMultiplier=mist*(.025f+.027f*bad)*localVariation;
            cozy.heightFogIntensity=mist*(.1f+.20f*bad)*altitude;cozy.fogBase=22;cozy.heightFogDistance=300;
            // ApplyVolcano runs after the base values are set because it blends from them toward
            // the volcanic look.
            ApplyVolcano();
            // Pushes the changed Cozy values to shaders, then sets the key light as sun again.
            cozy.UpdateShaderVariables();RenderSettings.sun=key;
            grade.postExposure.value=0;
            // The lantern layout and material swap run at most every three seconds.
            if(Time.unscaledTime>nextLamps){nextLamps=Time.unscaledTime+3;RefreshLamps();}
            // Lanterns are bright at night (65) and nearly off at full daylight (1.2).
            foreach(var l in lamps)if(l.enabled)l.intensity=Mathf.Lerp(65,1.2f,day);
        }
        /// <summary>
        /// Collects lantern sites: two per landmark quarry building, 12 units beyond the front of
        /// its half-length and 7 units to either side, 5.3 units above the terrain, plus every
        /// lantern glass renderer. Only sites within 180 units of the camera count. The same pass
        /// swaps RUNEWARD materials to study shader variants. The 16 lamps then take the nearest
        /// sites.
        /// </summary>
        void RefreshLamps()
        {
            lampSites.Clear();
            foreach(var building in RegionLayout.QuarryBuildings.Where(b=>b.landmark)){
                var yaw=Quaternion.Euler(0,building.yaw,0);
                var entry=building.World+yaw*new Vector3(0,0,building.length*.5f+12);
                foreach(float side in new[]{-1f,1f}){
                    var p=entry+yaw*new Vector3(side*7,0,0);p.y=RegionLayout.Height(p.x,p.z)+5.3f;
                    if((p-camera.transform.position).sqrMagnitude<180*180)lampSites.Add(p);
                }
            }
            foreach(var r in FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None)) {
                // Each matching glass renderer's bounds centre becomes a site when within 180
                // units of the camera.
                if(r.name=="IV · Lantern glass"&&Vector3.SqrMagnitude(r.bounds.center-camera.transform.position)<180*180)lampSites.Add(r.bounds.center);
                var material=r.sharedMaterial;
                // Skips materials that already use a study shader and renderers that were already
                // swapped, so a renderer is never recorded twice.
                if(material && material.shader&&material.shader.name.StartsWith("RUNEWARD/")&&!material.shader.name.StartsWith("RUNEWARD/Lighting study/")&&!replacedMaterials.ContainsKey(r)) {
                    if(!litMaterials.TryGetValue(material,out var clone)){
                        // The study variant is looked up by the original shader name under the
                        // "RUNEWARD/Lighting study/" prefix.
                        var shader=Shader.Find("RUNEWARD/Lighting study/"+material.shader.name);
                        if(shader&&shader.isSupported){
                            clone=Own(new Material(material));clone.shader=shader;clone.name=material.name+" · lighting comparison";
                        }else clone=null;
                        // A null entry is cached too, so a shader without a supported study
                        // variant is looked up only once.
                        litMaterials.Add(material,clone);
                    }
                    // The original material is recorded before the swap, so SetOriginal(true) and
                    // OnDestroy can put it back.
                    if(clone){replacedMaterials.Add(r,material);r.sharedMaterial=clone;}
                }
            }
            // Sorted nearest first, so when there are more sites than lamps, the 16 closest get a
            // light.
            lampSites.Sort((a,b)=>{var ad=a-camera.transform.position;var bd=b-camera.transform.position;return ad.sqrMagnitude.CompareTo(bd.sqrMagnitude);});
            // Lamps past the number of sites are disabled.
            for(int i=0;i<lamps.Count;i++){lamps[i].enabled=i<lampSites.Count;if(i<lampSites.Count)lamps[i].transform.position=lampSites[i];}
        }
        /// <summary>
        /// Keeps only errors and exceptions from the engine log.
        /// </summary>
        void Log(string message,string trace,LogType kind) { if(kind==LogType.Error||kind==LogType.Exception)errors.Add(message); }
        /// <summary>
        /// With the weather helper present, index 2 reports its rain count and any other index its
        /// snow count. Without it, this sums live particles in systems under CozyParticles objects
        /// named with the "Lighting study {index} " prefix.
        /// </summary>
        public int PrecipitationCount(int index) {
            if(weatherAir)return index==2?weatherAir.RainCount:weatherAir.SnowCount;
            if(!cozy)return 0;int n=0;
            foreach(var p in cozy.GetComponentsInChildren<ParticleSystem>()){var particle=p.GetComponentInParent<CozyParticles>();if(particle&&particle.name.StartsWith("Lighting study "+index+" "))n+=p.particleCount;}
            return n;
        }
        /// <summary>
        /// True only when the study is ready, showing the original look, and every value study mode
        /// changes matches what was captured: pipeline, profiles, ambient values, post-processing,
        /// materials, ocean, fog mesh, key light, volume and lamps.
        /// </summary>
        public bool BaselineRestored => Ready&&Original&&QualitySettings.renderPipeline==originalQuality&&atmosphere.atmosphereProfile==originalAtmosphere&&clock.perennialProfile==originalClock&&
            RenderSettings.ambientSkyColor==baseline.sky&&RenderSettings.ambientEquatorColor==baseline.equator&&RenderSettings.ambientGroundColor==baseline.ground&&RenderSettings.ambientMode==baseline.mode&&
            Mathf.Approximately(RenderSettings.reflectionIntensity,baseline.reflection)&&camera.GetUniversalAdditionalCameraData().renderPostProcessing==postProcessing&&replacedMaterials.Count==0&&
            (!ocean||ocean.Restored)&&cozy.fogMesh.sharedMaterial==originalFog&&!key.enabled&&volume.weight==0&&lamps.All(l=>!l.enabled);
        /// <summary>
        /// Reports the current state as indented JSON, including the captured baseline and
        /// directional light snapshots. clock and particles are 0 when their sources are missing.
        /// </summary>
        public string Diagnostics()
        {
            return JsonUtility.ToJson(new Diagnostic{ready=Ready,original=Original,hour=hour,weather=new[]{"Clear","Cloudy","Rain","Snow"}[weather],weatherWeight=weatherBlend,daylight=Daylight,clock=clock?(float)clock.currentTime:0,particles=cozy?cozy.GetComponentsInChildren<ParticleSystem>().Sum(p=>p.particleCount):0,lamps=lamps.Count(l=>l.enabled),errors=errors.ToArray(),baseline=baseline,directionalLights=directions.ToArray(),failure=failure},true);
        }
        void OnGUI()
        {
            if(!Ready||!showPanel)return;GUI.depth=-120;
            // The panel scales with screen height, 900 pixels being 1×, clamped to 0.8–1.25: a
            // 1080-pixel screen gives 1.2. The previous GUI matrix is restored on every exit.
            float scale=Mathf.Clamp(Screen.height/900f,.8f,1.25f);var previous=GUI.matrix;GUI.matrix=Matrix4x4.Scale(Vector3.one*scale);GUILayout.BeginArea(new Rect(16,126,345,452),GUI.skin.box);
            // In a shared world only the shared controls are drawn.
            if(SharedWorld){DrawSharedControls();GUILayout.EndArea();GUI.matrix=previous;return;}
            GUILayout.Label("SALTROCK · LIGHTING & WEATHER");
            GUILayout.BeginHorizontal();if(GUILayout.Button("A · Saved look",GUILayout.Height(32)))SetOriginal(true);if(GUILayout.Button("B · New lighting",GUILayout.Height(32)))SetOriginal(false);GUILayout.EndHorizontal();
            GUILayout.Label(Original?"A: original fixed-time presentation":"B: local lighting study · "+Mathf.FloorToInt(hour).ToString("00")+":"+Mathf.FloorToInt((hour%1)*60).ToString("00"));
            GUILayout.BeginHorizontal();if(GUILayout.Button("Dawn"))SetHour(6.3f);if(GUILayout.Button("Day"))SetHour(14);if(GUILayout.Button("Dusk"))SetHour(18);if(GUILayout.Button("Night"))SetHour(0);GUILayout.EndHorizontal();
            // SetHour is called only when the slider has really moved. Otherwise every redraw
            // would stop the cycle and force study mode.
            float slider=GUILayout.HorizontalSlider(hour,0,23.99f);if(Mathf.Abs(slider-hour)>.01f)SetHour(slider);
            GUILayout.BeginHorizontal();string[] names={"Clear","Cloudy","Rain","Snow"};for(int i=0;i<4;i++)if(GUILayout.Button(names[i]))SetWeather(i);GUILayout.EndHorizontal();
            // Changing the cycle toggle first switches to study mode.
            bool cycleNext=GUILayout.Toggle(cycle,"Cycle day and night · four-minute preview");if(cycleNext!=cycle){if(Original)SetOriginal(false);cycle=cycleNext;}
            GUILayout.Label("Airborne mist");mist=GUILayout.HorizontalSlider(mist,0,1.7f);
            if(weatherAir)GUILayout.Label(weatherAir.Description);
            if(ocean){bool storm=GUILayout.Toggle(ocean.storm,"Storm-strength wind and ocean swell");if(storm!=ocean.storm){if(Original)SetOriginal(false);ocean.storm=storm;}
                if(GUILayout.Button(ocean.boatPreview?"Hide ocean demonstration boat":"Show ocean demonstration boat"))ocean.SetBoatPreview(!ocean.boatPreview);}
            DrawOceanNavigation();
            GUILayout.Label("F7: compare  ·  F9: hide  ·  Weather buildup: 60 s");
            if(events)events.DrawControls();
            GUILayout.EndArea();GUI.matrix=previous;
        }
        /// <summary>
        /// Unhooks the log handler and fir fog repair first. When initialization succeeded, it
        /// restores materials, clock, atmosphere, ecosystem, Cozy fog, pipeline, camera and lights,
        /// each guarded against already destroyed objects. Owned copies are destroyed last so
        /// nothing restored still refers to them.
        /// </summary>
        void OnDestroy() {
            Application.logMessageReceived-=Log;
            RestoreSharedFirFog();
            if(Ready) {
                foreach(var item in replacedMaterials)if(item.Key)item.Key.sharedMaterial=item.Value;
                replacedMaterials.Clear();
                if(clock){clock.perennialProfile=originalClock;clock.currentTime=(MeridiemTime)originalTime;}
                if(atmosphere)atmosphere.atmosphereProfile=originalAtmosphere;
                if(atmosphereWeather){var eco=atmosphereWeather.ecosystem;eco.removeProfilesWithNoWeight=originalRemoveEmptyProfiles;eco.weatherSelectionMode=originalSelection;eco.currentWeather=originalWeather;eco.weatherChangeCheck=originalChangeCheck;eco.weightedWeatherProfiles=originalWeights;}
                if(cozy){cozy.handleSceneLighting=originalHandleLighting;cozy.fogStyle=originalFogStyle;if(cozy.fogMesh){cozy.fogMesh.sharedMaterial=originalFog;cozy.fogMesh.enabled=originalFogEnabled;}}
                QualitySettings.renderPipeline=originalQuality;if(camera)camera.GetUniversalAdditionalCameraData().renderPostProcessing=postProcessing;
                foreach(var item in directions)item.Restore();baseline.Restore();
            }
            foreach(var o in owned)if(o)Destroy(o);
        }
        public float VolcanicWeight {get;private set;}
        /// <summary>
        /// Instantiating the pipeline asset keeps references to the same renderer data, so this
        /// replaces the asset's private renderer list with copies through reflection. Changes to
        /// their features then affect only the study pipeline. It throws when the private field is
        /// not found.
        /// </summary>
        void CloneRendererData()
        {
            var field=typeof(UniversalRenderPipelineAsset).GetField("m_RendererDataList",BindingFlags.Instance|BindingFlags.NonPublic);if(field==null)throw new InvalidOperationException("Unable to isolate the renderer settings for the comparison.");
            var original=(ScriptableRendererData[])field.GetValue(pipeline);var cloned=new ScriptableRendererData[original.Length];
            for(int i=0;i<original.Length;i++){
                // Each copied renderer data has its feature list emptied, then refilled with
                // copies of the non-null original features in the same order.
                cloned[i]=Own(Instantiate(original[i]));cloned[i].name=original[i].name+" · local comparison";cloned[i].rendererFeatures.Clear();
                foreach(var feature in original[i].rendererFeatures)if(feature){var copy=Own(Instantiate(feature));cloned[i].rendererFeatures.Add(copy);
                    if(copy is StylizedWaterRenderFeature water){
                        // On the copied water feature, dynamic effects are on within 180 units at
                        // 4 texels per unit, limited to 1024. Displacement is off and normals
                        // render at half resolution.
                        water.dynamicEffectsSettings=new StylizedWaterRenderFeature.DynamicEffectsSettings{enabled=true,renderRange=180,texelsPerUnit=4,maxResolution=1024,enableDisplacement=false,enableNormals=true,halfResolutionNormals=true,ignoreSceneView=true};
                        water.heightPrePassSettings.maxResolution=1024;
                    }
                }
            }
            field.SetValue(pipeline,cloned);
        }
        /// <summary>
        /// Six point lights at fixed world positions around the volcano. They start disabled;
        /// ApplyVolcano drives their state in study mode.
        /// </summary>
        void CreateVolcanoLights()
        {
            Vector3[] sites={new(-1700,307,-1740),new(-1670,309,-1740),new(-1728,308,-1747),new(-1658,336,-1752),new(-1680,286,-1670),new(-1755,220,-1615)};
            foreach(var site in sites){var g=new GameObject("Local reflected lava glow");g.transform.SetParent(transform);g.transform.position=site;var l=g.AddComponent<Light>();l.type=LightType.Point;l.range=65;l.color=new Color(1,.18f,.025f);l.intensity=3;l.shadows=LightShadows.None;l.enabled=false;lavaLights.Add(l);}
        }
        /// <summary>
        /// Returns 1 near the volcano and 0 far away, using an elliptical distance around (-1690,
        /// -1720) with radii 355 on x and 365 on z. Normalized distances up to 0.65 give 1 and from
        /// 1.25 give 0. At 355 units east of the centre the distance is 1, InverseLerp gives 0.58,
        /// SmoothStep 0.62, so the result is about 0.38.
        /// </summary>
        public static float VolcanoAt(Vector3 p)=>1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.65f,1.25f,new Vector2((p.x+1690)/355,(p.z+1720)/365).magnitude));
        void ApplyVolcano()
        {
            // The weight follows the camera position at 0.45 per second, so entering or leaving
            // fully takes about 2.2 seconds.
            VolcanicWeight=Mathf.MoveTowards(VolcanicWeight,VolcanoAt(camera.transform.position),Time.unscaledDeltaTime*.45f);
            float volcano=VolcanicWeight;float day=Daylight;
            // These blends scale the values LateUpdate just set, so they must run after them each
            // frame.
            key.intensity*=Mathf.Lerp(1,.75f,volcano);key.color=Color.Lerp(key.color,new Color(.72f,.43f,.35f),volcano*.65f);
            RenderSettings.ambientSkyColor=Color.Lerp(RenderSettings.ambientSkyColor,Color.Lerp(new Color(.23f,.14f,.16f),new Color(.34f,.24f,.24f),day),volcano);
            RenderSettings.ambientEquatorColor=Color.Lerp(RenderSettings.ambientEquatorColor,new Color(.24f,.13f,.095f),volcano);
            RenderSettings.ambientGroundColor=Color.Lerp(RenderSettings.ambientGroundColor,new Color(.13f,.06f,.04f),volcano);
            // Ash colour for fog and horizon, darker at night and dull red by day.
            var ash=Color.Lerp(new Color(.025f,.012f,.02f),new Color(.16f,.075f,.065f),day);
            cozy.fogColor1=Color.Lerp(cozy.fogColor1,ash,volcano);cozy.fogColor2=Color.Lerp(cozy.fogColor2,ash,volcano);cozy.fogColor3=Color.Lerp(cozy.fogColor3,ash,volcano);cozy.fogColor4=Color.Lerp(cozy.fogColor4,ash,volcano);cozy.fogColor5=Color.Lerp(cozy.fogColor5,ash,volcano);cozy.heightFogColor=Color.Lerp(cozy.heightFogColor,ash,volcano);
            cozy.skyZenithColor=Color.Lerp(cozy.skyZenithColor,new Color(.035f,.019f,.028f),volcano*.85f);cozy.skyHorizonColor=Color.Lerp(cozy.skyHorizonColor,ash,volcano*.85f);
            // Near the volcano, fog becomes thinner and its base rises to 190.
            cozy.fogDensityMultiplier=Mathf.Lerp(cozy.fogDensityMultiplier,.009f,volcano);cozy.heightFogIntensity=Mathf.Lerp(cozy.heightFogIntensity,.06f,volcano);cozy.fogBase=Mathf.Lerp(cozy.fogBase,190,volcano);cozy.heightFogDistance=Mathf.Lerp(cozy.heightFogDistance,210,volcano);
            // Lava lights turn on once the weight passes 0.01. They flicker around 1800 with a
            // per-light phase taken from x, and are 30% brighter at night than at full day.
            foreach(var light in lavaLights){light.enabled=volcano>.01f;light.intensity=(1800+80*Mathf.Sin(Time.time*2.8f+light.transform.position.x))*(.7f+.3f*(1-day));}
        }
        public bool OceanVisitActive { get; private set; }
        public bool OceanNavigationBusy { get; private set; }

        /// <summary>
        /// The boat button is enabled only with an ocean helper, an active god mode that is not
        /// returning, and no pending navigation. The return button also needs an active visit. The
        /// caller's GUI.enabled is restored afterwards.
        /// </summary>
        void DrawOceanNavigation()
        {
            bool enabled=GUI.enabled;var g=RegionGodMode.Current;
            GUI.enabled=enabled&&ocean&&g&&!OceanNavigationBusy&&!g.Returning;
            GUILayout.BeginHorizontal();
            if(GUILayout.Button(OceanNavigationBusy?"Loading boat view…":"Go to ocean boat"))GoToOceanBoat();
            GUI.enabled=GUI.enabled&&OceanVisitActive;
            if(GUILayout.Button("Return to previous view"))StartCoroutine(ReturnFromOceanBoat());
            GUILayout.EndHorizontal();GUI.enabled=enabled;
        }
        /// <summary>
        /// Starts a visit only when ready, not busy, and god mode exists and is not returning.
        /// </summary>
        public void GoToOceanBoat()
        {
            var god=RegionGodMode.Current;
            if(!Ready||!ocean||!god||god.Returning||OceanNavigationBusy)return;
            StartCoroutine(VisitOceanBoat());
        }
        /// <summary>
        /// Moves the god-mode camera to look at the demonstration boat. The earlier camera, speed
        /// and god-mode state are saved only when no visit is active, so repeated visits still
        /// return to the first view. If god mode cannot be entered, or is left while the world
        /// loads, the visit ends without becoming active. The try/finally clears the busy flag on
        /// every exit.
        /// </summary>
        IEnumerator VisitOceanBoat()
        {
            OceanNavigationBusy=true;var god=RegionGodMode.Current;var eye=controls.cameraControl.transform;
            try {
                if(!OceanVisitActive){oceanPriorGod=god.God;oceanPriorEye=eye.position;oceanPriorRotation=eye.rotation;oceanPriorSpeed=god.speed;}
                ocean.SetBoatPreview(true);if(!god.God)god.Enter();if(!god.God)yield break;
                // God-mode speed is set to 20, and one frame passes before the camera is placed.
                god.SetSpeed(20);yield return null;
                var look=Quaternion.LookRotation(new Vector3(-10,-6.3f,-12));
                // The camera sits 10, 7, 12 units from the boat and looks back along the opposite
                // offset.
                SetOceanCamera(ocean.preview.transform.position+new Vector3(10,7,12),look);
                yield return controls.world.PrepareAt(ocean.preview.transform.position);
                if(!god.God)yield break;
                // The boat may have moved while the world loaded, so the camera is placed again
                // from its current position. That position is stored as the reference for
                // following.
                var now=ocean.preview.transform.position;SetOceanCamera(now+new Vector3(10,7,12),look);oceanLastBoat=now;OceanVisitActive=true;
            }finally{OceanNavigationBusy=false;}
        }
        /// <summary>
        /// God mode receives the yaw and pitch differences from the current view, and only then is
        /// the position set directly.
        /// </summary>
        void SetOceanCamera(Vector3 position,Quaternion rotation)
        {
            var eye=controls.cameraControl.transform;var euler=rotation.eulerAngles;
            RegionGodMode.Current.Look(Mathf.DeltaAngle(eye.eulerAngles.y,euler.y),Mathf.DeltaAngle(eye.eulerAngles.x,euler.x));eye.position=position;
        }
        /// <summary>
        /// During a visit, the camera moves by the boat's horizontal movement since the last frame.
        /// Leaving or returning from god mode ends the visit; a hidden or missing boat pauses
        /// following.
        /// </summary>
        void UpdateOceanNavigation()
        {
            if(!OceanVisitActive||OceanNavigationBusy)return;var god=RegionGodMode.Current;
            if(!god||!god.God||god.Returning){OceanVisitActive=false;return;}
            if(!ocean||!ocean.preview||!ocean.preview.gameObject.activeInHierarchy)return;
            var now=ocean.preview.transform.position;var delta=now-oceanLastBoat;delta.y=0;
            controls.cameraControl.transform.position+=delta;oceanLastBoat=now;
        }
        /// <summary>
        /// Restores the saved speed. If god mode was already on before the visit, the camera goes
        /// back to the saved view: it is placed once before the world loads around it and once
        /// after. Otherwise god mode returns to the player. The busy flag blocks new navigation
        /// until this finishes.
        /// </summary>
        IEnumerator ReturnFromOceanBoat()
        {
            if(!OceanVisitActive)yield break;if(OceanNavigationBusy)yield break;OceanNavigationBusy=true;OceanVisitActive=false;var god=RegionGodMode.Current;
            try {
                god.SetSpeed(oceanPriorSpeed);
                if(oceanPriorGod&&god.God) {
                    SetOceanCamera(oceanPriorEye,oceanPriorRotation);
                    yield return controls.world.PrepareAt(oceanPriorEye);
                    SetOceanCamera(oceanPriorEye,oceanPriorRotation);
                }
                else if(god.God)yield return god.ReturnToPlayer();
            }finally{OceanNavigationBusy=false;}
        }


        public StylizedWater3.UnderwaterRendering.UnderwaterResources CoastalResources { get; private set; }
        const string Runeward="RUNEWARD/Underwater coast/";
        /// <summary>
        /// Gives every water feature in the study pipeline's renderer copies an underwater resource
        /// set using the coastal shaders, drawn after opaques. It needs the cloned pipeline to
        /// exist and throws when either shader cannot be found.
        /// </summary>
        public void ConfigureCoastalUnderwater()
        {
            CoastalResources=Own(Instantiate(SharedAssetLibrary.Load<UnderwaterResources>("Assets/Stylized Water 3/Runtime/Underwater/UnderwaterResources.asset")));
            CoastalResources.underwaterShader=Shader.Find(Runeward+"Shading");
            CoastalResources.waterlineShader=Shader.Find(Runeward+"Waterline");
            if(!CoastalResources.underwaterShader || !CoastalResources.waterlineShader)
                throw new InvalidOperationException("Coastal underwater shaders are not ready.");
            foreach(var data in (ScriptableRendererData[])typeof(UniversalRenderPipelineAsset).GetField("m_RendererDataList",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(pipeline))
                foreach(var feature in data.rendererFeatures)if(feature is StylizedWaterRenderFeature water){
                    water.underwaterResources=CoastalResources;
                    water.underwaterRenderingSettings=new StylizedWaterRenderFeature.UnderwaterRenderingSettings{enable=true,ignoreSceneView=true,renderMethod=StylizedWaterRenderFeature.UnderwaterRenderingSettings.RenderMethod.AfterOpaques};
                }
        }

        /// <summary>
        /// Fir branch fog repair, used only in a shared world. Original renderer materials are kept
        /// per renderer so they can be restored.
        /// </summary>
        bool firFogInitialized; AssetBundle firFogBundle; Shader firFogShader;
        readonly Dictionary<Material,Material> firFogCopies=new(); readonly Dictionary<Renderer,Material[]> firFogOriginals=new();
        /// <summary>
        /// Runs at most once, and only in a shared world. The flag is set before loading, so a
        /// missing or unsupported shader is logged once and never retried. When the shader is
        /// ready, the scene load hooks are added and every scene already loaded is processed.
        /// </summary>
        void EnsureSharedFirFog()
        {
            if(firFogInitialized||!SharedWorld)return;firFogInitialized=true;
            string path=Path.Combine(Application.streamingAssetsPath,"valdevik-fir-fog-v31");
            if(File.Exists(path)){
                firFogBundle=AssetBundle.LoadFromFile(path);
                if(firFogBundle)firFogShader=firFogBundle.LoadAsset<Shader>("Assets/LorbeVia/SaltrockRegion/v07/MistControl/v31/Shaders/FirBranchesFog.shadergraph");
            }
            if(!firFogShader||!firFogShader.isSupported){Debug.LogError("The Valdevik foliage update is incomplete. Reapply the client patch.");return;}
            SceneManager.sceneLoaded+=FixFirScene;SceneManager.sceneUnloaded+=ForgetFirScene;
            for(int i=0;i<SceneManager.sceneCount;i++)FixFirScene(SceneManager.GetSceneAt(i),LoadSceneMode.Additive);
        }
        /// <summary>
        /// Replaces fir branch materials, matched by exact name or by the "M_SummerFirBranches ("
        /// prefix, with one shared copy per source material. The copy uses the bundle shader, is
        /// forced to opaque cutout with depth writes, and is queued at 2450. Each renderer is
        /// handled once. Its array is cloned only when a match is found, and the original array is
        /// kept for restore.
        /// </summary>
        void FixFirScene(Scene scene,LoadSceneMode mode)
        {
            if(!scene.IsValid()||!scene.isLoaded||!firFogShader)return;
            foreach(var root in scene.GetRootGameObjects())foreach(var renderer in root.GetComponentsInChildren<Renderer>(true)) {
                if(firFogOriginals.ContainsKey(renderer))continue;
                var materials=renderer.sharedMaterials;Material[] changed=null;
                for(int i=0;i<materials.Length;i++){var m=materials[i];if(!m||(m.name!="M_SummerFirBranches"&&!m.name.StartsWith("M_SummerFirBranches (",StringComparison.Ordinal)))continue;
                    if(!firFogCopies.TryGetValue(m,out var copy)){
                        copy=Own(new Material(m));copy.name=m.name+" · fog depth repair";copy.shader=firFogShader;copy.renderQueue=2450;
                        copy.SetOverrideTag("RenderType","TransparentCutout");if(copy.HasProperty("_Surface"))copy.SetFloat("_Surface",0);if(copy.HasProperty("_SurfaceType"))copy.SetFloat("_SurfaceType",0);if(copy.HasProperty("_ZWrite"))copy.SetFloat("_ZWrite",1);copy.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
                        firFogCopies.Add(m,copy);
                    }
                    changed??=(Material[])materials.Clone();changed[i]=copy;
                }
                if(changed!=null){firFogOriginals.Add(renderer,materials);renderer.sharedMaterials=changed;}
            }
        }
        /// <summary>
        /// Removed renderers are collected first because the dictionary cannot change while it is
        /// being enumerated. Destroyed renderers are dropped as well as those in the unloaded
        /// scene.
        /// </summary>
        void ForgetFirScene(Scene scene)
        {
            var removed=new List<Renderer>();
            foreach(var item in firFogOriginals)if(!item.Key||item.Key.gameObject.scene==scene)removed.Add(item.Key);
            foreach(var item in removed)firFogOriginals.Remove(item);
        }
        /// <summary>
        /// Unhooks the scene events, puts back the original arrays on living renderers, clears both
        /// maps and unloads the bundle with false, which keeps assets already loaded from it.
        /// </summary>
        void RestoreSharedFirFog()
        {
            SceneManager.sceneLoaded-=FixFirScene;SceneManager.sceneUnloaded-=ForgetFirScene;
            foreach(var item in firFogOriginals)if(item.Key)item.Key.sharedMaterials=item.Value;
            firFogOriginals.Clear();firFogCopies.Clear();
            if(firFogBundle)firFogBundle.Unload(false);
        }

        public bool SharedWorld=>RealmV1.SaltrockRealm.Shared&&RealmV1.SaltrockRealm.Shared.SharedWorld;
        /// <summary>
        /// NaN never equals any value, so the first shared update always applies the weather.
        /// mistObserved starts at -1 so the first shared panel draw takes the server's mist value.
        /// </summary>
        double sharedWeatherStart=double.NaN;float mistDraft=1,mistObserved=-1;
        /// <summary>
        /// Applies the realm's shared state. The hour is baseHour plus elapsed server time as a
        /// fraction of dayMs times 24: with baseHour 10 and half a day elapsed, the hour is 22.
        /// Weather is reset only when the index or its start time changes, so a running crossfade
        /// is not restarted every update.
        /// </summary>
        public void ApplySharedEnvironment(RealmV1.SaltrockRealm realm)
        {
            var e=realm.Environment;if(e==null||!Ready)return;
            // Shared mode always runs the study look, without the local cycle or storm swell.
            if(Original)SetOriginal(false);cycle=false;ocean.storm=false;
            EnsureSharedFirFog();mist=Mathf.Clamp(e.mist,0,1.7f);
            hour=Mathf.Repeat(e.baseHour+(float)((realm.ServerNow-e.epoch)/e.dayMs*24),24);
            if(weather!=e.weather||sharedWeatherStart!=e.weatherStart){
                weather=Mathf.Clamp(e.weather,0,3);sharedWeatherStart=e.weatherStart;weatherAir.ResetWeather();
                var eco=atmosphereWeather.ecosystem;eco.currentWeather=eco.weatherChangeCheck=weatherProfiles[weather];
            }
            events.ApplySharedEvent(e.@event,realm.ServerNow);
        }
        /// <summary>
        /// Every control here sends a realm command, and only operators can use them. The mist
        /// slider is a local draft that is replaced only when the server's mist value changes, so
        /// dragging is not overwritten while the value stays the same.
        /// </summary>
        void DrawSharedControls()
        {
            var realm=RealmV1.SaltrockRealm.Shared;var e=realm.Environment;
            GUILayout.Label("SHARED SALTROCK · "+Mathf.FloorToInt(hour).ToString("00")+":"+Mathf.FloorToInt((hour%1)*60).ToString("00"));
            GUILayout.Label("World time, storms and hazards are shared by every player.");
            bool enabled=GUI.enabled;GUI.enabled=enabled&&e.@operator;
            GUILayout.BeginHorizontal();
            var names=new[]{"Clear","Cloudy","Rain","Snow"};
            for(int i=0;i<names.Length;i++)if(GUILayout.Button(names[i]))realm.Command("world-weather",("weather",i));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            foreach(var preset in new[]{("Dawn",6.3f),("Day",14f),("Dusk",18f),("Night",0f)})if(GUILayout.Button(preset.Item1))realm.Command("world-time",("hour",preset.Item2));
            GUILayout.EndHorizontal();
            if(!Mathf.Approximately(mistObserved,e.mist)){mistObserved=e.mist;mistDraft=e.mist;}
            GUILayout.Label("Shared airborne mist · "+Mathf.RoundToInt(mistDraft*100)+"%");
            mistDraft=GUILayout.HorizontalSlider(mistDraft,0,1.7f);
            GUILayout.BeginHorizontal();
            if(GUILayout.Button("Apply mist"))realm.Command("world-mist",("mist",mistDraft));
            if(GUILayout.Button("Clear mist"))realm.Command("world-mist",("mist",0f));
            if(GUILayout.Button("Default"))realm.Command("world-mist",("mist",1f));
            GUILayout.EndHorizontal();GUILayout.Label("Applies to everyone. Event danger and snowfall remain active.");
            events.DrawControls();GUI.enabled=enabled;
            if(!e.@operator)GUILayout.Label("Playtest operators control the shared weather.");
            if(weatherAir)GUILayout.Label(weatherAir.Description);
        }
        /// <summary>
        /// Shape of the JSON written by Diagnostics.
        /// </summary>
        [Serializable] class Diagnostic{public bool ready,original;public float hour,clock,weatherWeight,daylight;public string weather,failure;public int particles,lamps;public string[] errors;public RenderState baseline;public LightState[] directionalLights;}
    }
}
