/*
 * Fills a tooltip with one row per stat type and amount, then fades and scales it in next to a
 * target object. Rows are child objects under StatContainer. They are reused by index and made
 * from StatPrefab only when there are too few. Positioning and the animation values
 * (ObjectAttached, alphaStart, scaleEnd, animationTime, IsSide) come from the Tooltip base. Hide
 * plays the same tweens backwards and deactivates the tooltip when they finish.
 */
using EVVONEX.Core.Math;
using System.Collections.Generic;
using UnityEngine;

public class StatTooltip : Tooltip
{
    public Transform StatContainer;
    public GameObject StatPrefab;

    public void Setup(GameObject objectToAttach, List<MiniInfoObj.Types> types, List<FixedPointNumber> amounts, Camera camera = null)
    {
        // With no types, the tooltip is left exactly as it was: it is neither filled, shown nor
        // hidden.
        if(types.Count == 0)
        {
            return;
        }
        for (int i = 0; i < types.Count; i++)
        {
            // A type at an index past the end of amounts is skipped, and the row at that index
            // keeps its earlier contents and visibility.
            if (amounts.Count > i)
            {
                MiniInfoObj obj = null;
                if (StatContainer.childCount > i)
                {
                    obj = StatContainer.GetChild(i).GetComponent<MiniInfoObj>();
                }
                else
                {
                    obj = Instantiate(StatPrefab).GetComponent<MiniInfoObj>();
                }
                obj.Setup(types[i], amounts[i]);
                obj.transform.SetParent(StatContainer);
                obj.gameObject.SetActive(true);
            }
        }

        // Rows past the number of types are hidden and kept for reuse. For example, 3 types and 5
        // children hides children 3 and 4.
        for (int i = types.Count; i < StatContainer.childCount; i++)
        {
            StatContainer.GetChild(i).gameObject.SetActive(false);

        }
            ObjectAttached = objectToAttach;
        WorldSpaceUICamera = camera;

        // With no object to attach to, the parent object is hidden and no animation runs.
        if (ObjectAttached == null)
        {
            transform.parent.gameObject.SetActive(false);
            return;
        }
        Vector3 position = GetClosestOnScreenPosition();
        // Side placement replaces the default position that was just computed.
        if (IsSide)
        {
            position = GetClosestOnScreenPositionSide();
        }
        gameObject.transform.position = position;
        transform.parent.gameObject.SetActive(true);
        transform.gameObject.SetActive(true);
        // Stopping running tweens first means a Hide still in progress cannot finish later and
        // deactivate the tooltip that is now being shown.
        LeanTween.cancel(gameObject);
        // Alpha and scale are set to their start values first, so each show animates from the same
        // state.
        GetComponent<CanvasGroup>().alpha = alphaStart;
        LeanTween.value(gameObject, a =>
        {
            GetComponent<CanvasGroup>().alpha = a;
        }, alphaStart, alphaEnd, animationTime).setEase(LeanTweenType.easeInOutQuart);
        transform.localScale = new Vector3(scaleStart, scaleStart, 1f);
        LeanTween.value(gameObject, a =>
        {
            transform.localScale = new Vector3(a, a, 1f);
        }, scaleStart, scaleEnd, animationTime).setEase(LeanTweenType.easeInOutQuart);
        IsHiding = false;
    }
    // Use this for initialization
    void Start()
    {

    }

    public void Hide()
    {
        // An inactive tooltip is already hidden, so no tweens are started for it.
        if(!gameObject.activeInHierarchy)
        {
            return;
        }
        LeanTween.cancel(gameObject);
        // These run from the end values back to the start values. Only the alpha tween deactivates
        // this object when it finishes, and the parent stays active.
        LeanTween.value(gameObject, a =>
        {
            GetComponent<CanvasGroup>().alpha = a;
        }, alphaEnd, alphaStart, animationTime).setEase(LeanTweenType.easeInOutQuart).setOnComplete(() =>
        {
            gameObject.SetActive(false);
        });
        LeanTween.value(gameObject, a =>
        {
            transform.localScale = new Vector3(a, a, 1f);
        }, scaleEnd, scaleStart, animationTime).setEase(LeanTweenType.easeInOutQuart);
    }

    // Update is called once per frame
    void Update()
    {

    }
}
