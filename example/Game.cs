// The game's and MelonLoader's part, which these machines lack: a small scene in the Unity
// stand-in, windows on the desktop stand-in, the mod loaded as MelonLoader loads it, and frames
// driven by commands typed one a line (see README.md). The tests drive the same class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using MelonLoader;
using UnityEngine;

namespace PooTubeShorts.Example;

public sealed class Game : IDisposable
{
    private const int Width = 320;
    private const int Height = 180;

    private readonly MelonMod _mod;
    private readonly List<Process> _browsers = new();
    private readonly List<(IntPtr Handle, string Title)> _windows = new();
    /// <summary>
    /// Holds the browser links made by StartBrowser; Dispose deletes it with them.
    /// </summary>
    private readonly string _links = Directory.CreateTempSubdirectory("pootube").FullName;
    private KeyCode _nextKey = KeyCode.None;
    private float _nextWheel;
    private string _nextClick;

    public Game(bool openBrowsers = true)
    {
        // The engine and the desktop are static, so each game starts from an empty scene.
        DesktopReset();
        // Clearing the scene first drops objects left by an earlier game in the same process.
        UnityEngine.Object.DestroyAll();
        Time.unscaledTime = 0f;
        _ = new Shader { name = "Unlit/Texture" };
        var root = new Transform { name = "Player" };
        // The hat's outer transform starts at scale 2, so the tests can tell a scaled size from
        // the default 1.
        CheeseHat = new Transform { name = "CheeseHat", parent = root, localScale = new Vector3(2f, 2f, 2f) };
        Hat = MakeRenderer("Hat", CheeseHat, "HatFelt");
        Sword = MakeRenderer("Sword", root, "Sword");
        // "sword" differs from the Sword renderer's texture only by case; the image list test
        // expects one entry.
        foreach (var name in new[] { "Grass", "Sky", "Stone", "Water", "Wood", "Brick", "Sand", "sword" })
        {
            _ = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
        }

        // A visible window owned by this process rather than a browser.
        OpenWindow(Environment.ProcessId, true, "Notes", "Notepad", IntPtr.Zero,
            0xFF000000, 0xFF808080, 0xFFC0C0C0, 0xFFFFFFFF);
        if (openBrowsers)
        {
            OpenBrowsers();
        }

        // MelonLoader creates the type that the assembly's MelonInfo names.
        var info = Assembly.Load("PooTubeShorts").GetCustomAttribute<MelonInfoAttribute>();
        // The type needs a public parameterless constructor for CreateInstance.
        _mod = (MelonMod)Activator.CreateInstance(info.Type);
        _mod.OnInitializeMelon();
    }

    public Transform CheeseHat { get; }

    public Renderer Hat { get; }

    public Renderer Sword { get; }

    public IntPtr Chrome { get; private set; }

    public IntPtr ChromeRenderWidget { get; private set; }

    public IntPtr Firefox { get; private set; }

    public static uint[] ChromeColours { get; } = { 0xFFFF0000, 0xFF00FF00, 0xFF0000FF, 0xFFFFFF00 };

    public static uint[] FirefoxColours { get; } = { 0xFF00FFFF, 0xFFFF00FF, 0xFF800000, 0xFF008000 };

