using UnityEngine;
using UnityEngine.Rendering;

namespace Quaranix
{
    /// <summary>
    /// Enqueue scans and let the shader show up to QueueSize scans at once.
    /// Attach this script to the Main Camera with the PostProcess shader.
    /// Set detectTag (e.g. ScannerTarget) and optional prefabToPlace to enable prefab spawning.
    /// </summary>
    public class HS_Map_scanner_Multi : MonoBehaviour
    {
        /// <summary>
        /// Ring buffer size; the 21st scan overwrites the oldest slot.
        /// </summary>
        private const int QueueSize = 20;
        /// <summary>
        /// Marks an empty slot: its w is below the -100000 threshold that UpdatePrefabSpawning
        /// skips.
        /// </summary>
        private static readonly Vector4 Garbage = new Vector4(-5000f, -5000f, -5000f, -999999f);

        public Material screenMat;
        public Transform scannerObject;
        public bool useMousePosition = false;
        [Header("Scan settings")]
        public float scanDuration = 2f;
        public float maxScanRange = 50f;

        [Header("Prefab spawning")]
        public string detectTag = "ScannerTarget";
        public GameObject prefabToPlace;
        public float prefabYOffset = 1f;

        /// <summary>
        /// Per slot, scanPts holds the origin in xyz and the start time in w. scanParams holds
        /// normalized yaw, duration, range and 1. Both share indices with scanSpawnStates.
        /// </summary>
        private Vector4[] scanPts = new Vector4[QueueSize];
        private Vector4[] scanParams = new Vector4[QueueSize];
        private int head = 0;
        private bool initialized = false;

        private bool useOnRenderImage = true;

        private Material runtimeMat;

        void OnEnable()
        {
            if (screenMat != null)
            {
                runtimeMat = new Material(screenMat);
            }

            if (scannerObject == null)
            {
                scannerObject = this.transform;
            }

            // OnRenderImage applies the effect only when no render pipeline asset is assigned;
            // otherwise it copies the image through unchanged.
            useOnRenderImage = GraphicsSettings.defaultRenderPipeline == null;

            if (!initialized)
            {
                initialized = true;
                for (int i = 0; i < QueueSize; i++)
                {
                        scanPts[i] = Garbage;
                        scanParams[i] = Vector4.zero;
                        scanSpawnStates[i] = new ScanSpawnState();
                }
            }

            // Every enable starts with an empty queue and drops scans still running.
            ClearScans();
        }

        void OnDisable()
        {
            if (runtimeMat != null)
            {
                Destroy(runtimeMat);
            }
        }

        void OnDestroy()
        {
            ClearScans();
        }

        void ClearScans()
        {
            for (int i = 0; i < QueueSize; i++)
            {
                scanPts[i] = Garbage;
                scanParams[i] = Vector4.zero;
                scanSpawnStates[i] = new ScanSpawnState();
            }
            head = 0;
            // Pushing the cleared arrays stops old rings drawing before the next Update.
            if (screenMat != null)
            {
                screenMat.SetVectorArray("_ScanPts", scanPts);
                screenMat.SetVectorArray("_ScanParams", scanParams);
            }
        }

        void OnRenderImage(RenderTexture cameraView, RenderTexture textureView)
        {
            if (!useOnRenderImage)
            {
                Graphics.Blit(cameraView, textureView);
                return;
            }

            if (screenMat == null)
            {
                Graphics.Blit(cameraView, textureView);
                return;
            }

            // ensure material contains latest scan data
            screenMat.SetVectorArray("_ScanPts", scanPts);
            screenMat.SetVectorArray("_ScanParams", scanParams);
            // Floored at 0.0001 so the duration is never zero or negative, the same floor used for
            // progress in UpdatePrefabSpawning.
            screenMat.SetFloat("_ScanDuration", Mathf.Max(0.0001f, scanDuration));
            screenMat.SetFloat("_MaxScanRange", maxScanRange);

            Graphics.Blit(cameraView, textureView, screenMat, 0);
        }

        void Update()
        {
            // Safety checks
            if (screenMat == null || scannerObject == null)
            {
                return;
            }

            bool triggerPressed = false;

            // Mouse button
            if (!triggerPressed)
            {
                // True only on the frame the left button goes down, so holding it enqueues a
                // single scan.
                triggerPressed = Input.GetMouseButtonDown(0);
            }

            if (triggerPressed)
            {
                EnqueueScan();
            }

            // Update prefab spawning by progressing existing scans
            UpdatePrefabSpawning();

            // push queue to material
            screenMat.SetVectorArray("_ScanPts", scanPts);
            screenMat.SetVectorArray("_ScanParams", scanParams);
            // also update scan duration and range
            screenMat.SetFloat("_ScanDuration", Mathf.Max(0.0001f, scanDuration));
            screenMat.SetFloat("_MaxScanRange", maxScanRange);
        }

