/*
 * Runtime pieces of the region: a free-flight camera mode that suspends the player rig and later
 * restores it, a registry of mine shells used to test whether a point is sheltered, a camera and
 * Cozy weather setup that waits for the world to be ready, and an instanced foliage drawer. God
 * mode works through RegionWorld: it sets inspectionFocus so terrain streams around the flying
 * camera. On return it waits for PrepareAt at the hero's position before putting back the saved
 * camera pose, behaviour states and animator speeds.
 */
using System.Collections;
using System.Collections.Generic;
using DistantLands.Cozy;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.VFX;
namespace MeldeMex.LorbeVia.RegionV6 {
/// <summary>
/// Execution order 125 makes its Update run after scripts at the default order of zero.
/// </summary>
[DefaultExecutionOrder(125)] public sealed class RegionGodMode : MonoBehaviour { public bool testInput; public static RegionGodMode Current { get; private set; } public bool God { get; private set; } public bool Returning { get; private set; } public TravelControls Controls => controls; public float speed = 240f;
 /// <summary>
 /// enabledStates and animationSpeeds hold the values from before god mode, so Restore puts back
 /// each original flag and speed rather than enabling everything.
 /// </summary>
 TravelControls controls; TravelCamera follow; RegionTour tour; readonly Dictionary<Behaviour, bool> enabledStates=new Dictionary<Behaviour, bool>(); readonly Dictionary<Animator, float> animationSpeeds=new Dictionary<Animator, float>(); bool hudShown, looking; Vector3 priorPosition; Quaternion priorRotation; float yaw, pitch;
 /// <summary>
 /// Must run before Toggle or Enter do anything, since both require controls, and this also
 /// publishes Current.
 /// </summary>
 public void Initialize(TravelControls owner){controls=owner;follow=owner.cameraControl;tour=FindAnyObjectByType<RegionTour>();Current=this;}
 public void Toggle(){ if(Returning || !controls || !controls.Ready) return; if(God) StartCoroutine(ReturnToPlayer()); else Enter(); }
 /// <summary>
 /// The ContainsKey check keeps the first recorded state if the same behaviour is suspended twice.
 /// </summary>
 void Suspend(Behaviour b){ if(b && !enabledStates.ContainsKey(b)){enabledStates[b]=b.enabled;b.enabled=false;} }
 /// <summary>
 /// DeltaAngle turns an euler x of 350 into -10, so pitch starts inside the ±89 range that Look
 /// clamps to. Setting hero animators to speed 0 freezes the pose until Restore.
 /// </summary>
 public void Enter(){ if(God || Returning || !controls || !controls.Ready) return; priorPosition=follow.transform.position; priorRotation=follow.transform.rotation; yaw=priorRotation.eulerAngles.y; pitch=Mathf.DeltaAngle(0,priorRotation.eulerAngles.x); enabledStates.Clear(); Suspend(follow); Suspend(controls); Suspend(controls.hud); Suspend(tour); foreach(var driving in FindObjectsByType<TravelDirectionalLocomotion>(FindObjectsSortMode.None)) Suspend(driving); hudShown=controls.hud && controls.hud.canvas && controls.hud.canvas.enabled; if(controls.hud && controls.hud.canvas) controls.hud.canvas.enabled=false; animationSpeeds.Clear(); foreach(var animator in controls.Hero.GetComponentsInChildren<Animator>(true)){animationSpeeds[animator]=animator.speed;animator.speed=0;} controls.world.inspectionFocus=follow.transform; God=true; ReleaseMouse(); }
 /// <summary>
 /// The saved camera pose is restored only after the cells around the hero have loaded, so the
 /// player does not return to missing terrain.
 /// </summary>
 public IEnumerator ReturnToPlayer(){ if(!God || Returning) yield break; Returning=true; ReleaseMouse(); controls.world.inspectionFocus=null; yield return controls.world.PrepareAt(controls.Hero.position); Restore(); Returning=false; }
 /// <summary>
 /// Every reference is null-checked because this also runs from OnDisable, when objects may already
 /// be destroyed.
 /// </summary>
 void Restore(){ if(controls && controls.world) controls.world.inspectionFocus=null; if(follow) follow.transform.SetPositionAndRotation(priorPosition,priorRotation); foreach(var item in animationSpeeds) if(item.Key) item.Key.speed=item.Value; animationSpeeds.Clear(); foreach(var item in enabledStates) if(item.Key) item.Key.enabled=item.Value; enabledStates.Clear(); if(controls && controls.hud && controls.hud.canvas) controls.hud.canvas.enabled=hudShown; God=false; ReleaseMouse(); }
 void ReleaseMouse(){ looking=false; Cursor.lockState=CursorLockMode.None; Cursor.visible=true; }
 void OnApplicationFocus(bool focused){ if(!focused) ReleaseMouse(); }
 /// <summary>
 /// Returning is cleared so a later Toggle is not blocked after the component has been disabled.
 /// </summary>
 void OnDisable(){ Returning=false; if(God) Restore(); }
 void OnDestroy(){ if(Current==this) Current=null; }
 public void SetSpeed(float value){ speed=Mathf.Clamp(value,20,1200); }
 /// <summary>
 /// Yaw is unbounded, but pitch stops at ±89 so the view cannot flip over the vertical.
 /// </summary>
 public void Look(float horizontal,float vertical){ yaw+=horizontal;pitch=Mathf.Clamp(pitch+vertical,-89,89);follow.transform.rotation=Quaternion.Euler(pitch,yaw,0); }
 /// <summary>
 /// Input is clamped to unit length, so diagonals are not faster. For example, (1,0,1) at 240 m/s
 /// with boost gives 960 m/s, or about 15.4 m in a 0.016 s frame. The x and z clamps of ±1990 keep
 /// the camera inside RegionWorld's -2000..2000 grid.
 /// </summary>
 public void Move(Vector3 local,float dt,bool boost){ if(!God || Returning) return; Transform t=follow.transform; Vector3 delta=t.right*local.x+Vector3.up*local.y+t.forward*local.z;Vector3 p=t.position+Vector3.ClampMagnitude(delta,1)*speed*(boost?4:1)*Mathf.Max(0,dt);p.x=Mathf.Clamp(p.x,-1990,1990);p.z=Mathf.Clamp(p.z,-1990,1990);p.y=Mathf.Clamp(p.y,-80,1500);t.position=p; }
 /// <summary>
 /// testInput bypasses all keyboard and mouse handling here, leaving only calls from outside.
 /// </summary>
 void Update(){ float Axis(KeyCode plus,KeyCode minus)=>(Input.GetKey(plus)?1:0)-(Input.GetKey(minus)?1:0); if(!controls || !controls.Ready || testInput) return;
  if(!TravelHud.Typing && Input.GetKeyDown(KeyCode.G)) {Toggle();return;} if(!God || Returning || TravelHud.Typing) return;
  // The mouse y is flipped into GUI coordinates so it can be tested against the band from y 4 to
  // 105 covered by the god-mode boxes in OnGUI.
  Vector2 pointer=new Vector2(Input.mousePosition.x, Screen.height-Input.mousePosition.y); bool controlsArea=new Rect(Screen.width/2-330,4,660,101).Contains(pointer);
  // Mouse look ends on any frame where the right button is up.
  if(Input.GetKeyDown(KeyCode.Escape)) {Toggle();return;} if(Input.GetMouseButtonDown(1) && !controlsArea) looking=true; if(!Input.GetMouseButton(1)) ReleaseMouse();
  // Each wheel notch multiplies speed by 1.25, for example 240 to 300, and SetSpeed then clamps
  // the result to 20..1200.
  if(looking){ Cursor.lockState=CursorLockMode.Locked;Cursor.visible=false;Look(Input.GetAxisRaw("Mouse X")*1.8f,-Input.GetAxisRaw("Mouse Y")*1.8f);} if(!controlsArea) SetSpeed(speed*Mathf.Pow(1.25f,Input.mouseScrollDelta.y));
  // Space/X and E/Q both add to the vertical axis. Unscaled time keeps flight working when
  // timeScale is zero.
  Move(new Vector3(Axis(KeyCode.D,KeyCode.A), Axis(KeyCode.Space,KeyCode.X)+Axis(KeyCode.E,KeyCode.Q), Axis(KeyCode.W,KeyCode.S)), Time.unscaledDeltaTime, Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightShift)); }
 /// <summary>
 /// A depth of -100 draws these controls over other OnGUI output.
 /// </summary>
 void OnGUI(){ if(!controls || !controls.Ready) return; float centre=Screen.width/2; GUI.depth=-100;GUI.Box(new Rect(centre-190,35,380,37),"");GUI.enabled=!Returning;Color previous=GUI.backgroundColor;
  // Each button acts only when it would switch mode, and the tinted button marks the current mode.
  GUI.backgroundColor=!God?new Color(.55f,.85f,1):Color.white; if(GUI.Button(new Rect(centre-184,40,178,27),"PLAYER") && God) Toggle();
  GUI.backgroundColor=God?new Color(.55f,.85f,1):Color.white; if(GUI.Button(new Rect(centre+6,40,178,27),"GOD / FREE FLIGHT · G") && !God) Toggle();GUI.backgroundColor=previous;GUI.enabled=true;
  if(God){GUI.Box(new Rect(centre-330,4,660,29),Returning?"Returning to player — loading nearby terrain":"GOD MODE · free flight · "+speed.ToString("F0")+" m/s · Shift: 4× boost");GUI.Box(new Rect(centre-330,77,660,28),"WASD fly · Right-drag look · Space/E up · X/Q down · Wheel speed · G/Esc return");} }
}

