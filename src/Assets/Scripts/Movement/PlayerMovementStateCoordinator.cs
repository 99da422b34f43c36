/*
 * Keeps the wall-jump buffer timer. OnJumpPressed sets a flag, and the next FixedUpdate reloads
 * walljumpBufferTimer with WallMovement's JumpBufferTime and clears the flag. On other steps the
 * timer counts down by fixedDeltaTime with no lower bound, so it turns negative once the window
 * has passed.
 */
using UnityEngine;

public class PlayerMovementStateCoordinator : MonoBehaviour
{
    #region Inspector
    [Header("References")]
    [SerializeField] private PlayerMovementState playerMovementSate;
    [SerializeField] private WallMovement wallMovement;
    [SerializeField] private PlayerInputReader input;
    #endregion

    #region Runtime State
    private float walljumpBufferTimer;
    private float wallCoyoteTimer;
    private bool JumpPressed;

    public float WallCoyoteTimer => wallCoyoteTimer;
    public float WalljumpBufferTimer => walljumpBufferTimer;
    #endregion

    private void Awake()
    {
        if (playerMovementSate == null)
            playerMovementSate = GetComponent<PlayerMovementState>();

        if (wallMovement == null)
            wallMovement = GetComponent<WallMovement>();

        if (input == null)
            input = GetComponent<PlayerInputReader>();
    }

    private void FixedUpdate()
    {
        HandleWallJumpTimers();
    }
    private void HandleWallJumpTimers()
    {
        float wallCoyoteTime = wallMovement.CoyoteTime;
        float walljumpBufferTime = wallMovement.JumpBufferTime;
        if (JumpPressed)
        {
            // The reload step returns early, so the full buffer time stands for one step before
            // the countdown starts.
            walljumpBufferTimer = walljumpBufferTime;
            ConsumeJump();
            return;
        }
        walljumpBufferTimer -= Time.fixedDeltaTime;
    }
    void ConsumeJump()
    {
        JumpPressed = false;
    }

    public void OnJumpPressed()
    {
        JumpPressed = true;
    }
}
