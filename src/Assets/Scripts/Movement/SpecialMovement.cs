using UnityEngine;

/// <summary>
/// The dash: a short, fast move along the player's flat facing without gravity.
/// Ends when its time is up, or early when it runs into a wall (Bonked).
/// </summary>
public class SpecialMovement : MonoBehaviour
{
    #region Inspector
    [Header("References")]
    [SerializeField] private PlayerMotor motor;

    [Header("Dash")]
    [SerializeField] private float dashSpeed = 20f;
    [SerializeField] private float bonkBackSpeed = 4f;
    [SerializeField] private float bonkUpSpeed = 3f;
    [SerializeField] private float dashTime = 0.2f;
    [SerializeField] private float dashCooldown = 1f;

    [Header("Dash Collision")]
    [SerializeField] private float dashCheckDistance = 0.3f;
    [SerializeField] private float dashCheckSkin = 0.05f;
    [SerializeField] private LayerMask dashMask = ~0;
    #endregion

    #region Runtime References
    private CapsuleCollider capsule;
    #endregion

    #region State
    private bool isDashing;
    private bool dashFinished;
    private bool bonked;
    private float dashTimer;
    private float cooldownTimer;
    private Vector3 dashDirection;
    #endregion

    #region Properties
    public bool DashFinished => dashFinished;
    public bool Bonked => bonked;
    public bool CanDash => !isDashing && cooldownTimer <= 0f;
    #endregion

    #region Unity Events
    private void Awake()
    {
        capsule = GetComponent<CapsuleCollider>();

        if (motor == null)
        {
            motor = GetComponent<PlayerMotor>();
        }
    }

    private void FixedUpdate()
    {
        if (!isDashing && cooldownTimer > 0f)
        {
            cooldownTimer -= Time.fixedDeltaTime;
        }
    }
    #endregion

    #region Dash
    public void StartDash()
    {
        dashDirection = FlatForward();
        dashTimer = dashTime;
        dashFinished = false;
        bonked = false;
        isDashing = true;

        motor.SetGravityEnabled(false);
        motor.SetVelocity(dashDirection * dashSpeed);
    }

    public void CalculateMovement()
    {
        if (!isDashing)
        {
            return;
        }

        motor.SetVelocity(dashDirection * dashSpeed);
        dashTimer -= Time.fixedDeltaTime;

        if (CheckDashCollision())
        {
            bonked = true;
            EndDash();
            // thrown back off the wall and up, so Paralized ends on the landing
            motor.SetVelocity(-dashDirection * bonkBackSpeed + Vector3.up * bonkUpSpeed);
            return;
        }

        if (dashTimer <= 0f)
        {
            dashFinished = true;
            EndDash();
        }
    }

    private void EndDash()
    {
        isDashing = false;
        cooldownTimer = dashCooldown;
        motor.SetGravityEnabled(true);
    }
    #endregion

    #region Collision
    /// <summary>
    /// True when the player's capsule, moved a short way along the dash
    /// direction, would overlap something other than the player.
    /// </summary>
    public bool CheckDashCollision()
    {
        Vector3 direction =
            isDashing ? dashDirection : FlatForward();

        Vector3 offset =
            direction * dashCheckDistance;

        // a slightly thinner capsule, so the floor under the player is not counted
        float radius =
            Mathf.Max(
                motor.GetCapsuleRadius() - dashCheckSkin,
                0.01f
            );

        Collider[] hits =
            Physics.OverlapCapsule(
                motor.GetCapsuleBottom() + offset,
                motor.GetCapsuleTop() + offset,
                radius,
                dashMask,
                QueryTriggerInteraction.Ignore
            );

        foreach (Collider hit in hits)
        {
            if (hit == capsule)
                continue;

            return true;
        }

        return false;
    }

    private Vector3 FlatForward()
    {
        Vector3 forward =
            transform.forward;

        forward.y = 0f;

        if (forward.sqrMagnitude < 0.0001f)
        {
            return Vector3.zero;
        }

        return forward.normalized;
    }
    #endregion
}
