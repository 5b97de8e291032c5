/*
 * Draws a row of stars over a battle object. SetObject caches the references, names the GameObject
 * after the visual, and turns on one star per earned star and one socket per possible star.
 * Visibility goes through CanvasGroup alpha, not activation; Start begins hidden and LateUpdate
 * shows it for objects whose sim is an RTSBattleObject. Placement projects the visual position to
 * viewport coordinates, then converts them into the grandparent rect's local space.
 */
using EVVONEX.PELMEVEL.RTS;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class BuildingStarIndicator : MonoBehaviour
{
    private RectTransform mRectTransform;
    EVVONEX.UX.RTS.RTSBaseObjectUX mObject;
    BuilderTerrain mTerrain;

    public List<Transform> StarSockets;
    public List<Transform> Stars;

    private CanvasGroup mCanvasGroup;

    /// <summary>
    /// Unchanged values are ignored. Alpha is set to 1 or 0, and without a CanvasGroup only the
    /// flag changes.
    /// </summary>
    bool Visible
    {
        get { return _visible; }
        set
        {
            if (value == _visible)
            {
                return;
            }

            if (mCanvasGroup != null)
            {
                mCanvasGroup.alpha = (value == true) ? 1.0f : 0.0f;
            }

            _visible = value;
        }
    }
    bool _visible;

    public void UpdatePosition()
    {
        // While hidden no work is done, so the UpdatePosition calls made before the first visible
        // frame return immediately.
        if (!Visible || mTerrain == null || mTerrain.ActiveCamera == null || mObject == null || mObject.Visual == null || mObject.Visual.transform == null || transform.parent == null)
        {
            return;
        }

        Vector3 pos = Vector3.zero;

        // calculate target position
        Vector2 offset = mTerrain.ActiveCamera.WorldToViewportPoint(mObject.GetVisualPosition());
        offset.x *= transform.parent.parent.GetComponent<RectTransform>().sizeDelta.x;
        offset.y *= transform.parent.parent.GetComponent<RectTransform>().sizeDelta.y;

        // Example: viewport (0.5, 0.25) with a 1000x800 grandparent and pivot (0.5, 0.5) scales to
        // (500, 200), shifts to (0, -200), and lands at (0, -220) after the 20-unit drop.
        offset.x -= transform.parent.parent.GetComponent<RectTransform>().sizeDelta.x * transform.parent.parent.GetComponent<RectTransform>().pivot.x;
        offset.y -= transform.parent.parent.GetComponent<RectTransform>().sizeDelta.y * transform.parent.parent.GetComponent<RectTransform>().pivot.y;
        pos = (Vector3)(offset - new Vector2(0, 20));

        // adjust scale and position
        mRectTransform.localScale = Vector3.one;
        mRectTransform.anchoredPosition = pos;
        // z is zeroed so the stars stay in the canvas plane.
        mRectTransform.localPosition = new Vector3(mRectTransform.localPosition.x, mRectTransform.localPosition.y, 0);

    }

    public void SetObject(EVVONEX.UX.RTS.RTSBaseObjectUX obj, int stars, int maxStars, BuilderTerrain terrain)
    {
        mRectTransform = GetComponent<RectTransform>();
        mObject = obj;
        mTerrain = terrain;
        name = string.Format("{0} (StarIndicator)", obj.Visual.name);

        // StarSockets is indexed by the Stars count, so it needs at least as many entries.
        // Example: 2 stars with max 3 lights stars 0-1 and sockets 0-2.
        for (int i = 0; i < Stars.Count; ++i)
        {
            Stars[i].gameObject.SetActive(stars > i);
            StarSockets[i].gameObject.SetActive(maxStars > i);
        }


        UpdatePosition();
    }


    void Start()
    {
        UpdatePosition();

        mCanvasGroup = gameObject.GetComponent<CanvasGroup>();

        // Setting _visible true first makes Visible = false a real change, so the setter writes
        // alpha 0.
        _visible = true;
        Visible = false;
    }

    void LateUpdate()
    {
        if (mObject == null)
        {
            return;
        }

        RTSBattleObject sim = mObject.SimObject as RTSBattleObject;
        if (sim != null)
        {
            // Unity runs LateUpdate only for active, enabled behaviours, so this turns the stars
            // visible once the sim object is a battle object.
            Visible = isActiveAndEnabled;

            if (Visible)
            {
                UpdatePosition();
            }
        }
    }

    void OnDestroy()
    {
        mRectTransform = null;
        mObject = null;
        mTerrain = null;
        mCanvasGroup = null;
    }
}
