using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS;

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
