/*
 * Gives the coast an underwater look and streams seabed ornaments around the hero. Initialize must
 * run first: it builds a trigger volume carrying an underwater-rendering area, tunes the water
 * material, loads the ornament prefabs and hooks render-pipeline camera callbacks. Until it
 * finishes, Ready is false and Begin and LateUpdate return early. Per camera render, Begin and End
 * set the area's water level and shader globals, and hide the study's fog mesh while the camera is
 * underwater, restoring it afterwards. LateUpdate periodically starts Stream, which fills a 5×5
 * grid of 64-unit cells with repeatable ornaments and drops cells that leave the grid.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV7.LightingV1
{

[DefaultExecutionOrder(20500)]
public sealed class UnderwaterCoast : MonoBehaviour
{
    /// <summary>
    /// Set by Initialize and cleared in OnDestroy only if it still points at this instance.
    /// </summary>
    public static UnderwaterCoast? Current { get; private set; }
    public LightingWeatherStudy? study;
    public StylizedWater3.UnderwaterRendering.UnderwaterArea? area;
    TravelEnvironment? old;
    Camera? camera;
    bool oldFogHidden;
    public bool Ready { get; private set; }
    /// <summary>
    /// Reads area, so it is only usable after Initialize.
    /// </summary>
    public float FogDensity => area.shadingSettings.fogDensity;
    /// <summary>
    /// Counts only direct children of cells whose holder still exists.
    /// </summary>
    public int OrnamentCount => cells.Values.Where(g => g).Sum(g => g.transform.childCount);
    /// <summary>
    /// Yields the world position of each ornament root, meaning each direct child of a live cell.
    /// </summary>
    public IEnumerable<Vector3> planted => cells.Values.Where(g => g).SelectMany(g => g.GetComponentsInChildren<Transform>().Where(t => t.parent == g.transform).Select(t => t.position));
    public static readonly string[] Sources = { "Assets/BK/PureNature_Islands/Prefabs/Underwater/BigKelp1.prefab",
        "Assets/BK/PureNature_Islands/Prefabs/Underwater/BigKelp3.prefab",
        "Assets/BK/PureNature_Islands/Prefabs/Underwater/Algae1.prefab",
        "Assets/BK/PureNature_Islands/Prefabs/Underwater/Frondura2.prefab",
        "Assets/BK/PureNature_Islands/Prefabs/Underwater/Aquila1.prefab",
        "Assets/BK/PureNature_Islands/Prefabs/Underwater/Whister2.prefab",
        "Assets/BK/PureNature_Islands/Prefabs/Rocks/Boulder_10.prefab", "Assets/BK/PureNature_Islands/Prefabs/Rocks/Boulder_13.prefab" };
    /// <summary>
    /// cells maps a grid coordinate to its holder object. materials maps each source material to
    /// its generated replacement, so every source is converted only once.
    /// </summary>
    readonly Dictionary<Vector2Int, GameObject> cells = new(); readonly Dictionary<Material, Material> materials = new(); readonly List<GameObject> prefabs = new();
    readonly List<GameObject> particles = new(); float next; bool building;
    public void Initialize(LightingWeatherStudy s)
    {
        // Uses the TravelEnvironment on the controls if there is one, and otherwise searches the
        // scene.
        study = s; Current = this; camera = s.controls.cameraControl.GetComponent<Camera>(); old = s.controls.GetComponent<TravelEnvironment>(); if (!old) old = FindAnyObjectByType<TravelEnvironment>();
        s.ConfigureCoastalUnderwater();
        GameObject volume = new("Coastal underwater rendering · purchased extension"); volume.SetActive(false); volume.transform.SetParent(transform, false); volume.layer = 2;
        var box = volume.AddComponent<BoxCollider>(); box.isTrigger = true; box.center = new(0, -150, 0); box.size = new(4300, 340, 4300);
        area = volume.AddComponent<StylizedWater3.UnderwaterRendering.UnderwaterArea>(); area.boxCollider = box; area.waterMaterial = s.ocean.WaterMaterial; area.waterLevelSource = StylizedWater3.UnderwaterRendering.UnderwaterArea.WaterLevelSource.FixedValue; area.waterLevel = s.controls.waterLevel; area.waterlineOffset = .06f; area.waterlineThickness = .035f; area.underwaterResources = s.CoastalResources;
        area.shadingSettings = new() { fogDensity = .16f, fogStartDistance = 8, fogBrightness = 1.10f, colorAbsorption = .003f, heightFogDensity = .006f, heightFogStart = 18, heightFogEnd = 90, heightFogBrightness = .65f, causticsBrightness = .65f, translucencyStrength = .28f, translucencyExponent = 4 };
        var mat = area.waterMaterial; mat.SetFloat("_UnderwaterReflectionStrength", .32f); mat.SetFloat("_UnderwaterSurfaceSmoothness", .35f); mat.SetFloat("_UnderwaterRefractionOffset", .045f);
        mat.EnableKeyword("_CAUSTICS"); mat.SetFloat("_CausticsBrightness", .65f);
        // The final trigger box spans 7000×380 units, centred 150 units below the origin, and is
        // activated only after the area is fully configured.
        volume.transform.position = Vector3.zero; volume.layer = 2; box.center = new(0, -150, 0); box.size = new(7000, 380, 7000); volume.SetActive(true);
        // Any missing source throws, so Initialize stops before hooking callbacks and Ready stays
        // false.
        foreach (var p in Sources) { var asset = SharedAssetLibrary.Load<GameObject>(p); if (!asset) throw new System.InvalidOperationException("Missing coastal ornament: " + p); prefabs.Add(asset); }
        // These handlers must be removed again, which OnDestroy does.
        UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += Begin; UnityEngine.Rendering.RenderPipelineManager.endCameraRendering += End;
        Ready = true;
    }
    void Begin(UnityEngine.Rendering.ScriptableRenderContext context, Camera c)
    {
        if (!Ready) return;
        // Only this object's camera counts, and only when not in Original mode and not inside dry
        // mine space. Other cameras get the trigger box disabled.
        bool coastal = c == camera && !study.Original && !MineInteriorRegion.IsDry(c.transform.position);
        area.boxCollider.enabled = coastal;
        if (!coastal) return;
        // The area uses a FixedValue water level, so it is refreshed here from the local water
        // height under the camera.
        area.waterLevel = study.controls.WaterAt(c.transform.position);
        Shader.SetGlobalFloat("_StudyBaseWaterLevel", study.controls.waterLevel);
        Shader.SetGlobalFloat("_StudyUnderwaterAttenuation", study.ocean.LocalWaveAttenuation(c.transform.position));
        // Submerged means at least 0.1 units below that local water height.
        bool submerged = c.transform.position.y < study.controls.WaterAt(c.transform.position) - .1f;
        fog = study.cozy.fogMesh;
        // The fog mesh's previous state is saved so that End can restore it after this camera
        // finishes rendering.
        if (submerged && fog) { oldFogHidden = fog.forceRenderingOff; fog.forceRenderingOff = true; fogSaved = true; }
    }
    Renderer? fog;
    bool fogSaved;
    /// <summary>
    /// Restores the fog mesh once and clears the flag, so an End without a matching hide does
    /// nothing.
    /// </summary>
    void End(UnityEngine.Rendering.ScriptableRenderContext context, Camera c) { if (fogSaved && fog) { fog.forceRenderingOff = oldFogHidden; fogSaved = false; } }
    void LateUpdate()
    {
        if (!Ready || !study.Ready) return;
        // The travel environment is told to use the extension whenever the study is not in
        // Original mode.
        bool coastal = !study.Original; if (old) old.UseExtension(coastal);
        // Stream is started at most every 1.5 seconds, and only when none is running and the world
        // is not busy.
        if (Time.time > next && !building && !study.controls.world.busy) { next = Time.time + 1.5f; StartCoroutine(Stream()); }
    }
    /// <summary>
    /// Builds at most one replacement per source material. The replacement uses the URP Lit shader
    /// and copies the first base and normal textures found under the listed property names. Plants
    /// render double-sided (cull 0) with an alpha cutoff of 0.3 in queue 2450. Rocks cull back
    /// faces (cull 2).
    /// </summary>
    Material? MaterialFor(Material? source, bool plant)
    {
        if (!source) return null;
        if (materials.TryGetValue(source, out var own)) return own;
        own = new(Shader.Find("Universal Render Pipeline/Lit")) { name = source.name + " · coastal runtime", enableInstancing = true };
        Texture? TextureOf(string[] names) { foreach (var n in names) if (source.HasProperty(n) && source.GetTexture(n)) return source.GetTexture(n); return null; }
        own.SetTexture("_BaseMap", TextureOf(new[] { "_BaseMap", "_MainTex", "_Albedo" })); own.SetColor("_BaseColor", Color.white);
        var bump = TextureOf(new[] { "_BumpMap", "_NormalMap", "_Normal" }); if (bump) { own.SetTexture("_BumpMap", bump); own.EnableKeyword("_NORMALMAP"); own.SetFloat("_BumpScale", .7f); }
        own.SetFloat("_Smoothness", .2f); own.SetFloat("_Cull", plant ? 0f : 2f); if (plant) { own.SetFloat("_AlphaClip", 1); own.SetFloat("_Cutoff", .30f); own.EnableKeyword("_ALPHATEST_ON"); own.SetOverrideTag("RenderType", "TransparentCutout"); own.renderQueue = 2450; }
        materials[source] = own; return own;
    }
    System.Collections.IEnumerator Stream()
    {
        // The flag blocks overlapping runs, and finally clears it when the iterator ends or
        // throws.
        building = true;
        try
        {
            // Cells are 64 units wide. For example, hero x=130, z=-10 gives center (2, -1).
            var p = study.controls.Hero.position; Vector2Int center = new(Mathf.FloorToInt(p.x / 64), Mathf.FloorToInt(p.z / 64));
            HashSet<Vector2Int> needed = new();
            for (int dz = -2; dz <= 2; dz++) for (int dx = -2; dx <= 2; dx++)
                {
                    var c = center + new Vector2Int(dx, dz); needed.Add(c);
                    if (cells.ContainsKey(c)) continue;
                    var holder = new GameObject($"Seabed cell {c.x} {c.y}"); holder.transform.SetParent(transform, false); cells[c] = holder;
                    // The seed depends only on the cell coordinate, so a cell that is dropped and
                    // rebuilt regrows the same ornaments.
                    var r = new System.Random(c.x * 73856093 ^ c.y * 19349663 ^ 104729);
                    for (int i = 0; i < 5; i++)
                    {
                        // Up to five cluster centres per cell, each kept at least 6 units inside
                        // the cell edges.
                        Vector3 centre = new(c.x * 64 + 6 + (float)r.NextDouble() * 52, 0, c.y * 64 + 6 + (float)r.NextDouble() * 52);
                        // Clusters beyond ±1980 or more than 30 units from the coast are skipped.
                        if (Mathf.Abs(centre.x) > 1980 || Mathf.Abs(centre.z) > 1980 || RegionLayout.CoastDistance(new(centre.x, centre.z)) > 30) continue;
                        for (int a = 0; a < 7; a++)
                        {
                            // Each cluster tries seven spots within ±6 units. Spots whose ground
                            // cannot be resolved are skipped, and the rest are sunk 0.25 units.
                            Vector3 u = centre + new Vector3(-6 + (float)r.NextDouble() * 12, 0, -6 + (float)r.NextDouble() * 12); Vector3 g; try { g = study.controls.world.ResolveGroundPosition(u) - Vector3.up * .25f; } catch (System.InvalidOperationException) { continue; }
                            // Keeps only seabed between 2.5 and 36 units below the base water
                            // level.
                            float depth = study.controls.waterLevel - g.y; if (depth < 2.5f || depth > 36) continue;
                            // The first six Sources entries are plants and the last two are rocks,
                            // so the order of Sources matters.
                            int ix = r.Next(prefabs.Count); bool plant = ix < 6;
                            var o = Object.Instantiate(prefabs[ix], holder.transform); o.name = (plant ? "Kelp and seabed plant · " : "Submerged rock · ") + prefabs[ix].name;
                            o.transform.position = g; o.transform.rotation = Quaternion.Euler(0, (float)r.NextDouble() * 360, 0);
                            foreach (var t in o.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 29;
                            foreach (var col in o.GetComponentsInChildren<Collider>()) Destroy(col);
                            foreach (var renderer in o.GetComponentsInChildren<Renderer>())
                            { var mats = renderer.sharedMaterials; for (int i2 = 0; i2 < mats.Length; i2++) mats[i2] = MaterialFor(mats[i2], plant); renderer.sharedMaterials = mats; renderer.shadowCastingMode = plant ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On; }
                            // Objects with no renderer are removed, because they cannot be
                            // measured.
                            var renderers = o.GetComponentsInChildren<Renderer>(); if (renderers.Length == 0) { Destroy(o); continue; }
                            var b = renderers[0].bounds; foreach (var renderer in renderers) b.Encapsulate(renderer.bounds);
                            // The first two entries grow 3–6 units tall, other plants 0.65–2.1,
                            // and rocks 0.7–2.3.
                            float height = ix < 2 ? 3f + (float)r.NextDouble() * 3f : plant ? .65f + (float)r.NextDouble() * 1.45f : .7f + (float)r.NextDouble() * 1.6f;
                            // This keeps the top under water. For example, a depth of 3 caps the
                            // height at 1.9.
                            height = Mathf.Min(height, depth - 1.1f);
                            // Scales the object to the target height using its combined bounds,
                            // measures again, then lowers it so its bottom sits at ground level:
                            // plants sink 0.1, and rocks sink 18% of their height (0.36 for a
                            // height of 2).
                            o.transform.localScale *= height / Mathf.Max(.1f, b.size.y); b = renderers[0].bounds; foreach (var renderer in renderers) b.Encapsulate(renderer.bounds); o.transform.position += Vector3.up * (g.y - b.min.y - (plant ? .1f : height * .18f));
                        }
                    }
                    // Yields once after each newly built cell, spreading construction over frames.
                    // Cells that already exist skip this.
                    yield return null;
                }
            // Holders outside the current 5×5 grid are destroyed once every needed cell has been
            // visited.
            foreach (var k in cells.Keys.ToArray()) if (!needed.Contains(k)) { Destroy(cells[k]); cells.Remove(k); }
        }
        finally { building = false; }
    }
    /// <summary>
    /// Calling End here restores the fog mesh if teardown happens between Begin and End.
    /// </summary>
    void OnDestroy() { UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering -= Begin; UnityEngine.Rendering.RenderPipelineManager.endCameraRendering -= End; End(default, null); if (old) old.UseExtension(false); if (area) Destroy(area.gameObject); foreach (var m in materials.Values) if (m) Destroy(m); if (Current == this) Current = null; }
}
}
