using System;
using System.Collections.Generic;

using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.Stats;

using UnityEngine;


public class GuildWarServerData	//Stores Server Side Data For Guild Wars
{
	public long GWID				= -1;
	public long[] GIDs				= { -1, -1 };

	public DateTime StartTime;
	public DateTime WarEndTime;
	public DateTime CooldownEndTime;

	public DateTime RecentUpdateTime;	// Time of last update to see if we've recently transitioned states

	public int[] Powers				= new int[2];
	public int[] Chests				= new int[2];

	public string ProtoName;

	public List<long>[] Teams		= new List<long>[2];	// Bfids of members on each guild

	/// <summary>
	/// Missing guild IDs (-1) mean the war is still Matching. Otherwise the state comes from the
	/// time, and it reads Transition if that differs from the state at the last update.
	/// </summary>
	public GuildWarObject.GWStates GetCurrentState( DateTime now )
	{
		GuildWarObject.GWStates GWS = GuildWarObject.GWStates.Complete;

		if( GIDs[0] == -1 || GIDs[1] == -1 )
		{
			GWS = GuildWarObject.GWStates.Matching;
		}
		else
		{
			GWS = GetStateFromTime(now);

			//Transition States
			if( GWS != GetStateFromTime( RecentUpdateTime ) )	//Check to see if the War has changed state since update
			{
				GWS = GuildWarObject.GWStates.Transition;
			}
		}

		return GWS;
	}

	/// <summary>
	/// Checks the times in order: before start is Preparations, before war end is Active, and
	/// before cooldown end is Cooldown. Anything later is Complete.
	/// </summary>
	private GuildWarObject.GWStates GetStateFromTime( DateTime now )
	{
		GuildWarObject.GWStates GWS = GuildWarObject.GWStates.Complete;

		if( now < StartTime)	//Before Start Time
		{
			GWS = GuildWarObject.GWStates.Preparations;
		}
		else if( now < WarEndTime)	//During War Period
		{
			GWS = GuildWarObject.GWStates.Active;
		}
		else if( now < CooldownEndTime)	//During cooldown
		{
			GWS = GuildWarObject.GWStates.Cooldown;
		}

		return GWS;
	}
}
