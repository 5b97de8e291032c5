/*
 * Moves or turns this object in LateUpdate to follow the target's transform, in edit mode as well
 * as in play mode. The mode picks between facing the target, copying its world position or
 * rotation, or copying position plus a rotation rebuilt from two of the target's axes. With a
 * parent and IgnoreScale off, the two axes are carried into the parent's local space through its
 * worldToLocalMatrix and set as localRotation.
 */
using UnityEngine;

[ExecuteInEditMode]
public class ObjectTracker : MonoBehaviour
{
    public enum Mode { LookAt, SnapToPosition, SnapToOrientation, SnapToOrientationAndPosition, SnapYZAxisAndPosition, SnapXZAxisAndPosition, SnapXYAxisAndPosition }    
    
    public GameObject target;
    public Mode mode;
    public bool IgnoreScale;

    /// <summary>
    /// LateUpdate runs after every Update, so the target's movement for this frame is already
    /// applied.
    /// </summary>
    void LateUpdate()
    {
        TrackTarget();
    }

    void TrackTarget()
    {
        // With no target, the transform is left as it is.
        if (target == null)
        {
            return;
        }

        switch (mode)
        {
            case Mode.LookAt:
                // Turns this object's forward axis toward the target, keeping world up as the up
                // hint.
                transform.rotation = Quaternion.LookRotation(target.transform.position - transform.position, Vector3.up);
                break;

            case Mode.SnapToPosition:
                transform.position = target.transform.position;
                break;

            case Mode.SnapToOrientation:

                transform.rotation = target.transform.rotation;
                break;

            case Mode.SnapToOrientationAndPosition:

                transform.position = target.transform.position;
                transform.rotation = target.transform.rotation;
                break;

            case Mode.SnapYZAxisAndPosition:
                {
                    // The world position is copied first in all three axis modes, before the
                    // rotation is rebuilt.
                    transform.position = target.transform.position;

                    if (IgnoreScale || transform.parent == null)
                    {
                        Matrix4x4 targetL2WT = target.transform.localToWorldMatrix;

                        // Normalizing drops the target's scale from the axis lengths, so only
                        // their directions reach LookRotation.
                        Vector3 direction = targetL2WT.MultiplyVector(Vector3.forward).normalized;
                        Vector3 up = targetL2WT.MultiplyVector(Vector3.up).normalized;

                        transform.position = target.transform.position;
                        transform.rotation = Quaternion.LookRotation(direction, up);
                    }
                    else
                    {
                        Matrix4x4 targetL2WT = target.transform.localToWorldMatrix;
                        // The world-space axes are mapped through the parent's inverse transform,
                        // scale included, and the result is set as localRotation.
                        Matrix4x4 selfW2LP = transform.parent.worldToLocalMatrix;

                        Vector3 direction = selfW2LP.MultiplyVector(targetL2WT.MultiplyVector(Vector3.forward)).normalized;
                        Vector3 up = selfW2LP.MultiplyVector(targetL2WT.MultiplyVector(Vector3.up)).normalized;

                        transform.localRotation = Quaternion.LookRotation(direction, up);
                    }

                    break;
                }

            case Mode.SnapXZAxisAndPosition:
                {
                    transform.position = target.transform.position;

                    if (IgnoreScale || transform.parent == null)
                    {
                        Matrix4x4 targetL2WT = target.transform.localToWorldMatrix;
                        Vector3 direction = targetL2WT.MultiplyVector(Vector3.forward).normalized;
                        Vector3 right = targetL2WT.MultiplyVector(Vector3.right).normalized;
                        // The target's up axis is not read: up is rebuilt from forward × right.
                        // For an unrotated target, (0,0,1) × (1,0,0) gives (0,1,0).
                        Vector3 up = Vector3.Cross(direction, right).normalized;

                        transform.rotation = Quaternion.LookRotation(direction, up);
                    }
                    else
                    {
                        Matrix4x4 targetL2WT = target.transform.localToWorldMatrix;
                        Matrix4x4 selfW2LP = transform.parent.worldToLocalMatrix;

                        Vector3 direction = selfW2LP.MultiplyVector(targetL2WT.MultiplyVector(Vector3.forward)).normalized;
                        Vector3 right = selfW2LP.MultiplyVector(targetL2WT.MultiplyVector(Vector3.right)).normalized;
                        Vector3 up = Vector3.Cross(direction, right);

                        transform.localRotation = Quaternion.LookRotation(direction, up);
                    }

                    break;
                }

            case Mode.SnapXYAxisAndPosition:
                {
                    transform.position = target.transform.position;

                    if (IgnoreScale || transform.parent == null)
                    {
                        Matrix4x4 targetL2WT = target.transform.localToWorldMatrix;
                        Vector3 right = targetL2WT.MultiplyVector(Vector3.right).normalized;
                        Vector3 up = targetL2WT.MultiplyVector(Vector3.up).normalized;
                        // Forward comes from right × up. For an unrotated target, (1,0,0) ×
                        // (0,1,0) gives (0,0,1), so the target's own forward axis is never read.
                        Vector3 direction = Vector3.Cross(right, up).normalized;

                        transform.rotation = Quaternion.LookRotation(direction, up);
                    }
                    else
                    {
                        Matrix4x4 targetL2WT = target.transform.localToWorldMatrix;
                        Matrix4x4 selfW2LT = transform.parent.worldToLocalMatrix;

                        Vector3 right = selfW2LT.MultiplyVector(targetL2WT.MultiplyVector(Vector3.right)).normalized;
                        Vector3 up = selfW2LT.MultiplyVector(targetL2WT.MultiplyVector(Vector3.up)).normalized;
                        Vector3 direction = Vector3.Cross(right, up);

                        transform.localRotation = Quaternion.LookRotation(direction, up);
                    }

                    break;
                }

        }

    }
}
