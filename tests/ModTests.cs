using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PooTubeShorts.Example;
using UnityEngine;
using Xunit;

// The engine and desktop stand-ins are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PooTubeShorts.Tests;

public sealed class ModTests
{
    /// <summary>
    /// The hat's outer transform starts at 2 in Game.
    /// </summary>
    private static readonly Vector3 HatScale = new(2f, 2f, 2f);

    [Fact]
    public void LoadedModPutsLiveViewOnCheeseHatOnly()
    {
        using var game = new Game();
        var swordMaterial = game.Sword.sharedMaterial;
        game.Frames(1);

        Assert.Equal("PooTubeShorts_Unlit", game.Hat.sharedMaterial.name);
        Assert.Equal("PooTubeShorts_LiveView", game.Hat.sharedMaterial.mainTexture.name);
        Assert.Same(swordMaterial, game.Sword.sharedMaterial);
    }

    [Fact]
    public void ResetClearsLiveViewToBlackAndRestoresHat()
    {
        using var game = new Game();
        var hatMaterial = game.Hat.sharedMaterial;
        game.Frames(1);
        OpenMenu(game);
        Press(game, "Increase cosmetic size");
        Assert.NotEqual(HatScale, game.CheeseHat.localScale);

        Press(game, "Reset all settings and clear live views");

        var view = Game.LiveView();
        // Cleared pixels are black with alpha 255, every fourth byte.
        Assert.Equal(Enumerable.Range(0, view.Length).Select(index => (byte)(index % 4 == 3 ? 255 : 0)), view);
        Assert.Same(hatMaterial, game.Hat.sharedMaterial);
        Assert.Equal(HatScale, game.CheeseHat.localScale);
    }

    [Fact]
    public void CaptureReachesLiveViewMirroredZoomedAtMostTwelveTimesASecond()
    {
        using var game = new Game();
        game.Frames(1);
        // At 225% the corners show the middle of the capture, mirrored: the top left shows the
        // window's top right, the bottom right its bottom left.
        Assert.Equal(Rgba(Game.ChromeColours[1]), Pixel(0, 0));
        Assert.Equal(Rgba(Game.ChromeColours[2]), Pixel(255, 255));

        Game.Paint(game.Chrome, Game.FirefoxColours);
        game.Frames(1);
        // One frame later the old picture remains; the repaint shows only after 1/12 s, five
        // frames, since the last capture.
        Assert.Equal(Rgba(Game.ChromeColours[1]), Pixel(0, 0));
        game.Frames(5);
        Assert.Equal(Rgba(Game.FirefoxColours[1]), Pixel(0, 0));

        // At 157.5% the picture is 227 rows high, so black rows stay above and below it.
        OpenMenu(game);
        Press(game, "Zoom out (-30%)");
        // Enough frames for a capture after the zoom change.
        game.Frames(6);
        // (256 − 227) / 2 leaves 14 black rows above, so row 14 is the picture's first.
        Assert.Equal(Rgba(0xFF000000), Pixel(0, 0));
        Assert.Equal(Rgba(Game.FirefoxColours[1]), Pixel(0, 14));
        Assert.Equal(Rgba(0xFF000000), Pixel(0, 255));
    }

    [Fact]
    public void ScanFindsNewCheeseAndCosmeticSizeScalesOutermostNamedTransform()
    {
        using var game = new Game();
        game.Frames(1);
        var wedge = Game.MakeRenderer("CheeseWedge", null, "Wedge");
        var wedgeMaterial = wedge.sharedMaterial;
        // Sixty frames after the wedge appears it is still untouched; the scan finds it within
        // forty more.
        game.Frames(60);
        Assert.Same(wedgeMaterial, wedge.sharedMaterial);
        game.Frames(40);
        Assert.Equal("PooTubeShorts_Unlit", wedge.sharedMaterial.name);

        OpenMenu(game);
        Press(game, "Increase cosmetic size");
        // The outer named transform, CheeseHat, is scaled; the Hat renderer's own transform stays
        // 1.
        Assert.Equal(HatScale * 1.25f, game.CheeseHat.localScale);
        Assert.Equal(new Vector3(1f, 1f, 1f), game.Hat.transform.localScale);
        // Eight more, nine in all, stop at 3 times; twelve down stop at 0.25 times.
        Press(game, "Increase cosmetic size", 8);
        Assert.Equal(HatScale * 3f, game.CheeseHat.localScale);
        Press(game, "Decrease cosmetic size", 12);
        Assert.Equal(HatScale * 0.25f, game.CheeseHat.localScale);
    }

    [Fact]
    public void F10TogglesMenuAndZoomStopsAtItsLimits()
    {
        using var game = new Game();
        OpenMenu(game);
        Assert.Contains("pootube shorts", GUILayout.drawn);

        Press(game, "Zoom in (+50%)");
        // 2.25 × 1.5 = 3.375, rounded to a whole percent; two more presses stop at 400%.
        Assert.Contains($"Screen size: {2.25f * 1.5f:P0}", GUILayout.drawn);
        Press(game, "Zoom in (+50%)", 2);
        Assert.Contains($"Screen size: {4f:P0}", GUILayout.drawn);
        Press(game, "Zoom out (-30%)", 10);
        Assert.Contains($"Screen size: {0.25f:P0}", GUILayout.drawn);

        OpenMenu(game);
        Assert.Empty(GUILayout.drawn);
    }

    [Fact]
    public void OnlyVisibleBrowserWindowsCountAndAreFoundAndCycled()
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            using var game = new Game(openBrowsers: false);
            game.Frames(660);
            // 660 frames are 11 s; two warnings show the message repeats, but not every frame.
            Assert.Equal(2, Regex.Matches(log.ToString(), "No visible supported browser window").Count);

