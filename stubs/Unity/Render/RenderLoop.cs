// Stand-in for UnityEngine (Unity engine): the per-frame work of the presentation side (animators, audio, particles, camera events).
using System.Collections.Generic;

namespace UnityEngine
{
    // Keeps the live presentation components and advances them once a frame from HostLoop.AfterLateUpdate,
    // so that the stand-in types never declare Update themselves (src subclasses could clash with it).
    internal static class RenderLoop
    {
        static bool hooked;
        internal static readonly List<Camera> Cameras = new List<Camera>();
        internal static readonly List<Animator> Animators = new List<Animator>();
        internal static readonly List<AudioSource> Sources = new List<AudioSource>();
        internal static readonly List<ParticleSystem> Systems = new List<ParticleSystem>();
        internal static readonly List<TrailRenderer> Trails = new List<TrailRenderer>();

        internal static void Track<T>(List<T> list, T item) where T : Object
        {
            if (!hooked)
            {
                hooked = true;
                HostLoop.AfterLateUpdate += Advance;
            }
            list.Add(item);
        }

        static void Prune<T>(List<T> list) where T : Object
        {
            list.RemoveAll(x => x == null);
        }

        static void Advance()
        {
            float dt = Time.deltaTime;
            Prune(Animators);
            foreach (var a in Animators.ToArray())
            {
                if (a != null && a.isActiveAndEnabled) a.Advance(dt);
            }
            Prune(Sources);
            foreach (var s in Sources.ToArray())
            {
                if (s != null) s.Advance(dt);
            }
            Prune(Systems);
            foreach (var p in Systems.ToArray())
            {
                if (p != null && p.gameObject.activeInHierarchy) p.Advance(dt);
            }
            Prune(Trails);
            foreach (var t in Trails.ToArray())
            {
                if (t != null) t.Advance();
            }
            // Every enabled camera "renders" once a frame: the pipeline's camera events fire around it.
            Prune(Cameras);
            var ctx = new UnityEngine.Rendering.ScriptableRenderContext();
            foreach (var c in Camera.SortedEnabled())
            {
                UnityEngine.Rendering.RenderPipelineManager.RaiseBegin(ctx, c);
                UnityEngine.Rendering.RenderPipelineManager.RaiseEnd(ctx, c);
            }
        }
    }
}
