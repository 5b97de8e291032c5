#region Using Statements
using System;
using System.IO;

using UnityEngine;

using EVVONEX.Core.Serialization;
#endregion

namespace EVVONEX.PELMEVEL.RTS {
	/// <summary>
	/// Base for saved battles: wraps a SimulationFilm and handles attaching it to a sim for
	/// playback, stopping recording, and text encoding.
	/// </summary>
	public abstract class SimulationReplay : IRegisteredSerializable, IDisposable {
	#region Construction

		protected SimulationReplay() {
		} // end protected SimulationReplay()

		protected SimulationReplay( SimulationFilm film ) {
			this.Film = film;
		} // end protected SimulationReplay()

		protected SimulationReplay( SimulationReplay src ) {
			// The copy never keeps the source's sim, so a cloned replay starts out detached.
			this.Film = src.Film.Clone( retainSim: false );
		} // end protected SimulationReplay()

	#endregion

	#region Serialize

		/// <summary>
		/// The replay header carries its own version, separate from the film's version.
		/// </summary>
		private const ushort	cVersion = 0x0;

		public virtual void	Save( SerializationTypeRegistry registry, BinaryWriter writer ) {
			writer.Write( cVersion );

			//	the film is the glue that holds this together
			registry.Write( writer, this.Film );
		} // end public virtual void Save()

		public virtual void	Load( SerializationTypeRegistry registry, BinaryReader reader ) {
			
			reader.ReadVersion( cVersion );

			this.Film = registry.Read<SimulationFilm>( reader );
		} // end public virtual void Load()

	#endregion

	#region Methods

		public abstract SimulationReplay	Clone();

		/// <summary>
		/// Playback needs a film with a set start time and a finished, non-negative length; a film
		/// still recording has MinValue length and fails this check.
		/// </summary>
		public virtual bool	IsValidForPlayback {
			get {
				if ( this.Film == null || !this.Film.IsStartTimeValid || !this.Film.IsLengthValid ) {
					return false;
				}

				return true;
			}
		}

		/// <summary>
		/// Does not detach anything; it only asserts when the film is still bound to a sim, so
		/// callers must detach or stop recording first.
		/// </summary>
		public virtual void	Dispose() {
			if ( this.Film != null ) {
				if ( this.Film.Sim != null ) {
					var		sim = this.Film.Sim;
					BFDebug.Assert( "{0} wasn't detatched from {1}! IsRecording={2}, IsReplay={3}", this, sim, sim.IsRecording, sim.IsReplay );
				}
			}
		} // end public virtual void Dispose()

		public virtual void	AttachForPlayback( RTSSimulation sim ) {
			if ( !this.IsValidForPlayback ) {
				BFDebug.Assert( "Trying to AttachForPlayback with a replay with bad state" );
				return;
			}

			// The hook runs after the film is set on the sim, so overrides see the attached state.
			sim.SetFilmPlayback( this.Film );

			this.OnAttachForPlayback( sim );
		} // end public virtual void AttachForPlayback()

		public virtual void	DetachFromPlayback() {
			// Throws a NullReferenceException if Film is null, since only Sim is checked.
			if ( this.Film.Sim == null ) {
				BFDebug.Assert( "Trying to DetachFromPlayback with a replay not already attached to a sim" );
				return;
			}

			// call back first
			this.OnDetachFromPlayback( this.Film.Sim );

			// the NUke
			this.Film.Sim.ClearFilm();
		} // end public virtual void DetachFromPlayback()

		public void	StopRecording() {
			if ( this.Film == null || !this.Film.IsStartTimeValid ) {
				BFDebug.Assert( "Trying to StopRecording on a replay with bad state" );
				return;
			}

			var		sim = this.Film.Sim;
			if ( sim == null ) {
				return;
			}

			// Hook first, then the sim stops recording, then the film is unbound so it no longer
			// records and Dispose stays quiet.
			this.OnStopRecording( sim );
			sim.StopFilmRecording();

			this.Film.SetSimulation( null );
		} // end public void StopRecording()

		protected virtual void	OnAttachForPlayback( RTSSimulation sim ) {}
		protected virtual void	OnDetachFromPlayback( RTSSimulation sim ) {}
		protected virtual void	OnStopRecording( RTSSimulation sim ) {}

	#endregion

	#region ToString() override

		public override string	ToString() {
		
			if ( this.IsValidForPlayback ) {
				return this.Film.ToString();
			}
		
			return base.ToString();
		} // end public override string ToString()

	#endregion
	
	#region Properties
	
		/// <value>Film. The glue that holds this together</value>
		public SimulationFilm	Film { get; private set; }

	#endregion

	#region Base64 Serialization

		/// <summary>
		/// Writes through the registry, so the type of the concrete subclass goes into the stream
		/// along with its data.
		/// </summary>
		public string	SerializeToBase64() {
			return SimSerializationTypeRegistry.Instance.SerializeAndBase64Encode( (reg, writer) => {
				reg.Write( writer, this );
			} );
		} // end public string SerializeToBase64()

		public static SimulationReplay	SerializeFromBase64( string base64 ) {
			var replay = SimSerializationTypeRegistry.Instance.Base64DecodeAndDeserialize<SimulationReplay>( base64, (reg, reader) => {
				var result = reg.Read<SimulationReplay>( reader );
				return result;
			} );

			return replay;
		} // end public static SimulationReplay SerializeFromBase64()

	#endregion

	#region CalculateReplayKey()

		/// <summary>
		/// Key format is "replay:attacker:defender:seconds", with seconds taken from the UTC start
		/// time; e.g. ids 5 and 9 started at tick 10,000,000 give "replay:5:9:1". Sub-second
		/// differences map to the same key.
		/// </summary>
		public static string	CalculateReplayKey( DateTime startTime, long attackerUserId, long defenderUserId ) {
			System.Text.StringBuilder builder = new System.Text.StringBuilder("replay");
			builder.Append(":");
			builder.Append( attackerUserId );
			builder.Append(":");
			builder.Append( defenderUserId );
			builder.Append(":");
			long seconds = startTime.ToUniversalTime().Ticks / System.TimeSpan.TicksPerSecond;
			builder.Append( seconds );
			return builder.ToString();
		} // end public static string CalculateReplayKey()

		/// <summary>
		/// Deprecated. This function is here for legacy purposes and should not be used, we should use a more
		/// explicit CalculateReplayKey that takes the relevant info. However, to not break anything with this
		/// rush build, I kept the function here but maked it deprecated. If we need world vaildation, this will
		/// be taken out.
		/// </summary>
		public static string	CalculateReplayKey( AttackRecord r ) {
			// Returns null instead of a partial key when either side's info is missing.
			if ( r == null || r.AttackerInfo == null || r.DefenderInfo == null ) {
				return null;
			}

			return CalculateReplayKey( r.StartTime, r.AttackerInfo.BFID, r.DefenderInfo.BFID );
		} // end public static string CalculateReplayKey()

	#endregion
	} // end public abstract class SimulationReplay
} // end namespace EVVONEX.PELMEVEL.RTS
