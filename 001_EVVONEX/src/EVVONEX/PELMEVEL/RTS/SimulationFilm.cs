#region Using Statements
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;

using EVVONEX.PELMEVEL.RTS.ProtoData;
#endregion

namespace EVVONEX.PELMEVEL.RTS {
	/// <summary>
	/// Ordered record of a battle: player commands and display events share one list in the order
	/// they were recorded, so replay can rebuild both streams from a single pass.
	/// </summary>
	public sealed class SimulationFilm : IRegisteredSerializable {
	#region Nested Member Types

		/// <summary>
		/// Written as a 7-bit encoded value, so existing numbers must not change or saved films
		/// will load the wrong frame kind.
		/// </summary>
		public enum FrameType : int {
			Invalid = 0,

			Command,
			UxEvent,
		} // end public enum FrameType

		/// <summary>
		/// Timing of a recorded display event; exactly one of game time or real time is persisted,
		/// chosen by whether game time is valid.
		/// </summary>
		public struct RecordedUxEventData : IStreamSerializable {
		#region Save/Load

			public void	Save( BinaryWriter writer ) {
				// Game time wins when valid; real time is written only as the fallback, and Load
				// reads back only the one that was written.
				bool	useGameTime = this.RaisedGameTime.GameTimerIsValid(); // if we have valid Game Time, make this watch the most 

				writer.Write( useGameTime );
				if ( useGameTime ) {
					writer.Write( this.RaisedGameTime );
				} else {
					writer.Write( this.RaisedRealTime );
				}

				// Field order here must match Load exactly, since there are no tags in the stream.
				writer.Write( this.Type );
				writer.Write7BitEncodedUInt32( (uint)this.CommandsAtTimeOfRaise );
			} // end public void Save()

			public void Load( BinaryReader reader ) {
				bool	useGameTime = reader.ReadBoolean();

				if ( useGameTime ) {
					this.RaisedGameTime = reader.ReadGameTime();
				} else {
					this.RaisedRealTime = reader.ReadDateTime();
				}

				this.Type = reader.ReadInt32();
				// Written as unsigned 7-bit, so a negative count would not round-trip to its
				// original value.
				this.CommandsAtTimeOfRaise = (int)reader.Read7BitEncodedUInt32();
			} // end public void Load()

		#endregion

			public TimeSpan		RaisedGameTime;		// if not a valid Game Time, we never use Game Time
			public DateTime		RaisedRealTime;		// this is only valid if RaisedGameTime doesn't have a valid GameTime in it.
			public int			Type;
			public int			CommandsAtTimeOfRaise;

			/// <summary>
			/// Event is never written or read, so a loaded film carries only the type and timing,
			/// and ToString falls back to the base text for such frames.
			/// </summary>
			public RTSSimEvent	Event;
		} // end public struct RecordedUxEventData

		/// <summary>
		/// One entry in the film; only the member matching Type is meaningful and only that member
		/// is serialized.
		/// </summary>
		public struct FrameData {
		#region Save/Load

			public void	Save( SerializationTypeRegistry registry, BinaryWriter writer ) {
				writer.Write7BitEncodedUInt32((uint)this.Type);

				// An unknown type writes just the type tag with no payload; Load then maps it to
				// Invalid and the frame is dropped.
				switch ( this.Type ) {
					case FrameType.Command: {
						registry.Write( writer, this.Command );
						break;
					}
					case FrameType.UxEvent: {
						writer.Write( this.UxEvent );
						break;
					}
					default: {
						BFDebug.Assert( "Invalid Event type: #{0}", this.Type );
						break;
					}
				} // end switch	
			} // end public void Save()

			public void Load( SerializationTypeRegistry registry, BinaryReader reader ) {
				this.Type = (FrameType)reader.Read7BitEncodedUInt32();

				switch ( this.Type ) {
					case FrameType.Command: {
						this.Command = registry.Read<RTSSimCommand>( reader );
						break;
					}
					case FrameType.UxEvent: {
						this.UxEvent = reader.Read<RecordedUxEventData>( default(RecordedUxEventData) );
						break;
					}
					default: {
						BFDebug.Assert( "Invalid Event type: #{0}", this.Type );
						// Marking the frame Invalid lets SimulationFilm.Load skip it rather than
						// keep a half-read frame.
						this.Type = FrameType.Invalid;
						break;
					}
				} // end switch
			} // end public void Load()
		#endregion

		#region ToString()

			public override string	ToString() {
		
				switch ( this.Type ) {
					case FrameType.Command:		return this.Command.ToString();
					case FrameType.UxEvent:		return ( (this.UxEvent.Event != null) ? this.UxEvent.Event.ToString() : base.ToString() );

					default:					return base.ToString();
				} // end switch
			} // end public override string ToString()

		#endregion

			public FrameType	Type;

