using System.IO;
using System.Linq;
using Tableflip;
using UnityEngine;
using Xunit;
using ZombieGhost.Rebind;

namespace Tests;

// Rebind, Mod Menu and the reticle preview.
public class ModTests
{
    [Fact]
    public void RebindTakesTheActionsAndRebindsTheAimKeyInPlace()
    {
        using var game = Host.Start("[Aiming]\nSeparateActionButtons = true\n");
        Assert.Equal(new[]
        {
            "aim.toggle: Toggle aiming mode (Aiming)",
            "aim.attack: Attack (aiming) (Combat)",
            "aim.interact: Interact (aiming) (Combat)",
        }, RebindApi.Registered);
        // Rebinding in place moves the aim key to Q: the old middle press no longer aims, while Q
        // does.
        game.Do("rebind aim.toggle <Keyboard>/q", "press <Mouse>/middleButton", "frame");
        Assert.Equal(CursorManager.CursorState.Normal, game.Cursors.CurrentCursor);
        game.Do("press <Keyboard>/q", "frame");
        Assert.Equal(CursorManager.CursorState.Hidden, game.Cursors.CurrentCursor);
    }

    [Fact]
    public void ModMenuHoldsEverySettingAndAppliesAChangeAtOnce()
    {
        using var game = Host.Start();
        var controls = game.Menu.Controls;
        Assert.Equal(new[] { 2, 6, 2, 1 }, new[] { "toggle", "slider", "colour", "preview" }
            .Select(kind => controls.Count(c => c.StartsWith(kind + " "))));
        foreach (var range in new[] { "reticle.rotation: Rotation -180..180", "reticle.scale: Crosshair scale 0.5..3",
            "reticle.opacity: Crosshair opacity 0.05..1", "ring.opacity: Circle opacity 0..1",
            "ring.thickness: Circle thickness 0.01..1", "ring.scale: Circle size 1..4" })
            Assert.Contains("slider " + range, controls);

        game.Do("set aim.hold true", "set reticle.rotation 200", "set reticle.crosshair-colour 0,1,0.5");
        var config = File.ReadAllLines(Host.ConfigFile);
        foreach (var line in new[] { "HoldToAim = true", "Rotation = 180", "CrosshairRed = 0", "CrosshairGreen = 1", "CrosshairBlue = 0.5" })
            Assert.Contains(line, config);
        // Draw 5 is the first crosshair rect after the five outline rects. Its alpha keeps the
        // default 0.95, and m00 = cos 180° = -1.
        game.Do("press <Mouse>/middleButton", "frame 4");
        Assert.Equal(new Color(0f, 1f, 0.5f, 0.95f), GUI.draws[5].Color);
        Assert.Equal(-1f, GUI.draws[5].Matrix.m00, 3);   // turned by 180 degrees
    }

    [Fact]
    public void PreviewRendersTheSettingsFittedAndOnlyAgainWhenOneChanges()
    {
        using var game = Host.Start();
        var preview = game.Menu.Preview("reticle.preview");
        Assert.Same(preview, game.Menu.Preview("reticle.preview"));
        Assert.Equal(160, preview.width);
        // The centre takes the crosshair colour at full coverage; the ring's band is clear inside.
        Assert.Equal(new Color32(255, 219, 140, 242), Pixel(preview, 0, 0));
        Assert.Equal(0, Pixel(preview, 10, 10).a);

        game.Run("set ring.thickness 1");
        var disc = game.Menu.Preview("reticle.preview");
        Assert.NotSame(preview, disc);
        // A thickness of 1 fills the ring into a disc, so the pixel that was clear now has alpha
        // 153.
        Assert.Equal(153, Pixel(disc, 10, 10).a);

        game.Run("set ring.opacity 0");
        var crosshair = game.Menu.Preview("reticle.preview");
        // Ring opacity 0 clears the disc, while the centre keeps the crosshair's alpha of 242.
        Assert.Equal(0, Pixel(crosshair, 10, 10).a);
        Assert.Equal(242, Pixel(crosshair, 0, 0).a);

        // At the largest crosshair and circle sizes something is still drawn, yet the outermost
        // row and column on each side stay clear, so the drawing fits inside the 160 square.
        game.Do("set ring.opacity 1", "set reticle.scale 3", "set ring.scale 4");
        var large = game.Menu.Preview("reticle.preview").GetPixels32();
        Assert.Contains(large, p => p.a > 0);
        for (int i = 0; i < 160; i++)
            Assert.All(new[] { large[i], large[159 * 160 + i], large[i * 160], large[i * 160 + 159] }, p => Assert.Equal(0, p.a));
    }

    // The pixel dx, dy from the preview's centre.
    static Color32 Pixel(Texture2D texture, int dx, int dy) =>
        texture.GetPixels32()[(texture.height / 2 + dy) * texture.width + texture.width / 2 + dx];
}
