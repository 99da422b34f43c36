/*
 * Tests the rest of the player scene. Every test gets a new scene from the PlayerScene
 * constructor, with Player and Motor already looked up. The tests drive input and time through
 * Host, then read state back from debug-label text, rigidbody velocities, the motor, statics and
 * global settings. The explosion tests step exactly 0.02 s after ExplodeAt, so each measured
 * velocity reflects a single physics step.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The rest of the player scene (jobs 20 to 26).</summary>
public class PlayerSceneTests : PlayerScene
{
    [Fact]
    public void MovementDebuggerShowsTheMovement()
    {
        Host.KeyDown(KeyCode.W);
        Host.Run(0.5f);
        // Half a second of W is enough to reach the 5 m/s walking speed the labels report.
        Assert.NotNull(Control("Grounded: True", "label"));
        Assert.NotNull(Control("Horizontal Speed: 5.00 m/s", "label"));
        Assert.NotNull(Control("Move Input: (0.00, 1.00)", "label"));
    }

    [Fact]
    public void ContactDebuggerListsTheBodyTouchingThePlayer()
    {
        Host.Run(0.1f);
        Assert.NotNull(Control("No Rigidbody contacts.", "label"));
        // Gives Crate 3 a known friction value so the contact label has an exact value to match.
        Find("Crate 3").GetComponent<Collider>().sharedMaterial = new PhysicsMaterial { dynamicFriction = 0.3f };
        Put(new Vector3(1f, 1f, -3f));   // against the crate
        Host.Run(0.1f);
        Assert.NotNull(Control("OBJECT: Crate 3", "label"));
        Assert.NotNull(Control("Mass: 1.0 kg", "label"));
        Assert.NotNull(Control("Dynamic Friction: 0.3", "label"));
        Assert.Null(Control("No Rigidbody contacts.", "label"));
    }

    [Fact]
    public void ExplosionPushesNearBodiesHarderAndNotBeyondItsRadius()
    {
        Host.Run(0.1f);
        Find("Explosions").GetComponent<ExplotionHandler>().ExplodeAt(new Vector3(-4f, 0.5f, -4f), ExplosionType.Bullet);
        Host.Step(0.02f);
        // The x velocity of crates 1 to 4, taken after the single step.
        float[] speeds = Enumerable.Range(1, 4).Select(i => Find("Crate " + i).GetComponent<Rigidbody>().linearVelocity.x).ToArray();
        Assert.InRange(speeds[0], 26f, 28f);   // 1 m away: (5/6)² × 2000 N for a step
        Assert.InRange(speeds[1], 9f, 10f);    // 3 m: a quarter of the strength
        Assert.InRange(speeds[2], 0.5f, 1.2f); // 5 m
        Assert.Equal(0f, speeds[3]);           // 7 m, beyond the 6 m radius
        Assert.Equal(0f, Motor.HorizontalSpeed); // the player is 5.7 m away, beyond its 5 m
    }

    [Theory]
    [InlineData(-2f, 0f, 0f, 0f, 12f, 0f)]    // near band: the full 12 m/s
    [InlineData(-6f, 0f, 0f, 0f, 0f, 0f)]     // beyond the radius
    [InlineData(-2f, 0f, 10f, 0f, 14.6f, 0f)] // capped at 15 m/s across
    [InlineData(0f, -2f, 0f, 8f, 0f, 14.8f)]  // capped at 15 m/s up
    public void ExplosionPushesThePlayerByBandsCapped(float dx, float dy, float vx, float vy, float expectX, float expectY)
    {
        Host.Run(0.1f);
        // Places the player at height 10 with the row's starting velocity, so that the caps can be
        // checked against a body that is already moving.
        Put(new Vector3(0f, 10f, 0f), new Vector3(vx, vy, 0f));
        // A negative dx or dy puts the blast left of or below the camera root, so the push is
        // along +x or +y.
        var center = Find("CameraRoot").transform.position + new Vector3(dx, dy, 0f);
        Find("Explosions").GetComponent<ExplotionHandler>().ExplodeAt(center, ExplosionType.Bullet);
        Host.Step(0.02f);
        Assert.Equal(expectX, Motor.Velocity.x, 0.3f);
        // The vertical velocity is only asserted in the row where the blast is below the player.
        if (dy != 0f) Assert.Equal(expectY, Motor.Velocity.y, 0.3f);
    }

    [Fact]
    public void EnemyChasesThePlayer()
    {
        var enemy = Find("Enemy").GetComponent<Rigidbody>();
        // Waits up to 4 s for the contact debugger to list the Enemy.
        Assert.True(RunUntil(() => Control("OBJECT: Enemy", "label") != null, 4f));   // caught up with the player
        // 100 steps of 0.02 s make 2 s, and the player must be grounded at every step.
        for (int i = 0; i < 100; i++)
        {
            Host.Step(0.02f);
            Assert.True(Motor.IsGrounded);   // pushed along the ground, not off it
        }
        Put(new Vector3(30f, 1f, 15f));
        Host.Run(1f);
        // After the player is moved to x = 30, the enemy's x velocity must exceed 2 m/s.
        Assert.True(enemy.linearVelocity.x > 2f);   // turned after the player
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void CheatsTurnTheAbilitiesOnAndLPutsThePlayerAtTheWinPoint(bool cheats)
    {
        Player.GetComponent<AutoWin_Debug>().EnableCheats = cheats;
        // One step is enough for EnableCheats to reach the static PlayerAbilities flags.
        Host.Step(Dt);
        Assert.Equal(cheats, PlayerAbilities.dash);
        Assert.Equal(cheats, PlayerAbilities.wallJump);
        Host.Press(KeyCode.L);
        Host.Run(0.1f);
        // With cheats, L moves the player to z = 35; without them the player stays at z = 0.
        Assert.Equal(cheats ? 35f : 0f, Player.transform.position.z, 0.1f);
    }

    [Fact]
    public void CameraKeepsItsOffsetFromThePlayer()
    {
        Host.KeyDown(KeyCode.W);
        Host.Run(0.5f);
        Assert.True(Player.transform.position.z > 1f);
        // Exact offset: 3 m up and 7 m behind the player.
        Assert.Equal(Player.transform.position + new Vector3(0f, 3f, -7f), Find("Main Camera").transform.position);
    }

    [Fact]
    public void DestroyRemovesItsObjectAfterASecond()
    {
        var smoke = Find("Smoke");
        // 0.9 s and then a further 0.15 s straddle the 1 s lifetime; Unity's == null is true once
        // the object has been destroyed.
        Host.Run(0.9f);
        Assert.False(smoke == null);
        Host.Run(0.15f);
        Assert.True(smoke == null);
    }

    [Fact]
    public void FpsLimiterSetsTheFrameRateAndVsync()
    {
        var settings = Find("Settings");
        // The settings handlers take their values as strings, and setting a frame-rate cap leaves
        // vsync at 0.
        settings.SendMessage("ChangeMaxFPS", "30");
        Assert.Equal(30, Application.targetFrameRate);
        Assert.Equal(0, QualitySettings.vSyncCount);
        settings.SendMessage("ChangeVsync", "true");
        Assert.Equal(1, QualitySettings.vSyncCount);
        settings.SendMessage("ChangeVsync", "false");
        Assert.Equal(0, QualitySettings.vSyncCount);
    }
}
