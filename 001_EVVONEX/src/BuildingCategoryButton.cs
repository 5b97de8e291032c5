/*
 * Fills a category button from a build-limit record, setting its title, sprite and pip marker, and
 * keeps the record for OnClick. Setup must therefore run before OnClick, which hands the stored
 * limit to the top PlaceCardOverlay dialog. The pip shows for "Walls" only while the sim's
 * AssociatedWall is -1. For any other category it needs both a free placeable card and room left
 * under the level's limit.
 */
using TMPro;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine;
using UnityEngine.UI;

public class BuildingCategoryButton : MonoBehaviour
{
    public TextMeshProUGUI Title;
    public TextMeshProUGUI LimitText;
    public Image Image;

    private ProtoBuildLimits mLimit;

    public GameObject pip;
    
    public void Setup(ProtoBuildLimits limit)
    {
        Title.text = limit.FriendlyName;
        Image.sprite = UIManager.GetHackSpriteByName(limit.CategorySprite);
        mLimit = limit;

        RTSBuilderSim sim = EVVONEX.Anvil.Anvil.BuilderSim;
        int level = sim.CardManager.mSimulation.GetPlayerLevel();

        // Check if a building of this category can be placed.
        int max = mLimit.BuildingLimitForLevel(level);
        int built = EVVONEX.Anvil.Anvil.BuilderSim.GetNumBuildingsOfCategory(mLimit.Id);

        var cards = sim.CardManager.GetSortedPlaceableBuildings(true, limit, false);
        // Walking backwards lets RemoveAt drop cards tied to an instance (id not -1) without
        // skipping the entry that shifts into the removed slot.
        for (int i = cards.Count - 1; i >= 0; i--) 
        {
            if(cards[i].mAssociatedInstanceId != -1)
            {
                cards.RemoveAt(i);
            }
        }

        if(limit.FriendlyName == "Walls")
        {
            if(EVVONEX.Anvil.Anvil.BuilderSim.AssociatedWall == -1)
            {
                pip.SetActive(true);
            }
            else
            {
                pip.SetActive(false);
            }
        }
        else
        {
            // Example: max 3 and built 3 leave 0 room, so the pip stays hidden even when free
            // cards remain.
            pip.SetActive(cards.Count > 0 && (max - built)  > 0);
        }

        // The limit label is always cleared; the pip alone carries availability.
        LimitText.text = string.Empty;
    }

    public void OnClick()
    {
        UIManager.Instance.GetTopDialog<PlaceCardOverlay>().SetupBuildingCards(mLimit);
    }
}
