/*
 * Shows a gold destination marker on the ground: a ring that pulses outward and fades, a steady
 * ring that breathes, and a vertical light column fading toward its top. Spawn creates the
 * GameObject, builds the three LineRenderers as children and places them. Update then animates
 * them each frame from the time stored in born. Calling Place again moves the marker and cancels
 * any fade. Finish starts a 0.3 second fade-out, and the object destroys itself when the fade
 * reaches zero.
 */
using UnityEngine;

namespace MeldeMex
{
    /// <summary>
    /// Ground marker at the destination of a manual move: a pulsing ring that grows and fades,
    /// a steady ring and a thin light column. <see cref="Finish"/> fades it out quickly.
    /// </summary>
    public sealed class ClickMarker : MonoBehaviour
    {
        private static readonly Color Gold = new(1f, 0.8f, 0.35f); // indicador dourado/âmbar
        /// <summary>
        /// One material is created lazily and shared by every marker. The Unity null check in Mat
        /// also recreates it if it has been destroyed.
        /// </summary>
        private static Material material;

        private static Material Mat
        {
            get
            {
                if (!material)
                {
                    material = new Material(Shader.Find("Sprites/Default"));
                }
                return material;
            }
        }

        public static ClickMarker Spawn(Vector3 point)
        {
            var go = new GameObject("Move destination");
            var marker = go.AddComponent<ClickMarker>();
            marker.Build();
            marker.Place(point);
            return marker;
        }

        private LineRenderer pulse, inner, column;
        private float born;
        private float finishAt = -1f;

        private void Build()
        {
            born = Time.time;
            // The pulse ring gets its radius every frame in Update. The steady ring gets its
            // radius once at the end of Build.
            pulse = Ring("Pulse", 0.05f);
            inner = Ring("Steady ring", 0.07f);
            column = new GameObject("Light column").AddComponent<LineRenderer>();
            column.transform.SetParent(transform, false);
            column.sharedMaterial = Mat;
            column.useWorldSpace = false;
            column.positionCount = 2;
            column.SetPosition(0, Vector3.zero);
            column.SetPosition(1, Vector3.up * 1.8f);
            column.widthMultiplier = 0.07f;
            column.startColor = new Color(Gold.r, Gold.g, Gold.b, 0.85f);
            // Only startColor is changed later, to fade. The column's top stays fully transparent.
            column.endColor = new Color(Gold.r, Gold.g, Gold.b, 0f);
            column.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            column.receiveShadows = false;
            SetRing(inner, 0.34f);
        }

        private LineRenderer Ring(string name, float width)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            // Turning the child 90° about X puts the local XY circle drawn by SetRing flat in the
            // ground plane. TransformZ alignment then makes the line's width lie flat instead of
            // facing the camera.
            go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = Mat;
            line.useWorldSpace = false;
            line.loop = true;
            line.positionCount = 48;
            line.widthMultiplier = width;
            line.alignment = LineAlignment.TransformZ;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        private static void SetRing(LineRenderer line, float radius)
        {
            for (int i = 0; i < line.positionCount; i++)
            {
                // The positionCount points are spread evenly around the circle, and loop closes
                // the last one back to the first. With 48 points, each step is 7.5°.
                float t = i * Mathf.PI * 2f / line.positionCount;
                line.SetPosition(i, new Vector3(Mathf.Cos(t) * radius, Mathf.Sin(t) * radius, 0f));
            }
        }

        public void Place(Vector3 point)
        {
            // The marker sits 5 cm above the given point. Resetting born restarts the pulse, and
            // finishAt = -1 cancels a fade that is already running.
            transform.position = point + Vector3.up * 0.05f;
            born = Time.time;
            finishAt = -1f;
        }

        /// <summary>Chegou: sem efeitos, o disco some rápido.</summary>
        public void Finish()
        {
            // Only the first call records the time, so repeated Finish calls don't restart the 0.3
            // s fade.
            if (finishAt < 0f)
            {
                finishAt = Time.time;
            }
        }

        private void Update()
        {
            // fade is 1 until Finish is called, then falls linearly to 0 over 0.3 s. For example,
            // 0.15 s after Finish it is 0.5.
            float fade = finishAt < 0f ? 1f : 1f - (Time.time - finishAt) / 0.3f;
            if (fade <= 0f)
            {
                Destroy(gameObject);
                return;
            }

            // Pingo d'água: o anel sai do chão e some enquanto aumenta; outra gota chega.
            float phase = ((Time.time - born) * 1.25f) % 1f;
            // phase repeats every 0.8 s. At 0.4 s it is 0.5, so the radius is 0.675 and the pulse
            // alpha is 0.45.
            float growth = Mathf.Lerp(0.3f, 1.05f, phase);
            SetRing(pulse, growth);
            SetColor(pulse, (1f - phase) * 0.9f * fade);
            // The steady ring's alpha swings between 0.5 and 1, and fade scales it down.
            SetColor(inner, (0.75f + 0.25f * Mathf.Sin(Time.time * 6f)) * fade);
            column.startColor = new Color(Gold.r, Gold.g, Gold.b, 0.85f * fade);
        }

        private static void SetColor(LineRenderer line, float alpha)
        {
            var a = new Color(Gold.r, Gold.g, Gold.b, alpha);
            line.startColor = line.endColor = a;
        }
    }
}
