/*
 * Describes a summon effect whose units come either from a random table named by SummonUnitId or,
 * when that id is null, from a map of unit ids to counts. SummonedUnit and SummonValues read the
 * table's first item or the map entry the enumerator yields first. Save and Load store exactly one
 * of the two sources behind a flag.
 */
namespace EVVONEX.PELMEVEL.RTS.ProtoData {

    using System;
    using System.Collections.Generic;
    using System.IO;
    using EVVONEX.Core;
    using EVVONEX.Core.Collections;
    using EVVONEX.Core.Math;
    using EVVONEX.Core.Time;

    /// <summary>
    ///   Ability sub-type that will perform summon
    /// </summary>
    public sealed class ProtoAbilitySummonEffect : ProtoAbilityEffect {
        #region Constructors

        public ProtoAbilitySummonEffect() {
        }

        #endregion Constructors

        #region Fields

        public ProtoId SummonUnitId = ProtoId.Null;
        public ProtoRandomTable SummonTable {
            get { return (ProtoRandomTable)SummonUnitId.Proto; }
        }
        public ProtoUnit SummonedUnit {
            get {
                ProtoRandomTable table = SummonTable;
                if ( table == null ) {
                    // With no table and an empty map this returns null.
                    using ( Dictionary<ProtoId, int>.Enumerator values = mSummonedUnits.GetEnumerator() ) {
                        if ( !values.MoveNext() ) return null;
                        return (ProtoUnit)values.Current.Key.Proto;
                    }
                }
                else {
                    return (ProtoUnit)table.mItems[0].ProtoId.Proto;
                }

            }
        }
        public const int cUseUnitSquadSizeCountSentinel = -1;
        /// <summary>
        /// Example: a map of {unit: -1} where that unit's Size is 5 yields (unit, 5); an empty map
        /// yields (null, int.MinValue); a table yields its first item with ItemQtyMax.
        /// </summary>
        public KeyValuePair<ProtoUnit, int> SummonValues {
            get {
                ProtoRandomTable table = SummonTable;
                if ( table == null ) {
                    using ( Dictionary<ProtoId, int>.Enumerator values = mSummonedUnits.GetEnumerator() ) {
                        if ( !values.MoveNext() ) {
                            return new KeyValuePair<ProtoUnit, int>(null, Int32.MinValue);
                        }
                        
                        ProtoUnit protoUnit = (ProtoUnit)values.Current.Key.Proto;
                        int count = values.Current.Value;
                        if ( count == cUseUnitSquadSizeCountSentinel ) {
                            count = protoUnit.Size;
                        }

                        return new KeyValuePair<ProtoUnit, int>(protoUnit, count);
                    }
                }
                else {
                    return new KeyValuePair<ProtoUnit, int>((ProtoUnit)table.mItems[0].ProtoId.Proto, table.mItems[0].ItemQtyMax);
                }

            }
        }

        public bool SummonInGutter = false;

        public FixedPointNumber UnitDelay = FixedPointNumber.Zero;

        /// <summary>
        /// Starts at the same -1 value as the squad-size sentinel.
        /// </summary>
        public int WavesAllowedToSpawn = cUseUnitSquadSizeCountSentinel;

        private Dictionary<ProtoId/*Unit*/, int/*Count*/> mSummonedUnits = new Dictionary<ProtoId, int>(ProtoId.Comparer);
        /// <summary>
        /// Returns an enumerator over the live map, so changing the map while enumerating makes the
        /// enumerator throw.
        /// </summary>
        public Dictionary<ProtoId, int>.Enumerator SummonedUnits {
            get { return mSummonedUnits.GetEnumerator(); }
        }

        #endregion Fields

        #region Methods

        public override void Save(BinaryWriter writer) {
            base.Save(writer);
            writer.Write(UnitDelay);
            writer.Write(SummonInGutter);
            // A non-null id means the table is used and the map is not written at all; Load reads
            // the same flag to pick one branch.
            writer.Write(SummonUnitId.IsNotNull);
            if ( SummonUnitId.IsNotNull ) {
                writer.Write(SummonUnitId);
            }
            else {
                writer.WriteDictionary(mSummonedUnits);
            }
            writer.Write7BitEncodedInt32(WavesAllowedToSpawn);
        }

        public override void Load(BinaryReader reader) {
            base.Load(reader);

            UnitDelay = reader.Read<FixedPointNumber>();
            SummonInGutter = reader.ReadBoolean();
            if ( reader.ReadBoolean() ) {
                SummonUnitId = reader.Read<ProtoId>();
            }
            else {
                // The map is replaced by the one read from the stream; when the id branch is taken
                // the existing map is kept.
                reader.ReadDictionary(out mSummonedUnits);
            }
            
            WavesAllowedToSpawn = reader.Read7BitEncodedInt32();
        }

        public override RTSBaseEffect CreateRuntimeEffect( RTSAbility owner ) {
            return new RTSSummonEffect(owner, this);
        }

        #endregion Methods
    }
}