            game.OpenBrowsers();
            game.Frames(300);
            Assert.Equal(Rgba(Game.ChromeColours[1]), Pixel(0, 0));

            OpenMenu(game);
            // The invisible "Hidden - chrome" window is not picked.
            Assert.Contains("Live source: Shorts - chrome", GUILayout.drawn);
            Press(game, "Cycle browser window");
            game.Frames(1);
            Assert.Contains("Live source: Reels - firefox", GUILayout.drawn);
            Press(game, "Cycle browser window");
            game.Frames(1);
            Assert.Contains("Live source: Shorts - chrome", GUILayout.drawn);
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    [Fact]
    public void WheelSendsArrowToRenderWidgetOrWindowButNotWhileMenuIsOpen()
    {
        using var game = new Game();
        game.Frames(1);
        Scroll(game);
        // 0x28 is VK_DOWN; it goes to the render widget, not the top Chrome window.
        Assert.Equal(new byte[] { 0x28 }, Game.Keys(game.ChromeRenderWidget));
        Assert.Empty(Game.Keys(game.Chrome));

        OpenMenu(game);
        // With the menu open the wheel sends nothing, so the render widget still holds one key at
        // the end.
        Scroll(game);
        Press(game, "Instagram mode");
        Press(game, "Cycle browser window");
        OpenMenu(game);
        Scroll(game);
        Assert.Equal(new byte[] { 0x27 }, Game.Keys(game.Firefox));
        Assert.Equal(new byte[] { 0x28 }, Game.Keys(game.ChromeRenderWidget));
    }

    [Fact]
    public void ScrollBindTakesKeyOrMouseButtonUntilWheelIsChosenAgain()
    {
        using var game = new Game();
        OpenMenu(game);
        Press(game, "Set scroll bind: Mouse Wheel Down");
        // Space becomes the bind, so the wheel no longer scrolls and Space does.
        PressKey(game, KeyCode.Space);
        OpenMenu(game);
        Scroll(game);
        Assert.Empty(Game.Keys(game.ChromeRenderWidget));
        PressKey(game, KeyCode.Space);
        Assert.Single(Game.Keys(game.ChromeRenderWidget));

        OpenMenu(game);
        Press(game, "Set scroll bind: Space");
        PressKey(game, KeyCode.Mouse1);
        OpenMenu(game);
        PressKey(game, KeyCode.Mouse1);
        Assert.Equal(2, Game.Keys(game.ChromeRenderWidget).Length);

        OpenMenu(game);
        Press(game, "Use Mouse Wheel Down (default)");
        OpenMenu(game);
        Scroll(game);
        Assert.Equal(3, Game.Keys(game.ChromeRenderWidget).Length);
    }

    [Fact]
    public void ImageListPagesEachNameOnceAndPickingMovesLiveView()
    {
        using var game = new Game();
        var hatMaterial = game.Hat.sharedMaterial;
        game.Frames(1);
        OpenMenu(game);
        Press(game, "Increase cosmetic size");
        var firstPage = ListedNames();
        Press(game, "Next", 2);
        Assert.Contains("Page 2 / 2", GUILayout.drawn);
        // Both pages together list each name once, sorted; a second Next stays on page 2.
        Assert.Equal(new[] { "Brick", "Cheese", "Grass", "HatFelt", "PooTubeShorts_LiveView", "Sand", "Sky",
            "Stone", "Sword", "Water", "Wood" }, firstPage.Concat(ListedNames()));

        // Picking another image moves the live view to the sword and gives the hat its material
        // and size back.
        Press(game, "Sword");
        Assert.Equal("PooTubeShorts_Unlit", game.Sword.sharedMaterial.name);
        Assert.Same(hatMaterial, game.Hat.sharedMaterial);
        Assert.Equal(HatScale, game.CheeseHat.localScale);

        Press(game, "Previous", 2);
        Assert.Contains("Page 1 / 2", GUILayout.drawn);
    }

    [Fact]
    public void UnloadReleasesEveryDeviceContextAndBitmap()
    {
        var game = new Game();
        game.Frames(1);
        Assert.NotEqual(0, Game.GdiObjects());
        game.Dispose();
        Assert.Equal(0, Game.GdiObjects());
    }

    private static void OpenMenu(Game game)
    {
        PressKey(game, KeyCode.F10);
    }

    private static void PressKey(Game game, KeyCode key)
    {
        game.Key(key);
        game.Frames(1);
    }

    private static void Scroll(Game game)
    {
        game.Wheel(-1f);
        game.Frames(1);
    }

    /// <summary>
    /// Clicks the button in as many frames, one a frame.
    /// </summary>
    private static void Press(Game game, string button, int times = 1)
    {
        for (var time = 0; time < times; time++)
        {
            game.Click(button);
            game.Frames(1);
        }
    }

    private static string[] ListedNames()
    {
        var drawn = GUILayout.drawn;
        // Without that label, FindIndex gives -1 and the list starts at index 0.
        var first = drawn.FindIndex(text => text.StartsWith("Choose any", StringComparison.Ordinal)) + 1;
        return drawn.Skip(first).Take(drawn.IndexOf("[Previous]") - first)
            .Select(text => text.Trim('[', ']')).ToArray();
    }

    private static byte[] Pixel(int x, int y)
    {
        // The live view is 256 pixels wide, 4 bytes each.
        var offset = (y * 256 + x) * 4;
        return Game.LiveView()[offset..(offset + 4)];
    }

    private static byte[] Rgba(uint colour)
    {
        // Turns 0xAARRGGBB into RGBA bytes with alpha 255.
        return new[] { (byte)(colour >> 16), (byte)(colour >> 8), (byte)colour, (byte)255 };
    }
}
