/*
 * Checks what a start does to the config file and the scene: the defaults written on a first
 * start, a one-time move of old values, and a disabled start that leaves the game unpatched.
 */
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Tests;

// The host adds the plug-in.
public class StartTests
{
    [Fact]
    public void FirstStartWritesEveryDefaultAttachesTheDriverAndPatches()
    {
        using var game = Host.Start();
        var config = File.ReadAllLines(Host.ConfigFile);
        // Every setting line contains " = ", so 25 such lines means each default was written; the
        // "##" line is a description.
        Assert.Equal(25, config.Count(line => line.Contains(" = ")));
        Assert.Contains("Binding = <Mouse>/middleButton", config);
        Assert.Contains("MouseSensitivity = 0.25", config);
        Assert.Contains("RingThickness = 0.1", config);
        Assert.Contains("## Crosshair rotation in degrees.", config);
        Assert.NotNull(GameObject.Find("FATE.AimDriver"));
        // Patched: the held click goes through the game's click handler and no longer walks.
        game.Do("press <Mouse>/leftButton", "frame");
        Assert.Equal(Vector3.zero, game.Player.MoveDestination);
    }

    [Fact]
    public void OldKeyAndPixelThicknessMoveOnceOnly()
    {
        // The empty using block only starts and stops the plug-in, which replaces the old values
        // and records two Migrated flags.
        using (Host.Start("[Aiming]\nBinding = <Keyboard>/leftAlt\n[Reticle]\nRingThickness = 2\n")) { }
        var config = File.ReadAllText(Host.ConfigFile);
        foreach (var line in new[] { "Binding = <Mouse>/middleButton", "RingThickness = 0.1", "BindingMigrated = true", "RingThicknessMigrated = true" })
            Assert.Contains(line, config);

        // The user picks the old key again: the second start leaves it alone, and it aims.
        File.WriteAllText(Host.ConfigFile, config.Replace("<Mouse>/middleButton", "<Keyboard>/leftAlt"));
        // Starting again on the same folder, with the flags set, keeps the user's leftAlt; a press
        // then confines the cursor, which shows that aiming began.
        using var game = new Game(Path.GetDirectoryName(Host.ConfigFile));
        Assert.Contains("Binding = <Keyboard>/leftAlt", File.ReadAllText(Host.ConfigFile));
        game.Do("press <Keyboard>/leftAlt", "frame");
        Assert.Equal(CursorLockMode.Confined, Cursor.lockState);
    }

    [Fact]
    public void DisabledBindsCreatesAndPatchesNothing()
    {
        // With Enabled false, no aiming setting such as HoldToAim is written and no driver exists.
        // A left press still walks because the click is not patched.
        using var game = Host.Start("[Aiming]\nEnabled = false\n");
        Assert.DoesNotContain("HoldToAim", File.ReadAllText(Host.ConfigFile));
        Assert.Null(GameObject.Find("FATE.AimDriver"));
        game.Do("press <Mouse>/leftButton", "frame", "press <Mouse>/middleButton", "frame");
        Assert.NotEqual(Vector3.zero, game.Player.MoveDestination);
        Assert.Null(game.Reticle);
    }
}
