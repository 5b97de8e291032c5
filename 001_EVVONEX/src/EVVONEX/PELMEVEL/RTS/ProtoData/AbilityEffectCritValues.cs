/*
 * Holds a crit modifier and crit chance as fixed-point values and writes them compactly. A leading
 * flag says whether the pair follows, so a zero pair costs one boolean. Load mirrors Save and
 * resets both fields when the flag is false.
 */
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    public struct AbilityEffectCritValues : IStreamSerializable
    {
        public FixedPointNumber Modifier;
        public FixedPointNumber Chance;

        public bool ChanceIsCertain { get { return Chance == FixedPointNumber.One; } }
        public bool IsZero          { get { return Modifier.IsZero || Chance.IsZero; } }

        public void Save( BinaryWriter writer )
        {
            // The pair counts as zero when either value is zero. So modifier 2 with chance 0 is
            // written as just false and loads back as both zero.
            bool hasValues = !IsZero;
            writer.Write( hasValues );
            if( hasValues )
            {
                writer.Write( Modifier );
                writer.Write( Chance );
            }
        }

        public void Load( BinaryReader reader )
        {
            bool hasValues = reader.ReadBoolean();
            if( hasValues )
            {
                Modifier = reader.Read<FixedPointNumber>();
                Chance = reader.Read<FixedPointNumber>();
            }
            else
            {
                ResetToZero();
            }
        }

        public void ResetToZero()
        {
            Modifier = Chance = FixedPointNumber.Zero;
        }

        public void ClampChance()
        {
            // Keeps Chance within zero to one. For example, 1.5 becomes One, which makes
            // ChanceIsCertain true.
            Chance = FixedPointNumber.Clamp( Chance, FixedPointNumber.Zero, FixedPointNumber.One );
        }
    }
}
