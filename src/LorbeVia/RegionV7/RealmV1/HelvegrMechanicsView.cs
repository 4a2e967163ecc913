/*
 * Builds a private overlay screen for the Helvegr trial and keeps it in step with the realm's
 * latest snapshot. Initialize must be called first, since it creates every widget the other
 * methods write to and stores the realm that Update, Act and Refresh read. Each frame Update turns
 * key presses into realm commands and then Refresh redraws the arena, bars and buttons from the
 * snapshot's helvegr trial. Animate is called from outside with a confirmed action kind; it only
 * sets pulse timers and log text, which Refresh then decays and clears frame by frame.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV7.RealmV1
{
    /// <summary>
    /// The private screen shown while the fallen player is in the temporary Helvegr arena: the
    /// trial's state from each snapshot (a top-down arena with both fighters, health, Notice and
    /// kills) and its three actions. The realm's hotkeys and pointer are off in Helvegr, so this
    /// view reads its own keys: 1 or Space strikes, 2 guards, R returns. The server decides every
    /// outcome; helvegr-action messages only animate the fighters here.
    /// </summary>
    public sealed class HelvegrMechanicsView : MonoBehaviour
    {
        // Markers are placed on a 300-unit square; the arena is scaled so both fighters fit.
        const float MapSize = 300f, MinRadius = 12f, PulseTime = .45f;
        SaltrockRealm realm;
        RectTransform map, self, enemy;
        Image selfFill, enemyFill, selfHealth, enemyHealth;
        TMP_Text title, detail, log;
        Button strike, guard;
        /// <summary>
        /// Pulse timers count down in seconds from PulseTime; logUntil is the unscaled-clock moment
        /// after which the log line is cleared.
        /// </summary>
        float pulseSelf, pulseEnemy, logUntil;

        public void Initialize(SaltrockRealm owner)
        {
            realm = owner;
            var canvasObject = new GameObject("Helvegr canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(transform, false);
            // Sorting order 80 draws this canvas above overlay canvases with a lower order.
            var canvas = canvasObject.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 80;
            // Layout numbers below are written for a 1600x900 screen; a match of .5 blends width
            // and height when scaling to other sizes.
            var scaler = canvasObject.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1600, 900); scaler.matchWidthOrHeight = .5f;
            var root = (RectTransform)canvasObject.transform;
            // Every later x and y is an offset from the parent's centre, because Rect centres
            // anchors and pivot.
            var panel = Fill(root, "Helvegr panel", 0, 0, 760, 600, new Color(.03f, .035f, .05f, .94f)).rectTransform;
            title = Text(panel, "HELVEGR", 0, 265, 700, 40, 26);
            detail = Text(panel, "", 0, 225, 700, 30, 16);
            map = Fill(panel, "Helvegr arena", 0, 20, MapSize, MapSize, new Color(.07f, .09f, .12f, 1)).rectTransform;
            // Markers start at the arena's centre; Refresh moves them every frame.
            selfFill = Fill(map, "You", 0, 0, 18, 18, new Color(.55f, .85f, 1f)); self = selfFill.rectTransform;
            enemyFill = Fill(map, "Helvegr foe", 0, 0, 18, 18, new Color(1f, .35f, .25f)); enemy = enemyFill.rectTransform;
            selfHealth = Bar(panel, "Your health", -190, -160, new Color(.3f, .75f, 1f));
            enemyHealth = Bar(panel, "Foe health", 190, -160, new Color(1f, .35f, .25f));
            log = Text(panel, "", 0, -195, 700, 28, 15);
            strike = Button(panel, "Strike (1)", -230, -250, () => Act("strike"));
            guard = Button(panel, "Guard (2)", 0, -250, () => Act("guard"));
            // Return skips Act, so it is sent even when the realm does not report InHelvegr.
            Button(panel, "Return (R)", 230, -250, () => realm.Command("return"));
            // Draws once right away; if the snapshot has no trial yet, the widgets keep their
            // placeholder text.
            Refresh();
        }

        void Act(string action)
        {
            // Key presses also arrive here without checking the buttons' interactable state, so
            // cooldowns pressed through the keys are left to the server to refuse.
            if (realm && realm.InHelvegr) realm.Command("helvegr", ("action", action));
        }

        /// <summary>
        /// A server-confirmed action: the acting fighter's marker pulses and the log names it.
        /// Kinds naming the foe ("enemy-…", "foe-…") pulse the foe; everything else is the player.
        /// </summary>
        public void Animate(string kind)
        {
            if (string.IsNullOrEmpty(kind)) return;
            // The match is case-sensitive: "enemy-strike" pulses the foe and logs "ENEMY STRIKE",
            // while "Enemy-strike" pulses the player.
            bool foe = kind.StartsWith("enemy") || kind.StartsWith("foe");
            if (foe) pulseEnemy = PulseTime; else pulseSelf = PulseTime;
            log.text = kind.Replace('-', ' ').ToUpperInvariant();
            // The unscaled clock keeps the log timing right even when the game's time scale is
            // changed or zero.
            logUntil = Time.unscaledTime + 1.5f;
        }

        void Update()
        {
            // Outside Helvegr nothing is redrawn, so pulses and the log stay frozen at their last
            // values.
            if (!realm || !realm.InHelvegr) return;
            if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Space)) Act("strike");
            if (Input.GetKeyDown(KeyCode.Alpha2)) Act("guard");
            if (Input.GetKeyDown(KeyCode.R)) realm.Command("return");
            Refresh();
        }

        void Refresh()
        {
            RealmTrial trial = realm && realm.snapshot != null ? realm.snapshot.helvegr : null;
            if (trial == null) return;
            double now = realm.ServerNow;
            title.text = "HELVEGR · " + (string.IsNullOrEmpty(trial.phase) ? "TRIAL" : trial.phase.ToUpperInvariant());
            detail.text = "Notice " + Mathf.FloorToInt(trial.notice) + " · Kills " + trial.kills + (trial.guard ? " · GUARDING" : "") + (trial.prototype ? " · prototype" : "");
            // A foe with an empty id is treated as no foe at all.
            RealmTrialEnemy foe = trial.enemy != null && !string.IsNullOrEmpty(trial.enemy.id) ? trial.enemy : null;
            // The radius is the largest absolute coordinate of either fighter, never below 12, and
            // scale maps it to 135 units, inside the 150-unit half-width. E.g. player (30,-10),
            // foe (-60,20): radius 60, scale 2.25, foe at (-135,45), player at (67.5,-22.5).
            float radius = Mathf.Max(MinRadius, Mathf.Abs(trial.x), Mathf.Abs(trial.z), foe != null ? Mathf.Max(Mathf.Abs(foe.x), Mathf.Abs(foe.z)) : 0);
            float scale = MapSize * .45f / radius;
            self.anchoredPosition = new Vector2(trial.x, trial.z) * scale;
            // Negated so a growing yaw turns the marker clockwise, since UI rotation about Z runs
            // counterclockwise.
            self.localRotation = Quaternion.Euler(0, 0, -trial.yaw);
            // A foe at 0 hp is hidden, though its position is still updated below.
            enemy.gameObject.SetActive(foe != null && foe.hp > 0);
            if (foe != null) enemy.anchoredPosition = new Vector2(foe.x, foe.z) * scale;
            Size(selfHealth, trial.hp, trial.maxHp);
            // With no foe the bar is drawn empty (0 of 1).
            Size(enemyHealth, foe != null ? foe.hp : 0, foe != null ? foe.maxHp : 1);
            // Ready times are server milliseconds; an action still cooling down is not offered.
            strike.interactable = now >= trial.ready;
            // Guard is also unavailable while the player is already guarding.
            guard.interactable = !trial.guard && now >= trial.guardReady;
            pulseSelf = Mathf.Max(0, pulseSelf - Time.unscaledDeltaTime);
            pulseEnemy = Mathf.Max(0, pulseEnemy - Time.unscaledDeltaTime);
            // Linear decay: 1.8 times size right after Animate, 1.4 at 0.225 s, back to 1 after
            // 0.45 s.
            self.localScale = Vector3.one * (1 + pulseSelf / PulseTime * .8f);
            enemy.localScale = Vector3.one * (1 + pulseEnemy / PulseTime * .8f);
            if (Time.unscaledTime > logUntil) log.text = "";
        }

        static void Size(Image bar, float value, float max)
        {
            // Width is 300 times the clamped fraction; max is floored at 1 so zero or negative max
            // never divides by zero. E.g. 45 of 60 gives 225; overheal gives 300, negative gives
            // 0.
            bar.rectTransform.sizeDelta = new Vector2(300 * Mathf.Clamp01(value / Mathf.Max(1, max)), bar.rectTransform.sizeDelta.y);
        }

        static RectTransform Rect(Transform parent, string name, float x, float y, float w, float h)
        {
            var r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); r.SetParent(parent, false);
            r.anchorMin = r.anchorMax = r.pivot = Vector2.one * .5f; r.anchoredPosition = new Vector2(x, y); r.sizeDelta = new Vector2(w, h);
            return r;
        }

        static Image Fill(Transform parent, string name, float x, float y, float w, float h, Color color)
        {
            // Decorative images ignore the pointer so they never block the buttons; Button turns
            // this back on for its own image.
            var image = Rect(parent, name, x, y, w, h).gameObject.AddComponent<Image>(); image.color = color; image.raycastTarget = false;
            return image;
        }

        static TMP_Text Text(Transform parent, string value, float x, float y, float w, float h, float size)
        {
            // An empty starting text gets a generic object name.
            var text = Rect(parent, value.Length > 0 ? value : "Helvegr text", x, y, w, h).gameObject.AddComponent<TextMeshProUGUI>();
            text.text = value; text.fontSize = size; text.alignment = TextAlignmentOptions.Center; text.color = new Color(.9f, .88f, .8f); text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// A 300-wide bar filled from the left, with its label above it.
        /// </summary>
        static Image Bar(Transform parent, string name, float x, float y, Color color)
        {
            Fill(parent, name + " track", x, y, 300, 14, new Color(.1f, .1f, .12f));
            // Label sits 20 units above the track's centre.
            Text(parent, name, x, y + 20, 300, 24, 14);
            var fill = Fill(parent, name, x - 150, y, 300, 14, color);
            // Changing the pivot keeps anchoredPosition, so the bar's left edge lands at x-150,
            // the track's left edge, and shrinking width in Size keeps it filled from the left.
            fill.rectTransform.pivot = new Vector2(0, .5f);
            return fill;
        }

        static Button Button(Transform parent, string label, float x, float y, System.Action action)
        {
            var image = Fill(parent, label, x, y, 200, 40, new Color(.16f, .17f, .2f)); image.raycastTarget = true;
            var button = image.gameObject.AddComponent<Button>(); button.targetGraphic = image;
            button.onClick.AddListener(() => action());
            // The label is a child centred on the button, slightly smaller so the button's edge
            // shows around it.
            Text(image.transform, label, 0, 0, 190, 36, 16);
            return button;
        }
    }
}
