/*
 * Player controller for normal movement. CalculateMovement runs each step: it updates timers,
 * tries a jump, then applies ground or air velocity changes through PlayerMotor. Presses arrive
 * through OnJumpPressed as flags that the timer step turns into buffer windows. Coyote, buffer,
 * wall-hold, cooldown and freeze timers gate jumps and wall jumps. ParalizedMovement reads its
 * tuning.
 */
using System;
using UnityEngine;

public class NormalMovement : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private PlayerInputReader input;
    [SerializeField] private PlayerMotor motor;

    [Header("Movement")]
    [SerializeField] private float walkSpeed = 5f;
    [SerializeField] private float sprintSpeed = 8f;
    [SerializeField] private float acceleration = 30f;
    [SerializeField] private float deceleration = 40f;
    [SerializeField] private float airAcceleration = 8f;

    [SerializeField] private float highAirDeceleration = 20f;
    [SerializeField] private float lowAirDeceleration = 2f;
    [SerializeField] private float FreezeAirAcceleration = 2f;

    [Header("Slope Movement")]
    [SerializeField] private float slopeGravityCompensation = 1f;
    /// <summary>
    /// Deceleration levels for sliding down slopes, indexed by steepness; it must have at least one
    /// entry.
    /// </summary>
    [SerializeField] private float[] slopeDeceleration;
    [SerializeField] private float slopeSlideStartAngle = 30f;
    [SerializeField] private float SlopeJump = 1f;

    [Header("Jump")]
    [SerializeField] private float jumpHeight = 2f;
    [SerializeField] private float coyoteTime = 0.12f;
    [SerializeField] private float jumpBufferTime = 0.12f;
    [SerializeField] private float poundJumpTime = 0.12f;
    [SerializeField] private float poundjumpretention = 0.8f;

    [Header("Wall Movement")]
    [SerializeField] private float wallFallSpeed = 3f;
    [SerializeField] private float wallFallAcceleration = 20f;
    [SerializeField] private float maxWallHoldTime = 3f;
    [SerializeField] private float wallJumpFreezeTime = 1.5f;
    private float wallJumpPushTimer;
    private Vector3 wallJumpPushDirection;


    [Header("Wall Jump")]
    [SerializeField] private float wallJumpHeight = 2.5f;
    [SerializeField] private float wallJumpAngle = 45;
    [SerializeField] private float wallCoyoteTime = 0.12f;
    [SerializeField] private float wallJumpBufferTime = 0.12f;
    [SerializeField] private float wallJumpCoolDown = 3f;
    [SerializeField] private float wallJumpHoldTimerCost = 0.3f;

    private float coyoteTimer;
    private float jumpBufferTimer;
    private float wallCoyoteTimer;
    private float wallJumpBufferTimer;
    private float wallJumpCoolDownTimer;
    private float wallJumpFreezeTimer;
    private float poundJumpTimer;
    private float poundJumpVelocity;
    private float slopeYVelocity;

    private bool JumpPressed;
    private bool WallJumpPressed;

    private float maxWallHoldTimer;

    /// <summary>
    /// Seconds of wall slowing left. It drains while touching a wall, refills on the ground, and
    /// each wall jump reduces it.
    /// </summary>
    public float MaxWallHoldTimer { get { return maxWallHoldTimer; } }
    public float MaxWallHoldTime { get { return maxWallHoldTime; } }
    public float CoyoteTimer => coyoteTimer;
    public float JumpBufferTimer => jumpBufferTimer;
    public float WallJumpFreezeTimer => wallJumpFreezeTimer;
    public float PoundJumpTimer => poundJumpTimer;
    public float SlopeYVelocity => slopeYVelocity;
    public float SprintSpeed => sprintSpeed;
    public float HighAirDeceleration => highAirDeceleration;
    public float LowAirDeceleration => lowAirDeceleration;

    public float TargetSpeed
    {
        get
        {
            if(!input.SprintHeld)
            {
                return walkSpeed;
            }
            return sprintSpeed;
        }
    }

    private void Awake()
    {
        if (input == null)
        {
            input = GetComponent<PlayerInputReader>();
        }

        if (motor == null)
        {
            motor = GetComponent<PlayerMotor>();
        }
    }

    public void StartNormalMovement()
    {

    }

    public void CalculateMovement()
    {
        // Timers are updated before HandleJump so a press and ground contact from this step count
        // right away.
        UpdateJumpTimers();
        HandleWallTimers();
        HandleJump();

        if (motor.IsGrounded)
        {
            MoveOnGround();
        }
        else
        {
            MoveInAir();

            if (motor.IsAgainstWall)
            {
                HandleWallFall();
            }

            // Wall jumps are only tried in the air and only once the ability is unlocked.
            if (PlayerAbilities.wallJump)
            {
                HandleWallJump();
            }
        }
    }

    void UpdateJumpTimers()
    {
        if (motor.IsGrounded)
        {
            coyoteTimer = coyoteTime;
            // The pound timer counts down only on the ground and stays full in the air, so a jump
            // within poundJumpTime after landing counts as a pound jump.
            poundJumpTimer -= Time.fixedDeltaTime;
        }
        else
        {
            poundJumpTimer = poundJumpTime;
            coyoteTimer -= Time.fixedDeltaTime;
        }
        if (JumpPressed)
        {
            // Each press becomes one buffer window and the flag is cleared, so holding does not
            // keep re-arming it.
            jumpBufferTimer = jumpBufferTime;
            ConsumeJump();
        }
        else
        {
            jumpBufferTimer -= Time.fixedDeltaTime;
        }
    }

    void MoveOnGround()
    {
        Vector2 flatInput = input.MoveInput;

        // Directions come from this object's own axes.
        Vector3 cameraForward = transform.forward;
        Vector3 cameraRight = transform.right;

        Vector3 desiredDirection =
            cameraForward * flatInput.y +
            cameraRight * flatInput.x;

        // Only inputs longer than 1 are normalized, so a partly tilted stick still gives a slower
        // target.
        if (desiredDirection.sqrMagnitude > 1f)
        {
            desiredDirection.Normalize();
        }

        float targetSpeed = input.SprintHeld ? sprintSpeed : walkSpeed;
        bool hasInput = desiredDirection.sqrMagnitude > 0.001f;

        Vector3 groundNormal = motor.GroundNormal;

        // Projecting onto the ground plane keeps the target velocity along the slope.
        Vector3 slopeDirection =
            Vector3.ProjectOnPlane(desiredDirection, groundNormal);

        if (slopeDirection.sqrMagnitude > 0.001f)
        {
            slopeDirection.Normalize();
        }

        Vector3 targetGroundVelocity = slopeDirection * targetSpeed;

        // Preserve vertical ground velocity while moving along slopes.
        Vector3 currentGroundVelocity = motor.GetGroundVelocity();

        // Stored for CalculateJumpVelocity so a jump can add the slope's vertical speed.
        slopeYVelocity = currentGroundVelocity.y;

        Vector3 velocityDelta = targetGroundVelocity - currentGroundVelocity;

        float currentDeceleration = deceleration;

        if (!hasInput)
        {
            Vector3 groundDownhill =
                Vector3.ProjectOnPlane(Vector3.down, groundNormal);

            if (groundDownhill.sqrMagnitude > 0.001f)
            {
                groundDownhill.Normalize();

                bool movingDownhill = Vector3.Dot(currentGroundVelocity, groundDownhill) > 0f;

                if (movingDownhill)
                {
                    float slopeAngle =
                        Vector3.Angle(groundNormal, Vector3.up);

                    if (slopeAngle > slopeSlideStartAngle)
                    {
                        float slopeStrength =
                            Mathf.InverseLerp(
                                slopeSlideStartAngle,
                                motor.MaxGroundAngle,
                                slopeAngle
                            );
                        // Maps steepness to a table index. Example: start angle 30, max angle 50,
                        // slope 40 gives 0.5; with 5 entries that is 0.5 × 4 = 2, so index 2.
                        slopeStrength *= slopeDeceleration.Length-1;
                        slopeStrength = Mathf.Round(slopeStrength);
                        currentDeceleration = slopeDeceleration[(int)slopeStrength];
                    }
                }
            }
        }

        // Acceleration is used with input, and the slope-aware deceleration without it.
        float currentAcceleration = hasInput ? acceleration : currentDeceleration;

        // The change is capped per step, so the velocity moves toward the target without
        // overshooting it.
        Vector3 appliedVelocityDelta =
            Vector3.ClampMagnitude(
                velocityDelta,
                currentAcceleration * Time.fixedDeltaTime
            );

        motor.AddVelocityChange(appliedVelocityDelta);

        // Keeps the player glued to the slope.
        Vector3 slopeGravity = Vector3.ProjectOnPlane(Physics.gravity, groundNormal);

        motor.AddForce(
            -slopeGravity * slopeGravityCompensation,
            ForceMode.Acceleration
        );
    }

    void MoveInAir()
    {
        Vector2 flatInput = input.MoveInput;

        Vector3 cameraForward = transform.forward;
        Vector3 cameraRight = transform.right;

        Vector3 desiredDirection =
            cameraForward * flatInput.y +
            cameraRight * flatInput.x;

        if (desiredDirection.sqrMagnitude > 1f)
        {
            desiredDirection.Normalize();
        }

        float targetSpeed = input.SprintHeld ? sprintSpeed : walkSpeed;
        bool hasInput = desiredDirection.sqrMagnitude > 0.001f;

        Vector3 targetVelocity = desiredDirection * targetSpeed;

        Vector3 currentVelocity = motor.GetHorizontalVelocity();

        Vector3 velocityDelta = targetVelocity - currentVelocity;

        // The deceleration grows with speed, from lowAirDeceleration at rest to
        // highAirDeceleration at sprint speed.
        float linarSpeed = Mathf.InverseLerp(0f, sprintSpeed, motor.Speed);
        float desiredDeceleration = Mathf.Lerp(lowAirDeceleration, highAirDeceleration, linarSpeed);

        // While the wall-jump freeze timer is still running, the reduced freeze acceleration
        // limits steering away from the jump.
        float currentAcceleration = wallJumpFreezeTimer < 0f ? airAcceleration : FreezeAirAcceleration;
        float currentDeceleration = hasInput ? currentAcceleration : desiredDeceleration;

        Vector3 appliedVelocityDelta =
            Vector3.ClampMagnitude(
                velocityDelta,
                currentDeceleration * Time.fixedDeltaTime
            );

        motor.AddVelocityChange(appliedVelocityDelta);
        // Zeroed so a coyote jump from the air gets no slope bonus.
        slopeYVelocity = 0;
    }

    void HandleJump()
    {
        // A jump needs both a buffered press and coyote time; zeroing both afterwards allows only
        // one jump per press.
        if (jumpBufferTimer <= 0f)
        {
            return;
        }

        if (coyoteTimer <= 0f)
        {
            return;
        }

        float birthVerticalVelocity= CalculateJumpVelocity();
        // This replaces the vertical velocity instead of adding to it.
        motor.SetVerticalVelocity(birthVerticalVelocity);
        jumpBufferTimer = 0f;
        coyoteTimer = 0f;
    }

    void HandleWallFall()
    {
        // Slowing only applies while falling and while hold time remains.
        if (motor.Velocity.y > 0f) { return; }
        if (maxWallHoldTimer <= 0) { return; }

        float verticalVelocity = motor.VerticalVelocity;

        if (verticalVelocity < -wallFallSpeed)
        {
            float targetVerticalVelocity = -wallFallSpeed;

            // Example: vertical -10, fall speed 3, acceleration 20, step 0.02 gives -9.6.
            float newVerticalVelocity = Mathf.MoveTowards(
                verticalVelocity,
                targetVerticalVelocity,
                wallFallAcceleration * Time.fixedDeltaTime
            );

            motor.SetVerticalVelocity(newVerticalVelocity);
        }
    }

    void HandleWallTimers()
    {
        wallJumpPushTimer -= Time.fixedDeltaTime;
        if (motor.IsAgainstWall)
        {
            wallCoyoteTimer = wallCoyoteTime;
            // Cooldown and hold time tick down only while touching a wall; OnJustLanded resets the
            // cooldown.
            wallJumpCoolDownTimer -= Time.fixedDeltaTime;
            maxWallHoldTimer-=Time.fixedDeltaTime;
        }
        else
        {
            wallCoyoteTimer -= Time.fixedDeltaTime;
        }
        // The press is consumed even on the ground, but a wall-jump window and freeze only start
        // in the air. In a step with a press, neither timer counts down.
        if (WallJumpPressed)
        {
            ConsumeWallJump();
            if(!motor.IsGrounded)
            {
                wallJumpBufferTimer = wallJumpBufferTime;
                wallJumpFreezeTimer = wallJumpFreezeTime;
            }
        }
        else
        {
            wallJumpBufferTimer -= Time.fixedDeltaTime;
            wallJumpFreezeTimer -= Time.fixedDeltaTime;
        }

        if (motor.IsGrounded)
        {
            maxWallHoldTimer = maxWallHoldTime;
        }
    }

    void HandleWallJump()
    {
        Vector3 wallJumpDirection = Vector3.zero;
        float angle = 0;
        if (wallJumpBufferTimer <= 0f)
        {
            return;
        }

        if (wallCoyoteTimer <= 0f)
        {
            return;
        }

        // Starting the cooldown and consuming the windows happen only after every gate has passed.
        if (wallJumpCoolDownTimer > 0f) { return; }

        if (MaxWallHoldTimer <= 0) { return; }
        wallJumpCoolDownTimer = wallJumpCoolDown;



            // Adding the contact normals and normalizing gives one outward direction, for example
            // halfway between two walls at a corner.
            foreach (Vector3 wallNormal in motor.GetContactedWallNormals())
        {
            wallJumpDirection += wallNormal;
        }
        wallJumpDirection.Normalize();
        wallJumpPushDirection = wallJumpDirection;
            angle = wallJumpAngle * Mathf.Deg2Rad;
            // Tilts the outward direction up by wallJumpAngle.
            Vector3 rotatedDirection = Vector3.RotateTowards(wallJumpDirection, Vector3.up, angle, 0);
            rotatedDirection.Normalize();

            // Dividing by the sine makes the vertical part equal sqrt(2gh). Example: g 9.81 and
            // height 2.5 give 7.0; at 45° the speed is 9.9.
            Vector3 WallJumpFinalVelocity = CalculateWallJumpVelocity(angle) * rotatedDirection;
            float oldY = motor.Velocity.y;
            float newY = WallJumpFinalVelocity.y - oldY;
            // Adds only what is needed to bring vertical speed up to the target, and never lowers
            // it if it is already higher.
            WallJumpFinalVelocity.y = newY* Convert.ToInt32(newY > 0);

            float dot =
    Vector3.Dot(motor.Velocity, wallJumpDirection);

            // dot >= 0 means already moving away from wall
            // so no opposing velocity to remove.
            if (dot < 0f)
            {
                WallJumpFinalVelocity += -wallJumpDirection * dot;
            }

            motor.AddVelocityChange(WallJumpFinalVelocity);


        wallJumpBufferTimer = 0;
        wallCoyoteTimer = 0;
        // Each wall jump uses up wall-hold time, so chained wall jumps eventually stop.
        maxWallHoldTimer -= wallJumpHoldTimerCost;

        
    }

    void ConsumeJump()
    {
        JumpPressed = false;
    }
    void ConsumeWallJump()
    {
        WallJumpPressed = false;
    }

    float CalculateJumpVelocity()
    {
        float poundAddaptation = 0;
        // Base speed to reach jumpHeight. Example: g 9.81 and height 2 give about 6.26.
        float verticalVelocity = Mathf.Sqrt(2f * Physics.gravity.magnitude * jumpHeight);
        // Landing speed above the base (plus a 0.1 margin) carries over. Example: -10 gives (10 -
        // 6.26) × 0.8 ≈ 2.99 extra.
        if (poundJumpTimer > 0 && poundJumpVelocity < -(verticalVelocity) - 0.1f)
        {
            poundAddaptation = (-poundJumpVelocity - verticalVelocity) * poundjumpretention;
        }
        return verticalVelocity + slopeYVelocity * SlopeJump + poundAddaptation;
    }

    float CalculateWallJumpVelocity(float angle)
    {
        float desiredMagnitude = Mathf.Sqrt(2f * Physics.gravity.magnitude * wallJumpHeight);

        return desiredMagnitude /Mathf.Sin(angle);
    }

    public void SetPoundJumpVelocity(float velocity)
    {
        poundJumpVelocity = velocity;
    }

    public void OnJumpPressed()
    {
        JumpPressed = true;
        // Both flags are set, so the same press can trigger a ground jump or a wall jump.
        WallJumpPressed = true;
    }

    public void CancelJump()
    {
        JumpPressed = false;
        WallJumpPressed = false;
    }
    public void OnJustLanded()
    {
        // Landing clears the wall-jump cooldown and freeze, so the next wall jump is ready right
        // away.
        wallJumpCoolDownTimer = 0;
        wallJumpFreezeTimer = 0;
    }
}
