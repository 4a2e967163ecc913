/*
 * Spawns fish prefab instances as children of this object and, in play mode, steers each one
 * toward a shared wandering waypoint. OnEnable and every Update first sync fishList with the
 * actual children: entries whose fish was destroyed are dropped, and children with no entry are
 * adopted. The shared schoolTarget is replaced every targetChangeInterval seconds, and each fish
 * aims at that target plus its own offset. GetDeltaTime returns 0 outside play mode, so Update
 * does nothing in the editor; there, fish are spawned only by OnEnable and the context menu
 * commands.
 */
using System.Collections.Generic;
using UnityEngine;

[ExecuteAlways]
public class FishSchool : MonoBehaviour
{
    [Header("Fish Prefab")]
    [SerializeField]
    private GameObject fishPrefab;

    [Header("Fish Count")]
    [SerializeField]
    private int fishCount = 50;

    [Header("Movement")]
    [SerializeField]
    private float swimSpeed = 3f;

    [SerializeField]
    private float rotationSpeed = 3f;

    [Header("School Shape")]
    [SerializeField]
    private float schoolRadius = 10f;

    [SerializeField]
    private float verticalRange = 3f;

    [Header("Wandering")]
    [SerializeField]
    private float targetChangeInterval = 3f;

    [SerializeField]
    private float waypointRadius = 20f;

    [Header("Randomization")]
    [SerializeField]
    private Vector2 randomSpeedRange = new Vector2(0.8f, 1.2f);

    [SerializeField]
    private Vector2 randomScaleRange = new Vector2(0.9f, 1.1f);

    [Header("Editor")]
    [SerializeField]
    private bool autoRegenerate = true;

    /// <summary>
    /// Per-fish runtime data; it is not serialized, so CleanupNulls rebuilds it from the children
    /// after a reload.
    /// </summary>
    private readonly List<FishData> fishList = new List<FishData>();

    /// <summary>
    /// Shared waypoint that every listed fish steers toward, each with its own offset.
    /// </summary>
    private Vector3 schoolTarget;
    private float targetTimer;
    private double lastEditorTime;

    /// <summary>
    /// offset is a random point within 2 units of the waypoint, so fish spread out around it
    /// instead of converging on one spot.
    /// </summary>
    private class FishData
    {
        public Transform transform;
        public float speedMultiplier;
        public Vector3 offset;
    }

    private void OnEnable()
    {
        CleanupNulls();

        if (transform.childCount == 0)
            SpawnFish();

        GenerateNewTarget();
    }

    private void Update()
    {
        if (fishPrefab == null)
            return;

        // In edit mode this is 0, so the method returns here, and autoRegenerate only acts while
        // playing.
        float deltaTime = GetDeltaTime();

        if (deltaTime <= 0)
            return;

        CleanupNulls();

        if (autoRegenerate)
        {
            // Any count mismatch destroys and respawns the whole school, resetting every position,
            // scale and speed.
            if (transform.childCount != fishCount)
            {
                RegenerateFish();
            }
        }

        HandleSchoolTarget(deltaTime);

        foreach (FishData fish in fishList)
        {
            if (fish.transform == null)
                continue;

            MoveFish(fish, deltaTime);
        }
    }

    private float GetDeltaTime()
    {
        if (Application.isPlaying)
            return Time.deltaTime;

        return 0f;
    }

    private void SpawnFish()
    {
        if (fishPrefab == null)
            return;

        // Starts at the current child count, so only the missing fish are created: with 47
        // children and fishCount 50 it makes Fish_047 to Fish_049.
        for (int i = transform.childCount; i < fishCount; i++)
        {
            Vector3 basePos =
                transform.position +
                Random.insideUnitSphere * schoolRadius;

            // Replaces the sphere's height, so fish sit in a band of ±verticalRange while x and z
            // keep the spherical spread.
            basePos.y =
                transform.position.y +
                Random.Range(
                    -verticalRange,
                    verticalRange);

            GameObject fish =
                Instantiate(
                    fishPrefab,
                    basePos,
                    Quaternion.identity,
                    transform);
            fish.name = $"Fish_{i:000}";

            float scale =
                Random.Range(
                    randomScaleRange.x,
                    randomScaleRange.y);

            // Multiplies the prefab's own scale rather than overwriting it.
            fish.transform.localScale *= scale;

            FishData data = new FishData
            {
                transform = fish.transform,
                speedMultiplier =
                Random.Range(
                    randomSpeedRange.x,
                    randomSpeedRange.y),

                offset =
                Random.insideUnitSphere * 2f
            };

            fishList.Add(data);
        }
    }

