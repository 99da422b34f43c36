using UnityEngine;

/// <summary>
/// Reads the keyboard for the player: W A S D to move, Left Shift to sprint,
/// Space to jump and Left Ctrl to dash. Jump and dash are sent as messages
/// to the player's components.
/// </summary>
public class PlayerInputReader : MonoBehaviour
{
    #region State
    private Vector2 moveInput;
    private bool sprintHeld;
    #endregion

    #region Properties
    public Vector2 MoveInput => moveInput;
    public bool SprintHeld => sprintHeld;
    #endregion

    #region Unity Events
    private void Update()
    {
        ReadMove();

        sprintHeld = Input.GetKey(KeyCode.LeftShift);

        if (Input.GetKeyDown(KeyCode.Space))
        {
            BroadcastMessage("OnJumpPressed");
        }

        if (Input.GetKeyDown(KeyCode.LeftControl))
        {
            BroadcastMessage("OnDashPressed");
        }
    }
    #endregion

    #region Reading
    private void ReadMove()
    {
        float x = 0f;
        float y = 0f;

        if (Input.GetKey(KeyCode.D))
            x += 1f;

        if (Input.GetKey(KeyCode.A))
            x -= 1f;

        if (Input.GetKey(KeyCode.W))
            y += 1f;

        if (Input.GetKey(KeyCode.S))
            y -= 1f;

        moveInput = new Vector2(x, y);
    }
    #endregion
}
