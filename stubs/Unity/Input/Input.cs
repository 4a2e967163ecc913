// Stand-in for UnityEngine.Input (Unity engine, legacy input manager): per-frame key, mouse and axis state fed by the host through HostInput.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Input
    {
        // What the host asks for, applied at the start of the next frame (as a device's events would be).
        internal static readonly object Gate = new object();
        internal static readonly HashSet<KeyCode> requested = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> pressOnce = new HashSet<KeyCode>();
        internal static readonly Dictionary<string, float> axisOverride = new Dictionary<string, float>();
        internal static Vector2 pendingMouse;
        internal static float pendingScroll;
        internal static string pendingChars = "";

        // This frame's state, as src reads it.
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> releaseNext = new HashSet<KeyCode>();
        // Keys held through ResetInputAxes read as up until released.
        static readonly HashSet<KeyCode> suppressed = new HashSet<KeyCode>();
        static Vector2 mouse, mouseDelta;
        static float scroll;
        static string chars = "";

        // Unity's default "Mouse X"/"Mouse Y" sensitivity: pixels of movement times 0.1.
        const float MouseSensitivity = 0.1f;

        static Input()
        {
            HostLoop.FrameStart += BeginFrame;
        }

        // Forces the static constructor, so the frame hook is in place before the host sends anything.
        internal static void Touch() { }

        // Runs at the start of every frame: moves the host's requests into this frame's state.
        internal static void BeginFrame()
        {
            lock (Gate)
            {
                var previous = new HashSet<KeyCode>(held);
                held.Clear();
                held.UnionWith(requested);
                // A key pressed once is down for one frame; pressed again right away it waits a frame so it reads as released in between.
                var again = new List<KeyCode>();
                var released = new HashSet<KeyCode>();
                foreach (KeyCode k in pressOnce)
                {
                    if (releaseNext.Contains(k) && !requested.Contains(k)) again.Add(k);
                    else if (held.Add(k)) released.Add(k);
                }
                pressOnce.Clear();
                pressOnce.UnionWith(again);
                releaseNext.Clear();
                releaseNext.UnionWith(released);
                suppressed.RemoveWhere(k => !held.Contains(k));

                down.Clear();
                up.Clear();
                foreach (KeyCode k in held)
                {
                    if (!previous.Contains(k)) down.Add(k);
                }
                foreach (KeyCode k in previous)
                {
                    if (!held.Contains(k)) up.Add(k);
                }

                mouseDelta = pendingMouse - mouse;
                mouse = pendingMouse;
                scroll = pendingScroll;
                pendingScroll = 0f;
                chars = pendingChars;
                pendingChars = "";
            }
        }

        // Clears everything at once (tests start from no keys held).
        internal static void Clear()
        {
            lock (Gate)
            {
                requested.Clear(); pressOnce.Clear(); axisOverride.Clear(); releaseNext.Clear(); suppressed.Clear();
                held.Clear(); down.Clear(); up.Clear();
                pendingScroll = 0f; scroll = 0f; pendingChars = ""; chars = "";
                mouse = pendingMouse; mouseDelta = Vector2.zero;
            }
        }

        public static bool GetKey(KeyCode key) { lock (Gate) return held.Contains(key) && !suppressed.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { lock (Gate) return down.Contains(key) && !suppressed.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { lock (Gate) return up.Contains(key); }

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        // Screen pixels, origin bottom-left.
        public static Vector3 mousePosition { get { lock (Gate) return new Vector3(mouse.x, mouse.y, 0f); } }
        public static Vector2 mouseScrollDelta { get { lock (Gate) return new Vector2(0f, scroll); } }
        public static string inputString { get { lock (Gate) return chars; } }

        // Unity's default axes, unsmoothed: keys give -1, 0 or 1; mouse axes give this frame's movement.
        public static float GetAxisRaw(string axisName)
        {
            lock (Gate)
            {
                if (axisOverride.TryGetValue(axisName, out float v)) return v;
                switch (axisName)
                {
                    case "Horizontal":
                        return KeyAxis(KeyCode.RightArrow, KeyCode.D, KeyCode.LeftArrow, KeyCode.A);
                    case "Vertical":
                        return KeyAxis(KeyCode.UpArrow, KeyCode.W, KeyCode.DownArrow, KeyCode.S);
                    case "Mouse X":
                        return mouseDelta.x * MouseSensitivity;
                    case "Mouse Y":
                        return mouseDelta.y * MouseSensitivity;
                    case "Mouse ScrollWheel":
                        return scroll * MouseSensitivity;
                    default:
                        throw new ArgumentException("Input Axis " + axisName + " is not setup.\n To change the input settings use: Edit -> Settings -> Input");
                }
            }
        }

        static float KeyAxis(KeyCode pos, KeyCode altPos, KeyCode neg, KeyCode altNeg)
        {
            float v = 0f;
            if (IsHeld(pos) || IsHeld(altPos)) v += 1f;
            if (IsHeld(neg) || IsHeld(altNeg)) v -= 1f;
            return v;
        }

        static bool IsHeld(KeyCode k) => held.Contains(k) && !suppressed.Contains(k);

        // Everything reads as released for the rest of this frame; held keys stay silent until let go.
        public static void ResetInputAxes()
        {
            lock (Gate)
            {
                foreach (KeyCode k in held) suppressed.Add(k);
                down.Clear();
                up.Clear();
                mouseDelta = Vector2.zero;
                scroll = 0f;
            }
        }
    }

    // The host's side of input: what a player's devices would send. Each call takes effect at the next frame's start.
    public static class HostInput
    {
        public static void Hold(KeyCode k, bool down)
        {
            Input.Touch();
            lock (Input.Gate)
            {
                if (down) Input.requested.Add(k);
                else Input.requested.Remove(k);
            }
        }

        // Down in the next frame, up in the one after.
        public static void Press(KeyCode k)
        {
            Input.Touch();
            lock (Input.Gate) Input.pressOnce.Add(k);
        }

        // Characters for Input.inputString next frame ('\b' backspace, '\n' return).
        public static void Type(string chars)
        {
            Input.Touch();
            lock (Input.Gate) Input.pendingChars += chars;
        }

        // Screen pixels, origin bottom-left; the move also becomes the Mouse X/Y axes of the next frame.
        public static void MouseTo(Vector2 p)
        {
            Input.Touch();
            lock (Input.Gate) Input.pendingMouse = p;
        }

        public static void Scroll(float dy)
        {
            Input.Touch();
            lock (Input.Gate) Input.pendingScroll += dy;
        }

        // Pins an axis to a value until set again; NaN gives the axis back to the keys and mouse.
        public static void SetAxis(string name, float v)
        {
            Input.Touch();
            lock (Input.Gate)
            {
                if (float.IsNaN(v)) Input.axisOverride.Remove(name);
                else Input.axisOverride[name] = v;
            }
        }

        public static void ReleaseAll()
        {
            Input.Touch();
            Input.Clear();
        }
    }
}
