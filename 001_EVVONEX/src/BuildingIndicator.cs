/*
 * Keeps a screen-space icon placed over a builder building and sets its sprite and tint.
 * SetBuilding caches the rect, building and terrain, and uses an "Indicator" child of the visual
 * as anchor when one exists. It then picks a barracks, temple or resource icon. LateUpdate hides
 * the icon during construction or selection, tints the background by whether the produced resource
 * is below its cap, and shows it for collectors passing CheckAboveGuitarPickThreshhold. Its size
 * follows the camera scale, doubled for garrison families and raised by half for spell towers.
 */
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine;
using UnityEngine.UI;

public class BuildingIndicator : MonoBehaviour
{
    public Text TextField;
    public Image ResourceSprite;
    public Image SpriteBackground;
    public Sprite BarracksNotFullSprite;
    public Sprite NoGodSprite;
    public Sprite BlacksmithSprite;
    private RectTransform mRectTransform;
    public Color CollectColor;
    public Color CannotCollectColor;
    EVVONEX.UX.RTS.RTSBuilderObjectUX mBuilding;
    BuilderTerrain mTerrain;
    Transform Offset;
    bool mUsingOffset = false;

    public EVVONEX.UX.RTS.RTSBuilderObjectUX Building
    {
        get { return mBuilding; }
    }

    public void UpdatePosition()
    {
        // Returns quietly before SetBuilding has supplied references and after OnDestroy has
        // cleared them.
        if (mTerrain == null || mTerrain.ActiveCamera == null || mBuilding == null || mBuilding.Visual == null || mBuilding.Visual.transform == null)
        {
            return;
        }

        // Example: camera scale 0.8 gives 1.6 for a garrison, 1.2 for a spell tower and 0.8
        // otherwise.
        float scale = mTerrain.ActiveCameraControl.GetCurrentScale();

        if(Building.ProtoBuilding.Family.Contains("garrison"))
        {
            scale *= 2;
        } else if (Building.ProtoBuilding.Family.Contains("spell_tower")) 
        {
            scale *= 1.5f;
        }

        Vector3 pos;
        // With an anchor child, the screen point comes straight from its world position. Without
        // one, it is derived from the visual and lifted 50 units.
        if (mUsingOffset)
        {
            pos = UIHelpers.WorldToScreenPoint(mTerrain.ActiveCamera, Offset.position);
            mRectTransform.localScale = Offset.localScale;
        }
        else
        {
            pos = UIHelpers.PositionOffsetFromWorldObject(mTerrain.ActiveCamera, mBuilding.Visual, transform, Vector3.zero);
            pos.y += 50.0f;
        }

        mRectTransform.position = pos;
        // The camera-derived scale is applied equally on all three axes.
        gameObject.transform.localScale = new Vector3(scale, scale, scale);
    }

    /// <summary>
    /// Nulling these makes UpdatePosition and UpdateResourceIcon return early if still called.
    /// </summary>
    void OnDestroy()
    {
        mBuilding = null;
        mTerrain = null;
    }

    public void UpdateResourceIcon()
    {
        if (mBuilding == null)
        {
            return;
        }

        // "icon_gold" remains for production types the switch does not match.
        string iconName = "icon_gold";
        switch (Building.ProtoBuilding.ResourceType)
        {
            case ProtoBuilding.ProductionType.resource:
            // The names food, gold and wood map to fixed enum values. Any other name casts the
            // Proto to ProtoResource and uses its own ResourceType.
            if (Building.ProtoBuilding.ResourceId.Name == "food")
            {
                iconName = UIManager.GetResourceIconName(RTSResource.food);
            }
            else if (Building.ProtoBuilding.ResourceId.Name == "gold")
            {
                iconName = UIManager.GetResourceIconName(RTSResource.gold);
            }
            else if (Building.ProtoBuilding.ResourceId.Name == "wood")
            {
                iconName = UIManager.GetResourceIconName(RTSResource.wood);
            }
            else 
            {
                iconName = UIManager.GetResourceIconName(((ProtoResource)Building.ProtoBuilding.ResourceId.Proto).ResourceType);
            }
            break;
            // Card and table producers share the card generator icon.
            case ProtoBuilding.ProductionType.card:
            iconName = "icon_cards_generator";
            break;
            case ProtoBuilding.ProductionType.table:
            iconName = "icon_cards_generator";
            break;
        }

        // The sprite is reassigned only when it differs, so repeated calls leave an unchanged icon
        // alone.
        if (ResourceSprite.sprite != UIManager.GetHackSpriteByName(iconName))
        {
            ResourceSprite.sprite = UIManager.GetHackSpriteByName(iconName);
        }

    }

    public void BarracksIndicatorSetIcon()
    {
        ResourceSprite.sprite = BarracksNotFullSprite;
    }

    public void TempleSetIcon()
    {
        ResourceSprite.sprite = NoGodSprite;
    }

    public void BlacksmithSetIcon()
    {
        ResourceSprite.sprite = BlacksmithSprite;
    }

