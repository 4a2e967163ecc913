/*
 * Free-flight camera mode. Enter saves the follow camera's pose, disables the follow camera,
 * controls, HUD, tour and every directional locomotion component, hides the HUD canvas and freezes
 * the hero's animators. Update flies the camera from keys and mouse, and OnGUI draws a mode
 * toolbar. ReturnToPlayer waits for the world to prepare at the hero's position, then Restore
 * replays every recorded enabled flag, animator speed, HUD visibility and camera pose. Initialize
 * must run first; until then every entry point returns early.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV2 {
[DefaultExecutionOrder(125)]
public sealed class RegionGodMode : MonoBehaviour {
    public static RegionGodMode Current { get; private set; }
    public bool testInput;
    public float speed = 240f;
    TravelControls controls; TravelCamera follow; RegionTour tour;
    /// <summary>
    /// Holds the enabled flag each suspended behaviour had before god mode. Suspend writes it once
    /// per behaviour and Restore replays it.
    /// </summary>
    readonly Dictionary<Behaviour,bool> enabledStates=new Dictionary<Behaviour,bool>();
    readonly Dictionary<Animator,float> animationSpeeds=new Dictionary<Animator,float>();
    Vector3 priorPosition; Quaternion priorRotation; bool hudShown, looking;
    float yaw, pitch;
    public bool God { get; private set; }
    public bool Returning { get; private set; }
    public TravelControls Controls => controls;
    public void Initialize(TravelControls owner) { controls = owner; follow = owner.cameraControl; tour = FindAnyObjectByType<RegionTour>(); Current = this; }
    public void Toggle() { if (Returning || !controls || !controls.Ready) return; if (God) StartCoroutine(ReturnToPlayer()); else Enter(); }
    /// <summary>
    /// Null behaviours are ignored, and one already recorded is not overwritten, so the saved flag
    /// stays the state from before god mode.
    /// </summary>
    void Suspend(Behaviour b){if(!b || enabledStates.ContainsKey(b)) return; enabledStates[b]=b.enabled; b.enabled=false;}
    public void Enter() {
        if (God || Returning || !controls || !controls.Ready) return;
        priorPosition = follow.transform.position; priorRotation = follow.transform.rotation;
        // DeltaAngle maps the 0..360 Euler x to -180..180, so 350 becomes -10 and Look's ±89 clamp
        // starts from the real tilt.
        yaw = priorRotation.eulerAngles.y; pitch = Mathf.DeltaAngle(0f,priorRotation.eulerAngles.x);
        enabledStates.Clear(); Suspend(follow); Suspend(controls); Suspend(controls.hud); Suspend(tour);
        foreach (var locomotion in FindObjectsByType<TravelDirectionalLocomotion>(FindObjectsSortMode.None)) Suspend(locomotion);
        // The canvas visibility is captured before it is hidden, so Restore returns it to what it
        // was.
        hudShown = controls.hud && controls.hud.canvas && controls.hud.canvas.enabled; if (controls.hud && controls.hud.canvas) controls.hud.canvas.enabled=false;
        animationSpeeds.Clear();
        foreach (var animator in controls.Hero.GetComponentsInChildren<Animator>(true)) {
            animationSpeeds[animator]=animator.speed; animator.speed=0f;
        }
        controls.world.inspectionFocus = follow.transform;
        God = true; ReleaseMouse();
    }
    /// <summary>
    /// Returning blocks Toggle, Enter, Move and the OnGUI buttons until the world finishes
    /// preparing around the hero, then Restore runs.
    /// </summary>
    public IEnumerator ReturnToPlayer() {
        if (!God || Returning) yield break;
        Returning=true; ReleaseMouse();
        controls.world.inspectionFocus = null;
        yield return controls.world.PrepareAt(controls.Hero.position);
        Restore(); Returning=false;
    }
    void Restore() {
        if (controls && controls.world) controls.world.inspectionFocus = null;
        if (follow) follow.transform.SetPositionAndRotation(priorPosition,priorRotation);
        foreach(var entry in animationSpeeds) if(entry.Key) entry.Key.speed=entry.Value;
        animationSpeeds.Clear();
        foreach(var entry in enabledStates) if(entry.Key) entry.Key.enabled=entry.Value;
        enabledStates.Clear();
        if (controls && controls.hud && controls.hud.canvas) controls.hud.canvas.enabled=hudShown;
        God=false; ReleaseMouse();
    }
    void ReleaseMouse() { looking=false; Cursor.lockState=CursorLockMode.None; Cursor.visible=true; }
    void OnApplicationFocus(bool focused){ if (!focused) ReleaseMouse(); }
    /// <summary>
    /// If disabled while in god mode, state is restored at once and Returning is cleared so Toggle
    /// can work again later.
    /// </summary>
    void OnDisable(){ Returning=false; if (God) Restore(); }
    void OnDestroy(){ if(Current==this) Current=null; }
    public void SetSpeed(float value){ speed=Mathf.Clamp(value,20f,1200f); }
    public void Look(float horizontal,float vertical){ yaw+=horizontal; pitch=Mathf.Clamp(pitch+vertical,-89f,89f); follow.transform.rotation=Quaternion.Euler(pitch,yaw,0f); }
    public void Move(Vector3 local,float dt,bool boost) {
        if (!God || Returning) return;
        var d=follow.transform; Vector3 w=d.right*local.x+Vector3.up*local.y+d.forward*local.z;
        // ClampMagnitude keeps diagonals no faster than a single axis. Input (1,0,1) has length
        // 1.41 and becomes 1, so at 240 m/s with the ×4 boost and dt 0.02 the camera moves 19.2 m.
        Vector3 p=d.position+Vector3.ClampMagnitude(w,1f)*speed*(boost?4f:1f)*Mathf.Max(0f,dt);
        // Keeps the camera within ±1990 horizontally and between -80 and 1500 vertically.
        p.x=Mathf.Clamp(p.x,-1990,1990); p.z=Mathf.Clamp(p.z,-1990,1990); p.y=Mathf.Clamp(p.y,-80,1500); d.position=p;
    }
    void Update(){
        if(!controls || !controls.Ready || testInput) return;
        // Returns 1 or -1, or 0 when neither or both keys are held.
        float Axis(KeyCode plus,KeyCode minus){return (Input.GetKey(plus)?1:0)-(Input.GetKey(minus)?1:0);}
        if(!TravelHud.Typing && Input.GetKeyDown(KeyCode.G)) { Toggle(); return; }
        if(!God || Returning || TravelHud.Typing) return;
        // Mouse y is flipped to GUI coordinates, with the origin at top-left, so it can be tested
        // against the toolbar rect.
        Vector2 m=new Vector2(Input.mousePosition.x,Screen.height-Input.mousePosition.y);
        Rect toolbar=new Rect(Screen.width/2-330,4,660,101);
        if(Input.GetKeyDown(KeyCode.Escape)) { Toggle(); return; }
        if(Input.GetMouseButtonDown(1) && !toolbar.Contains(m)) looking=true;
        if(!Input.GetMouseButton(1)) ReleaseMouse();
        if(looking){Cursor.lockState=CursorLockMode.Locked;Cursor.visible=false;Look(Input.GetAxisRaw("Mouse X")*1.8f,-Input.GetAxisRaw("Mouse Y")*1.8f);}
        // Each wheel notch multiplies speed by 1.25, so 240 becomes 300, and SetSpeed then clamps
        // it to 20..1200.
        if(!toolbar.Contains(m)) SetSpeed(speed*Mathf.Pow(1.25f,Input.mouseScrollDelta.y));
        // Unscaled delta time keeps flight moving whatever Time.timeScale is.
        Move(new Vector3(Axis(KeyCode.D,KeyCode.A),Axis(KeyCode.Space,KeyCode.X)+Axis(KeyCode.E,KeyCode.Q),Axis(KeyCode.W,KeyCode.S)),Time.unscaledDeltaTime,Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightShift));
    }
    void OnGUI(){
        if(!controls || !controls.Ready) return;
        float x=Screen.width/2; GUI.depth=-100; GUI.Box(new Rect(x-190,35,380,37),"");
        GUI.enabled=!Returning;
        var old=GUI.backgroundColor; GUI.backgroundColor=!God?new Color(.55f,.85f,1f):Color.white;
        if(GUI.Button(new Rect(x-184,40,178,27),"PLAYER") && God) Toggle();
        GUI.backgroundColor=God?new Color(.55f,.85f,1f):Color.white;
        if(GUI.Button(new Rect(x+6,40,178,27),"GOD / FREE FLIGHT · G") && !God) Toggle();
        GUI.backgroundColor=old; GUI.enabled=true;
        if(God){ GUI.Box(new Rect(x-330,4,660,29),Returning?"Returning to player — loading nearby terrain":"GOD MODE · free flight · "+speed.ToString("F0")+" m/s · Shift: 4× boost"); GUI.Box(new Rect(x-330,77,660,28),"WASD fly · Right-drag look · Space/E up · X/Q down · Wheel speed · G/Esc return"); }
    }
}
}
