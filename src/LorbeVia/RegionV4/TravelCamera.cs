/*
 * Turns mouse input into an orbit camera that follows the hero. Each Update builds a PointerFrame
 * from the mouse, or uses the injected one when testInput is set, and Consume turns it into
 * capture flags, orbit angles, zoom and boat-boarding clicks. LateUpdate then eases the focus
 * toward the target and blends pitch and distance during the 0.45 s birds-eye transition. It pulls
 * the camera in when a sphere cast hits layer 29, then copies the pose to world.referenceCamera
 * and the logical view back onto the ExplorerCamera. Both per-frame methods do nothing until
 * Initialize has run.
 */
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV4
{
    [DefaultExecutionOrder(140)]
    public sealed class TravelCamera:MonoBehaviour
    {
        public Transform target; public RegionWorld world; public float yaw, pitch=18, distance=5.5f, sensitivity=1.8f, focusHeight=1.35f;
        public KeyCode birdsEyeKey=KeyCode.V;
        /// <summary>
        /// savedView packs yaw, pitch and distance into x, y and z, so leaving birds-eye restores
        /// the exact earlier view. transition counts down from 0.45 s, and fromPitch and
        /// fromDistance hold the values being blended away from.
        /// </summary>
        public bool BirdsEye{get;private set;} Vector3 savedView; float transition,fromPitch,fromDistance;
        public bool RightHeld{get;private set;}
        public bool BothHeld{get;private set;}
        public bool LeftOrbit{get;private set;}
        public bool Captured=>RightHeld||LeftOrbit;
        /// <summary>
        /// boatClick marks a right press that began on a boat; boatDrag sums mouse movement since
        /// then so that dragging can cancel the boarding.
        /// </summary>
        bool boatClick;float boatDrag;
        /// <summary>
        /// leftValid and rightValid record that the current press began where the HUD did not block
        /// it; press is the left press position in screen pixels.
        /// </summary>
        bool leftValid,rightValid; Vector3 press,focus,lastTarget; bool initialized;
        public bool testInput;public PointerFrame injected;
        public struct PointerFrame{public bool leftDown,rightDown,leftHeld,rightHeld,blocked,release;public Vector3 position;public float dx,dy,scroll;}
        /// <summary>
        /// Takes yaw from the old camera and resets pitch and distance, then disables that camera.
        /// It snaps focus onto the hero so the first LateUpdate does not sweep in from elsewhere.
        /// </summary>
        public void Initialize(Transform hero,RegionWorld w,ExplorerCamera old){target=hero;world=w;yaw=old.yaw;pitch=18;distance=5.5f;old.enabled=false;focus=hero.position+Vector3.up*1.35f;lastTarget=hero.position;initialized=true;Release();}
        /// <summary>
        /// Clears every capture flag and frees the cursor, so disabling, losing focus, Escape,
        /// typing or a mode toggle never leaves the cursor locked.
        /// </summary>
        void Release(){LeftOrbit=boatClick=false;BothHeld=RightHeld=false;rightValid=leftValid=false;Cursor.lockState=CursorLockMode.None;Cursor.visible=true;}
        void OnDisable(){Release();}
        void OnApplicationFocus(bool active){if(!active)Release();}
        void Update()
        {
            if(!initialized)return;
            if(!testInput&&!TravelHud.Typing&&Input.GetKeyDown(birdsEyeKey))ToggleBirdsEye();
            Consume(testInput?injected:new PointerFrame{leftDown=Input.GetMouseButtonDown(0),rightDown=Input.GetMouseButtonDown(1),leftHeld=Input.GetMouseButton(0),rightHeld=Input.GetMouseButton(1),blocked=TravelHud.PointerBlocked(),
            release=TravelHud.Typing||Input.GetKeyDown(KeyCode.Escape),position=Input.mousePosition,dx=Input.GetAxisRaw("Mouse X"),dy=Input.GetAxisRaw("Mouse Y"),scroll=Input.mouseScrollDelta.y});
        }
        public void Consume(PointerFrame i)
        {
            if(i.release){Release();return;}
            TravelVehicles boatInput=FindAnyObjectByType<TravelVehicles>();Ray boatRay;
            if(i.rightDown&&!i.blocked&&boatInput&&boatInput.PointAtBoat(i.position,out boatRay)){boatClick=true;boatDrag=0;}
            // A boat press becomes a boarding request only if right is released with under 1.8
            // summed delta and left never held. Two moves of 1.0 give 2.0, so the press turns into
            // an ordinary orbit. The press frame's own delta is not counted. Clearing rightValid
            // keeps the release from also counting as an orbit.
            if(boatClick){if(!i.rightDown)boatDrag+=Mathf.Abs(i.dx)+Mathf.Abs(i.dy);if(boatDrag>1.8f||i.leftHeld)boatClick=false;else if(!i.rightHeld){boatClick=false;rightValid=false;boatInput.RequestBoarding();}}
            if(i.leftDown){leftValid=!i.blocked;press=i.position;LeftOrbit=false;} if(i.rightDown)rightValid=!i.blocked;
            if(!i.leftHeld){leftValid=false;LeftOrbit=false;} if(!i.rightHeld)rightValid=false;
            // RightHeld stays false while a boat click is pending, so a boarding click does not
            // rotate the view.
            RightHeld=rightValid&&i.rightHeld&&!boatClick;BothHeld=RightHeld&&leftValid&&i.leftHeld;
            // A left drag starts orbiting only after the pointer is more than 6 pixels (36
            // squared) from the press, which leaves short left clicks free.
            if(leftValid&&i.leftHeld&&(i.position-press).sqrMagnitude>36f)LeftOrbit=true;
            if(Captured){Cursor.lockState=CursorLockMode.Locked;Cursor.visible=false;Orbit(i.dx*sensitivity,-i.dy*sensitivity);}
            else {Cursor.lockState=CursorLockMode.None;Cursor.visible=true;}
            // The zoom step grows with distance: at 10 units one notch moves 0.45+1.2=1.65. The
            // range is 1.6–24 normally and 45–160 in birds-eye.
            if(!i.blocked)distance=Mathf.Clamp(distance-i.scroll*(.45f+distance*.12f),BirdsEye?45:1.6f,BirdsEye?160:24);
        }
        public void ToggleBirdsEye()
        {
            // The current pitch and distance become the blend start before they change, so
            // LateUpdate eases from the old view instead of jumping.
            fromPitch=pitch;fromDistance=distance;transition=.45f;Release();
            if(!BirdsEye){savedView=new Vector3(yaw,pitch,distance);BirdsEye=true;pitch=70;distance=95;}
            else{BirdsEye=false;yaw=savedView.x;pitch=savedView.y;distance=savedView.z;}
        }
        public void Orbit(float horizontal,float vertical){yaw+=horizontal;pitch=Mathf.Clamp(pitch+vertical,BirdsEye?50:-65,BirdsEye?85:80);}
        void LateUpdate()
        {
            if(!initialized)return;
            var delta=Vector3.ProjectOnPlane(target.position-lastTarget,Vector3.up); var speed=delta.magnitude; lastTarget=target.position;
            // While the hero moves and the user is not steering, yaw drifts toward the hero's
            // heading; 1-exp(-k·dt) keeps the rate independent of frame rate.
            if(!testInput&&!Captured&&speed>.002f)yaw=Mathf.LerpAngle(yaw,target.eulerAngles.y,1-Mathf.Exp(-2.6f*Time.deltaTime));
            focus=Vector3.Lerp(focus,target.position+Vector3.up*focusHeight,1-Mathf.Exp(-14*Time.deltaTime));
            // ramp rises from 0 to 1 as transition runs out; at 0 the displayed values equal pitch
            // and distance.
            transition=Mathf.Max(0,transition-Time.deltaTime);var ramp=Mathf.SmoothStep(0,1,1-transition/.45f);
            var displayPitch=Mathf.Lerp(fromPitch,pitch,ramp);var displayDistance=Mathf.Lerp(fromDistance,distance,ramp);
            var rotation=Quaternion.Euler(displayPitch,yaw,0);var direction=rotation*Vector3.back;var length=displayDistance;
            // Shortens the boom to just before any layer-29 collider between focus and camera,
            // keeping at least 0.25 and ignoring triggers.
            if(Physics.SphereCast(focus,.18f,direction,out var hit,displayDistance,1<<29,QueryTriggerInteraction.Ignore))length=Mathf.Max(.25f,hit.distance-.12f);
            transform.SetPositionAndRotation(focus+direction*length,rotation);
            // The main camera drops layer 30, while the reference camera draws the same layers
            // minus 29 plus 30 from the identical pose and field of view.
            var rendered=GetComponent<Camera>();rendered.cullingMask&=~(1<<30);
            if(world.referenceCamera){world.referenceCamera.cullingMask=(rendered.cullingMask&~(1<<29))|(1<<30);world.referenceCamera.transform.SetPositionAndRotation(transform.position,transform.rotation);world.referenceCamera.fieldOfView=rendered.fieldOfView;}
            // Mirrors the logical pitch and distance, not the blended display values, onto the
            // disabled ExplorerCamera.
            var gameplayCamera=GetComponent<ExplorerCamera>();gameplayCamera.yaw=yaw;gameplayCamera.pitch=pitch;gameplayCamera.distance=distance;
        }
    }
}
