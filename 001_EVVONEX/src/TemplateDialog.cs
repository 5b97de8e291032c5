/*
 * Builds a horizontally scrolling strip of dialog panels from the loaded ProtoDialog data and
 * moves through it as an endless carousel. Setup sorts the templates by Priority, makes two panels
 * per eligible template and fills each through the recursive CreateObject, which queues sprite and
 * font loads on the shared asset request cache and wires buttons through AssignButtonAction. Once
 * those requests are waited on, the strip is rotated and offset so child index
 * currentlySelectedChild sits in view. ClickLeft, ClickRight and OnEndDrag tween the strip by one
 * panel width, then move an end panel to the other end and snap back, so the visible index and
 * offset match between moves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EVVONEX;
using EVVONEX.Core;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Unity;
using EVVONEX.UX;
using EVVONEX.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TemplateDialog : DialogBase
{
    private ProtoDialog DialogData;

    public string PathToSaveTo = string.Empty;

    /// <summary>
    /// The dialog panels
    /// </summary>
    public Transform DialogPanels;

    /// <summary>
    /// The banner panels
    /// </summary>
    public Transform BannerPanels;

    /// <summary>
    /// The other panels
    /// </summary>
    public Transform OtherPanels;

    /// <summary>
    /// The panel base
    /// </summary>
    public Transform PanelBase;

    /// <summary>
    /// Index of the currently selected child
    /// </summary>
    private int currentlySelectedChild = 1;

    /// <summary>
    /// Scroll Rect reference
    /// </summary>
    public ScrollRect Scroll;

    /// <summary>
    /// Asset request cache
    /// </summary>
    private AssetRequestCache mAssetRequestCache = new AssetRequestCache();

    /// <summary>
    /// Set up the dialog
    /// </summary>
    /// <param name="setupData"></param>
    /// <param name="callback"></param>
    public override void Setup(object setupData, Action callback)
    {
        // Reads every ProtoDialog instance; entries named Banners or of type Other are filtered
        // out in the loop below rather than here.
        IList<ProtoBase> protoObjects = RTSData.LoadedData.GetProtoInstances<ProtoDialog>();

        // Cleanup runs before any new request is queued, so a repeated Setup clears only requests
        // made by an earlier Setup.
        mAssetRequestCache.Cleanup();

        List<ProtoBase> orderedList = new List<ProtoBase>(protoObjects.ToArray());

        // Copies then sorts ascending by Priority, so priorities 3, 1, 2 are built in the order 1,
        // 2, 3; the casts assume each instance is a ProtoDialog.
        orderedList.Sort(delegate (ProtoBase x, ProtoBase y)
        {
            return ((ProtoDialog)x).Priority.CompareTo(((ProtoDialog)y).Priority);
        });

        // Runs over the list twice so each template gets two panels; with 3 eligible templates the
        // strip holds 6. With an empty list no panels are made, and the completion handler then
        // skips the rotation.
        for (int i = 0; i < orderedList.Count * 2; i++)
        {
            // i % Count wraps the second pass back to the start: with 3 templates, i = 4 reads
            // template 1 again. A skipped template gives no panel on either pass.
            if (orderedList[i % orderedList.Count].Name.Equals("Banners") ||
                ((ProtoDialog)orderedList[i % orderedList.Count]).Type == ProtoDialog.ProtoDialogType.Other)
            {
                continue;
            }

            //Get the panel
            Transform panel;
            panel = GameObject.Instantiate(PanelBase);
            panel.transform.SetParent(DialogPanels);

            LayoutElement layoutElement = panel.GetComponent<LayoutElement>();

            // Each panel takes this dialog's own rect size, so one panel width equals the dialog
            // width used for every offset later.
            Rect bounds = transform.GetComponent<RectTransform>().rect;
            layoutElement.preferredHeight = bounds.height;
            layoutElement.preferredWidth = bounds.width;

            panel.gameObject.SetActive(true);

            // Preferred horizontal fit lets the strip grow with its panels, e.g. six panels 1080
            // wide give a 6480-wide strip.
            DialogPanels.GetComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Builds each top-level dialog object into the panel; CreateObject recurses into
            // children and queues asset loads on the shared cache.
            for (int j = 0; j < ((ProtoDialog)orderedList[i % orderedList.Count]).DialogObjects.Count; j++)
            {
                CreateObject(((ProtoDialog)orderedList[i % orderedList.Count]).DialogObjects[j], mAssetRequestCache, panel);
            }
        }

        // The rotation and offset run in the handler given to WaitForRequests, so they follow the
        // asset requests queued above rather than the panel creation itself.
        mAssetRequestCache.WaitForRequests((MultiAssetRequest requests) =>
            {
                int panelCount = DialogPanels.childCount;
                if (panelCount > 0)
                {
                    // Moving the last panel to the front puts the first-built panel at index 1
                    // with a neighbour on each side: A,B,C,A,B,C becomes C,A,B,C,A,B.
                    var lastChild = DialogPanels.GetChild(panelCount - 1).gameObject;
                    lastChild.transform.SetAsFirstSibling();
                }

                // Shifting left by one dialog width shows index 1; with a 1080-wide dialog the
                // strip sits at x = -1080.
                DialogPanels.GetComponent<RectTransform>().anchoredPosition = new Vector2(-1 * transform.GetComponent<RectTransform>().rect.width, DialogPanels.GetComponent<RectTransform>().anchoredPosition.y);

                if (callback != null)
                {
                    callback();
                }
            });
    }

    /// <summary>
    /// Rotates the strip one panel per step, last child to the front, until the child at
    /// currentlySelectedChild has the given name. The offset is left alone because the visible
    /// index stays the same; only the panel order moves.
    /// </summary>
    public void SelectChild(string name)
    {
        while (!DialogPanels.GetChild(currentlySelectedChild).name.Equals(name))
        {
            var lastChild = DialogPanels.GetChild(DialogPanels.childCount - 1);
            lastChild.SetAsFirstSibling();
        }

        // Stops drag momentum and any running slide so neither carries the strip away from the
        // chosen panel.
        Scroll.velocity = Vector2.zero;
        LeanTween.cancel(DialogPanels.gameObject);
    }

    /// <summary>
    /// Assigns the button action.
    /// </summary>
    /// <param name="button">Button.</param>
    /// <param name="actions">Actions.</param>
    public static void AssignButtonAction(BFButton button, List<ProtoDialog.ProtoButtonAction> actions)
    {
        // Actions are collected first and run in list order from a single listener; types other
        // than Exit and Push add nothing.
        List<Action> clickActions = new List<Action>();

        for (int i = 0; i < actions.Count; i++)
        {
            switch (actions[i].Type)
            {
                case ProtoDialog.ProtoButtonAction.ProtoButtonActionType.Exit:
                    clickActions.Add(() =>
                    {
                        // The top dialog is looked up at click time, so Exit closes whichever
                        // dialog is on top when the button is pressed.
                        UIManager.Instance.TopDialog.GetComponent<DialogBase>().OnExitButtonClicked();
                    });
                    break;
                case ProtoDialog.ProtoButtonAction.ProtoButtonActionType.Push:
                    string dialogName = actions[i].DialogName;
                    string data = actions[i].ExtraData;
                    string typeData = actions[i].TypeData;

                    // The dialog type and PushDialog method are resolved now, once per action, not
                    // on each click; the closure captures this iteration's typeData, data and
                    // generic, so each Push action keeps its own values.
                    Type type = Type.GetType(dialogName);
                    // Picks the PushDialog overload taking two strings and closes it over the
                    // named type; it is invoked with TypeData first and ExtraData second.
                    MethodInfo method = typeof(UIManager).GetMethod("PushDialog", new Type[] { typeof(string), typeof(string) });
                    MethodInfo generic = method.MakeGenericMethod(type);
                    clickActions.Add(() =>
                        {
                            generic.Invoke(UIManager.Instance, new object[] { typeData, data });
                        });
                    break;
            }
        }

        // Clearing first makes a second call replace the button's behaviour instead of adding to
        // it; with no usable actions the button is left with no listener.
        button.onClick.RemoveAllListeners();

        if (clickActions.Count > 0)
        {
            button.onClick.AddListener(() =>
                {
                    for (int i = 0; i < clickActions.Count; i++)
                    {
                        clickActions[i].Invoke();
                    }
                });
        }
    }

    public override void OnExitButtonClicked()
    {
        base.OnExitButtonClicked();
    }

    /// <summary>
    /// Clean up the asset requests.
    /// </summary>
    public override void Cleanup()
    {
        // Base cleanup runs first, then the cache's outstanding requests are released.
        base.Cleanup();

        if (mAssetRequestCache != null)
        {
            mAssetRequestCache.Cleanup();
        }
    }

    /// <summary>
    /// Re-sizes every panel to the dialog's current rect, then stops momentum and tweens and places
    /// child currentlySelectedChild in view.
    /// </summary>
    public override void Show()
    {
        base.Show();

        for (int i = 0; i < DialogPanels.childCount; i++)
        {
            LayoutElement layoutElement = DialogPanels.GetChild(i).GetComponent<LayoutElement>();

            Rect bounds = transform.GetComponent<RectTransform>().rect;
            layoutElement.preferredWidth = bounds.width;
            layoutElement.preferredHeight = bounds.height;
        }

        Scroll.velocity = Vector2.zero;
        LeanTween.cancel(DialogPanels.gameObject);
        // x = -currentlySelectedChild * width; with index 1 and a 1080-wide dialog that is -1080,
        // the same offset Setup leaves.
        DialogPanels.GetComponent<RectTransform>().anchoredPosition = new Vector2(-1 * currentlySelectedChild * transform.GetComponent<RectTransform>().rect.width, DialogPanels.GetComponent<RectTransform>().anchoredPosition.y);
    }

    public override void OnFocused()
    {
        base.OnFocused();

        // Hides the BuilderOverlay returned by GetTopDialog while this dialog has focus; nothing
        // in this class shows it again.
        UIManager.Instance.GetTopDialog<BuilderOverlay>().gameObject.SetActive(false);     
        
        Scroll.velocity = Vector2.zero;
        LeanTween.cancel(DialogPanels.gameObject);
        DialogPanels.GetComponent<RectTransform>().anchoredPosition = new Vector2(-1 * currentlySelectedChild * transform.GetComponent<RectTransform>().rect.width, DialogPanels.GetComponent<RectTransform>().anchoredPosition.y);
    }

    public void ClickLeft()
    {
        // A move already in flight blocks a new one, so rapid clicks cannot stack offsets or
        // rotate twice mid-slide.
        if (LeanTween.isTweening(DialogPanels.gameObject))
        {
            return;
        }

        Scroll.velocity = Vector2.zero;

        // Panel width is read from the last child; all panels share one size, set from the dialog
        // rect.
        float width = DialogPanels.GetChild(DialogPanels.childCount - 1).transform.GetComponent<RectTransform>().rect.width;

        float start = DialogPanels.GetComponent<RectTransform>().anchoredPosition.x;

        // Slides to x = 0, showing child 0; then the last child moves to the front and the strip
        // snaps back to -width, so the panel just revealed becomes index 1 at the same screen
        // spot. Unlike ClickRight, no ease is set.
        LeanTween.value(DialogPanels.gameObject, (float y) =>
            {
                DialogPanels.GetComponent<RectTransform>().anchoredPosition = new Vector2(y, DialogPanels.GetComponent<RectTransform>().anchoredPosition.y);
            }, start, -1 * (currentlySelectedChild - 1) * width, 0.25f).setOnComplete(() =>
            {
                var lastChild = DialogPanels.GetChild(DialogPanels.childCount - 1);
                lastChild.SetAsFirstSibling();

                DialogPanels.GetComponent<RectTransform>().anchoredPosition = new Vector2(-1 * currentlySelectedChild * width, DialogPanels.GetComponent<RectTransform>().anchoredPosition.y);
            });

    }

    public void ClickRight()
    {
        if (LeanTween.isTweening(DialogPanels.gameObject))
        {
            return;
        }

        Scroll.velocity = Vector2.zero;

        float width = DialogPanels.GetChild(DialogPanels.childCount - 1).transform.GetComponent<RectTransform>().rect.width;

        float start = DialogPanels.GetComponent<RectTransform>().anchoredPosition.x;

        // Slides to -(index + 1) * width, e.g. from -1080 to -2160 showing child 2; then child 0
        // moves to the end, child 2 becomes index 1, and x snaps back to -1080.
        LeanTween.value(DialogPanels.gameObject, (float y) =>
            {
                DialogPanels.GetComponent<RectTransform>().anchoredPosition = new Vector2(y, DialogPanels.GetComponent<RectTransform>().anchoredPosition.y);
            }, start, -1 * (currentlySelectedChild + 1) * width, 0.25f).setOnComplete(() =>
                {
                    var child = DialogPanels.GetChild(0);
                    child.SetAsLastSibling();

                    DialogPanels.GetComponent<RectTransform>().anchoredPosition = new Vector2(-1 * currentlySelectedChild * width, DialogPanels.GetComponent<RectTransform>().anchoredPosition.y);
                }).setEase(LeanTweenType.easeInOutQuart);
    }

    /// <summary>
    /// Called when a touch is no longer active
    /// </summary>
    public void OnEndDrag()
    {
        // A drag ending during a slide is ignored so it cannot start a second tween.
        if (LeanTween.isTweening(DialogPanels.gameObject))
            return;

        // When you go over the center of the middle of the previous panel, swtich to next
        if (Scroll.horizontalNormalizedPosition > (0.5f / DialogPanels.childCount) + (currentlySelectedChild / (float)DialogPanels.childCount))
        {
            // With six panels and index 1 the thresholds are 1.5/6 = 0.25 and 0.5/6 ≈ 0.083:
            // beyond 0.25 moves right, below 0.083 moves left.
            ClickRight();
        }
        else if (Scroll.horizontalNormalizedPosition < (currentlySelectedChild / (float)DialogPanels.childCount) - (0.5f / DialogPanels.childCount))
        {
            ClickLeft();
        }
        else
        {
            // Between the thresholds the strip eases back to -index * width, returning to the
            // current panel without rotating.
            Scroll.velocity = Vector2.zero;

            float width = DialogPanels.GetChild(DialogPanels.childCount - 1).transform.GetComponent<RectTransform>().rect.width;

            float start = DialogPanels.GetComponent<RectTransform>().anchoredPosition.x;

            LeanTween.value(DialogPanels.gameObject, (float y) =>
                {
                    DialogPanels.GetComponent<RectTransform>().anchoredPosition = new Vector2(y, DialogPanels.GetComponent<RectTransform>().anchoredPosition.y);
                }, start, -1 * (currentlySelectedChild) * width, 0.25f).setEase(LeanTweenType.easeInOutQuart);
        }
    }

    public void OnBeginDrag()
    {
        // Horizontal scrolling is switched on when a drag begins; nothing in this class switches
        // it off.
        Scroll.horizontal = true;
    }

    /// <summary>
    /// Builds one GameObject with a RectTransform for a proto object, adds components by type,
    /// parents and sizes it, then recurses into its children with the same cache, returning the new
    /// object.
    /// </summary>
    public static GameObject CreateObject(ProtoDialog.ProtoDialogObject obj, AssetRequestCache cache, Transform parent = null)
    {
        GameObject newGameObject = new GameObject(obj.transformName, typeof(RectTransform));

        switch (obj.type)
        {
            case ProtoDialog.ProtoDialogObject.ProtoDialogObjectType.Image:
            {
                Image image = newGameObject.AddComponent<Image>();

                // The sprite arrives through the cache later; the null check uses Unity's
                // destroyed-object comparison, so an image destroyed before the load finishes is
                // not touched.
                cache.RequestAsset<Sprite>(obj.imageName, (IAssetRequest<Sprite> sprite) =>
                    {
                        if (image == null)
                        {
                            return;
                        }

                        image.sprite = sprite.asset;
                    });

                // Colour and image type apply at once, before the sprite loads; imageType is a
                // stored number cast to Image.Type.
                image.color = obj.imageColor.ToUnityColor();
                image.type = (Image.Type)obj.imageType;
                break;
            }

            case ProtoDialog.ProtoDialogObject.ProtoDialogObjectType.Text:
            {
                TextMeshProUGUI text = newGameObject.AddComponent<TextMeshProUGUI>();

                // The font loads the same way; text, colour, size and alignment are set straight
                // away, the alignment cast from a stored number.
                cache.RequestAsset<TMP_FontAsset>(obj.fontAsset, (IAssetRequest<TMP_FontAsset> fontAsset) =>
                    {
                        if (text == null)
                        {
                            return;
                        }

                        text.font = fontAsset.asset;
                    });

                text.text = obj.textString;
                text.color = obj.textColor.ToUnityColor();
                text.fontSize = obj.fontSize;
                text.alignment = (TextAlignmentOptions)obj.fontAlignment;
                break;
            }

            case ProtoDialog.ProtoDialogObject.ProtoDialogObjectType.Button:
            {
                Image button = newGameObject.AddComponent<Image>();

                cache.RequestAsset<Sprite>(obj.imageName, (IAssetRequest<Sprite> sprite) =>
                    {
                        if (button == null)
                        {
                            return;
                        }

                        button.sprite = sprite.asset;
                    });

                button.color = obj.imageColor.ToUnityColor();
                button.type = (Image.Type)obj.imageType;

                // The button is an Image plus BFButton; a non-empty buttonSound switches it to the
                // Other sound type with that override, otherwise its default sound stays.
                BFButton bfButton = newGameObject.AddComponent<BFButton>();

                if (bfButton != null && !string.IsNullOrEmpty(obj.buttonSound))
                {
                    bfButton.ButtonSound = BFButton.ButtonTypes.Other;
                    bfButton.ButtonSoundOverride = obj.buttonSound;
                }

                TemplateDialog.AssignButtonAction(bfButton, obj.actions);
                break;
            }

            // Banner builds the same sprite-backed Image as the Image case.
            case ProtoDialog.ProtoDialogObject.ProtoDialogObjectType.Banner:
            {
                Image bannerImage = newGameObject.AddComponent<Image>();

                cache.RequestAsset<Sprite>(obj.imageName, (IAssetRequest<Sprite> sprite) =>
                    {
                        if (bannerImage == null)
                        {
                            return;
                        }

                        bannerImage.sprite = sprite.asset;
                    });
                                                            
                bannerImage.color = obj.imageColor.ToUnityColor();
                bannerImage.type = (Image.Type)obj.imageType;

                break;
            }

            // Panel needs no asset: it is a plain black Image.
            case ProtoDialog.ProtoDialogObject.ProtoDialogObjectType.Panel:
            {
                Image panel = newGameObject.AddComponent<Image>();

                panel.color = Color.black;

                break;
            }
        }


        // Any type not listed above reaches here with only its RectTransform.
        newGameObject.transform.SetParent(parent);

        RectTransform rect = newGameObject.GetComponent<RectTransform>();

        rect.anchoredPosition = obj.anchoredPosition.ToVector3();
        rect.eulerAngles = obj.eulerAngles.ToVector3();

        // Anchors are set before sizing because SetSizeWithCurrentAnchors sizes relative to
        // whichever anchors are in place when it runs.
        rect.SetAnchor(obj.anchor, 0, 0);

        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, obj.width.ToFloat());
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, obj.height.ToFloat());

        if (obj.keepAspect)
        {
            // EnvelopeParent keeps the authored ratio while covering the parent; width 400 and
            // height 200 give a ratio of 2.
            AspectRatioFitter fitter = newGameObject.AddComponent<AspectRatioFitter>();

            fitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            fitter.aspectRatio = obj.width.ToFloat() / obj.height.ToFloat();
        }

        for (int j = 0; j < obj.children.Count; j++)
        {
            // Children are built under this object with the same cache; each child's localScale is
            // reset to one since SetParent keeps world scale by default.
            GameObject child = TemplateDialog.CreateObject(obj.children[j], cache, newGameObject.transform);

            child.transform.localScale = Vector3.one;
        }
        return newGameObject;              
    }
}
