/*
 * Shows the PlayerMotor's movement, ground, jump, input and position readings in an on-screen
 * panel for debugging. Each OnGUI call reads the motor's properties directly, so most values are
 * whatever the last physics step left. The timers and target speed come from NormalMovement
 * through the motor. Nothing is written back.
 */
using UnityEngine;

public class PlayerMovementDebugger : MonoBehaviour
{
    [SerializeField] private PlayerMotor playerMotor;

    private void Awake()
    {
        // Falls back to a PlayerMotor on the same GameObject; without one, OnGUI draws nothing.
        if (playerMotor == null)
            playerMotor = GetComponent<PlayerMotor>();
    }

    private void OnGUI()
    {
        if (playerMotor == null)
            return;

        GUILayout.BeginArea(
            new Rect(10, 10, 500, 650),
            GUI.skin.box
        );

        GUILayout.Label(
            "PLAYER MOVEMENT DEBUGGER"
        );

        GUILayout.Space(5);

        GUILayout.Label(
            "MOVEMENT"
        );

        GUILayout.Label(
            "Speed: " +
            playerMotor.Speed.ToString("F2") +
            " m/s"
        );

        GUILayout.Label(
            "Horizontal Speed: " +
            playerMotor.HorizontalSpeed.ToString("F2") +
            " m/s"
        );

        GUILayout.Label(
            "Velocity: " +
            playerMotor.Velocity
        );

        // Measured per physics step from the velocity change, so collisions and direct velocity
        // sets show as large spikes.
        GUILayout.Label(
            "Acceleration: " +
            playerMotor.Acceleration.ToString("F2") +
            " m/s²"
        );

        GUILayout.Label(
            "Acceleration Vector: " +
            playerMotor.AccelerationVelocity
        );

        GUILayout.Label(
            "Target Speed: " +
            playerMotor.TargetSpeed.ToString("F2") +
            " m/s"
        );

        GUILayout.Space(5);

        GUILayout.Label(
            "GROUND"
        );

        GUILayout.Label(
            "Grounded: " +
            playerMotor.IsGrounded
        );

        // Reads 0 while airborne, because the motor resets the ground normal to up.
        GUILayout.Label(
            "Ground Angle: " +
            playerMotor.GroundAngle.ToString("F2") +
            "°"
        );

        GUILayout.Label(
            "Ground Normal: " +
            playerMotor.GroundNormal
        );

        GUILayout.Label(
            "Slope Y Velocity: " +
            playerMotor.SlopeYVelocity.ToString("F2") +
            " m/s"
        );

        GUILayout.Space(5);

        GUILayout.Label(
            "JUMP"
        );

        GUILayout.Label(
            "Vertical Velocity: " +
            playerMotor.VerticalVelocity.ToString("F2") +
            " m/s"
        );

        GUILayout.Label(
            "Coyote Timer: " +
            playerMotor.CoyoteTimer.ToString("F3") +
            " s"
        );

        GUILayout.Label(
            "Jump Buffer Timer: " +
            playerMotor.JumpBufferTimer.ToString("F3") +
            " s"
        );
        GUILayout.Label(
            "Pound Jump Timer: " +
            playerMotor.PoundJumpTimer.ToString("F3") +
            " s"
        );

        GUILayout.Space(5);

        GUILayout.Label(
            "INPUT"
        );

        // Read live from the input reader, not from the last physics step.
        GUILayout.Label(
            "Move Input: " +
            playerMotor.MoveInput
        );

        GUILayout.Label(
            "Sprint Held: " +
            playerMotor.SprintHeld
        );

        GUILayout.Space(5);

        GUILayout.Label(
            "POSITION"
        );

        GUILayout.Label(
            "Position: " +
            playerMotor.Position
        );

        GUILayout.EndArea();
    }
}
