/*
 * Movement mode that only brakes horizontal motion. It borrows its tuning from NormalMovement and
 * cancels a pending jump on the first landing after the mode starts.
 */
using UnityEngine;

public class ParalizedMovement : MonoBehaviour
{
    [SerializeField] private PlayerMotor motor;
    [SerializeField] private NormalMovement normalMovement;
    [SerializeField] private float sprintSpeed = 8f;
    [SerializeField] private float highAirDeceleration = 20f;
    [SerializeField] private float lowAirDeceleration = 2f;
    private bool grounded;

    public bool Grounded => grounded;

    private void Awake()
    {
        if (motor == null)
        {
            motor = GetComponent<PlayerMotor>();
        }

        if (normalMovement == null)
        {
            normalMovement = GetComponent<NormalMovement>();
        }

        // These copies overwrite the serialized values, so NormalMovement's tuning is the one
        // used.
        sprintSpeed = normalMovement.SprintSpeed;
        lowAirDeceleration = normalMovement.LowAirDeceleration;
        highAirDeceleration = normalMovement.HighAirDeceleration;
    }

    public void StartParalizedMovement()
    {
        grounded = false;
    }

    public void CalculateMovement()
    {

        // The target is to cancel all horizontal velocity, and the clamp limits how much can be
        // removed per step.
        Vector3 desiredFinalVelocity = -motor.GetHorizontalVelocity();
        float linarSpeed = Mathf.InverseLerp(0f, sprintSpeed, motor.Speed);
        // Example: sprintSpeed 8, speed 4, so t = 0.5 and deceleration = lerp(2, 20, 0.5) = 11,
        // which allows 0.22 per 0.02 s step.
        float desiredDeceleration = Mathf.Lerp(lowAirDeceleration, highAirDeceleration, linarSpeed);
        Vector3 airAcceleration = Vector3.ClampMagnitude(desiredFinalVelocity, desiredDeceleration * Time.fixedDeltaTime);
        motor.AddVelocityChange(airAcceleration);
    }

    public void OnJustLanded()
    {
        // Only the first landing since StartParalizedMovement clears buffered jump presses.
        if (!grounded)
        {
            normalMovement.CancelJump();
        }
        grounded = true;
    }
}
