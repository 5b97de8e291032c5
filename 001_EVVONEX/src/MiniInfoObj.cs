/*
 * Sets a stat icon and whole-number value: a battle icon for damage, and a heart for HP and
 * healing.
 */
using UnityEngine;
using EVVONEX.Core.Math;
using EVVONEX;

public class MiniInfoObj : MonoBehaviour
{
	public enum Types
	{
		Damage,
		HP,
		Healing
	}

	public TMPro.TextMeshProUGUI StatText;
	public UnityEngine.UI.Image StatImage;
	public Sprite HeartIcon;
	public Sprite BattleIcon;

	public void Setup(Types type, FixedPointNumber amt)
	{
		switch (type)
		{
			case Types.Damage:
				StatImage.sprite = BattleIcon;
				break;
			case Types.Healing:
				StatImage.sprite = HeartIcon;
				break;
			case Types.HP:
				StatImage.sprite = HeartIcon;
				break;
		}

		// The fixed-point amount is shown through ToInt, so no fractional part is displayed.
		StatText.text = amt.ToInt().ToString();
	}
}
