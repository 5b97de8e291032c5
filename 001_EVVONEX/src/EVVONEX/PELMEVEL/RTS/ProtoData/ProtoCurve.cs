/*
 * Holds a list of fixed-point values read from binary, which callers such as the card XP lookups
 * read by index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Math;
using EVVONEX.Core;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{

    [ProtoDataCategoryName("curves")]
	public class ProtoCurve : ProtoBase {

        public List<FixedPointNumber> Values = new List<FixedPointNumber>();

        public override void Load(BinaryReader reader) 
        {
            base.Load(reader);
			Values = reader.ReadList(Values);

		}

        /// <summary>
        /// An out-of-range index raises a debug assertion and is clamped: with three values, index
        /// 5 reads Values[2] and index -1 reads Values[0]. An empty list clamps to -1, which the
        /// List indexer rejects.
        /// </summary>
        public FixedPointNumber GetCurveValueAt(int index) {
		    if (index < 0 || index >= Values.Count) {
                BFDebug.Assert("index ({0}) out of range for protocurve {1}", index, Name);
                if (index < 0) {
                    index = 0;
                }
                else {
                    index = Values.Count - 1;
                }
		    }
		    return Values[index];
		}
        

	}
}
