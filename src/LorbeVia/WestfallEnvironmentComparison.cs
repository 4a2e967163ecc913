/*
 * Once the foliage world is ready, sets up two separate environments for the split view. The left
 * reference camera gets a skybox and a 30-frame animated ocean, and the main camera follows the
 * COZY weather rig. SetEnvironment turns the water and weather objects on or off. LateUpdate keeps
 * the far clip distances, advances the ocean frame and keeps COZY on the Saltrock layer.
 */
using System;using System.Collections;using DistantLands.Cozy;using UnityEngine;using UnityEngine.Rendering.Universal;
namespace MeldeMex.LorbeVia{
 [DefaultExecutionOrder(11000)] public sealed class WestfallEnvironmentComparison:MonoBehaviour{
  public WestfallFoliageWorld world;public GameObject sourceWater,saltrockWater,baselineSea;public CozyWeather cozy;public Material sourceSky,sourceOcean;public Texture2D[] oceanFrames;public float frameSeconds=1/24f;
  public bool Ready{get;private set;}public bool EnvironmentEnabled{get;private set;}=true;public int CurrentOceanFrame{get;private set;}public int FrameChanges{get;private set;}
  Material animatedOcean;Camera mainCamera;Skybox leftSky;Color oldSky,oldEquator,oldGround;
  /// <summary>
  /// Ambient colours are captured before waiting, and SetEnvironment writes them back each time it
  /// runs.
  /// </summary>
  IEnumerator Start(){oldSky=RenderSettings.ambientSkyColor;oldEquator=RenderSettings.ambientEquatorColor;oldGround=RenderSettings.ambientGroundColor;while(world&&!world.Ready)yield return null;
   // The ocean playback needs exactly 30 frames. With any other count, setup stops and Ready stays
   // false.
   if(!world||!cozy||oceanFrames==null||oceanFrames.Length!=30){Debug.LogError("Environment comparison dependencies incomplete");yield break;}
   mainCamera=world.player.cameraTransform.GetComponent<Camera>();leftSky=world.referenceCamera.GetComponent<Skybox>();if(!leftSky)leftSky=world.referenceCamera.gameObject.AddComponent<Skybox>();leftSky.material=sourceSky;
   mainCamera.GetUniversalAdditionalCameraData().requiresDepthTexture=true;mainCamera.GetUniversalAdditionalCameraData().requiresColorTexture=true;world.referenceCamera.GetUniversalAdditionalCameraData().requiresDepthTexture=true;
   // The ocean is a runtime copy, so swapping its texture never edits the source material asset.
   // OnDestroy frees the copy.
   animatedOcean=new Material(sourceOcean){name="Westfall ocean playback (runtime)"};foreach(var renderer in sourceWater.GetComponentsInChildren<MeshRenderer>(true))renderer.sharedMaterial=animatedOcean;
   // COZY is told not to drive scene lighting and to follow the main camera.
   cozy.handleSceneLighting=false;cozy.lockToCamera=CozyWeather.LockToCameraStyle.useCustomCamera;cozy.cozyCamera=mainCamera;
   Ready=true;SetEnvironment(true);Debug.Log("WESTFALL_ENVIRONMENT_READY: separated source sky/ocean and licensed Saltrock environment");}
  /// <summary>
  /// Object activation happens even before Ready. The camera and skybox changes need the references
  /// that Start fills in.
  /// </summary>
  public void SetEnvironment(bool enabled){EnvironmentEnabled=enabled;sourceWater.SetActive(enabled);saltrockWater.SetActive(enabled);cozy.gameObject.SetActive(enabled);if(baselineSea)baselineSea.SetActive(!enabled);if(!Ready)return;
   leftSky.enabled=enabled;world.referenceCamera.clearFlags=enabled?CameraClearFlags.Skybox:CameraClearFlags.SolidColor;mainCamera.clearFlags=CameraClearFlags.SolidColor;
   RenderSettings.ambientSkyColor=oldSky;RenderSettings.ambientEquatorColor=oldEquator;RenderSettings.ambientGroundColor=oldGround;}
  void LateUpdate(){if(!Ready)return;mainCamera.farClipPlane=3500;world.referenceCamera.farClipPlane=3500;if(!EnvironmentEnabled)return;
   // With frameSeconds 1/24, at 2.5 s the raw frame is 60, and 60 % 30 = 0. The Max guards against
   // a zero frame time.
   int frame=Mathf.FloorToInt(Time.time/Mathf.Max(.001f,frameSeconds))%oceanFrames.Length;if(frame!=CurrentOceanFrame)FrameChanges++;CurrentOceanFrame=frame;animatedOcean.mainTexture=oceanFrames[frame];
   // Every COZY child is put back on layer 29 each frame, and the reference camera's mask leaves
   // that layer out.
   foreach(var t in cozy.GetComponentsInChildren<Transform>(true))t.gameObject.layer=29;world.referenceCamera.clearFlags=CameraClearFlags.Skybox;}
  void OnDestroy(){if(animatedOcean)Destroy(animatedOcean);}
  void OnGUI(){if(!Ready||!world.split)return;var s=new GUIStyle(GUI.skin.box){fontSize=12,alignment=TextAnchor.MiddleCenter};GUI.Box(new Rect(10,102,Screen.width/2-20,26),"Source ocean frames + noon sky bands · Unity reconstruction",s);GUI.Box(new Rect(Screen.width/2+10,102,Screen.width/2-20,26),"Stylized Water 3 + COZY · Saltrock coastal atmosphere",s);}
 }
}
