/*
 * Keeps a progress widget on screen over a world object and drives a slider and an optional spawn
 * animation from a value and a limit. LateUpdate places it again each frame through
 * SetWorldPosition and shows it only while the battle sim is running. If the tracked object is
 * null, the widget destroys itself. SetIcon stores the unit that a building's socketed unit card
 * spawns. The UpdateValue overloads drive the animator's Spawn parameter only when that unit and
 * an Animator have both been found. The two-argument UpdateValue divides by the limit stored by
 * the three-argument one, so that limit must be set first.
 */
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using UnityEngine;
using UnityEngine.UI;

public class CooldownWidget : MonoBehaviour
{
    public Slider ProgressBar;
    private RTSBaseObjectVisual mWorldObj;
    public Image UnitImage;
    public Transform Offset;
    public bool mUsingOffset = false;
    /// <summary>
    /// -1 means no value has been set yet, which lets the first three-argument update through even
    /// when the value and limit match their starting targets.
    /// </summary>
    public float mPreviousValue = -1;
    public float mPreviousLimit = -1;
    private float mRollSpeed = 0.5f;
    private float mTargetValue = -1f;

    public static readonly int cAnimIdSpawn = BFAnimatorUtils.StringToHash("Spawn");
    private Animator anim;
    ProtoUnit UnitSpawning;
    void LateUpdate()
    {
        SetWorldPosition(mWorldObj);

        if (!Anvil.BattleSim.mBattleRunning)
        {
            gameObject.SetActive(false);
        }
        else
        {
            gameObject.SetActive(true);
        }
    }

    public void RefreshData(float startTime, float maxTime)
    {
        UpdateValue(startTime, maxTime, true);
    }



    /// <summary>
    /// Turns the object's world position into a viewport point (0 to 1) and then into the
    /// grandparent RectTransform's space: multiply by its size, then subtract size times pivot. For
    /// example, viewport x 0.75 with width 1000 and pivot 0.5 gives 750 - 500 = 250. A widget with
    /// no parent keeps the object but is not placed.
    /// </summary>
    public void SetWorldPosition(RTSBaseObjectVisual obj)
    {
        if (obj == null)
        {
            Object.Destroy(gameObject);
            return;
        }

        this.mWorldObj = obj;
        if (transform.parent == null)
        {
            return;
        }

        // Scales the widget to the camera's current scale, so it keeps pace with camera zoom.
        var mScale = mWorldObj.UXObject.BaseModeUX.TerrainVisual.ActiveCamera.GetComponent<CameraControl>().GetCurrentScale();
        Vector2 pos = Vector2.one;
        // Fetched again on every placement, and read later by UpdateValue for the Spawn parameter.
        anim = mWorldObj.GetComponentInChildren<Animator>();

        gameObject.transform.localScale = new Vector3(mScale, mScale, mScale);

        if (!mUsingOffset)
        {
            pos = Anvil.ActiveUX.TerrainVisual.ActiveCamera.WorldToViewportPoint(obj.transform.position);
            pos.x *= this.transform.parent.parent.GetComponent<RectTransform>().sizeDelta.x;
            pos.y *= this.transform.parent.parent.GetComponent<RectTransform>().sizeDelta.y;
            pos.x -= this.transform.parent.parent.GetComponent<RectTransform>().sizeDelta.x * this.transform.parent.parent.GetComponent<RectTransform>().pivot.x;
            pos.y -= this.transform.parent.parent.GetComponent<RectTransform>().sizeDelta.y * this.transform.parent.parent.GetComponent<RectTransform>().pivot.y;

        }

        // A child named "Indicator", when there is one, replaces the position worked out above,
        // and is used even when mUsingOffset skipped that step.
        Offset = mWorldObj?.gameObject.transform.Find("Indicator");
        if (Offset != null)
        {
            pos = Anvil.ActiveUX.TerrainVisual.ActiveCamera.WorldToViewportPoint(Offset.position);
            pos.x *= this.transform.parent.parent.GetComponent<RectTransform>().sizeDelta.x;
            pos.y *= this.transform.parent.parent.GetComponent<RectTransform>().sizeDelta.y;
            pos.x -= this.transform.parent.parent.GetComponent<RectTransform>().sizeDelta.x * this.transform.parent.parent.GetComponent<RectTransform>().pivot.x;
            pos.y -= this.transform.parent.parent.GetComponent<RectTransform>().sizeDelta.y * this.transform.parent.parent.GetComponent<RectTransform>().pivot.y;
        }
        GetComponent<RectTransform>().anchoredPosition = pos;
        // Setting local z to zero after anchoring keeps the widget on its parent's plane.
        GetComponent<RectTransform>().localPosition = new Vector3(GetComponent<RectTransform>().localPosition.x, GetComponent<RectTransform>().localPosition.y, 0);
    }

