/*
 * Moves the object by Direction units per second each frame, along world or local axes as Space
 * selects.
 */
using UnityEngine;

public class Drift : MonoBehaviour
{
    public Vector3 Direction;
    public Space Space;

    private Transform transformCache;

    void Awake() {
        transformCache = transform;
    }

    void Update() {
        transformCache.Translate(Time.deltaTime * Direction, Space);
    }
}
