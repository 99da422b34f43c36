/*
 * When EnableCheats is on, it unlocks dash and wall jump at start and moves this object to the
 * serialized win position while L is held.
 */
using UnityEngine;

public class AutoWin_Debug : MonoBehaviour
{
     [SerializeField] Vector3 win;

    public bool EnableCheats;

    void Start()
    {
        if (EnableCheats == true)
        {
            PlayerAbilities.dash = true;
            PlayerAbilities.wallJump = true;
        }
        
    }

    void Update()
    {
        if(EnableCheats == false)
        {
            return;
        }

        if (Input.GetKey(KeyCode.L))
        {
            transform.position = win;
        }
    }
}
