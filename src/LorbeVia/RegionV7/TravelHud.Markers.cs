/*
 * Each frame, once the controls are ready and a map camera exists, the HUD moves the top-down map
 * camera, arrow, regional marker, area title and portrait camera to follow the hero, and it
 * destroys the objects it created when it goes away. AtlasClimate sorts a world position into one
 * of five climate classes, using a baked byte grid when one loads and otherwise working it out
 * from RegionLayout terrain queries. TravelCampMarker and AtlasColdDisc are UI graphics that build
 * their own meshes: a tent outline and a textured disc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeMex.LorbeVia.RegionV6;
using MeldeMex.LorbeVia.RegionV7.RealmV1;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV7 {
public sealed partial class TravelHud : MonoBehaviour {
    /// <summary>
    /// Realm form values are held as strings, including numeric defaults written as text.
    /// </summary>
    string realmExchangeId = "", realmName = "", realmGold = "0", realmCount = "1", realmPrice = "20", realmBid = "10", realmSearch = "", realmItem = "";
    int realmHours = 12;
    readonly Dictionary<string, int> realmOfferItems = new Dictionary<string, int>();
    readonly Dictionary<string, RealmMapMark> realmMapMarks = new Dictionary<string, RealmMapMark>();
    string realmTalentSignature = "";
    readonly List<string> chatLines = new List<string>();
    readonly Dictionary<string, Sprite> coreIcons = new Dictionary<string, Sprite>();
    public int CoreSection { get; private set; } = -1;
    int specPicker = -1;
    readonly List<(RectTransform rect, string text)> dockHints = new List<(RectTransform rect, string text)>();
    readonly List<Image> bagItems = new List<Image>();
    readonly List<TMP_Text> bagQuantities = new List<TMP_Text>();
    readonly List<GameObject> spellRows = new List<GameObject>();
    int journalSection = -1;
    string bagSelection = "";
    sealed class RealmMapMark { public RectTransform atlas, mini; public TMP_Text a, m; }
    /// <summary>
    /// Public fields are serialized, so these bounds can be tuned in the Inspector.
    /// </summary>
    public Vector2 regionalSouthWest = new Vector2(.13f, .085f), regionalNorthEast = new Vector2(.42f, .3f);
    public Vector2 worldSouthWest = new Vector2(-250f, -250f), worldNorthEast = new Vector2(250f, 250f);
    readonly List<RectTransform> blocks = new List<RectTransform>();
	readonly List<(GameObject slot, bool wasActive)> originalSlotChildren = new List<(GameObject slot, bool wasActive)>();
    /// <summary>
    /// Every live object in this list is destroyed in OnDestroy.
    /// </summary>
    List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
    List<TMP_Text> cooldowns = new List<TMP_Text>();
    List<Image> shades = new List<Image>();
    string[] names = {"Arcane bolt","Frost nova","Thunder","Ice shard","Invisibility","Guiding light","Portal","Healing"};
	int[] kinds = {0,1,4,5,6,7,2,3};
    string log = "<color=#b9bdc2>Local preview</color>\nWelcome to the Saltrock coast.";
    static readonly Color Iron = new Color(.06f,.07f,.08f,.96f), Silver = new Color(.60f,.62f,.63f), TextColor = new Color(.88f,.88f,.84f), Gold = new Color(.85f,.71f,.43f);
    /// <summary>
    /// LateUpdate runs after all Update calls, so the hero has already moved this frame.
    /// </summary>
    void LateUpdate() {
		if (!controls || !controls.Ready || !mapCamera) return;
		Transform hero = controls.Hero;
		// The camera sits 120 units above the hero and looks straight down with fixed yaw, so the
		// map never turns and only the arrow shows heading.
		mapCamera.transform.SetPositionAndRotation(hero.position + Vector3.up * 120f, Quaternion.Euler(90f,0f,0f));
		// UI z rotation turns counterclockwise while yaw turns clockwise seen from above, hence
		// the sign flip: yaw 90 (facing +x) gives -90 and points the arrow right.
		mapArrow.localRotation = Quaternion.Euler(0f,0f,-hero.eulerAngles.y);
		if (regionMarker) {
			Vector2 q = RegionalPosition(hero.position);
			regionMarker.anchoredPosition = Vector2.Scale(q, regionImage.sizeDelta);
			regionMarker.localRotation = Quaternion.Euler(0f,0f,-hero.eulerAngles.y);
			// The second figure is inverted, so q = (0.431, 0.25) reads "43.1 / 75.0".
			regionPosition.text = "Your position\n" + (q.x*100).ToString("F1") + " / " + ((1f-q.y)*100).ToString("F1");
		}
		UpdateBoatMarker();
		RefreshAtlasRevision();
		RefreshRealmMarkers();
		// Looked up by path every frame; a renamed object yields null and the title is skipped.
		var areaTitle = root.Find("Runic minimap/Location title");
		if (areaTitle) areaTitle.GetComponent<TMP_Text>().text = RegionLayout.Area(hero.position.x, hero.position.z);
		// A visible vehicle rider wins; otherwise controls.third picks subject 2, else subject 1.
		NewVikingSubject player = controls.vehicles && controls.vehicles.VisibleRider ? controls.vehicles.VisibleRider : controls.subjects[controls.third?2:1];
		Transform head = player.GetComponentsInChildren<Transform>().FirstOrDefault(t=>t.name=="bone_Head" || t.name=="head");
		portraitCamera.GetComponent<PortraitIsolation>().SetSubject(player);
		// Without a head bone, 1.65 units above the hero stands in for head height.
		Vector3 target = head ? head.position + Vector3.up*.06f : hero.position + Vector3.up*1.65f;
		// The camera sits 0.92 units along the player's forward and then turns back, so it faces
		// the face.
		portraitCamera.transform.position = target + player.transform.forward*.92f + Vector3.up*.025f;
		portraitCamera.transform.LookAt(target);
		UpdateEquipmentCamera();
    }
	void OnDestroy() {
		// Only clears the static reference if it still points here, so a newer HUD is left in
		// place.
		if (current == this) current = null;
		if (canvas) Destroy(canvas.gameObject);
		if (mapCamera) Destroy(mapCamera.gameObject);
		if (portraitCamera) Destroy(portraitCamera.gameObject);
		if (equipmentCamera) Destroy(equipmentCamera.gameObject);
		// Unity's bool check skips entries already destroyed elsewhere.
		foreach (var o in owned) if (o) Destroy(o);
	}
}
public static class AtlasClimate {
	public const int Resolution = 384;
	public static readonly string[] Names = {"Coast / lowlands","Forest","Open water","Highlands","Geothermal"};
	/// <summary>
	/// Indexed by climate class, in the same order as Names and Colors.
	/// </summary>
	public static readonly float[] Multipliers = {1,2,2,4,.5f};
	public static readonly Color[] Colors = {new(.35f,.77f,.73f),new(.32f,.62f,.98f),new(.25f,.49f,.82f),new(.68f,.39f,.92f),new(1,.65f,.29f)};
	public static readonly (string text,Vector2 anchor)[] Labels = {
		("Elven Island",new Vector2(-1430,1010)),("Titan Valley Forest",new Vector2(-390,1230)),("Titan Valley Pass",new Vector2(-240,1720)),
		("Brine Pits",new Vector2(1280,1320)),("Valorakk",new Vector2(615,800)),("Valorakk Harbor",new Vector2(1280,620)),
		("Crystal Spires",new Vector2(-680,440)),("Mountain Watch",new Vector2(405,230)),("Saltwind Mountains",new Vector2(-40,-110)),
		("Brine Pits Entrance",new Vector2(170,-355)),("Shaman's Mountain",new Vector2(-1270,-519)),("The Great Brine",new Vector2(-640,-440)),
		("Saltcutter Camp",new Vector2(930,-450)),
		("Brine Queen's Pool",new Vector2(650,-730)),("Giantfall Pool",new Vector2(-450,-1060)),("Rose Salt Mine",new Vector2(300,-1180)),
		("Whalebone Shore",new Vector2(-925,-1410)),("Salt-Beard's Coast",new Vector2(475,-1470)),("Volcanic Island",new Vector2(-1620,-1690)),
		("Whalers' Island",new Vector2(1660,-1080))
	};
	/// <summary>
	/// Loaded once; a missing asset leaves an empty array, so At falls back to Classify on every
	/// call.
	/// </summary>
	static byte[] cells;
	/// <summary>
	/// Maps world -2000..2000 onto 0..1 on each axis; x = -1000 gives 0.25.
	/// </summary>
	public static Vector2 UV(Vector3 p){ return new Vector2((p.x+2000f)/4000f,(p.z+2000f)/4000f); }
	public static int At(Vector3 p){
		if (cells == null) { var asset = Resources.Load<TextAsset>("Atlas/v01/ColdBiomes"); cells = asset ? asset.bytes : Array.Empty<byte>(); }
		// Clamping keeps positions outside the ±2000 square on the edge cells.
		Vector2 u = UV(p); int x = Mathf.Clamp(Mathf.FloorToInt(u.x * Resolution), 0, Resolution - 1), y = Mathf.Clamp(Mathf.FloorToInt(u.y * Resolution), 0, Resolution - 1);
		// The grid is row-major, so cell (x, y) sits at y * 384 + x.
		return cells.Length == Resolution * Resolution ? cells[y * Resolution + x] : Classify(p.x,p.z,RegionLayout.Height(p.x,p.z));
	}
	public static float Rate(Vector3 p){ return Multipliers[At(p)]; }
	/// <summary>
	/// Each patch is an ellipse scored 1 at its center and easing to 0 at its rim, since SmoothStep
	/// clamps; the strongest patch wins, with some capped at .9, .72 or .6.
	/// </summary>
	public static float Forest(float x,float z){
		float Patch(float cx,float cz,float rx,float rz) {
			return 1 - Mathf.SmoothStep(0,1,new Vector2((x-cx)/rx,(z-cz)/rz).magnitude);
		}
		float g = Mathf.Max(Patch(-400,1170,490,510),Patch(-100,1540,370,480));
		g = Mathf.Max(g,Patch(1030,1700,380,340)*.9f);g = Mathf.Max(g,Patch(-180,610,175,190)*.72f);g = Mathf.Max(g,Patch(975,-40,190,280)*.72f);g = Mathf.Max(g,Patch(-20,-920,150,150)*.6f);g = Mathf.Max(g,Patch(-900,-1150,170,130)*.6f);
		g = Mathf.Max(g,Patch(-680,440,280,345));float elven = RegionLayout.RefinementOval(x,z,new Vector4(-1430f,1010f,185f,215f),0);
		// Inside the elven oval the forest score is forced to 1.
		if (elven < 1.06f) g = 1; return g;
	}
	/// <summary>
	/// Checks run in priority order, so a city on ground above 100 still returns 0, not 3.
	/// </summary>
	public static int Classify(float x,float z,float h){
		if (h < 0 && RegionLayout.CoastDistance(new Vector2(x,z)) < 0) return 2;
		if (RegionLayout.RefinementVolcano(x,z) && h > 0) return 4;
		if (RegionLayout.City(x,z)) return 0;
		if (RegionLayout.BarrierInfluence(x,z) > .16f || h > 100) return 3;
		if (h > 0 && Forest(x,z) > .18f) return 1;return 0;
	}
}
[RequireComponent(typeof(CanvasRenderer))]
public sealed class TravelCampMarker : MaskableGraphic {
	/// <summary>
	/// Points are offsets from the pivot scaled by rect size; all four triangles share the apex,
	/// leaving a door-shaped gap below vertex 4 between vertices 3 and 5.
	/// </summary>
	protected override void OnPopulateMesh(VertexHelper v) {
		v.Clear();
		Vector2[] points = {new(-.48f,-.34f),new(0,.43f),new(.48f,-.34f),new(-.12f,-.34f),new(0,.02f),new(.12f,-.34f)};
		Rect r = rectTransform.rect;
		foreach (var p in points) v.AddVert(new Vector3(p.x * r.width, p.y * r.height), color, Vector2.zero);
		v.AddTriangle(0,1,3);v.AddTriangle(3,1,4);v.AddTriangle(4,1,5);v.AddTriangle(5,1,2);
	}
}
[RequireComponent(typeof(CanvasRenderer))]
public sealed class AtlasColdDisc : MaskableGraphic {
	public Texture2D texture;
	public Vector2 center;
	public float span;
	/// <summary>
	/// Without a texture, the built-in white texture keeps the disc drawable.
	/// </summary>
	public override Texture mainTexture => texture ? texture : Texture2D.whiteTexture;
	protected override void OnPopulateMesh(VertexHelper v) {
		v.Clear();
		Rect r = rectTransform.rect;
		// The center vertex samples the texture at center; rim UVs reach span / 2 away, so span is
		// the sampled diameter.
		v.AddVert(Vector3.zero, Color.white, center);
		int sides = 64;
		// Looping to sides inclusive adds 65 rim vertices, the last repeating the first to close
		// the fan.
		for (int i = 0; i <= sides; i++) {
			float angle = i * Mathf.PI * 2f / sides;
			Vector2 unit = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 0.5f;
			v.AddVert(new Vector3(unit.x * r.width, unit.y * r.height), Color.white, center + unit * span);
			// Rim vertex i has mesh index i + 1, so each triangle joins the center with the
			// previous and current rim points.
			if (i > 0) v.AddTriangle(0, i, i + 1);
		}
	}
}
}
