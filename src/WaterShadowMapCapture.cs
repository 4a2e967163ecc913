using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Captures the directional light's shadow map after it is rendered into the global
/// texture <c>_WaterCascadeShadowMap</c> so the water shader can sample it.
/// The sampling mode is set to <see cref="ShadowSamplingMode.RawDepth"/> so the
/// shader reads the raw depth values.
/// </summary>
[RequireComponent(typeof(Light))]
[ExecuteAlways]
[DisallowMultipleComponent]
public class WaterShadowMapCapture : MonoBehaviour
{
    private Light _light;
    private CommandBuffer _commandBuffer;

    private static readonly int WaterCascadeShadowMapId = Shader.PropertyToID("_WaterCascadeShadowMap");

    private void OnEnable()
    {
        _light = GetComponent<Light>();
        // No buffer is made for other light types. The null checks in OnDisable cover that case.
        if (_light.type != LightType.Directional)
        {
            return;
        }

        _commandBuffer = new CommandBuffer
        {
            name = "Capture Cascade Shadow Map (Water)"
        };
        // At AfterShadowMap the active target is the shadow map. Raw depth is set before binding
        // it, so shaders read depth instead of comparison results.
        _commandBuffer.SetShadowSamplingMode(BuiltinRenderTextureType.CurrentActive, ShadowSamplingMode.RawDepth);
        _commandBuffer.SetGlobalTexture(WaterCascadeShadowMapId, BuiltinRenderTextureType.CurrentActive);
        _light.AddCommandBuffer(LightEvent.AfterShadowMap, _commandBuffer);
    }

    private void OnDisable()
    {
        if (_light != null && _commandBuffer != null)
        {
            // The buffer is removed from the light before it is released.
            _light.RemoveCommandBuffer(LightEvent.AfterShadowMap, _commandBuffer);
        }

        if (_commandBuffer != null)
        {
            _commandBuffer.Release();
            _commandBuffer = null;
        }
    }
}
