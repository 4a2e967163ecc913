/*
 * Keeps a hidden, unsaved quad carrying fogMaterial just beyond the near clip plane of the camera
 * on this object, and turns on that camera's depth texture. The quad is created on enable and
 * destroyed on disable.
 */
using UnityEngine;

[ExecuteInEditMode]
public class FogPostProcess : MonoBehaviour
{
    public Material fogMaterial;

    GameObject _quadObject;
    Camera _cam;

    void OnEnable()
    {
        _cam = GetComponent<Camera>();
        _cam.depthTextureMode = DepthTextureMode.Depth;
        CreateQuad();
    }

    void OnDisable()
    {
        if (_quadObject != null)
            DestroyImmediate(_quadObject);
    }

    void CreateQuad()
    {
        _quadObject = GameObject.CreatePrimitive(PrimitiveType.Quad);
        _quadObject.name = "FogQuad";
        _quadObject.hideFlags = HideFlags.HideAndDontSave;
        _quadObject.transform.SetParent(transform, false);

        float z = _cam.nearClipPlane + 0.01f;
        _quadObject.transform.localPosition = new Vector3(0, 0, z);
        _quadObject.transform.localRotation = Quaternion.identity;

        _quadObject.GetComponent<MeshRenderer>().material = fogMaterial;
        // The primitive comes with a collider, which is removed.
        DestroyImmediate(_quadObject.GetComponent<Collider>());
    }

    void LateUpdate()
    {
        if (_quadObject == null) return;

        float z = _quadObject.transform.localPosition.z;
        // Sizes the quad to fill the view at its distance: fov 60 and z 0.31 give height
        // 2·tan30°·0.31 ≈ 0.36, and at aspect 1.78 a width of about 0.64.
        float height = Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * z * 2f;
        float width = height * _cam.aspect;
        _quadObject.transform.localScale = new Vector3(width, height, 1f);
    }
}
