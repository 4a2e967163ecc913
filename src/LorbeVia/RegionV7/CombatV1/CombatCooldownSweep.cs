/*
 * Draws a dark, 48% opaque sweep from the rect's local origin that covers the given fraction of a
 * turn. It starts at the top and runs clockwise, reaching out to the rect's edges and corners.
 * Nothing is drawn at zero.
 */
namespace MeldeMex.LorbeVia.RegionV7.CombatV1;
using UnityEngine; using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public sealed class CombatCooldownSweep : MaskableGraphic {
    public float fraction;
    protected override void OnPopulateMesh(VertexHelper v) {
        v.Clear(); float shown = Mathf.Clamp01(fraction); if (shown <= 0) return;
        Rect r = rectTransform.rect;
        Color dark = new Color(0, 0, 0, .48f);
        v.AddVert(Vector3.zero, dark, Vector2.zero);
        // The segment count follows the fraction, with 48 for a full turn; a fraction of .25 gives
        // 12.
        int steps = Mathf.Max(1, Mathf.CeilToInt(48 * shown));
        for (int i=0;i<=steps;i++) {
            float a = (float)i / steps * shown * Mathf.PI * 2f;
            // Dividing by the larger component pushes each point onto a square, so the sweep fills
            // the rect's corners instead of tracing a circle.
            Vector2 p = new Vector2(Mathf.Sin(a), Mathf.Cos(a)); p /= Mathf.Max(Mathf.Abs(p.x), Mathf.Abs(p.y));
            v.AddVert(new Vector3(p.x * r.width * .5f, p.y * r.height * .5f), dark, Vector2.zero);
            if (i > 0) v.AddTriangle(0, i, i + 1);
        }
    }
}
