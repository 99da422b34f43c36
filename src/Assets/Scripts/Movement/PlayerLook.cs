using UnityEngine;

/// <summary>
/// Turns the player's heading with the mouse. PlayerMotor rotates the body to Yaw.
/// </summary>
public class PlayerLook : MonoBehaviour
{
    #region Inspector
    [Header("Mouse")]
    [SerializeField] private float sensitivity = 2f;
    #endregion

    #region State
    private float yaw;
    #endregion

    #region Properties
    /// <summary>
    /// Heading in degrees around the up axis.
    /// </summary>
    public float Yaw => yaw;
    #endregion

    #region Unity Events
    private void Awake()
    {
        // start from the heading the player was placed with
        yaw = transform.eulerAngles.y;
    }

    private void Update()
    {
        yaw += Input.GetAxis("Mouse X") * sensitivity;
    }
    #endregion
}
