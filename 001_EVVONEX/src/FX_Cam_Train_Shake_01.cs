using System.Collections;
using UnityEngine;

public class FX_Cam_Train_Shake_01 : MonoBehaviour
{
    public float duration;

    public float magnitude;

    public Camera ShakeCamera;

    protected Vector3 originalPos;

    public float delay;
    
    void Start()
    {
        //get the render mode camera
        ShakeCamera = BFRenderMode.mCameraPrefabObj.GetComponentInChildren<Camera>();
        originalPos = ShakeCamera.transform.localPosition;
        // Invoked by method name, so the string must match the method name exactly.
        Invoke("Delay",delay);

    }

    void Delay()
    {
        // Shakes only if a cutscene is running when the delay ends; otherwise nothing happens.
        if (BFRenderMode.mCameraPrefabObj.GetComponentInChildren<CameraControl>().CutsceneHappening)
        {
            StartCoroutine(Shake());
        }
    }

    IEnumerator Shake()
    {
        float elapsedTime = 0.0f;
        // Read once as the shake starts, where the cutscene has the camera, so each offset is taken
        // from it and the reset puts the camera back there.
        originalPos = ShakeCamera.transform.localPosition;

        while (elapsedTime < duration)
        {
            // Uses scaled time, so the shake halts when timeScale is zero.
            elapsedTime += Time.deltaTime;

            //Calculates a damping value which makes sure the X Y axis never get higher than a set magnitude.
            float ratio = elapsedTime / duration;
            // Full strength for the first three quarters, then a linear fade to zero at the end.
            float damp = 1.0f - Mathf.Clamp(4.0f*ratio - 3.0f, 0.0f, 1.0f);

            float x = UnityEngine.Random.value*2.0f - 1.0f;
            float y = UnityEngine.Random.value*2.0f - 1.0f;

            x *= magnitude*damp;
            y *= magnitude*damp;

            //apply this to camera
            ShakeCamera.transform.localPosition = new Vector3(x + originalPos.x, y + originalPos.y, originalPos.z);

            yield return null;
        }
        ShakeCamera.transform.localPosition = originalPos;
    }
}
