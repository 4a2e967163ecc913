/*
 * Keeps a lake surface, its underwater volume and a camera overlay in step with the object's
 * transform. When Update sees the position or scale change, it rebuilds flat surface bounds from
 * the scale and reruns Initialize. That sets up the lake material and property block with terrain
 * heightmap data and, two seconds later, a reflection probe texture. It also sizes a box collider
 * to the surface extended down by waterDepth and recreates a quad parented to the camera. The
 * steps must run in this order: InitMaterial builds lakeBoundsWithDepth and the material copy that
 * InitCollision and CreateQuad then use.
 */
using UnityEngine;

namespace Elsalio
{
    [ExecuteAlways]
    public class LakeTool : MonoBehaviour
    {
        /// <summary>
        /// Transform values from the last rebuild; Update compares against them, and OnDisable
        /// zeroes prevScale to force a rebuild.
        /// </summary>
        Vector3 prevPos, prevScale;

        MaterialPropertyBlock materialPropertyBlock;
        public Camera cam;

        /// <summary>
        /// Footprint per unit of local scale, so a scale of (10, 1, 6) gives a 10 by 6 surface.
        /// </summary>
        const float startingSize = 1f;

        /// <summary>
        /// lakeBounds is the flat surface rectangle with zero height; lakeBoundsWithDepth extends
        /// it downward through the water volume.
        /// </summary>
        Bounds lakeBounds, lakeBoundsWithDepth;
        public Material lakeMaterial;

        public BoxCollider boxCollider;

        bool isCurrentlyUnderwater;

        public Material underwaterMaterial;
        /// <summary>
        /// Copy of underwaterMaterial, so the water height and bounds set on it do not change the
        /// shared asset; the camera quad renders with this copy.
        /// </summary>
        Material underwaterMaterialInstance;

        GameObject quadObject;

        public float waterDepth = 20f;

        void Initialize()
        {
            // Overwrites any camera assigned in the inspector on every rebuild.
            cam = Camera.main;
            InitMaterial();
            InitCollision();
            CreateQuad();
        }

        void InitMaterial()
        {
            // Both early returns skip everything below, including the depth bounds that
            // InitCollision reads afterwards.
            if (lakeMaterial == null)
            {
                Debug.LogError("Lake Material is NOT Valid!");
                return;
            }
            
            if (underwaterMaterial == null)
            {
                Debug.LogError("Underwater Material is NOT Valid!");
                return;
            }
            
            lakeBounds.size = new Vector3(lakeBounds.size.x, 0, lakeBounds.size.z);

            Vector3 centerWithDepth = lakeBounds.center;
            // The box hangs below the surface: with waterDepth 20 and localScale.y 2, the centre
            // drops 20 and the height grows from 0 to 40, so it spans from the surface down to 40
            // below.
            centerWithDepth.y -= waterDepth * transform.localScale.y / 2f;
            Vector3 sizeWithDepth = lakeBounds.size;
            sizeWithDepth.y += waterDepth * transform.localScale.y;
            lakeBoundsWithDepth = new Bounds(centerWithDepth, sizeWithDepth);

            materialPropertyBlock = new MaterialPropertyBlock();

            underwaterMaterialInstance = new Material(underwaterMaterial);
            underwaterMaterialInstance.SetFloat("_WaterHeight", transform.position.y);
            underwaterMaterialInstance.SetVector("_LakeBoundsMin", lakeBoundsWithDepth.min);
            underwaterMaterialInstance.SetVector("_LakeBoundsMax", lakeBoundsWithDepth.max);

            // The reflection probe texture is looked up two seconds later instead of now.
            Invoke(nameof(InitReflectionProbe), 2f);
            
            Terrain terrain = Terrain.activeTerrain;
            // A terrain with no data or no heightmap is skipped silently; only a missing terrain
            // logs the warning.
            if (terrain != null)
            {
                TerrainData terrainData = terrain.terrainData;

                if (terrainData != null)
                {
                    RenderTexture heightMap = terrainData.heightmapTexture;

                    if (heightMap != null)
                    {
                        Vector3 terrainPos = terrain.transform.position;
                        Vector3 terrainSize = terrainData.size;

                        Vector4 posAndSize = new Vector4(terrainPos.x, terrainPos.z, terrainSize.x, terrainSize.z);
                        float heightScale = terrainData.heightmapScale.y * 2f;
                        materialPropertyBlock.SetTexture("_TerrainHeightMap", heightMap);
                        materialPropertyBlock.SetVector("_TerrainPosAndSize", posAndSize);
                        // Packs twice the heightmap's vertical scale into x and the terrain's base
                        // height into y.
                        materialPropertyBlock.SetVector("_TerrainHeight", new Vector4(heightScale, terrainPos.y, 0, 0));
                    }
                }
            }
            else
            {
                Debug.LogWarning("No active terrain found. Terrain height data will not be available in the shader.");
            }
            
            MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
            
            if (meshRenderer != null)
            {
                meshRenderer.sharedMaterial = lakeMaterial;
                // The property block carries per-renderer values while the shared material itself
                // stays unchanged.
                meshRenderer.SetPropertyBlock(materialPropertyBlock);
            }
        }

