/*
 * Waits for the world to report ready, then sets up the player camera for the region and hands it
 * to Cozy.
 */
using System.Collections;
using DistantLands.Cozy;
using StylizedWater3;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace MeldeMex.LorbeVia.RegionV5
{
 public sealed class RegionEnvironment:MonoBehaviour
 {
  public RegionWorld world;public GameObject saltrockWater,sourceWater;public CozyWeather cozy;
  public bool Ready{get;private set;}
  IEnumerator Start()
  {
   while(!world.Ready)yield return null;
   var c=world.player.cameraTransform.GetComponent<Camera>();
   // The far plane is 4500, and both depth and color textures are requested from URP.
   c.farClipPlane=4500;var u=c.GetUniversalAdditionalCameraData();u.requiresDepthTexture=true;u.requiresColorTexture=true;
   c.clearFlags=CameraClearFlags.SolidColor;
   // Cozy is told to follow this camera and to leave scene lighting alone before its object is
   // activated.
   if(cozy){cozy.handleSceneLighting=false;cozy.lockToCamera=CozyWeather.LockToCameraStyle.useCustomCamera;cozy.cozyCamera=c;cozy.gameObject.SetActive(true);}
   // Ready is set last, so anything polling it sees the camera already configured.
   Ready=true;
  }
 }
}
