/*
 * Runs a lift car between two or three stop heights. At each stop the car waits dwell seconds,
 * then travels at speed toward the next stop, reversing direction at the ends. While the player
 * stands aboard, the car's vertical movement is passed on to them. Gates rise or drop depending on
 * where the car rests, and a HUD line shows the lift's state to a nearby player.
 */
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV7
{
    [DefaultExecutionOrder(150)]
    public sealed class QuarryLift : MonoBehaviour
    {
        public Transform car;
        public Transform upperGate;
        public Transform lowerGate;
        public Transform carGate;
        public Transform middleGate;
        public bool threeLevels;
        /// <summary>
        /// These are world Y heights for the car. With two levels, middle is unused and stop 1 uses
        /// upper.
        /// </summary>
        public float lower = 6.15f; public float middle = 26.3f; public float upper = 26.3f;
        public float speed = 2.5f;
        public float dwell = 9f;
        public bool moving;
        public bool goingUp = true;
        public float wait;
        public int arrivals;
        public int currentStop;
        public int destinationStop;
        private TravelControls player;
        public int StopCount => threeLevels ? 3 : 2;
        public float StopHeight(int stop)
        {
            // Example: with two levels, stop 1 returns upper. With three levels, stop 1 returns
            // middle and stop 2 returns upper.
            return stop == 0 ? lower : threeLevels && stop == 1 ? middle : upper;
        }
        private void Start()
        {
            // Starts at the stop nearest the car. Because the test is a strict <, a tie keeps the
            // lower stop. Example with two levels: a car at y 20 is 13.85 from lower and 6.3 from
            // upper, so it starts at stop 1.
            currentStop = 0;
            if (car)
                for (int i = 1; i < StopCount; i++)
                    if (Mathf.Abs(car.position.y - StopHeight(i)) < Mathf.Abs(car.position.y - StopHeight(currentStop))) currentStop = i;
            goingUp = currentStop < StopCount - 1;
            destinationStop = currentStop; moving = false; wait = dwell;
        }
        private void LateUpdate()
        {
            if (!car)
                return;
            if (!player) player = FindAnyObjectByType<TravelControls>();
            // When the player is missing, not ready, or in god mode, a far-away point is used so
            // that player.Hero is never read. In that case aboard and crossingInput are both
            // false.
            bool active = player && player.Ready && (!RegionGodMode.Current || !RegionGodMode.Current.God);
            Vector3 playerPoint = active ? player.Hero.position : Vector3.one * 10000f;
            Vector3 localPlayer = car.InverseTransformPoint(playerPoint);
            // Tested in car-local space: within 3.65 of the centre on x and z, with feet between
            // -0.15 and 0.35 of the car origin.
            bool aboard = active && Mathf.Abs(localPlayer.x) < 3.65f && Mathf.Abs(localPlayer.z) < 3.65f
                && localPlayer.y > -.15f && localPlayer.y < .35f;
            // A band just beyond the car's +z edge (z from 3.25 to 4.9, |x| under 2.8). Departure
            // is held while the player is in it.
            bool crossingInput = active && Mathf.Abs(localPlayer.x) < 2.8f && localPlayer.z > 3.25f
                && localPlayer.z < 4.9f && Mathf.Abs(localPlayer.y) < 1.8f;

            if (!moving)
            {
                // wait can go below zero while departure is held; the HUD clamps it to 0.
                wait -= Time.deltaTime;
                if (wait <= 0 && !crossingInput)
                {
                    // Direction flips only at the end stops, so with three levels the car runs
                    // 0→1→2→1→0.
                    if (currentStop == 0) goingUp = true;
                    else if (currentStop == StopCount - 1) goingUp = false;
                    destinationStop = currentStop + (goingUp ? 1 : -1);
                    moving = true;
                }
            }

            float oldY = car.position.y;
            if (moving)
            {
                var p = car.position;
                // MoveTowards never overshoots. Example: from 6.15 to 26.3 at 2.5 per second takes
                // about 8.06 s.
                p.y = Mathf.MoveTowards(p.y, StopHeight(destinationStop), speed * Time.deltaTime);
                car.position = p;
                // The player is shifted by the car's rise or fall this frame, measured from oldY,
                // which is taken before the move.
                if (aboard) player.CarryByQuarryLift(Vector3.up * (p.y - oldY));
                if (Mathf.Abs(p.y - StopHeight(destinationStop)) < .001f)
                {
                    moving = false;
                    currentStop = destinationStop;
                    if (currentStop == 0) goingUp = true;
                    else if (currentStop == StopCount - 1) goingUp = false;
                    wait = dwell;
                    arrivals++;
                }
            }
            // A level gate goes up (local y 4.6) only while the car rests within 0.02 of that
            // level. The car gate is up whenever the car is stopped.
            Gate(upperGate, !moving && Mathf.Abs(car.position.y - upper) < .02f);
            Gate(middleGate, threeLevels && !moving && Mathf.Abs(car.position.y - middle) < .02f);
            Gate(lowerGate, !moving && Mathf.Abs(car.position.y - lower) < .02f);
            Gate(carGate, !moving);
            // Pushes the moved car and gate transforms to physics so that later queries this frame
            // see them.
            Physics.SyncTransforms();
        }
        private static void Gate(Transform t, bool open)
        {
            if (!t) return;
            var p = t.localPosition;
            p.y = open ? 4.6f : 1.2f;
            t.localPosition = p;
        }

        private void OnGUI()
        {
            if (!player || !player.Ready || RegionGodMode.Current && RegionGodMode.Current.God) return;
            var a = new Vector2(player.Hero.position.x, player.Hero.position.z);
            var b = new Vector2(transform.position.x, transform.position.z);
            // Hidden beyond 15 units of horizontal distance from this component's transform, not
            // from the car.
            if (Vector2.Distance(a, b) > 15f) return;
            var style = new GUIStyle(GUI.skin.box) { fontSize = 17, alignment = TextAnchor.MiddleCenter };
            GUI.Box(new Rect(Screen.width * .5f - 210, Screen.height - 210, 420, 36),
                moving ? "Quarry lift · " + (goingUp ? "ascending" : "descending")
                       : "Quarry lift · boarding · departs in " + Mathf.CeilToInt(Mathf.Max(0, wait)) + "s", style);
        }
    }

    /// <summary>
    /// Holds only a stored position and an initialized flag; it has no behaviour of its own.
    /// </summary>
    public sealed class RegionalPolishPlacement : MonoBehaviour
    {
        public bool initialized;
        public Vector3 original;
    }

    public sealed class RegionalRefinementPlacement : MonoBehaviour
    {
        public Vector3 originalPosition;
        public Quaternion originalRotation;
        public bool initialized;
    }
}
