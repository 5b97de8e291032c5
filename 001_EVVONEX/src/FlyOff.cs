/*
 * Shows a pooled UI popup of text, an image or both at a world object or a given position, floats
 * it along the y axis with a LeanTween value tween, fades it out over the last half of its life
 * and then turns it off. CreateNewFlyoff or ResetData stores a FlyOffObject and a container but
 * shows nothing. SendFlyOff parents, positions and scales the element and starts the tween.
 * LateUpdate then re-anchors it each frame as the camera or target moves, counts down the delay
 * and the lifetime, and calls Deactivate, which sets Finished. The FlyOffObject is shared: the
 * tween closure reads StartingPos.y on every step while LateUpdate rewrites StartingPos, so
 * re-anchoring moves the whole path.
 */
using System;
using EVVONEX;
using EVVONEX.Anvil;
using EVVONEX.UX;
using EVVONEX.UX.RTS;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class FlyOff : MonoBehaviour
{
    /// <summary>
    /// Chooses which children SendFlyOff turns on: the text, the image, or both.
    /// </summary>
    public enum FlyOffType
    {
        textonly,
        imageonly,
        textimage
    }

    /// <summary>
    /// Only header changes anything: SendFlyOff then sets MessageText.font to FontHeader.
    /// </summary>
    public enum FontType
    {
        body,
        header
    }

    /// <summary>
    /// Message data is passed in as a plain object and cast back to this type. The FlyOff keeps a
    /// reference to it and writes StartingPos and worldLocation back into it while it runs.
    /// </summary>
    public class FlyOffObject
    {
        public string text;
        public RectTransform parent;
        public Vector3 StartingPos;
        public float sizeOfFlyOff = 1f;
        /// <summary>
        /// Evaluated from Screen.height when the object is constructed, so a 1080 px screen gives
        /// 135 units of travel. A negative value moves the element down instead of up.
        /// </summary>
        public float distanceToFly = Screen.height / 8f;
        public RTSBaseObjectUX worldObject;
        public Vector3 worldLocation;
        public Color color = Color.white;
        /// <summary>
        /// Used as a duration in seconds, not as a speed. It sets both the tween length and the
        /// lifetime, and fading starts once less than half of it remains.
        /// </summary>
        public float flySpeed = 2.5f;
        public Sprite itemImage;
        public FlyOffType type;
        /// <summary>
        /// Copied into mDelay on create or reset. It holds back both the tween start and the
        /// lifetime countdown.
        /// </summary>
        public float delay = 0f;
        /// <summary>
        /// When true, the element is placed by world position with a fixed offset of 70 up from the
        /// target. When false, it is placed by anchoredPosition in the parent's camera space.
        /// </summary>
        public bool overlayItem = true;
        /// <summary>
        /// Keeps the fly-off alive after worldObject or its Visual is gone, following the last
        /// recorded worldLocation instead.
        /// </summary>
        public bool DontDestroyWithParent = false;
        /// <summary>
        /// Treats StartingPos as a UI position and keeps the element horizontally inside the parent
        /// rect.
        /// </summary>
        public bool uiSpace = false;
        public FontType fontType = FontType.body;
    }

    public TMP_FontAsset FontHeader;
    public TextMeshProUGUI MessageText;
    public Image Image;

    /// <summary>
    /// Null until CreateNewFlyoff or ResetData runs; LateUpdate does nothing while it is null.
    /// </summary>
    private FlyOffObject mFly;
    private bool mActive = false;
    private float mDelay = 0.0f;
    private bool mFinished = false;
    /// <summary>
    /// Last anchor position applied. LateUpdate compares each newly computed anchor against it to
    /// detect camera or target movement.
    /// </summary>
    private Vector3 mWorldPoint;
    private int mFlyOffHandle;
    /// <summary>
    /// Remaining lifetime in seconds. It only counts down in LateUpdate once mDelay has reached
    /// zero.
    /// </summary>
    private float mLengthToFly;
    /// <summary>
    /// Absolute Time.time deadline, set in SendFlyOff as a second end condition alongside
    /// mLengthToFly.
    /// </summary>
    private float mFinishBy;

    /// <summary>
    /// LeanTween id of the running tween, or -1 when none. LateUpdate skips repositioning and the
    /// end check while it is -1.
    /// </summary>
    private int mTween = -1;

    private GameObject mContainer = null;

    public bool Active
    {
        get
        {
            return mActive;
        }
    }

    public bool Finished
    {
        get
        {
            return mFinished;
        }
    }

    public int FlyOffHandle
    {
        get
        {
            return mFlyOffHandle;
        }
        set
        {
            mFlyOffHandle = value;
        }
    }

    public GameObject Container
    {
        get
        {
            return mContainer;
        }
    }

    /// <summary>
    /// Cancels the tween first so its closure stops writing the position, then hides and unparents
    /// the element. Setting Finished is what lets FlyOffManager move this instance to its free list
    /// on its next Update.
    /// </summary>
    public void Deactivate()
    {
        if (mTween != -1)
        {
            LeanTween.cancel(mTween);
            mTween = -1;
        }
        MessageText.gameObject.SetActive(false);
        mFinished = true;
        mActive = false;
        gameObject.transform.SetParent(null);
        mContainer = null;
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Needs mFly and mContainer from CreateNewFlyoff or ResetData; a null container throws at
    /// SetParent. The element is parented before it is positioned because the camera-space
    /// conversion reads transform.parent.
    /// </summary>
    public void SendFlyOff()
    {
        mFinished = false;
        mActive = true;

        float scale = 1;

        // Not clamped here; LateUpdate limits it to the 0.75 to 1.5 range on the next frame.
        scale = Anvil.ActiveUX.TerrainVisual.ActiveCameraControl.GetCurrentScale();

        MessageText.color = mFly.color;
        Image.color = mFly.color;

        gameObject.SetActive(true);
        transform.SetParent(mContainer.transform);

        if(mFly.fontType == FontType.header && MessageText != null)
        {
            MessageText.font = FontHeader;
        }

        RectTransform rectTrans = (RectTransform)gameObject.transform;
        Vector3 position;

        // There are three anchor sources. A live world object is used first and its position is
        // also saved into worldLocation. Next comes the saved worldLocation when
        // DontDestroyWithParent is set. Otherwise the caller's StartingPos is used as given.
        if (mFly.worldObject != null && mFly.worldObject.Visual != null)
        {
            // Saving the visual position here lets the fly-off keep following this point if the
            // object disappears and DontDestroyWithParent is set.
            mFly.worldLocation = mFly.worldObject.GetVisualPosition();

            if(mFly.overlayItem == false)
            {
                position = UIHelpers.PositionFromWorldObjectCameraSpace(mFly.worldObject.Visual.transform.position, Anvil.ActiveUX.TerrainVisual, transform.parent.transform);
            }
            else
            {
                position = UIHelpers.PositionOffsetFromWorldObject(Camera.main, mFly.worldObject.Visual, transform,
                new Vector3(0, 70));
            }

            mWorldPoint = position;

            if(mFly.overlayItem)
            {
                rectTrans.position = position;
            }
            else
            {
                rectTrans.anchoredPosition = position;
            }
            
            mFly.StartingPos = position;

        }
        else if(mFly.DontDestroyWithParent == true)
        {
            if(mFly.overlayItem == false)
            {
                position = UIHelpers.PositionFromWorldObjectCameraSpace(mFly.worldLocation, Anvil.ActiveUX.TerrainVisual, transform.parent);
            }
            else
            {
                position = UIHelpers.PositionOffsetFromWorldPosition(Camera.main, mFly.worldLocation, transform,
                new Vector3(0, 70));
            }

            mWorldPoint = position;
            
            if(mFly.overlayItem)
            {
                rectTrans.position = position;
            }
            else
            {
                rectTrans.anchoredPosition = position;
            }

            // Flattens local z to 0 so the element sits in the canvas plane.
            rectTrans.localPosition = new Vector3(rectTrans.localPosition.x, rectTrans.localPosition.y, 0);
            mFly.StartingPos = position;
        }
        else
        {
            position = mFly.StartingPos;
            mWorldPoint = position;
        }

        // Repeats the placement after the branches so that the StartingPos-only case is positioned
        // too.
        if(mFly.overlayItem)
        {
            rectTrans.position = position;
        }
        else
        {
            rectTrans.anchoredPosition = position;
        }

        // Uniform scale: a camera scale of 1.2 with sizeOfFlyOff 0.5 gives 0.6 on every axis.
        transform.localScale = new Vector3(scale * mFly.sizeOfFlyOff, scale * mFly.sizeOfFlyOff, scale * mFly.sizeOfFlyOff);

        switch (mFly.type)
        {
            case FlyOffType.textonly:
                MessageText.text = mFly.text;
                MessageText.gameObject.SetActive(true);

                // Fades alpha back to 1 over one frame, undoing the fade-out left over from a
                // previous use of this pooled instance.
                MessageText.CrossFadeAlpha(1f, Time.deltaTime, true);

                Image.gameObject.SetActive(false);
                break;

            case FlyOffType.textimage:
                MessageText.text = mFly.text;
                MessageText.gameObject.SetActive(true);

                MessageText.CrossFadeAlpha(1f, Time.deltaTime, true);

                Image.gameObject.SetActive(true);
                Image.sprite = mFly.itemImage;
                Image.CrossFadeAlpha(1f, Time.deltaTime, true);
                break;

            case FlyOffType.imageonly:
                MessageText.gameObject.SetActive(false);

                Image.gameObject.SetActive(true);
                Image.sprite = mFly.itemImage;
                Image.CrossFadeAlpha(1f, Time.deltaTime, true);
                break;

            default:
                break;
        }

        // Keeps the element inside the parent's width. If the left edge (x minus half width) falls
        // below 0, x becomes half the width. If the right edge reaches the parent width, x becomes
        // the parent width minus half the width. For example, width 200, parent 1000 and x 950
        // gives x 900.
        if(mFly.uiSpace == true)
        {
            if (transform.position.x - rectTrans.rect.width / 2 < 0)
            {
                mFly.StartingPos = new Vector3(rectTrans.rect.width / 2, mFly.StartingPos.y, mFly.StartingPos.z);
            }
            else if (transform.position.x + rectTrans.rect.width / 2 >= (transform.parent as RectTransform).rect.width)
            {
                mFly.StartingPos = new Vector3((transform.parent as RectTransform).rect.width - rectTrans.rect.width / 2, mFly.StartingPos.y, mFly.StartingPos.z);
            }

            position = mFly.StartingPos;
            mWorldPoint = position;

            rectTrans.position = position;
        }

        // The deadline includes the delay: flySpeed 2.5 and delay 1 at Time.time 10 give mFinishBy
        // 13.5.
        mLengthToFly = mFly.flySpeed;
        mFinishBy = Time.time + mLengthToFly + mDelay;

        // Tweens a from 0 to distanceToFly over mLengthToFly seconds with easeOutQuart, after
        // mDelay. Each step writes only y as StartingPos.y plus a and keeps the current x, so
        // horizontal corrections from LateUpdate survive.
        mTween = LeanTween.value(gameObject, (float a) =>
        {
            if(mFly.overlayItem)
            {
                rectTrans.position = new Vector3(rectTrans.position.x, mFly.StartingPos.y + a, rectTrans.position.z);
            }
            else
            {
                rectTrans.anchoredPosition = new Vector3(rectTrans.anchoredPosition.x, mFly.StartingPos.y + a, 0);
            }

        }, 0, mFly.distanceToFly, mLengthToFly)
                    .setDelay(mDelay).setEase(LeanTweenType.easeOutQuart).id;
    }

    /// <summary>
    /// Instantiates the prefab under the container, inactive and unsent; FlyOffManager sends it
    /// once the container is active in the hierarchy. messageData must be a FlyOffObject or the
    /// cast throws. The handle is assigned by the caller.
    /// </summary>
    public static FlyOff CreateNewFlyoff(GameObject container, System.Object messageData, FlyOff.FlyOffType type = FlyOff.FlyOffType.textonly)
    {
        GameObject flyOffObjectgo = GameObject.Instantiate(EVVONEX.Anvil.Anvil.ActiveUX.FlyoffPrefab,
            container.transform.position,
            Quaternion.identity);

        // With worldPositionStays false the zero local position is kept, so the element starts at
        // the container's origin.
        flyOffObjectgo.transform.position = Vector3.zero;
        flyOffObjectgo.transform.SetParent(container.transform, false);

        FlyOff flyOff = flyOffObjectgo.
            GetComponent<FlyOff>();

        flyOff.mFly = (FlyOffObject)messageData;

        flyOffObjectgo.SetActive(false);

        flyOff.mFinished = false;
        flyOff.mActive = false;
        flyOff.mDelay = flyOff.mFly.delay;
        flyOff.mContainer = container;

        return flyOff;
    }

    /// <summary>
    /// Reuses a pooled instance by replacing its data, container, handle and delay, and clearing
    /// both flags so the manager sends it again. Tween and visibility were already cleared by
    /// Deactivate.
    /// </summary>
    public bool ResetData(GameObject container, System.Object messageData, int flyOffNumber)
    {
        mContainer = container;
        mFly = (FlyOffObject)messageData;
        mFlyOffHandle = flyOffNumber;

        mFinished = false;
        mActive = false;
        mDelay = mFly.delay;

        return true;
    }

    /// <summary>
    /// Runs after Update each frame to keep the element on its target while the camera moves. It
    /// also enforces the lifetime.
    /// </summary>
    private void LateUpdate()
    {
        if(mFly == null)
        { 
            return;
        }

        RectTransform rectTransform = (RectTransform)gameObject.transform;

        // Same horizontal clamp as in SendFlyOff, but only x is applied; the current y from the
        // tween and z are kept.
        if(mFly.uiSpace == true)
        {
            if (transform.position.x - rectTransform.rect.width / 2 < 0)
            {
                mFly.StartingPos = new Vector3(rectTransform.rect.width / 2, mFly.StartingPos.y, mFly.StartingPos.z);
            }
            else if (transform.position.x + rectTransform.rect.width / 2 >= (transform.parent as RectTransform).rect.width)
            {
                mFly.StartingPos = new Vector3((transform.parent as RectTransform).rect.width - rectTransform.rect.width / 2, mFly.StartingPos.y, mFly.StartingPos.z);
            }

            Vector3 position = mFly.StartingPos;
            mWorldPoint = position;

            rectTransform.position = new Vector3(position.x, transform.position.y, transform.position.z);
        }

        // Without a main camera no position can be computed, so every fly-off is cancelled through
        // UIManager.FlyOffInstance.
        if (Camera.main == null)
        {
            UIManager.FlyOffInstance.CancelAllFlyOffs();
            return;
        }

        float scale = 1;
        
        if(Camera.main.GetComponent<CameraControl>() != null)
        {
            scale = Camera.main.GetComponent<CameraControl>().GetCurrentScale();
        }

        // Clamps the camera scale, so 2.0 becomes 1.5 and 0.5 becomes 0.75.
        if(scale > 1.5f)
        {
            scale = 1.5f;
        }
        else if(scale < .75f)
        {
            scale = .75f;
        }

        gameObject.transform.localScale = new Vector3(scale * mFly.sizeOfFlyOff, scale * mFly.sizeOfFlyOff, scale * mFly.sizeOfFlyOff);

        // A lost target ends the fly-off at once, unless it should outlive its object or lives in
        // UI space.
        if (mFly.worldObject == null || mFly.worldObject.Visual == null)
        {
            if (mFly.DontDestroyWithParent == false && mFly.uiSpace == false)
            {
                Deactivate();
                return;
            }
        }

        // Only one counter moves per frame: the delay first, then the lifetime. A delay that
        // overshoots below zero is reset to 0 and its overshoot is not carried into the lifetime.
        if (mDelay <= 0f)
        {
            mLengthToFly -= Time.deltaTime;
        }
        else
        {
            mDelay -= Time.deltaTime;
        }

        if (mDelay < 0f)
        {
            mDelay = 0f;
        }

        // Restarts the fade to 0 each frame over the shrinking remaining time. With flySpeed 2.5
        // the fade starts when under 1.25 s remain.
        if(mLengthToFly < .5 * mFly.flySpeed)
        {
            MessageText.CrossFadeAlpha(0, mLengthToFly, true);
            Image.CrossFadeAlpha(0, mLengthToFly, true);
        }

        if (mTween != -1)
        {
            // The description is null once the tween has finished or been cancelled. In that case
            // repositioning is skipped, but the end check below still runs.
            LTDescr descr = LeanTween.description(mTween);

            if (descr != null)
            {
                MessageText.color = mFly.color;

                // must do this every frame now as camera moves around
                Vector3 position;

                if(mFly.worldObject != null && mFly.worldObject.Visual != null)
                {
                    if(mFly.overlayItem == false)
                    {
                        position = UIHelpers.PositionFromWorldObjectCameraSpace(mFly.worldObject.Visual.transform.position, Anvil.ActiveUX.TerrainVisual, transform.parent.transform);
                    }
                    else
                    {
                        position = UIHelpers.PositionOffsetFromWorldObject(Camera.main, mFly.worldObject.Visual, transform,
                new Vector3(0, 70));
                    }
                }
                else if(mFly.DontDestroyWithParent == true)
                {
                    if(mFly.overlayItem == false)
                    {
                        position = UIHelpers.PositionFromWorldObjectCameraSpace(mFly.worldLocation, Anvil.ActiveUX.TerrainVisual, transform.parent.transform);
                    }
                    else
                    {
                        position = UIHelpers.PositionOffsetFromWorldPosition(Camera.main, mFly.worldLocation, transform,
                        new Vector3(0, 70));
                    }
                }
                else
                {
                    position = mFly.StartingPos;
                }

                // When the anchor has moved, the distance already risen (current y minus old
                // anchor y) is kept and added to the new anchor. Old anchor y 100, current y 160
                // and new anchor y 90 give y 150. StartingPos is then updated so the tween
                // continues from the new base.
                if(mWorldPoint.Equals(position) == false)
                {
                    Vector3 vpos = rectTransform.position;
                    if(mFly.overlayItem == false)
                    {
                        vpos = rectTransform.anchoredPosition;
                    }

                    float distToFly = mFly.distanceToFly - (vpos.y - mWorldPoint.y);
                    
                    if(mFly .distanceToFly > 0 && distToFly < 0)
                    {
                        distToFly = 0;
                    }
                    else if(mFly.distanceToFly < 0 && distToFly > 0)
                    {
                        distToFly = 0;
                    }
                    
                    if(mFly.overlayItem)
                    {
                        rectTransform.position = new Vector3(position.x, position.y + (vpos.y - mWorldPoint.y), position.z);
                    }
                    else
                    {

                        rectTransform.anchoredPosition = new Vector3(position.x, position.y + (vpos.y - mWorldPoint.y), position.z);
                    }
                    mFly.StartingPos = position;
                    mWorldPoint = position;
                }
            }

            // Ends on whichever comes first, the spent lifetime or the wall-clock deadline. This
            // is only checked while a tween id is held.
            if (mLengthToFly <= 0 || Time.time > mFinishBy)
            {
                Deactivate();
            }
        }
    }
}
