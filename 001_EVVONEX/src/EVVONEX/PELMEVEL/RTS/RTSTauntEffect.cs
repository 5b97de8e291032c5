using System;

using EVVONEX.Core.Math;

using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS {
	/// <summary>
	/// The Taunt effect causes the eligible targets in the effect radius (usually that's all
	/// of the enemies) to focus all their attacks toward the Taunting unit until expiration or it becomes dead.
	/// </summary>
	public sealed class RTSTauntEffect : RTSBaseEffect {
		/// <summary>
		/// How long to taunt for at the time of evaluation.
		/// </summary>
		public TimeSpan Duration;

        /// <summary>
        /// The radius of the area effected by this taunt.
        /// </summary>
        public FixedPointNumber TauntRadius;

        /// <summary>
        /// How long victims that aren't already focussed on the taunter will taunt for.
        /// </summary>
        public TimeSpan TauntVictimDuration;

		public RTSTauntEffect(RTSAbility parentAbility, ProtoAbilityTauntEffect protoEffect)
            : base(parentAbility, protoEffect) {

            TauntRadius = protoEffect.TauntRadius;
            TauntVictimDuration = protoEffect.TauntVictimDuration;
        }

		/// <summary>
		/// Cache calculated final values from the Proto; this ability effect will be reused during combat so calculations
		/// need to be done in this step as opposed to Execution.
		/// </summary>
		public override void CacheCalculatedValues() {
			// Call the base first so the effect's shared cached state is set up before the
			// durations and radius below are derived from it.
			base.CacheCalculatedValues();

			Duration = GetMainEffectDuration();
			// The duration is taken from the main effect and then passed through parameter
			// modifiers, so the value cached here is the final one used for every execution.
			Duration = CalculateFinalValue(ProtoAbilityEffectParameter.Duration, Duration);

            Radius = Proto.Radius;
            Radius = CalculateFinalValue(ProtoAbilityEffectParameter.Radius, Radius);
        }

		protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args) {
			// Only the ability's owner can taunt. Without an owner the effect reports failure and
			// nothing is changed.
			RTSBattleObject owner = mParentAbility.GetOwnerUnit(sim);
			if (owner == null) {
				return false;
			}

			// The taunt is stored on the owner as a game timer, so a later taunt replaces the
			// earlier timer rather than stacking with it.
			owner.TauntTimer = sim.GameTimerCreate(Duration);
            owner.TauntRadius = TauntRadius;
            owner.TauntVictimDuration = TauntVictimDuration;
            owner.TauntProtoAbility = ParentProtoAbility;

            // The UX event fires only after all taunt fields are set on the owner.
            sim.UxEventUnitTaunt(owner, true, ParentProtoAbility.UxId);
			return true;
		}
	}
}