    /// <summary>
    /// Hides the unit image. If the tracked object's building has a unit card socketed, it stores
    /// that card's unit proto for the building's star level. mWorldObj must already be set by
    /// SetWorldPosition.
    /// </summary>
    public void SetIcon(Sprite icon)
    {
        UnitImage.gameObject.SetActive(false);


        var baseObjUX = mWorldObj.UXObject;
        if (baseObjUX != null)
        {
            var currentProtoBuilding = baseObjUX.ProtoBuilding;

            if (currentProtoBuilding != null)
            {
                var card = currentProtoBuilding.SocketedCardId.Proto as ProtoCard;
                if (currentProtoBuilding.SocketedCardId.IsNotNull && card.IsUnitCard)
                {
                    UnitSpawning = card.GetProtoForLvl(currentProtoBuilding.Stars) as ProtoUnit;                   
                }
            }
        }
    }

    /// <summary>
    /// Tween completion callback: it snaps the tweened value to the last target.
    /// </summary>
    void FinishTween()
    {
        this.mPreviousValue = mTargetValue;
    }

    void UpdateTween(float value)
    {
        this.mPreviousValue = value;
    }

    /// <summary>
    /// Runs when the value or limit changes, or before the first value is set. force_ sets the
    /// tweened value at once; otherwise LeanTween rolls it there over mRollSpeed seconds. The
    /// slider itself is set straight to newValue / newLimit, so 3 of 12 gives 0.25.
    /// </summary>
    public void UpdateValue(float newValue, float newLimit, bool force_ = false)
    {
        // Always run this in case our previous limit differs
        if (newValue != mTargetValue || newLimit != mPreviousLimit || mPreviousValue == -1f)
        {
            if (force_)
            {
                mPreviousValue = newValue;
            }
            else
            {
                LeanTween.value(gameObject, mPreviousValue, newValue, mRollSpeed)
                    .setOnUpdate(UpdateTween)
                    .onComplete += FinishTween;
            }

            mTargetValue = newValue;
            mPreviousLimit = newLimit;
            if (ProgressBar != null)
            {
                ProgressBar.value = newValue / newLimit;

                if (UnitSpawning != null && anim != null)
                {
                    // Ratios up to 1.1 are passed to the Spawn float. Anything above that sets it
                    // back to 0.
                    if (ProgressBar.value <= 1.1f)
                    {
                        anim.SetFloat(cAnimIdSpawn, ProgressBar.value);
                    }
                    else
                    {
                        anim.SetFloat(cAnimIdSpawn, 0f);
                    }
                }
            }
        }
    }


    /// <summary>
    /// Works like the overload above, but uses the last stored limit. It treats mTargetValue == -1
    /// as the never-set case.
    /// </summary>
    public void UpdateValue(float newValue, bool force_ = false)
    {
        if (newValue != mTargetValue || mTargetValue == -1)
        {
            if (force_)
            {
                mPreviousValue = newValue;
            }
            else
            {
                LeanTween.value(gameObject, mPreviousValue, newValue, mRollSpeed)
                    .setOnUpdate(UpdateTween)
                    .onComplete += FinishTween;
            }

            mTargetValue = newValue;

            if (ProgressBar != null)
            {
                ProgressBar.value = newValue / mPreviousLimit;

                if (UnitSpawning != null && anim != null)
                {
                    if (ProgressBar.value <= 1.1f)
                    {
                        anim.SetFloat(cAnimIdSpawn, ProgressBar.value);
                    }
                    else
                    {
                        anim.SetFloat(cAnimIdSpawn, 0f);
                    }
                }
            }
        }
    }
}
