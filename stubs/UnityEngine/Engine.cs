// Plain stand-in for Unity's player loop, Time, Input, Screen, Cursor, Application, SystemInfo, PlayerPrefs and Debug.
//
// Host API (not part of Unity):
//   Engine.RunFrame(deltaTime)  runs one frame: advances Time, takes the host's Input state (GetKeyDown/Up hold for
//                               this frame only), then Start (new behaviours), Update, particle simulation, LateUpdate,
//                               UI rebuild of dirty Graphics (OnPopulateMesh), OnWillRenderObject for enabled renderers,
//                               delayed Destroys.
//   Engine.Reset()              destroys every GameObject and resets Time and Input (a fresh world).
//   Input.SetKey(key, down), Input.SetMouseButton(button, down), Input.mousePosition = v, Input.SetAxis(name, value),
//                               Input.ReleaseAll(); a key set down and up again between two frames is not seen.
//   GameObject.MarkAsPrefabAsset()  a prefab outside the scene: active for queries, never gets messages.
//   Screen.width / Screen.height are settable; Camera.main is settable.
// Destroy acts at once (no end-of-frame wait), except Destroy(obj, delay).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class Engine
    {
        /// <summary>
        /// No FixedUpdate is sent here, unlike Unity, which calls it at fixedDeltaTime steps before
        /// Update.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            Input.BeginFrame();
            List<MonoBehaviour> behaviours = MonoBehaviour.Snapshot();
            foreach (MonoBehaviour b in behaviours)
            {
                if (!b.Runs || b.m_started) continue;
                b.m_started = true;
                b.SendMessageInternal("Start");
            }
            foreach (MonoBehaviour b in behaviours)
                if (b.Runs && b.m_started) b.SendMessageInternal("Update");
            ParticleSystem.SimulateAll(Time.deltaTime);
            foreach (MonoBehaviour b in behaviours)
                if (b.Runs && b.m_started) b.SendMessageInternal("LateUpdate");
            UI.Graphic.RebuildDirty();
            Renderer.SendWillRenderObject();
            Object.RunDelayedDestroys();
        }

        public static void Reset()
        {
            foreach (GameObject go in GameObject.AllLive(true))
                if (go.transform.parent is null) Object.DestroyImmediate(go);
            MonoBehaviour.ClearAll();
            Object.ClearDelayedDestroys();
            Time.Reset();
            Input.ReleaseAll();
            Input.BeginFrame();
        }
    }

    public static partial class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Advanced only by each frame's delta here, unlike Unity, where it follows the real clock.
        /// </summary>
        public static float realtimeSinceStartup { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = realtimeSinceStartup = 0f;
            timeScale = 1f;
            frameCount = 0;
        }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Plus, Minus, Equals, Asterisk, Delete,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    /// <summary>Keyboard and mouse as set by the host; read once per frame.</summary>
    public static partial class Input
    {
        private static readonly HashSet<KeyCode> s_current = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_up = new HashSet<KeyCode>();

        private static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();
        private static Vector3 s_lastMousePosition, s_mouseDelta;

        /// <summary>
        /// Settable here, unlike Unity, where mousePosition is read-only and follows the real
        /// pointer.
        /// </summary>
        public static Vector3 mousePosition { get; set; }

        public static void SetKey(KeyCode key, bool down) { if (down) s_current.Add(key); else s_current.Remove(key); }
        public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);
        public static void ReleaseAll() { s_current.Clear(); s_axes.Clear(); }
        public static void SetAxis(string axisName, float value) => s_axes[axisName] = value;

        /// <summary>"Mouse X"/"Mouse Y": the mouse movement in pixels since the previous frame; other axes as set by the host.</summary>
        public static float GetAxis(string axisName) =>
            axisName == "Mouse X" ? s_mouseDelta.x : axisName == "Mouse Y" ? s_mouseDelta.y : s_axes.TryGetValue(axisName, out float v) ? v : 0f;

        internal static void BeginFrame()
        {
            var held = new HashSet<KeyCode>(s_current);
            s_down = new HashSet<KeyCode>(held);
            s_down.ExceptWith(s_held);
            s_up = new HashSet<KeyCode>(s_held);
            s_up.ExceptWith(held);
            s_held = held;
            s_mouseDelta = mousePosition - s_lastMousePosition;
            s_lastMousePosition = mousePosition;
        }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetMouseButton(int button) => s_held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => s_down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => s_up.Contains(KeyCode.Mouse0 + button);
    }

    public static partial class Screen
    {
        /// <summary>
        /// Settable here, unlike Unity, where width and height are read-only and follow the window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static partial class Application
    {
        /// <summary>
        /// A fixed string here, unlike Unity, which reports the running engine's version.
        /// </summary>
        public static string unityVersion => "2022.3.17f1";
    }

    public static partial class SystemInfo
    {
        /// <summary>
        /// Always Null here, unlike Unity, which reports the graphics API in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public static partial class PlayerPrefs
    {
        private static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();
        public static string GetString(string key, string defaultValue = "") => s_values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void SetString(string key, string value) => s_values[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => s_values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static void SetInt(string key, int value) => s_values[key] = value;
        public static float GetFloat(string key, float defaultValue = 0f) => s_values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static void SetFloat(string key, float value) => s_values[key] = value;
        /// <summary>
        /// Does nothing here, so values stay in memory only, unlike Unity, which writes them to
        /// disk.
        /// </summary>
        public static void Save() { }
    }

    /// <summary>Prints to standard output.</summary>
    public static partial class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Direct3D11, Direct3D12, OpenGLCore, Vulkan, Metal }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}
