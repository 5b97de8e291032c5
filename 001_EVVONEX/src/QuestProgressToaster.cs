/*
 * Fills a quest progress row in Start from fields set beforehand: the title, a completed/needed
 * count, and a sprite looked up by ImageName.
 */
using System;
using EVVONEX.PELMEVEL.RTS;
using UnityEngine;
using UnityEngine.UI;

public class QuestProgressToaster : MonoBehaviour
{
	[HideInInspector]
	public string Title;

	[HideInInspector]
	public string ImageName;

	[HideInInspector]
	public int NumCompleted;

	[HideInInspector]
	public int NumNeeded;

	public Text TitleText;

	public Image ProgressImage;

	public Text ProgressText;

	private void Start()
	{
		TitleText.text = Title;
		ProgressText.text = $"{NumCompleted}/{NumNeeded}";
		if (!string.IsNullOrEmpty(ImageName))
		{
			Sprite hackSpriteByName = UIManager.GetHackSpriteByName(ImageName);
			if (hackSpriteByName != null)
			{
				ProgressImage.sprite = hackSpriteByName;
			}
		}
		// A sprite already on the Image survives a missing or failed lookup; the image is hidden
		// only when no sprite is present at all.
		if (ProgressImage.sprite == null)
		{
			ProgressImage.gameObject.SetActive(value: false);
		}
	}

	[Obsolete("not used")]
	public void OnAnimComplete()
	{
		UnityEngine.Object.Destroy(base.gameObject);
	}
}
