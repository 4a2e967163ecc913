/*
 * Runs a free-flight camera mode. Enter records the follow camera's pose, suspends the camera
 * follower, controls, HUD, tour and locomotion behaviours, freezes the hero's animators and hides
 * the HUD canvas. Update turns keyboard and mouse input into Look, SetSpeed and Move calls, and
 * OnGUI draws the mode buttons and hints. Leaving runs ReturnToPlayer, which waits for the world
 * to prepare around the hero before Restore puts every recorded state back. Initialize must run
 * first; it also sets Current to this instance.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV5
{
    /// Camera-as-player fly mode.
    [DefaultExecutionOrder(125)]
    public sealed class RegionGodMode : MonoBehaviour
    {
        public bool testInput;
        public float speed=240f;
        public static RegionGodMode Current{ get; private set; }
        public bool God{ get; private set; }
        public bool Returning{ get; private set; }
        public TravelControls Controls=>controls;
        TravelControls controls; TravelCamera follow; RegionTour tour;
        /// <summary>
        /// Maps each suspended behaviour to its enabled flag before suspension, so Restore returns
        /// each one to exactly that state.
        /// </summary>
        readonly Dictionary<Behaviour,bool> enabledStates=new Dictionary<Behaviour,bool>();
        readonly Dictionary<Animator,float> animationSpeeds=new Dictionary<Animator,float>();
        bool hudShown, looking; Vector3 priorPosition; Quaternion priorRotation; float yaw,pitch;
        public void Initialize(TravelControls owner){ controls=owner; follow=owner.cameraControl; tour=FindAnyObjectByType<RegionTour>(); Current=this; }
        public void Toggle(){ if(Returning||!controls||!controls.Ready)return; if(God)StartCoroutine(ReturnToPlayer());else Enter(); }
        /// <summary>
        /// The first record wins, so a behaviour suspended twice keeps its true original flag
        /// rather than the already-cleared one.
        /// </summary>
        void Suspend(Behaviour b){ if(!b||enabledStates.ContainsKey(b))return; enabledStates[b]=b.enabled; b.enabled=false; }
        public void Enter()
        {
            if(God||Returning||!controls||!controls.Ready)return;
            priorPosition=follow.transform.position; priorRotation=follow.transform.rotation;
            // DeltaAngle maps the 0–360 euler x into ±180 (350 becomes -10), so the ±89 clamp in
            // Look works.
            yaw=priorRotation.eulerAngles.y; pitch=Mathf.DeltaAngle(0,priorRotation.eulerAngles.x);
            enabledStates.Clear(); Suspend(follow); Suspend(controls); Suspend(controls.hud); Suspend(tour);
            foreach(var item in FindObjectsByType<TravelDirectionalLocomotion>(FindObjectsSortMode.None))Suspend(item);
            // hudShown lets Restore leave a HUD hidden if it was already hidden before flight.
            hudShown=controls.hud&&controls.hud.canvas&&controls.hud.canvas.enabled; if(controls.hud&&controls.hud.canvas)controls.hud.canvas.enabled=false;
            animationSpeeds.Clear();
            foreach(var a in controls.Hero.GetComponentsInChildren<Animator>(true)){animationSpeeds[a]=a.speed;a.speed=0;}
            controls.world.inspectionFocus=follow.transform; God=true; ReleaseMouse();
        }
        public IEnumerator ReturnToPlayer()
        {
            if(!God||Returning)yield break;
            // Returning blocks Toggle, Move and input until the world finishes preparing.
            Returning=true; ReleaseMouse(); controls.world.inspectionFocus=null;
            yield return controls.world.PrepareAt(controls.Hero.position); Restore(); Returning=false;
        }
        void Restore()
        {
            if(controls&&controls.world)controls.world.inspectionFocus=null;
            if(follow)follow.transform.SetPositionAndRotation(priorPosition,priorRotation);
            foreach(var p in animationSpeeds)if(p.Key)p.Key.speed=p.Value; animationSpeeds.Clear();
            foreach(var p in enabledStates)if(p.Key)p.Key.enabled=p.Value; enabledStates.Clear();
            if(controls&&controls.hud&&controls.hud.canvas)controls.hud.canvas.enabled=hudShown;
            God=false; ReleaseMouse();
        }
        void ReleaseMouse(){ looking=false; Cursor.lockState=CursorLockMode.None; Cursor.visible=true; }
        void OnApplicationFocus(bool focused){ if(!focused)ReleaseMouse(); }
        /// <summary>
        /// Disabling mid-flight restores everything at once and clears Returning, so a later Toggle
        /// is not blocked.
        /// </summary>
        void OnDisable(){ Returning=false; if(God)Restore(); }
        void OnDestroy(){ if(Current==this)Current=null; }
        public void SetSpeed(float value){ speed=Mathf.Clamp(value,20,1200); }
        /// <summary>
        /// Pitch stays within ±89 so the view never flips over vertical; roll is always zero.
        /// </summary>
        public void Look(float horizontal,float vertical){ yaw+=horizontal; pitch=Mathf.Clamp(pitch+vertical,-89,89); follow.transform.rotation=Quaternion.Euler(pitch,yaw,0); }
        public void Move(Vector3 local,float dt,bool boost)
        {
            if(!God||Returning)return;
            // Vertical input uses world up rather than the camera's up, so climbing is straight up
            // whatever the pitch.
            Transform t=follow.transform; Vector3 world=t.right*local.x+Vector3.up*local.y+t.forward*local.z;
            // ClampMagnitude keeps diagonals at full speed, not faster: (1,0,1) has length 1.41
            // and is scaled to 1. With speed 240, boost and dt 0.02, one step is 240·4·0.02 = 19.2
            // units.
            Vector3 p=t.position+Vector3.ClampMagnitude(world,1)*speed*(boost?4:1)*Mathf.Max(0,dt);
            p.x=Mathf.Clamp(p.x,-1990,1990); p.z=Mathf.Clamp(p.z,-1990,1990); p.y=Mathf.Clamp(p.y,-80,1500);
            t.position=p;
        }
        void Update()
        {
            float Axis(KeyCode plus,KeyCode minus)=>(Input.GetKey(plus)?1:0)-(Input.GetKey(minus)?1:0);
            // With testInput set, no keys are read, so Toggle, Look and Move are driven from
            // outside.
            if(!controls||!controls.Ready||testInput)return;
            if(!TravelHud.Typing && Input.GetKeyDown(KeyCode.G)){ Toggle(); return; }
            if(!God||Returning||TravelHud.Typing)return;
            // The mouse y is flipped to GUI coordinates. The rect spans from the status box down
            // to the hint box (y 4 to 105), so clicks and scrolling over the panel are ignored.
            Vector2 mouse=new Vector2(Input.mousePosition.x,Screen.height-Input.mousePosition.y); bool panel=new Rect(Screen.width/2-330,4,660,101).Contains(mouse);
            if(Input.GetKeyDown(KeyCode.Escape)){Toggle();return;}
            if(Input.GetMouseButtonDown(1)&&!panel)looking=true;
            if(!Input.GetMouseButton(1))ReleaseMouse();
            if(looking){ Cursor.lockState=CursorLockMode.Locked; Cursor.visible=false;
                Look(Input.GetAxisRaw("Mouse X")*1.8f,-Input.GetAxisRaw("Mouse Y")*1.8f); }
            // Each wheel notch multiplies speed by 1.25 (240 becomes 300, or 192 going down), and
            // SetSpeed clamps the result to 20–1200.
            if(!panel)SetSpeed(speed*Mathf.Pow(1.25f,Input.mouseScrollDelta.y));
            // Unscaled time keeps flight working while the game's time scale is changed.
            Move(new Vector3(Axis(KeyCode.D,KeyCode.A),Axis(KeyCode.Space,KeyCode.X)+Axis(KeyCode.E,KeyCode.Q),Axis(KeyCode.W,KeyCode.S)),Time.unscaledDeltaTime,Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightShift));
        }
        void OnGUI()
        {
            if(!controls||!controls.Ready)return; float center=Screen.width/2; GUI.depth=-100;
            // Both buttons are greyed out while returning; each one toggles only when it would
            // change the mode.
            GUI.Box(new Rect(center-190,35,380,37),""); GUI.enabled=!Returning;
            Color priorColor=GUI.backgroundColor; GUI.backgroundColor=!God?new Color(.55f,.85f,1):Color.white;
            if(GUI.Button(new Rect(center-184,40,178,27),"PLAYER")&&God)Toggle();
            GUI.backgroundColor=God?new Color(.55f,.85f,1):Color.white;
            if(GUI.Button(new Rect(center+6,40,178,27),"GOD / FREE FLIGHT · G")&&!God)Toggle();
            GUI.backgroundColor=priorColor; GUI.enabled=true;
            if(!God)return;
            GUI.Box(new Rect(center-330,4,660,29),Returning?"Returning to player — loading nearby terrain":"GOD MODE · free flight · "+speed.ToString("F0")+" m/s · Shift: 4× boost");
            GUI.Box(new Rect(center-330,77,660,28),"WASD fly · Right-drag look · Space/E up · X/Q down · Wheel speed · G/Esc return");
        }
    }
}
