/*
 * Two catapult state behaviours share MFX_Prefab helpers. The death behaviour records the object's
 * local height on entry and passes it, with height and time, to CatapultDeath. The move behaviour
 * looks up four wheels by name on entry and spins them about their local x axis every frame.
 */
using UnityEngine;

public class MFX_Catapult_Death : StateMachineBehaviour
{
    public float height, time;
    private float oPos;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        oPos = animator.gameObject.transform.localPosition.y;
        MFX_Prefab.CatapultDeath(animator.gameObject, height, time, oPos);
    }
}

public class MFX_Catapult_Move : StateMachineBehaviour
{
    public float speed;
    private Transform frontLeft, frontRight, backRight, backLeft;
    private float rotate;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // The wheel names must match transforms somewhere under the animator's object, since
        // update rotates all four without checking them.
        frontLeft = MFX_Prefab.FindDeepChild(animator.gameObject.transform, "left_front_wheel");
        frontRight = MFX_Prefab.FindDeepChild(animator.gameObject.transform, "right_front_wheel");
        backLeft = MFX_Prefab.FindDeepChild(animator.gameObject.transform, "left_rear_wheel");
        backRight = MFX_Prefab.FindDeepChild(animator.gameObject.transform, "right_rear_wheel");
    }

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        rotate = Time.deltaTime * speed;

        // The front wheels add a fixed 0.25 degrees per frame on top of the time-scaled amount, so
        // that extra depends on frame rate. For example, with speed 90 at 60 frames per second the
        // rear wheels turn 1.5 degrees per frame and the front wheels turn 1.75.
        frontLeft.Rotate(rotate + 0.25f, 0, 0);
        frontRight.Rotate(rotate + 0.25f, 0, 0);
        backLeft.Rotate(rotate, 0, 0);
        backRight.Rotate(rotate, 0, 0);
    }
}
