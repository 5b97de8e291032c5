/*
 * On enable, deactivates this GameObject when the quest manager reports a button with this
 * object's name as hidden.
 */
using EVVONEX.Anvil;
using UnityEngine;

[System.Serializable]
public class BFQuestUIElement : MonoBehaviour
{
	public void HideIfNeeded()
	{
		if (Anvil.BuilderSim != null && Anvil.BuilderSim.QuestManager != null && Anvil.BuilderSim.QuestManager.IsButtonHidden(this.name))
		{
			this.gameObject.SetActive(false);
		}
	}

	private void OnEnable()
	{
		HideIfNeeded();
	}

}
