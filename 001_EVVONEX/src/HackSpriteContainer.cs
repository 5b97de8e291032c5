/*
 * Looks up a sprite by exact name, searching HackSprites first and HackSpritesUnpacked only on a
 * miss, and can warn when the match came from the unpacked set.
 */
using UnityEngine;

public class HackSpriteContainer : MonoBehaviour 
{
    public string SourceAssetPath;

    public Sprite[] HackSprites;

    public Sprite[] HackSpritesUnpacked;

	public Sprite GetHackSpriteByName(string name, bool logWhenUnpacked = false)
	{
		if (string.IsNullOrEmpty(name)) 
		{
			return null; 
		}

		// A packed match returns at once, so a name present in both arrays always resolves to the
		// packed sprite.
		Sprite match = GetHackSpriteByNameInSet(name, HackSprites);

		if (match != null)
		{
			return match;
		}

		match = GetHackSpriteByNameInSet(name, HackSpritesUnpacked);
		
		if (match != null && logWhenUnpacked)
		{
			Debug.LogWarningFormat(match, "Caller expects the following sprite to be packed {0}", name);
		}

		return match;
	}

	private Sprite GetHackSpriteByNameInSet(string name, Sprite[] spriteSet)
	{
		if (spriteSet == null || spriteSet.Length == 0)
		{
			return null; 
		}
		
		for(int i = 0; i < spriteSet.Length; ++i)
		{
            // Null entries raise the assert with their index and are skipped, so the scan goes on;
            // among duplicate names the first one wins.
            if (spriteSet[i] == null)
            {
                BFDebug.Assert("Null sprite in HackSprites container. Index: {0}", i);
            }
            else if (spriteSet[i].name == name)
			{
				return spriteSet[i];
			}
		}
		
		return null; 
	}
}
