/*
 * Mirrors a visible web-browser window onto in-game objects. Win32 GDI calls grab the browser's
 * client area and shrink it to 256×144, then the pixels are painted into a 256×256 texture. An
 * unlit material carries that texture onto every renderer whose main texture has the chosen name,
 * or, for the default "Cheese" target, whose object, ancestor, material or texture name contains
 * "cheese". OnUpdate runs three independent timers on unscaled time: renderer rescans every 1.5 s
 * while streaming is on, window enumeration every 5 s, and capture at 12 frames per second.
 * Original materials and scales are recorded on first contact, keyed by instance ID, so they can
 * be restored. An F10 IMGUI menu edits the settings, and a scroll input with the menu closed is
 * handed to SendScrollToBrowser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace PooTubeShorts;

public sealed partial class PooTubeShortsMod : MelonLoader.MelonMod
{
    /// <summary>
    /// Capture size is 16:9 and its width equals TextureSize, so at a display scale of 1 the frame
    /// fills the texture's width and leaves black bands above and below.
    /// </summary>
    private const int CaptureWidth = 256;
    private const int CaptureHeight = 144;
    private const int TextureSize = 256;
    /// <summary>
    /// Gives a capture interval of 1/12 s, about 83 ms, between grabs in OnUpdate.
    /// </summary>
    private const float FramesPerSecond = 12.0f;

    /// <summary>
    /// Receives one downscaled frame as 4 bytes per pixel, 256×144×4 = 147,456 bytes.
    /// TryCaptureClientArea converts it to RGBA with opaque alpha.
    /// </summary>
    private readonly byte[] _capturedPixels = new byte[CaptureWidth * CaptureHeight * 4];
    /// <summary>
    /// Staging buffer for the RGBA32 texture, 256×256×4 = 262,144 bytes. It is rebuilt in full on
    /// every upload.
    /// </summary>
    private readonly byte[] _texturePixels = new byte[TextureSize * TextureSize * 4];
    /// <summary>
    /// Instance IDs of every renderer that has ever matched the target. Once its material is
    /// swapped, a renderer no longer shows the target texture name, so this set is what keeps it
    /// selected on later scans.
    /// </summary>
    private readonly HashSet<int> _targetRenderers = new();
    /// <summary>
    /// Keyed by transform instance ID. Holds the local scale seen the first time, so cosmetic
    /// scaling always multiplies the original and never a value it already scaled.
    /// </summary>
    private readonly Dictionary<int, Vector3> _originalCosmeticScales = new();
    private readonly Dictionary<int, Renderer> _affectedRenderers = new();
    /// <summary>
    /// Keyed by renderer instance ID. Holds the shared material from before the first swap, never
    /// the unlit replacement.
    /// </summary>
    private readonly Dictionary<int, Material> _originalMaterials = new();
    private readonly Dictionary<int, Transform> _scaledTransforms = new();
    /// <summary>
    /// Window handles from the last enumeration. _windowIndex selects one of them, and
    /// SelectedBrowserWindow clamps the index if the list has shrunk.
    /// </summary>
    private readonly List<IntPtr> _browserWindows = new();
    private readonly List<string> _textureNames = new();
    private Texture2D _browserTexture;
    private Material _unlitMaterial;
    /// <summary>
    /// Next unscaled time for each periodic task in OnUpdate. Each one is pushed forward by its own
    /// fixed interval when its task runs.
    /// </summary>
    private float _nextScanTime;
    private float _nextCaptureTime;
    private float _nextWindowRefreshTime;
    private float _nextMissingWindowLogTime;
    private int _windowIndex;
    /// <summary>
    /// Multiplier on the texture width and on the capture height used when painting. It is clamped
    /// to 0.25–4 by SetDisplayScale, and values above 1 crop into the middle of the frame.
    /// </summary>
    private float _displayScale = 2.25f;
    private float _cosmeticScale = 1f;
    private string _targetTextureName = "Cheese";
    private KeyCode _scrollBind = KeyCode.None;
    private bool _scrollUsesMouseWheel = true;
    private bool _streamEnabled = true;
    private bool _instagramMode;
    private bool _showMenu;
    private bool _awaitingScrollBind;
    private int _textureListPage;
    private IntPtr _screenDc;
    private IntPtr _sourceDc;
    private IntPtr _targetDc;
    private IntPtr _sourceBitmap;
    private IntPtr _targetBitmap;
    private IntPtr _previousSourceBitmap;
    private IntPtr _previousTargetBitmap;
    private IntPtr _targetBits;
    private int _sourceWidth;
    private int _sourceHeight;

    public override void OnInitializeMelon()
    {
        // Square texture with clamped edges. UpdateBrowserTexture and ClearTextureToBlack upload
        // raw RGBA32 bytes into it, so its format must stay RGBA32 to match the buffer layout.
        _browserTexture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false)
        {
            name = "PooTubeShorts_LiveView",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            anisoLevel = 2
        };

        // Tries the URP unlit shader first and then the built-in one. If neither exists, setup
        // stops here, _unlitMaterial stays null, and ApplyLiveViewToTarget then does nothing.
        var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Texture");
        if (shader == null)
        {
            LoggerInstance.Error("pootube shorts could not find an unlit shader.");
            return;
        }

        _unlitMaterial = new Material(shader)
        {
            name = "PooTubeShorts_Unlit",
            mainTexture = _browserTexture,
            color = Color.white
        };
        // URP shaders tint with _BaseColor rather than the color property, so that colour is also
        // set to white to keep the live view untinted.
        if (_unlitMaterial.HasProperty("_BaseColor"))
        {
            _unlitMaterial.SetColor("_BaseColor", Color.white);
        }
        ClearTextureToBlack();
        // Fills _browserWindows right away so the first capture has a window to use, without
        // waiting for the 5 s refresh.
        RefreshBrowserWindows();
        LoggerInstance.Msg("pootube shorts loaded. Press F10 for controls.");
    }

    public override void OnDeinitializeMelon()
    {
        ReleaseCaptureSurfaces();
    }

    public override void OnUpdate()
    {
        HandleInput();

        // Rescanning every 1.5 s picks up renderers spawned after the last scan. While
        // _streamEnabled is false after a reset, no new objects are taken over.
        if (_streamEnabled && Time.unscaledTime >= _nextScanTime)
        {
            _nextScanTime = Time.unscaledTime + 1.5f;
            ApplyLiveViewToTarget();
        }

        if (Time.unscaledTime >= _nextWindowRefreshTime)
        {
            _nextWindowRefreshTime = Time.unscaledTime + 5f;
            RefreshBrowserWindows();
        }

        // Everything below is the capture path, throttled to FramesPerSecond. The deadline is
        // moved forward before the work, so a failed capture still waits a full interval.
        if (Time.unscaledTime < _nextCaptureTime)
        {
            return;
        }

        _nextCaptureTime = Time.unscaledTime + 1.0f / FramesPerSecond;
        var window = SelectedBrowserWindow();
        if (window == IntPtr.Zero)
        {
            // Repeats the warning at most once every 10 s instead of on every capture tick while
            // no browser is found.
            if (Time.unscaledTime >= _nextMissingWindowLogTime)
            {
                _nextMissingWindowLogTime = Time.unscaledTime + 10f;
                LoggerInstance.Warning("No visible supported browser window was found.");
            }
            return;
        }
        // The texture is only re-uploaded after a successful capture, so on failure the last frame
        // stays visible.
        if (TryCaptureClientArea(window))
        {
            UpdateBrowserTexture();
        }
    }

    public override void OnGUI()
    {
        if (!_showMenu)
        {
            return;
        }

        var inputEvent = Event.current;
        // While waiting for a bind, the next key press or mouse click becomes the scroll bind.
        // Use() consumes the event so the same click does not also press a menu button.
        if (_awaitingScrollBind && inputEvent.type == EventType.KeyDown &&
            inputEvent.keyCode != KeyCode.None)
        {
            _scrollBind = inputEvent.keyCode;
            _scrollUsesMouseWheel = false;
            _awaitingScrollBind = false;
            inputEvent.Use();
        }
        else if (_awaitingScrollBind && inputEvent.type == EventType.MouseDown)
        {
            // Relies on Mouse0 through Mouse6 being consecutive KeyCode values. For example, a
            // right click (button 1) gives Mouse1.
            _scrollBind = KeyCode.Mouse0 + inputEvent.button;
            _scrollUsesMouseWheel = false;
            _awaitingScrollBind = false;
            inputEvent.Use();
        }

        GUILayout.BeginArea(new Rect(22f, 22f, 510f, 650f), GUI.skin.box);
        GUILayout.Label("pootube shorts");
        GUILayout.Label("Live source: " + SelectedBrowserWindowTitle());
        GUILayout.Label("Target image: " + _targetTextureName);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Zoom in (+50%)"))
        {
            // Repeated zooms compound. From the default 2.25, zooming in gives 3.375 and then
            // 5.06, which is clamped to 4.
            SetDisplayScale(_displayScale * 1.5f);
        }

        if (GUILayout.Button("Zoom out (-30%)"))
        {
            SetDisplayScale(_displayScale * 0.7f);
        }
        GUILayout.EndHorizontal();
        GUILayout.Label($"Screen size: {_displayScale:P0}");
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Increase cosmetic size"))
        {
            SetCosmeticScale(_cosmeticScale * 1.25f);
        }
        if (GUILayout.Button("Decrease cosmetic size"))
        {
            SetCosmeticScale(_cosmeticScale * 0.8f);
        }
        GUILayout.EndHorizontal();
        GUILayout.Label($"Cosmetic size: {_cosmeticScale:P0}");
        if (GUILayout.Button("Cycle browser window"))
        {
            CycleBrowserWindow();
        }
        if (GUILayout.Button(_awaitingScrollBind ? "Press a key or mouse button…" :
            "Set scroll bind: " + ScrollBindLabel()))
        {
            _awaitingScrollBind = true;
        }
        if (GUILayout.Button("Use Mouse Wheel Down (default)"))
        {
            _scrollUsesMouseWheel = true;
            _awaitingScrollBind = false;
        }
        GUILayout.BeginHorizontal();
        if (GUILayout.Button(_instagramMode ? "Instagram mode ✓" : "Instagram mode"))
        {
            _instagramMode = true;
        }
        if (GUILayout.Button(!_instagramMode ? "TikTok / YouTube mode ✓" : "TikTok / YouTube mode"))
        {
            _instagramMode = false;
        }
        GUILayout.EndHorizontal();
        GUILayout.Label(_instagramMode
            ? "Scroll bind sends Right Arrow to the viewed browser."
            : "Scroll bind sends Down Arrow to the viewed browser.");
        if (GUILayout.Button("Reset all settings and clear live views"))
        {
            ResetAllSettings();
        }
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Refresh game image list"))
        {
            RefreshTextureNames();
        }
        if (GUILayout.Button("Close menu (F10)"))
        {
            _showMenu = false;
        }
        GUILayout.EndHorizontal();
        GUILayout.Label("Choose any loaded game image to replace with the live view:");
        const int rowsPerPage = 8;
        // Eight names per page. With 20 names, page index 2 shows entries 16 to 19, and the label
        // reads "Page 3 / 3".
        var first = _textureListPage * rowsPerPage;
        var last = Math.Min(first + rowsPerPage, _textureNames.Count);
        for (var index = first; index < last; index++)
        {
            var name = _textureNames[index];
            if (GUILayout.Button(name, GUILayout.Height(22f)))
            {
                // Originals are restored before the caches are cleared. Clearing first would lose
                // the only record of the previous target's materials and scales.
                RestoreAffectedObjects();
                _targetTextureName = name;
                _streamEnabled = true;
                _targetRenderers.Clear();
                _originalCosmeticScales.Clear();
                _affectedRenderers.Clear();
                _originalMaterials.Clear();
                _scaledTransforms.Clear();
                // Applies the new target at once instead of waiting up to 1.5 s for the next scan.
                ApplyLiveViewToTarget();
            }
        }
        GUILayout.BeginHorizontal();
        // The Button call comes before the page check so the button is always laid out. The check
        // only keeps the page index from going below 0.
        if (GUILayout.Button("Previous") && _textureListPage > 0)
        {
            _textureListPage--;
        }
        GUILayout.Label($"Page {_textureListPage + 1} / {Math.Max(1, (int)Math.Ceiling(_textureNames.Count / (float)rowsPerPage))}");
        // The Next button only advances when entries remain past the current page.
        if (GUILayout.Button("Next") && last < _textureNames.Count)
        {
            _textureListPage++;
        }
        GUILayout.EndHorizontal();
        GUILayout.EndArea();
    }

    private void HandleInput()
    {
        // Returns after toggling, so the F10 press cannot also be read as the scroll bind. Opening
        // the menu refreshes both lists and goes back to the first page.
        if (Input.GetKeyDown(KeyCode.F10))
        {
            _showMenu = !_showMenu;
            _awaitingScrollBind = false;
            if (_showMenu)
            {
                RefreshBrowserWindows();
                RefreshTextureNames();
                _textureListPage = 0;
            }
            return;
        }

        // Scroll input is ignored while the menu is open. The wheel only counts when scrolling
        // down beyond a small dead zone, and a key bind only triggers on its press frame.
        if (!_showMenu && ((_scrollUsesMouseWheel &&
            Input.GetAxis("Mouse ScrollWheel") < -0.01f) ||
            (!_scrollUsesMouseWheel && Input.GetKeyDown(_scrollBind))))
        {
            SendScrollToBrowser();
        }
    }

    private string ScrollBindLabel()
    {
        if (_scrollUsesMouseWheel)
        {
            return "Mouse Wheel Down";
        }

        return _scrollBind.ToString();
    }

    private void SetDisplayScale(float scale)
    {
        _displayScale = Math.Clamp(scale, 0.25f, 4f);
        LoggerInstance.Msg($"pootube shorts screen size: {_displayScale:P0}");
    }

    private void SetCosmeticScale(float scale)
    {
        // The scale is clamped to 0.25–3 and applied at once to all cached transforms, unlike the
        // display scale, which only takes effect on the next painted frame.
        _cosmeticScale = Math.Clamp(scale, 0.25f, 3f);
        ApplyCosmeticScale();
        LoggerInstance.Msg($"pootube shorts cosmetic size: {_cosmeticScale:P0}");
    }

    private void ApplyLiveViewToTarget()
    {
        if (_unlitMaterial == null)
        {
            return;
        }

        // FindObjectsOfTypeAll also returns inactive renderers, so objects that are currently
        // hidden are taken over too.
        foreach (var renderer in Resources.FindObjectsOfTypeAll<Renderer>())
        {
            if (renderer == null)
            {
                continue;
            }

            var identifier = renderer.GetInstanceID();
            if (!_targetRenderers.Contains(identifier) && !IsTargetRenderer(renderer))
            {
                continue;
            }

            // Each renderer is recorded on first contact only. Later scans just reapply the unlit
            // material, so the stored originals stay the pre-swap ones.
            _targetRenderers.Add(identifier);
            try
            {
                if (!_affectedRenderers.ContainsKey(identifier))
                {
                    _affectedRenderers[identifier] = renderer;
                }
                if (!_originalMaterials.ContainsKey(identifier))
                {
                    _originalMaterials[identifier] = renderer.sharedMaterial;
                }
                renderer.sharedMaterial = _unlitMaterial;
                CacheCosmeticScale(renderer);
            }
            catch (Exception exception)
            {
                LoggerInstance.Warning("Could not apply live view to " + renderer.name +
                    ": " + exception.Message);
            }
        }

        ApplyCosmeticScale();
    }

    private bool IsTargetRenderer(Renderer renderer)
    {
        // Only the "Cheese" target uses broad substring matching across names. Any other target
        // needs a shared material whose main texture name equals the target, ignoring case.
        if (string.Equals(_targetTextureName, "Cheese", StringComparison.OrdinalIgnoreCase) &&
            IsCheeseHat(renderer))
        {
            return true;
        }

        foreach (var material in renderer.sharedMaterials)
        {
            if (material?.mainTexture != null && string.Equals(
                material.mainTexture.name, _targetTextureName,
                StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private void CacheCosmeticScale(Renderer renderer)
    {
        // The transform that gets scaled may be an ancestor and not the renderer's own, so the
        // cache is keyed by that transform's instance ID. Several renderers under one ancestor
        // share one entry.
        var transform = CosmeticTransform(renderer.transform);
        var identifier = transform.GetInstanceID();
        if (!_originalCosmeticScales.ContainsKey(identifier))
        {
            _originalCosmeticScales[identifier] = transform.localScale;
            _scaledTransforms[identifier] = transform;
        }
    }

    private void ApplyCosmeticScale()
    {
        foreach (var renderer in Resources.FindObjectsOfTypeAll<Renderer>())
        {
            if (renderer == null || !_targetRenderers.Contains(renderer.GetInstanceID()))
            {
                continue;
            }

            var transform = CosmeticTransform(renderer.transform);
            if (_originalCosmeticScales.TryGetValue(transform.GetInstanceID(),
                out var scale))
            {
                // Scaling uses the stored original. For example, an original of (1,1,1) with a
                // cosmetic scale of 1.5625 becomes (1.5625,1.5625,1.5625), whatever scale was
                // applied before.
                transform.localScale = scale * _cosmeticScale;
            }
        }
    }

    /// <summary>
    /// Climbs from the renderer while each parent's name contains the target name and returns the
    /// topmost such ancestor. For a "Mesh" under "CheeseHat" under "Head", it returns CheeseHat. If
    /// the direct parent does not match, it returns the renderer's own transform.
    /// </summary>
    private Transform CosmeticTransform(Transform transform)
    {
        var result = transform;
        for (var parent = transform.parent; parent != null; parent = parent.parent)
        {
            if (!ContainsTargetName(parent.name))
            {
                break;
            }

            result = parent;
        }

        return result;
    }

    private void ResetAllSettings()
    {
        RestoreAffectedObjects();
        _targetRenderers.Clear();
        _affectedRenderers.Clear();
        _originalMaterials.Clear();
        _originalCosmeticScales.Clear();
        _scaledTransforms.Clear();
        _displayScale = 2.25f;
        _cosmeticScale = 1f;
        _targetTextureName = "Cheese";
        _scrollBind = KeyCode.None;
        _scrollUsesMouseWheel = true;
        _instagramMode = false;
        // Streaming stays off after a reset, so no new objects are taken over until a texture is
        // picked from the list, which turns it back on.
        _streamEnabled = false;
        _windowIndex = 0;
        _textureListPage = 0;
        ClearTextureToBlack();
        LoggerInstance.Msg("pootube shorts settings reset and live views cleared.");
    }

    private void RestoreAffectedObjects()
    {
        foreach (var entry in _affectedRenderers)
        {
            // Unity's == treats destroyed objects as null, so renderers destroyed since they were
            // swapped are skipped.
            if (entry.Value == null ||
                !_originalMaterials.TryGetValue(entry.Key, out var material))
            {
                continue;
            }

            try
            {
                entry.Value.sharedMaterial = material;
            }
            catch (Exception exception)
            {
                LoggerInstance.Warning("Could not restore a live-view material: " +
                    exception.Message);
            }
        }

        foreach (var entry in _scaledTransforms)
        {
            if (entry.Value == null ||
                !_originalCosmeticScales.TryGetValue(entry.Key, out var scale))
            {
                continue;
            }

            entry.Value.localScale = scale;
        }
    }

    private bool ContainsTargetName(string value)
    {
        return !string.IsNullOrEmpty(value) && value.IndexOf(
            _targetTextureName, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void ClearTextureToBlack()
    {
        // The whole buffer is zeroed before the alpha is set, so a reset after a capture leaves
        // opaque black and not the last frame.
        Array.Clear(_texturePixels, 0, _texturePixels.Length);
        // Writes 255 into the alpha byte of each RGBA32 pixel, starting at offset 3 and stepping 4
        // bytes.
        for (var index = 3; index < _texturePixels.Length; index += 4)
        {
            _texturePixels[index] = 255;
        }

        _browserTexture.LoadRawTextureData(_texturePixels);
        _browserTexture.Apply(false, false);
    }

    private void UpdateBrowserTexture()
    {
        // The background is cleared to opaque black, so any texel that no captured pixel maps to,
        // at zoom below 1, shows as black.
        Array.Clear(_texturePixels, 0, _texturePixels.Length);
        for (var index = 3; index < _texturePixels.Length; index += 4)
        {
            _texturePixels[index] = 255;
        }

        // Example at the default scale of 2.25: the scaled size is 576×324 and the offsets are
        // −160 and −34. Texel (0,0) then reads source row (0+34)·144/324 = 15 and source column
        // 160·256/576 = 71, so only the centre of the frame is visible.
        var scaledWidth = Math.Max(1, (int)Math.Round(TextureSize * _displayScale));
        var scaledHeight = Math.Max(1, (int)Math.Round(
            CaptureHeight * _displayScale));
        var offsetX = (TextureSize - scaledWidth) / 2;
        var offsetY = (TextureSize - scaledHeight) / 2;
        for (var y = 0; y < TextureSize; y++)
        {
            // Maps each texel back to a source pixel by integer division, giving nearest-neighbour
            // sampling. Rows and columns outside the frame are left black.
            var sourceY = (y - offsetY) * CaptureHeight / scaledHeight;
            if (sourceY < 0 || sourceY >= CaptureHeight)
            {
                continue;
            }

            var sourceRow = sourceY * CaptureWidth * 4;
            var targetRow = y * TextureSize * 4;
            for (var x = 0; x < TextureSize; x++)
            {
                var sourceX = (x - offsetX) * CaptureWidth / scaledWidth;
                if (sourceX < 0 || sourceX >= CaptureWidth)
                {
                    continue;
                }

                // Reverses the column, so the frame is mirrored left to right in the texture.
                sourceX = CaptureWidth - 1 - sourceX;
                var sourceOffset = sourceRow + sourceX * 4;
                var targetOffset = targetRow + x * 4;
                _texturePixels[targetOffset] = _capturedPixels[sourceOffset];
                _texturePixels[targetOffset + 1] = _capturedPixels[sourceOffset + 1];
                _texturePixels[targetOffset + 2] = _capturedPixels[sourceOffset + 2];
                _texturePixels[targetOffset + 3] = 255;
            }
        }

        _browserTexture.LoadRawTextureData(_texturePixels);
        _browserTexture.Apply(false, false);
    }

    private static bool IsCheeseHat(Renderer renderer)
    {
        if (ContainsCheese(renderer.name))
        {
            return true;
        }

        // The walk starts at the renderer's own transform and runs to the root, so any ancestor
        // named with "cheese" qualifies the renderer.
        for (var transform = renderer.transform;
            transform != null;
            transform = transform.parent)
        {
            if (ContainsCheese(transform.name))
            {
                return true;
            }
        }

        foreach (var material in renderer.sharedMaterials)
        {
            if (material == null)
            {
                continue;
            }

            // The null-conditional lets materials without a main texture pass null, which
            // ContainsCheese treats as no match.
            if (ContainsCheese(material.name) ||
                ContainsCheese(material.mainTexture?.name))
            {
                return true;
            }
        }

        return false;
    }

    private static bool ContainsCheese(string value)
    {
        return !string.IsNullOrEmpty(value) && value.IndexOf(
            "cheese", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void RefreshTextureNames()
    {
        // "Cheese" is always listed so the default target can be picked again. The
        // case-insensitive set merges texture names that differ only in case.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Cheese"
        };
        foreach (var texture in Resources.FindObjectsOfTypeAll<Texture2D>())
        {
            if (texture != null && !string.IsNullOrWhiteSpace(texture.name))
            {
                names.Add(texture.name);
            }
        }

        _textureNames.Clear();
        _textureNames.AddRange(names);
        _textureNames.Sort(StringComparer.OrdinalIgnoreCase);
    }

    private void RefreshBrowserWindows()
    {
        // The selection is remembered by handle, so it survives reordering. If that window is
        // gone, IndexOf gives −1, and the index falls back to 0.
        var selectedWindow = SelectedBrowserWindow();
        _browserWindows.Clear();
        EnumWindows((window, _) =>
        {
            if (IsBrowserWindow(window))
            {
                _browserWindows.Add(window);
            }

            // Returning true asks EnumWindows to continue through all top-level windows.
            return true;
        }, IntPtr.Zero);
        _windowIndex = Math.Max(0, _browserWindows.IndexOf(selectedWindow));
    }

    private void CycleBrowserWindow()
    {
        RefreshBrowserWindows();
        if (_browserWindows.Count == 0)
        {
            return;
        }

        // Wraps around: with 3 windows, index 2 advances to 0.
        _windowIndex = (_windowIndex + 1) % _browserWindows.Count;
    }

    private IntPtr SelectedBrowserWindow()
    {
        return _browserWindows.Count == 0 ?
            IntPtr.Zero : _browserWindows[Math.Clamp(_windowIndex, 0,
                _browserWindows.Count - 1)];
    }

    private string SelectedBrowserWindowTitle()
    {
        var window = SelectedBrowserWindow();
        if (window == IntPtr.Zero)
        {
            return "No browser window";
        }

        // Window titles are read into a 256-character buffer, so longer titles come back cut
        // short.
        var title = new StringBuilder(256);
        GetWindowText(window, title, title.Capacity);
        return string.IsNullOrWhiteSpace(title.ToString()) ?
            "Browser window" : title.ToString();
    }

    private static bool IsBrowserWindow(IntPtr window)
    {
        if (window == IntPtr.Zero || !IsWindowVisible(window))
        {
            return false;
        }

        // The owning process's name decides the match. The name is lowercased and compared
        // exactly, and a process that cannot be opened or has exited counts as no match.
        GetWindowThreadProcessId(window, out var processIdentifier);
        try
        {
            using var process = Process.GetProcessById((int)processIdentifier);
            var name = process.ProcessName.ToLowerInvariant();
            return name is "opera" or "chrome" or "msedge" or "firefox" or
                "brave" or "vivaldi" or "waterfox" or "librewolf" or "chromium";
        }
        catch
        {
            return false;
        }
    }

    private static IntPtr BrowserInputWindow(IntPtr browserWindow)
    {
        var result = browserWindow;
        // Stops at the first child whose class name contains "RenderWidget" and returns it.
        // Without one, the top-level window itself is returned.
        EnumChildWindows(browserWindow, (child, _) =>
        {
            var className = new StringBuilder(256);
            GetClassName(child, className, className.Capacity);
            if (!className.ToString().Contains("RenderWidget", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            result = child;
            return false;
        }, IntPtr.Zero);
        return result;
    }

    private bool TryCaptureClientArea(IntPtr window)
    {
        if (!GetClientRect(window, out var clientRectangle))
        {
            return false;
        }

        var width = clientRectangle.Right - clientRectangle.Left;
        var height = clientRectangle.Bottom - clientRectangle.Top;
        // Client areas under 2×2, as from collapsed windows, are rejected. EnsureCaptureSurfaces
        // must succeed before _sourceDc and _targetDc are drawn into.
        if (width < 2 || height < 2 || !EnsureCaptureSurfaces(width, height))
        {
            return false;
        }

        if (!PrintWindow(window, _sourceDc, 3u))
        {
            return false;
        }

        // Squeezes the whole client area into the fixed 256×144 target, ignoring the browser's own
        // aspect ratio.
        if (!StretchBlt(_targetDc, 0, 0, CaptureWidth, CaptureHeight, _sourceDc, 0, 0,
            width, height, 0x00CC0020u))
        {
            return false;
        }

        // Reads exactly _capturedPixels.Length bytes, so the bitmap behind _targetBits must hold
        // at least 256×144 32-bit pixels.
        Marshal.Copy(_targetBits, _capturedPixels, 0, _capturedPixels.Length);
        // Windows DIBs store pixels as blue-green-red, so bytes 0 and 2 are swapped to get RGBA.
        // Alpha is forced opaque rather than trusting whatever the capture left there.
        for (var index = 0; index < _capturedPixels.Length; index += 4)
        {
            var blue = _capturedPixels[index];
            _capturedPixels[index] = _capturedPixels[index + 2];
            _capturedPixels[index + 2] = blue;
            _capturedPixels[index + 3] = 255;
        }

        return true;
    }

    private static IntPtr CreateBitmap(IntPtr dc, int width, int height, out IntPtr bits)
    {
        // A 32-bit DIB with a negative height is top-down, so row 0 of the bits is the top row of
        // the image, matching the row order UpdateBrowserTexture reads.
        var information = new BITMAPINFO
        {
            Header = new BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = width,
                biHeight = -height,
                biPlanes = 1,
                biBitCount = 32
            }
        };

        return CreateDIBSection(dc, ref information, 0, out bits, IntPtr.Zero, 0);
    }

    private delegate bool EnumWindowsCallback(IntPtr window,
        IntPtr parameter);

    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(EnumWindowsCallback callback,
        IntPtr parameter);

    [DllImport("user32.dll", EntryPoint = "EnumChildWindows")]
    private static extern bool EnumChildWindows(IntPtr parent,
        EnumWindowsCallback callback, IntPtr parameter);

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(IntPtr window);

    [DllImport("user32.dll", EntryPoint = "keybd_event")]
    private static extern void keybd_event(byte virtualKey, byte scanCode, uint flags,
        UIntPtr extraInfo);

    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(IntPtr window,
        out uint processIdentifier);

    [DllImport("user32.dll", EntryPoint = "GetWindowText")]
    private static extern int GetWindowText(IntPtr window, StringBuilder text,
        int maximumLength);

    [DllImport("user32.dll", EntryPoint = "GetClassName")]
    private static extern int GetClassName(IntPtr window, StringBuilder className,
        int maximumLength);

    [DllImport("user32.dll", EntryPoint = "GetClientRect")]
    private static extern bool GetClientRect(IntPtr window, out RECT rect);

    [DllImport("user32.dll", EntryPoint = "PrintWindow")]
    private static extern bool PrintWindow(IntPtr window, IntPtr dc, uint flags);

    [DllImport("user32.dll", EntryPoint = "PostMessage")]
    private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam,
        IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "GetDC")]
    private static extern IntPtr GetDC(IntPtr window);

    [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
    private static extern int ReleaseDC(IntPtr window, IntPtr dc);

    [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
    private static extern IntPtr CreateCompatibleDC(IntPtr dc);

    [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
    private static extern bool DeleteDC(IntPtr dc);

    [DllImport("gdi32.dll", EntryPoint = "CreateDIBSection")]
    private static extern IntPtr CreateDIBSection(IntPtr dc, ref BITMAPINFO info,
        uint usage, out IntPtr bits, IntPtr section, uint offset);

    [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
    private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);

    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    private static extern bool DeleteObject(IntPtr obj);

    [DllImport("gdi32.dll", EntryPoint = "StretchBlt")]
    private static extern bool StretchBlt(IntPtr destinationDc, int dx, int dy,
        int dw, int dh, IntPtr sourceDc, int sx, int sy, int sw, int sh,
        uint operation);

    /// <summary>
    /// The field order matches the Win32 RECT layout that GetClientRect fills.
    /// </summary>
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// The header is followed by one colour-table entry, matching the Win32 BITMAPINFO shape that
    /// CreateDIBSection reads.
    /// </summary>
    private struct BITMAPINFO
    {
        public BITMAPINFOHEADER Header;
        public uint Colors;
    }

    /// <summary>
    /// The fields follow the Win32 header order. The unset ones stay zero, and biSize tells the API
    /// which header version is passed.
    /// </summary>
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }
}
