/*
 * Shows one BFScrollPanel.Category in a row by setting its name, an optional amount label and an
 * optional button callback.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class BFScrollPanelCategory : MonoBehaviour
{
    public TextMeshProUGUI Name;
    public TextMeshProUGUI Amount;
    public BFButton Button;

    public void Setup(BFScrollPanel.Category category)
    {
        Name.text = category.Name;

        if(Amount != null)
        {
            // A value of -1 means absent. Current 3 with Max 10 shows "3/10", Max -1 shows "3",
            // and both at -1 hide the label.
            Amount.gameObject.SetActive(category.Current > -1 || category.Max > -1);
            Amount.text = category.Max > -1 ? string.Format("{0}/{1}", category.Current, category.Max) : category.Current.ToString();
        }

        // Clears old listeners so calling Setup again on a reused row does not stack callbacks.
        if(Button != null)
            Button.onClick.RemoveAllListeners();

        if(Button != null && category.Callback != null)
        {
            Button.onClick.AddListener(() =>
            {
                category.Callback();
            });
        }
    }
}
