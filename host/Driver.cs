using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    /// <summary>Does the engine's part for one run: registers the scenes, runs the load hooks,
    /// loads a scene and carries out the commands a player (or a test) gives.</summary>
    public sealed class Driver
    {
        public const float FrameTime = 1f / 60f;

        public void Start(string scene)
        {
            HostLoop.Reset();
            Scenes.RegisterAll();
            var game = typeof(MeldeMex.LoginScreen).Assembly;
            HostLoop.RunInitializeHooks(game, RuntimeInitializeLoadType.SubsystemRegistration);
            HostLoop.RunInitializeHooks(game, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            HostLoop.RunInitializeHooks(game, RuntimeInitializeLoadType.BeforeSplashScreen);
            HostLoop.RunInitializeHooks(game, RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.LoadScene(scene);
            HostLoop.RunInitializeHooks(game, RuntimeInitializeLoadType.AfterSceneLoad);
            HostLoop.Frame(FrameTime);
        }

        /// <summary>Runs one command line; returns what it prints, or null for quit.</summary>
        public string Execute(string line)
        {
            var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "";
            switch (parts[0])
            {
                case "wait": Wait(Number(parts, 1)); return "";
                case "hold": Hold(Key(parts[1]), Number(parts, 2)); return "";
                case "down": Down(Key(parts[1]), true); return "";
                case "up": Down(Key(parts[1]), false); return "";
                case "scroll": Scroll(Number(parts, 1)); return "";
                case "call": return Call(line.Trim().Substring(4).TrimStart()) ? "" : "nothing to call: " + line.Trim().Substring(4).TrimStart();
                case "press": Press(Key(parts[1])); return "";
                case "mouse": Mouse(Number(parts, 1), Number(parts, 2)); return "";
                case "click": return Click(line.Trim().Substring(6)) ? "" : "nothing to click: " + line.Trim().Substring(6);
                case "type": return Type(parts[1], parts.Length > 2 ? parts[2] : "") ? "" : "no field: " + parts[1];
                case "keys": Keys(line.Trim().Substring(4).TrimStart()); return "";
                case "screen": return Screen();
                case "quit": return null;
                default: return "commands: wait S | hold KEY S | down KEY | up KEY | press KEY | mouse X Y | scroll AMOUNT | click NAME | type NAME TEXT | keys TEXT | call OBJECT METHOD [TEXT] | screen | quit";
            }
        }

        public void Wait(float seconds)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += FrameTime) HostLoop.Frame(FrameTime);
        }

        public void Hold(KeyCode key, float seconds)
        {
            HostInput.Hold(key, true);
            Wait(Math.Max(seconds, FrameTime));
            HostInput.Hold(key, false);
            HostLoop.Frame(FrameTime);
        }

        /// <summary>A key or mouse button held across commands until it is let go, for keys held together and drags.</summary>
        public void Down(KeyCode key, bool down)
        {
            HostInput.Hold(key, down);
            HostLoop.Frame(FrameTime);
        }

        public void Scroll(float amount)
        {
            HostInput.Scroll(amount);
            HostLoop.Frame(FrameTime);
        }

        /// <summary>The editor's part: runs a component's public or [ContextMenu] method (by name or menu item) on the named
        /// object, with the rest of the line as its one string argument, as a coroutine when it returns one.</summary>
        public bool Call(string text)
        {
            foreach (var component in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                string name = component.gameObject.name;
                if (!text.StartsWith(name + " ")) continue;
                string rest = text.Substring(name.Length + 1);
                foreach (var method in component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var menu = method.GetCustomAttribute<ContextMenu>();
                    if (!method.IsPublic && menu == null) continue;
                    string label = new[] { method.Name, menu?.menuItem }.FirstOrDefault(l => l != null && (rest == l || rest.StartsWith(l + " ")));
                    var parameters = method.GetParameters();
                    if (label == null || parameters.Length > 1 || parameters.Length == 1 && parameters[0].ParameterType != typeof(string)) continue;
                    string argument = rest.Substring(label.Length).Trim();
                    if ((parameters.Length == 1) != (argument.Length > 0)) continue;
                    // As the editor's menu items do, an exception is logged and the session goes on.
                    if (HostLoop.Call(method, component, argument) is IEnumerator routine) component.StartCoroutine(routine);
                    HostLoop.Frame(FrameTime);
                    return true;
                }
            }
            return false;
        }

        public void Press(KeyCode key)
        {
            HostInput.Press(key);
            HostLoop.Frame(FrameTime);
            HostLoop.Frame(FrameTime);
        }

        public void Mouse(float x, float y)
        {
            HostInput.MouseTo(new Vector2(x, y));
            HostLoop.Frame(FrameTime);
        }

        public bool Click(string name)
        {
            bool found = HostScreen.Click(name);
            HostLoop.Frame(FrameTime);
            HostLoop.Frame(FrameTime);
            return found;
        }

        public bool Type(string name, string text)
        {
            bool found = HostScreen.Type(name, text);
            HostLoop.Frame(FrameTime);
            return found;
        }

        /// <summary>Characters as the keyboard sends them (Input.inputString), for text the game reads itself, such as the
        /// login's fields and the chat; \n is Return and \b Backspace.</summary>
        public void Keys(string text)
        {
            HostInput.Type(text.Replace("\\n", "\n").Replace("\\b", "\b"));
            HostLoop.Frame(FrameTime);
            HostLoop.Frame(FrameTime);
        }

        /// <summary>What a player reads: the scene, where the player stands, the texts and controls.</summary>
        public string Screen()
        {
            var text = new StringBuilder();
            text.AppendLine("scene: " + SceneManager.GetActiveScene().name);
            var player = Player();
            if (player) text.AppendLine("player: " + player.name + " at " + player.position.ToString("F1"));
            foreach (var line in HostScreen.Lines()) text.AppendLine(line);
            return text.ToString().TrimEnd();
        }

        /// <summary>Ends the run as the player quitting would: OnApplicationQuit, then PlayerPrefs saved.</summary>
        public void Quit()
        {
            Application.Quit();
            PlayerPrefs.Save();
        }

        /// <summary>The object the player steers: the core hero where there is one.</summary>
        public static Transform Player()
        {
            var hero = UnityEngine.Object.FindAnyObjectByType<MeldeMex.ExplorerController>();
            if (hero) return hero.transform;
            var old = UnityEngine.Object.FindAnyObjectByType<MeldeMex.HeroController>();
            if (old) return old.transform;
            return Camera.main ? Camera.main.transform : null;
        }

        static float Number(string[] parts, int i) =>
            parts.Length > i ? float.Parse(parts[i].Split(' ')[0], CultureInfo.InvariantCulture) : 0f;

        static KeyCode Key(string name) => Enum.Parse<KeyCode>(name.Split(' ')[0], true);
    }
}