			public RecordedUxEventData UxEvent;
			public RTSSimCommand Command;
		} // end public struct FrameData
	#endregion

	#region Construction

		public SimulationFilm() {
			this.mFrames = new List<FrameData>();
		} // end public SimulationFilm()
		/// <summary>
		/// Copy used by Clone. The frame list is copied shallowly, so command objects are shared
		/// with the source film.
		/// </summary>
		private SimulationFilm( SimulationFilm src, bool retainSim ) {
			if ( retainSim ) {
				this.mSim = src.mSim;
			}
			this.StartTime = src.StartTime;
			// Freezes the length as of the moment of cloning: a stored length is reused, otherwise
			// it is measured from the current sim.
			this.Length = src.CalculateLength( ignoreCurrent: false ); // don't ignore Current
			this.mFrames = new List<FrameData>( src.mFrames );

			this.CommandsCount = src.CommandsCount;
			this.UxEventsCount = src.UxEventsCount;
		} // end private SimulationFilm()

	#endregion

	#region Serialize

		/// <summary>
		/// Bumping this requires a matching branch in Load; version 1 added the SavesUxEvents flag.
		/// </summary>
		private const ushort	cVersion = 0x1;

		public void	Save( SerializationTypeRegistry registry, BinaryWriter writer ) {

			writer.Write( cVersion );

			writer.Write( this.StartTime );
			// Length is stored as is; TimeSpan.MinValue here means still recording, and
			// IsLengthValid then rejects the film for playback.
			writer.Write( this.Length );

			// We need to know if we have this data bit being saved so it can be streamed into the correct stream past
			// version 1
			writer.Write( this.SavesUxEvents );

			// Counts are written before the frames so Load and playback can size their collections
			// up front.
			writer.WritePositiveInt32( this.CommandsCount );	// we can pre-allocate the the queue when the replay is loaded
			writer.WritePositiveInt32( this.UxEventsCount );	// may be 0

			// write out the total count of frames
			writer.WritePositiveInt32( this.mFrames.Count );

			foreach ( var frame in this.mFrames ) {
				frame.Save( registry, writer );
			} // end foreach
		} // end public void Save()

		public void	Load( SerializationTypeRegistry registry, BinaryReader reader ) {

			var	version = reader.ReadVersion( cVersion );

			this.StartTime = reader.ReadDateTime();
			this.Length = reader.ReadTimeSpan();

			// get if we saved ux events
			if ( version >= 1 ) {
				// Pre-version-1 streams have no flag, so the branch below assumes display events
				// may be present.
				this.SavesUxEvents = reader.ReadBoolean();
			} else {
				// default to true for older replays that might have stored them
				this.SavesUxEvents = true;
			}

			this.CommandsCount = reader.ReadPositiveInt32();
			this.UxEventsCount = reader.ReadPositiveInt32();

			// creat memories for the incoming commands.
			int		frameCount = reader.ReadPositiveInt32();
			// With zero frames the existing list is left untouched, so loading into a used film
			// keeps its old frames.
			if ( frameCount > 0 ) {
				this.mFrames.Clear(); // make sure the new mount of commands loaded properly
				this.mFrames.Capacity = frameCount; // try to pre-allocate the commands memory (may be zero, but will be enough to grow through without attepts to move raw).

				for ( int i = 0; i < frameCount; ++i ) {
					FrameData	frame = new FrameData();
					frame.Load( registry, reader );

					// we shouldn't be adding bad commands, but if we do we take the hit of reallocation for safety,
					// not for the happy path of storing the commands.
					if ( frame.Type == FrameType.Invalid ) {
						continue; // skip this frame
					}

					this.mFrames.Add( frame ); // add it to the list of frames
				} // end for
			}
		} // end public void Load()

	#endregion

	#region ToString()

		public override string	ToString() {
		
			if ( this.IsStartTimeValid && this.IsLengthValid ) {
				return string.Format( "{0} - {1}. Cmds={2}", this.StartTime, this.Length, this.CommandsCount );
			}
		
			return base.ToString();
		} // end public override string ToString()

	#endregion

	#region Properties

		#region Metadata

			/// <summary>
			/// MinValue marks an unset start time; IsStartTimeValid depends on this sentinel.
			/// </summary>
			public DateTime	StartTime = DateTime.MinValue;
			/// <summary>
			/// MinValue marks an unknown length; any negative value fails IsLengthValid and makes
			/// CalculateLength measure live.
			/// </summary>
			public TimeSpan	Length = TimeSpan.MinValue;

			public bool		SavesUxEvents;

			public int		CommandsCount	{ get; private set; }
			public int		UxEventsCount	{ get; private set; }

		#endregion

		#region Simulation

			public RTSSimulation Sim {
				get { return this.mSim; }
			}
			private RTSSimulation	mSim;

		#endregion

	#endregion

	#region Methods

