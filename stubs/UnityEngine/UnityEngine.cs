// Stand-in for the Unity engine, which no registry reached here serves: a plain, static engine with
// only the members the mod calls, plus the few that the game side (example/ and tests/) sets and
// reads: the scene, the time, this frame's keys, wheel and GUI event, and the GUI drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Object
{
    // Every object made is in the scene until the game side empties it.
    private static readonly List<Object> Scene = new();
    private static int _lastInstanceId;
    private readonly int _instanceId = ++_lastInstanceId;

    public Object()
    {
        Scene.Add(this);
    }

    public string name { get; set; }

    public int GetInstanceID()
    {
        return _instanceId;
    }

    public static void DestroyAll()
    {
        Scene.Clear();
    }

    internal static T[] FindAll<T>() where T : Object
    {
        return Scene.OfType<T>().ToArray();
    }
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object
    {
        return Object.FindAll<T>();
    }
}

public class Texture : Object
{
    public TextureWrapMode wrapMode { get; set; }

    public FilterMode filterMode { get; set; }

    public int anisoLevel { get; set; }
}

public sealed class Texture2D : Texture
{
    private byte[] _data;

    public Texture2D(int width, int height, TextureFormat format, bool mipChain)
    {
        _data = new byte[width * height * 4];
    }

    public void LoadRawTextureData(byte[] data)
    {
        // The texture keeps its own copy, as an upload would.
        _data = (byte[])data.Clone();
    }

    public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
    {
    }

    public byte[] GetRawTextureData()
    {
        return _data;
    }
}

public enum TextureFormat
{
    RGBA32 = 4
}

public enum TextureWrapMode
{
    Repeat,
    Clamp
}

public enum FilterMode
{
    Point,
    Bilinear
}

public sealed class Shader : Object
{
    /// <summary>
    /// Only shaders the game side made are found; any other name gives null.
    /// </summary>
    public static Shader Find(string name)
    {
        return Object.FindAll<Shader>().FirstOrDefault(shader => shader.name == name);
    }
}

public sealed class Material : Object
{
    private readonly Dictionary<string, Color> _colors = new();

    public Material(Shader shader)
    {
    }

    public Texture mainTexture { get; set; }

    public Color color
    {
        get => _colors.GetValueOrDefault("_Color");
        set => _colors["_Color"] = value;
    }

    public bool HasProperty(string property)
    {
        return _colors.ContainsKey(property);
    }

    public void SetColor(string property, Color value)
    {
        _colors[property] = value;
    }
}

public readonly record struct Color(float r, float g, float b, float a)
{
    public static Color white => new(1f, 1f, 1f, 1f);
}

public readonly record struct Vector3(float x, float y, float z)
{
    public static Vector3 operator *(Vector3 vector, float factor)
    {
        return new Vector3(vector.x * factor, vector.y * factor, vector.z * factor);
    }
}

public readonly record struct Rect(float x, float y, float width, float height);

public sealed class Transform : Object
{
    public Transform parent { get; set; }

    public Vector3 localScale { get; set; } = new(1f, 1f, 1f);
}

public sealed class Renderer : Object
{
    public Transform transform { get; set; }

    public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();

    public Material sharedMaterial
    {
        get => sharedMaterials.Length == 0 ? null : sharedMaterials[0];
        set => sharedMaterials = new[] { value };
    }
}

public static class Time
{
    public static float unscaledTime { get; set; }
}

public static class Input
{
    public static readonly HashSet<KeyCode> keysDown = new();
    public static readonly Dictionary<string, float> axes = new();

    public static bool GetKeyDown(KeyCode key)
    {
        return keysDown.Contains(key);
    }

    public static float GetAxis(string axisName)
    {
        return axes.GetValueOrDefault(axisName);
    }
}

public enum KeyCode
{
    None = 0,
    Space = 32,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow,
    F10 = 291,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
}

public enum EventType
{
    MouseDown = 0,
    KeyDown = 4,
    Repaint = 7,
    Used = 12
}

public sealed class Event
{
    public static Event current { get; set; } = new();

    public EventType type { get; set; } = EventType.Repaint;

    public KeyCode keyCode { get; set; }

    public int button { get; set; }

    public void Use()
    {
        type = EventType.Used;
    }
}

public sealed class GUIStyle
{
}

public sealed class GUISkin
{
    public GUIStyle box { get; } = new();
}

public static class GUI
{
    public static GUISkin skin { get; } = new();
}

public sealed class GUILayoutOption
{
}

public static class GUILayout
{
    /// <summary>
    /// The labels and buttons drawn, buttons in brackets, until the game side clears it.
    /// </summary>
    public static readonly List<string> drawn = new();

    /// <summary>
    /// The button text the player clicks this frame.
    /// </summary>
    public static string clicked { get; set; }

    public static void BeginArea(Rect screenRect, GUIStyle style)
    {
    }

    public static void EndArea()
    {
    }

    public static void BeginHorizontal()
    {
    }

    public static void EndHorizontal()
    {
    }

    public static void Label(string text)
    {
        drawn.Add(text);
    }

    public static bool Button(string text, params GUILayoutOption[] options)
    {
        drawn.Add("[" + text + "]");
        return text == clicked;
    }

    public static GUILayoutOption Height(float height)
    {
        return new GUILayoutOption();
    }
}
