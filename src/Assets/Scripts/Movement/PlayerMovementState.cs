/*
 * Runs the player's movement state machine once per physics step. FixedUpdate first lets
 * PlayerMotor refresh its ground, wall and rotation data. It then computes the transition flags,
 * applies at most one transition and calls CalculateMovement on the component for the resulting
 * state. Normal can go to Dash. Dash goes to Paralized when bonked, or back to Normal when
 * finished. Paralized returns to Normal once grounded, and entering a state calls that component's
 * start method.
 */
using UnityEngine;

public class PlayerMovementState : MonoBehaviour
{
    #region Inspector
    [Header("References")]
    [SerializeField] private PlayerInputReader input;
    [SerializeField] private PlayerMotor motor;
    [SerializeField] private NormalMovement normalMovement;
    [SerializeField] private SpecialMovement specialMovement;
    [SerializeField] private ParalizedMovement paralizedMovement;

    public enum MovementState
    {
        Normal,
        Dash,
        Paralized
    }
    #endregion

    #region Runtime State
    /// <summary>
    /// Starts as Normal, the enum's first value.
    /// </summary>
    MovementState currentState;
    private bool ChangeToDash;


    /// <summary>
    /// Set by OnDashPressed and cleared on the next physics step whether or not a dash starts, so
    /// presses are not buffered.
    /// </summary>
    bool DashPressed;

    bool BonkedToNormal;

    #endregion

    #region Properties
    public MovementState CurrentState => currentState;
    #endregion

    private void Awake()
    {
        if (input == null)
            input = GetComponent<PlayerInputReader>();

        if (motor == null)
            motor = GetComponent<PlayerMotor>();

        if (normalMovement == null)
            normalMovement = GetComponent<NormalMovement>();

        if (specialMovement == null)
            specialMovement = GetComponent<SpecialMovement>();

        if (paralizedMovement == null)
            paralizedMovement = GetComponent<ParalizedMovement>();
    }

    private void FixedUpdate()
    {
        motor.BeginFixedUpdate();

        UpdateStateBools();
        UpdateState();
        RunCurrentState();
    }


    void UpdateStateBools()
    {
        // && short-circuits, so CheckDashCollision runs only when CanDash is true and a press is
        // pending.
        ChangeToDash = specialMovement.CanDash
        && DashPressed
        && !specialMovement.CheckDashCollision()
        && PlayerAbilities.dash;

        // Computed every step but consulted only in the Paralized state.
        BonkedToNormal = paralizedMovement.Grounded;

        if (DashPressed)
        {
            ConsumeDash();
        }
    }

    void UpdateState()
    {
        switch (currentState)
        {
            case MovementState.Normal:

                if (ChangeToDash)
                {
                    ChangeState(MovementState.Dash);
                }

                break;

            case MovementState.Dash:

                // Bonked is checked first, so a dash that is both bonked and finished leads to
                // Paralized.
                if (specialMovement.Bonked)
                {
                    ChangeState(MovementState.Paralized);
                }
                else if (specialMovement.DashFinished)
                {
                    ChangeState(MovementState.Normal);
                }

                break;

            case MovementState.Paralized:

                if (BonkedToNormal)
                {
                    ChangeState(MovementState.Normal);
                }

                break;
        }
    }
    void RunCurrentState()
    {
        switch (currentState)
        {
            case MovementState.Normal:
                normalMovement.CalculateMovement();
                break;

            case MovementState.Dash:
                specialMovement.CalculateMovement();
                break;

            case MovementState.Paralized:
                paralizedMovement.CalculateMovement();
                break;
        }
    }
    void ChangeState(MovementState newState)
    {
        // Re-entering the current state is ignored, so start methods run only on a real change.
        if (currentState == newState)
            return;

        currentState = newState;

        switch (currentState)
        {
            case MovementState.Normal:
                normalMovement.StartNormalMovement();
                break;
            case MovementState.Dash:
                specialMovement.StartDash();
                break;
            case MovementState.Paralized:
                paralizedMovement.StartParalizedMovement();
                break;
        }
    }

    void ConsumeDash()
    {
        DashPressed = false;
    }

    #region External API
    public void SetPoundJumpVelocity(float velocity)
    {
        normalMovement.SetPoundJumpVelocity(velocity);
    }

    private void CallJustLeftWallFunctions()
    {
        BroadcastMessage("OnJustLeftWall");
    }

    /// <summary>
    /// Takes effect on the next FixedUpdate.
    /// </summary>
    public void OnDashPressed()
    {
        DashPressed = true;
    }
    #endregion
}
