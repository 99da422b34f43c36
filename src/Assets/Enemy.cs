/*
 * Each physics step, it pushes this rigidbody toward the player with a fixed velocity change, and
 * nothing here caps the speed it builds up.
 */
using UnityEngine;

public class Enemy : MonoBehaviour
{
    [Header("Refrances")]
    [SerializeField] private Transform player;
    private Rigidbody rb;

    [SerializeField] private float speed;

    void Start()
    {
        if(rb == null)
        {
            rb = GetComponent<Rigidbody>();
        }
    }
    void FixedUpdate()
    {
        Vector3 direction =  player.position - transform.position;
        // Normalizing keeps the push the same size at any distance; at zero distance the direction
        // stays zero.
        direction.Normalize();
        rb.AddForce(direction * speed * Time.fixedDeltaTime, ForceMode.VelocityChange);
    }
}
