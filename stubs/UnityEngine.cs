/*
 * Stand-in for the Unity engine (namespace UnityEngine): the value types, helpers, textures, fonts,
 * game objects and components that the plugin calls, and no more. The host (the example program or
 * a test) sets the clock, the screen size and the keys pressed in a frame; nothing is rendered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode { F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15 }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public Color(float r, float g, float b, float a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public static Color white { get { return new Color(1f, 1f, 1f); } }
        public static Color black { get { return new Color(0f, 0f, 0f); } }

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
    }

    public struct Quaternion
    {
        public static Quaternion identity { get { return new Quaternion(); } }
    }

    // Only translation and scale are kept: the plugin builds its matrix with Quaternion.identity.
    public struct Matrix4x4
    {
        Vector3 translation, scale;

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            return new Matrix4x4 { translation = pos, scale = s };
        }

        public Vector3 MultiplyPoint3x4(Vector3 p)
        {
            return new Vector3(p.x * scale.x + translation.x, p.y * scale.y + translation.y, p.z * scale.z + translation.z);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }

        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;

        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Cos(float f) { return (float)Math.Cos(f); }
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Clamp(float v, float min, float max) { return Math.Clamp(v, min, max); }
        public static float Clamp01(float v) { return Math.Clamp(v, 0f, 1f); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
    }

    // The host moves both clocks between frames.
    public static class Time
    {
        public static float time;
        public static float unscaledTime;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Input
    {
        // The keys that the host pressed in this frame.
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) { return keysDown.Contains(key); }
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public static float GetFloat(string key, float defaultValue)
        {
            float v;
            return floats.TryGetValue(key, out v) ? v : defaultValue;
        }

        public static void SetFloat(string key, float value) { floats[key] = value; }
    }

    // A seeded generator of its own (a 64-bit linear congruential one): the same seed gives the
    // same sequence.
    public static class Random
    {
        public struct State { internal ulong s; }

        public static State state;

        public static void InitState(int seed) { state.s = (ulong)(uint)seed * 0x9E3779B97F4A7C15UL; }

        public static float Range(float min, float max)
        {
            state.s = state.s * 6364136223846793005UL + 1442695040888963407UL;
            return min + (max - min) * ((uint)(state.s >> 32) / (float)uint.MaxValue);
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Texture
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    // Holds its pixels as RGBA bytes, row 0 at the bottom.
    public class Texture2D : Texture
    {
        byte[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            Reinitialize(width, height);
        }

        public static Texture2D whiteTexture { get; } = White();

        static Texture2D White()
        {
            Texture2D t = new Texture2D(1, 1);
            t.SetPixel(0, 0, Color.white);
            return t;
        }

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 4];
            return true;
        }

        public void SetPixel(int x, int y, Color c)
        {
            int i = (y * width + x) * 4;
            pixels[i] = (byte)(Mathf.Clamp01(c.r) * 255f);
            pixels[i + 1] = (byte)(Mathf.Clamp01(c.g) * 255f);
            pixels[i + 2] = (byte)(Mathf.Clamp01(c.b) * 255f);
            pixels[i + 3] = (byte)(Mathf.Clamp01(c.a) * 255f);
        }

        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length < pixels.Length)
                throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            Array.Copy(data, pixels, pixels.Length);
        }

        // The upload to the graphics card, which has nothing to do here.
        public void Apply() { }
    }

    public class Font
    {
        public string name;

        // The font families that fontconfig knows, or none where fc-list can't be run.
        public static string[] GetOSInstalledFontNames()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("fc-list", ": family") { RedirectStandardOutput = true };
                using (Process p = Process.Start(psi))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return output.Split(new[] { '\n', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                }
            }
            catch { return new string[0]; }
        }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return new Font { name = fontname };
        }
    }

    public class GameObject
    {
        readonly List<Component> components = new List<Component>();

        // Set by the host.
        public bool activeInHierarchy = true;

        // Like the engine, calls the new component's Awake before it returns.
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            components.Add(c);
            c.SendMessage("Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in components)
                if (c is T found) return found;
            return null;
        }

        public Transform transform { get { return GetComponent<Transform>() ?? AddComponent<Transform>(); } }
    }

    public class Component
    {
        public GameObject gameObject;

        public Transform transform { get { return gameObject.transform; } }

        // Calls the component's own method of that name, whatever its visibility, as the engine
        // does; a component without one is left alone.
        public void SendMessage(string methodName)
        {
            MethodInfo m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        public Vector3 position;
    }

    public class RectTransform : Transform
    {
        // Set by the game: the rect on the screen in pixels, origin at the bottom left.
        public Rect screenRect;

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = screenRect;
            corners[0] = new Vector3(r.x, r.y, 0f);
            corners[1] = new Vector3(r.x, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.y, 0f);
        }
    }
}
