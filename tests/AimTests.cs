/*
 * Drives the plug-in through Host.Start and scripted commands, then checks the cursor state, the
 * turn yaw, the reticle and the GUI draws. Aiming counts as on when the cursor manager's state is
 * Hidden. Moves are pixel deltas: at the default sensitivity of 0.25, a sideways move of 100 turns
 * the yaw by 25 degrees.
 */
using System;
using System.IO;
using System.Linq;
using Cleverous.Prodigy.Input;
using Cleverous.VaultInventory;
using Example;
using Tableflip;
using UnityEngine;
using Xunit;
using ZombieGhost.Rebind;

namespace Tests;

// The aim key, mouse look, the reticle, diagnostics and quit.
public class AimTests
{
    static bool Aiming(Game game) => game.Cursors.CurrentCursor == CursorManager.CursorState.Hidden;

    [Fact]
    public void ToggleAndHoldStartAndStopAiming()
    {
        using (var game = Host.Start())
        {
            game.Aim();
            Assert.True(Aiming(game));
            Assert.False(Cursor.visible);
            Assert.Equal(CursorLockMode.Confined, Cursor.lockState);
            Assert.False(game.Cursors.VirtualCursor.gameObject.activeSelf);

            // Moving up 100 lifts the reticle by 60. Ending aiming with the middle button puts the
            // virtual cursor back at the reticle: 540 + 60 = 600, in the centre column at 960.
            game.Do("move 0 100", "frame", "press <Mouse>/middleButton", "frame");
            Assert.Equal(CursorManager.CursorState.Normal, game.Cursors.CurrentCursor);
            Assert.True(game.Cursors.VirtualCursor.gameObject.activeSelf);
            Assert.Equal(new Vector3(960f, 600f, 0f), game.Cursors.VirtualCursor.position);
        }
        // With HoldToAim, releasing the button ends aiming on the next frame, with no second press
        // needed.
        using (var game = Host.Start("[Aiming]\nHoldToAim = true\n"))
        {
            game.Do("press <Mouse>/middleButton", "frame 2");
            Assert.True(Aiming(game));
            game.Do("release <Mouse>/middleButton", "frame");
            Assert.False(Aiming(game));
        }
    }

    [Fact]
    public void EachBlockKeepsAimingOffAndDropsThePress()
    {
        // Each entry raises or lowers one condition that aiming must yield to: the two mod menus,
        // the game's UI menus, the gamepad, a dragged item, death and the spell wheel.
        var blocks = new Action<Game, bool>[]
        {
            (game, on) => RebindApi.IsInputBlocked = on,
            (game, on) => game.Run(on ? "modmenu on" : "modmenu off"),
            (game, on) => InputBlocker.AnyBlockingUiMenuIsOpen = on,
            (game, on) => game.Run(on ? "gamepad on" : "gamepad off"),
            (game, on) => InventoryUI.IsDraggingItem = on,
            (game, on) => game.Player.MyVitals.IsDead = on,
            (game, on) => game.Broker.HoldingSpellWheel = on,
        };
        foreach (var block in blocks)
        {
            using var game = Host.Start();
            block(game, true);
            game.Aim();
            Assert.False(Aiming(game));
            // Lifting the block and running two frames checks that the earlier press was dropped
            // rather than kept until the block ended.
            block(game, false);
            game.Do("frame 2");
            Assert.False(Aiming(game));
        }
    }

    [Fact]
    public void FocusLossSceneLoadShowRequestAndDisablingEndAiming()
    {
        // Focus loss, a scene load, a request to show the menu and turning Enabled off must each
        // end aiming and clear the reticle within one frame.
        var ends = new Action<Game>[]
        {
            game => game.Run("focus off"),
            game => game.Run("scene"),
            game => game.Run("menu on"),
            game => game.Set("Aiming", "Enabled", false),
        };
        foreach (var end in ends)
        {
            using var game = Host.Start();
            game.Aim();
            end(game);
            game.Do("frame");
            Assert.False(Aiming(game));
            Assert.Null(game.Reticle);
        }
    }

