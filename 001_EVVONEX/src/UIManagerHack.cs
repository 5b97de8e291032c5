/*
 * Maps resources to sprite icon names and turns those names into inline sprite tags, or into
 * sprites looked up on the UIManager's HackSpriteContainer. It also formats a remaining-time
 * string from two dates.
 */
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System.Collections.Generic;
using UnityEngine;

public partial class UIManager : MonoBehaviour
{
    /// <summary>
    /// Several resources share "icon_gold". Lookups use the indexer, so a resource missing from
    /// this map throws KeyNotFoundException.
    /// </summary>
    internal static Dictionary<RTSResource, string> sIconMap = new Dictionary<RTSResource, string>(ProtoResource.Comparer)
    {
        {RTSResource.Gold, "icon_gold"},
        {RTSResource.Wood, "icon_materials_simple_wood_01"},
        {RTSResource.Stone, "icon_gold"},
        {RTSResource.Iron, "icon_gold"},
        {RTSResource.IronCopper, "icon_gold"},
        {RTSResource.Adamantine, "icon_gold"},
        {RTSResource.Gems, "icon_gem"},
        {RTSResource.Food, "Food_Icon"},
        {RTSResource.Trophy, "icon_trophy_01"},
        {RTSResource.MedalOfHonor, "Icon_Honor"}
    };

    public static string GetResourceIconName(RTSResource resource)
    {
        return sIconMap[resource];
    }

    public static string GetResourceIconTextString(RTSResource resource)
    {
        return "[sprite \"" + sIconMap[resource] + "\"]";
    }
    
    /// <summary>
    /// Uses the largest nonzero unit. A gap of 2 days 5 hours gives the days text with 2, and 3
    /// hours 40 minutes gives the hours text with 3. Anything under an hour uses minutes, which is
    /// 0 for under a minute.
    /// </summary>
    public static string GetExpireText(System.DateTime now, System.DateTime end)
    {
        string expireTxt = string.Empty;
        var diff = (end - now);
        if (diff.Ticks < 0)
        {
            expireTxt = RTSData.LocString("event_ended").ToString();
        }
        else if (diff.Days > 0)
        {
            expireTxt = RTSData.LocString("event_ends_days").Format(diff.Days).ToString();
        }
        else if (diff.Hours > 0)
        {
            expireTxt = RTSData.LocString("event_ends_hours").Format(diff.Hours).ToString();
        }
        else
        {
            expireTxt = RTSData.LocString("event_ends_minutes").Format(diff.Minutes).ToString();
        }
        return expireTxt;
    }


    public static Sprite GetHackSpriteByName(string name)
    {
        // Requires Instance to be set and a HackSpriteContainer on the same GameObject.
        return Instance.GetComponent<HackSpriteContainer>().GetHackSpriteByName(name, false);
    }

    public static Sprite GetHackSpriteForResource(RTSResource resource)
    {
        string name = GetResourceIconName(resource) ;
        return GetHackSpriteByName(name);

    }
}
