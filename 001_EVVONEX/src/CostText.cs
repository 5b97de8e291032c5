/*
 * Shows a resource cost with its icon and tints the text by whether the builder sim holds enough
 * of that resource. Setup stores the resource and the cost that CostsMet reads again later, so
 * Refresh picks up amounts that changed after setup. SetupDollars shows a plain price string with
 * no icon and no affordability check.
 */
using EVVONEX.Anvil;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


public class CostText : MonoBehaviour
{
    // Required UI Parameters
    public TextMeshProUGUI Text;
    public Image ResourceImage;

    private RTSResource Resource;
    private FixedPointNumber Cost;
    /// <summary>
    /// Yellow when the cost is affordable, red when it is not.
    /// </summary>
    private Color CostColor = new Color(1f, 0.8549f, 0.188235f);
    private Color CostNotMet = new Color(1, 0.2039f, 0.2039f);

    public bool CostsMet
    {
        // An amount exactly equal to the cost counts as met.
        get { return Anvil.BuilderSim.GetResourceAmount(Resource) >= Cost; }
    }

    public void Setup(RTSResource res, FixedPointNumber cost)
    {
        Text.text = cost.ToInt().ToString();
        this.Cost = cost;
        this.Resource = res;
        if (ResourceImage != null)
        {
            ResourceImage.sprite = UIManager.GetHackSpriteByName(UIManager.GetResourceIconName(res));
            ResourceImage.gameObject.SetActive(true);
        }

        Text.color = this.CostsMet ? CostColor : CostNotMet;
    }

    public void SetupDollars(string DollarAmount)
    {
        if (ResourceImage != null)
        {
            ResourceImage.gameObject.SetActive(false);
        }
        Text.text = DollarAmount;
        Text.color = CostColor;
    }


    /// <summary>
    /// With checkCosts false, the text colour is left as it was. A zero cost hides the icon and
    /// shows "Free". That happens after the colour check, so the colour still follows CostsMet.
    /// </summary>
    public void Setup(RTSResource res, int cost, bool checkCosts = true)
    {
        Text.text = cost.ToString();
        this.Cost = FixedPointNumber.Create(cost);
        this.Resource = res;
        if (ResourceImage != null)
        {
            ResourceImage.sprite = UIManager.GetHackSpriteByName(UIManager.GetResourceIconName(res));
            ResourceImage.gameObject.SetActive(true);
        }

        if (checkCosts)
        {
            Text.color = this.CostsMet ? CostColor : CostNotMet;
        }

        if(cost == 0)
        {
            if (ResourceImage != null)
            {
                ResourceImage.gameObject.SetActive(false);
            }
            Text.text = "Free";
        }
    }

    public void Refresh()
    {
        Text.color = this.CostsMet ? CostColor : CostNotMet;
    }
    
}
