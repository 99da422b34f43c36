using UnityEngine;

/// <summary>
/// Timing settings for jumping off walls.
/// </summary>
public class WallMovement : MonoBehaviour
{
    #region Inspector
    [Header("Wall Jump")]
    [SerializeField] private float coyoteTime = 0.12f;
    [SerializeField] private float jumpBufferTime = 0.12f;
    #endregion

    #region Properties
    public float CoyoteTime => coyoteTime;
    public float JumpBufferTime => jumpBufferTime;
    #endregion
}