		public bool	IsStartTimeValid {
			get { return ( this.StartTime != DateTime.MinValue ); }
		}
		public bool	IsLengthValid {
			get { return ( this.Length >= TimeSpan.Zero ); }
		}

		public SimulationFilm	Clone( bool retainSim = false ) {
			var result = new SimulationFilm( this, retainSim );
			return result;
		} // end public SimulationFilm Clone()

		public void		SetSimulation( RTSSimulation sim ) {
			this.mSim = sim; // assign the new simulation (or null)
		} // end public void SetSimulation()

		/// <summary>
		/// Returns the stored Length when it is non-negative, unless ignoreCurrent asks for a live
		/// measurement from the attached sim. Returns zero with no sim, or for real-time sims that
		/// have no start time.
		/// </summary>
		public TimeSpan	CalculateLength( bool ignoreCurrent = false ) {
			if ( !ignoreCurrent && this.Length >= TimeSpan.Zero ) {
				return this.Length;
			}

			TimeSpan	tempLength = TimeSpan.Zero;
			if ( this.Sim == null ) {
				return tempLength;
			}

			if ( this.Sim.UsesGameTime ) {
				tempLength = this.Sim.CurrentGameTime;
			} else if ( this.Sim.UsesRealTime && this.StartTime != DateTime.MinValue ) {
				// Real-time length is wall clock elapsed since StartTime, e.g. started 10:00:00,
				// now 10:02:30 gives 2m30s.
				tempLength = this.Sim.Now - this.StartTime;
			}

			return tempLength;
		} // end public TimeSpan CalculateLength()

		public void	RecordCommand( RTSSimCommand command ) {
			if ( command == null ) {
				return; // nothing to record
			}

			// A sim must be attached before recording; without one the command is dropped and not
			// counted.
			if ( this.mSim == null ) {
				BFDebug.Assert( "Trying to record a command before the recording's sim was set: {0}", command );
				return;
			}

			FrameData	frame = new FrameData {
				Type		= FrameType.Command,
				Command		= command
			};

			// The count is kept in step with the list because Save writes it and playback bails
			// out when it is zero.
			this.CommandsCount++;
			this.mFrames.Add( frame );
		} // end public void RecordCommand()

		public void	RecordUxEvent( RTSSimEvent e ) {
			if ( e == null || this.mSim == null ) {
				return; // nothing to record or cannot record
			}

			// Events raised while SavesUxEvents is false are never stored, so such films replay
			// commands only.
			if ( !this.SavesUxEvents ) {
				return; // do not save these.
			}

			var recordData = new RecordedUxEventData {
				Type					= e.Type,

				RaisedGameTime			= ( this.mSim.UsesGameTime ? this.mSim.CurrentGameTime : RTSSimulation.cInvalidGameTime ),
				RaisedRealTime			= ( this.mSim.UsesRealTime ? this.mSim.Now : DateTime.MinValue ),

				CommandsAtTimeOfRaise	= this.mSim.DebugCommandsProcessed
			};

			FrameData	frame = new FrameData {
				Type		= FrameType.UxEvent,
				UxEvent		= recordData
			};

			this.UxEventsCount++;
			this.mFrames.Add( frame );
		} // end public void RecordUxEvent()

		/// <summary>
		/// Queues every recorded command into the sim in recording order, marked as playback and
		/// not re-recorded. Returns false with no sim or no commands, and in that case display
		/// events are not loaded either.
		/// </summary>
		public bool	PlaybackCommandsToSimQueue() {
			if ( this.mSim == null ) {
				return false;
			}
			if ( this.CommandsCount == 0 ) {
				return false;
			}

			bool	commandsProcessed = false;
			foreach ( var frame in this.mFrames ) {
				if ( frame.Type != FrameType.Command ) {
					continue; // we only select the command frames
				}

				this.mSim.QueueCommandDirectly( frame.Command, true );
				commandsProcessed = true;
			} // end foreach

			// load the UX Event queue as well
			if ( this.UxEventsCount > 0 ) {
				// Replaces any queue already on the sim. Capacity comes from the saved count,
				// which may differ from the frames actually loaded.
				this.Sim.FilmPlaybackUxFramesQueue = new Queue<FrameData>( this.UxEventsCount ); // pre-allocate the queue of the sim

				// load the ux events
				foreach ( var frame in this.mFrames ) {
					if ( frame.Type != FrameType.UxEvent ) {
						continue; // we only select the ux events
					}

					this.Sim.FilmPlaybackUxFramesQueue.Enqueue( frame ); // queue this bad boi
				} // end foreach
			}

			return commandsProcessed;
		} // end public bool PlaybackCommandsToSimQueue()

	#endregion

	#region Internal Data Members

		private List<FrameData>			mFrames;

	#endregion
	} // end public sealed class SimulationFilm
} // end namespace EVVONEX.PELMEVEL.RTS