        void EnqueueScan()
        {
            float angle = scannerObject.eulerAngles.y;
            // Maps yaw to (0, 1] in reverse: 0° gives 1, 90° gives 0.75, and 450° also gives 0.75.
            float angleNormalized = 1f - Mathf.Repeat(angle, 360f) / 360f;

            // create a local Vector4 for the new center and time
            float timeNow = Time.time;

            // determine scan origin: default from scannerObject position, but if useMousePosition is enabled,
            // raycast from main camera through mouse position to find world hit point and use that as origin.
            Vector3 originPos = scannerObject.position;
            if (useMousePosition)
            {
                var cam = Camera.main;
                // If no camera is found, the scan starts at scannerObject.
                if (cam == null) cam = Camera.current;
                if (cam != null)
                {
                    // Get mouse position vector (Vector3 with z=0)
                    Vector3 mousePos = Vector3.zero;
                    mousePos = Input.mousePosition;
                    Ray ray = cam.ScreenPointToRay(mousePos);
                    RaycastHit hit;
                    // Rays reach twice the range on default raycast layers. On a miss the origin
                    // goes min(range, 10) along the ray, e.g. 10 units for a range of 50.
                    if (Physics.Raycast(ray, out hit, maxScanRange * 2f))
                    {
                        originPos = hit.point;
                    }
                    else
                    {
                        // fallback: point some distance along ray (clamped)
                        originPos = ray.origin + ray.direction * Mathf.Min(maxScanRange, 10f);
                    }
                }
            }

            Vector4 scanCenter = new Vector4(originPos.x, originPos.y, originPos.z, timeNow);

            // circular write to point/param arrays
            scanPts[head] = scanCenter;
            // Duration and range are captured per scan, so later inspector changes do not alter
            // running scans in UpdatePrefabSpawning.
            scanParams[head] = new Vector4(angleNormalized, scanDuration, maxScanRange, 1f);

            // store spawn state for this scan (origin as Vector3)
            scanSpawnStates[head] = new ScanSpawnState
            {
                origin = originPos,
                startTime = timeNow,
                initializedTargets = false,
                targetStartPositions = null,
                spawned = null
            };

            // Wraps from 19 back to 0.
            head = (head + 1) % QueueSize;
        }

        // Per-scan state to track spawned targets
        struct ScanSpawnState
        {
            public Vector3 origin;
            public float startTime;
            public Vector3[] targetStartPositions;
            public bool[] spawned;
            public bool initializedTargets;
        }

        /// <summary>
        /// Parallel to scanPts; its startTime must match that slot's w, or the state is rebuilt.
        /// </summary>
        ScanSpawnState[] scanSpawnStates = new ScanSpawnState[QueueSize];

        void UpdatePrefabSpawning()
        {
            // Without both a tag and a prefab nothing spawns, and slot states are left untouched.
            if (string.IsNullOrEmpty(detectTag) || prefabToPlace == null)
            {
                return;
            }

            float timeNow = Time.time;
            // For each scan slot, check whether the ring has reached the target.
            for (int i = 0; i < QueueSize; i++)
            {
                Vector4 center = scanPts[i];
                // invalid/garbage slots have a negative sentinel time; ignore them
                if (center.w < -100000f) continue;

                // If the slot's timestamp doesn't match our recorded state, reinitialize state for this slot
                if (Mathf.Abs(scanSpawnStates[i].startTime - center.w) > 0.0001f)
                {
                    // scanPts is the source of truth: a time mismatch over 0.0001 s resets the
                    // slot's targets.
                    scanSpawnStates[i] = new ScanSpawnState
                    {
                        origin = new Vector3(center.x, center.y, center.z),
                        startTime = center.w,
                        initializedTargets = false,
                        targetStartPositions = null,
                        spawned = null
                    };
                }

                // This is a struct copy, so every path that changes it must write it back to the
                // array.
                var state = scanSpawnStates[i];

                float elapsed = timeNow - state.startTime;
                // Negative only when the start time is later than the current Time.time.
                if (elapsed < 0f) continue; // scan not started yet

                float finalDuration = Mathf.Max(0.0001f, scanParams[i].y);
                float progress = Mathf.Clamp01(elapsed / finalDuration); // 0..1
                // Finished slots keep their center but drop their target arrays, and are skipped
                // here each frame until overwritten.
                if (progress >= 1f)
                {
                    // scan finished; nothing to spawn
                    state.initializedTargets = false;
                    state.targetStartPositions = null;
                    state.spawned = null;
                    scanSpawnStates[i] = state;
                    continue;
                }

                // Grows linearly: with range 50 and duration 2, 0.5 s elapsed gives progress 0.25
                // and radius 12.5.
                float currentRadius = Mathf.Lerp(0f, scanParams[i].z, progress);

                // Targets are gathered once, on the scan's first processed frame. Objects tagged
                // later are missed, and positions are a snapshot, so a moving target is marked
                // where it stood.
                if (!state.initializedTargets)
                {
                    // find all GameObjects with the tag which may be characters (requires proper tags)
                    GameObject[] targets;
                    try
                    {
                        // Throws for a tag missing from the Tag Manager; the catch turns that into
                        // no targets.
                        targets = GameObject.FindGameObjectsWithTag(detectTag);
                    }
                    catch
                    {
                        targets = new GameObject[0];
                    }

                    state.targetStartPositions = new Vector3[targets.Length];
                    state.spawned = new bool[targets.Length];
                    for (int t = 0; t < targets.Length; t++)
                    {
                        state.targetStartPositions[t] = targets[t] != null ? targets[t].transform.position : Vector3.zero;
                        state.spawned[t] = false;
                    }
                    state.initializedTargets = true;
                }

                if (state.targetStartPositions != null && state.spawned != null)
                {
                    for (int t = 0; t < state.targetStartPositions.Length; t++)
                    {
                        if (state.spawned[t]) continue;

                        // Full 3D distance, so a height difference delays the marker.
                        float d = Vector3.Distance(state.origin, state.targetStartPositions[t]);
                        // If ring has reached or passed the target's start position, spawn the prefab at that position
                        if (currentRadius >= d)
                        {
                            Vector3 spawnPos = state.targetStartPositions[t] + Vector3.up * prefabYOffset;
                            // Markers are not parented or tracked, and this script never destroys
                            // them.
                            Instantiate(prefabToPlace, spawnPos, Quaternion.identity);
                            // One marker per target per scan; overlapping scans each place their
                            // own.
                            state.spawned[t] = true;
                        }
                    }
                }

                // write back state
                scanSpawnStates[i] = state;
            }
        }
    }
}
