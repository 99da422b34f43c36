/*
 * Moves and senses a capsule-shaped Rigidbody player. PlayerMovementState calls BeginFixedUpdate
 * once per physics step, before the active movement state runs. That call measures acceleration,
 * sphere-casts down for walkable ground, overlaps a widened capsule for near-vertical walls and
 * turns the body to the look yaw. Read-only properties expose the results, along with values
 * forwarded from the input reader and NormalMovement. Helper methods let movement scripts change
 * the body's velocity. Landing and the first wall contact are announced with BroadcastMessage to
 * this object and its children.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(CapsuleCollider))]
public class PlayerMotor : MonoBehaviour
{
    #region Inspector
    [Header("References")]
    [SerializeField] private PlayerInputReader input;
    [SerializeField] private NormalMovement normalMovement;
    [SerializeField] private SpecialMovement specialMovement;
    [SerializeField] private WallMovement wallMovement;

    [Header("Ground Detection")]
    [SerializeField] private float groundCheckDistance = 0.15f;
    [SerializeField] private float groundCheckAdj = 0.1f;
    [SerializeField] private float maxGroundAngle = 55.0f;
    [SerializeField] private LayerMask groundMask;

    [Header("Wall Detection")]
    [SerializeField] private float wallCheckRadius = 0.1f;
    [SerializeField] private float minWallAngle = 70f;
    [SerializeField] private float maxWallAngle = 110f;

    /// <summary>
    /// wasAgainstWall remembers the previous step, so OnJustWalled fires once each time wall
    /// contact starts.
    /// </summary>
    private bool isAgainstWall = false;
    private bool wasAgainstWall = false;

    /// <summary>
    /// Zero whenever no wall qualifies; otherwise the unit direction from the last qualifying
    /// surface toward the capsule center.
    /// </summary>
    private Vector3 wallNormal = Vector3.zero;
    #endregion

    #region Runtime References
    private Rigidbody rb;
    private CapsuleCollider capsule;
    #endregion
    #region State
    private PlayerLook playerLook;
    private bool isGrounded;
    private Vector3 groundNormal = Vector3.up;

    /// <summary>
    /// Velocity as of the previous BeginFixedUpdate call, the base for the acceleration
    /// measurement.
    /// </summary>
    private Vector3 previousVelocity;
    private Vector3 accelerationVelocity;
    #endregion
    #region Properties
    public bool IsAgainstWall => isAgainstWall;
    public Vector3 WallNormal => wallNormal;
    public bool IsGrounded => isGrounded;
    public Vector3 GroundNormal => groundNormal;
    public float MaxGroundAngle => maxGroundAngle;

    public Vector3 Velocity => rb.linearVelocity;

    public float Speed => rb.linearVelocity.magnitude;

    public float HorizontalSpeed =>
        new Vector3(
            rb.linearVelocity.x,
            0f,
            rb.linearVelocity.z
        ).magnitude;

    public float VerticalVelocity => rb.linearVelocity.y;

    /// <summary>
    /// Acceleration measured from the velocity change since the last physics step.
    /// </summary>
    public Vector3 AccelerationVelocity => accelerationVelocity;

    /// <summary>
    /// Magnitude of the measured acceleration.
    /// </summary>
    public float Acceleration => accelerationVelocity.magnitude;

    /// <summary>
    /// Reads zero while airborne, since CheckGround resets groundNormal to up.
    /// </summary>
    public float GroundAngle =>
        Vector3.Angle(
            groundNormal,
            Vector3.up
        );

    public Vector2 MoveInput => input.MoveInput;

    public bool SprintHeld => input.SprintHeld;

    public float TargetSpeed => normalMovement.TargetSpeed;

    public Vector3 Position => transform.position;

    public float CoyoteTimer => normalMovement.CoyoteTimer;

    public float JumpBufferTimer => normalMovement.JumpBufferTimer;
    public float PoundJumpTimer => normalMovement.PoundJumpTimer;

    public float SlopeYVelocity => normalMovement.SlopeYVelocity;
    #endregion

    #region Unity Events
    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        capsule = GetComponent<CapsuleCollider>();
        playerLook = GetComponent<PlayerLook>();

        // optional auto find components
        if (input == null)
            input = GetComponent<PlayerInputReader>();

        if (normalMovement == null)
            normalMovement = GetComponent<NormalMovement>();

        if (specialMovement == null)
            specialMovement = GetComponent<SpecialMovement>();

        if (wallMovement == null)
            wallMovement = GetComponent<WallMovement>();

        // Seeding with the starting velocity keeps the first reading from treating that velocity
        // as a jump from zero.
        previousVelocity = rb.linearVelocity;
    }
    #endregion
    #region Physics Loop
    /// <summary>
    /// Must run once per physics step, before movement code reads IsGrounded, IsAgainstWall or the
    /// normals, because all of them are recomputed here.
    /// </summary>
    public void BeginFixedUpdate()
    {
        // Finite difference: y velocity going from 0 to -0.196 m/s over a 0.02 s step gives -9.8
        // m/s².
        accelerationVelocity =
            (rb.linearVelocity - previousVelocity)
            / Time.fixedDeltaTime;

        previousVelocity = rb.linearVelocity;

        CheckGround();
        CheckWall();
        UpdateRotation();
    }
    #endregion

    #region Ground Detection
    private void CheckGround()
    {
        Vector3 origin =
            transform.TransformPoint(capsule.center);

        // The cast starts at the lower hemisphere's center raised by groundCheckAdj and travels
        // groundCheckDistance + groundCheckAdj. It therefore sweeps groundCheckDistance below the
        // resting bottom sphere. With height 2, radius 0.5 and adj 0.1, it starts 0.4 below the
        // center and ends 0.65 below, 0.15 under the bottom sphere's center.
        Vector3 start =
            origin + Vector3.down
            * ((capsule.height * 0.5f - capsule.radius)
            - groundCheckAdj);

        if (Physics.SphereCast(
            start,
            capsule.radius,
            Vector3.down,
            out RaycastHit hit,
            groundCheckDistance + groundCheckAdj,
            groundMask,
            QueryTriggerInteraction.Ignore))
        {
            float angle =
                Vector3.Angle(
                    hit.normal,
                    Vector3.up
                );

            // A hit steeper than maxGroundAngle counts as no ground and falls through to the
            // airborne branch.
            if (angle <= maxGroundAngle)
            {
                // OnJustLanded fires only on the step where grounded turns true.
                if (!isGrounded)
                {
                    CallJustLandedFuntions();
                }

                isGrounded = true;
                groundNormal = hit.normal;

                return;
            }
        }
        // Runs every step without walkable ground. The grounded branch returns before reaching it,
        // so NormalMovement keeps the vertical velocity from the last airborne step.
        SetPoundJumpVelocity(rb.linearVelocity.y);
        isGrounded = false;

        groundNormal = Vector3.up;
    }
    #endregion

    #region Wall Detection
    /// <summary>
    /// Normals of the qualifying walls; trimmed in CheckWall and handed out by reference through
    /// GetContactedWallNormals.
    /// </summary>
    List<Vector3> contactedWallNormals = new();
    private void CheckWall()
    {
        Vector3 center =
            transform.TransformPoint(capsule.center);

        // Distance from the center to each hemisphere center. Max keeps it from going negative
        // when height is under twice the radius, which collapses both points to the center. Height
        // 2 and radius 0.5 give 0.5.
        float halfHeight =
            Mathf.Max(
                capsule.height * 0.5f,
                capsule.radius
            ) - capsule.radius;

        Vector3 point1 =
            center + Vector3.down * halfHeight;

        Vector3 point2 =
            center + Vector3.up * halfHeight;

        float castRadius =
            capsule.radius +
            wallCheckRadius;

        // Walls are found with groundMask, so they must be on ground layers. Widening the radius
        // by wallCheckRadius also catches surfaces within that gap.
        Collider[] hits =
            Physics.OverlapCapsule(
                point1,
                point2,
                castRadius,
                groundMask,
                QueryTriggerInteraction.Ignore
            );

        isAgainstWall = false;
        wallNormal = Vector3.zero;
        int relevantSurfaces = 0;

        foreach (Collider hit in hits)
        {
            // The overlap can return the player's own capsule if its layer is in the mask.
            if (hit == capsule)
                continue;

            Vector3 closestPoint =
                hit.ClosestPoint(center);

            // Points from the surface toward the center and serves as the surface normal for the
            // angle test.
            Vector3 dir =
                center - closestPoint;

            // Near-zero offsets have no usable direction.
            if (dir.sqrMagnitude <= 0.0001f)
                continue;

            dir.Normalize();

            float angle =
                Vector3.Angle(
                    dir,
                    Vector3.up
                );

            // With the defaults, this accepts directions 70 to 110 degrees from up, roughly
            // horizontal, so floors and ceilings are excluded.
            if (angle >= minWallAngle &&
                angle <= maxWallAngle)
            {
                isAgainstWall = true;
                wallNormal = dir;
                contactedWallNormals.Add(wallNormal);
                relevantSurfaces++;
            }
        }
        // Keeps only the last relevantSurfaces entries, which are this step's normals. The trim
        // runs only while against a wall.
        if (contactedWallNormals.Count > relevantSurfaces && isAgainstWall)
        {
            contactedWallNormals.RemoveRange(0, contactedWallNormals.Count - relevantSurfaces);
        }
        if (isAgainstWall && !wasAgainstWall)
        {
            wasAgainstWall = true;
            CallJustWalledFuntions();
        }
        else if (!isAgainstWall)
        {
            wasAgainstWall = false;
        }
    }

    #endregion

    #region Rotation
    /// <summary>
    /// Only yaw is applied, so the body stays upright whatever the look pitch; MoveRotation applies
    /// it within the physics step.
    /// </summary>
    private void UpdateRotation()
    {
        float yawOnly =
            playerLook.Yaw;

        Quaternion targetRotation =
            Quaternion.Euler(
                0f,
                yawOnly,
                0f
            );

        rb.MoveRotation(targetRotation);
    }
    #endregion

    #region Velocity & Force Helpers

    /// <summary>
    /// ForceMode.VelocityChange ignores mass.
    /// </summary>
    public void AddVelocityChange(Vector3 velocityChange)
    {
        rb.AddForce(
            velocityChange,
            ForceMode.VelocityChange
        );
    }

    public void AddForce(
    Vector3 force,
    ForceMode forceMode)
    {
        rb.AddForce(
            force,
            forceMode
        );
    }

    /// <summary>
    /// Overwrites the whole velocity, vertical motion included.
    /// </summary>
    public void SetVelocity(Vector3 velocity)
    {
        rb.linearVelocity = velocity;
    }

    public void SetVerticalVelocity(float velocity)
    {
        Vector3 temp =
            rb.linearVelocity;

        temp.y = velocity;

        rb.linearVelocity = temp;
    }

    /// <summary>
    /// Removes the velocity component along the ground normal. While airborne the normal is up, so
    /// this equals GetHorizontalVelocity.
    /// </summary>
    public Vector3 GetGroundVelocity()
    {
        return Vector3.ProjectOnPlane(
            rb.linearVelocity,
            groundNormal
        );
    }

    public Vector3 GetHorizontalVelocity()
    {
        Vector3 velocity =
            rb.linearVelocity;

        return new Vector3(
            velocity.x,
            0f,
            velocity.z
        );
    }
    #endregion

    #region Capsule Sampling

    /// <summary>
    /// Returns the live list, so callers see later updates, and any changes they make affect
    /// CheckWall's trimming.
    /// </summary>
    public List<Vector3> GetContactedWallNormals()
    {
        return contactedWallNormals;
    }

    public Vector3 GetCapsuleTop()
    {
        Vector3 center =
            transform.TransformPoint(capsule.center);

        float halfHeight =
            Mathf.Max(
                capsule.height * 0.5f,
                capsule.radius
            ) - capsule.radius;

        return center +
            Vector3.up * halfHeight;
    }

    public Vector3 GetCapsuleBottom()
    {
        Vector3 center =
            transform.TransformPoint(capsule.center);

        float halfHeight =
            Mathf.Max(
                capsule.height * 0.5f,
                capsule.radius
            ) - capsule.radius;

        return center +
            Vector3.down * halfHeight;
    }

    public float GetCapsuleRadius()
    {
        return capsule.radius;
    }

    /// <summary>
    /// Converts the push into a velocity change via massFactor and limits it by maxSpeed
    /// horizontally and upward. It then converts back, so rb.AddForce with the same mode yields the
    /// limited change.
    /// </summary>
    public void AddExplosionForce(
    Vector3 explosionForce,
    float maxSpeed,
    ForceMode forceMode)
    {
        Vector3 currentVelocity =
            rb.linearVelocity;

        float massFactor;

        switch (forceMode)
        {
            case ForceMode.Force:
                // A force applied for one step changes velocity by F·dt/m.
                massFactor =
                    Time.fixedDeltaTime /
                    rb.mass;
                break;

            case ForceMode.Impulse:
                // Example: mass 2 and an Impulse of (10,0,0) give a velocity change of (5,0,0).
                massFactor =
                    1f /
                    rb.mass;
                break;

            case ForceMode.Acceleration:
                massFactor =
                    Time.fixedDeltaTime;
                break;

            case ForceMode.VelocityChange:
                massFactor =
                    1f;
                break;

            default:
                massFactor =
                    1f;
                break;
        }

        Vector3 impulse =
            explosionForce *
            massFactor;

        Vector3 horizontalCurrent =
            new Vector3(
                currentVelocity.x,
                0f,
                currentVelocity.z
            );

        Vector3 horizontalImpulse =
            new Vector3(
                impulse.x,
                0f,
                impulse.z
            );

        Vector3 horizontalResult =
            horizontalCurrent +
            horizontalImpulse;

        // If the push would exceed maxSpeed, a body still under the limit gets only the part that
        // reaches maxSpeed exactly. A body already at or above the limit gets no horizontal push.
        if (horizontalResult.magnitude >
            maxSpeed)
        {
            if (horizontalCurrent.magnitude <
                maxSpeed)
            {
                horizontalImpulse =
                    GetLimitedAddition(
                        horizontalCurrent,
                        horizontalImpulse,
                        maxSpeed
                    );
            }
            else
            {
                horizontalImpulse =
                    Vector3.zero;
            }
        }

        float limitedYImpulse =
            impulse.y;

        // Only upward pushes are capped, keeping y velocity at most maxSpeed; the push drops to
        // zero once y velocity reaches maxSpeed. Downward pushes pass unchanged.
        if (limitedYImpulse > 0f)
        {
            limitedYImpulse =
                Mathf.Min(
                    limitedYImpulse,
                    Mathf.Max(0f, maxSpeed - currentVelocity.y)
                );
        }

        // Dividing by massFactor undoes the conversion, which rb.AddForce reapplies for the given
        // mode.
        Vector3 finalForce =
            new Vector3(
                horizontalImpulse.x,
                limitedYImpulse,
                horizontalImpulse.z
            ) / massFactor;

        rb.AddForce(
            finalForce,
            forceMode
        );
    }

    /// <summary>
    /// Returns the positive root t of the quadratic below, scaling addition so the sum lands on
    /// maxMagnitude. The caller ensures currentVelocity is shorter than the limit, which keeps the
    /// discriminant positive, and that addition is nonzero. Example: current (3,0,0), addition
    /// (4,0,0), limit 5 give dot 12 and discriminant 144 + 16·16 = 400. Then t = (-12 + 20)/16 =
    /// 0.5, returning (2,0,0).
    /// </summary>
    private Vector3 GetLimitedAddition(
    Vector3 currentVelocity,
    Vector3 addition,
    float maxMagnitude)
    {
        // Solve
        // |current + t * addition| = maxMagnitude
        //
        // Expanded:
        // |a + t b|² = R²
        //
        // t² |b|² + 2 t (a·b) + |a|² - R² = 0

        float dot =
            Vector3.Dot(
                currentVelocity,
                addition
            );

        float additionSqrMagnitude =
            addition.sqrMagnitude;

        float discriminant =
            dot * dot +
            additionSqrMagnitude *
            (
                maxMagnitude * maxMagnitude -
                currentVelocity.sqrMagnitude
            );

        float scale =
            (
                -dot +
                Mathf.Sqrt(discriminant)
            )
            / additionSqrMagnitude;

        return addition * scale;
    }
    #endregion
    /// <summary>
    /// Forwards to NormalMovement; CheckGround calls it on each airborne step.
    /// </summary>
    public void SetPoundJumpVelocity(float velocity)
    {
        normalMovement.SetPoundJumpVelocity(velocity);
    }
    private void OnDrawGizmosSelected()
    {
        var cap = GetComponent<CapsuleCollider>();

        if (cap == null)
            return;

        Vector3 worldCenter =
            transform.TransformPoint(cap.center);

        float halfHeight =
            cap.height * 0.5f -
            cap.radius;

        Vector3 start =
            worldCenter + Vector3.down *
                (halfHeight - groundCheckAdj);

        // Sphere at the ground cast's start position.
        Gizmos.DrawWireSphere(start, cap.radius);


        //"Sphere cast nach unten von unter der capsule"
        Gizmos.DrawWireSphere(
            start + Vector3.down * (groundCheckDistance + groundCheckAdj),
            cap.radius
        );
    }

    #region External API
    private void CallJustLandedFuntions()
    {
        // Calls OnJustLanded on each component of this GameObject and its children that defines
        // it.
        BroadcastMessage("OnJustLanded");
    }
    private void CallJustWalledFuntions()
    {
        BroadcastMessage("OnJustWalled");
    }
    /// <summary>
    /// Enables or disables the Rigidbody gravity.
    /// </summary>
    public void SetGravityEnabled(bool enabled)
    {
        rb.useGravity = enabled;
    }

    public void OnJustLeftWall(){
    }
    #endregion
}