    public void SetBuilding(EVVONEX.UX.RTS.RTSBuilderObjectUX building, BuilderTerrain terrain)
    {
        // The rect is cached here and UpdatePosition writes through it, so this method must run
        // before any position update.
        mRectTransform = GetComponent<RectTransform>();
        mBuilding = building;
        mTerrain = terrain;

        ResourceSprite.gameObject.SetActive(true);
        TextField.text = string.Empty;

        // get the offset object if it exists
        EVVONEX.UX.RTS.RTSBuilderObjectUX o = building;
        // mUsingOffset turns true only when an "Indicator" child is found under the visual.
        if( o == null || o.Visual == null)
        {
            Offset = null;
        }
        else
        {
            Offset = o.Visual.gameObject.transform.Find("Indicator");
            if (Offset != null)
            {
                mUsingOffset = true;	
            }
        }

        UpdatePosition();

        // The checks run in order, so a unit-training building gets the barracks sprite even if
        // its family also contains "temple".
        if (Building.ProtoBuilding.CanTrainUnits)
        {
            BarracksIndicatorSetIcon();
        }
        else if(Building.ProtoBuilding.Family.Contains("temple")){
            TempleSetIcon();
        }
        else
        {
            UpdateResourceIcon();
        }


    }

    /// <summary>
    /// Unity calls LateUpdate only on active objects, so this lets an inactive indicator be
    /// re-evaluated and shown again. A unit-training building whose indicator is inactive gets two
    /// passes.
    /// </summary>
    public void PublicUpdate()
    {
        if (Building.ProtoBuilding.CanTrainUnits)
        {
            LateUpdate();
        }
        if (gameObject.activeSelf)
        {
            return;
        }
        LateUpdate();
    }
    void LateUpdate()
    {
        if (EVVONEX.Anvil.Anvil.BuilderSim == null)
        {
            return;
        }

        RTSBuilderSim sim = EVVONEX.Anvil.Anvil.BuilderSim;
        // Null when SimObject is not an RTSBuilderObject, which hides the indicator below.
        RTSBuilderObject building = mBuilding.SimObject as RTSBuilderObject;

        bool isActive = false;
        bool skipPositionUpdate = false;
        if(building == null || building.IsUnderConstruction == true)
        {
            if (gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
            isActive = false;
            return;
        } 
        // Example: gold at 900 with cap 1000 gets CollectColor; at 1000 it gets
        // CannotCollectColor.
        if (building.IsResourceCollector == true && building.ProtoBuilding.ResourceType == ProtoBuilding.ProductionType.resource)
        {
            if (Building.ProtoBuilding.ResourceId.Name == "gold")
            {
                // set building colour, using resource level
                if (sim.GetResourceAmount(RTSResource.gold) < sim.GetResourceCap(RTSResource.gold))
                {
                    SpriteBackground.color = CollectColor;
                }
                else
                {
                    SpriteBackground.color = CannotCollectColor;
                }
            }
            else if (Building.ProtoBuilding.ResourceId.Name == "food")
            {
                // set building colour, using resource level
                if (sim.GetResourceAmount(RTSResource.food) < sim.GetResourceCap(RTSResource.food))
                {
                    SpriteBackground.color = CollectColor;
                }
                else
                {
                    SpriteBackground.color = CannotCollectColor;
                }
            }
            else if (Building.ProtoBuilding.ResourceId.Name == "wood")
            {
                // set building colour, using resource level
                if (sim.GetResourceAmount(RTSResource.wood) < sim.GetResourceCap(RTSResource.wood))
                {
                    SpriteBackground.color = CollectColor;
                }
                else
                {
                    SpriteBackground.color = CannotCollectColor;
                }
            }
        }
        // Only families other than barracks (exact match), temple, garrison and spell_tower can
        // turn active here, and only as collectors past the threshold. The excluded families reach
        // the later steps with isActive still false.
        if (building != null && (building.ProtoBuilding.Family != "barracks" && !building.ProtoBuilding.Family.Contains("temple") && !building.ProtoBuilding.Family.Contains("garrison") && !building.ProtoBuilding.Family.Contains("spell_tower")))
        {
            //Same check that production uses to determine whether or not to apply modifier to collected percent
            if (building.IsResourceCollector 
            && mBuilding.CheckAboveGuitarPickThreshhold())
            {
                isActive = true;
            } else
            {
                isActive = false;
            }
        }
        // Garrisons and spell towers are never hidden for selection. Others hide while selected by
        // their parent builder or once the sim object is gone, and then skip the later sync.
        if(!Building.ProtoBuilding.Family.Contains("garrison") && !Building.ProtoBuilding.Family.Contains("spell_tower"))
        {
            if (mBuilding.ParentBuilderUX.mSelectedObject == mBuilding || mBuilding.SimObject == null)
            {
                isActive = false;
                if(gameObject.activeSelf)
                {
                    gameObject.SetActive(false);
                }  
                skipPositionUpdate = true;
            } 
        }
        // Repositions, then brings the object's active state in line with isActive.
        if (!skipPositionUpdate)
        {
            UpdatePosition();
            if (gameObject.activeSelf != isActive)
            {
                gameObject.SetActive(isActive);
            }
        }

        if (isActive)
        {
            UpdatePosition();
        }
    }

    
}
