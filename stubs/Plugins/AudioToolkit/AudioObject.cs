// Stand-in for the audio toolkit's AudioObject: the object of one playing sound. Nothing is heard;
// it keeps the state a playing sound has (playing, paused, fading, volume, play time) and advances
// it on the engine's frames. A sound that does not loop ends once its clip length has played; the
// object is then destroyed, as is a stopped one.
using UnityEngine;

/// <summary>
/// One playing sound.
/// </summary>
public class AudioObject : MonoBehaviour
{
    enum FadeEnd
    {
        None,
        Stop,
        Pause,
    }

    float mVolume = 1f;
    float mDelay;
    bool mStarted;
    bool mPaused;
    bool mStopped;

    float mFadeFrom = 1f;
    float mFadeTo = 1f;
    float mFadeTime;
    float mFadeElapsed;
    FadeEnd mFadeEnd;

    /// <summary>The id the sound was played by.</summary>
    public string audioID { get; private set; }

    /// <summary>The bank entry the sound was played from.</summary>
    public AudioItem audioItem { get; private set; }

    /// <summary>The sound's own volume (0..1).</summary>
    public float volume
    {
        get { return mVolume; }
        set { mVolume = Mathf.Clamp01(value); }
    }

    /// <summary>The current fade factor (0..1); 1 when not fading.</summary>
    public float fadeVolume
    {
        get
        {
            if (mFadeTime <= 0f)
                return mFadeTo;
            return Mathf.Lerp(mFadeFrom, mFadeTo, mFadeElapsed / mFadeTime);
        }
    }

    /// <summary>Length of the sound's clip in seconds.</summary>
    public float clipLength
    {
        get { return audioItem != null ? audioItem.ClipLength : 0f; }
    }

    /// <summary>Seconds of the clip played so far.</summary>
    public float audioTime { get; set; }

    internal void Init(string id, AudioItem item, float volume, float delay, float startTime)
    {
        audioID = id;
        audioItem = item;
        this.volume = volume;
        mDelay = delay;
        audioTime = startTime;
    }

    /// <summary>True while the sound plays (also while it waits out its delay); false once paused or stopped.</summary>
    public bool IsPlaying()
    {
        return !mStopped && !mPaused && mFadeEnd != FadeEnd.Pause;
    }

    /// <summary>True once paused; with returnTrueIfStillFadingOut also while fading out to a pause.</summary>
    public bool IsPaused(bool returnTrueIfStillFadingOut = true)
    {
        if (mPaused)
            return true;
        return returnTrueIfStillFadingOut && mFadeEnd == FadeEnd.Pause;
    }

    /// <summary>Stops the sound now and destroys its object.</summary>
    public void Stop()
    {
        Stop(0f);
    }

    /// <summary>Fades the sound out over fadeOutLength seconds, then stops it.</summary>
    public void Stop(float fadeOutLength)
    {
        if (mStopped)
            return;
        if (fadeOutLength <= 0f || mPaused)
        {
            Finish();
            return;
        }
        StartFade(0f, fadeOutLength, FadeEnd.Stop);
    }

    /// <summary>Fades the sound out over fadeOutLength seconds, then stops it.</summary>
    public void FadeOut(float fadeOutLength)
    {
        Stop(fadeOutLength);
    }

    /// <summary>Fades the sound in from silence over fadeInTime seconds.</summary>
    public void FadeIn(float fadeInTime)
    {
        if (mStopped)
            return;
        mFadeFrom = 0f;
        mFadeTo = 1f;
        mFadeTime = Mathf.Max(0f, fadeInTime);
        mFadeElapsed = 0f;
        mFadeEnd = FadeEnd.None;
        if (mFadeTime <= 0f)
            EndFade();
    }

    /// <summary>Pauses the sound now.</summary>
    public void Pause()
    {
        Pause(0f);
    }

    /// <summary>Fades the sound out over fadeOutTime seconds, then pauses it where it is.</summary>
    public void Pause(float fadeOutTime)
    {
        if (mStopped || mPaused)
            return;
        if (fadeOutTime <= 0f)
        {
            mPaused = true;
            mFadeEnd = FadeEnd.None;
            return;
        }
        StartFade(0f, fadeOutTime, FadeEnd.Pause);
    }

    /// <summary>Resumes a paused sound now.</summary>
    public void Unpause()
    {
        Unpause(0f);
    }

    /// <summary>Resumes a paused sound, fading it in over fadeInTime seconds.</summary>
    public void Unpause(float fadeInTime)
    {
        if (mStopped || (!mPaused && mFadeEnd != FadeEnd.Pause))
            return;
        mPaused = false;
        StartFade(1f, fadeInTime, FadeEnd.None);
    }

    /// <summary>Ends the sound and destroys its object at once.</summary>
    public void DestroyAudioObject()
    {
        Finish();
    }

    void StartFade(float to, float time, FadeEnd end)
    {
        mFadeFrom = fadeVolume;
        mFadeTo = to;
        mFadeTime = Mathf.Max(0f, time);
        mFadeElapsed = 0f;
        mFadeEnd = end;
        if (mFadeTime <= 0f)
            EndFade();
    }

    void EndFade()
    {
        FadeEnd end = mFadeEnd;
        mFadeFrom = mFadeTo;
        mFadeTime = 0f;
        mFadeEnd = FadeEnd.None;
        if (end == FadeEnd.Stop)
            Finish();
        else if (end == FadeEnd.Pause)
            mPaused = true;
    }

    void Finish()
    {
        if (mStopped)
            return;
        mStopped = true;
        AudioController.OnAudioObjectEnded(this);
        Destroy(gameObject);
    }

    void Update()
    {
        if (mStopped)
            return;

        float dt = Time.deltaTime;
        if (!mStarted)
        {
            mDelay -= dt;
            if (mDelay > 0f)
                return;
            mStarted = true;
            dt = -mDelay;
        }

        if (mFadeTime > 0f)
        {
            mFadeElapsed += dt;
            if (mFadeElapsed >= mFadeTime)
            {
                EndFade();
                if (mStopped)
                    return;
            }
        }

        if (mPaused)
            return;

        audioTime += dt;
        float length = clipLength;
        bool loop = audioItem != null && audioItem.Loop;
        if (loop)
        {
            if (length > 0f && audioTime >= length)
                audioTime %= length;
        }
        else if (audioTime >= length)
        {
            // The clip has played to its end.
            Finish();
        }
    }

    void OnDestroy()
    {
        if (!mStopped)
        {
            mStopped = true;
            AudioController.OnAudioObjectEnded(this);
        }
    }
}
