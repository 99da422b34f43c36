/*
 * After all updates, it sets this object to the target position plus a fixed offset, with no
 * rotation or smoothing.
 */
using UnityEngine;

public class CameraFollow : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Transform target;
    [SerializeField] private Vector3 Offset;

private void LateUpdate()
{
    if (target == null)
    {
        return;
    }

    transform.position = target.position + Offset;
}
}
