using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using State = PlayerMovementState.MovementState;

/// <summary>The player scene as Scenes.Player builds it, with the player's parts at hand.</summary>
public abstract class PlayerScene : SceneTest
{
    protected readonly GameObject Player;
    protected readonly PlayerMotor Motor;

    protected PlayerScene()
    {
        Scenes.Player();
        Player = Find("Player");
        Motor = Player.GetComponent<PlayerMotor>();
    }

    /// <summary>
    /// Only the first object with the name is returned; First throws when none has it.
    /// </summary>
    protected static GameObject Find(string name) => Object.FindObjectsByType<Transform>().First(t => t.name == name).gameObject;

    protected void Put(Vector3 position, Vector3 velocity = default)
    {
        Player.transform.position = position;
        // Velocity is set with the position, zero by default, so each test starts from a known
        // motion.
        Player.GetComponent<Rigidbody>().linearVelocity = velocity;
    }

    protected static void Hold(KeyCode key, float seconds)
    {
        Host.KeyDown(key);
        Host.Run(seconds);
        Host.KeyUp(key);
    }
}

/// <summary>Walking, jumping, walls and the dash (jobs 17 to 19); the enemy is taken out, the abilities start off.</summary>
public class PlayerTests : PlayerScene
{
    public PlayerTests()
    {
        // DestroyImmediate removes the enemy before the settling run; Destroy would wait until the
        // end of the frame.
        Object.DestroyImmediate(Find("Enemy"));
        Host.Run(0.1f);
        // The abilities are static and the scene's cheat setting can turn them on, so they are
        // reset after the settling run.
        PlayerAbilities.dash = PlayerAbilities.wallJump = false;
    }

    float Speed => Motor.HorizontalSpeed;

    /// <summary>The states the player goes through in the given time, the one it starts in first.</summary>
    List<State> States(float seconds)
    {
        var state = Player.GetComponent<PlayerMovementState>();
        var seen = new List<State> { state.CurrentState };
        // Sampled once per Dt step, so a state that comes and goes within one step is not seen.
        for (float t = 0f; t < seconds; t += Dt)
        {
            Host.Step(Dt);
            // Only changes are added, so a state appears once per stretch it lasts.
            if (state.CurrentState != seen[^1]) seen.Add(state.CurrentState);
        }
        return seen;
    }

    [Fact]
    public void WalksSprintsBrakesAndTurnsWithTheMouse()
    {
        Host.KeyDown(KeyCode.W);
        Host.Run(0.5f);
        Assert.True(Motor.IsGrounded);
        Assert.Equal(5f, Motor.Velocity.z, 2);
        Host.KeyDown(KeyCode.LeftShift);
        Host.Run(0.3f);
        Assert.Equal(8f, Motor.Velocity.z, 2);
        Host.KeyUp(KeyCode.LeftShift);
        Host.KeyUp(KeyCode.W);
        Host.Run(0.3f);
        Assert.Equal(0f, Speed, 2);

        // 450 px of mouse movement turns 90°, i.e. 0.2° per pixel.
        Host.MoveMouse(450f, 0f);   // 90° to the right
        Hold(KeyCode.W, 0.5f);
        Assert.Equal(90f, Player.GetComponent<PlayerLook>().Yaw, 1);
        Assert.Equal(5f, Motor.Velocity.x, 1);
        Assert.Equal(0f, Motor.Velocity.z, 1);
    }

    [Fact]
    public void JumpsWithWeakAirControlAndLands()
    {
        Host.Press(KeyCode.Space);
        Assert.True(RunUntil(() => !Motor.IsGrounded, 0.2f));
        Hold(KeyCode.W, 0.3f);
        Assert.InRange(Speed, 2f, 2.8f);   // air acceleration 8 m/s², not the ground's 30
        float top = 0f;
        Assert.True(RunUntil(() => { top = Mathf.Max(top, Player.transform.position.y); return Motor.IsGrounded; }, 2f));
        Assert.InRange(top, 2.8f, 3.2f);   // jump height 2 m
    }

    [Theory]
    [InlineData(0.04f, true)]
    [InlineData(0.2f, false)]
    public void CoyoteTimeJumpsJustAfterTheEdge(float late, bool jumps)
    {
        // Starts near the edge at z 38.5 and walks off it.
        Put(new Vector3(0f, 1f, 38.5f));
        Host.KeyDown(KeyCode.W);
        Assert.True(RunUntil(() => !Motor.IsGrounded));
        Host.Run(late);
        Host.Press(KeyCode.Space);
        Host.Run(0.1f);
        // A jump shows as more than 3 m/s upward: 0.04 s after leaving the edge still jumps, 0.2 s
        // does not.
        Assert.Equal(jumps, Motor.VerticalVelocity > 3f);
    }

    [Theory]
    [InlineData(3f, 1.4f, 6.3f)]    // pressed just before landing: jumps on landing
    [InlineData(3f, 2.6f, 0f)]      // pressed too early: the buffer has run out
    [InlineData(4f, 1.3f, 6.9f)]    // pressed in the frame before landing: still jumps
    [InlineData(10f, 1.6f, 11.4f)]  // landing fast: the pound jump goes higher
    public void JumpBufferAndPoundJump(float dropFrom, float pressBelow, float jumpSpeed)
    {
        Put(new Vector3(0f, dropFrom, 0f));
        // Space is pressed once while still falling, below the given height.
        Assert.True(RunUntil(() => Player.transform.position.y < pressBelow));
        Host.Press(KeyCode.Space);
        float up = 0f;
        // Over 30 steps the highest upward speed is kept, so the jump's start is caught whenever
        // it lands.
        for (int i = 0; i < 30; i++)
        {
            Host.Step(Dt);
            up = Mathf.Max(up, Motor.VerticalVelocity);
        }
        Assert.Equal(jumpSpeed, up, 0.3f);
    }

