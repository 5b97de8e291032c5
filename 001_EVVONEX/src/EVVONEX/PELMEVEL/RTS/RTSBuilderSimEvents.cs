using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System.Collections.Generic;

namespace EVVONEX.PELMEVEL.RTS
{
	/// <summary>
	/// A simulation event derived from the base class that indicates what the 
	/// UX event pertains to. 
	/// </summary>
	public abstract class RTSBuilderSimUxEvent : RTSSimEvent
	{
		/// <summary>
		/// Gets the type of the event. Helper for case handling to avoid unnecessary boxing.
		/// </summary>
		public RTSBuilderEvents.BuilderEvents UxEventType
		{
			// Casting back to the enum avoids boxing in switch statements; a Type outside the
			// defined values yields an unnamed enum value instead of an error.
			get
			{
				return (RTSBuilderEvents.BuilderEvents)Type;
			}
		}

		#region Data
		/// <summary>
		/// -1 means the event is not tied to a building instance.
		/// </summary>
		public int InstanceID = -1;
		#endregion
	}

	/// <summary>
	/// A simulation event that is modeled to produce a change in the user interface.
	/// This is used to correlate events triggered by the simulation with the user interface.
	/// This event is dependent on the current simulation context.
	/// </summary>
	public class RTSBuilderSimEvent : RTSBuilderSimUxEvent
	{
		#region Data
		public string mDebugMessage;
		public FVector2 mLocation;
		public ProtoId			ProtoId = ProtoId.Null;
		/// <summary>
		/// The meaning of Value1 to Value3 depends on Type; see the raiser for each event kind.
		/// </summary>
		public int				Value1;
		public	int				Value2;
		public	int				Value3;
		public	bool			mBoolValue;
		#endregion
	}

	// A simulation event that describes the fusion of two cards into a new card
	public sealed class RTSCardFusionSimEvent : RTSBuilderSimUxEvent
	{
		public RuntimeCardReference Before;
		public RuntimeCardReference After;
	}

	/// <summary>
	/// Updates the given quest counter.
	/// </summary>
	public sealed class RTSQuestUpdateSimEvent : RTSBuilderSimUxEvent
	{
		public ProtoId ProtoId= ProtoId.Null;
		public string	QuestCounterName;
	}

	public sealed class RTSCraftSimEvent : RTSBuilderSimUxEvent
	{
		public ProtoId ProtoId = ProtoId.Null;
		public RandomItemResult ProtoRandomItem1;
		public FVector2 location;
		public int ambientHandle = -1;
	}

	public sealed class RTSAmbientSimEvent : RTSBuilderSimUxEvent
	{
		public ProtoId ProtoId = ProtoId.Null;

		/// <summary>
		/// -1 means no ambient handle was given.
		/// </summary>
		public int AmbientHandle = -1;
		public RandomItemResult ProtoRandomItem;
	}

	public sealed class RTSPandorasBoxItemsGrantedSimEvent : RTSBuilderSimUxEvent
	{
		public List<RandomItemResult> Rewards;
		public List<RandomItemResult> FirstTimeRewards;
		public ProtoId ProtoChestId;
	}
	
	public sealed class RTSDefenseChestOpenItemsGrantedSimEvent : RTSBuilderSimUxEvent
	{
		public List<RandomItemResult> Rewards;
		public List<RandomItemResult> FirstTimeRewards;
		public ProtoId ProtoChestId;
	}
	
	public sealed class RTSSimEventTempleLevelUpEvent : RTSBuilderSimUxEvent
	{
		public List<RandomItemResult> Rewards;
		public List<RandomItemResult> FirstTimeRewards;
	}

	public sealed class RTSCardChangeDurability : RTSBuilderSimUxEvent
	{
		public int CardInventoryIndex;
	}
	/// <summary>
	/// For events that carry data other than strings.
	/// </summary>
	public sealed class RTSGenericSimEvent : RTSBuilderSimUxEvent
	{
		// Object data container for message specific data.
		public object Data;
	}

	/// <summary>
	/// Derives from RTSBuilderSimEvent, not the UX base, so it also carries ProtoId and Value1 to
	/// Value3, which rank-up and god level-up events fill in.
	/// </summary>
	public sealed class RTSRankUpSimEvent : RTSBuilderSimEvent {
		public List<RandomItemResult> Rewards;
		public List<RandomItemResult> NewRewards;
		public List<RandomItemResult> HQRewards;
		public List<RandomItemResult> HQNewRewards;
	}

	public sealed class BattleGeneratedEvent : RTSBuilderSimUxEvent
	{
		public GeneratedBattle Battle;
		public bool Scouting;
		public bool Sandbox;
	}
}
