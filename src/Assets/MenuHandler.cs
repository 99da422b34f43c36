/*
 * Empty component with no behaviour of its own yet.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class MenuHandler : MonoBehaviour
{
        
}