public sealed class MineInteriorRegion : MonoBehaviour {
 /// <summary>
 /// The static set holds every enabled instance, so IsDry can check all shells without a scene
 /// search.
 /// </summary>
 public MeshCollider shell; static readonly HashSet<MineInteriorRegion> regions=new HashSet<MineInteriorRegion>();
 void OnEnable(){regions.Add(this);} void OnDisable(){regions.Remove(this);}
 /// <summary>
 /// A point counts as inside only if it is within the shell's bounds, hits an upward-facing shell
 /// surface (normal.y above 0.35) within 60 m below, and hits the shell within 60 m above.
 /// </summary>
 public bool Contains(Vector3 p){ if(!shell || !shell.enabled || !shell.bounds.Contains(p)) return false; RaycastHit below; return shell.Raycast(new Ray(p,Vector3.down),out below,60) && below.normal.y>.35f && shell.Raycast(new Ray(p,Vector3.up),out _,60); }
 /// <summary>
 /// Returns false when no region is enabled.
 /// </summary>
 public static bool IsDry(Vector3 p){ foreach(var r in regions) if(r && r.Contains(p)) return true; return false; } }

public sealed class RegionEnvironment : MonoBehaviour {
 public RegionWorld world; public GameObject saltrockWater,sourceWater; public CozyWeather cozy; public bool Ready { get; private set; }
 /// <summary>
 /// The wait is needed because the player camera is configured only after the world has finished
 /// its first load. A far plane of 4500 spans the 4000 m map.
 /// </summary>
 IEnumerator Start(){ while(!world.Ready) yield return null;Camera c=world.player.cameraTransform.GetComponent<Camera>();c.farClipPlane=4500;c.GetUniversalAdditionalCameraData().requiresDepthTexture=true;c.GetUniversalAdditionalCameraData().requiresColorTexture=true;c.clearFlags=CameraClearFlags.SolidColor;
 // Cozy is activated only after its camera and lighting settings are assigned, and Ready is set
 // last.
 if(cozy){cozy.handleSceneLighting=false;cozy.lockToCamera=CozyWeather.LockToCameraStyle.useCameraHeight;cozy.cozyCamera=c;cozy.gameObject.SetActive(true);} Ready=true; }
}

public sealed class RegionFoliage : MonoBehaviour {
 [System.Serializable] public class Batch { public Mesh mesh; public Material material; public int submesh; public Matrix4x4[] matrices; } public Batch[] batches; public int plants; public Bounds bounds; Camera view;
 /// <summary>
 /// The camera is looked up only until one is found, falling back to Camera.main. Drawing is
 /// skipped when the camera is more than 340 m from bounds; the check compares squared distances.
 /// Batches draw on layer 29 without casting shadows.
 /// </summary>
 void LateUpdate(){ if(!view){var travel=FindAnyObjectByType<TravelControls>();view=travel && travel.cameraControl ? travel.cameraControl.GetComponent<Camera>() : Camera.main;} if(batches==null || !view || bounds.SqrDistance(view.transform.position)>340*340) return;foreach(var b in batches) if(b.mesh&&b.material&&b.matrices.Length>0) Graphics.DrawMeshInstanced(b.mesh,b.submesh,b.material,b.matrices,b.matrices.Length,null,ShadowCastingMode.Off,true,29,view,LightProbeUsage.Off); }
}
}
