using System;
using System.Collections.Generic;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Unity;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// A banner carousel. SetupOfferItems builds the slides from the "Banners" proto sorted by
/// Priority, and once assets load it moves the last slide to the front, shows the object and makes
/// one dot per slide. Update calls Slide every DelayBetweenCycle seconds; Slide tweens the
/// container by one slide width and bounces between the first and last slides. The drag handlers
/// pause cycling, cancel the running tween and, when dragging ends, take the slide index from the
/// ScrollRect's normalized position.
/// </summary>
public class CyclingImages : MonoBehaviour, IEndDragHandler, IBeginDragHandler
{
    public RectTransform ImagesContainer;
    public float DelayBetweenCycle;

    public ScrollRect Scroll;
    public Transform DotsContainer;
    public Sprite DotOn;
    public Sprite DotOff;
    public GameObject DotPrefab;

    public bool dragging = false;
    private float _timeSinceLastCycle;
    private bool _dragging;
    private int _currentSlideIndex;
    /// <summary>
    /// True means the next step moves the content right, toward index 0.
    /// </summary>
    private bool _slideRight = false;
    /// <summary>
    /// Measured from the first slide on the first Slide call and reused after that, since 0 means
    /// "not measured yet".
    /// </summary>
    private float _childWidth;
    private Image[] _dots;
    /// <summary>
    /// Number of slides, set only after assets finish loading. It stays 0 before then, so Update
    /// and UpdateDots do nothing.
    /// </summary>
    private int children;

    // Sounds
    public string ChangeSound;
    public int currentTween = -1;
    private int _currentTween = -1;

    private AssetRequestCache mAssetRequestCache = new AssetRequestCache();

    void Update()
    {
        if (_dragging || children <= 1)
        {
            return;
        }
        // The frame that fires resets the timer without adding deltaTime, so each cycle lasts at
        // least DelayBetweenCycle.
        if (_timeSinceLastCycle >= DelayBetweenCycle)
        {
            _timeSinceLastCycle = 0;
            Slide();
        }
        else
        {
            _timeSinceLastCycle += Time.deltaTime;
        }
    }

    private void Slide(int index = -1)
    {
        if (_dragging)
        {
            return;
        }

        if (!string.IsNullOrEmpty(ChangeSound))
        {
            BFAudioManager.PlaySound(ChangeSound);
        }

        if (_childWidth == 0)
        {
            _childWidth = ImagesContainer.GetChild(0).GetComponent<RectTransform>().rect.width;
        }

        // Stops any running tween so the new one starts from the current position.
        LeanTween.cancel(ImagesContainer.gameObject);
        Vector2 destination;
        Vector2 current = ImagesContainer.anchoredPosition;

        // The index moves like a ping-pong. With 3 slides it goes 0, 1, 2 (switch to right), 1, 0
        // (switch to left), and so on.
        if (_slideRight)
        {
            destination = new Vector2(current.x + _childWidth, 0);
            if (--_currentSlideIndex == 0)
            {
                _slideRight = false;
            }
        }
        else
        {
            destination = new Vector2(current.x - _childWidth, 0);
            // The far end comes from the container's live child count rather than the cached
            // children field.
            if (++_currentSlideIndex == ImagesContainer.childCount - 1)
            {
                _slideRight = true;
            }
        }

        // The tween id is kept so OnBeginDrag can cancel it, and the dots update 0.4 seconds into
        // the 0.75-second move.
        _currentTween = LeanTween.value(ImagesContainer.gameObject, v => { ImagesContainer.anchoredPosition = v; }, current, destination, 0.75f).setEase(LeanTweenType.easeOutQuart).id;
        LeanTween.delayedCall(0.4f, UpdateDots);
    }

