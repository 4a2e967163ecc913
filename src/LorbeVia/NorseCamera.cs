/*
 * Drives an orbit camera around a target, from live mouse and keyboard input or from an injected
 * PointerFrame when testInput is set. Consume turns button presses into the capture flags, locks
 * the cursor while captured and applies orbit and scroll zoom. LateUpdate then smooths the focus
 * point, pulls the camera in front of layer-29 geometry and copies its pose to the world's
 * reference camera. It also writes yaw, pitch and distance back to the ExplorerCamera. Nothing
 * runs until Initialize has been called.
 */
using UnityEngine;
namespace MeldeMex.LorbeVia {
/// <summary>
/// leftValid and rightValid record whether the current press of each button began outside a
/// HUD-blocked area; press holds the screen position where the left press started.
/// </summary>
[DefaultExecutionOrder(140)] public sealed class NorseCamera:MonoBehaviour{public Transform target;public WestfallFoliageWorld world;public float yaw,pitch=18,distance=5.5f,sensitivity=1.8f;bool leftValid,rightValid;Vector3 press;Vector3 focus;Vector3 lastTarget;bool initialized;public bool RightHeld{get;private set;}public bool BothHeld{get;private set;}public bool LeftOrbit{get;private set;}
public bool testInput;public PointerFrame injected;
public bool Captured=>RightHeld||LeftOrbit;
public void Initialize(Transform hero,WestfallFoliageWorld w,ExplorerCamera old){target=hero;world=w;yaw=old.yaw;pitch=18;distance=5.5f;old.enabled=false;focus=hero.position+Vector3.up*1.35f;lastTarget=hero.position;initialized=true;Release();}
void Release(){RightHeld=BothHeld=LeftOrbit=rightValid=leftValid=false;Cursor.lockState=CursorLockMode.None;Cursor.visible=true;}
void OnDisable(){Release();}void OnApplicationFocus(bool active){if(!active)Release();}
void Update(){if(!initialized)return;
Consume(testInput?injected:new PointerFrame(){leftDown=Input.GetMouseButtonDown(0),rightDown=Input.GetMouseButtonDown(1),leftHeld=Input.GetMouseButton(0),rightHeld=Input.GetMouseButton(1),blocked=NorseHud.PointerBlocked(),release=NorseHud.Typing||Input.GetKeyDown(KeyCode.Escape),position=Input.mousePosition,dx=Input.GetAxisRaw("Mouse X"),dy=Input.GetAxisRaw("Mouse Y"),scroll=Input.mouseScrollDelta.y});}
public struct PointerFrame{public bool leftDown,rightDown,leftHeld,rightHeld,blocked,release;public Vector3 position;public float dx,dy,scroll;}
/// <summary>
/// A release frame (typing or Escape) drops all capture and returns early, so zoom is skipped for
/// that frame too.
/// </summary>
public void Consume(PointerFrame i){if(i.release){Release();return;}
// A held button counts only if its press began unblocked. Letting go of a button clears its
// validity, and BothHeld needs a valid right button and a valid left button.
if(i.leftDown){leftValid=!i.blocked;press=i.position;LeftOrbit=false;}if(i.rightDown)rightValid=!i.blocked;if(!i.leftHeld){leftValid=false;LeftOrbit=false;}if(!i.rightHeld)rightValid=false;RightHeld=rightValid&&i.rightHeld;BothHeld=RightHeld&&leftValid&&i.leftHeld;
// A left drag becomes an orbit only after the pointer moves more than 6 pixels from the press (36
// is 6 squared), so a plain click never captures the cursor.
if(leftValid&&i.leftHeld&&(i.position-press).sqrMagnitude>36)LeftOrbit=true;
if(Captured){Cursor.lockState=CursorLockMode.Locked;Cursor.visible=false;Orbit(i.dx*sensitivity,-i.dy*sensitivity);}else{Cursor.lockState=CursorLockMode.None;Cursor.visible=true;}
// The zoom step grows with distance. At 5.5, one scroll unit moves 0.45 + 0.66 = 1.11, and the
// result is clamped to 1.6 through 24.
if(!i.blocked)distance=Mathf.Clamp(distance-i.scroll*(0.45f+distance*0.12f),1.6f,24);}
public void Orbit(float horizontal,float vertical){yaw+=horizontal;pitch=Mathf.Clamp(pitch+vertical,-65,80);}
/// <summary>
/// When the mouse is not orbiting and the target moved horizontally more than 0.002 this frame, yaw
/// eases toward the target's facing. The factor 1 - exp(-k·dt) makes the easing independent of
/// frame rate.
/// </summary>
void LateUpdate(){if(!initialized)return;float moved=Vector3.ProjectOnPlane(target.position-lastTarget,Vector3.up).magnitude;lastTarget=target.position;if(!Captured&&moved>.002f)yaw=Mathf.LerpAngle(yaw,target.eulerAngles.y,1-Mathf.Exp(-2.6f*Time.deltaTime));
// A 0.18-radius sphere cast on layer 29 stops the camera 0.12 short of a hit, and never closer
// than 0.25. The human camera drops layer 30, while the reference camera renders layer 30 instead
// of 29 from the same pose and field of view.
focus=Vector3.Lerp(focus,target.position+Vector3.up*1.35f,1-Mathf.Exp(-14*Time.deltaTime));Quaternion rotation=Quaternion.Euler(pitch,yaw,0);Vector3 direction=rotation*Vector3.back;float d=distance;RaycastHit hit;if(Physics.SphereCast(focus,.18f,direction,out hit,distance,1<<29,QueryTriggerInteraction.Ignore))d=Mathf.Max(.25f,hit.distance-.12f);transform.SetPositionAndRotation(focus+direction*d,rotation);Camera humanCamera=GetComponent<Camera>();humanCamera.cullingMask&=~(1<<30);if(world.referenceCamera){world.referenceCamera.cullingMask=(humanCamera.cullingMask&~(1<<29))|(1<<30);world.referenceCamera.transform.SetPositionAndRotation(transform.position,transform.rotation);world.referenceCamera.fieldOfView=humanCamera.fieldOfView;}ExplorerCamera old=GetComponent<ExplorerCamera>();old.yaw=yaw;old.pitch=pitch;old.distance=distance;}
}
}
