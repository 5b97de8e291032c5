/*
 * Holds a runtime weighted table of possible results and rolls it. The constructor sets
 * TotalWeight, summing Weights when it is given a negative value, and then derives MinRanges and
 * MaxRanges through ProtoRandomTable.CalculateRangesFromWeights. Roll passes all of these to
 * ProtoRandomTable.RandomRoll. If Weights change, call CalculateTotalWeight before
 * CalculateRanges, because the ranges are built from the total.
 */
using System;
using System.Collections.Generic;

namespace EVVONEX.PELMEVEL.RTS.ProtoData {
	public struct DynamicRandomTable<T> {
		public List<int> Weights;
		public int TotalWeight;
		public List<int> MinRanges;
		public List<int> MaxRanges;

		public List<T> PossibleResults;
		public List<T> Results;    // will get allocated upon roll, if internal

		public DynamicRandomTable(List<T> possibleResults, List<int> weights, int totalWeight = -1) {
			this.Weights = weights;
			this.TotalWeight = totalWeight;
			MinRanges = MaxRanges = null;
			PossibleResults = possibleResults;
			Results = null; // allocated on demand by roll function

			// The default of -1 means no total was supplied. For example, weights 3, 5 and 2 give
			// a total of 10.
			if (totalWeight < 0) CalculateTotalWeight();
			CalculateRanges();
		}

		public bool IsInvalid {
			get {
				return (Weights == null || MinRanges == null || MaxRanges == null || PossibleResults == null);
			}
		}

		public void CalculateTotalWeight() {
			if (Weights == null) {
				BFDebug.Assert("Weights != null");
				return;
			}
			TotalWeight = 0;
			for (int i = 0; i < Weights.Count; i++) {
				TotalWeight += Weights[i];
			}
		}

		public void CalculateRanges() {
			if (Weights == null) {
				BFDebug.Assert("Weights != null");
				return;
			}
			ProtoRandomTable.CalculateRangesFromWeights(Weights, TotalWeight, out MinRanges, out MaxRanges);
		}

		public List<T> Roll(EVVONEX.Core.Random rand, int numRolls = 1, bool exclusive = false) {
			if (IsInvalid) {
				BFDebug.Assert("!IsInvalid");
				return null;
			}
			// Every call returns the same Results list and clears it at the start of the next
			// roll, so a caller that keeps results across rolls must copy them first.
			if (Results == null) {
				Results = new List<T>();
			} else {
				Results.Clear();
			}
			ProtoRandomTable.RandomRoll(rand, PossibleResults, Results, TotalWeight, MinRanges, MaxRanges, numRolls, exclusive);
			return Results;
		}
	}
}
