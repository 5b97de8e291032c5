
/*
 * Bundles the inputs for applying a skill; team, skill index and card start at "none" values until
 * set.
 */
namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
	public sealed class ApplySkillParameters
	{
		public RTSBattleSim Sim;
		public int SkillLevel;
		public ProtoSkill Skill;
		public Team Team = Team.None;
		public int SkillIndex = -1;
		public RuntimeCardReference Card = RuntimeCardReference.Null;
	}
}
