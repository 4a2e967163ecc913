/*
 * Drives a camera-following weather layer for the owning study. After Initialize builds the
 * particle emitters, materials, audio sources, lightning light and bolt line, LateUpdate turns the
 * study's weather selection and elapsed weather time into severity, rain, snow and wind values. It
 * then feeds those values into emission rates, particle velocities, the study.cozy fog, sky and
 * cloud settings, and audio volumes. The clock and the lightning come either from the shared
 * realm's server time and strokes or from local timers, depending on study.SharedWorld. Slower
 * helpers run on their own timers, and objects created through Own are destroyed with the
 * component.
 */
using System.Collections.Generic; using System.Linq; using MeldeMex.LorbeVia.RegionV7.RealmV1;
using System; using UnityEngine;
namespace MeldeMex.LorbeVia.RegionV7.LightingV1 {
/// <summary>
/// The high execution order makes this LateUpdate run after scripts with a lower order, so its fog
/// and sky values are written later in the frame.
/// </summary>
[DefaultExecutionOrder(20010)] public sealed class WeatherAtmosphere : MonoBehaviour {
 public LightingWeatherStudy study; readonly List<UnityEngine.Object> owned=new(); UnityEngine.MaterialPropertyBlock block;
 /// <summary>
 /// When TestAge is zero or more and the world is not shared, it pins WeatherAge to that value
 /// instead of letting it accumulate.
 /// </summary>
 public float WeatherAge{get;private set;} public float TestAge=-1f; public float Severity{get;private set;} public float Rain{get;private set;} public float Snow{get;private set;} public float Shelter{get;private set;} public float WindStrength{get;private set;} public Vector3 Wind{get;private set;} public bool Ready{get;private set;}
 public int LightningCount{get;private set;} public int RainCount=>rain?rain.particleCount:0; public int SnowCount=>snow?snow.particleCount:0;
 /// <summary>
 /// Worked example: with Rain=1, Snow=0 and Blizzard=0, Lerp(650,75,0.68) gives about 259 m. With a
 /// full blizzard and no shelter, the result drops to 9 m.
 /// </summary>
 public int MistCount=>mist.Sum(p=>p?p.particleCount:0); public float VisibilityMetres=>Mathf.Lerp(Mathf.Lerp(650f,75f,Mathf.Max(Snow,Rain*.68f)),9f,Blizzard*(1-Shelter*.85f));
 readonly List<ParticleSystem> mist=new(),smoke=new();
 ParticleSystem rain,snow,splash,ripples,ash,blowingSnow; Material mistMaterial,snowMaterial,rainMaterial,smokeMaterial;
 AudioSource rainAudio,windAudio,thunderAudio; Light lightning; LineRenderer bolt; Camera camera;
 readonly Dictionary<Renderer,MaterialPropertyBlock> originalBlocks=new(); readonly List<Renderer> wetRenderers=new(); bool wasActive; Vector3 lightningPlace;
 /// <summary>
 /// The next* fields are Time.time deadlines for throttled work. The cell is seeded with
 /// int.MaxValue so that the first PlaceMist call always repositions the patches.
 /// </summary>
 int selected=-1; float nextLightning=99999,nextCells,nextShelter,nextWet,nextContacts,thunderAt=-1,flash,wetness; Vector2Int cell=new(int.MaxValue,int.MaxValue);
 /// <summary>
 /// Blizzard and TornadoStorm are set from outside and mostly act as Lerp weights, so values above
 /// 1 behave like 1 there. TornadoStorm also raises Severity and is compared against thresholds in
 /// Thunder.
 /// </summary>
 public float Blizzard; public float TornadoStorm; float tornadoLightningAt;
 /// <summary>
 /// Delays the first tornado-driven strike by 8 s. Thunder then reschedules it every 5–9 s while
 /// TornadoStorm stays above 0.72.
 /// </summary>
 public void BeginTornadoStorm() { tornadoLightningAt=Time.time+8f; }
 /// <summary>
 /// Worked example: weather 2 at Severity 0.5 and age 41.6 s reads "Rain · building · 42 s". Any
 /// weather below 2 gives the fixed mist text.
 /// </summary>
 public string Description=>study.weather<2?"Local mist · wind and clouds":(study.weather==3?"Snow":"Rain")+" · "+(Severity<.3f?"light":Severity<.75f?"building":study.weather==3?"heavy snowfall":"thunderstorm")+" · "+Mathf.RoundToInt(WeatherAge)+" s";
 readonly RaycastHit[] hits=new RaycastHit[48];
 Texture LoadTexture(string path){ return SharedAssetLibrary.Load<Texture>(path); }
 AudioClip LoadAudio(string path){ return SharedAssetLibrary.Load<AudioClip>(path); }
 /// <summary>
 /// Records every created material and texture so that OnDestroy can destroy them.
 /// </summary>
 T Own<T>(T obj) where T:UnityEngine.Object { owned.Add(obj); return obj; }
 /// <summary>
 /// Must run before LateUpdate does anything, because Ready stays false until the end. It throws if
 /// the shader or either texture cannot be loaded.
 /// </summary>
 public void Initialize(LightingWeatherStudy owner) {
  block=new MaterialPropertyBlock(); study=owner; camera=study.controls.cameraControl.GetComponent<Camera>();
  var shader=Shader.Find("RUNEWARD/Weather/Airborne mist and precipitation"); if(!shader||!shader.isSupported) throw new InvalidOperationException("Airborne weather shader unavailable");
  var streak=LoadTexture("Assets/Elsalio/ElsalioStudio/SharedResources/Textures/ParticleEffects/T_SmokeSubUV_8X8.TGA");
  var flake=LoadTexture("Assets/Quaranix Studio/HSFiles/Textures/Snowflakes1.psd");
  if(!streak||!flake) throw new InvalidOperationException("Purchased fog or snow texture unavailable");
  mistMaterial=Material(shader,streak,new(.88f,.94f,1,1),2.5f,2f,.35f); smokeMaterial=Material(shader,streak,new(.27f,.25f,.27f,1),4f,2f,.55f);
  // Rain uses a generated radial-falloff texture instead of a loaded one.
  snowMaterial=Material(shader,flake,Color.white,.7f,.6f,.25f); rainMaterial=Material(shader,Radial(),new(.72f,.83f,.9f,1),.30f,.4f,.3f);
  // Drifting terrain-hugging mist: many overlapping veils occupy the landscape around the play camera.
  for(int i=0;i<12;i++){var p=Particle("Drifting terrain mist "+i,mistMaterial,130,18,0,18);var main=p.main;main.startLifetime=new ParticleSystem.MinMaxCurve(16,25);main.startSize3D=true;main.startSizeX=new ParticleSystem.MinMaxCurve(20,34);main.startSizeY=new ParticleSystem.MinMaxCurve(5,10);main.startSizeZ=1;main.startRotation=new ParticleSystem.MinMaxCurve(-.12f, .12f);Box(p,new Vector3(30,4,30));Sheet(p,8,true);Fade(p,.24f);Noise(p,.25f,.11f);mist.Add(p);}
  // Stretch mode lengthens each drop along its velocity, which draws rain as streaks. Collide
  // kills a drop on its first hit.
  rain=Particle("Wind-driven rain",rainMaterial,3400,2.1f,0,.055f);Box(rain,new Vector3(38,2,38));Fade(rain,.48f);var rainRenderer=rain.GetComponent<ParticleSystemRenderer>();rainRenderer.renderMode=ParticleSystemRenderMode.Stretch;rainRenderer.velocityScale=.045f;rainRenderer.lengthScale=2;Collide(rain);
  // Sheet without animation picks one random tile of the 2x2 sheet per flake.
  snow=Particle("Quaranix snow · layered snowfall",snowMaterial,8000,10,0,.14f);Box(snow,new Vector3(48,10,48));Sheet(snow,2,false);var snowMain=snow.main;snowMain.startSize=new ParticleSystem.MinMaxCurve(.055f, .19f);snowMain.startRotation=new ParticleSystem.MinMaxCurve(0,6.28f);Fade(snow,.75f);Noise(snow,1.2f,.24f);Collide(snow);
  // A zero box disables the shape module, because splashes are only emitted at explicit positions
  // by SurfaceContacts.
  splash=Particle("Rain surface splashes",rainMaterial,320,.25f,1.1f,.1f);Box(splash,Vector3.zero);var splashMain=splash.main;splashMain.gravityModifier=1;Fade(splash,.5f);
  // Rings are laid flat, and sizeOverLifetime grows each ring from 10% to full size.
  ripples=Particle("Rain rings on exposed water",Material(shader,Ring(),new(.72f,.82f,.87f,1),.2f,0,.4f),170,.9f,0,.5f);Box(ripples,Vector3.zero);ripples.GetComponent<ParticleSystemRenderer>().renderMode=ParticleSystemRenderMode.HorizontalBillboard;Fade(ripples,.38f);var rr=ripples.sizeOverLifetime;rr.enabled=true;rr.size=new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,.1f,1,1));
  blowingSnow=Particle("Blizzard airborne whiteout",mistMaterial,180,4,0,13);Box(blowingSnow,new Vector3(26,14,30));Sheet(blowingSnow,8,true);Fade(blowingSnow,.5f);Noise(blowingSnow,.8f,.16f);var bm=blowingSnow.main;bm.startSize3D=true;bm.startSizeX=new ParticleSystem.MinMaxCurve(12,22);bm.startSizeY=new ParticleSystem.MinMaxCurve(9,16);bm.startSizeZ=1;
  ash=Particle("Volcanic airborne ash",rainMaterial,300,8,0,.07f);Box(ash,new Vector3(32,8,32));Fade(ash,.5f);Noise(ash,.65f,.1f);
  // Each plume is raised to at least 3 m above the terrain height at its fixed position.
  foreach(var s in new[]{new Vector3(-1690,310,-1740),new Vector3(-1670,285,-1665),new Vector3(-1760,220,-1615)}){var p=Particle("Volcanic smoke plume",smokeMaterial,100,18,1.1f,15);p.transform.position=new Vector3(s.x,Mathf.Max(s.y,RegionLayout.Height(s.x,s.z)+3),s.z);Box(p,new Vector3(12,2,12));Sheet(p,8,true);Fade(p,.22f);Noise(p,.5f,.09f);smoke.Add(p);}
  // Looping clips start playing silently at once. Only their volume changes afterwards, while
  // thunder is played on demand.
  rainAudio=Audio("Rain ambience",LoadAudio("Packages/com.distantlands.cozy.core/Content/Art/Audio/mixkit-light-rain-loop-1253.wav"),true);windAudio=Audio("Wind ambience",LoadAudio("Assets/Vefects/Wind VFX URP/SFX/SFX_Vefects_Wind_VFX_Wind_Environmental_Loop_01.wav"),true);thunderAudio=Audio("Thunder after lightning",LoadAudio("Packages/com.distantlands.cozy.core/Content/Art/Audio/mixkit-thunder-rumble-during-a-storm-2395.wav"),false);
  var light=new GameObject("Weather lightning illumination");light.transform.SetParent(transform);lightning=light.AddComponent<Light>();lightning.type=LightType.Directional;lightning.color=new Color(.76f, .85f,1);lightning.intensity=0;lightning.shadows=LightShadows.None;lightning.enabled=false;
  // The bolt keeps 11 points that TriggerLightning and SharedThunder rewrite. Its tint exceeds 1
  // so the line renders brighter than white.
  var bolts=new GameObject("Distant storm lightning");bolts.transform.SetParent(transform);bolts.layer=29;bolt=bolts.AddComponent<LineRenderer>();bolt.useWorldSpace=true;bolt.positionCount=11;bolt.widthMultiplier=.25f;bolt.sharedMaterial=Material(shader,Texture2D.whiteTexture,new Color(2.2f,2.5f,3,1),.1f,0,0);bolt.enabled=false;
  Ready=true;
 }
 Material Material(Shader shader,Texture texture,Color tint,float soft,float cameraFade,float light){var material=Own(new Material(shader));material.SetTexture("_BaseMap",texture);material.SetColor("_Tint",tint);material.SetFloat("_SoftDistance",soft);material.SetFloat("_CameraFade",cameraFade);material.SetFloat("_LightResponse",light);return material;}
 /// <summary>
 /// Alpha is (1-r)² with r the normalised distance from the pixel centre, so it is 1 at the middle
 /// and 0 at the edge and corners.
 /// </summary>
 Texture2D Radial(){var c=Own(new Texture2D(64,64,TextureFormat.RGBA32,false));var pixels=new Color[4096];for(int y=0;y<64;y++)for(int x=0;x<64;x++){float r=new Vector2((x-31.5f)/31.5f,(y-31.5f)/31.5f).magnitude;pixels[y*64+x]=new Color(1,1,1,Mathf.Pow(Mathf.Clamp01(1-r),2));}c.SetPixels(pixels);c.Apply();c.wrapMode=TextureWrapMode.Clamp;return c;}
 /// <summary>
 /// Alpha peaks at r=0.7 and falls linearly to 0 at r=0.59 and r=0.81, producing a thin ring.
 /// </summary>
 Texture2D Ring(){var c=Own(new Texture2D(64,64,TextureFormat.RGBA32,false));var pixels=new Color[4096];for(int y=0;y<64;y++)for(int x=0;x<64;x++){float r=new Vector2((x-31.5f)/31.5f,(y-31.5f)/31.5f).magnitude;pixels[y*64+x]=new Color(1,1,1,Mathf.Clamp01(1-Mathf.Abs(r-.7f)/.11f));}c.SetPixels(pixels);c.Apply();c.wrapMode=TextureWrapMode.Clamp;return c;}
 /// <summary>
 /// The new system is stopped and cleared before it is configured, then played with a zero emission
 /// rate. Nothing appears until Rate sets a value.
 /// </summary>
 ParticleSystem Particle(string name,Material material,int cap,float life,float speed,float size){var go=new GameObject(name);go.transform.SetParent(transform);go.layer=29;var p=go.AddComponent<ParticleSystem>();p.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
  var main=p.main;main.loop=true;main.playOnAwake=false;main.simulationSpace=ParticleSystemSimulationSpace.World;main.maxParticles=cap;main.startLifetime=life;main.startSpeed=speed;main.startSize=size;main.cullingMode=ParticleSystemCullingMode.Automatic;
  var emission=p.emission;emission.rateOverTime=0;
  var renderer=p.GetComponent<ParticleSystemRenderer>();renderer.sharedMaterial=material;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;renderer.sortMode=ParticleSystemSortMode.Distance;renderer.maxParticleSize=1;renderer.minParticleSize=0;p.Play();return p;}
 /// <summary>
 /// With animate set, the frame runs from first to last tile over each particle's life. Otherwise a
 /// random constant between 0 and 1 picks a fixed tile.
 /// </summary>
 void Sheet(ParticleSystem p,int tiles,bool animate){var s=p.textureSheetAnimation;s.enabled=true;s.numTilesX=s.numTilesY=tiles;s.mode=ParticleSystemAnimationMode.Grid;s.frameOverTime=animate?new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,0,1,1)):new ParticleSystem.MinMaxCurve(0,1);s.cycleCount=1;}
 void Box(ParticleSystem p,Vector3 size){var shape=p.shape;shape.enabled=size.sqrMagnitude>0;shape.shapeType=ParticleSystemShapeType.Box;shape.scale=size;}
 /// <summary>
 /// Alpha is 0 at birth, reaches the given value by 20% of the lifetime, holds it until 70%, and
 /// then fades to 0.
 /// </summary>
 void Fade(ParticleSystem p,float alpha){var g=new Gradient();g.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},new[]{new GradientAlphaKey(0,0),new GradientAlphaKey(alpha,.2f),new GradientAlphaKey(alpha,.7f),new GradientAlphaKey(0,1)});var c=p.colorOverLifetime;c.enabled=true;c.color=g;}
 void Noise(ParticleSystem p,float strength,float frequency){var n=p.noise;n.enabled=true;n.strength=strength;n.frequency=frequency;n.scrollSpeed=.1f;n.quality=ParticleSystemNoiseQuality.Low;n.damping=true;}
 /// <summary>
 /// lifetimeLoss=1 removes a particle on its first contact. Only layer 29 static colliders are
 /// tested.
 /// </summary>
 void Collide(ParticleSystem p){var c=p.collision;c.enabled=true;c.type=ParticleSystemCollisionType.World;c.mode=ParticleSystemCollisionMode.Collision3D;c.quality=ParticleSystemCollisionQuality.Medium;c.collidesWith=1<<29;c.enableDynamicColliders=false;c.maxCollisionShapes=100;c.lifetimeLoss=1;c.radiusScale=.1f;}
 AudioSource Audio(string name,AudioClip clip,bool loop){var go=new GameObject(name);go.transform.SetParent(transform);var source=go.AddComponent<AudioSource>();source.clip=clip;source.loop=loop;source.playOnAwake=false;source.spatialBlend=0;source.volume=0;if(clip&&loop)source.Play();return source;}
 /// <summary>
 /// Also pushes the next ordinary lightning 65 s out. By then Severity is already past the 0.72
 /// strike threshold, which it crosses near 39 s.
 /// </summary>
 public void ResetWeather(){WeatherAge=0;Severity=0;TestAge=-1;nextLightning=Time.time+65;}
 /// <summary>
 /// Deactivation clears all child particles, zeroes the weather values, silences the audio, cancels
 /// pending thunder and restores the saved property blocks on wet renderers.
 /// </summary>
 public void SetActive(bool active){foreach(var p in GetComponentsInChildren<ParticleSystem>())if(active)p.Play();else p.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);if(!active){Snow=Severity=Rain=0;flash=0;lightning.enabled=bolt.enabled=false;rainAudio.volume=windAudio.volume=0;thunderAudio.Stop();thunderAt=-1;RestoreWet();}wasActive=active;}
 /// <summary>
 /// study.Original disables the whole layer. A change in study.weather restarts the weather clock.
 /// </summary>
 void LateUpdate(){if(!Ready)return; if(study.Original){if(wasActive)SetActive(false);return;} if(!wasActive)SetActive(true); if(selected!=study.weather){selected=study.weather;ResetWeather();}
  // In a shared world the age is the server time since the weather started, converted from
  // milliseconds and clamped at 0. Otherwise it uses the pinned TestAge or accumulates unscaled
  // time.
  WeatherAge=study.SharedWorld?(float)Math.Max(0,(SaltrockRealm.Shared.ServerNow-SaltrockRealm.Shared.Environment.weatherStart)/1000.0):TestAge>=0?TestAge:WeatherAge+Time.unscaledDeltaTime;
  // SmoothStep over the first 60 s. For example, at 30 s Severity is 0.5, and from 60 s onward it
  // is 1.
  Severity=study.weather>=2?Mathf.SmoothStep(0,1,Mathf.Clamp01(WeatherAge/60)):0;
  Severity=Mathf.Max(Severity,TornadoStorm);
  // The target starts at 0.12 and reaches 1 at full severity. Locally, rain and snow ease toward
  // it at 0.2 per second, while in a shared world they take the target directly.
  float target=study.weather>=2?Mathf.Lerp(.12f,1,Severity):0;Rain=study.SharedWorld?(study.weather==2?target:0):Mathf.MoveTowards(Rain,study.weather==2?target:0,Time.unscaledDeltaTime/5);Snow=study.SharedWorld?(study.weather==3?target:0):Mathf.MoveTowards(Snow,study.weather==3?target:0,Time.unscaledDeltaTime/5);
  // Example: with WindStrength=1 and no blizzard the base speed is 9 m/s. A slow sine then scales
  // it between 83% and 100%.
  WindStrength=Mathf.Lerp(.12f,1,Mathf.Max(Rain,Snow));Wind=new Vector3(.83f,0,.55f)*(Mathf.Lerp(Mathf.Lerp(.5f,9f,WindStrength),24f,Blizzard)*(.83f+.17f*Mathf.Sin(SaltrockRealm.WaterSeconds*.37f)));
  // Shelter is binary and refreshed every 0.25 s, so a roof cuts emission and audio at once.
  if(Time.time>nextShelter){nextShelter=Time.time+.25f;Shelter=RoofAbove(camera.transform.position)?1:0;}
  // The whiteout volume stays 15 m ahead of the camera's horizontal facing. In a shared world
  // study.mist also scales both the mist tint alpha and the blizzard rate.
  var coverage=blowingSnow.transform;Vector3 direction=Vector3.ProjectOnPlane(camera.transform.forward,Vector3.up);coverage.position=camera.transform.position+direction.normalized*15+Vector3.up*2;float mistScale=study.SharedWorld?study.mist:1;mistMaterial.SetColor("_Tint",new Color(.88f,.94f,1,Mathf.Clamp01(mistScale)));Rate(blowingSnow,Blizzard*42*(1-Shelter)*mistScale);Velocity(blowingSnow,Wind*.4f);
  // The emitters stay near the player rather than being carried away by weather velocity;
  // each medium disperses through its own world velocity.
  rain.transform.position=camera.transform.position+Vector3.up*15-Wind*0.7f;snow.transform.position=camera.transform.position+Vector3.up*11-Wind*1.8f;ash.transform.position=camera.transform.position+Vector3.up*6;
  // Example: Rain=0.5 gives Lerp(140,1500,0.5)*0.5 = 410 drops per second, and Rain=1 gives 1500.
  // Blizzard lifts the snow rate toward 1400.
  Rate(rain,Mathf.Lerp(140,1500,Rain)*Rain*(1-Shelter));Velocity(rain,Wind+Vector3.down*Mathf.Lerp(17,25,Rain));Rate(snow,Mathf.Lerp(Mathf.Lerp(90,480,Snow)*Snow,1400,Blizzard)*(1-Shelter));Velocity(snow,Wind*.55f+Vector3.down*Mathf.Lerp(1.1f,2.8f,Snow));Rate(ash,study.VolcanicWeight*16*(1-Shelter));Velocity(ash,Wind*.25f+Vector3.down*.25f);
  foreach(var plume in smoke){Rate(plume,study.VolcanicWeight*4);Velocity(plume,Wind*.12f+Vector3.up*1.5f);} if(Time.time>nextCells){nextCells=Time.time+1;PlaceMist();}
  // Perlin noise at each patch's position varies density between cells, and volcanic weight
  // suppresses mist by up to 85%.
  foreach(var patch in mist){float noise=(.5f+Mathf.PerlinNoise(patch.transform.position.x*.010f,patch.transform.position.z*.010f))*study.mist,warming=1-study.VolcanicWeight*.85f;Rate(patch,(1.2f+Snow*2.4f+Rain*.8f+Blizzard*7)*noise*warming*(1-Shelter));Velocity(patch,Wind*.18f);}
  study.cozy.fogDensityMultiplier=Mathf.Lerp(.007f,.04f,Mathf.Max(Snow,Rain*.65f))*study.mist;study.cozy.heightFogIntensity=Mathf.Lerp(.035f,.13f,Mathf.Max(Snow,Rain))*study.mist*(1-study.VolcanicWeight*.6f);study.cozy.heightFogDistance=Mathf.Lerp(450,95,Snow);
  // The day factor is 0 before 06:00 and after 18:00. For example, at 07:00 sin(π/12)*3 ≈ 0.78,
  // which smooths to about 0.84. The stormy weight blends the study.cozy colours toward grey and
  // is cancelled by volcanic weight.
  float day=Mathf.SmoothStep(0,1,Mathf.Clamp01(Mathf.Sin((study.hour-6)/12*Mathf.PI)*3));float stormy=Mathf.Max(Snow,Rain)*(1-study.VolcanicWeight);var night=new Color(.022f,.029f,.041f);var dayColor=new Color(.28f,.31f,.33f);var overcast=Color.Lerp(night,dayColor,day);var whiteOut=Color.Lerp(new Color(.033f,.043f,.065f),new Color(.55f,.59f,.62f),day);var tone=Color.Lerp(overcast,whiteOut,Snow);study.cozy.heightFogColor=Color.Lerp(study.cozy.heightFogColor,tone,stormy);study.cozy.fogColor1=Color.Lerp(study.cozy.fogColor1,tone,stormy);study.cozy.fogColor2=Color.Lerp(study.cozy.fogColor2,tone,stormy);study.cozy.fogColor3=Color.Lerp(study.cozy.fogColor3,tone,stormy);study.cozy.fogColor4=Color.Lerp(study.cozy.fogColor4,tone,stormy);study.cozy.fogColor5=Color.Lerp(study.cozy.fogColor5,tone,stormy);study.cozy.skyHorizonColor=Color.Lerp(study.cozy.skyHorizonColor,tone,stormy*.9f);study.cozy.skyZenithColor=Color.Lerp(study.cozy.skyZenithColor,tone*.65f,stormy*.85f);study.cozy.cloudColor=Color.Lerp(study.cozy.cloudColor,tone*.7f,stormy);study.cozy.cloudHighlightColor=Color.Lerp(study.cozy.cloudHighlightColor,tone*1.15f,stormy);
  // Cozy's own fog, cloud, sky and ambient variables are overwritten every frame, so indoor blizzard
  // occlusion must be the final appearance pass. Distant blowing snow fades before reaching a sheltered interior.
  float indoorBlizzard=Blizzard*(1-Shelter*.85f);
  // These Lerps act on values already written above, so indoorBlizzard blends the final result
  // toward whiteout.
  study.cozy.fogDensityMultiplier=Mathf.Lerp(study.cozy.fogDensityMultiplier,.19f*study.mist,indoorBlizzard);
  study.cozy.heightFogIntensity=Mathf.Lerp(study.cozy.heightFogIntensity,.72f*study.mist,indoorBlizzard);
  study.cozy.heightFogDistance=Mathf.Lerp(study.cozy.heightFogDistance,9,indoorBlizzard);
  study.cozy.heightFogColor=Color.Lerp(study.cozy.heightFogColor,whiteOut,indoorBlizzard);
  if(TornadoStorm>0){
   var m=TornadoStorm;
   study.cozy.cumulus=Mathf.Lerp(study.cozy.cumulus,1.35f,m);study.cozy.nimbus=Mathf.Lerp(study.cozy.nimbus,1,m);study.cozy.cloudThickness=Mathf.Lerp(study.cozy.cloudThickness,5.5f,m);study.cozy.cloudMainScale=Mathf.Lerp(study.cozy.cloudMainScale,12,m);study.cozy.cloudWindSpeed=Mathf.Lerp(study.cozy.cloudWindSpeed,5,m);
   study.cozy.cloudColor=Color.Lerp(study.cozy.cloudColor,new Color(.055f,.065f,.08f),m);study.cozy.cloudHighlightColor=Color.Lerp(study.cozy.cloudHighlightColor,new Color(.15f,.17f,.2f),m);
   study.cozy.skyZenithColor=Color.Lerp(study.cozy.skyZenithColor,new Color(.035f,.045f,.065f),m);study.cozy.skyHorizonColor=Color.Lerp(study.cozy.skyHorizonColor,new Color(.16f,.18f,.21f),m);
   // At full TornadoStorm the sun is scaled to 42% and the ambient sky, equator and ground colours
   // to 55%, 65% and 70%.
   if(RenderSettings.sun) RenderSettings.sun.intensity*=Mathf.Lerp(1,.42f,m);RenderSettings.ambientSkyColor*=Mathf.Lerp(1,.55f,m);RenderSettings.ambientEquatorColor*=Mathf.Lerp(1,.65f,m);RenderSettings.ambientGroundColor*=Mathf.Lerp(1,.7f,m);
  }
  // Shader variables are pushed only after every study.cozy field above has been written.
  study.cozy.UpdateShaderVariables();rainAudio.volume=Rain*.4f*(1-Shelter*.85f);windAudio.volume=Mathf.Lerp(WindStrength*.26f,.65f,Blizzard)*(1-Shelter*.7f);
  if(Time.time>nextContacts){nextContacts=Time.time+.12f;SurfaceContacts();}if(Time.time>nextWet){nextWet=Time.time+2;UpdateWet();}Thunder();}
 void Rate(ParticleSystem p,float rate){var e=p.emission;e.rateOverTime=rate;}void Velocity(ParticleSystem p,Vector3 v){var vel=p.velocityOverLifetime;vel.enabled=true;vel.space=ParticleSystemSimulationSpace.World;vel.x=v.x;vel.y=v.y;vel.z=v.z;}
 /// <summary>
 /// Any hit within 28 m above the point counts as a roof unless it belongs to a StudyUnit. The
 /// shared hits array caps the results at 48.
 /// </summary>
 bool RoofAbove(Vector3 p){int count=Physics.RaycastNonAlloc(p+Vector3.up*.15f,Vector3.up,hits,28,1<<29,QueryTriggerInteraction.Ignore);for(int i=0;i<count;i++)if(hits[i].collider&&!hits[i].collider.GetComponentInParent<MeldeMex.LorbeVia.RegionV7.CombatV1.StudyUnit>())return true;return false;}
 /// <summary>
 /// Cells are 48 m wide. The 4x4 block around the camera's cell, minus its four corners, gives
 /// exactly 12 slots, one per mist patch. Each patch sits 3 m above the ground or sea level.
 /// </summary>
 void PlaceMist(){var center=camera.transform.position;var current=new Vector2Int(Mathf.FloorToInt(center.x/48),Mathf.FloorToInt(center.z/48));if(current==cell)return;cell=current;int index=0;for(int dz=-1;dz<=2;dz++)for(int dx=-1;dx<=2;dx++){if((dx==-1||dx==2)&&(dz==-1||dz==2))continue;var p=mist[index++];float x=(current.x+dx)*48+24,z=(current.y+dz)*48+24;float ground=Mathf.Max(0,RegionLayout.Height(x,z));p.transform.position=new Vector3(x,ground+3,z);}}
 /// <summary>
 /// Runs every 0.12 s. For example, Rain=0.5 gives ceil(7) = 7 random samples within ±15 m of the
 /// camera.
 /// </summary>
 void SurfaceContacts(){if(Rain<.04f||Shelter>.5f)return;var center=camera.transform.position;int count=Mathf.CeilToInt(Rain*14);for(int i=0;i<count;i++){var sample=center+new Vector3(UnityEngine.Random.Range(-15f,15f),16,UnityEngine.Random.Range(-15f,15f));
  // A negative terrain height marks water, so a ring is placed 0.06 m above the ocean surface and
  // no raycast is made.
  if(RegionLayout.Height(sample.x,sample.z)<0){sample.y=study.ocean.Height(sample)+.06f;ripples.Emit(new ParticleSystem.EmitParams{position=sample,startSize=UnityEngine.Random.Range(.25f,.75f)},1);continue;}
  // Only surfaces whose normal has y above 0.3, facing upward, are eligible, and the nearest one
  // that is not part of a StudyUnit wins.
  int hitCount=Physics.RaycastNonAlloc(sample,Vector3.down,hits,70,1<<29,QueryTriggerInteraction.Ignore);float nearest=999;int nearestIndex=-1;for(int j=0;j<hitCount;j++)if(hits[j].normal.y>.3f&&hits[j].distance<nearest&&!hits[j].collider.GetComponentInParent<MeldeMex.LorbeVia.RegionV7.CombatV1.StudyUnit>()){nearest=hits[j].distance;nearestIndex=j;}
  if(nearestIndex>=0)splash.Emit(new ParticleSystem.EmitParams{position=hits[nearestIndex].point+hits[nearestIndex].normal*.07f,velocity=hits[nearestIndex].normal*UnityEngine.Random.Range(.5f,1.3f)},2);}}
 /// <summary>
 /// Runs every 2 s. wetness moves 0.08 per call, so drying from 1 to 0 takes 25 s. Eligible
 /// renderers lie within 100 m, use a _Smoothness material below queue 3000, and are not owned by
 /// this object or by a StudyUnit.
 /// </summary>
 void UpdateWet(){wetness=Mathf.MoveTowards(wetness,Rain,.08f);wetRenderers.Clear();var center=camera.transform.position;foreach(var renderer in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None)){if((renderer.bounds.center-center).sqrMagnitude>10000||renderer.transform.IsChildOf(transform)||renderer.GetComponentInParent<MeldeMex.LorbeVia.RegionV7.CombatV1.StudyUnit>())continue;var material=renderer.sharedMaterial;if(!material||!material.HasProperty("_Smoothness")||material.renderQueue>=3000)continue;wetRenderers.Add(renderer);if(!originalBlocks.ContainsKey(renderer)){var old=new MaterialPropertyBlock();renderer.GetPropertyBlock(old);originalBlocks.Add(renderer,old);}renderer.GetPropertyBlock(block);block.SetFloat("_Smoothness",Mathf.Lerp(material.GetFloat("_Smoothness"),Mathf.Max(material.GetFloat("_Smoothness"),.56f),wetness));renderer.SetPropertyBlock(block);}
  // Renderers that have left the wet set get their first saved block back, and destroyed renderers
  // are dropped from the dictionary.
  foreach(var renderer in originalBlocks.Keys.ToArray())if(!renderer)originalBlocks.Remove(renderer);else if(!wetRenderers.Contains(renderer)){renderer.SetPropertyBlock(originalBlocks[renderer]);originalBlocks.Remove(renderer);}}
 void RestoreWet(){foreach(var item in originalBlocks)if(item.Key)item.Key.SetPropertyBlock(item.Value);originalBlocks.Clear();wetness=0;}
 void Thunder(){if(study.SharedWorld){SharedThunder();return;}
  // Tornado strikes also push nextLightning forward, so the ordinary timer cannot fire right after
  // one.
  if(TornadoStorm>.72f&&Time.time>=tornadoLightningAt){TriggerLightning();tornadoLightningAt=Time.time+UnityEngine.Random.Range(5f,9f);nextLightning=tornadoLightningAt;}
  // Ordinary strikes need rain weather above 0.72 severity and then repeat every 11–20 s, or every
  // 5–9 s during a strong tornado storm.
  if(study.weather==2&&Severity>.72f&&Time.time>nextLightning){TriggerLightning();nextLightning=Time.time+UnityEngine.Random.Range(TornadoStorm>.4f?5f:11f,TornadoStorm>.4f?9f:20f);}
  // The flash decays at 2.6 per second, so a full flash lasts about 0.38 s, and the bolt is
  // visible only while it stays above 0.12.
  flash=Mathf.MoveTowards(flash,0,Time.deltaTime*2.6f);lightning.enabled=flash>0;lightning.intensity=flash*1.7f;bolt.enabled=flash>.12f;bolt.startColor=bolt.endColor=new Color(1,1,1,flash);
  // Local thunder follows each strike by 2.2 s and is played only when rain exceeds 0.35.
  if(thunderAt>0&&Time.time>thunderAt){thunderAt=-1;if(Rain>.35f&&thunderAudio.clip){thunderAudio.volume=.45f*(1-Shelter*.45f);thunderAudio.Play();}}}
 /// <summary>
 /// The strike lands at a fixed offset of 130 m and 180 m from the camera, clamped to ground or sea
 /// level. The bolt descends 140 m to it with fixed sine zigzags.
 /// </summary>
 public void TriggerLightning(){var strike=camera.transform.position+new Vector3(130,0,180);strike.y=Mathf.Max(RegionLayout.Height(strike.x,strike.z),0);lightningPlace=strike;for(int i=0;i<11;i++){float t=i/10f;bolt.SetPosition(i,strike+new Vector3(Mathf.Sin(i*7.1f)*9,140*(1-t),Mathf.Cos(i*4.3f)*6));}flash=1;thunderAt=Time.time+2.2f;LightningCount++;}
 /// <summary>
 /// Property blocks are restored before owned objects are destroyed.
 /// </summary>
 void OnDestroy(){RestoreWet();foreach(var item in owned)if(item)Destroy(item);}
 /// <summary>
 /// sharedLightning holds the last processed stroke id. The gains scale light and thunder by
 /// distance and shelter.
 /// </summary>
 string sharedLightning;float thunderGain,flashGain;
 void SharedThunder(){
  var realm=SaltrockRealm.Shared;var stroke=realm.Environment.lightning;
  // Each stroke id is handled once, even though the environment keeps reporting it.
  if(stroke!=null&&!string.IsNullOrEmpty(stroke.id)&&sharedLightning!=stroke.id){
   // at is the stroke's age in seconds by server time.
   sharedLightning=stroke.id;var at=((realm.ServerNow-stroke.at)/1000.0);var place=new Vector3(stroke.x,stroke.y,stroke.z);
   float distance=Vector3.Distance(camera.transform.position,place);
   // Render only while the shared bolt is still fresh. A client joining later
   // receives the same stroke but does not replay stale lightning.
   if(at>=0&&at<.6&&distance<1600f){
    lightningPlace=place;
    for(int i=0;i<11;i++){float t=i/10f;bolt.SetPosition(i,place+new Vector3(Mathf.Sin(i*7.1f)*9,140*(1-t),Mathf.Cos(i*4.3f)*6));}
    // Example: a stroke 0.2 s old starts at flash 0.48, and at 800 m flashGain is 0.5 before
    // shelter is applied.
    flash=Mathf.Clamp01(1-(float)at*2.6f);flashGain=Mathf.Clamp01(1-distance/1600f)*(1-Shelter*.9f);LightningCount++;
   }
   // Sound travels from the strike, so the thunder delay is distance divided by the speed of sound.
   double delay=distance/343.0-at;
   // Example: at 686 m the sound takes 2 s, so a stroke 0.5 s old schedules thunder 1.5 s later.
   // Sound that has already passed gives a negative delay and no thunder.
   if(delay>=0&&delay<8&&distance<2500f){thunderAt=Time.time+(float)delay;thunderGain=Mathf.Clamp01(1-distance/2500f);}
  }
  flash=Mathf.MoveTowards(flash,0,Time.deltaTime*2.6f);lightning.enabled=flash>0;lightning.intensity=flash*1.7f*flashGain;bolt.enabled=flash>.12f;bolt.startColor=bolt.endColor=new Color(1,1,1,flash);
  // Unlike local thunder, shared thunder does not depend on the rain amount.
  if(thunderAt>0&&Time.time>=thunderAt){thunderAt=-1;if(thunderAudio.clip){thunderAudio.volume=.55f*thunderGain*(1-Shelter*.65f);thunderAudio.Play();}}}
}
}