    [Fact]
    public void MouseTurnsTheYawAndLiftsTheReticle()
    {
        using var game = Host.Start();
        // Only one frame follows the press, so the first move lands inside the settle frames and
        // is ignored.
        game.Do("press <Mouse>/middleButton", "frame", "move 100 0", "frame");
        Assert.Equal(0f, game.TurnYaw);   // still settling
        game.Do("frame", "move 100 0", "frame");
        Assert.Equal(25f, game.TurnYaw, 3);
        // At 0.25 per pixel, 700 pixels add 175 degrees: 25 + 175 = 200, which wraps to -160.
        game.Do("move 700 0", "frame");
        Assert.Equal(-160f, game.TurnYaw, 3);
        game.Do("move 1000 0", "frame");   // over half the screen: a jump, not a move
        Assert.Equal(-160f, game.TurnYaw, 3);

        // Vertical moves shift the reticle by 0.6 per pixel here, so 50 gives 30 above the centre
        // at 540. A move down stops at the centre, and upward travel stops at 46 percent of the
        // 1080 height above it.
        game.Do("move 0 50", "frame");
        Assert.Equal(570f, game.Reticle.Value.y, 2);
        game.Do("move 0 -100", "frame");
        Assert.Equal(540f, game.Reticle.Value.y, 2);
        game.Do("move 0 500", "frame", "move 0 500", "frame");
        Assert.Equal(540f + 1080f * 0.46f, game.Reticle.Value.y, 2);

        // Inverted, an upward move of 100 lowers the reticle by the same 60.
        game.Set("Aiming", "InvertVertical", true);
        game.Do("move 0 100", "frame");
        Assert.Equal(540f + 1080f * 0.46f - 60f, game.Reticle.Value.y, 2);
    }

    [Fact]
    public void RepaintDrawsOutlineCrosshairAndRingAtTheReticle()
    {
        using var game = Host.Start();
        game.Aim();
        game.Do("move 0 50", "frame");
        // Drawn on Repaint only: the Layout pass adds nothing.
        var draws = GUI.draws;
        Assert.Equal(11, draws.Count);
        Assert.All(draws.Take(5), d => Assert.Equal(new Color(0f, 0f, 0f, 0.6f), d.Color));
        Assert.All(draws.Skip(5).Take(5), d => Assert.Equal(new Color(1f, 0.86f, 0.55f, 0.95f), d.Color));
        var ring = draws[10];
        Assert.Equal(128, ring.Texture.width);
        // GUI rects count y from the top, so a reticle at 570 from the bottom is centred at 1080 -
        // 570 = 510.
        Assert.Equal(new Vector2(960f, 1080f - 570f), ring.Rect.center);
        // The expected width works out to 2 × (12 × 1.6 + 1) = 40.4.
        Assert.Equal(2f * (12f * 1.6f + 1f), ring.Rect.width, 3);

        // At zero ring opacity the ring draw is skipped, leaving only the ten crosshair rects.
        game.Set("Reticle", "RingOpacity", 0f);
        game.Do("frame");
        Assert.Equal(10, GUI.draws.Count);
    }

    [Fact]
    public void DiagnosticsLogEachPressAndAStateLineAtMostEveryTwoSeconds()
    {
        var log = new StringWriter();
        // Console output is pointed at a StringWriter to catch the log lines; the finally block
        // restores standard output for later tests.
        Console.SetOut(log);
        try
        {
            using var game = Host.Start();
            // Over 301 frames the state line appears three times and the press line once; with
            // Diagnostics off, the same run adds neither.
            game.Do("frame 300", "press <Mouse>/middleButton", "frame");
            Assert.Equal(3, Lines(log, "aim state:"));
            Assert.Equal(1, Lines(log, "aim key pressed:"));
            game.Set("Aiming", "Diagnostics", false);
            game.Do("frame 300", "press <Mouse>/middleButton", "frame");
            Assert.Equal(3, Lines(log, "aim state:"));
            Assert.Equal(1, Lines(log, "aim key pressed:"));
        }
        finally
        {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        }
    }

    /// <summary>
    /// Matches the text right after a closing bracket, so only messages that begin with start are
    /// counted.
    /// </summary>
    static int Lines(StringWriter log, string start) =>
        log.ToString().Split('\n').Count(line => line.Contains("] " + start));

    [Fact]
    public void QuitUnpatchesHandsTheCursorBackAndFramesDoNothing()
    {
        using var game = Host.Start();
        game.Aim();
        // After quit the cursor is handed back, the driver object and its Rebind actions are gone,
        // and a left press walks to the game's own aim point again.
        game.Run("quit");
        Assert.Equal(CursorManager.CursorState.Normal, game.Cursors.CurrentCursor);
        Assert.Null(GameObject.Find("FATE.AimDriver"));
        Assert.Empty(RebindApi.Registered);
        game.Do("move 0 -100", "press <Mouse>/leftButton", "frame");
        Assert.Null(game.Reticle);
        Assert.Equal(game.Broker.GetMouseLocation(), game.Player.MoveDestination);
    }
}
