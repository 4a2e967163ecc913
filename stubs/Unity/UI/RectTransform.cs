// Stand-in for UnityEngine.RectTransform and RectTransformUtility (Unity engine): anchors, pivot and a rect computed from the parent's rect.
using System;

namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_SizeDelta = new Vector2(100f, 100f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        // The anchor reference point (in the parent's space) that localPosition currently includes;
        // anchoredPosition is localPosition measured from it, so a parent's resize moves the child as Unity's layout does.
        Vector2 m_AnchorRef;

        public Vector2 anchorMin { get { Sync(); return m_AnchorMin; } set { Change(() => m_AnchorMin = value); } }
        public Vector2 anchorMax { get { Sync(); return m_AnchorMax; } set { Change(() => m_AnchorMax = value); } }
        public Vector2 sizeDelta { get { Sync(); return m_SizeDelta; } set { Change(() => m_SizeDelta = value); } }
        public Vector2 pivot { get { Sync(); return m_Pivot; } set { Change(() => m_Pivot = value); } }

        public Vector2 anchoredPosition
        {
            get { Sync(); Vector3 p = localPosition; return new Vector2(p.x - m_AnchorRef.x, p.y - m_AnchorRef.y); }
            set { Sync(); Vector3 p = localPosition; localPosition = new Vector3(m_AnchorRef.x + value.x, m_AnchorRef.y + value.y, p.z); SyncChildren(); }
        }

        public Vector2 offsetMin
        {
            get { Vector2 a = anchoredPosition, s = sizeDelta, p = pivot; return new Vector2(a.x - s.x * p.x, a.y - s.y * p.y); }
            set
            {
                Vector2 o = offsetMin, d = value - o, s = sizeDelta, p = pivot, a = anchoredPosition;
                sizeDelta = s - d;
                anchoredPosition = a + new Vector2(d.x * (1f - p.x), d.y * (1f - p.y));
            }
        }

        public Vector2 offsetMax
        {
            get { Vector2 a = anchoredPosition, s = sizeDelta, p = pivot; return new Vector2(a.x + s.x * (1f - p.x), a.y + s.y * (1f - p.y)); }
            set
            {
                Vector2 o = offsetMax, d = value - o, s = sizeDelta, p = pivot, a = anchoredPosition;
                sizeDelta = s + d;
                anchoredPosition = a + new Vector2(d.x * p.x, d.y * p.y);
            }
        }

        // Size from the parent's rect and the anchors plus sizeDelta; position so that the pivot sits at the local origin.
        public Rect rect
        {
            get
            {
                Vector2 size = Size(Sync());
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect parent = Sync();
            Vector2 s = m_SizeDelta;
            if (axis == Axis.Horizontal) s.x = size - parent.width * (m_AnchorMax.x - m_AnchorMin.x);
            else s.y = size - parent.height * (m_AnchorMax.y - m_AnchorMin.y);
            sizeDelta = s;
        }

        // Corners in order bottom-left, top-left, top-right, bottom-right.
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements."); return; }
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements."); return; }
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        // A new parent brings a new anchor reference; anchoredPosition is kept, as SetParent(p, false) keeps it.
        internal override void ParentChanged() { Sync(); SyncChildren(); }

        Vector2 Size(Rect parent)
        {
            return new Vector2(parent.width * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x,
                parent.height * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
        }

        Rect ParentRect()
        {
            return parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
        }

        Vector2 AnchorRef(Rect parent)
        {
            return new Vector2(parent.xMin + parent.width * Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x),
                parent.yMin + parent.height * Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
        }

        // Keeps anchoredPosition while the anchors, pivot or size change, as Unity stores anchoredPosition rather than localPosition.
        void Change(Action apply)
        {
            Vector2 kept = anchoredPosition;
            apply();
            Vector2 reference = AnchorRef(ParentRect());
            Vector3 p = localPosition;
            localPosition = new Vector3(reference.x + kept.x, reference.y + kept.y, p.z);
            m_AnchorRef = reference;
            SyncChildren();
        }

        // Root canvases are driven to the screen; everything else follows its parent's rect.
        // Returns the parent's rect it used, so a rect query walks up the hierarchy once.
        internal Rect Sync()
        {
            if (parent == null) UnityEngine.UI.CanvasDriver.DriveRoot(this);
            Rect parentRect = ParentRect();
            Vector2 reference = AnchorRef(parentRect);
            if (reference != m_AnchorRef)
            {
                Vector3 p = localPosition;
                localPosition = new Vector3(p.x + reference.x - m_AnchorRef.x, p.y + reference.y - m_AnchorRef.y, p.z);
                m_AnchorRef = reference;
            }
            return parentRect;
        }

        internal void SyncChildren()
        {
            for (int i = 0; i < childCount; i++)
            {
                if (GetChild(i) is RectTransform child) { child.Sync(); child.SyncChildren(); }
            }
        }

        // Root canvas driving: exact values, bypassing the anchoredPosition bookkeeping.
        internal void Drive(Vector2 size, Vector3 position, float scale)
        {
            m_AnchorMin = Vector2.zero; m_AnchorMax = Vector2.zero; m_Pivot = new Vector2(0.5f, 0.5f); m_SizeDelta = size;
            m_AnchorRef = Vector2.zero;
            if (localPosition != position) localPosition = position;
            Vector3 s = new Vector3(scale, scale, scale);
            if (localScale != s) localScale = s;
        }
    }

    public static partial class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            Vector3 local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        // The screen ray meets the rect's plane; without a camera the ray runs straight into the screen, as for overlay canvases.
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null) return false;
            Vector3 origin, direction;
            if (cam != null)
            {
                Ray ray = cam.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0f));
                origin = ray.origin; direction = ray.direction;
            }
            else
            {
                origin = new Vector3(screenPoint.x, screenPoint.y, -100f); direction = Vector3.forward;
            }
            Vector3 normal = rect.TransformDirection(Vector3.back);
            float denom = Vector3.Dot(direction, normal);
            if (Mathf.Abs(denom) < 1e-6f) return false;
            // A plane behind the ray's origin, with t below zero, still gives a point here; Unity
            // returns false for it.
            float t = Vector3.Dot(rect.position - origin, normal) / denom;
            worldPoint = origin + direction * t;
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) { return RectangleContainsScreenPoint(rect, screenPoint, null); }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local)) return false;
            return rect.rect.Contains(local);
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 s = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(s.x, s.y);
        }
    }
}
