/*
 * Summon spawns a point light with a glowing sphere that follows a hero transform for the given
 * duration. A static reference keeps one wisp alive, so a new summon destroys the old one. Each
 * frame a 0–1 Strength is computed from a 0.4 s fade-in times a fade-out over the last 1.5 s, then
 * published statically and used to scale the light and orb. The wisp removes itself when time runs
 * out or the hero is gone. Dismiss only pulls the end time forward so that the same path runs.
 */
using UnityEngine;

namespace MeldeMex
{
    /// <summary>A small light the hero conjures, following them for a limited
    /// span. It fades in when summoned and dims down to nothing before it goes.</summary>
    public sealed class LightWisp : MonoBehaviour
    {
        /// <summary>
        /// Shared brightness factor for other code; reset to 0 when the wisp goes away.
        /// </summary>
        public static float Strength {get;private set;}
        private static LightWisp current;

        private Transform hero;private float endsAt;private float born;
        private Light glow;private Transform orb;

        public static void Summon(Transform hero,float duration)
        {
            if(current)Destroy(current.gameObject);          // one wisp at a time
            var wisp=new GameObject("Light wisp").AddComponent<LightWisp>();
            current=wisp;wisp.hero=hero;wisp.endsAt=Time.time+duration;wisp.born=Time.time;
            wisp.transform.position=hero.position+Vector3.up*2.6f;

            wisp.glow=wisp.gameObject.AddComponent<Light>();
            wisp.glow.type=LightType.Point;wisp.glow.range=30f;
            wisp.glow.color=new Color(.86f,.93f,1f);wisp.glow.shadows=LightShadows.None;
            wisp.glow.renderMode=LightRenderMode.ForcePixel;

            var body=GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(body.GetComponent<Collider>());
            body.name="Orb";body.transform.SetParent(wisp.transform,false);
            body.transform.localScale=Vector3.one*0.32f;wisp.orb=body.transform;
            var renderer=body.GetComponent<Renderer>();
            renderer.sharedMaterial=MagicBolt.GlowMaterial;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            var block=new MaterialPropertyBlock();block.SetColor("_BaseColor",new Color(1.4f,1.5f,1.7f));renderer.SetPropertyBlock(block);

            ArenaVfxLibrary.AttachWisp(wisp.transform);
            ArenaVfxLibrary.LightBurst(hero.position);
        }

        public static void Dismiss()
        {
            // Min keeps an earlier end time. The fade factor drops to near zero at once, so a
            // dismissed wisp vanishes without a gradual fade.
            if(current)current.endsAt=Mathf.Min(current.endsAt,Time.time+0.01f);
        }

        private void Update()
        {
            float remaining=endsAt-Time.time;
            float appear=Mathf.Clamp01((Time.time-born)/0.4f);
            // Example: with 0.75 s left, fade is 0.5; above 1.5 s left it stays 1.
            float fade=Mathf.Clamp01(remaining/1.5f);
            Strength=appear*fade;

            if(remaining<=0f||!hero){Strength=0f;if(current==this)current=null;Destroy(gameObject);return;}

            // It floats above and to the side of its keeper, drifting gently
            // rather than snapping.
            float t=Time.time-born;
            Vector3 home=hero.position+hero.right*0.8f+Vector3.up*(2.6f+Mathf.Sin(t*2.2f)*0.18f)-hero.forward*0.3f;
            // The exponential factor makes smoothing independent of frame rate; at 60 fps it
            // closes about 9.5% of the gap per frame.
            transform.position=Vector3.Lerp(transform.position,home,1f-Mathf.Exp(-6f*Time.deltaTime));

            glow.intensity=Strength*(4.2f+Mathf.Sin(t*7f)*0.25f);
            // The 0.2 floor keeps the orb slightly visible even as Strength nears zero.
            if(orb)orb.localScale=Vector3.one*(0.28f+0.05f*Mathf.Sin(t*5f))*Mathf.Max(0.2f,Strength);
        }

        /// <summary>
        /// The check stops a replaced wisp, whose destroy runs after Summon has reassigned current,
        /// from clearing its successor's reference and Strength.
        /// </summary>
        private void OnDestroy(){if(current==this){current=null;Strength=0f;}}
    }
}
