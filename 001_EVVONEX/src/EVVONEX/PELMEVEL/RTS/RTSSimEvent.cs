using EVVONEX.Core.Serialization;

using System;

namespace EVVONEX.PELMEVEL.RTS
{
	/// <summary>
	/// Events that are emitted by the simulation - RTSSim fires these events which can be hooked 
	/// to handle things such as unit spawn events or unit doDie events
	/// </summary>
	public abstract class RTSSimEvent
	{
		public int		Type = -1;
		
		protected RTSSimEvent()
		{ }
    }
}
