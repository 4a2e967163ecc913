/*
 * Draws a chosen subject's renderer objects on layer 28 for one camera only. It hooks the URP
 * begin and end camera callbacks, moves each part to layer 28 just before this component's camera
 * renders, and puts the recorded layers back when that render ends. SetSubject builds the part
 * list once, leaving out weapon renderers unless includeWeapons is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace MeldeMex.LorbeVia.RegionV7
{
    public sealed class PortraitIsolation : MonoBehaviour
    {
        public bool includeWeapons = false;
        private Camera view;
        private NewVikingSubject subject;
        private GameObject[] parts;
        /// <summary>
        /// Holds each part's layer from before the swap. It must be emptied by Restore before new
        /// entries are recorded.
        /// </summary>
        private readonly List<(GameObject go, int layer)> restored = new();

        private void OnEnable()
        {
            view = GetComponent<Camera>();
            RenderPipelineManager.beginCameraRendering += Begin;
            RenderPipelineManager.endCameraRendering += End;
        }

        /// <summary>
        /// A repeat call with the same subject does nothing. next must be non-null, because its
        /// appearance is read.
        /// </summary>
        public void SetSubject(NewVikingSubject next)
        {
            if (subject == next) return;
            Restore(); subject = next;
            var weapons = next.appearance.weapon ?? Array.Empty<Renderer>();
            // Distinct is needed because several renderers can sit on one GameObject. Renderers
            // added after this call are not included.
            parts = next.GetComponentsInChildren<Renderer>(true)
                .Where(r => includeWeapons || !weapons.Contains(r))
                .Select(r => r.gameObject).Distinct().ToArray();
        }

        private void Begin(ScriptableRenderContext context, Camera camera)
        {
            if (camera != view || parts == null) return;
            // Restoring first means a Begin with no matching End cannot record 28 as a part's
            // original layer.
            Restore();
            foreach (var part in parts)
                if (part)
                {
                    restored.Add((part, part.layer));
                    part.layer = 28;
                }
        }
        private void End(ScriptableRenderContext context, Camera camera)
        {
            if (camera == view) Restore();
        }
        private void Restore()
        {
            foreach (var item in restored) if (item.go) item.go.layer = item.layer;
            restored.Clear();
        }
        private void OnDisable()
        {
            // Layers are restored before unsubscribing, so no part stays on layer 28.
            Restore();
            RenderPipelineManager.beginCameraRendering -= Begin;
            RenderPipelineManager.endCameraRendering -= End;
        }
    }
}
