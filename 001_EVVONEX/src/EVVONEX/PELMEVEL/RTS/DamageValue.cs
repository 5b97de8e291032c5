/*
 * Carries one damage or heal amount with its multiplier, resistance and damage-type bits, and
 * derives the final amount and a Good/Bad/Normal grade from them. Grade reads IsModified first and
 * only then computes FinalValue, which applies Modifier and then the resistance fraction.
 */
using System.Text;
using EVVONEX.Core.Collections;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS
{
    public struct DamageValue
    {
        public BitVector32 DamageTypes;
        public bool IsCrit;
        public FixedPointNumber BaseValue;
        public FixedPointNumber Modifier;
        public FixedPointNumber Resistance;

        /// <summary>
        /// Starts with Modifier one and zero resistance, so FinalValue equals baseValue and Grade
        /// is Normal; the heal-over-time effect builds its per-step values this way.
        /// </summary>
        public DamageValue(FixedPointNumber baseValue)
        {
            DamageTypes = new BitVector32();
            IsCrit = false;
            BaseValue = baseValue;
            Modifier = FixedPointNumber.One;
            Resistance = FixedPointNumber.Zero;
        }
        public DamageValue(FixedPointNumber baseValue, BitVector32 damageTypes, FixedPointNumber modifier, FixedPointNumber resistance)
        {
            DamageTypes = damageTypes;
            IsCrit = false;
            BaseValue = baseValue;
            Modifier = modifier;
            Resistance = resistance;
        }

        /// <summary>
        /// True when the multiplier differs from one or a resistance is set, so a fresh value with
        /// Modifier one and zero resistance is graded Normal.
        /// </summary>
        public bool IsModified => ((Modifier - FixedPointNumber.One).IsNotZero || Resistance.IsNotZero);
        public bool IsBuffed(FixedPointNumber finalValue) => finalValue > BaseValue;
        public bool IsDeBuffed(FixedPointNumber finalValue) => finalValue < BaseValue;
        public FixedPointNumber FinalValue
        {
            get
            {
                // A zero multiplier short-circuits to zero without touching the base or the
                // resistance.
                if (Modifier.IsZero)
                    return Modifier;
                var v = BaseValue;
                v *= Modifier;
                // Resistance is a fraction in [0,1]: base 100, Modifier 1.5 and Resistance 0.2
                // give 150 * 0.8 = 120. Zero or negative resistance leaves the product unchanged.
                if (Resistance.IsGreaterThanZero)
                {
                    // Calculate again as a percentage
                    var res = FixedPointNumber.One - Resistance;
                    v *= res;
                }
                return v;
            }
        }

        public DamageValueGrading Grade
        {
            get
            {
                // Once modified, only a final strictly above base counts as Good; equal or lower
                // is Bad. With base 100, Modifier 1 and Resistance 0.5, the final 50 grades Bad.
                if (IsModified)
                {
                    var final = FinalValue;
                    if (IsBuffed(final))
                        return DamageValueGrading.Good;
                    else
                        return DamageValueGrading.Bad;
                }
                else
                    return DamageValueGrading.Normal;
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder(64);
            sb.Append("[DMG");
            sb.Append(" Base=");
            sb.Append(BaseValue);
            sb.Append(" Mod%=");
            sb.Append(Modifier);
            sb.Append(" Resist%=");
            sb.Append(Resistance);
            sb.Append(" Final=");
            sb.Append(FinalValue);
            if (IsCrit)
                sb.Append(" +CRIT");
            sb.Append("]");
            return sb.ToString();
        }
    }
}
