namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Unit AI types.
    /// These were initially used in all logic related to choosing a target at any given time,
    /// but are now more limited in scope to only avoid messing up Citadel-like things
    /// </summary>
    public static class ProtoAITypeExtensions
	{
		/// <summary>
		/// Is this an AI type that actually intends to move around in the battlefield at least at some point?
		/// </summary>
		public static bool IsMobileAI(this ProtoAIType type)
		{
			switch (type)
			{
				case ProtoAIType.Fighter:
				case ProtoAIType.Healer:
				case ProtoAIType.Sapper:
				case ProtoAIType.Civilian:
					return true;
			}

			return false;
		}

		/// <summary>
		/// Is this an AI type that intends never to move? 
		/// </summary>
		public static bool IsStaticAI(this ProtoAIType type)
		{
			switch (type)
			{
				case ProtoAIType.Tower:
				case ProtoAIType.Spawner:
					return true;
			}

			return false;
		}

		/// <summary>
		/// Is this an AI type that intends to attack other units (and thus shouldn't ignore airspace when pathing, for instance)?
		/// </summary>
		public static bool IsAggressiveAI(this ProtoAIType type)
		{
			switch (type)
			{
				case ProtoAIType.None:
				case ProtoAIType.Healer:
				case ProtoAIType.Civilian:
					return false;
			}

			// Every type not listed above, including any added later, counts as aggressive by
			// default.
			return true;
		}
	}
}
