using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Represents a level of a Skill, which is moderated by a given deck.
    /// While each level logically has its own effects described, you must
    /// apply each effect from 1 to level, as each level's benefits accumulate.
    /// </summary>
    public sealed class ProtoSkillLevel : IStreamSerializable
    {
        /// <summary>
        /// The target level for these effects.
        /// This number is "human readable" - i.e. it starts at 1.
        /// </summary>
        public int Level;

        /// <summary>
        /// How many stars on a given deck (cumulatively maxxed at 5) are required to
        /// unlock the check for this skill level.
        /// </summary>
        public int RequiredStars = 1;
        /// <summary>
        /// Stored as a plain 7-bit int, not as a positive value, so it is not limited to
        /// non-negative numbers the way the other counts are.
        /// </summary>
        public int RequiredXPToNextLevel = 1;

        /// <summary>
        /// A self-description of the changes this level of the given skill causes when activated.
        /// This includes percentages of values that are modified.
        /// </summary>
        public string Description = string.Empty;

        /// <summary>
        /// The list of effects to be applied to a combat card associated with this level.
        /// Be sure to apply only one effect of each type.  Ordering should not be relevant.
        /// Each effect is described by itself here, e.g. to multiply damage multiplier for metals
        /// by 5%, there will be one effect description for the damage portion and another for the
        /// damage multiplier portion.
        /// </summary>
        public List<ProtoSkillEffect> Effects = new List<ProtoSkillEffect>();

        /// <summary>
        /// The parent skill, set on load.
        /// </summary>
        public ProtoId ParentSkillId = ProtoId.Null;

        /// <summary>
        /// Serializes this object using the supplied BinaryWriter.
        /// </summary>
        /// <param name="writer"></param>
        public void Save(BinaryWriter writer)
        {
            // Field order is level, description, stars, XP, then effects; Load must match.
            writer.WritePositiveInt32(Level);
            writer.WriteStringOrEmpty(Description);
            writer.WritePositiveInt32(RequiredStars);
            writer.Write7BitEncodedInt32(RequiredXPToNextLevel);
            writer.WriteList(Effects);
        }

        /// <summary>
        /// Deserializes this object using the supplied BinaryReader.
        /// </summary>
        /// <param name="reader"></param>
        public void Load(BinaryReader reader)
        {
            Level = reader.ReadPositiveInt32();
            Description = reader.ReadStringOrEmpty();
            RequiredStars = reader.ReadPositiveInt32();
            RequiredXPToNextLevel = reader.Read7BitEncodedInt32();
            // Each element goes through Create, which reads the type tag and picks the subclass
            // before that element loads its fields.
            reader.ReadList(ProtoSkillEffect.Create, Effects);
        }
    }

    /// <summary>
    /// A skill whose levels are ordered by RequiredStars; effects accumulate across levels 1
    /// through the current level.
    /// </summary>
    [ProtoDataCategoryName("skills")]
    public sealed class ProtoSkill : ProtoBase
    {
        /// <summary>
        /// Whitelist method of showing skills that are available to the player.
        /// </summary>
        public bool IsNotShown;

        /// <summary>
        /// A self-description of what this skill's abilities provide on activation.
        /// </summary>
        public string Description = string.Empty;

        /// <summary>
        /// The skill levels available to this ability.
        /// </summary>
        public List<ProtoSkillLevel> Levels = new List<ProtoSkillLevel>();

        /// <summary>
        /// The icon to display for this item.
        /// </summary>
        public string Icon = string.Empty;

        /// <summary>
        /// Determines the skill level based on the number of stars awarded to the player- the result
        /// is the greatest skill level reached, or zero if no such level is satisfied.
        /// </summary>
        /// <param name="stars"></param>
        /// <returns></returns>
        public int GetSkillLevel(int stars)
        {
            // This assumes RequiredStars does not decrease from level to level. The first level
            // whose requirement exceeds stars stops the scan. Example: requirements 1, 3, 5 with 4
            // stars return 2.
            for (var i = 0; i < Levels.Count; ++i)
            {
                if (Levels[i].RequiredStars > stars)
                {
                    return i;
                }
            }
            
            // Every level is satisfied, so the result is the highest level. An empty Levels list
            // gives zero.
            return Levels.Count;
        }

        /// <summary>
        /// Deserialize binary reader data to this instance.
        /// </summary>
        /// <param name="reader"></param>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);

            this.Description = reader.ReadStringOrEmpty();

            // Levels are loaded in stored order, and GetSkillLevel depends on that order.
            reader.ReadList(this.Levels);

            this.IsNotShown = reader.ReadBoolean();
            this.Icon = reader.ReadString();
        }
    }
}
