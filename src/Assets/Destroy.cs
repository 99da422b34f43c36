/*
 * Removes its own GameObject one second after the component starts.
 */
using UnityEngine;

public class Destroy : MonoBehaviour
{
    void Start()
    {
        Destroy(gameObject,1);
    }
}