        void InitReflectionProbe()
        {
            // Only one probe is used, whichever one the search returns.
            ReflectionProbe reflectionProbe = FindAnyObjectByType<ReflectionProbe>();

            if (reflectionProbe != null)
            {
                // Other probe modes fall to default and set no texture, but the block is still
                // reapplied below.
                switch (reflectionProbe.mode)
                {
                    default:
                        break;
                    case UnityEngine.Rendering.ReflectionProbeMode.Baked:

                        Texture bakedTexture = reflectionProbe.bakedTexture;

                        if (bakedTexture != null)
                        {
                            materialPropertyBlock.SetTexture("_ReflectionProbeTexture", bakedTexture);
                        }
                        else
                            Debug.LogWarning("Baked Reflection Probe Texture NOT Valid!");
                        break;
                    
                    case UnityEngine.Rendering.ReflectionProbeMode.Realtime:

                        RenderTexture renderTexture = reflectionProbe.realtimeTexture;
                        if (renderTexture != null)
                        {
                            materialPropertyBlock.SetTexture("_ReflectionProbeTexture", renderTexture);
                        }
                        else
                            Debug.LogWarning("Real Time Reflection Probe Texture NOT Valid!");
                        break;
                    
                    case UnityEngine.Rendering.ReflectionProbeMode.Custom:
                        
                        Texture customBakedTexture = reflectionProbe.customBakedTexture;
                        if (customBakedTexture != null)
                        {
                            materialPropertyBlock.SetTexture("_ReflectionProbeTexture", customBakedTexture);
                        }
                        else
                            Debug.LogWarning("Custom Reflection Probe Texture NOT Valid!");
                        break;
                }
                // The renderer keeps a copy of the block, so the probe texture is handed over again.
                MeshRenderer meshRenderer = GetComponent<MeshRenderer>();

                if (meshRenderer != null)
                {
                    meshRenderer.SetPropertyBlock(materialPropertyBlock);
                }
            }
        }

        void InitCollision()
        {
            if (boxCollider == null)
            {
                // A collider is added only when none was assigned.
                boxCollider = gameObject.AddComponent<BoxCollider>();
            }
            
            Vector3 scale = transform.lossyScale;
            // BoxCollider centre and size are in local space, so the world bounds are converted
            // back. With no parent or rotation and scale (10, 2, 6), a world size of (10, 40, 6)
            // becomes (1, 20, 1).
            Vector3 colliderCenter = transform.InverseTransformPoint(lakeBoundsWithDepth.center);

            Vector3 size = transform.InverseTransformVector(lakeBoundsWithDepth.size);

            boxCollider.center = colliderCenter;
            boxCollider.size = size;
        }

        void Start()
        {
            // lakeBounds still has its default zero size here; the first Update, where prevPos and
            // prevScale start at zero, rebuilds with the real bounds.
            Initialize();
            WaterShadowAutoSetup.EnsureCaptureOnMainLight();
        }

        void Update()
        {
            Vector3 pos = transform.position;
            Vector3 scale = transform.localScale;

            if ((prevScale != scale) || (prevPos != pos))
            {
                // Built from localScale, not lossyScale.
                lakeBounds = new Bounds(pos, new Vector3(startingSize * scale.x, 0, startingSize * scale.z));
                prevPos = pos;
                prevScale = scale;
                Initialize();
            }

            // Tests the camera against the collider's world-space box, which Initialize must
            // already have set up along with cam.
            isCurrentlyUnderwater = boxCollider.bounds.Contains(cam.transform.position);
        }

        void OnDisable()
        {
            if (quadObject != null)
            {
                // DestroyImmediate is used because Destroy cannot be called in edit mode, where
                // ExecuteAlways also runs this.
                DestroyImmediate(quadObject);
            }
            // The next Update rebuilds the lake and its quad when it is enabled again.
            prevScale = Vector3.zero;
        }

        void CreateQuad()
        {
            if (quadObject != null)
            {
                DestroyImmediate(quadObject);
            }

            quadObject = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quadObject.name = "UnderwaterQuad";
            
            // Hidden and never saved with the scene, so the quad must be destroyed explicitly, as
            // here and in CreateQuad.
            quadObject.hideFlags = HideFlags.HideAndDontSave;
            // Passing false keeps the local position and rotation relative to the camera rather
            // than the world.
            quadObject.transform.SetParent(cam.transform, false);

            // Just beyond the near clip plane, so the quad is not clipped.
            float distance = cam.nearClipPlane + 0.01f;
            quadObject.transform.localPosition = new Vector3(0, 0, distance);
            quadObject.transform.localRotation = Quaternion.identity;

            Renderer renderer = quadObject.GetComponent<MeshRenderer>();
            renderer.material = underwaterMaterialInstance;

            Collider collider = quadObject.GetComponent<Collider>();
            // CreatePrimitive gives the quad a collider; removing it keeps the quad out of
            // physics.
            DestroyImmediate(collider);
        }

        void LateUpdate()
        {
            if (quadObject == null)
                return;

            float distance = quadObject.transform.localPosition.z;
            // Frustum height at this distance from the vertical field of view. For 60° at 0.31 it
            // is 2 × 0.577 × 0.31 ≈ 0.36, and a 16:9 aspect gives ≈ 0.64 wide; the quad is 1×1, so
            // scale equals size.
            float height = 2f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * distance;
            float width = height * cam.aspect;

            quadObject.transform.localScale = new Vector3(width, height, 1f);
        }

        void OnTriggerEnter(Collider other)
        {
        }

        void OnTriggerExit(Collider other)
        {
        }

        void OnRenderImage(RenderTexture src, RenderTexture dst)
        {
            // Copies the source image to the destination through underwaterMaterial.
            Graphics.Blit(src, dst, underwaterMaterial);
        }
    }
}
