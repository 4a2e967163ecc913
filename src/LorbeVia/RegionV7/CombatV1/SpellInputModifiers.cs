/*
 * Records from key-down GUI events which action-bar key was pressed, on which frame, and whether
 * Shift was held. ForSlot answers that for other code. The two motion classes are plain
 * serializable data records.
 */
namespace MeldeMex.LorbeVia.RegionV7.CombatV1;
using System; using System.Collections.Generic; using System.IO; using System.Linq;
using UnityEngine; using UnityEngine.EventSystems; using UnityEngine.UI; using TMPro;

[Serializable] public class SpellMotionClip { public string state, path; public float length, peak; }
[Serializable] public class SpellMotionLibrary { public bool complete; public SpellMotionClip[] clips; }

[DefaultExecutionOrder(-1000)]
public sealed class SpellInputModifiers:MonoBehaviour{
    static SpellInputModifiers current;
    readonly int[] frames=new int[12];
    readonly bool[] shifts=new bool[12];
    /// <summary>
    /// Starting every frame at -10 makes each slot read as stale until its key is seen.
    /// </summary>
    void OnEnable(){current=this;for(int i=0;i<frames.Length;i++)frames[i]=-10;}
    void OnDisable(){if(current==this)current=null;}
    void OnGUI(){
        Event e=Event.current;
        if(e.type!=EventType.KeyDown)return;
        // Keys 1–9 map to slots 0–8 because Alpha1 is 49. 0 maps to slot 9, minus to 10 and equals
        // to 11.
        int slot=e.keyCode>=KeyCode.Alpha1&&e.keyCode<=KeyCode.Alpha9?(int)e.keyCode-49:e.keyCode==KeyCode.Alpha0?9:e.keyCode==KeyCode.Minus?10:e.keyCode==KeyCode.Equals?11:-1;
        if(slot<0)return;
        frames[slot]=Time.frameCount;shifts[slot]=e.shift;
    }
    public static bool ForSlot(int slot,bool fallback){
        // A press counts on its own frame and the next one. Otherwise, and also with no live
        // instance or an out-of-range slot, the caller's fallback comes back.
        if(!current||slot<0||slot>=12||Time.frameCount-current.frames[slot]>1)return fallback;
        return current.shifts[slot];
    }
}
