using EVVONEX;
using EVVONEX.Core;
using EVVONEX.UX;
using TMPro;
using UnityEngine;

/// <summary>
/// Script to tween the text component up to a value when started.
/// </summary>
public class TextRoll : MonoBehaviour
{
    public bool AllowInteraction
    {
        get
        {
            return mAllowInteraction;
        }

        set
        {
            mAllowInteraction = value;
        }
    }

    public TextMeshProUGUI ResourceValue;

    /// <summary>
    /// Text to append
    /// </summary>
    public string Suffix = string.Empty;

    /// <summary>
    /// Text to prepend
    /// </summary>
    public string Prefix = string.Empty;

    public int StartRollValue;
    public int TargetRollValue;

    /// <summary>
    /// -1 marks unset: no limit shown, and no target yet, so a first roll to any value starts.
    /// </summary>
    private float mPreviousValue = -1;
    private float mPreviousLimit = -1;
    private bool mStarted;
    private float mRollSpeed = 1f;
    private float mTargetValue = -1;
    private bool mAllowInteraction = true;
    public bool Finished;
    private System.Action mCompleteCallback;

    // Use this for initialization
    private void Start()
    {
        if (ResourceValue == null)
            ResourceValue = GetComponent<TextMeshProUGUI>();

    }

    // Update is called once per frame
    private void Update()
    {
        // Repeats the last tweened value each frame until it reaches the target.
        if (mStarted && mPreviousValue != mTargetValue && ResourceValue != null)
        {
            ResourceValue.text = Prefix + (int)mPreviousValue + Suffix;
        }
    }

    /// <summary>
    /// Lands exactly on the target, because a float tween can stop short by truncation, then raises
    /// the callback.
    /// </summary>
    private void FinishTween()
    {
        mPreviousValue = mTargetValue;
        // When a limit is set the text reads "value/limit", e.g. "40/100".
        if (mPreviousLimit != -1)
            ResourceValue.text = (int)mPreviousValue + "/" + (int)mPreviousLimit;
        else
            ResourceValue.text = Prefix + (int)mPreviousValue + Suffix;

        Finished = true;

        if (mCompleteCallback != null)
        {
            mCompleteCallback();
        }
    }

    private void UpdateTween(float value)
    {
        mPreviousValue = value;
        if (mPreviousLimit != -1)
            ResourceValue.text = Prefix + (int)mPreviousValue + "/" + (int)mPreviousLimit;
        else
            ResourceValue.text = Prefix + (int)mPreviousValue + Suffix;
    }

    /// <summary>
    /// Start rolling to the target value.
    /// </summary>
    public void StartRoll()
    {
        mStarted = true;
        mPreviousValue = StartRollValue;
        mTargetValue = -1;
        UpdateValue(TargetRollValue);
    }

    /// <summary>
    /// /// Start rolling to the target value.
    /// </summary>
    /// <param name="start">Start.</param>
    /// <param name="end">End.</param>
    /// <param name="completeCallback">Finished callback.</param>
    public void StartRoll(int start, int end, System.Action completeCallback = null)
    {
        this.StartRollValue = start;
        this.TargetRollValue = end;
        mStarted = true;
        mCompleteCallback = completeCallback;
        mPreviousValue = StartRollValue;
        mTargetValue = -1;
        UpdateValue(TargetRollValue);
    }

    /// <summary>
    /// /// Update the roll to the new target value.
    /// </summary>
    /// <param name="newValue">New value.</param>
    private void UpdateValue(int newValue, bool force_ = false)
    {
        // force_ skips the tween and shows the new value at once.
        if (newValue != mTargetValue || mTargetValue == -1)
        {
            if (force_)
            {
                mPreviousValue = newValue;
            }
            else
            {
                // Each call starts a new tween without cancelling one that is already running on
                // this object.
                LeanTween.value(gameObject, mPreviousValue, newValue, mRollSpeed)
                        .setOnUpdate((value) =>
                        {
                            UpdateTween(value);
                        })
                        .onComplete += FinishTween;
            }

            mTargetValue = newValue;
            if (ResourceValue != null && force_)
            {
                ResourceValue.text = Prefix + newValue + Suffix;
            }
        }
    }
}
