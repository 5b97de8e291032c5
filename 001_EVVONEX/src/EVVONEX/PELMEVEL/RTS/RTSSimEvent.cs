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

		/// <summary>
		/// Type values as the builder overlay switches on them (BuilderOverlay.HandleSimEvent; the
		/// type is an int, so these are int constants). Each is the RTSBuilderEvents.BuilderEvents
		/// value the builder sim raises the event with: CraftFinished reads the RTSCraftSimEvent that
		/// SimEventItemGranted sends, BuildingRemoved the instance id SimEventDelete sends.
		/// </summary>
		public static class EventType
		{
			public const int CraftFinished = (int)RTSBuilderEvents.BuilderEvents.ItemGranted;
			public const int BuildingRemoved = (int)RTSBuilderEvents.BuilderEvents.Delete;
			public const int UpgradeFastFinished = (int)RTSBuilderEvents.BuilderEvents.BuildingUpgradeComplete;

			/// <summary>
			/// Events the builder sim raises no such event for. Their values are apart from every
			/// BuilderEvents value and from -1 (an unset Type), and differ from each other.
			/// </summary>
			public const int BreakBuildingEnd = -100;
			public const int CraftProcessed = -101;
			public const int ProjectOnRight = -102;
			public const int TaskCancelling = -103;
			public const int CraftFastFinished = -104;
			public const int Idle = -105;
			public const int TransitionToMap = -106;
		}
    }
}
