/*
 * Declares an empty internal class whose constructor does nothing; it holds no data.
 */
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace Assets.Source.PELMEVEL.RTS.Data {
	internal class ProtoHarvestable {
        public ProtoHarvestable() {

        }

    }
}
