/*
 * Builds the account screen in code at start-up and drives the shared OnlineAccount from its
 * buttons and keys. Start gets the account from OnlineSession, builds the UI, then shows a
 * settings error, a message left by ReturnToLogin, or a greeting. A busy flag blocks new actions
 * while an async call runs. Refresh redraws buttons and fields from that flag and the sign-in
 * state after each change. A successful Login marks the session hosted and loads the world scene,
 * and the screen stays busy until the scene replaces it.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityInput = UnityEngine.Input;

namespace MeldeMex.LorbeVia.RegionV7.OnlineV1
{
    public sealed class OnlineLogin : MonoBehaviour
    {
        Canvas canvas; RectTransform panel; InputField email; InputField password; Text message;
        /// <summary>
        /// busy is true while an account call or scene load runs; Update and every handler return
        /// early while it is set.
        /// </summary>
        Button signIn; Button signUp; Button signOut; OnlineAccount account; Font font; bool busy;
        /// <summary>
        /// Holds the reason settings failed to load; account stays null then, so every action stays
        /// disabled.
        /// </summary>
        string configurationError;
        void Start()
        {
            Application.runInBackground = true; Application.targetFrameRate = 60;
            try { account = OnlineSession.Initialize(); }
            catch (Exception ex) { configurationError = ex is AccountFailure || ex is InvalidOperationException ? ex.Message : "Online connection settings could not be loaded."; }
            Build(); Refresh();
            message.text = configurationError ?? (string.IsNullOrEmpty(OnlineSession.Message) ? "Sign in or create an account to explore Saltrock Tundra." : OnlineSession.Message);
            // Cleared after it is shown so a later return to this screen does not repeat it.
            OnlineSession.Message = "";
        }
        void Update()
        {
            if (busy || account == null) return;
            // Tab moves focus from email to password, and from password or anything else to email.
            if (UnityInput.GetKeyDown(KeyCode.Tab))
            {
                var next = email.isFocused ? password : email; next.Select(); next.ActivateInputField();
            }
            // Enter submits only while one of the two fields has focus.
            if ((email.isFocused || password.isFocused) && (UnityInput.GetKeyDown(KeyCode.Return) || UnityInput.GetKeyDown(KeyCode.KeypadEnter))) Login();
        }
        void Build()
        {
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // A culling mask of 0 draws no objects, so the camera only fills the screen with the
            // background colour behind the overlay canvas.
            var cam = new GameObject("Login camera").AddComponent<Camera>(); cam.clearFlags = CameraClearFlags.SolidColor; cam.backgroundColor = new Color(0.016f, 0.025f, 0.035f); cam.cullingMask = 0;
            canvas = new GameObject("Saltrock account entry", typeof(RectTransform)).AddComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Scales the layout from a 1280x720 design, weighting width and height equally.
            var scaler = canvas.gameObject.AddComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1280, 720); scaler.matchWidthOrHeight = 0.5f;
            canvas.gameObject.AddComponent<GraphicRaycaster>();
            // An EventSystem is added only when the scene has none; without one the buttons and
            // fields get no input.
            if (!FindAnyObjectByType<EventSystem>()) { var system = new GameObject("Account input").AddComponent<EventSystem>(); system.gameObject.AddComponent<StandaloneInputModule>(); }
            panel = Box(canvas.transform, "Account panel", 0, 0, 620, 620, new Color(0.047f, 0.073f, 0.09f));
            Label(panel, "R I M E W A K E", 0, 242, 550, 50, 38, new Color(0.79f, 0.87f, 0.88f));
            Label(panel, "SALTROCK ONLINE  ·  ALPHA", 0, 192, 550, 30, 16, new Color(0.8f, 0.68f, 0.43f));
            Label(panel, "One shared world. Your Viking awaits in Valorakk.", 0, 148, 550, 32, 16, new Color(0.65f, 0.72f, 0.75f));
            // The y values are offsets from the panel's centre, and each field's caption sits 30
            // units above its field.
            email = Field("Email", 95, false); password = Field("Password", 18, true);
            signIn = ActionButton("Sign in & enter", -132, -69, 250, 43, new UnityEngine.Events.UnityAction(Login)); signUp = ActionButton("Create account", 132, -69, 250, 43, new UnityEngine.Events.UnityAction(Register));
            signOut = ActionButton("Sign out", 0, -120, 250, 35, new UnityEngine.Events.UnityAction(Logout));
            message = Label(panel, "", 0, -188, 550, 92, 16, new Color(0.82f, 0.86f, 0.86f));
            Label(panel, "A registered account is required.\nSign in again after closing the game.", 0, -273, 550, 42, 12, new Color(0.57f, 0.64f, 0.66f));
            email.Select(); email.ActivateInputField();
        }
        RectTransform Box(Transform parent, string name, float x, float y, float w, float h, Color color)
        {
            var box = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            // With anchors and pivot at the centre, x and y are offsets from the parent's centre.
            box.SetParent(parent, false); box.anchorMin = box.anchorMax = box.pivot = Vector2.one * .5f; box.anchoredPosition = new Vector2(x, y); box.sizeDelta = new Vector2(w, h);
            box.gameObject.AddComponent<Image>().color = color; return box;
        }
        Text Label(Transform parent, string value, float x, float y, float w, float h, int size, Color color)
        {
            var box = new GameObject("Label", typeof(RectTransform)).GetComponent<RectTransform>();
            box.SetParent(parent, false); box.anchorMin = box.anchorMax = box.pivot = Vector2.one * .5f; box.anchoredPosition = new Vector2(x, y); box.sizeDelta = new Vector2(w, h);
            // Rich text is off so text is shown literally, and labels don't catch clicks, so a
            // label over a button lets clicks reach the button.
            var text = box.gameObject.AddComponent<Text>(); text.font = font; text.fontSize = size; text.text = value; text.color = color; text.alignment = TextAnchor.MiddleCenter; text.supportRichText = false; text.raycastTarget = false;
            return text;
        }
        InputField Field(string name, float y, bool hidden)
        {
            Label(panel, name, -208, y + 30, 135, 20, 14, new Color(0.68f, 0.75f, 0.77f)).alignment = TextAnchor.MiddleLeft;
            var field = Box(panel, name + " field", 0, y, 550, 40, new Color(.10f, .14f, .17f));
            var text = Label(field, "", 0, 0, 528, 38, 18, new Color(.93f, .95f, .96f)); text.alignment = TextAnchor.MiddleLeft;
            // The character limits match the 254 and 1024 limits that Credentials enforces.
            var input = field.gameObject.AddComponent<InputField>(); input.textComponent = text; input.characterLimit = hidden ? 1024 : 254; input.contentType = hidden ? InputField.ContentType.Password : InputField.ContentType.EmailAddress; input.lineType = InputField.LineType.SingleLine;
            return input;
        }
        Button ActionButton(string label, float x, float y, float w, float h, UnityEngine.Events.UnityAction action)
        {
            var box = Box(panel, label, x, y, w, h, new Color(.17f, .28f, .32f));
            var button = box.gameObject.AddComponent<Button>(); button.targetGraphic = box.GetComponent<Image>(); Label(box, label, 0, 0, w - 14, h, 16, new Color(.91f, .89f, .79f));
            button.onClick.AddListener(action); return button;
        }
        void Refresh()
        {
            // Returns until Build has made the buttons.
            if (!signIn) return; bool ready = account != null && !busy;
            signIn.interactable = signUp.interactable = ready;
            signUp.gameObject.SetActive(account == null || !account.SignedIn);
            signIn.GetComponentInChildren<Text>().text = busy ? "Connecting…" : (account != null && account.SignedIn ? "Enter Saltrock" : "Sign in & enter");
            signOut.gameObject.SetActive(account != null && account.SignedIn); signOut.interactable = ready;
            // The fields lock once signed in, since Login then skips SignIn. When account is null,
            // ready is false and the && stops before account.SignedIn is read.
            email.interactable = password.interactable = ready && !account.SignedIn;
        }
        public async void Login()
        {
            if (busy || account == null) return;
            // The password is copied out and the field cleared before any await.
            busy = true; Refresh(); message.text = "Checking the realm…"; var secret = password.text; password.text = "";
            // A cancellation, raised when the session was cleared mid-call, resets the screen
            // without a message; any other failure shows its Friendly text.
            try
            {
                // An account that is already signed in goes straight to Enter, which refreshes its
                // token if needed.
                if (!account.SignedIn) await account.SignIn(email.text, secret);
                // After each await, the !this check stops work if the component was destroyed
                // while waiting, as on a scene change.
                secret = null; if (!this) return; message.text = "Loading your saved Viking…";
                await account.Enter();
                if (!this) return;
                OnlineSession.EnterWorld();
                // busy stays true so nothing else can start while the world loads.
                StartCoroutine(LoadWorld());
            }
            catch (OperationCanceledException) { if (this) { busy = false; Refresh(); } }
            catch (Exception ex) { if (this) { message.text = Friendly(ex); busy = false; Refresh(); } }
        }
        public async void Register()
        {
            if (busy || account == null || account.SignedIn) return;
            busy = true; Refresh(); message.text = "Creating your account…"; var secret = password.text; password.text = "";
            // true means the email must be confirmed before signing in. false means tokens were
            // stored and the screen now offers Enter Saltrock.
            try { var confirm = await account.SignUp(email.text, secret); secret = null; if (this) message.text = confirm ? "Check your inbox to confirm your email, then sign in." : "Account created. Select Enter Saltrock to join the world."; }
            catch (Exception ex) { if (this) message.text = Friendly(ex); }
            finally { if (this) { busy = false; Refresh(); } }
        }
        public async void Logout()
        {
            // SignOut catches the remote logout's errors itself, so once it returns the screen is
            // reset here if the component still exists.
            if (busy || account == null) return; busy = true; Refresh(); await account.SignOut(); if (!this) return; password.text = ""; message.text = "Signed out."; busy = false; Refresh();
        }
        IEnumerator LoadWorld()
        {
            AsyncOperation load = null;
            // A throwing load shows the missing-world message and frees the screen for another
            // try.
            try { load = SceneManager.LoadSceneAsync(OnlineSession.WorldScene); }
            catch { message.text = "This build is missing the Saltrock world. Please install the complete client."; busy = false; Refresh(); }
            if (load == null) yield break;
            // Unity reports loading progress up to 0.9 before the scene activates, so progress is
            // divided by 0.9: 0.45 shows 50%.
            while (!load.isDone) { message.text = "Opening Saltrock Tundra… " + Mathf.RoundToInt(Mathf.Clamp01(load.progress / .9f) * 100) + "%"; yield return null; }
        }
        /// <summary>
        /// Only AccountFailure messages reach the user; any other exception gets a generic line.
        /// </summary>
        static string Friendly(Exception e) { return e is AccountFailure ? e.Message : "The connection could not complete. Please try again."; }
    }
}
