/*
 * A UI Button that passes clicks through quest-driven gating, plays a sound chosen by ButtonSound,
 * and turns gray when marked unavailable. OnPointerClick first resolves a dialog name, where
 * ParentDialogName overrides the nearest DialogBase ancestor. It then asks QuestManager whether
 * the button is disabled and plays the type sound or "ui_error". Only when the button is not
 * disabled does it fire a "uiClick" quest event and hand the click to the base Button. OnEnable
 * and SetAvailable share mOriginalColor, which holds the color to restore after graying.
 */
using System.Collections.Generic;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine.EventSystems;
using UnityEngine;
using UnityEngine.UI;
using EVVONEX.Core.Math;

[System.Serializable]
public class BFButton : Button
{
    public enum ButtonTypes
    {
        Default,
        Open,
        Close,
        Special,
        Other,
        None
    }

    /// <summary>
    /// Same order as ButtonTypes.
    /// </summary>
    public static string[] ButtonTypeLabels = { "Default", "Open", "Close", "Special", "Other", "None" };

    /// <summary>
    /// Indexed by ButtonTypes: the four entries cover Default, Open, Close and Special. Other and
    /// None fall outside the array and are handled separately.
    /// </summary>
    private static string[] mSoundTags = new string[] { "ui_button_default", "ui_button_open", "ui_button_close", "ui_button_large" };

    /// <summary>
    /// Used only when ButtonSound is Other.
    /// </summary>
    public string ButtonSoundOverride = string.Empty;
    public ButtonTypes ButtonSound = ButtonTypes.Default;

    /// <summary>
    /// When non-empty, this replaces the ancestor dialog name in quest lookups.
    /// </summary>
    public string ParentDialogName = string.Empty;

    public List<ProtoDialog.ProtoButtonAction> ButtonDataActions;

    /// <summary>
    /// Null until first captured. Gray is never captured, because gray is the unavailable color.
    /// </summary>
    private Color? mOriginalColor = null;

    private bool mAvailable = true;

    /// <summary>
    /// Hides the button when the quest manager asks for it. A white disabledColor means the
    /// ColorBlock adds no tint, so the gray image color set by SetAvailable is what shows.
    /// </summary>
    protected override void OnEnable()
    {
        if (Anvil.BuilderSim != null && Anvil.BuilderSim.QuestManager != null && Anvil.BuilderSim.QuestManager.IsButtonHidden(this.name))
        {
            this.gameObject.SetActive(false);
        }

        ColorBlock cb = this.colors;
        cb.disabledColor = Color.white;
        this.colors = cb;
        Image img = this.targetGraphic != null ? this.targetGraphic.GetComponent<Image>() : null;
        if (img != null)
        {
            // Captures the color on first enable, or when the image now has a different color that
            // is not gray. Example: stored red, image now blue, and blue is captured; image gray,
            // and red is kept.
            if (!mOriginalColor.HasValue || (mOriginalColor.HasValue && mOriginalColor != img.color && img.color != Color.gray))
                mOriginalColor = img.color;
        }
    }

    /// <summary>
    /// Walks up from the button itself and stops at the first transform with a DialogBase, falling
    /// back to "unknown". ParentDialogName is not consulted here.
    /// </summary>
    public string GetParentDialogName()
    {
        string dialogName = "unknown";
        DialogBase dialog = null;
        for (Transform t = this.gameObject.transform; t != null && dialog == null; dialog = t.gameObject.GetComponent<DialogBase>(), t = t.parent)
        { }
        if (dialog != null)
        {
            dialogName = dialog.DialogName;
        }
        return dialogName;
    }

    public override void OnPointerUp(PointerEventData eventData)
    {
        base.OnPointerUp(eventData);
        UIManager.Instance.HideTooltips();
    }

