using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SkillXPSlider : MonoBehaviour
{
	public Slider XPSlider;
	public Slider ProjectedXPSlider;

	public TextMeshProUGUI Level;
	public TextMeshProUGUI Name;
    public TextMeshProUGUI Subtext;
	public Image AbilityImage;

	public ProtoSkill Skill;
	public ProtoSkillLevel ProtoLevel;

	// The level we're displaying
	// This XP slider only displays a single level of the skill so separate UI systems have to be provided for the other levels/upgrades
	public void Setup(ProtoSkill skill, int level, int stars)
	{
		Level.text = level.ToString();

        XPSlider.value = 0.0f;

        // Levels is 0-based while level is 1-based; Max clamps level 0 to index 0.
        ProtoLevel = skill.Levels[Math.Max(0, level - 1)];

        // Fill in the name and ability image
        if (Name != null)
        {
            Name.text = skill.Name;
        }

        if (AbilityImage != null)
        {
            // A null material means the default UI material, so learned skills show in color.
            AbilityImage.material = level > 0 ? null : UIManager.Instance.UiGrayscaleMaterial;
        }

        // AbilityImage is used here without the null check above, so the slot must be assigned
        // when a skill has an icon.
        if (!String.IsNullOrEmpty(skill.Icon))
		{
			AbilityImage.sprite = UIManager.GetHackSpriteByName(skill.Icon);
		}

        ProjectedXPSlider.value = 0.0f;



        //Store the skill and skill level on this element so if it is clicked we can display the information about the skill
        Skill = skill;
    }

    // Used for passive abilities
    public void Setup(ProtoAbility ability, ProtoGod protoGod)
    {
        ProtoAbilityUx ux = ability.UxId.Proto as ProtoAbilityUx;

        // Level 0 means the god has not unlocked this passive yet.
        int level = Anvil.BuilderSim.GodManager.GetGodPassiveAbilityLevel(ability.Id, protoGod.Id);

        if (Level != null)
        {

            Level.text = Level != null && level > 0 ? level.ToString() : string.Empty;
        }

        // Subtext
        Subtext.gameObject.SetActive(level == 0);
        Subtext.text = level == 0 ? string.Format("Unlocks at God Level {0}", ability.RequiredGodLevel) : string.Empty;
        Subtext.color = level == 0 ? UIManager.Instance.DisabledText : Color.white;
        Name.color = level == 0 ? UIManager.Instance.DisabledText : Color.white;

        // Fill in the name and ability image
        if (Name != null)
        {
            Name.text = ux.FriendlyName;
        }

        AbilityImage.sprite = UIManager.GetHackSpriteByName(ux.IconId);
    }

    // Unlock anim
    // If we want to animation an unlock, Setup() on the object with the old level, do experience anim, and then call Setup() again with the new level

    public void OnClick()
    {
        // Skill and ProtoLevel are set only by the skill Setup, so clicking after the
        // passive-ability Setup alone reads whatever they held before.
        UIManager.Instance.Tooltip.Show(Skill.Description, ProtoLevel.Description, this.gameObject);
    }
}
