/*
 * Pushes inspector values into the child particle system's emission, rotation, size and lifetime
 * settings, and into a private material copy. OnValidate runs every setter, whereas OnEnable only
 * caches references and rebuilds the material. The particle settings are therefore written only
 * when values are edited, and they persist on the particle system itself. Each setter does nothing
 * while the particle system reference is missing.
 */
using UnityEngine;

// Per-instance volumetric fog driven by a particle system. Attach to a GameObject that
// has a child GameObject with a ParticleSystem + ParticleSystemRenderer.
// The source material is cloned into a per-instance copy so each LocalFog keeps its own
// _Color / _EmissionColor without touching the shared material.

[ExecuteAlways]
public class LocalFog : MonoBehaviour
{
    [Tooltip("Particles emitted per second per square meter of the circle's emission surface.")]
    [Min(0f)]
    public float particlesPerSquareMeter = 3f;

    [Tooltip("Each particle gets a random Z angular velocity in [-rotationRate, +rotationRate] (degrees per second). Set to 0 to disable rotation over lifetime.")]
    [Min(0f)]
    public float rotationRate = 10f;

    [Header("Start Size (random per particle)")]
    [Min(0f)]
    public float startSizeMin = 1f;
    [Min(0f)]
    public float startSizeMax = 2f;

    [Header("Start Lifetime (random per particle)")]
    [Min(0f)]
    public float startLifetimeMin = 3f;
    [Min(0f)]
    public float startLifetimeMax = 5f;

    [Header("Material")]
    [Tooltip("Source material. We clone an instance from this and assign it to the particle renderer so each LocalFog has independent _Color / _EmissionColor.")]
    public Material sourceMaterial;
    public Color color = Color.white;

    [ColorUsage(true, true)]
    public Color emissionColor = Color.black;

    /// <summary>
    /// The first ParticleSystem found on this object or its children, and the renderer beside it.
    /// </summary>
    ParticleSystem _ps;
    ParticleSystemRenderer _renderer;
    Material _materialInstance;
    /// <summary>
    /// Remembers which material the copy was cloned from, so assigning a different sourceMaterial
    /// forces a new copy.
    /// </summary>
    Material _materialInstanceSource;

    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    /// <summary>
    /// CacheReferences must run first, because every setter below returns early on null references.
    /// </summary>
    void OnValidate()
    {
        CacheReferences();
        UpdateEmissionRate();
        UpdateRotationRate();
        UpdateStartSize();
        UpdateStartLifetime();
        UpdateMaterial();
    }

    void OnEnable()
    {
        CacheReferences();
        UpdateMaterial();
    }

    void OnDisable()
    {
        // The material copy is destroyed. A new one is made on the next OnEnable or OnValidate.
        DestroyMaterialInstance();
    }

    void OnDestroy()
    {
        DestroyMaterialInstance();
    }

    /// <summary>
    /// Fills only empty references, so a particle system added later is picked up on the next call.
    /// </summary>
    void CacheReferences()
    {
        if (_ps == null)
        {
            _ps = GetComponentInChildren<ParticleSystem>();
        }

        if (_renderer == null && _ps != null)
        {
            _renderer = _ps.GetComponent<ParticleSystemRenderer>();
        }
    }

    /// <summary>
    /// Acts only for the Circle shape; with any other shape the current rate is left unchanged.
    /// </summary>
    void UpdateEmissionRate()
    {
        if (_ps == null)
        {
            return;
        }

        var sm = _ps.shape;
        if (sm.shapeType != ParticleSystemShapeType.Circle)
        {
            return;
        }

        Vector3 lossy = transform.lossyScale;
        float worldRadiusX = sm.radius * sm.scale.x * Mathf.Abs(lossy.x);
        float worldRadiusZ = sm.radius * sm.scale.y * Mathf.Abs(lossy.y);
        float area = Mathf.PI * worldRadiusX * worldRadiusZ;
        // The factor 1 − (1 − t)² is the fraction of the disk that emits. With t = 0.5 it is 0.75,
        // so radius 2 at unit scale gives π·4·0.75 ≈ 9.4 m², and at 3 particles per m² that is
        // about 28 particles per second. With t = 0 the rate drops to 0.
        float t = Mathf.Clamp01(sm.radiusThickness);
        float emitWeight = 1f - t;
        float effectiveArea = 1f - emitWeight * emitWeight;
        area *= effectiveArea;

        var main = _ps.emission;
        main.rateOverTime = new ParticleSystem.MinMaxCurve(particlesPerSquareMeter * area);
    }

