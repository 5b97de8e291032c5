/*
 * Each frame, copies follow's position and rotation onto this object, each with its offset and
 * each only when its flag is set. follow must be assigned if either flag is on.
 */
using UnityEngine;

public class FX_Transform_Follower : MonoBehaviour
{
    public GameObject follow;
    public Vector3 offsetPosition;
    public Vector3 offsetRotation;
    private Vector3 newPosition;
    public bool position;
    public bool constrainToFloor;
    public bool rotation;

    // Update is called once per frame
    void Update()
    {
        if(position){
            // The offset is in follow's local space, so it turns and scales with the followed
            // object.
            newPosition = follow.transform.TransformPoint(Vector3.zero + offsetPosition);
            if(constrainToFloor){
                newPosition.y = 8.25f;
            }
            transform.position = newPosition;
        }
        
        if(rotation){
                transform.eulerAngles = follow.transform.eulerAngles + offsetRotation;
        }
    }
}
