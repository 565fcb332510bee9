using System;
using MelonLoader;
using PooTubeShorts;

// MelonLoader creates the class that MelonInfo names; MelonGame without names accepts any game.
[assembly: MelonInfo(typeof(PooTubeShortsMod), "pootube shorts", "1.0.0", "Developers of pootube shorts")]
[assembly: MelonGame]

namespace PooTubeShorts;

public sealed partial class PooTubeShortsMod
{
    private const uint WindowMessageKeyDown = 0x0100;
    private const uint WindowMessageKeyUp = 0x0101;
    private const byte VirtualKeyRight = 0x27;
    private const byte VirtualKeyDown = 0x28;
    private const uint KeyEventKeyUp = 0x0002;

    private bool EnsureCaptureSurfaces(int width, int height)
    {
        // The DCs and the target bitmap are made once and kept, so a capture allocates nothing.
        if (_screenDc == IntPtr.Zero)
        {
            _screenDc = GetDC(IntPtr.Zero);
        }
        if (_sourceDc == IntPtr.Zero)
        {
            _sourceDc = CreateCompatibleDC(_screenDc);
        }
        if (_targetDc == IntPtr.Zero)
        {
            _targetDc = CreateCompatibleDC(_screenDc);
        }
        if (_screenDc == IntPtr.Zero || _sourceDc == IntPtr.Zero || _targetDc == IntPtr.Zero)
        {
            return false;
        }

        if (_targetBitmap == IntPtr.Zero)
        {
            _targetBitmap = CreateBitmap(_screenDc, CaptureWidth, CaptureHeight, out _targetBits);
            if (_targetBitmap == IntPtr.Zero)
            {
                return false;
            }
            _previousTargetBitmap = SelectObject(_targetDc, _targetBitmap);
        }

        if (_sourceBitmap != IntPtr.Zero && width <= _sourceWidth && height <= _sourceHeight)
        {
            return true;
        }

        // The source bitmap only grows, so switching between windows of different sizes does not
        // make it again on every capture.
        var sourceWidth = Math.Max(width, _sourceWidth);
        var sourceHeight = Math.Max(height, _sourceHeight);
        var bitmap = CreateBitmap(_screenDc, sourceWidth, sourceHeight, out _);
        if (bitmap == IntPtr.Zero)
        {
            return false;
        }

        // Only the bitmap that the DC held before the first one is kept for the release; a
        // smaller one of ours is deleted once it is selected out.
        var replaced = SelectObject(_sourceDc, bitmap);
        if (_sourceBitmap == IntPtr.Zero)
        {
            _previousSourceBitmap = replaced;
        }
        else
        {
            DeleteObject(_sourceBitmap);
        }
        _sourceBitmap = bitmap;
        _sourceWidth = sourceWidth;
        _sourceHeight = sourceHeight;
        return true;
    }

    private void ReleaseCaptureSurfaces()
    {
        // A bitmap is selected out of its DC before it is deleted, as GDI requires. Calls on handles
        // never made fail harmlessly.
        SelectObject(_sourceDc, _previousSourceBitmap);
        SelectObject(_targetDc, _previousTargetBitmap);
        DeleteObject(_sourceBitmap);
        DeleteObject(_targetBitmap);
        DeleteDC(_sourceDc);
        DeleteDC(_targetDc);
        ReleaseDC(IntPtr.Zero, _screenDc);
        _screenDc = _sourceDc = _targetDc = IntPtr.Zero;
        _sourceBitmap = _targetBitmap = _previousSourceBitmap = _previousTargetBitmap = IntPtr.Zero;
        _targetBits = IntPtr.Zero;
        _sourceWidth = _sourceHeight = 0;
    }

    private void SendScrollToBrowser()
    {
        var window = SelectedBrowserWindow();
        if (window == IntPtr.Zero)
        {
            return;
        }

        // Instagram moves to the next reel with Right Arrow, the others with Down Arrow.
        var key = _instagramMode ? VirtualKeyRight : VirtualKeyDown;
        var input = BrowserInputWindow(window);
        // The lParam values give a repeat count of 1, and for key up the previous-state and
        // transition bits, as a real key press would.
        if (PostMessage(input, WindowMessageKeyDown, (IntPtr)key, (IntPtr)1) &&
            PostMessage(input, WindowMessageKeyUp, (IntPtr)key, unchecked((IntPtr)0xC0000001L)))
        {
            return;
        }

        // Posting can fail, for example across integrity levels. The key is then pressed with the
        // browser in front, and the game gets the foreground back.
        var previous = GetForegroundWindow();
        SetForegroundWindow(window);
        keybd_event(key, 0, 0, UIntPtr.Zero);
        keybd_event(key, 0, KeyEventKeyUp, UIntPtr.Zero);
        SetForegroundWindow(previous);
    }
}