    void UpdateRotationRate()
    {
        if (_ps == null)
        {
            return;
        }

        var rot = _ps.rotationOverLifetime;
        // The curve takes radians, so degrees are converted; the two-constant curve gives each
        // particle a random rate between ±radiansPerSec.
        float radiansPerSec = rotationRate * Mathf.Deg2Rad;
        rot.enabled = rotationRate > 0f;
        rot.z = new ParticleSystem.MinMaxCurve(-radiansPerSec, radiansPerSec);
    }

    void UpdateStartSize()
    {
        if (_ps == null)
        {
            return;
        }

        var main = _ps.main;
        // Sorting the two values keeps a valid range if the inspector fields are reversed: min 3
        // and max 2 become 2 to 3.
        float sizeMin = Mathf.Min(startSizeMin, startSizeMax);
        float sizeMax = Mathf.Max(startSizeMin, startSizeMax);
        main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
    }

    void UpdateStartLifetime()
    {
        if (_ps == null)
        {
            return;
        }

        var main = _ps.main;
        float lifetimeMin = Mathf.Min(startLifetimeMin, startLifetimeMax);
        float lifetimeMax = Mathf.Max(startLifetimeMin, startLifetimeMax);
        main.startLifetime = new ParticleSystem.MinMaxCurve(lifetimeMin, lifetimeMax);
    }

    /// <summary>
    /// A missing source destroys the copy. A copy is made when none exists or when the source has
    /// changed. Each color is written only if the shader declares that property.
    /// </summary>
    void UpdateMaterial()
    {
        if (_renderer == null)
        {
            return;
        }

        if (sourceMaterial == null)
        {
            DestroyMaterialInstance();
            return;
        }

        if (_materialInstance == null || _materialInstanceSource != sourceMaterial)
        {
            DestroyMaterialInstance();
            _materialInstance = new Material(sourceMaterial)
            {
                name = sourceMaterial.name + " (LocalFog Instance)"
            };
            _materialInstanceSource = sourceMaterial;
        }

        if (_materialInstance.HasProperty(ColorId))
        {
            _materialInstance.SetColor(ColorId, color);
        }

        if (_materialInstance.HasProperty(EmissionColorId))
        {
            _materialInstance.SetColor(EmissionColorId, emissionColor);

            // Any positive channel turns emission on, so black switches the keyword off.
            if (emissionColor.maxColorComponent > 0f)
            {
                _materialInstance.EnableKeyword("_EMISSION");
            }
            else
            {
                _materialInstance.DisableKeyword("_EMISSION");
            }
        }

        // The renderer is assigned only when it isn't already using the copy, so repeated calls
        // leave it untouched.
        if (_renderer.sharedMaterial != _materialInstance)
        {
            _renderer.sharedMaterial = _materialInstance;
        }
    }

    /// <summary>
    /// Destroy is used in play mode and DestroyImmediate in edit mode, where Destroy is not
    /// allowed. Clearing the source reference makes the next UpdateMaterial build a fresh copy.
    /// </summary>
    void DestroyMaterialInstance()
    {
        if (_materialInstance == null)
        {
            return;
        }

        if (Application.isPlaying)
        {
            Destroy(_materialInstance);
        }
        else
        {
            DestroyImmediate(_materialInstance);
        }

        _materialInstance = null;
        _materialInstanceSource = null;
    }
}
