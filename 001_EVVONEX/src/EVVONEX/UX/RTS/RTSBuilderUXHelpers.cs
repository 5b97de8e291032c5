using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.BF;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.PlayState;
using BF.Input;
using BF.SDK.EnhancedDebugDisplay;
using BF.Universal;
using BF.Universal.Anvil.Connectivity;
using BF.Universal.Assets;
using BF.Universal.Client.SDK;
using BF.Universal.Core;
using BF.Universal.Enhanced;
using BF.Universal.Enhanced.Settings;
using BF.Universal.Enhanced.Unity;
using BF.Universal.Instrumentation;
using BF.Universal.Math;
using BF.Universal.Misc;
using BF.Universal.Serialization;
using BF.Universal.Simulation;
using BF.Universal.Storage;
using BF.Universal.UX;

namespace EVVONEX.UX.RTS
{
	/// <summary>
	///  Helper class that contains reusable UX bits for the RTS builder.
	/// </summary>
	public static class RTSBuilderUXHelpers
	{
		/// <summary>
		/// Sends a debug delete command through the builder command path of the UX manager instead
		/// of removing buildings directly.
		/// </summary>
		public static void NukeBuilderWorld()
		{
			// The -1 argument decides what the delete command targets, so keep it unless the
			// command's meaning should change.
			Anvil.Anvil.UxManager.ProcessBuilderCommand(new DebugDeleteBuildingCommand(-1), null, null);
		}
	}
}
