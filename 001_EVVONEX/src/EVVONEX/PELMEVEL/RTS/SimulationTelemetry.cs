#region Using Statements
using System;
#endregion

namespace EVVONEX.PELMEVEL.RTS {
	/// <summary>
	/// Tracks the game-time span covered while attached to one simulation; the update hooks
	/// currently do nothing.
	/// </summary>
	public sealed class SimulationTelemetry {
	#region Construction

		public SimulationTelemetry() {} // end public SimulationTelemetry()

	#endregion


	#region Player Recording Methods

		public void	StartRecording( RTSSimulation simulation ) {
			// Only one sim per telemetry object; a second start is rejected and the first sim is
			// kept.
			if ( this.Simulation != null ) {
				BFDebug.Assert( "Trying to StartRecording telemetry when the telemetry object is already assigned to a sim: {0} vs {1}", this.Simulation, simulation );
				return;
			}

			this.Simulation = simulation;

			// save off any offset
			if ( this.Simulation.UsesGameTime ) {
				// The offset is set only for game-time sims; real-time sims leave it at zero.
				this.StartGameTimeOffset = this.Simulation.CurrentGameTime;
			}
		} // end public void StartRecording()

		/// <summary>
		/// Throws a NullReferenceException if StartRecording was never called. The sim is not
		/// cleared, so a later StartRecording still fails.
		/// </summary>
		public void	StopRecording() {
			// save off any offset
			if ( this.Simulation.UsesGameTime ) {
				this.EndGameTimeOffset = this.Simulation.CurrentGameTime;
			}
		} // end public void StopRecording()

	#endregion

	#region Simulation Override Methods

		public void	BeginGameUpdate() {
		} // end public void BeginGameUpdate()

		public void	EndGameUpdate() {
		} // end public void EndGameUpdate()

		public void	BeginProcessCommands() {
		} // end public void BeginProcessCommands()

		public void	EndProcessCommands() {
		} // end public void EndProcessCommands()

		public void	BeginProcessCommand( RTSSimCommand command ) {
		} // end public void BeginProcessCommand()

		public void	EndProcessCommand( RTSSimCommand command ) {
		} // end public void EndProcessCommand()

		public void	BeginOnSimEvent( RTSSimEvent simEvent ) {
		} // end public void BeginOnSimEvent()

		public void	EndOnSimEvent( RTSSimEvent simEvent ) {
		} // end public void EndOnSimEvent()

	#endregion

	#region Internal Data Members

		public RTSSimulation	Simulation;

		public TimeSpan		StartGameTimeOffset;
		public TimeSpan		EndGameTimeOffset;

	#endregion
	} // end public sealed class SimulationTelemetry
} // end namespace EVVONEX.PELMEVEL.RTS
