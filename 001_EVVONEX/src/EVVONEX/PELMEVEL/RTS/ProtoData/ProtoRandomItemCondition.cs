/*
 * Evaluates a list of item conditions from left to right. Each condition is joined to the running
 * result by its own And or Or operator; the first condition's operator has no effect. An empty or
 * null list is true. Only the PlayerLevel condition type is actually tested, and it passes when
 * the roller's player rank Level is at least IntegerValue0.
 */
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData {

	public class ProtoRandomItemCondition : IStreamSerializable
	{
		public ProtoRandomItemConditionOperator ConditionOperator;
		public ProtoRandomItemConditionType ConditionType;
		public int IntegerValue0;

		public ProtoRandomItemCondition ()
		{
		}

		#region Serialization

		public void Save(BinaryWriter writer)
		{
			writer.WritePositiveInt32((int)ConditionOperator);
			writer.WritePositiveInt32((int)ConditionType);
			writer.WritePositiveInt32(IntegerValue0);
		}

		public void Load(BinaryReader reader)
		{
			ConditionOperator = (ProtoRandomItemConditionOperator)reader.ReadPositiveInt32();
			ConditionType = (ProtoRandomItemConditionType)reader.ReadPositiveInt32();
			IntegerValue0 = reader.ReadPositiveInt32();
		}
		#endregion

		#region ConditionEvaluation

		/// <summary>
		/// True only for an And condition that follows a false result, where the whole list can
		/// already be answered false.
		/// </summary>
		bool ShouldShortCircuit(bool prevResult) {
			switch (ConditionOperator) {
			case ProtoRandomItemConditionOperator.And:
				if (!prevResult) {
					return true;
				}
				break;
			case ProtoRandomItemConditionOperator.Or:
			default:
				break;
			}
			return false;
		}

		/// <summary>
		/// Returns false when PlayerRank is null and for any condition type other than PlayerLevel.
		/// </summary>
		bool Evaluate(RandomTableRoller roller) {
			switch (ConditionType) {
			case ProtoRandomItemConditionType.PlayerLevel:
				if (roller.PlayerRank != null) {
					return roller.PlayerRank.Level >= IntegerValue0;
				}
				break;
			default:
				break;
			}
			return false;
		}

		/// <summary>
		/// Searches only after condCursor and returns -1 when no later Or condition exists.
		/// </summary>
		static int FindNextOrIndex(List<ProtoRandomItemCondition> conds, int condCursor) {
			for (int i = condCursor + 1; i < conds.Count; i++) {
				ProtoRandomItemCondition cond = conds[i];
				if (cond.ConditionOperator == ProtoRandomItemConditionOperator.Or) {
					return i;
				}
			}
			return -1;
		}

		public static bool EvaluateAll(RandomTableRoller roller, List<ProtoRandomItemCondition> conds) {
			bool result = true;
			if (conds != null && conds.Count != 0) {
				int c = 0;
				while (c < conds.Count) {
					bool prevResult = result;
					ProtoRandomItemCondition cond = conds [c];
					// After a false result, the following And conditions can only stay false, so
					// the loop jumps to the next Or. It keeps prevResult false so the Or condition
					// decides by itself.
					if (!prevResult) {
						int nextOrIndex = FindNextOrIndex (conds, c);
						if (nextOrIndex != -1) {
							c = nextOrIndex;
							continue;
						}
					}

					// evaluate
					if (cond.ShouldShortCircuit(prevResult)) {
						result = false;
						break;
					} else {
						// An Or that follows a true result stays true without calling Evaluate.
						// Example: [level>=5, Or level>=10] is true at level 7, while at level 3
						// the first condition fails, the loop jumps to the Or, and level>=10 gives
						// false.
						result = (c > 0 && prevResult && cond.ConditionOperator == ProtoRandomItemConditionOperator.Or) || cond.Evaluate (roller);
					}

					c++;
				}
			}
			return result;
		}
		#endregion

	}
}
