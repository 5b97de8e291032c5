/*
 * Animates the _Dissolve shader value on this object's renderer with LeanTween, through a property
 * block, starting after delay. dissolve runs once from range.x to range.y; inout goes there and
 * back.
 */
using UnityEngine;

public class FX_Dissolve : MonoBehaviour
{
    public enum Action
    {
        dissolve,
        inout
    }

    public Action action;
    public Vector2 range;
    public float delay;
    public float duration;
    float time;

    GameObject fx;
    Renderer fxRender;
    MaterialPropertyBlock matBlock;
    /// <summary>
    /// Static, so all instances share it; each Start assigns the same ID again.
    /// </summary>
    static int dissolveID;

    void Start()
    {
        fx = gameObject;
        fxRender = fx.GetComponent<Renderer>();
        matBlock = new MaterialPropertyBlock();
        dissolveID = Shader.PropertyToID("_Dissolve");

        switch (action)
        {
            case Action.dissolve:
                time = duration;
                // Invoke finds the method by name, so renaming Dissolve or InOut must be matched
                // in these strings.
                Invoke("Dissolve", delay);
                break;

            case Action.inout:
                // Only the return leg uses this half: a duration of 2 gives 2 s forward, then 1 s
                // back.
                time = duration * 0.5f;
                Invoke("InOut", delay);
                break;
        }
    }

    void Dissolve()
    {
        LeanTween.value(gameObject, range.x, range.y, time).setOnUpdate(
        (float dissolve) => {
            matBlock.SetFloat(dissolveID, dissolve);
            fxRender.SetPropertyBlock(matBlock);
        });
    }

    void InOut()
    {
        LeanTween.value(gameObject, range.x, range.y, duration).setEase(LeanTweenType.easeOutSine).setOnUpdate(
        (float dissolve) => {
            matBlock.SetFloat(dissolveID, dissolve);
            fxRender.SetPropertyBlock(matBlock);
        }).setOnComplete(
        () => {
            LeanTween.value(gameObject, range.y, range.x, time).setEase(LeanTweenType.easeOutCirc).setOnUpdate(
            (float dissolve) => {
                matBlock.SetFloat(dissolveID, dissolve);
                fxRender.SetPropertyBlock(matBlock);
            });        
        });
    }
}
