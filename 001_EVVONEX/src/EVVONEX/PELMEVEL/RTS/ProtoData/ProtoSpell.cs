/*
 * Describes a spell prototype read from binary in a fixed field order, with links to other
 * prototypes stored as ProtoId values and resolved through Proto on each access. Range and UX fall
 * back to the linked ability unless the spell's own loaded value overrides them.
 */
using System;
using System.IO;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
	[ProtoDataCategoryName("spells")]
	public sealed class ProtoSpell : ProtoBase, IProtoAssociatedWithCard, IPlayableProtoObject, IReferenceDamageTypes
	{
		public int			Stars;
		private ProtoId		mUpgradeToId = ProtoId.Null;
		public ProtoId		XPCurveId;

		public ProtoAbility Ability;
		
		private ProtoAbilityUx mAbilityUxOverride;
		/// <summary>
		/// Returns the override when one was loaded, otherwise resolves the ability's UxId; returns
		/// null when neither exists.
		/// </summary>
		public ProtoAbilityUx  AbilityUx
		{
			get
			{
				if (mAbilityUxOverride != null)
				{
					return mAbilityUxOverride;
				}
				return Ability != null ? (ProtoAbilityUx)Ability.UxId.Proto : null;
			}
		}
		
		/// <summary>
		/// NegativeOne means "no override"; any value that is not positive, zero included, defers
		/// to the ability.
		/// </summary>
		private FixedPointNumber mMinRange = FixedPointNumber.NegativeOne;
		private FixedPointNumber mMaxRange = FixedPointNumber.NegativeOne;

		public ProtoId		EffectAmountCurveId;
		public ProtoId		EffectDurationCurveId;
		
		public int		    MaxSubLevel = 1;
		
		public BitVector32	DamageTypes = new BitVector32();

		public int			ActivationCost;
		public TimeSpan		Cooldown = TimeSpan.FromSeconds(15);
		public TimeSpan		Warmup = TimeSpan.FromSeconds(0);


		public ProtoSpell UpgradeTo => (ProtoSpell)mUpgradeToId.Proto;
		public ProtoCurve EffectAmountCurve => (ProtoCurve)EffectAmountCurveId.Proto;
		public ProtoCurve EffectDurationCurve => (ProtoCurve)EffectDurationCurveId.Proto;

		/// <summary>
		/// For example, a loaded -1 yields Ability.MinRange, while a loaded 3 yields 3.
		/// </summary>
		public FixedPointNumber MinRange => mMinRange.IsPositive ? mMinRange : Ability.MinRange;
		public FixedPointNumber MaxRange => mMaxRange.IsPositive ? mMaxRange : Ability.MaxRange;

		/// <summary>
		/// Each read must stay in the order the data was written, because moving one read shifts
		/// every later field.
		/// </summary>
		public override void Load(BinaryReader reader)
		{
			base.Load(reader);

			Stars = reader.ReadPositiveInt32();
			mUpgradeToId = reader.Read<ProtoId>();
			XPCurveId = reader.Read<ProtoId>();
			DamageTypes = reader.Read<BitVector32>();
			reader.ReadProtoRef<ProtoAbility>(out Ability);
			reader.ReadProtoRef(out mAbilityUxOverride);
			
			mMinRange = reader.Read<FixedPointNumber>();
			mMaxRange = reader.Read<FixedPointNumber>();

			ActivationCost = reader.ReadPositiveInt32();
			Cooldown = reader.ReadTimeSpan();
			Warmup = reader.ReadTimeSpan();

			EffectAmountCurveId = reader.Read<ProtoId>();
			EffectDurationCurveId = reader.Read<ProtoId>();
			MaxSubLevel = reader.ReadPositiveInt32();
		}

		#region IProtoAssociatedWithCard Members

		/// <summary>
		/// Load does not assign this; it stays null until something sets it through the public
		/// setter.
		/// </summary>
		public ProtoCard AssociatedProtoCard { get; set; }

		ProtoCurve IProtoAssociatedWithCard.XPCurve
		{
			get { return XPCurveId.Proto as ProtoCurve; }
		}

		ProtoId IProtoAssociatedWithCard.UpgradeToId
		{
			get { return mUpgradeToId; }
		}

		/// <summary>
		/// Playing the spell's card uses the same ability that supplies the range and UX fallbacks.
		/// </summary>
		ProtoAbility IPlayableProtoObject.PlayCardAbility
		{
			get { return this.Ability; }
		}

		BitVector32 IReferenceDamageTypes.DamageTypesReferenced
		{
			get { return DamageTypes; }
		}

		#endregion
	}
}
