using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Attaches a <see cref="WaterShadowMapCapture"/> to the main directional light so the
/// water shader can sample the light's shadow map through <c>_WaterCascadeShadowMap</c>.
///
/// Also publishes a 1×1 white single-channel float placeholder into <c>_WaterCascadeShadowMap</c>
/// in <c>OnEnable</c> / <c>Reset</c> so the effect is a clean no-op while the light lacks the
/// capture hook, instead of sampling the default black texture and producing pitch black water.
/// </summary>
[ExecuteAlways]
[DisallowMultipleComponent]
[AddComponentMenu("Elsalio/Water/Water Shadow Auto Setup")]
public class WaterShadowAutoSetup : MonoBehaviour
{
    private static Texture2D s_StubShadowTexture;

    private static readonly int WaterCascadeShadowMapId = Shader.PropertyToID("_WaterCascadeShadowMap");

    private void OnEnable()
    {
        EnsureCaptureOnMainLight();
    }

    private void Reset()
    {
        EnsureCaptureOnMainLight();
    }

    /// <summary>
    /// Publishes the stub cascade texture, enables the main camera's depth texture and attaches
    /// the capture component to the main directional light.
    /// </summary>
    public static void EnsureCaptureOnMainLight()
    {
        // The white stub is bound first on every call. The capture buffer replaces it whenever the
        // light's shadow map renders.
        Shader.SetGlobalTexture(WaterCascadeShadowMapId, GetOrCreateStubTexture());
        EnsureCameraDepthTexture();

        Light mainLight = FindMainDirectionalLight();
        if (mainLight == null)
        {
            return;
        }

        // Only one capture component per light.
        if (mainLight.GetComponent<WaterShadowMapCapture>() != null)
        {
            return;
        }

        mainLight.gameObject.AddComponent<WaterShadowMapCapture>();
    }

    // 1x1 single-channel float white placeholder.
    private static Texture2D GetOrCreateStubTexture()
    {
        // A single stub is shared by all instances. It is hidden and never saved, so it must not
        // be destroyed with the scene.
        if (s_StubShadowTexture != null)
        {
            return s_StubShadowTexture;
        }

        Texture2D stub = new Texture2D(1, 1, TextureFormat.RFloat, false)
        {
            name = "WaterShadowStub",
            hideFlags = HideFlags.HideAndDontSave,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Point
        };

        s_StubShadowTexture = stub;
        // White puts 1.0 in the single red channel.
        s_StubShadowTexture.SetPixel(0, 0, Color.white);
        s_StubShadowTexture.Apply();
        return s_StubShadowTexture;
    }

    private static Light FindMainDirectionalLight()
    {
        Light sun = RenderSettings.sun;
        // The scene sun is accepted even without shadows. The fallback search below requires them.
        if (sun != null && sun.type == LightType.Directional && sun.isActiveAndEnabled)
        {
            return sun;
        }

        Light[] lights = FindObjectsByType<Light>(FindObjectsSortMode.None);
        Light best = null;
        float bestScore = -1f;

        foreach (Light candidate in lights)
        {
            if (candidate == null)
            {
                continue;
            }

            if (candidate.type != LightType.Directional)
            {
                continue;
            }

            if (candidate.shadows == LightShadows.None)
            {
                continue;
            }

            if (!candidate.isActiveAndEnabled)
            {
                continue;
            }

            // The brightest light wins. On ties the first one found stays, and the search order is
            // unspecified.
            float score = candidate.intensity;
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        return best;
    }

    private static void EnsureCameraDepthTexture()
    {
        if (Camera.main != null)
        {
            // OR keeps any depth modes already set on the camera.
            Camera.main.depthTextureMode |= DepthTextureMode.Depth;
        }
    }
}
