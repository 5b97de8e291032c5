/*
 * Shakes the render-mode camera once, after a delay. Start finds the Camera under
 * BFRenderMode.mCameraPrefabObj, records its local position and starts Shake. For duration seconds
 * the coroutine jitters the camera's local X and Y, then puts it back.
 */
using System.Collections;
using EVVONEX.Anvil;
using EVVONEX.UX.RTS;
using UnityEngine;

public class FX_Cam_Battle_Shake_01 : MonoBehaviour
{
    public float duration;
    public float magnitude;
    public float delay;
    public float rampIn;
    public float rampOut;

    public Camera ShakeCamera;
    protected Vector3 originalPos;
    protected float currentMagnitude;

    public bool buildMode;

    
    void Start()
    {
        var buildModeUX = EVVONEX.Anvil.Anvil.ActiveUX as RTSBuildModeUX;
        if (buildModeUX == null && buildModeUX) return;
    
        //get the render mode camera
        ShakeCamera = BFRenderMode.mCameraPrefabObj.GetComponentInChildren<Camera>();
        // This is recorded before any offset is applied. Every frame's jitter and the final reset
        // are measured from this spot.
        originalPos = ShakeCamera.transform.localPosition;
        currentMagnitude = 0f;
        StartCoroutine(Shake());
    }
    
    IEnumerator Shake()
    {
        yield return new WaitForSeconds(delay);
        float elapsedTime = 0.0f;

        while (elapsedTime < duration)
        {
            // Unscaled delta, so the shake's length counts real time whatever the game's time
            // scale is.
            elapsedTime += Time.unscaledDeltaTime;

            //Calculates a damping value which makes sure the X Y axis never get higher than a set magnitude.
            float ratio = elapsedTime / duration;
            // damp stays 1 for the first three quarters, then falls linearly to 0. At ratio 0.875,
            // 4*0.875-3 = 0.5, so damp is 0.5.
            float damp = 1.0f - Mathf.Clamp(4.0f * ratio - 3.0f, 0.0f, 1.0f);

            // Each axis gets a fresh value in [-1, 1] every frame, so magnitude 0.2 caps the
            // offset at 0.2 either way.
            float x = Random.value * 2.0f - 1.0f;
            float y = Random.value * 2.0f - 1.0f;
            LeanTween.value(gameObject, SetCurrentMagnitude, 0, magnitude, duration * rampIn);
            x *= magnitude * damp;
            y *= magnitude * damp;
            //apply this to camera
            ShakeCamera.transform.localPosition =
                new Vector3(x + originalPos.x, y + originalPos.y, originalPos.z);

            yield return null;
        }

        ShakeCamera.transform.localPosition = originalPos;
    }

    void SetCurrentMagnitude(float val)
    {
        currentMagnitude = val;
    }
}
