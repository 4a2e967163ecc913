/*
 * Waits until the world reports ready, then sets up the player camera (4500 far clip, depth and
 * color textures, solid clear) and gives it to Cozy weather with scene lighting off before raising
 * Ready.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using DistantLands.Cozy;
namespace MeldeMex.LorbeVia.RegionV2 {
public sealed class RegionEnvironment:MonoBehaviour
{
public RegionWorld world;public GameObject saltrockWater,sourceWater;public CozyWeather cozy; public bool Ready{get;private set;}
IEnumerator Start()
{while(!world.Ready)yield return null;
 var cam=world.player.cameraTransform.GetComponent<Camera>();cam.farClipPlane=4500;
 cam.GetUniversalAdditionalCameraData().requiresDepthTexture=true;cam.GetUniversalAdditionalCameraData().requiresColorTexture=true;cam.clearFlags=CameraClearFlags.SolidColor;
 if(cozy){cozy.handleSceneLighting=false;cozy.lockToCamera=CozyWeather.LockToCameraStyle.useCameraHeight;cozy.cozyCamera=cam;cozy.gameObject.SetActive(true);}
 Ready=true;}
}}
