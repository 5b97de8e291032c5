/*
 * Shows one of the Frames objects at a time and switches to the next one every Speed seconds while
 * Active is set. A Duration of zero or more stops the animation after that many seconds. The
 * countdown starts from remainingTime, which is zero until Reset runs, so Reset must be called to
 * give it the Duration. Setting ResetAnim rewinds the animation on the next Update.
 */
using UnityEngine;

public class SpriteAnim : MonoBehaviour
{
    public GameObject[] Frames;
    public float Speed = 1.0f;
    public bool Active = false;
    public float Duration = -1.0f;
    public bool RandomFrames = false;
    public bool Loop = false;
    private float timer;
    private float remainingTime;
    private int currentFrame;
    public bool ResetAnim = false;
    // Use this for initialization
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
        if (ResetAnim)
        {
            ResetAnim = false;
            Reset();
        }
        // The countdown runs whether or not the animation is Active. Once it reaches zero, every
        // later frame clears Active and hides the current frame until Reset refills remainingTime.
        if(Duration >= 0)
        { 
            remainingTime -= Time.deltaTime;
            if (remainingTime <= 0)
            {
                Active = false;
                Frames[currentFrame].SetActive(false);
            }
        }
        if (Active)
        {
            timer += Time.deltaTime;

            // Speed is seconds per frame, so a Speed of 0.1 gives about ten frame changes per
            // second. Setting timer back to zero drops any time left over.
            if (timer >= Speed)
            {
                AdvanceFrame();
                timer = 0;
            }

        }
    }

    /// <summary>
    /// Reset does not hide the frame on screen and does not change Active.
    /// </summary>
    public void Reset()
    {
        currentFrame = 0;
        remainingTime = Duration;
        timer = 0f;
    }

    public void AdvanceFrame()
    {
        // The current frame is hidden before the index moves, so only one frame is visible at a
        // time.
        Frames[currentFrame].SetActive(false);
        
        if (RandomFrames)
        {
            // The upper bound of the integer Range is excluded, and the same frame can be picked
            // twice in a row.
            currentFrame = Random.Range(0, Frames.Length);
        }
        else
        {
            currentFrame++;
            if (currentFrame >= Frames.Length)
            {
                currentFrame = 0;
            }
        }
        Frames[currentFrame].SetActive(true);
    }

    public void Play()
    {
        Active = true;
    }

    public void Stop()
    {
        Active = false;
    }
}
