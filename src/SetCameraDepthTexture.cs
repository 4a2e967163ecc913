/*
 * Adds depth texture rendering to the main camera on enable, keeping its other modes.
 */
using UnityEngine;
public class SetCameraDepthTexture : MonoBehaviour
{
    void OnEnable()
    {
        if (Camera.main != null)
            Camera.main.depthTextureMode |= DepthTextureMode.Depth;
    }
}
