/*
 * Defines the relation and team enums, helpers that compare teams and objects, and a reusable
 * filter over simulation objects. ToBitIndex shifts team values up by one, so None gets bit 0 and
 * every team can index a bit vector. GetRelationship picks one relation per pair, while
 * TestRelation checks a pair against a set of requested relations. RTSSimObjectFilter combines
 * team, tag and attack-capability checks, and its setters switch the matching check on.
 */
using EVVONEX.Core.Collections;

namespace EVVONEX.PELMEVEL.RTS
{
    // Relationship Enum
    public enum RelationType
    {
        Self,
        Ally,
        Enemy,
        Neutral,
        ///<summary>do not use this member except when defining SerializedBitVector32Attributes!!</summary>
        cMaxCount,
    }

    // New Team Enum
    public enum Team : sbyte
    {
        None = -1,
        Attacker = 0,
        /// <summary>
        /// The attacking army, the enemy of the base it attacks.
        /// </summary>
        Enemy = Attacker,
        Defender = 1,
        ///<summary>The number of teams; only for sizing by ToBitIndex.</summary>
        cMaxCount = 2
    }

    public static class TeamExtensions
    {
        /// <summary>
        /// Maps None to 0, Attacker to 1 and Defender to 2; FromBitIndex reverses it, so bit 2
        /// gives back Defender.
        /// </summary>
        public static int ToBitIndex(this Team team)
        {
            return ((sbyte)team) + 1;
        }

        public static Team FromBitIndex(int bitIndex)
        {
            return (Team)((sbyte)bitIndex - 1);
        }

        public static Team GetOpposingTeam(this Team team)
        {
            switch (team)
            {
            case Team.Attacker: return Team.Defender;
            case Team.Defender: return Team.Attacker;
            // None, and any value other than the two teams, comes back unchanged.
            default: return team;
            }
        }

        /// <summary>
        /// Checks in a fixed order: the same non-null object is Self, even with team None; then
        /// Neutral if either team is None; then Ally for equal teams; otherwise Enemy. Two distinct
        /// Attacker objects are therefore Ally.
        /// </summary>
        public static RelationType GetRelationship(Team teamToRelate, RTSSimObject selfObj, Team testTeam, RTSSimObject testObj)
        {
            if (selfObj != null && (selfObj == testObj))
            {
                return RelationType.Self;
            }
            else if ((teamToRelate == Team.None || testTeam == Team.None))
            {
                return RelationType.Neutral;
            }
            else if (teamToRelate == testTeam)
            {
                return RelationType.Ally;
            }
            return RelationType.Enemy;
        }

        public static RelationType GetRelationship(this Team teamToRelate, Team testTeam)
        {
            return GetRelationship(teamToRelate, null, testTeam, null);
        }

        public static RelationType GetRelationship(RTSBattleObject selfObj, RTSBattleObject testObj)
        {
            if (selfObj == null || testObj == null)
            {
                BFDebug.Assert("selfObj != null && testObj != null");
                // cMaxCount serves as the no-answer result when an object is missing.
                return RelationType.cMaxCount;
            }
            return GetRelationship(selfObj.Team, selfObj, testObj.Team, testObj);
        }