    private void RegenerateFish()
    {
        ClearFish();
        SpawnFish();
    }

    private void ClearFish()
    {
        List<Transform> children =
            new List<Transform>();

        // Children are copied into a list first, because destroying them while enumerating the
        // transform would change the collection being walked.
        foreach (Transform child in transform)
        {
            children.Add(child);
        }

        foreach (Transform child in children)
        {
            if (Application.isPlaying)
            {
                // Destroy is deferred to the end of the frame, so the child is detached now.
                // Otherwise SpawnFish, which starts from childCount, would still count the old
                // fish and spawn none.
                child.SetParent(null);
                Destroy(child.gameObject);
            }
            else
                DestroyImmediate(child.gameObject);
        }

        fishList.Clear();
    }

    private void CleanupNulls()
    {
        fishList.RemoveAll(
            f =>
                f == null ||
                f.transform == null
        );

        // An adopted child gets a fresh random speed and offset, but its scale is left as it is.
        foreach (Transform child in transform)
        {
            bool found = false;

            foreach (FishData fish in fishList)
            {
                if (fish.transform == child)
                {
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                FishData data =
                    new FishData
                    {
                        transform = child,
                        speedMultiplier =
                        Random.Range(
                            randomSpeedRange.x,
                            randomSpeedRange.y),

                        offset =
                        Random.insideUnitSphere * 2f
                    };

                fishList.Add(data);
            }
        }
    }

    private void HandleSchoolTarget(
        float deltaTime)
    {
        targetTimer += deltaTime;

        if (
            targetTimer >= targetChangeInterval)
        {
            // Resets to zero rather than subtracting the interval, so any leftover time is
            // dropped.
            targetTimer = 0;

            GenerateNewTarget();
        }
    }

    private void GenerateNewTarget()
    {
        // The point lies in a horizontal disk of waypointRadius around the current position, so
        // the waypoints follow this object if it moves.
        Vector2 circle =
            Random.insideUnitCircle *
            waypointRadius;

        schoolTarget =
            transform.position +
            new Vector3(
                circle.x,
                Random.Range(
                    -verticalRange,
                    verticalRange),
                circle.y);
    }

    private void MoveFish(
        FishData fish,
        float deltaTime)
    {
        Vector3 target =
            schoolTarget +
            fish.offset;

        Vector3 direction =
            (target -
             fish.transform.position)
            .normalized;

        // A fish exactly on its target gets a zero direction, which LookRotation cannot use, so
        // that fish is skipped for the frame.
        if (direction.sqrMagnitude < 0.001f)
            return;

        Quaternion targetRotation =
            Quaternion.LookRotation(
                direction);

        // Each frame the fish turns by a fraction rotationSpeed × deltaTime of the remaining
        // angle, for example 3 × 0.02 = 6%, so turns ease out.
        fish.transform.rotation =
            Quaternion.Slerp(
                fish.transform.rotation,
                targetRotation,
                rotationSpeed *
                deltaTime
            );

        // Moves along the current facing, not straight at the target, so fish swim in curves. At
        // swimSpeed 3 and multiplier 1.1 a fish covers 3.3 units per second.
        fish.transform.position +=
            fish.transform.forward *
            swimSpeed *
            fish.speedMultiplier *
            deltaTime;
    }

    [ContextMenu(
        "Regenerate Fish")]
    private void ManualRegenerate()
    {
        RegenerateFish();
    }

    [ContextMenu(
        "Clear Fish")]
    private void ManualClear()
    {
        ClearFish();
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.cyan;

        Gizmos.DrawWireSphere(
            transform.position,
            waypointRadius);

        Gizmos.color = Color.blue;

        Gizmos.DrawSphere(
            schoolTarget,
            0.5f);
    }
}
