/*
 * Spawn creates a collider-free sphere at the given point, gives it one material shared by all
 * flashes and tints it per instance through a property block. The attached component then grows it
 * from 0.45 to 2 times the requested size over its duration and destroys it.
 */
using UnityEngine;

namespace MeldeMex
{
    /// <summary>Lightweight impact flash for slashes and hits.</summary>
    public class ImpactFx : MonoBehaviour
    {
        private static Material sharedMaterial;
        /// <summary>
        /// One block is reused for every spawn; GetPropertyBlock refills it from the new renderer
        /// before the color is set.
        /// </summary>
        private static readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        private Vector3 baseScale;
        private float age, lifetime;
        public static void Spawn(Vector3 position, Color color, float size, float duration)
        {
            var quad=GameObject.CreatePrimitive(PrimitiveType.Sphere);quad.name="Impact • short-lived";var collider=quad.GetComponent<Collider>();
            if(collider)Destroy(collider);
            if(!sharedMaterial)sharedMaterial=new Material(Shader.Find("Universal Render Pipeline/Unlit")??Shader.Find("Unlit/Color"));
            var renderer=quad.GetComponent<Renderer>();
            renderer.sharedMaterial=sharedMaterial;
            renderer.GetPropertyBlock(_block);
            // Both _BaseColor and _Color are set so the tint applies with either shader chosen
            // above.
            _block.SetColor("_BaseColor",color);
            _block.SetColor("_Color",color);
            renderer.SetPropertyBlock(_block);
            quad.transform.position=position;var fx=quad.AddComponent<ImpactFx>();fx.baseScale=Vector3.one*size;fx.lifetime=duration;
        }
        void Update()
        {age+=Time.deltaTime;float progress=Mathf.Clamp01(age/Mathf.Max(0.01f,lifetime));transform.localScale=baseScale*Mathf.Lerp(.45f,2f,progress);if(progress>=1)Destroy(gameObject);}
    }
}
