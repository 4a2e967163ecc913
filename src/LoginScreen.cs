/*
 * Builds the whole login and character-select screen in code at Start and then drives it from
 * Update. The screen is a screen-space canvas with animated key art, moon shafts and embers, a
 * login frame, a character frame and a black fade image on top. Start builds the UI, restores the
 * remembered e-mail, pings the selected server and, when NetConfig is configured, tries to resume
 * a saved session. The async handlers share the busy flag, which blocks clicks and typing while a
 * request is running and stays set once EnterWorld or PlayOffline starts leaving. Update types
 * keyboard text into the focused Field, redraws every field, and finishes leaving by fading to
 * black and loading nextScene.
 */
using System.Collections.Generic;
using MeldeMex.Net;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MeldeMex
{
    /// <summary>First screen of the real game: sign in / create an account, then pick
    /// a character. Everything is read from the game server — if it is unreachable
    /// or the build is unconfigured, the single-player demo stays a click away.</summary>
    public sealed class LoginScreen : MonoBehaviour
    {
        /// <summary>
        /// Scene loaded by Update once the leave fade finishes; batch-mode runs load it at once
        /// from Start.
        /// </summary>
        public string nextScene = "MeldeMex_Demo";

        /// <summary>
        /// Shared palette: Gold draws frames, borders and idle field outlines, and BrightGold marks
        /// focus, selection and the bright buttons.
        /// </summary>
        private static readonly Color Gold = new Color(0.60f, 0.43f, 0.22f);
        private static readonly Color BrightGold = new Color(1f, 0.80f, 0.44f);
        private static readonly Color Muted = new Color(0.69f, 0.66f, 0.59f);
        /// <summary>
        /// Ink is the near-opaque fill behind both frames and the keyhole colour in the lock icon.
        /// </summary>
        private static readonly Color Ink = new Color(0.025f, 0.022f, 0.018f, 0.97f);

        /// <summary>
        /// One typed text box, kept by this script rather than by a TMP input field, because Update
        /// writes the typed characters into value by hand.
        /// </summary>
        private sealed class Field
        {
            /// <summary>
            /// Label that shows value (masked when secret), the blinking caret, or hint when the
            /// field is empty and unfocused.
            /// </summary>
            public TMP_Text text;
            /// <summary>
            /// Outer gold outline; Update switches it between BrightGold and Gold to show focus.
            /// </summary>
            public Image box;
            public string value = "";
            public string hint;
            public bool secret;
            /// <summary>
            /// Longest value Update will accept; extra typed characters are dropped.
            /// </summary>
            public int max;
            /// <summary>
            /// The frame fill the field was built on, recorded when AddField creates it.
            /// </summary>
            public RectTransform panel;
        }

        private TMP_FontAsset font, bold;
        private Sprite white, gradient, goldSurface;
        private Shader discShader;
        private Material disc;
        /// <summary>
        /// loginPanel and charactersPanel hold the Fill returned by Frame, so showing or hiding a
        /// whole frame goes through their parent.
        /// </summary>
        private RectTransform canvasRect, loginPanel, charactersPanel;
        /// <summary>
        /// Fields in creation order; a Field's index in this list is the value focus takes when it
        /// has focus.
        /// </summary>
        private readonly List<Field> fields = new List<Field>();
        private TMP_Text message, charMessage;
        /// <summary>
        /// Index into fields, kept by Update within the fields of whichever panel is visible.
        /// </summary>
        private int focus;                      // 0 email, 1 password, 2 character name
        /// <summary>
        /// One expiry time shared by message and charMessage, so each Say or SayChar call resets it
        /// for both labels.
        /// </summary>
        private float messageUntil;
        /// <summary>
        /// Set while a request is running or the scene is leaving; handlers return at once and
        /// Update ignores typing while it is true.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Time at which the fade to black begins; -1 means not leaving, so Update fades the
        /// overlay in instead.
        /// </summary>
        private float fadeStart = -1f;
        /// <summary>
        /// Once true the music fades out faster and stays down; it is never reset, since the scene
        /// is being left.
        /// </summary>
        private bool leaving;
        private AudioSource music;
        private float musicTarget = 0.4f;
        /// <summary>
        /// True when the camera carries LoginCameraDrift, meaning a rendered scene shows behind the
        /// UI instead of a black clear.
        /// </summary>
        private bool scenery;
        private RectTransform[] embers;
        private float[] emberSpeed, emberPhase;
        /// <summary>
        /// Characters of the signed-in account, in server order plus any created here; replaced by
        /// an empty array on logout.
        /// </summary>
        private CharacterRecord[] characters = new CharacterRecord[0];
        /// <summary>
        /// Index into characters of the selected card, or -1 when there is none; RebuildCards
        /// derives the shown page from it.
        /// </summary>
        private int selected = -1;
        /// <summary>
        /// Objects that RebuildCards destroys before drawing again: the cards, or the empty-list
        /// hint.
        /// </summary>
        private readonly List<RectTransform> cards = new List<RectTransform>();
        private TMP_Text enterLabel;
        private TMP_Text accountLabel;
        private TMP_Text pageLabel;
        private Texture2D warriorPortrait;
        private Button enterButton;
        private RectTransform previousPage;
        private RectTransform nextPage;
        /// <summary>
        /// Vocation sent when creating a character; every vocation button writes "Knight" here.
        /// </summary>
        private string selectedVocation = "Knight";

        private Field email, password, newName;
        private Image fade;
        private TMP_Text serverLabel, serverStatus;
        /// <summary>
        /// Incremented by each RefreshServer call so that only the newest health check may write
        /// the status label.
        /// </summary>
        private int pingVersion;

        // --- real key art + volumetric moon light ---
        private RectTransform keyArt;
        private RectTransform[] shafts;
        /// <summary>
        /// Starts at zero, so the first Update always sizes the key art to the real canvas.
        /// </summary>
        private Vector2 lastCanvasSize;

        private void Start()
        {
            // Batch runs have no player to log in, so the login screen is skipped entirely.
            if (Application.isBatchMode) { SceneManager.LoadScene(nextScene); return; }

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            var regularTypeface = Resources.Load<Font>("Fonts/SegoeUI");
            var semiboldTypeface = Resources.Load<Font>("Fonts/SegoeUISemibold");
            font = HudFonts.Create(regularTypeface);
            // The semibold font is optional; without it, bold text uses the regular font.
            bold = semiboldTypeface ? HudFonts.Create(semiboldTypeface) : font;
            white = WhiteSprite();
            gradient = GradientSprite();
            goldSurface = GoldSurface();
            discShader = Resources.Load<Shader>("Shaders/CanopyUIDisc");
            // One material instance shared by the embers and the e-mail icon head; OnDestroy
            // releases it.
            disc = new Material(discShader);

            // Buttons and field clicks need an EventSystem, so one is created when the scene has
            // none.
            if (!FindAnyObjectByType<UnityEngine.EventSystems.EventSystem>())
            {
                new GameObject("EventSystem",
                    typeof(UnityEngine.EventSystems.EventSystem),
                    typeof(UnityEngine.EventSystems.StandaloneInputModule));
            }

            Camera cam = Camera.main;
            // Without a main camera nothing would render the overlay's backdrop or hear the music,
            // so a camera with a listener is created and tagged MainCamera.
            if (!cam)
                cam = new GameObject("Login Camera",
                    typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" }.GetComponent<Camera>();
            scenery = cam.GetComponent<LoginCameraDrift>() != null;
            // With no drifting scene camera, the camera clears to black and culls every layer, so
            // only the canvas is seen.
            if (!scenery)
            {
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = Color.black;
                cam.cullingMask = 0;
            }
            if (!cam.GetComponent<AudioListener>()) cam.gameObject.AddComponent<AudioListener>();
            warriorPortrait = Resources.Load<Texture2D>("Login/warrior_portrait");

            BuildUi();
            email.value = SupabaseAuth.LastEmail;
            // With a remembered e-mail, typing starts in the password field.
            focus = email.value.Length > 0 ? 1 : 0;

            // Pings the selected server straight away so the status line fills in while the user
            // types.
            RefreshServer();

            var media = FindAnyObjectByType<ArenaMedia>();
            if (media && media.loginMusic)
            {
                // Music starts silent; Update raises it toward musicTarget, at 0.25 per second,
                // which takes about 1.6 s to reach 0.4.
                music = gameObject.AddComponent<AudioSource>();
                music.clip = media.loginMusic;
                music.loop = true;
                music.volume = 0f;
                music.spatialBlend = 0f;
                music.Play();
            }

            // Without a server configuration there is nothing to resume, and the message points
            // the user to offline play.
            if (!NetConfig.Configured)
                Say("Servidor não configurado (netconfig.txt) — use Jogar offline", false, 8f);
            else
                TryResume();
        }

        /// <summary>
        /// Tries to restore a saved session from SupabaseAuth; on success it goes straight to the
        /// character list, on failure it clears the connecting message and leaves the login form
        /// up.
        /// </summary>
        private async void TryResume()
        {
            // busy blocks typing and buttons until Resume answers.
            busy = true;
            Say("Conectando...", true, 3f);
            bool ok = await SupabaseAuth.Resume();
            busy = false;
            if (ok)
            {
                Say("", true, 3f);
                await ShowCharacters();
            }
            else message.text = "";
        }

        // ---------- construction ----------

        private void BuildUi()
        {
            // Canvas scales from a 1920×1080 reference, so every position below is in reference
            // pixels.
            var canvasObject = new GameObject("Login Canvas",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 50 keeps this overlay above other overlay canvases with a lower order.
            canvas.sortingOrder = 50;
            var scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            canvasRect = (RectTransform)canvasObject.transform;

            var background = Resources.Load<Texture2D>("Login/arcadia_background");
            // A second key art path is tried when the first is missing; with neither, the gradient
            // backdrop is used.
            if (!background) background = Resources.Load<Texture2D>("Login/arcadia_keyart");
            if (background)
            {
                var artObject = new GameObject("Key art", typeof(RectTransform), typeof(RawImage));
                keyArt = (RectTransform)artObject.transform;
                keyArt.SetParent(canvasRect, false);
                // Centered pivot and anchors let Update zoom and sway the art around the middle of
                // the screen.
                keyArt.anchorMin = keyArt.anchorMax = keyArt.pivot = new Vector2(0.5f, 0.5f);
                float artAspect = (float)background.width / background.height;
                // Cover sizing: the art fills 1920×1080 and keeps its aspect by overflowing one
                // side. For example, an aspect of 2.0 gives max(1920, 2160) by max(1080, 960), so
                // 2160×1080.
                keyArt.sizeDelta = new Vector2(Mathf.Max(1920, 1080 * artAspect), Mathf.Max(1080, 1920 / artAspect));
                var art = artObject.GetComponent<RawImage>();
                art.texture = background;
                art.raycastTarget = false;

                // Moon shafts over the key art: soft, desaturated white light rays.
                shafts = new RectTransform[4];
                // Four rays, each wider than the one before (90 + 45·i) and 1700 tall, tilted 32°;
                // Update later rewrites their alpha and x every frame.
                for (int i = 0; i < shafts.Length; i++)
                {
                    shafts[i] = Box(canvasRect, "Moon shaft", new Color(0.72f, 0.82f, 1f, 0.040f + 0.015f * i),
                        new Vector2(0.5f, 0.5f), new Vector2(380 + i * 150, 300), new Vector2(90 + i * 45, 1700));
                    shafts[i].localRotation = Quaternion.Euler(0f, 0f, 32f);
                }
            }

            // Vignette over the key art or the rendered scene; the plain gradient is
            // the fallback when neither is available.
            Box(canvasRect, "Background",
                (background || scenery) ? new Color(1, 1, 1, 0.82f) : Color.white, new Vector2(0.5f, 0.5f),
                Vector2.zero, Vector2.zero, (background || scenery) ? VignetteSprite() : gradient)
                .anchorMin = Vector2.zero;
            // Box leaves all anchors at the centre; the Background object is fetched by name and
            // stretched to cover the full canvas with zero offsets.
            var backgroundRect = canvasRect.Find("Background").GetComponent<RectTransform>();
            backgroundRect.anchorMax = Vector2.one;
            backgroundRect.offsetMax = backgroundRect.offsetMin = Vector2.zero;
            // 36 embers scattered over the reference area, each with its own rise speed of 14–42
            // px/s and a sway phase in 0–2π.
            embers = new RectTransform[36];
            emberSpeed = new float[36];
            emberPhase = new float[36];
            for (int i = 0; i < embers.Length; i++)
            {
                float size = Random.Range(3f, 9f);
                var ember = Box(canvasRect, "Ember", new Color(1f, Random.Range(0.55f, 0.8f), 0.25f, Random.Range(0.25f, 0.7f)),
                    new Vector2(0.5f, 0.5f), new Vector2(Random.Range(-960f, 960f), Random.Range(-540f, 540f)),
                    new Vector2(size, size), white);
                // Ember squares use the shared disc material instead of the plain sprite look.
                ember.GetComponent<Image>().material = disc;
                embers[i] = ember;
                emberSpeed[i] = Random.Range(14f, 42f);
                emberPhase[i] = Random.Range(0f, 6.28f);
            }

            // The Artorius 3D logo replaces the plain text; if the asset is missing a
            // plain text title takes over so the screen never goes empty.
            var logo = Resources.Load<Texture2D>("Login/artorius_logo");
            // The logo keeps its aspect at a fixed 680 px width above the login frame.
            if (logo)
            {
                var logoObject = new GameObject("Artorius 3D logo", typeof(RectTransform), typeof(RawImage));
                var rt = (RectTransform)logoObject.transform;
                rt.SetParent(canvasRect, false);
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = new Vector2(0, 337);
                rt.sizeDelta = new Vector2(680, 680f * logo.height / logo.width);
                var image = logoObject.GetComponent<RawImage>();
                image.texture = logo;
                image.raycastTarget = false;
            }
            else
            {
                Label(canvasRect, "ARTORIUS 3D", 74, BrightGold, new Vector2(0.5f, 0.5f), new Vector2(0, 337), new Vector2(1000, 160), true);
            }

            // The login frame and the character frame share one centre, and only one of them is
            // visible at a time.
            loginPanel = Frame(canvasRect, new Vector2(0.5f, 0.5f), new Vector2(0, -155), new Vector2(560, 640));
            Label(loginPanel, "BEM-VINDO AO ARTORIUS 3D", 24, BrightGold, new Vector2(0.5f, 1), new Vector2(0, -30), new Vector2(490, 48), true);
            Label(loginPanel, "SEU REINO", 16, Muted, new Vector2(0.5f, 1), new Vector2(0, -88), new Vector2(440, 32), true);

            // The arrows step through NetConfig.Servers, wrapping at both ends.
            Button(loginPanel, new Vector2(-198, -126), new Vector2(44, 64), "<", () => PickServer(-1), 0.30f, 22);
            Button(loginPanel, new Vector2(198, -126), new Vector2(44, 64), ">", () => PickServer(1), 0.30f, 22);
            var serverBox = Box(loginPanel, "Server", Gold, new Vector2(0.5f, 1), new Vector2(0, -126), new Vector2(334, 64));
            Box(serverBox, "Fill", new Color(0.065f, 0.060f, 0.052f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(332, 62));
            serverLabel = Label(serverBox, NetConfig.Selected.name, 22, Color.white, new Vector2(0.5f, 0.5f), new Vector2(0, 12), new Vector2(310, 38), true);
            // Server names are shown as plain text.
            serverLabel.richText = false;                 // "<" / ">" would be eaten as tags
            serverStatus = Label(serverBox, "Verificando...", 15, Muted, new Vector2(0.5f, 0.5f), new Vector2(0, -17), new Vector2(310, 28), false);

            Label(loginPanel, "E-MAIL", 15, Muted, new Vector2(0.5f, 1), new Vector2(0, -203), new Vector2(440, 24), true)
                .alignment = TextAlignmentOptions.Left;
            // Creation order fixes the indices: email is 0 and password is 1, matching the focus
            // values Update allows on the login panel.
            email = AddField(loginPanel, new Vector2(0, -238), false, 64);
            Label(loginPanel, "SENHA", 15, Muted, new Vector2(0.5f, 1), new Vector2(0, -308), new Vector2(440, 24), true)
                .alignment = TextAlignmentOptions.Left;
            password = AddField(loginPanel, new Vector2(0, -343), true, 64);

            // Only the first button is bright, because its strength of 1 passes Button's 0.9
            // threshold.
            Button(loginPanel, new Vector2(0, -410), new Vector2(440, 56), "ENTRAR", () => Auth(false), 1f, 22);
            Button(loginPanel, new Vector2(0, -480), new Vector2(440, 44), "CRIAR CONTA", () => Auth(true), 0.30f, 18);
            message = Label(loginPanel, "", 16, new Color(1f, 0.5f, 0.4f), new Vector2(0.5f, 1), new Vector2(0, -534), new Vector2(470, 44), false);
            // The message may wrap, since server errors can be longer than one line.
            message.textWrappingMode = TextWrappingModes.Normal;
            Button(loginPanel, new Vector2(0, -582), new Vector2(250, 32), "Jogar offline (teste)", PlayOffline, 0.15f, 15);

            // The character frame is wider, 1000 px, to fit three 260 px cards spaced 280 px
            // apart.
            charactersPanel = Frame(canvasRect, new Vector2(0.5f, 0.5f), new Vector2(0, -155), new Vector2(1000, 640));
            Label(charactersPanel, "ESCOLHA SEU PERSONAGEM", 28, BrightGold, new Vector2(0.5f, 1), new Vector2(0, -32), new Vector2(740, 40), true);
            accountLabel = Label(charactersPanel, "", 16, Muted, new Vector2(0.5f, 1), new Vector2(0, -80), new Vector2(760, 24), false);
            Box(charactersPanel, "Divider", new Color(0.30f, 0.34f, 0.38f, 0.45f),
                new Vector2(0.5f, 1), new Vector2(0, -118), new Vector2(900, 1));
            // Page arrows start hidden; RebuildCards shows them only when there is a page in that
            // direction.
            previousPage = Button(charactersPanel, new Vector2(-453, -224), new Vector2(36, 54), "<", () => ChangeCharacterPage(-1), 0.30f, 22);
            nextPage = Button(charactersPanel, new Vector2(453, -224), new Vector2(36, 54), ">", () => ChangeCharacterPage(1), 0.30f, 22);
            pageLabel = Label(charactersPanel, "", 14, Muted, new Vector2(0.5f, 1), new Vector2(0, -380), new Vector2(700, 22), false);

            Label(charactersPanel, "ESCOLHA SUA VOCAÇÃO", 15, Muted, new Vector2(0.5f, 1), new Vector2(0, -405), new Vector2(700, 24), true);
            // The four buttons sit 165 px apart, centred: (i − 1.5)·165 gives −247.5, −82.5, 82.5
            // and 247.5.
            string[] vocations = { "WARRIOR", "MAGE", "DRUID", "ARCHER" };
            for (int i = 0; i < vocations.Length; i++)
            {
                // Only the first vocation is clickable; the others are greyed out, and every
                // listener selects "Knight" anyway.
                bool available = i == 0;
                var selectedOption = Button(charactersPanel, new Vector2((i - 1.5f) * 165f, -432), new Vector2(156, 32),
                    vocations[i], () => { selectedVocation = "Knight"; SayChar("Warrior selecionado", true, 3f); }, 0.2f, 16);
                selectedOption.GetComponent<Button>().interactable = available;
                if (!available)
                {
                    selectedOption.GetComponent<Image>().color = new Color(0.27f, 0.25f, 0.23f);
                    selectedOption.GetComponentInChildren<TMP_Text>().color = new Color(0.43f, 0.42f, 0.40f);
                }
                else
                {
                    // A short underline marks the one available vocation as selected.
                    Box(selectedOption, "Selected vocation", BrightGold,
                        new Vector2(0.5f, 0f), Vector2.zero, new Vector2(100, 2));
                }
            }

            // newName becomes field index 2, with a 16-character cap that sets the upper name
            // limit; CreateCharacter checks the lower one.
            newName = AddField(charactersPanel, new Vector2(-104, -477), false, 16, 460);
            Button(charactersPanel, new Vector2(246, -477), new Vector2(180, 48), "CRIAR", CreateCharacter, 0.30f, 18);
            var enter = Button(charactersPanel, new Vector2(0, -544), new Vector2(672, 56), "ENTRAR NO MUNDO", EnterWorld, 1f, 22);
            enterLabel = enter.GetComponentInChildren<TMP_Text>();
            enterButton = enter.GetComponent<Button>();
            // Entering stays disabled until RebuildCards finds a selected character.
            enterButton.interactable = false;
            Button(charactersPanel, new Vector2(436, -35), new Vector2(76, 32), "Sair", Logout, 0.15f, 15);
            // Anchored to the bottom edge and pushed 34 px below it, so character messages show
            // under the frame.
            charMessage = Label(charactersPanel, "", 16, new Color(1f, 0.5f, 0.4f), new Vector2(0.5f, 0f), new Vector2(0, -34), new Vector2(950, 28), false);
            previousPage.gameObject.SetActive(false);
            nextPage.gameObject.SetActive(false);

            // Hides the whole character frame, shadow included, by hiding the Panel root that
            // holds the Fill.
            charactersPanel.parent.gameObject.SetActive(false);

            Label(canvasRect, "TAB alterna os campos   ·   ENTER confirma", 15, Muted, new Vector2(0.5f, 0), new Vector2(0, 30), new Vector2(700, 24), false);

            // Full-screen black image, opaque at first, so the screen fades in from black;
            // raycastTarget off keeps it from blocking clicks.
            var fadeObject = Box(canvasRect, "Fade", new Color(0, 0, 0, 1), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, white);
            fadeObject.anchorMin = Vector2.zero;
            fadeObject.anchorMax = Vector2.one;
            fadeObject.offsetMax = fadeObject.offsetMin = Vector2.zero;
            fade = fadeObject.GetComponent<Image>();
            fade.raycastTarget = false;
        }

        // ---------- servers ----------

        private void PickServer(int step)
        {
            // Switching servers during a request is ignored so a request can't finish against a
            // server the user has left.
            if (busy) return;
            var list = NetConfig.Servers;
            // Adding list.Length keeps the index from going negative, e.g. index 0, step −1, 3
            // servers gives (0 − 1 + 3) % 3 = 2.
            NetConfig.SelectedIndex = (NetConfig.SelectedIndex + step + list.Length) % list.Length;
            RefreshServer();
        }

        /// <summary>
        /// Shows the selected server's name, then times a GET to its health endpoint and writes
        /// Online with the round trip in ms, or Offline.
        /// </summary>
        private async void RefreshServer()
        {
            NetConfig.Server server = NetConfig.Selected;
            // Version token: each call claims a new number, and a reply that comes back under an
            // older number is dropped.
            int version = ++pingVersion;
            serverLabel.text = server.name;
            serverStatus.text = "Verificando...";
            serverStatus.color = Muted;

            float started = Time.realtimeSinceStartup;
            WebRequests.Result answer = await WebRequests.Send("GET", NetConfig.ApiFor(server.url) + "/api/health");
            // The label check also stops writes after the canvas has been destroyed, for example
            // when the scene has already changed.
            if (version != pingVersion || !serverStatus) return;        // user picked another server

            // Real time is used, so the measured ping includes the whole await and does not depend
            // on Time.timeScale.
            int ms = Mathf.RoundToInt((Time.realtimeSinceStartup - started) * 1000f);
            serverStatus.text = answer.ok ? $"Online  ·  {ms} ms" : "Offline";
            serverStatus.color = answer.ok ? new Color(0.55f, 0.85f, 0.57f) : new Color(1f, 0.48f, 0.38f);
        }

        // ---------- ui pieces ----------

        private Field AddField(RectTransform parent, Vector2 pos, bool secret, int max, float width = 440f)
        {
            // Hint text depends on order: a secret field gets the password hint, the first plain
            // field the e-mail hint, and any later one the character-name hint.
            var field = new Field
            {
                secret = secret,
                max = max,
                panel = parent,
                hint = secret ? "Sua senha" : (fields.Count == 0 ? "seu@email.com" : "Nome do personagem"),
            };
            var outer = Box(parent, "Field", Gold, new Vector2(0.5f, 1), pos, new Vector2(width, 48));
            field.box = outer.GetComponent<Image>();
            var inner = Box(outer, "Fill", new Color(0.025f, 0.025f, 0.023f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(width - 2f, 46));
            FieldIcon(inner, secret);
            // Text starts 52 px in, clearing the 22 px icon placed at x = 16.
            field.text = Label(inner, "", 22, Color.white, new Vector2(0f, 0.5f), new Vector2(52f, 0), new Vector2(width - 68f, 44), false);
            field.text.alignment = TextAlignmentOptions.Left;
            // Rich text is off, so typed '<' and '>' show as themselves instead of being read as
            // tags.
            field.text.richText = false;
            field.text.enableAutoSizing = true;
            field.text.fontSizeMin = 14f;
            field.text.fontSizeMax = 22f;
            // The index is captured before adding, so the click listener focuses exactly this
            // field.
            int index = fields.Count;
            fields.Add(field);
            field.box.raycastTarget = true;
            var trigger = outer.gameObject.AddComponent<Button>();
            trigger.targetGraphic = field.box;
            trigger.transition = Selectable.Transition.None;
            // The field is clickable through a Button with no visual transition, and clicking only
            // moves focus.
            trigger.onClick.AddListener(() => focus = index);
            return field;
        }

        /// <summary>
        /// Builds a gold-framed button and returns its outer RectTransform; callers fetch the
        /// Button or label from it when they need to change them later.
        /// </summary>
        private RectTransform Button(RectTransform parent, Vector2 pos, Vector2 size,
            string label, UnityAction click, float strength = 1f, float fontSize = 22f)
        {
            // Strength at or above 0.9 selects the bright style: light gold outline, hammered gold
            // fill, inset lines and side jewels, with dark text.
            var bright = strength >= 0.9f;
            var outer = Box(parent, "Button", bright ? BrightGold : Gold, new Vector2(0.5f, 1), pos, size);
            var fill = Box(outer, "Fill", bright ? Color.white : new Color(0.035f, 0.032f, 0.028f),
                new Vector2(0.5f, 0.5f), Vector2.zero, size - new Vector2(4, 4), bright ? goldSurface : white);
            if (bright)
            {
                Box(outer, "Inset top", BrightGold, new Vector2(0.5f, 1), new Vector2(0, -5), new Vector2(size.x - 14, 1));
                Box(outer, "Inset bottom", Gold, new Vector2(0.5f, 0), new Vector2(0, 5), new Vector2(size.x - 14, 1));
                Jewel(outer, new Vector2(0, 0.5f), Vector2.zero, 11);
                Jewel(outer, new Vector2(1, 0.5f), Vector2.zero, 11);
            }

            var text = Label(outer, label, fontSize,
                bright ? new Color(0.08f, 0.070f, 0.055f) : BrightGold,
                new Vector2(0.5f, 0.5f), Vector2.zero, size - new Vector2(size.x < 60f ? 8f : 26f, 6), true);
            text.enableAutoSizing = true;
            // Auto-size lets long labels shrink to 70% of the given size before they overflow.
            text.fontSizeMin = fontSize * 0.70f;
            text.fontSizeMax = fontSize;
            outer.GetComponent<Image>().raycastTarget = true;
            var trigger = outer.gameObject.AddComponent<Button>();
            trigger.targetGraphic = fill.GetComponent<Image>();
            trigger.onClick.AddListener(click);
            var colors = trigger.colors;
            // A highlight tint above 1 lightens the fill on hover, and pressed and disabled tints
            // darken it.
            colors.highlightedColor = new Color(1.20f, 1.20f, 1.20f);
            colors.pressedColor = new Color(0.75f, 0.75f, 0.75f);
            colors.disabledColor = new Color(0.38f, 0.38f, 0.38f);
            colors.fadeDuration = 0.15f;
            trigger.colors = colors;
            return outer;
        }

        // ---------- account flow ----------

        private async void Auth(bool create)
        {
            // Validation runs before busy is set, so a rejected attempt never locks the screen and
            // focus moves to the field that failed.
            if (busy) return;
            if (!NetConfig.Configured) { Say("Servidor não configurado — use Jogar offline", false, 3f); return; }
            string name = email.value.Trim();
            // Minimal e-mail check: trimmed text must contain '@' and have at least 5 characters.
            if (!name.Contains("@") || name.Length < 5) { Say("Digite um e-mail válido", false, 3f); focus = 0; return; }
            if (password.value.Length < 6) { Say("A senha precisa de pelo menos 6 caracteres", false, 3f); focus = 1; return; }

            busy = true;
            Say(create ? "Criando conta..." : "Entrando...", true, 10f);
            // Sign-up and sign-in use the same trimmed e-mail and the untrimmed password.
            SupabaseAuth.Outcome outcome = create
                ? await SupabaseAuth.SignUp(name, password.value)
                : await SupabaseAuth.SignIn(name, password.value);
            busy = false;

            // A confirmation-pending sign-up is checked before ok, and the user stays on the login
            // form to sign in after confirming.
            if (outcome.needsConfirmation)
            { Say("Conta criada! Confirme o e-mail que enviamos e depois entre.", true, 8f); return; }
            if (!outcome.ok) { Say(outcome.error, false, 5f); return; }

            // The password is cleared once signed in, so it doesn't remain in the field after a
            // later logout.
            password.value = "";
            Say("", true, 3f);
            await ShowCharacters();
        }

        /// <summary>
        /// Switches to the character frame, then fetches the account's characters; on success it
        /// selects the first one, or none when the list is empty, and draws the cards.
        /// </summary>
        private async System.Threading.Tasks.Task ShowCharacters()
        {
            // Hides and shows the Panel roots, the parents of the Fill objects.
            loginPanel.parent.gameObject.SetActive(false);
            charactersPanel.parent.gameObject.SetActive(true);
            focus = 2;
            accountLabel.text = $"{NetSession.Email}   ·   Servidor {NetConfig.Selected.name}";
            SayChar("Carregando personagens...", true, 10f);

            busy = true;
            GameApi.Answer<CharacterRecord[]> answer = await GameApi.ListCharacters();
            busy = false;
            // On failure the frame stays up with the error and the previous character list.
            if (!answer.ok) { SayChar(answer.error, false, 6f); return; }

            SayChar("", true, 3f);
            characters = answer.value;
            selected = characters.Length > 0 ? 0 : -1;
            RebuildCards();
        }

        /// <summary>
        /// Destroys the previous cards and draws the page of up to three that holds the selected
        /// character, then updates the page arrows, page label and enter button to match.
        /// </summary>
        private void RebuildCards()
        {
            foreach (var card in cards) if (card) Destroy(card.gameObject);
            cards.Clear();

            // With no selection, max(0, −1) makes page 0 show. For example, 7 characters with
            // selected 5 give page 1, first 3 and visible min(3, 4) = 3.
            int page = Mathf.Max(0, selected) / 3;
            int first = page * 3;
            int visible = Mathf.Min(3, characters.Length - first);
            for (int col = first; col < first + visible; col++)
            {
                int index = col;
                var hero = characters[col];
                // Centres the visible cards: three sit at −280, 0 and 280, two at −140 and 140,
                // one at 0.
                float x = (col - first - (visible - 1) * 0.5f) * 280f;
                bool active = col == selected;
                var holder = Box(charactersPanel, "Character",
                    active ? BrightGold : new Color(0.22f, 0.28f, 0.34f),
                    new Vector2(0.5f, 1), new Vector2(x, -142), new Vector2(260, 232));
                var card = Box(holder, "Fill",
                    active ? new Color(0.10f, 0.14f, 0.18f) : new Color(0.045f, 0.065f, 0.090f),
                    new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(258, 230));

                // && binds tighter than ||, so the portrait is used when it was loaded and the
                // vocation is null or empty, "Knight" or "Warrior"; any other vocation gets the
                // drawn seal and sword.
                if (warriorPortrait && string.IsNullOrEmpty(hero.vocation)
                    || warriorPortrait && hero.vocation == "Knight" || warriorPortrait && hero.vocation == "Warrior")
                {
                    var portraitObject = new GameObject("Warrior portrait", typeof(RectTransform), typeof(RawImage));
                    var portrait = (RectTransform)portraitObject.transform;
                    portrait.SetParent(holder, false);
                    portrait.anchorMin = portrait.anchorMax = new Vector2(0.5f, 1);
                    portrait.pivot = new Vector2(0.5f, 1);
                    portrait.anchoredPosition = new Vector2(0, -10);
                    portrait.sizeDelta = new Vector2(132, 128);
                    var image = portraitObject.GetComponent<RawImage>();
                    image.texture = warriorPortrait;
                    // Shows only the part of the portrait texture starting a third of the way
                    // across, one third wide, in the upper half.
                    image.uvRect = new Rect(1f / 3f, 0.5f, 1f / 3f, 0.5f);
                    image.raycastTarget = false;
                }
                else
                {
                    var seal = Box(holder, "Knight seal", active ? Gold : new Color(0.23f, 0.29f, 0.35f),
                        new Vector2(0.5f, 1), new Vector2(0, -55), new Vector2(58, 58));
                    seal.pivot = new Vector2(0.5f, 0.5f);
                    seal.localRotation = Quaternion.Euler(0f, 0f, 45f);
                    Box(seal, "Inset", new Color(0.055f, 0.080f, 0.110f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(54, 54));
                    Box(holder, "Blade", BrightGold, new Vector2(0.5f, 1), new Vector2(0, -30), new Vector2(5, 39));
                    Box(holder, "Guard", BrightGold, new Vector2(0.5f, 1), new Vector2(0, -68), new Vector2(27, 4));
                    Box(holder, "Grip", Gold, new Vector2(0.5f, 1), new Vector2(0, -72), new Vector2(6, 14));
                }

                var name = Label(holder, hero.name, 25, new Color(0.92f, 0.93f, 0.94f), new Vector2(0.5f, 1), new Vector2(0, -139), new Vector2(230, 38), true);
                name.richText = false;
                name.enableAutoSizing = true;
                name.fontSizeMin = 16f;
                name.fontSizeMax = 26f;
                // "Knight" is shown as Warrior and a null vocation also reads Warrior; the level
                // is shown as at least 1.
                Label(holder, (hero.vocation == "Knight" ? "Warrior" : hero.vocation ?? "Warrior") + "  ·  Nível " + Mathf.Max(1, hero.level),
                    16, Muted, new Vector2(0.5f, 1), new Vector2(0, -179), new Vector2(230, 24), false);
                Label(holder, active ? "SELECIONADO" : "SELECIONAR", 12,
                    active ? BrightGold : Muted, new Vector2(0.5f, 1), new Vector2(0, -208), new Vector2(230, 20), true);
                holder.GetComponent<Image>().raycastTarget = true;
                var trigger = holder.gameObject.AddComponent<Button>();
                trigger.targetGraphic = card.GetComponent<Image>();
                // Clicking a card selects it and redraws every card, which also moves the enter
                // label to its name.
                trigger.onClick.AddListener(() => { if (busy) return; selected = index; RebuildCards(); });
                cards.Add(holder);
            }

            if (characters.Length == 0)
            {
                // The empty-list hint goes into cards, so the next rebuild removes it along with
                // the cards.
                var hint = Label(charactersPanel, "Sua jornada começa aqui\n<size=70%>Dê um nome ao seu primeiro personagem abaixo.</size>",
                    28, Muted, new Vector2(0.5f, 1), new Vector2(0, -222), new Vector2(800, 90), false);
                cards.Add(hint.rectTransform);
            }
            previousPage.gameObject.SetActive(page > 0);
            // The next arrow shows only while characters remain past this page.
            nextPage.gameObject.SetActive(first + visible < characters.Length);
            // The page count rounds up: 7 characters give (7 + 2) / 3 = 3 pages. The label stays
            // empty for three or fewer.
            pageLabel.text = characters.Length > 3
                ? $"PÁGINA {page + 1} / {(characters.Length + 2) / 3}" : "";

            enterButton.interactable = selected >= 0;
            enterLabel.text = selected >= 0
                ? "ENTRAR COM " + characters[selected].name.ToUpperInvariant()
                : "ENTRAR NO MUNDO";
            enterLabel.richText = false;
        }

        /// <summary>
        /// Paging moves the selection to the first card of the next or previous page, and
        /// RebuildCards then follows it there.
        /// </summary>
        private void ChangeCharacterPage(int direction)
        {
            if (busy || characters.Length == 0) return;
            int currentPage = Mathf.Max(0, selected) / 3;
            // The clamp holds the index in range: with 7 characters, page 2 and direction +1 gives
            // 9, clamped to 6; going back from page 0 gives −3, clamped to 0.
            selected = Mathf.Clamp((currentPage + direction) * 3, 0, characters.Length - 1);
            RebuildCards();
        }

        private async void CreateCharacter()
        {
            if (busy) return;
            // Only "Knight" may be created.
            if (selectedVocation != "Knight") { SayChar("Essa vocação ainda não está disponível", false, 3f); return; }
            string name = newName.value.Trim();
            // Only the lower bound is checked here; the 16-letter limit comes from the field's
            // max.
            if (name.Length < 3) { SayChar("O nome precisa de 3 a 16 letras", false, 3f); focus = 2; return; }

            busy = true;
            SayChar("Criando " + name + "...", true, 10f);
            GameApi.Answer<CharacterRecord> answer = await GameApi.CreateCharacter(name);
            busy = false;
            if (!answer.ok) { SayChar(answer.error, false, 6f); return; }

            newName.value = "";
            SayChar(answer.value.name + " criado!", true, 3f);
            // The new character is appended locally and selected, which turns to its page, instead
            // of fetching the list again.
            var all = new List<CharacterRecord>(characters);
            all.Add(answer.value);
            characters = all.ToArray();
            selected = characters.Length - 1;
            RebuildCards();
        }

        /// <summary>
        /// Stores the chosen character in the session and starts leaving; Update fades to black
        /// from 0.4 s later and loads nextScene once the fade completes.
        /// </summary>
        private void EnterWorld()
        {
            if (busy) return;
            // Covers both having no selection and a stale index.
            if (selected < 0 || selected >= characters.Length) { SayChar("Crie ou escolha um personagem", false, 3f); return; }
            NetSession.Character = characters[selected];
            PlayerSession.Name = NetSession.Character.name;
            // busy stays set for good, so nothing else can run while the scene fades out.
            busy = true;
            leaving = true;
            SayChar("Entrando no mundo...", true, 10f);
            fadeStart = Time.time + 0.4f;
        }

        /// <summary>
        /// Clears the network session and leaves without a server, naming the player after the part
        /// of the e-mail before '@', or "Herói" when the field is blank.
        /// </summary>
        private void PlayOffline()
        {
            if (busy) return;
            NetSession.Clear();
            PlayerSession.Name = string.IsNullOrWhiteSpace(email.value) ? "Herói" : email.value.Split('@')[0];
            busy = true;
            leaving = true;
            Say("Modo offline — entrando...", true, 3f);
            fadeStart = Time.time + 0.4f;
        }

        /// <summary>
        /// Signs out, drops the character list and returns to the login frame; the e-mail field
        /// keeps its text.
        /// </summary>
        private void Logout()
        {
            if (busy) return;
            SupabaseAuth.SignOut();
            characters = new CharacterRecord[0];
            selected = -1;
            charactersPanel.parent.gameObject.SetActive(false);
            loginPanel.parent.gameObject.SetActive(true);
            focus = 0;
            Say("Você saiu da conta", true, 3f);
        }

        // ---------- per-frame ----------

        private void Update()
        {
            // Update can run before the canvas exists (batch mode loads another scene straight
            // away), and every step below needs the UI.
            if (!canvasRect) return;

            // Ember motes drift upward; key art keeps its slow glide and is only
            // resized when the canvas size changes.
            for (int i = 0; i < embers.Length; i++)
            {
                // Each ember rises at its own speed and sways sideways by up to 10 px/s, and one
                // that passes y = 560 restarts at −560 at a new random x.
                var position = embers[i].anchoredPosition;
                position.y += emberSpeed[i] * Time.deltaTime;
                position.x += Mathf.Sin(Time.time * 0.8f + emberPhase[i]) * 10f * Time.deltaTime;
                if (position.y > 560) { position.y = -560; position.x = Random.Range(-960f, 960f); }
                embers[i].anchoredPosition = position;
            }

            if (keyArt)
            {
                // The cover size is worked out again only when the canvas size changes, using the
                // same rule as BuildUi.
                if (lastCanvasSize != canvasRect.rect.size)
                {
                    lastCanvasSize = canvasRect.rect.size;
                    var texture = keyArt.GetComponent<RawImage>().texture;
                    float textureAspect = (float)texture.width / texture.height;
                    keyArt.sizeDelta = new Vector2(Mathf.Max(lastCanvasSize.x, lastCanvasSize.y * textureAspect),
                                                    Mathf.Max(lastCanvasSize.y, lastCanvasSize.x / textureAspect));
                }
                // Nearly static: barely-there push-in and a slow sway.
                float t = Time.time;
                // Scale eases between 1.06 and 1.11 over a cosine with a period of about 140 s, so
                // the art always overfills the screen slightly while it drifts.
                keyArt.localScale = Vector3.one * (1.06f + 0.05f * (0.5f - 0.5f * Mathf.Cos(t * 0.045f)));
                // Sway of at most ±40 px sideways and ±14 px vertically, well inside the 6–11%
                // zoom margin.
                keyArt.anchoredPosition = new Vector2(Mathf.Sin(t * 0.03f) * 40f, Mathf.Sin(t * 0.021f) * 14f);

                for (int i = 0; i < shafts.Length; i++)
                {
                    var a = shafts[i].GetComponent<Image>();
                    var c = a.color;
                    // Shaft i pulses between 10% and 100% of a base alpha of 0.030 + 0.018·i, each
                    // at its own rate and phase.
                    c.a = (0.030f + 0.018f * i) * (0.55f + 0.45f * Mathf.Sin(t * (0.25f + i * 0.11f) + i));
                    a.color = c;
                    shafts[i].anchoredPosition = new Vector2(380 + i * 150 + Mathf.Sin(t * 0.06f + i) * 40f, 300);
                }
            }

            // Music rises at 0.25 per second toward 0.4; once leaving it falls at 0.6 per second,
            // from 0.4 to silence in about 0.67 s.
            if (music)
                music.volume = Mathf.MoveTowards(music.volume, leaving ? 0f : musicTarget,
                    Time.deltaTime * (leaving ? 0.6f : 0.25f));

            // While not leaving, the overlay fades from black at 1.2 per second, fully clear about
            // 0.83 s after start.
            if (fadeStart < 0)
            {
                var c = fade.color;
                c.a = Mathf.MoveTowards(c.a, 0, Time.deltaTime * 1.2f);
                fade.color = c;
            }
            else
            {
                // While leaving, alpha goes from 0 to 1 over 0.9 s after fadeStart, and before
                // fadeStart the clamp holds it at 0; the scene loads about 1.3 s after the click.
                float t = (Time.time - fadeStart) / 0.9f;
                fade.color = new Color(0, 0, 0, Mathf.Clamp01(t));
                // Disabling the component stops Update from running again and loading the scene
                // twice.
                if (t >= 1f) { SceneManager.LoadScene(nextScene); enabled = false; return; }
            }

            bool loginVisible = loginPanel.parent.gameObject.activeSelf;
            if (!busy)
            {
                // Focus is kept within the visible panel: 0 or 1 on login, 2 on characters, with a
                // reset to the first allowed field.
                var allowed = loginVisible ? new[] { 0, 1 } : new[] { 2 };
                if (System.Array.IndexOf(allowed, focus) < 0) focus = allowed[0];
                var target = fields[focus];
                // inputString holds this frame's typed characters, backspace '\b' and return
                // included, and each one is applied in order.
                string typed = Input.inputString;
                for (int i = 0; i < typed.Length; i++)
                {
                    char c = typed[i];
                    if (c == '\b') { if (target.value.Length > 0) target.value = target.value.Substring(0, target.value.Length - 1); }
                    else if (c == '\n' || c == '\r')
                    {
                        // Enter signs in on the login panel; on the character panel it creates a
                        // character when a name is typed and otherwise enters the world.
                        if (loginVisible) Auth(false);
                        else if (target.value.Trim().Length > 0) CreateCharacter();
                        else EnterWorld();
                    }
                    else if (c == '\t') { }
                    else if (!char.IsControl(c) && target.value.Length < target.max) target.value += c;
                }
                // Only the two login fields take part in tabbing, which toggles between 0 and 1.
                if (Input.GetKeyDown(KeyCode.Tab) && loginVisible) focus = focus == 0 ? 1 : 0;
                // Arrow keys move the selection only with two or more characters and an empty name
                // field, wrapping, e.g. selected 0 of 5 going left gives (0 − 1 + 5) % 5 = 4.
                if (!loginVisible && characters.Length > 1 && newName.value.Length == 0)
                {
                    if (Input.GetKeyDown(KeyCode.RightArrow))
                    { selected = (selected + 1) % characters.Length; RebuildCards(); }
                    if (Input.GetKeyDown(KeyCode.LeftArrow))
                    { selected = (selected - 1 + characters.Length) % characters.Length; RebuildCards(); }
                }
            }

            // The caret blinks on unscaled time, showing for half of each second.
            bool cursor = Time.unscaledTime % 1f < 0.5f;
            for (int i = 0; i < fields.Count; i++)
            {
                var field = fields[i];
                // Secret fields show one bullet per character; the caret shows only in the focused
                // field and not while busy.
                field.text.text = (field.secret ? new string('•', field.value.Length) : field.value)
                                  + (focus == i && cursor && !busy ? "|" : "");
                // An empty field shows its greyed hint unless it has focus, and it always shows
                // the hint while busy.
                if (field.value.Length == 0 && (focus != i || busy))
                {
                    field.text.text = field.hint;
                    field.text.color = new Color(0.46f, 0.44f, 0.39f);
                }
                else field.text.color = Color.white;
                field.box.color = focus == i ? BrightGold : Gold;
            }

            // Both labels are cleared at the one shared expiry time.
            if (message.text != "" && Time.time > messageUntil) message.text = "";
            if (charMessage.text != "" && Time.time > messageUntil) charMessage.text = "";
        }

        /// <summary>
        /// Shows text on the login frame in green for good news or red for errors, and sets the
        /// shared expiry to seconds from now.
        /// </summary>
        private void Say(string text, bool good, float seconds = 3f)
        {
            message.text = text;
            message.color = good ? new Color(0.5f, 1f, 0.6f) : new Color(1f, 0.5f, 0.4f);
            messageUntil = Time.time + seconds;
        }

        /// <summary>
        /// Same as Say, for the character frame's message label; it also moves the login message's
        /// expiry.
        /// </summary>
        private void SayChar(string text, bool good, float seconds = 3f)
        {
            charMessage.text = text;
            charMessage.color = good ? new Color(0.5f, 1f, 0.6f) : new Color(1f, 0.5f, 0.4f);
            messageUntil = Time.time + seconds;
        }

        /// <summary>
        /// Every UI piece comes from here: a child Image whose anchors and pivot share one point,
        /// so pos is measured from that point. It defaults to the white sprite and does not take
        /// clicks until a caller turns raycastTarget on.
        /// </summary>
        private RectTransform Box(RectTransform parent, string name, Color color, Vector2 anchor,
                                  Vector2 pos, Vector2 size, Sprite sprite = null)
        {
            var o = new GameObject(name, typeof(RectTransform), typeof(Image));
            var r = (RectTransform)o.transform;
            r.SetParent(parent, false);
            r.anchorMin = r.anchorMax = r.pivot = anchor;
            r.anchoredPosition = pos;
            r.sizeDelta = size;
            var image = o.GetComponent<Image>();
            image.color = color;
            image.sprite = sprite ? sprite : white;
            image.raycastTarget = false;
            return r;
        }
        /// <summary>
        /// Draws a framed panel (clear root, soft shadow, Ink fill, gold borders, corner ornaments,
        /// top and bottom jewels) and returns the fill, so content is placed on the fill and the
        /// root is its parent.
        /// </summary>
        private RectTransform Frame(RectTransform parent, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            var root = Box(parent, "Panel", Color.clear, anchor, pos, size);
            Box(root, "Shadow", new Color(0, 0, 0, 0.22f), new Vector2(0.5f, 0.5f), new Vector2(0, -8), size + new Vector2(20, 20));
            var fill = Box(root, "Fill", Ink, new Vector2(0.5f, 0.5f), Vector2.zero, size);
            Box(fill, "Top", Gold, new Vector2(0.5f, 1), Vector2.zero, new Vector2(size.x, 3));
            Box(fill, "Bottom", Gold, new Vector2(0.5f, 0), Vector2.zero, new Vector2(size.x, 3));
            Box(fill, "Left", Gold, new Vector2(0, 0.5f), Vector2.zero, new Vector2(3, size.y));
            Box(fill, "Right", Gold, new Vector2(1, 0.5f), Vector2.zero, new Vector2(3, size.y));
            Vector2[] corners = { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
            foreach (var corner in corners)
            {
                // The x and y signs point inward from each corner, so the ornaments sit inside the
                // frame; (0, 0) gives +1, +1.
                float x = corner.x == 0f ? 1 : -1, y = corner.y == 0f ? 1 : -1;
                Box(fill, "Corner horizontal", BrightGold, corner, new Vector2(x * 7, y * 7), new Vector2(35, 1));
                Box(fill, "Corner vertical", BrightGold, corner, new Vector2(x * 7, y * 7), new Vector2(1, 35));
                Jewel(fill, corner, new Vector2(x * 12, y * 12), 15);
                var flourish = Box(fill, "Corner flourish", Gold,
                    corner, new Vector2(x * 4, y * 4), new Vector2(46, 2));
                flourish.pivot = new Vector2(0, 0.5f);
                // Each flourish pivots at its start and points diagonally inward: 45° at the
                // bottom-left, 135° at the bottom-right, −45° at the top-left and −135° at the
                // top-right.
                flourish.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(y, x) * Mathf.Rad2Deg);
            }
            Jewel(fill, new Vector2(0.5f, 1), Vector2.zero, 20);
            Jewel(fill, new Vector2(0.5f, 0), Vector2.zero, 17);
            return fill;
        }

        /// <summary>
        /// Makes a centred, non-wrapping, non-clickable TMP label; semibold picks the bold font,
        /// which Start may have set to the regular one.
        /// </summary>
        private TMP_Text Label(RectTransform parent, string content, float size, Color color,
                               Vector2 anchor, Vector2 pos, Vector2 box, bool semibold)
        {
            var o = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            var r = (RectTransform)o.transform;
            r.SetParent(parent, false);
            r.anchorMin = r.anchorMax = r.pivot = anchor;
            r.anchoredPosition = pos;
            r.sizeDelta = box;
            var text = o.GetComponent<TextMeshProUGUI>();
            text.font = semibold ? bold : font;
            text.text = content;
            text.fontSize = size;
            text.color = color;
            text.raycastTarget = false;
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // Overflow mode lets text spill past the box instead of cutting it off.
            text.overflowMode = TextOverflowModes.Overflow;
            return text;
        }

        /// <summary>Small rotated gold ornament with an inset and a dark core.</summary>
        private void Jewel(RectTransform parent, Vector2 anchor, Vector2 position, float size)
        {
            var outer = Box(parent, "Gold ornament", BrightGold, anchor, position, new Vector2(size, size));
            outer.pivot = new Vector2(0.5f, 0.5f);
            // A square turned 45° reads as a diamond; the inset is 4 px smaller and the core 35%
            // of the size.
            outer.localRotation = Quaternion.Euler(0, 0, 45);
            Box(outer, "Inset", Gold, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(size - 4, size - 4));
            Box(outer, "Core", new Color(0.18f, 0.095f, 0.025f), new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(size * 0.35f, size * 0.35f));
        }

        /// <summary>
        /// Draws a padlock for secret fields and a head-and-shoulders figure for the others, from
        /// plain boxes inside a clear 22×26 holder.
        /// </summary>
        private void FieldIcon(RectTransform parent, bool secret)
        {
            var icon = Box(parent, "Field icon", Color.clear, new Vector2(0f, 0.5f), new Vector2(16, 0), new Vector2(22, 26));
            if (secret)
            {
                Box(icon, "Lock arch", Muted, new Vector2(0.5f, 0.5f), new Vector2(0, 6), new Vector2(14, 14));
                // The opening is filled with the field's background colour to hollow out the arch.
                Box(icon, "Lock opening", new Color(0.025f, 0.025f, 0.023f),
                    new Vector2(0.5f, 0.5f), new Vector2(0, 6), new Vector2(8, 8));
                Box(icon, "Lock body", Muted, new Vector2(0.5f, 0.5f), new Vector2(0, -6), new Vector2(20, 15));
                Box(icon, "Keyhole", Ink, new Vector2(0.5f, 0.5f), new Vector2(0, -6), new Vector2(3, 7));
            }
            else
            {
                var head = Box(icon, "Head", Muted, new Vector2(0.5f, 0.5f), new Vector2(0, 7), new Vector2(13, 13));
                head.GetComponent<Image>().material = disc;
                Box(icon, "Shoulders", Muted, new Vector2(0.5f, 0.5f), new Vector2(0, -7), new Vector2(20, 10));
            }
        }

        /// <summary>
        /// Builds the bright-button fill texture: a vertical blend from dark to light gold with
        /// Perlin grain, lerp weight from 0 at the bottom up to about 0.83 at the top.
        /// </summary>
        private static Sprite GoldSurface()
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Hammered gold" };
            texture.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float grain = (y / 63f) * 0.65f + Mathf.PerlinNoise(x * 0.8f, y * 0.8f) * 0.18f;
                    texture.SetPixel(x, y, Color.Lerp(new Color(0.48f, 0.28f, 0.095f),
                        new Color(0.94f, 0.71f, 0.34f), grain));
                }
            }
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100);
        }

        /// <summary>
        /// A 4×4 opaque white sprite that Box tints through Image.color, used wherever no other
        /// sprite is given.
        /// </summary>
        private static Sprite WhiteSprite()
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "Login white" };
            var pixels = new Color32[16];
            for (int i = 0; i < 16; i++) pixels[i] = new Color32(255, 255, 255, 255);
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// A 4×256 dark overlay stretched over the screen, with alpha changing only by row.
        /// </summary>
        private static Sprite VignetteSprite()
        {
            var texture = new Texture2D(4, 256, TextureFormat.RGBA32, false) { name = "Login vignette" };
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[4 * 256];
            for (int y = 0; y < 256; y++)
            {
                // v=0 bottom darkest → clear middle → v=1 top, darkened less.
                float t = y / 255f;
                // Alpha is about 0.85 at the bottom, about 0.24 in the middle and 0.5 at the top,
                // so the lower edge is darkened most.
                float alpha = Mathf.Clamp01(Mathf.Pow(1f - t, 2.2f) * 1.25f) * 0.85f + Mathf.Pow(t, 6f) * 0.50f;
                var color = new Color(0.02f, 0.015f, 0.03f, alpha);
                for (int x = 0; x < 4; x++) pixels[y * 4 + x] = color;
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, 4, 256), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// A 4×256 fallback backdrop: dark violet that lightens slightly upward, with a warm tint
        /// that is strongest at the bottom (weight 0.55) and fades quickly upward.
        /// </summary>
        private static Sprite GradientSprite()
        {
            var texture = new Texture2D(4, 256, TextureFormat.RGBA32, false) { name = "Login gradient" };
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[4 * 256];
            for (int y = 0; y < 256; y++)
            {
                float t = y / 255f;
                var color = Color.Lerp(new Color(0.015f, 0.012f, 0.02f),
                    new Color(0.09f, 0.06f, 0.12f), Mathf.Pow(t, 1.6f));
                color = Color.Lerp(color, new Color(0.28f, 0.14f, 0.06f),
                    Mathf.Pow(1f - t, 5f) * 0.55f);
                for (int x = 0; x < 4; x++) pixels[y * 4 + x] = color;
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, 4, 256), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// The material was made with new Material in Start, so it is destroyed together with this
        /// screen.
        /// </summary>
        private void OnDestroy()
        {
            if (disc) Destroy(disc);
        }
    }
}
