/*
 * Checks where the broker puts the mouse location, how the minimap icons turn, and when clicks
 * walk, attack or interact. The reticle's offset from the screen centre decides which ground
 * point, enemy or usable object is aimed at. Separate turns on the separate action buttons, with F
 * for attack.
 */
using UnityEngine;
using Xunit;

namespace Tests;

// The aim point, the minimap, the click-to-walk gate and the separate action buttons.
public class GameTests
{
    const string Separate = "[Aiming]\nSeparateActionButtons = true\nAttackBinding = <Keyboard>/f\n";

    [Fact]
    public void AimPointIsTheGroundUnderTheReticle()
    {
        using var game = Host.Start();
        game.Do("frame");
        Assert.True(game.Broker.GetMouseLocation().z < -4f);   // the game's own: under the pointer, at the corner
        game.Aim();
        Assert.Equal(0f, game.Broker.GetMouseLocation().z, 2);   // the centre looks at the player
        game.Do("move 0 115", "frame");
        // Moving up 115 puts the reticle 69 above the centre, which meets the ground about one
        // unit ahead.
        Assert.Equal(1f, game.Broker.GetMouseLocation().z, 1);
        // With no navigation layers the ground raycast misses, and the aim point becomes the point
        // 100 units along the ray from the camera at (0, 8, -6).
        game.Broker.NavigationLayers = 0;
        var camera = new Vector3(0f, 8f, -6f);
        Assert.Equal(100f, Vector3.Distance(camera, game.Broker.GetMouseLocation()), 3);
    }

    [Fact]
    public void MinimapCameraIconTurnsWithTheAimYawOthersWithTheCamera()
    {
        using var game = Host.Start();
        var other = GameObject.Find("MiniMap.PlayerIcon").transform;
        game.Aim();
        // A move of 100 to the left turns the yaw by -25, which reads back as 335 in the 0..360
        // range that eulerAngles gives.
        game.Do("move -100 0", "frame", "frame");
        Assert.Equal(335f, game.CameraIcon.transform.eulerAngles.y, 2);
        Assert.Equal(335f, other.eulerAngles.y, 2);
        // Ending aiming puts the camera icon back to a heading of 0.
        game.Do("press <Mouse>/middleButton", "frame");
        Assert.Equal(0f, game.CameraIcon.transform.eulerAngles.y, 2);
    }

    [Fact]
    public void HeldClickWalksOnlyWithClickToWalk()
    {
        using (var game = Host.Start())
        {
            // Without ClickToWalk, a held left press leaves the destination at zero, yet the
            // broker still passes on a destination that is set directly.
            game.Do("press <Mouse>/leftButton", "frame 2");
            Assert.Equal(Vector3.zero, game.Player.MoveDestination);
            game.Aim();
            game.Do("move 0 60", "frame");
            Assert.Equal(Vector3.zero, game.Player.MoveDestination);
            game.Broker.SetMoveDestination(new Vector3(3f, 0f, 3f));
            Assert.Equal(new Vector3(3f, 0f, 3f), game.Player.MoveDestination);
        }
        // With ClickToWalk on, the press walks to the current aim point.
        using (var game = Host.Start("[Controls]\nClickToWalk = true\n"))
        {
            game.Do("press <Mouse>/leftButton", "frame");
            Assert.Equal(game.Broker.GetMouseLocation(), game.Player.MoveDestination);
        }
    }

    [Fact]
    public void AttackButtonAttacksTheTargetUnderTheReticleInRange()
    {
        using var game = Host.Start(Separate);
        game.Aim();
        // A move of 265 puts the reticle over the enemy; the left click on its own starts no
        // attack.
        game.Do("move 0 265", "press <Mouse>/leftButton", "frame 2", "release <Mouse>/leftButton");
        Assert.Equal(0, game.Player.Attacks);   // the click alone starts no attack
        // The enemy is between 2 and 3 units away. At range 2 the player neither attacks nor
        // targets it; at range 3 it does both and turns to face the enemy.
        game.Player.AttackRange = 2f;
        game.Do("press <Keyboard>/f", "frame", "release <Keyboard>/f");
        Assert.Equal(0, game.Player.Attacks);
        Assert.Null(game.Player.Target);
        game.Player.AttackRange = 3f;
        game.Do("press <Keyboard>/f", "frame");
        Assert.Equal(1, game.Player.Attacks);
        Assert.Same(game.Enemy, game.Player.Target);
        Assert.True(game.Player.AttackSelected);
        Assert.Equal(game.Enemy.transform.position, game.Player.LookDestination);
    }

    [Fact]
    public void InteractButtonUsesTheHoveredObjectOnlyWhenUsableAndInRange()
    {
        using var game = Host.Start(Separate);
        game.Aim();
        // Interact uses E, which Separate does not set. Being out of range and being unusable both
        // fail before the third press uses the object once.
        game.Do("move 0 115", "press <Mouse>/leftButton", "frame", "release <Mouse>/leftButton");
        Assert.Equal(0, game.Usable.Uses);   // a left press never also uses it
        game.Usable.InteractRange = 1f;
        game.Do("press <Keyboard>/e", "frame", "release <Keyboard>/e");
        game.Usable.InteractRange = 2f;
        game.Usable.CanInteract = false;
        game.Do("press <Keyboard>/e", "frame", "release <Keyboard>/e");
        Assert.Equal(0, game.Usable.Uses);
        game.Usable.CanInteract = true;
        game.Do("press <Keyboard>/e", "frame");
        Assert.Equal(1, game.Usable.Uses);
    }
}