    public void SetupOfferItems()
    {
        // Stays hidden until the banner assets are ready in the callback below.
        gameObject.SetActive(false);
        ProtoDialog pd = RTSData.LoadedData.GetProtoObject<ProtoDialog>("Banners", false);
        List<ProtoDialog.ProtoDialogObject> dialogObjects = pd.DialogObjects;

        // Ascending order puts lower Priority values first. The sort is done in place on
        // pd.DialogObjects, which the loop below reads.
        dialogObjects.Sort(delegate (ProtoDialog.ProtoDialogObject x, ProtoDialog.ProtoDialogObject y)
        {
            return x.Priority.CompareTo(y.Priority);
        });

        for (int i = 0; i < pd.DialogObjects.Count; i++)
        {
            // Inside this loop, gameObject is the new slide and hides the component's own
            // gameObject. In the callback below, it refers to the carousel again.
            GameObject gameObject = TemplateDialog.CreateObject(pd.DialogObjects[i], mAssetRequestCache, ImagesContainer);

            //add a layout element to the template object
            LayoutElement le = gameObject.AddComponent<LayoutElement>();
            // Each slide is given the size of the container's parent, so one slide fills the
            // visible area.
            Rect rect = ImagesContainer.parent.GetComponent<RectTransform>().rect;
            le.preferredHeight = rect.height;
            le.preferredWidth = rect.width;
            gameObject.transform.localScale = Vector3.one;
        }

        mAssetRequestCache.WaitForRequests(delegate (MultiAssetRequest requests)
        {
            if (ImagesContainer == null)
            {
                return;
            }
            // The last created slide becomes the first sibling. For example, slides A, B, C become
            // C, A, B.
            GameObject firstChild = ImagesContainer.GetChild(ImagesContainer.childCount - 1).gameObject;
            firstChild.transform.SetAsFirstSibling();
            
            gameObject.SetActive(true);

            int existingDotsCount = DotsContainer.childCount;

            // setup bottom nav dots
            children = ImagesContainer.childCount;
            if (children > 1)  // only set dots up when there are more than 1 image
            {
                // Dots are cloned from the first existing dot, and only enough are added to reach
                // one per slide; none are removed.
                for (int i = existingDotsCount; i < children; i++)
                {
                    GameObject go = Instantiate(DotsContainer.GetChild(0).gameObject);
                    go.GetComponent<Image>().sprite = DotOff;
                    go.transform.SetParent(DotsContainer);
                    go.transform.SetAsLastSibling();
                }

                // Collected in hierarchy order, so dot i matches slide index i in UpdateDots.
                _dots = DotsContainer.GetComponentsInChildren<Image>();

                UpdateDots();
            }
            else
            {
                DotsContainer.gameObject.SetActive(false);
            }
        });
    }

    public void OnEndDrag(PointerEventData data)
    {
        _timeSinceLastCycle = 0;
        _dragging = false;
        // The middle slides keep the previous direction; only reaching an end forces the next step
        // inward.
        _currentSlideIndex = GetIndexFromDrag();
        if (_currentSlideIndex == 0)
        {
            _slideRight = false;
        }
        else if (_currentSlideIndex == children - 1)
        {
            _slideRight = true;
        }
        UpdateDots();
    }

    public void UpdateDots()
    {
        // The == null test catches an object already destroyed by Unity when the delayed call from
        // Slide arrives.
        if (this == null || gameObject == null)
        {
            return;
        }
        if (children <= 1)
        {
            return;
        }
        int ind = _currentSlideIndex;

        for (int i = 0; i < _dots.Length; i++)
        {
            _dots[i].sprite = ind == i ? DotOn : DotOff;
        }
    }

    private int GetIndexFromDrag()
    {
        int closest = 0;
        float distance = float.MaxValue;

        for (int i = 0; i < children; i++)
        {
            // A slide's normalized position is i / (children - 1). For example, with 4 slides
            // they are 0, 1/3, 2/3 and 1.
            float pos = (float) i / (children - 1);
            // For example, a position of 0.4 with 4 slides gives distances 0.4, 0.067, 0.267 and
            // 0.6, so index 1 is chosen.
            float newDist = Mathf.Abs(pos - Scroll.horizontalNormalizedPosition);

            if (newDist < distance)
            {
                closest = i;
                distance = newDist;
            }
        }

        return closest;
    }

    /// <summary>
    /// Stops the running slide tween so it no longer moves the container during the drag, and
    /// clears the id so the cancel is not repeated.
    /// </summary>
    public void OnBeginDrag(PointerEventData data)
    {
        _dragging = true;
        if (_currentTween != -1)
        {
            LTDescr desc = LeanTween.description(_currentTween);
            if (desc != null)
            {
                LeanTween.cancel(desc.ltRect, _currentTween);
            }
            _currentTween = -1;
        }
    }
}
