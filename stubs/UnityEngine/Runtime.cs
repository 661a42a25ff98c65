// Stand-in for UnityEngine's Time, Input, KeyCode, Application, SystemInfo, Debug and LayerMask (not Unity's code).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    // Time advances by a fixed step per frame (Engine.Step), so runs are deterministic.
    public static class Time
    {
        static double now, unscaled, realtime;
        public static float timeScale = 1f;
        public static float time => (float)now;
        public static float unscaledTime => (float)unscaled;
        public static float deltaTime => Engine.Step * timeScale;
        public static float unscaledDeltaTime => Engine.Step;
        public static int frameCount { get; private set; }
        /// <summary>
        /// Real time here moves by the same fixed step as the frames, not by the wall clock as
        /// Unity's realtimeSinceStartup does, so it always equals unscaledTime.
        /// </summary>
        public static float realtimeSinceStartup => (float)realtime;

        internal static void Advance(float step)
        {
            frameCount++;
            now += step * timeScale;
            unscaled += step;
            realtime += step;
        }

        internal static void Reset()
        {
            now = unscaled = realtime = 0;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    // Keys are pressed by the host (Input.Press) and held for one frame.
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new(), down = new();

        // Holds the keys down from now until the end of the next frame; GetKeyDown is true for that frame.
        public static void Press(params KeyCode[] keys)
        {
            foreach (var k in keys)
                if (held.Add(k)) down.Add(k);
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        // End of frame: what was held is released.
        internal static void EndFrame()
        {
            held.Clear();
            down.Clear();
        }

        internal static void Reset() => EndFrame();
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279,
        PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304,
        RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Application
    {
        public static event Action quitting;
        public static event Action<string, string, LogType> logMessageReceived;

        /// <summary>
        /// This is always true in this stub, whereas in Unity it is false in the Editor outside
        /// Play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static string version { get; set; } = "0.220.5";
        public static string dataPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "valheim_Data");
        public static bool QuitRequested { get; private set; }

        // Raises quitting once, like the player on its way out; the host decides when to stop.
        public static void Quit() => Quit(0);
        /// <summary>
        /// exitCode is ignored here, whereas Unity's player uses it as the process exit code on
        /// platforms that support it.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (QuitRequested) return;
            QuitRequested = true;
            quitting?.Invoke();
        }

        internal static void Log(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);

        internal static void Reset()
        {
            quitting = null;
            QuitRequested = false;
        }
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType
            => Engine.Headless ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.Direct3D11;
        public static bool supportsAsyncGPUReadback => !Engine.Headless;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    // Writes to the console (the player log) and raises Application.logMessageReceived.
    public static class Debug
    {
        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            System.Console.WriteLine(type switch
            {
                LogType.Warning => "Warning: " + text,
                LogType.Error or LogType.Assert => "Error: " + text,
                LogType.Exception => "Exception: " + text,
                _ => text,
            });
            // The stack trace passed on is always empty here, whereas Unity hands
            // logMessageReceived the captured stack trace.
            Application.Log(text, "", type);
        }

        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// context is dropped in these overloads, whereas Unity uses it to link the message to that
        /// object in the Editor.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
    }

    // The game's layers (Valheim's layer names and numbers).
    public struct LayerMask
    {
        static readonly string[] names = new string[32];

        static LayerMask()
        {
            string[] known =
            {
                "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
                "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
                "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
                "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", null, "smoke", null,
            };
            Array.Copy(known, names, known.Length);
        }

        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, PlayStation3 = 3, Null = 4, Xbox360 = 6, OpenGLES2 = 8, OpenGLES3 = 11,
        PlayStationVita = 12, PlayStation4 = 13, XboxOne = 14, PlayStationMobile = 15, Metal = 16, OpenGLCore = 17,
        Direct3D12 = 18, N3DS = 19, Vulkan = 21, Switch = 22, XboxOneD3D12 = 23, GameCoreXboxOne = 24,
        GameCoreXboxSeries = 25, PlayStation5 = 26, PlayStation5NGGC = 27, WebGPU = 28,
    }
}
