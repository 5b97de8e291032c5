/*
 * Reads a unit's sound set from binary: the base fields, the ambient delay bounds, the impact
 * type, and then a dictionary from sound keys to lists of sound names. Once the dictionary is
 * read, UpdateSoundRefs copies the lists for fixed keys into fields, and a field is left null when
 * its key is absent. The harvest and build properties instead index the dictionary on every call.
 */
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    [ProtoDataCategoryName("sound_sets")]
    public sealed class ProtoSoundSet : ProtoBase
    {
        public enum ImpactTypes
        {
            Melee,
            Missile,
            Siege,
            Magic,
            None,
        }

        /// <summary>
        /// Load replaces this dictionary as a whole, so the cached list fields only match it after
        /// UpdateSoundRefs has run on the new dictionary.
        /// </summary>
        public Dictionary<string, List<string>> Sounds = new Dictionary<string, List<string>>();

        public List<string> AttackInstant;
        public List<string> Death;
        public List<string> Deploy;
        public List<string> Pain;
        public List<string> Select;
        public List<string> Birth;
        public List<string> Exist;
        public List<string> Panic;
        public List<string> Ambient;
        public List<string> Flare;

        List<string> mImpactMelee;
        List<string> mImpactMissile;
        List<string> mImpactSiege;
        List<string> mImpactMagic;

        /// <summary>
        /// Direct indexing throws KeyNotFoundException when the loaded dictionary lacks the key,
        /// unlike the cached fields, which become null.
        /// </summary>
        public List<string> HarvestFood => Sounds["HarvestFood"];
        public List<string> HarvestWood => Sounds["HarvestWood"];
        public List<string> HarvestGold => Sounds["HarvestGold"];
        public List<string> Build => Sounds["Build"];
        public List<string> Clear => Sounds["Clear"];
        public List<string> Upgrade => Sounds["Upgrade"];
        public List<string> Worship => Sounds["Worship"];

        public FixedPointNumber AmbientDelayMin = FixedPointNumber.Zero;
        public FixedPointNumber AmbientDelayMax = FixedPointNumber.One;

        public ImpactTypes ImpactType;

        /// <summary>
        /// Maps an impact type to its cached list; None, any unlisted value, or a key missing from
        /// the data all yield null.
        /// </summary>
        public List<string> GetImpactSound(ImpactTypes impactType)
        {
            switch (impactType)
            {
                case ImpactTypes.Melee:
                    return mImpactMelee;
                case ImpactTypes.Missile:
                    return mImpactMissile;
                case ImpactTypes.Siege:
                    return mImpactSiege;
                case ImpactTypes.Magic:
                    return mImpactMagic;
            }

            return null;
        }

        private void UpdateSoundRefs()
        {
            Sounds.TryGetValue("Attack_instant", out AttackInstant);
            Sounds.TryGetValue("Death", out Death);
            Sounds.TryGetValue("Deploy", out Deploy);
            Sounds.TryGetValue("Pain", out Pain);
            Sounds.TryGetValue("Select", out Select);
            Sounds.TryGetValue("Birth", out Birth);
            Sounds.TryGetValue("Exist", out Exist);
            Sounds.TryGetValue("Panic", out Panic);
            Sounds.TryGetValue("Ambient", out Ambient);
            Sounds.TryGetValue("Flare", out Flare);

            Sounds.TryGetValue("impact_melee", out mImpactMelee);
            Sounds.TryGetValue("impact_missile", out mImpactMissile);
            Sounds.TryGetValue("impact_siege", out mImpactSiege);
            Sounds.TryGetValue("impact_magic", out mImpactMagic);
        }

        public override void Load(BinaryReader reader)
        {
            base.Load(reader);
            AmbientDelayMin = reader.Read<FixedPointNumber>();
            AmbientDelayMax = reader.Read<FixedPointNumber>();

            // Read as a 7-bit encoded integer and cast with no range check, so a number outside
            // the named members becomes an unnamed enum value that GetImpactSound maps to null.
            ImpactType = (ImpactTypes)reader.Read7BitEncodedInt32();

            // Must come after the scalar fields to keep the stream order, and before
            // UpdateSoundRefs so the caches read the new dictionary rather than the old one.
            reader.ReadDictionary(out Sounds);
            UpdateSoundRefs();
        }
    }
}
