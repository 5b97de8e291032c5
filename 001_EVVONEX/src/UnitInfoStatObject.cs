/*
 * Holds the text, image, skill and card references for one stat row; it declares fields only, with
 * no behavior.
 */
using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UnitInfoStatObject : MonoBehaviour
{
	public TextMeshProUGUI StatHeader;
	public TextMeshProUGUI StatDesc;
	public TextMeshProUGUI StatDesc2;
	public Image ResourceImage;

	public ProtoSkillLevel SkillLevel;
	public ProtoSkill Skill;
	public RuntimeCardReference cardRef;
}