    public override void OnPointerClick(PointerEventData eventData)
    {
        // Unity's overloaded == catches a button that has already been destroyed.
        if (this == null || this.gameObject == null)
        {
            return;
        }

        UIManager.Instance.HideTooltips();

        // With no top dialog, or while the loading screen is up, the click is dropped entirely: no
        // sound and no base click.
        if (UIManager.Instance.TopDialog == null || UIManager.Instance.mLoadingScreen.gameObject.activeSelf)
            return;

        string dialogName = "unknown";
        DialogBase dialog = null;
        for (Transform t = this.gameObject.transform; t != null && dialog == null; dialog = t.gameObject.GetComponent<DialogBase>(), t = t.parent)
        { }
        if (dialog != null && string.IsNullOrEmpty(ParentDialogName))
        {
            dialogName = dialog.DialogName;
        }
        else if (!string.IsNullOrEmpty(ParentDialogName))
        {
            dialogName = ParentDialogName;
        }

        bool disabled = false;
        if (Anvil.BuilderSim != null && Anvil.BuilderSim.QuestManager != null)
        {
            disabled = Anvil.BuilderSim.QuestManager.IsButtonDisabled(dialogName, this.name);
        }
        // A blanket "all"/"PlayableCard" rule also disables any button that carries an
        // InspectCardHandler.
        if (!disabled && Anvil.BuilderSim != null && Anvil.BuilderSim.QuestManager != null && Anvil.BuilderSim.QuestManager.IsButtonDisabled("all", "PlayableCard"))
        {
            if (this.transform != null && this.transform.GetComponent<InspectCardHandler>())
            {
                disabled = true;
            }
        }

        if (ButtonSound != ButtonTypes.None)
        {
            if (mAvailable && !disabled)
            {
                // Other (value 4) is not below the length of 4, so it falls through to the
                // override branch.
                if (ButtonSound < (ButtonTypes)mSoundTags.Length)
                {
                    PlaySound(mSoundTags[(int)ButtonSound]);
                }
                else if (ButtonSound == ButtonTypes.Other && !string.IsNullOrEmpty(ButtonSoundOverride))
                {
                    PlaySound(ButtonSoundOverride);
                }
            }
            else
            {
                // A disabled or unavailable button still plays the error sound unless its type is
                // None.
                PlaySound("ui_error");
            }
        }

        if (!disabled)
        {
            if (mAvailable)
            {
                if (Anvil.ActiveUX != null && Anvil.ActiveUX.QuestManager != null)
                {
                    Anvil.ActiveUX.QuestManager.FireEvent(new EventDescription("uiClick", dialogName, this.name));
                    // While a reset quest is pending, clicking a button with no arrow resets that
                    // questline and clears every arrow and the quest toaster.
                    if (ArrowIndicator.QuestToResetOnNonarrowedClick != null && !ArrowIndicator.DoesObjectHaveArrow(this.gameObject))
                    {
                        Anvil.UxManager.ProcessBuilderCommand(new ResetQuestlineCommand(ArrowIndicator.QuestToResetOnNonarrowedClick.Id));
                        ArrowIndicator.QuestToResetOnNonarrowedClick = null;
                        ArrowIndicator.RemoveAllArrowIndicators();
                        UIManager.Instance.HideQuestToaster();
                    }
                }
            }

            if (this != null && eventData != null)
            {
                base.OnPointerClick(eventData);
            }
        }
    }

    /// <summary>
    /// Any exception from playback is swallowed so a sound failure cannot interrupt click handling.
    /// </summary>
    private void PlaySound(string name)
    {
        try
        {
            BFAudioManager.PlaySound(name);
        }
        catch
        {
        }
    }

    public void Deselect()
    {
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
    }

    /// <summary>
    /// When available, the color is recaptured, then the explicit color or the stored original is
    /// applied. When unavailable, the original is captured and the image set to gray. interactable
    /// is updated last.
    /// </summary>
    public void SetAvailable(bool available, Color? color = null)
    {
        mAvailable = available;

        if (available)
        {
            if (interactable && image != null)
            {
                if (!mOriginalColor.HasValue || (mOriginalColor.HasValue && mOriginalColor != image.color && image.color != Color.gray))
                    mOriginalColor = image.color;
            }

            if (image != null && color.HasValue)
            {
                image.color = color.Value;
            }
            else if (image != null && mOriginalColor.HasValue)
            {
                image.color = mOriginalColor.Value;
            }
        }
        else
        {
            Image img = this.targetGraphic != null ? this.targetGraphic.GetComponent<Image>() : null;
            if (img != null)
            {
                if (!mOriginalColor.HasValue || (mOriginalColor.HasValue && mOriginalColor != img.color && img.color != Color.gray))
                    mOriginalColor = img.color;
                img.color = Color.gray;
            }
        }

        interactable = available;
    }
}
