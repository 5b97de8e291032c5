/*
 * Registers the game's named log channels on the SmartConsole and chooses which of them are
 * watched. A fixed default set of channel indices is watched first, then indices read from the
 * user config file are added and removed, in that order. The whole setup is skipped unless logging
 * is both compiled in and switched on at runtime.
 */
using System;
using System.Diagnostics;


public static class BFGameDebug
{
	/// <summary>
	/// Channel indices watched by default, before the user config's include and exclude lists
	/// adjust them.
	/// </summary>
	static readonly int[] sDefaultChannels =
	{
		0, 1, 2, 3, 4, 5, 6, 8, 9, 10, 14, 15, 16, 18
	};


	/// <summary>
	/// Calls to this method are compiled away unless ENABLE_BF_LOG is defined where the call is
	/// made, so the runtime check below is a second gate.
	/// </summary>
	[Conditional( "ENABLE_BF_LOG" )]
	public static void SetupChannels() {
		if ( BFDebug.EnableBfLog == false )
			return;

		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "UXState" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "SimEvents" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "SimCommands" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "Temp" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "Sound" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "Server" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "Warnings" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "Assets" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "Stats" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "UI" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "Combat" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "BattleSim" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "BuilderSim" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "Pathing" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "ProtoData" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "Codex" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "AI" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "Input" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "AITargeting" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "AIState" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "PathingVerbose" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "Sim" );
		BFDebug.AddLogChannel( BFDebug.ChannelTypes.SmartConsole, "Abilities" );

		BFDebug.SetLogMask( 0 );
		BFDebug.AddChannelsToWatch( sDefaultChannels );
		// The server channel and the watch lists refer to channels by integer index, not by the
		// names registered above.
		BFDebug.SetServerChannel( 5 );
		BFUserConfig config = new BFUserConfig();
		config.LoadConfigFile();
		
		if (config.mIncludeDebugChannels != null)
		{
			// The list is comma-separated, and each entry goes through int.Parse. An empty entry,
			// such as the one in "3,,4", or a non-numeric entry throws a FormatException that
			// stops the rest of the setup. Spaces around a number are accepted.
			var includeList = config.mIncludeDebugChannels.Split(',');
			for (int i = 0; i < includeList.Length; ++i) {
				BFDebug.AddChannelToWatch(int.Parse(includeList[i]));
			}
		}

		// Exclusions run after the defaults and the inclusions, so an index named in both lists is
		// passed to RemoveChannelToWatch last.
		if (config.mExcludeDebugChannels != null)
		{
			var excludeList = config.mExcludeDebugChannels.Split(',');
			for (int i = 0; i < excludeList.Length; ++i) {
				BFDebug.RemoveChannelToWatch(int.Parse(excludeList[i]));
			}
		}
	}
}
