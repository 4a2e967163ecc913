// Stand-in for UnityEngine.Canvas, CanvasRenderer and UnityEngine.UI's CanvasScaler/GraphicRaycaster (Unity UI): canvases sized to the screen, graphics rebuilt each frame.
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed partial class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;
        public bool overrideSorting;
        public Camera worldCamera;
        float m_ScaleFactor = 1f;

        public Canvas() { CanvasDriver.Hook(); }

        internal Canvas ParentCanvas()
        {
            for (var t = transform.parent; t != null; t = t.parent)
            {
                var c = t.GetComponent<Canvas>();
                if (c && c.enabled) return c;
            }
            return null;
        }

        public bool isRootCanvas { get { return ParentCanvas() == null; } }

        public Canvas rootCanvas
        {
            get
            {
                var c = this;
                for (var p = ParentCanvas(); p; p = p.ParentCanvas()) c = p;
                return c;
            }
        }

        // A root canvas takes its factor from its CanvasScaler (as the scaler would write it); nested canvases share the root's.
        public float scaleFactor
        {
            get
            {
                if (!isRootCanvas) return rootCanvas.scaleFactor;
                var scaler = GetComponent<CanvasScaler>();
                return scaler && scaler.enabled ? scaler.ComputeScaleFactor() : m_ScaleFactor;
            }
            set { m_ScaleFactor = value; }
        }

        public static void ForceUpdateCanvases() { CanvasDriver.UpdateCanvases(); }
    }

    public sealed partial class CanvasRenderer : Component
    {
        public bool cull;
        public int absoluteDepth { get; internal set; } = -1;
        // Nothing is drawn, so the colour and mesh handed over are not kept.
        public void SetColor(Color color) { }
        public void SetMesh(Mesh mesh) { }
    }
}

namespace UnityEngine.UI
{
    public partial class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        public ScaleMode uiScaleMode = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        public float matchWidthOrHeight;
        public float scaleFactor = 1f;

        // The factor CanvasScaler writes into its canvas for the current screen size.
        internal float ComputeScaleFactor()
        {
            // ConstantPhysicalSize falls back to the plain scaleFactor field here, whereas Unity's
            // CanvasScaler derives the factor from Screen.dpi and the chosen physical unit.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            float w = Screen.width, h = Screen.height;
            if (referenceResolution.x <= 0f || referenceResolution.y <= 0f || w <= 0f || h <= 0f) return 1f;
            float sx = w / referenceResolution.x, sy = h / referenceResolution.y;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Mathf.Min(sx, sy);
                case ScreenMatchMode.Shrink: return Mathf.Max(sx, sy);
                default:
                    float log = Mathf.Lerp(Mathf.Log(sx, 2f), Mathf.Log(sy, 2f), matchWidthOrHeight);
                    return Mathf.Pow(2f, log);
            }
        }
    }

    public partial class GraphicRaycaster : EventSystems.UIBehaviour
    {
    }

    // The canvas update: root canvases follow the screen, dirty graphics rebuild their meshes after LateUpdate.
    internal static class CanvasDriver
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook()
        {
            HostLoop.AfterLateUpdate -= UpdateCanvases;
            HostLoop.AfterLateUpdate += UpdateCanvases;
        }

        internal static void DriveRoot(RectTransform rt)
        {
            var canvas = rt.GetComponent<Canvas>();
            // Camera-space canvases are laid out like overlay ones, sized to the screen and
            // centred in pixels, whereas Unity places them in front of worldCamera.
            if (!canvas || canvas.renderMode == RenderMode.WorldSpace) return;
            float scale = canvas.scaleFactor;
            if (scale <= 0f) scale = 1f;
            float w = Screen.width, h = Screen.height;
            rt.Drive(new Vector2(w / scale, h / scale), new Vector3(w * 0.5f, h * 0.5f, 0f), scale);
        }

        internal static void UpdateCanvases()
        {
            var canvases = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            foreach (var canvas in canvases)
            {
                if (!canvas || !canvas.isActiveAndEnabled || !canvas.isRootCanvas) continue;
                if (canvas.transform is RectTransform rt) { rt.Sync(); rt.SyncChildren(); }
                int depth = 0;
                foreach (var graphic in canvas.GetComponentsInChildren<Graphic>())
                {
                    if (!graphic.isActiveAndEnabled) continue;
                    var own = graphic.canvas;
                    if (!own || !own.enabled) continue;
                    if (graphic.canvasRenderer) graphic.canvasRenderer.absoluteDepth = depth++;
                    graphic.Rebuild(CanvasUpdate.PreRender);
                }
            }
        }
    }

    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }
}