        /// <summary>
        /// True when the pair matches any requested relation, trying Self, Neutral, Ally and Enemy
        /// in turn and skipping the rest once one matches. A None teamToRelate matches whatever is
        /// requested, even an empty set.
        /// </summary>
        public static bool TestRelation(BitVector32 relationTypes, Team teamToRelate, RTSSimObject selfObj, Team testTeam, RTSSimObject testObj)
        {
            const bool returnResultIf = true;

            // equivalent to relationship:
            // - NEUTRAL with any team or object
            if (teamToRelate == Team.None)
            {
                return returnResultIf;
            }

            bool isSameTeam = teamToRelate == testTeam;
            bool isNeutralTeam = teamToRelate == Team.None || testTeam == Team.None;
            bool isSelfRelativeToSelf = relationTypes[(int)RelationType.Self];
            bool result = false;

            if (result == false && isSelfRelativeToSelf && selfObj != null)
            {
                // equivalent to relationship:
                // - this object to SELF
                result |= selfObj == testObj;
            }

            if (result == false && relationTypes[(int)RelationType.Neutral])
            {
                // equivalent to relationship:
                // - NEUTRAL with any team or object
                result |= testTeam == Team.None;
            }

            if (result == false && relationTypes[(int)RelationType.Ally])
            {
                // or equivalent to relationship:
                // - this team to teamToRelate
                // - this object to SELF
                result |= isSameTeam == returnResultIf;

                // An object counts as its own ally only when Self is requested too.
                if (testObj != null && isSelfRelativeToSelf == false && selfObj == testObj)
                {
                    result = false;
                }
            }

            // Because a None teamToRelate has already returned, Enemy needs two different teams
            // with testTeam not None.
            if (result == false && relationTypes[(int)RelationType.Enemy])
            {
                // equivalent to relationship:
                // - any team to either NEUTRAL or opposing team
                // - this object to non-SELF
                result |= isSameTeam == false && isNeutralTeam == false;
            }

            return result;
        }

        public static bool TestRelation(BitVector32 relationTypes, Team teamToRelate, Team testTeam)
        {
            return TestRelation(relationTypes, teamToRelate, null, testTeam, null);
        }

        public static bool TestRelation(BitVector32 relationTypes, RTSBattleObject selfObj, RTSBattleObject testObj)
        {
            if (selfObj == null || testObj == null)
            {
                BFDebug.Assert("selfObj != null && testObj != null");
                return false;
            }
            return TestRelation(relationTypes, selfObj.Team, selfObj, testObj.Team, testObj);
        }
    }

    public sealed class RTSSimObjectFilter
    {
        BitVector32 mExcludeUnitTags;
        bool mFilterExcludeUnitTags;
        bool mFilterTeam;
        Team mTeam;

        public BitVector32 FilterFlags; // 0: ExcludeAttackers, 1: ExcludeNonAttackers

        public RTSSimObjectFilter()
        {
            FilterFlags = new BitVector32();
        }

        /// <summary>
        /// Setting Team turns team filtering on until ResetTeam; setting ExcludeUnitTags turns tag
        /// filtering on with no way to reset it.
        /// </summary>
        public Team Team { get { return mTeam; } set { mTeam = value; mFilterTeam = true; } }
        public BitVector32 ExcludeUnitTags { get { return mExcludeUnitTags; } set { mExcludeUnitTags = value; mFilterExcludeUnitTags = true; } }

        public bool FilterTeam { get { return mFilterTeam; } }

        /// <summary>
        /// Allows for reuse of the same filter with different inputs.
        /// </summary>
        public void ResetTeam()
        {
            mFilterTeam = false;
        }

        /// <summary>
        /// Fails at the first check that rejects: wrong team, any shared excluded tag, or an attack
        /// flag. With both FilterFlags bits set, every object with a ProtoUnit fails, while one
        /// without a ProtoUnit skips the flag checks.
        /// </summary>
        public bool Test(RTSSimObject o)
        {
            if (mFilterTeam && mTeam != o.Team)
            {
                return false;
            }

            if (mFilterExcludeUnitTags)
            {
                // An object without a ProtoUnit has no tags to exclude.
                if (o.ProtoUnit != null && o.ProtoUnit.Tags.And(mExcludeUnitTags).Cardinality > 0)
                {
                    return false;
                }
            }

            var protoUnit = o.ProtoUnit;
            if (protoUnit != null)
            {
                if (FilterFlags[0] && protoUnit.CanAttack)
                {
                    return false;
                }
                if (FilterFlags[1] && !protoUnit.CanAttack)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
