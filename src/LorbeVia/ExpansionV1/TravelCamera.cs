/*
 * Orbits a camera around a target. Each frame, mouse input (or injected test input) goes through
 * Consume: a right drag, or a left drag past 6 pixels, locks the cursor and orbits the view, while
 * a clean right click on a boat requests boarding. LateUpdate then smooths the focus and pulls the
 * camera in front of layer-29 geometry. It also keeps the reference camera on the same pose and
 * writes its state back into the disabled ExplorerCamera. Initialize must be called before either
 * update does anything.
 */
using UnityEngine;
namespace MeldeMex.LorbeVia.ExpansionV1{
[DefaultExecutionOrder(140)]
public sealed class TravelCamera:MonoBehaviour{
 public struct PointerFrame{public bool leftDown,rightDown,leftHeld,rightHeld,blocked,release;public Vector3 position;public float dx,dy,scroll;}
 public Transform target;public WestfallFoliageWorld world;public float yaw,pitch=18,distance=5.5f,sensitivity=1.8f,focusHeight=1.35f;
 public bool RightHeld{get;private set;}public bool BothHeld{get;private set;}public bool LeftOrbit{get;private set;}public bool Captured=>RightHeld||LeftOrbit;
 bool boatClick;float boatDrag;bool leftValid,rightValid;Vector3 press,focus,lastTarget;bool initialized;
 public bool testInput;public PointerFrame injected;
 /// <summary>
 /// Takes its starting yaw from the old camera and disables that camera.
 /// </summary>
 public void Initialize(Transform hero,WestfallFoliageWorld w,ExplorerCamera old){
  target=hero;world=w;yaw=old.yaw;pitch=18;distance=5.5f;old.enabled=false;focus=hero.position+Vector3.up*1.35f;lastTarget=hero.position;initialized=true;Release();
 }
 void Release(){RightHeld=LeftOrbit=boatClick=BothHeld=rightValid=leftValid=false;Cursor.lockState=CursorLockMode.None;Cursor.visible=true;}void OnDisable(){Release();}void OnApplicationFocus(bool active){if(!active)Release();}
 void Update(){
  if(!initialized)return;
  var frame=testInput?injected:new PointerFrame{
   leftDown=Input.GetMouseButtonDown(0),rightDown=Input.GetMouseButtonDown(1),leftHeld=Input.GetMouseButton(0),rightHeld=Input.GetMouseButton(1),blocked=TravelHud.PointerBlocked(),release=TravelHud.Typing||Input.GetKeyDown(KeyCode.Escape),position=Input.mousePosition,dx=Input.GetAxisRaw("Mouse X"),dy=Input.GetAxisRaw("Mouse Y"),scroll=Input.mouseScrollDelta.y};
  Consume(frame);
 }
 public void Consume(PointerFrame i){
  if(i.release){Release();return;}
  var vehicles=Object.FindAnyObjectByType<TravelVehicles>();Ray hit;
  if(i.rightDown&&!i.blocked&&vehicles&&vehicles.PointAtBoat(i.position,out hit)){boatClick=true;boatDrag=0;}
  // Drag counts only on frames after the press. More than 1.8 axis units of drag, or holding the
  // left button, cancels the click; releasing right otherwise requests boarding without starting
  // an orbit.
  if(boatClick){if(!i.rightDown)boatDrag+=Mathf.Abs(i.dx)+Mathf.Abs(i.dy);
   if(boatDrag>1.8f||i.leftHeld)boatClick=false;
   else if(!i.rightHeld){boatClick=false;rightValid=false;vehicles.RequestBoarding();}
  }
  if(i.leftDown){leftValid=!i.blocked;press=i.position;LeftOrbit=false;}
  if(i.rightDown)rightValid=!i.blocked;
  if(!i.leftHeld){leftValid=false;LeftOrbit=false;}if(!i.rightHeld)rightValid=false;
  RightHeld=rightValid&&i.rightHeld&&!boatClick;BothHeld=RightHeld&&leftValid&&i.leftHeld;
  // 36 is 6 pixels squared, the distance a left press must move before it orbits.
  if(leftValid&&i.leftHeld&&(i.position-press).sqrMagnitude>36)LeftOrbit=true;
  if(Captured){Cursor.lockState=CursorLockMode.Locked;Cursor.visible=false;Orbit(i.dx*sensitivity,-i.dy*sensitivity);}
  else{Cursor.lockState=CursorLockMode.None;Cursor.visible=true;}
  // Each zoom step grows with distance: at 10, one notch moves 1.65. The result stays between 1.6
  // and 24.
  if(!i.blocked)distance=Mathf.Clamp(distance-i.scroll*(.45f+distance*.12f),1.6f,24);
 }
 public void Orbit(float horizontal,float vertical){yaw+=horizontal;pitch=Mathf.Clamp(pitch+vertical,-65,80);}
 void LateUpdate(){
  if(!initialized)return;
  float moved=Vector3.ProjectOnPlane(target.position-lastTarget,Vector3.up).magnitude;lastTarget=target.position;
  // Yaw eases toward the target's heading only while the target moves and the mouse is not
  // orbiting; the exponential blend keeps the rate independent of frame rate.
  if(!testInput&&!Captured&&moved>.002f)yaw=Mathf.LerpAngle(yaw,target.eulerAngles.y,1-Mathf.Exp(-2.6f*Time.deltaTime));
  focus=Vector3.Lerp(focus,target.position+Vector3.up*focusHeight,1-Mathf.Exp(-14*Time.deltaTime));
  var rotation=Quaternion.Euler(pitch,yaw,0);var backward=rotation*Vector3.back;
  // Stops the camera .12 in front of any layer-29 hit, but never closer than .25.
  float dist=distance;if(Physics.SphereCast(focus,.18f,backward,out var hit,distance,1<<29,QueryTriggerInteraction.Ignore))dist=Mathf.Max(.25f,hit.distance-.12f);
  transform.SetPositionAndRotation(focus+backward*dist,rotation);
  var c=GetComponent<Camera>();c.cullingMask&=~(1<<30);
  if(world.referenceCamera){
   // The main camera drops layer 30; the reference camera renders the same layers, minus 29 and
   // plus 30.
   world.referenceCamera.cullingMask=(c.cullingMask&~(1<<29))|(1<<30);
   world.referenceCamera.transform.SetPositionAndRotation(transform.position,transform.rotation);world.referenceCamera.fieldOfView=c.fieldOfView;
  }
  var old=GetComponent<ExplorerCamera>();old.yaw=yaw;old.pitch=pitch;old.distance=distance;
 }
}}