    [Theory]
    [InlineData(20f, 1.0f)]   // below the slide angle: the ground's deceleration, 40 m/s²
    [InlineData(40f, 3.0f)]   // slopeDeceleration[1], 20 m/s²
    public void StandsStillOnTheSlopeAndBrakesDownhillPerSlopeDeceleration(float angle, float speedAfterBraking)
    {
        var slope = Find("Slope").transform;
        slope.rotation = Quaternion.Euler(-angle, 0f, 0f);
        Put(slope.TransformPoint(new Vector3(0f, 0.5f, 0.3f)) + slope.up * 0.55f + Vector3.up * 0.5f);
        // Fixed 0.02 s steps.
        Host.Run(0.3f, 0.02f);
        var settled = Player.transform.position;
        Host.Run(0.5f, 0.02f);
        Assert.True(Motor.IsGrounded);
        Assert.Equal(angle, Motor.GroundAngle, 0.5f);
        // Standing on the slope, the player drifts less than 1 cm in 0.5 s.
        Assert.True((Player.transform.position - settled).magnitude < 0.01f);

        Hold(KeyCode.S, 0.6f);   // walks backwards, downhill
        Assert.Equal(5f, Motor.Speed, 0.05f);
        Host.Run(0.12f, 0.02f);   // the first step still has the input
        Assert.Equal(speedAfterBraking, Motor.Speed, 0.05f);
    }

    [Fact]
    public void WallSlowsTheFallWhileTheHoldTimeLasts()
    {
        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.transform.position = new Vector3(20f, 30f, 0f);
        wall.transform.localScale = new Vector3(1f, 60f, 10f);
        // The wall spans x 19.5 to 20.5 and y 0 to 60; the player starts beside its face, high
        // enough to still be falling when the hold ends.
        Put(new Vector3(19f, 55f, 0f));
        Host.Run(1f);
        Assert.True(Motor.IsAgainstWall);
        Assert.InRange(Motor.VerticalVelocity, -3.3f, -3f);   // wallFallSpeed 3 m/s
        // 1 s + 2.5 s = 3.5 s, past the 3 s hold.
        Host.Run(2.5f);                                       // the hold time (3 s) is up
        Assert.True(Motor.IsAgainstWall);
        Assert.True(Motor.VerticalVelocity < -6f);
    }

    /// <summary>Falls along the left wall, presses Space; returns the speed away from the wall.</summary>
    float WallJump()
    {
        Put(new Vector3(-7f, 5f, 0f));
        Host.Run(0.2f);
        Assert.True(Motor.IsAgainstWall && !Motor.IsGrounded);
        Host.Press(KeyCode.Space);
        Host.Run(0.1f);
        return Motor.Velocity.x;
    }

    [Fact]
    public void WallJumpNeedsTheAbilityCoolsDownUntilLandingAndFreezesAirControl()
    {
        // Without the ability there is no push away from the wall.
        Assert.True(WallJump() < 0.1f);
        Assert.True(RunUntil(() => Motor.IsGrounded));
        PlayerAbilities.wallJump = true;
        Host.KeyDown(KeyCode.A);   // towards the wall
        Assert.True(WallJump() > 4f);
        Assert.True(Motor.VerticalVelocity > 5f);
        Host.Run(0.25f);
        Assert.True(Motor.Velocity.x > 6f);   // the freeze: 2 m/s² back towards the wall, not 8
        Host.KeyUp(KeyCode.A);

        Assert.True(WallJump() < 0.1f);       // cooling down
        Assert.True(RunUntil(() => Motor.IsGrounded));
        Assert.True(WallJump() > 4f);         // landing ended the cooldown
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DashNeedsTheAbility(bool ability)
    {
        PlayerAbilities.dash = ability;
        Host.Press(KeyCode.LeftControl);
        Host.Run(0.05f);
        // A dash moves 20 m/s forward.
        Assert.Equal(ability ? 20f : 0f, Motor.Velocity.z, 0.1f);
        var states = States(0.3f);
        Assert.Equal(ability ? new[] { State.Dash, State.Normal } : new[] { State.Normal }, states);
    }

    [Theory]
    [InlineData(true)]    // in the air
    [InlineData(false)]   // on the ground: the bonk throws the player up
    public void DashIntoAWallBonksUntilLanding(bool jumped)
    {
        PlayerAbilities.dash = true;
        Put(new Vector3(-5f, 1f, 0f));
        // −450 px turns 90° to the left.
        Host.MoveMouse(-450f, 0f);   // faces the left wall
        Host.Run(0.1f);
        if (jumped)
        {
            Host.Press(KeyCode.Space);
            Assert.True(RunUntil(() => Player.transform.position.y > 2f));
        }
        Host.Press(KeyCode.LeftControl);
        Assert.Equal(new[] { State.Normal, State.Dash, State.Paralized, State.Normal }, States(2f));
        Assert.True(Motor.IsGrounded);
        // The bonk leaves the player no further left than x −7.1.
        Assert.True(Player.transform.position.x > -7.1f);
        Hold(KeyCode.D, 0.5f);   // walks again, along the wall
        Assert.Equal(5f, Motor.Velocity.z, 0.1f);
    }
}
