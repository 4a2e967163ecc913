/*
 * Configures the player camera and optional weather once the world is ready, and keeps a registry
 * of mine interiors so any code can ask whether a point is sheltered. RegionEnvironment's
 * coroutine Start polls world.Ready every frame, then sets up the camera and hands it to the
 * weather component before setting Ready. Each MineInteriorRegion sits in a static set while
 * enabled, and IsDry checks the point against every registered shell.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Colyseus;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using DistantLands.Cozy;
using MeldeMex.LorbeVia.RegionV5;

namespace MeldeMex.LorbeVia.RegionV4
{
    public sealed class RegionEnvironment : MonoBehaviour
    {
        public RegionWorld world;
        public GameObject saltrockWater;
        public GameObject sourceWater;
        public CozyWeather cozy;
        public bool Ready { get; private set; }
        IEnumerator Start()
        {
            while (!world.Ready) yield return null;
            var cam = world.player.cameraTransform.GetComponent<Camera>(); cam.farClipPlane = 4500;
            cam.GetUniversalAdditionalCameraData().requiresDepthTexture = true;
            cam.GetUniversalAdditionalCameraData().requiresColorTexture = true;
            cam.clearFlags = CameraClearFlags.SolidColor;
            if (cozy)
            {
                cozy.handleSceneLighting = false; cozy.lockToCamera = CozyWeather.LockToCameraStyle.useCameraHeight;
                cozy.cozyCamera = cam; cozy.gameObject.SetActive(true);
            }
            Ready = true;
        }
    }

    public sealed class MineInteriorRegion : MonoBehaviour
    {
        static readonly HashSet<MineInteriorRegion> regions = new();
        public MeshCollider shell;
        void OnEnable() { regions.Add(this); } void OnDisable() { regions.Remove(this); }
        /// <summary>
        /// A point counts as inside only if it lies within the shell's bounds and both of two rays
        /// within 60 units hit the shell: one downward, onto a surface whose normal y exceeds 0.35,
        /// so steep walls are rejected, and one upward.
        /// </summary>
        public bool Contains(Vector3 p) { return shell && shell.enabled && shell.bounds.Contains(p) && shell.Raycast(new(p, Vector3.down), out var floor, 60) && floor.normal.y > .35f && shell.Raycast(new(p, Vector3.up), out var ceiling, 60); }
        public static bool IsDry(Vector3 p) { return regions.Any(r => r && r.Contains(p)); }
    }
}