    public static void Main()
    {
        using var game = new Game();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            game.Run(line);
        }
    }

    public static Renderer MakeRenderer(string name, Transform parent, string textureName)
    {
        var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = textureName };
        var material = new Material(new Shader { name = "Standard" }) { name = textureName, mainTexture = texture };
        return new Renderer { name = name, transform = new Transform { name = name, parent = parent }, sharedMaterial = material };
    }

    public void OpenBrowsers()
    {
        var chrome = StartBrowser("chrome");
        // An invisible Chrome window, so only the visible one should count.
        OpenWindow(chrome, false, "Hidden - chrome", "Chrome_WidgetWin_0", IntPtr.Zero,
            0xFF101010, 0xFF202020, 0xFF303030, 0xFF404040);
        Chrome = OpenWindow(chrome, true, "Shorts - chrome", "Chrome_WidgetWin_1", IntPtr.Zero, ChromeColours);
        // A child of the Chrome window; the wheel test expects the arrow here, not on Chrome.
        ChromeRenderWidget = OpenWindow(chrome, true, "", "Chrome_RenderWidgetHostHWND", Chrome,
            0xFF404040, 0xFF004080, 0xFF408000, 0xFF800040);
        Firefox = OpenWindow(StartBrowser("firefox"), true, "Reels - firefox", "MozillaWindowClass",
            IntPtr.Zero, FirefoxColours);
    }

    /// <summary>
    /// Opens a window whose picture is four quarters: top left, top right, bottom left, bottom
    /// right, each a 0xAARRGGBB colour, which is BGRA in memory.
    /// </summary>
    public IntPtr OpenWindow(int processId, bool visible, string title, string className, IntPtr parent,
        params uint[] colours)
    {
        var window = DesktopOpenWindow((uint)processId, visible, title, className, parent, Width, Height,
            Quarters(colours));
        _windows.Add((window, title == "" ? className : title));
        return window;
    }

    public static void Paint(IntPtr window, params uint[] colours)
    {
        DesktopPaint(window, Quarters(colours));
    }

    public static byte[] Keys(IntPtr window)
    {
        var keys = new byte[64];
        // DesktopKeys returns how many bytes it wrote; a count outside 0 to 64 makes the range
        // throw.
        return keys[..DesktopKeys(window, keys, keys.Length)];
    }

    public static int GdiObjects()
    {
        return DesktopGdiObjects();
    }

    public static byte[] LiveView()
    {
        // Single throws unless exactly one texture has this name.
        return Resources.FindObjectsOfTypeAll<Texture2D>().Single(texture =>
            texture.name == "PooTubeShorts_LiveView").GetRawTextureData();
    }

    public void Run(string line)
    {
        // Only the first space splits, so a click text keeps its spaces, as in "click Zoom in
        // (+50%)".
        var parts = line.Trim().Split(' ', 2);
        var argument = parts.Length > 1 ? parts[1] : "";
        switch (parts[0])
        {
            case "frames":
                Frames(int.Parse(argument, CultureInfo.InvariantCulture));
                break;
            case "key":
                Key(Enum.Parse<KeyCode>(argument));
                break;
            case "wheel":
                Wheel(float.Parse(argument, CultureInfo.InvariantCulture));
                break;
            case "click":
                Click(argument);
                break;
            case "show":
                Console.Write(Show());
                break;
            case "save":
                Save(argument);
                break;
            case "":
                break;
            default:
                Console.WriteLine("unknown command: " + line);
                break;
        }
    }

    public void Key(KeyCode key)
    {
        _nextKey = key;
    }

    public void Wheel(float value)
    {
        _nextWheel = value;
    }

    public void Click(string text)
    {
        _nextClick = text;
    }

    /// <summary>
    /// Runs frames at 60 a second; a key, wheel or click given before counts on the first.
    /// </summary>
    public void Frames(int count)
    {
        for (var frame = 0; frame < count; frame++)
        {
            // Each frame adds 1/60 s, so 60 frames are about one second of unscaled time.
            Time.unscaledTime += 1f / 60f;
            if (_nextKey != KeyCode.None)
            {
                Input.keysDown.Add(_nextKey);
            }
            Input.axes["Mouse ScrollWheel"] = _nextWheel;
            _mod.OnUpdate();
            // Mouse0 to Mouse6 become mouse-down events with button 0 to 6; Mouse1 gives button 1.
            var isMouse = _nextKey >= KeyCode.Mouse0 && _nextKey <= KeyCode.Mouse6;
            // The event is set after OnUpdate and before OnGUI; with no key, a new Event is a
            // Repaint.
            Event.current = _nextKey == KeyCode.None ? new Event() : new Event
            {
                type = isMouse ? EventType.MouseDown : EventType.KeyDown,
                keyCode = isMouse ? KeyCode.None : _nextKey,
                button = isMouse ? _nextKey - KeyCode.Mouse0 : 0
            };
            // Cleared before OnGUI, so drawn holds only this frame's menu.
            GUILayout.drawn.Clear();
            GUILayout.clicked = _nextClick;
            _mod.OnGUI();
            // Clearing the inputs makes them count on one frame only.
            Input.keysDown.Clear();
            _nextKey = KeyCode.None;
            _nextWheel = 0f;
            _nextClick = null;
        }
    }

    public string Show()
    {
        var text = new StringBuilder();
        text.AppendLine("menu: " + string.Join(" | ", GUILayout.drawn));
        foreach (var renderer in Resources.FindObjectsOfTypeAll<Renderer>())
        {
            text.AppendLine($"renderer {renderer.name}: {renderer.sharedMaterial?.name}, scale {renderer.transform.localScale}");
        }
        foreach (var (handle, title) in _windows)
        {
            text.AppendLine($"window {title}: keys {string.Join(" ", Keys(handle).Select(key => "0x" + key.ToString("X2")))}");
        }
        return text.ToString();
    }

    /// <summary>
    /// Writes the live view as a binary PPM, row 0 first.
    /// </summary>
    public static void Save(string path)
    {
        var pixels = LiveView();
        using var file = File.Create(path);
        // A 256 by 256 image, 8 bits a channel; each pixel's fourth byte, alpha, is skipped below.
        file.Write(Encoding.ASCII.GetBytes("P6\n256 256\n255\n"));
        for (var index = 0; index < pixels.Length; index += 4)
        {
            file.Write(pixels, index, 3);
        }
    }

    public void Dispose()
    {
        _mod.OnDeinitializeMelon();
        foreach (var browser in _browsers)
        {
            Process.GetProcessById(browser.Id).Kill();
            browser.WaitForExit();
            browser.Dispose();
        }
        // Deleting the folder removes only the links, not /bin/sleep.
        Directory.Delete(_links, true);
    }

    /// <summary>
    /// The mod knows a browser by its process name, so the system's sleep runs under the
    /// browser's name through a link.
    /// </summary>
    private int StartBrowser(string name)
    {
        var path = Path.Combine(_links, name);
        File.CreateSymbolicLink(path, "/bin/sleep");
        // An hour outlasts any run; Dispose kills the process.
        var browser = Process.Start(path, "3600");
        _browsers.Add(browser);
        return browser.Id;
    }

    private static uint[] Quarters(uint[] colours)
    {
        var pixels = new uint[Width * Height];
        // Index 160 of row 0 lies in the right half, colours[1]; rows 90 on take colours[2] or
        // [3].
        for (var index = 0; index < pixels.Length; index++)
        {
            var right = index % Width >= Width / 2 ? 1 : 0;
            var bottom = index / Width >= Height / 2 ? 2 : 0;
            pixels[index] = colours[right + bottom];
        }
        return pixels;
    }

    [DllImport("user32.dll")]
    private static extern void DesktopReset();

    [DllImport("user32.dll")]
    private static extern IntPtr DesktopOpenWindow(uint processId, bool visible, string title, string className,
        IntPtr parent, int width, int height, uint[] pixels);

    [DllImport("user32.dll")]
    private static extern void DesktopPaint(IntPtr window, uint[] pixels);

    [DllImport("user32.dll")]
    private static extern int DesktopKeys(IntPtr window, byte[] keys, int size);

    [DllImport("user32.dll")]
    private static extern int DesktopGdiObjects();
}
