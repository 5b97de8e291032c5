using System;
using System.Diagnostics;
using System.Collections.Generic;

using System.IO;

using EVVONEX.Core;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
	/// <summary>
	/// Base for every command the simulation queues. Commands sort by game time when both have one,
	/// otherwise by local real time, so mixed pairs fall back to real time.
	/// </summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
	public abstract class RTSSimCommand : IComparable<RTSSimCommand>, IRegisteredSerializable
	{
				
		private DateTime	Time; //local client time
		public TimeSpan	GameTime;
		
		const ushort cVersion = 3;

		/// <summary>
		/// Read only from streams of version 2 or lower. It is never written, but the field is kept
		/// so old saves still line up.
		/// </summary>
		protected int		mOldTargetDoNotUse = -1; 
		public	int		Type = -1;
		
		protected RTSSimCommand()
		{
			GameTime = RTSSimulation.cInvalidGameTime;
		}

		public DateTime	RealTime
		{
			get { return Time; }
			set { Time = value; }
		}

		public bool	GameTimeIsValid		{ get { return RTSSimulation.IsGameTimeValid(GameTime); } }
		public bool	GameTimeIsInvalid	{ get { return RTSSimulation.IsGameTimeInvalid(GameTime); } }
		

		public virtual void OnProcess(RTSSimulation sim)
		{
		}

		public virtual void OnRemove(RTSSimulation sim)
		{
		}

		public virtual void PostDeserialize(RTSSimulation sim)
		{
		}
		
		/// <summary>
		/// Returns true if this command is likely to result in a response from the server.
		/// Data will never be valid unless it's marked as IsServerFirst, but this can be used to make the UI
		/// wait until a response is received.
		/// </summary>
		public virtual bool	IsServerFirst		{ get { return false; } }
		
		#region IComparable
		public override	string ToString()
		{
			if (GameTimeIsValid)
				return string.Format("{0}: GameTime={1}", GetType(), GameTime);
			else
				return string.Format("{0}: RealTime={1}", GetType(), RealTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
		}

        public int CompareTo(RTSSimCommand other)
        {
			// Mixing game time and real time in one comparison would give no consistent order, so
			// real time is used unless both sides carry a valid game time.
			if (GameTimeIsValid && other.GameTimeIsValid)
				return GameTime.CompareTo(other.GameTime);
			else
				return RealTime.CompareTo(other.RealTime);
        }
		#endregion IComparable

		#region Serialization
		/// <summary>
		/// Field order here must match Load. Add new fields at the end and bump cVersion.
		/// </summary>
		public virtual void Save(SerializationTypeRegistry registry, BinaryWriter writer)
		{
			writer.Write(cVersion);
			writer.Write(RealTime);
			writer.Write(Type);
			writer.Write(GameTime);
		}

		public virtual void Load(SerializationTypeRegistry registry, BinaryReader reader)
		{
			ushort version = reader.ReadVersion(cVersion);

			if (version >= 1)
			{
				RealTime	= reader.ReadDateTime();
				// Versions 1 and 2 stored an extra int between RealTime and Type. It has to be
				// consumed or Type reads the wrong bytes.
				if (version <= 2)
					mOldTargetDoNotUse = reader.ReadInt32();  
				Type		= reader.ReadInt32();
			}

			if (version >= 2)
				GameTime	= reader.ReadGameTime();
		}
		#endregion Serialisation
	}


	/// <summary>
	/// A command that the user would enact - such as start a wave.
	/// It can be disabled and enabled based on factors such as resources required, items required etc.
	/// It has an Execute function, where the action this command is responsible for is carried out, and arguments are applied.
	/// When serialized, it doesn't store the whole command necessarily, but just the arguments required to reconstruct it.
	/// It can also provide costs that dictate how much resources/items are required to enact it
	/// </summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
	public abstract class UserCommand : RTSSimCommand
	{
		public abstract bool			RequirementsMet	(RTSSimulation sim, List<string> errors = null);

		protected abstract void			Execute			(RTSSimulation sim);
		
		protected UserCommand()
		{
		}
		
		public virtual bool RequiresGuildWar { get { return false; } }

		public virtual Cost[]			GetCosts		(RTSSimulation sim)
		{
			return null;
		}

		public bool						CanExecute		(RTSSimulation sim, List<string> errors = null)
		{
			// Costs are evaluated even when requirements fail, so errors collects both kinds of
			// message for the UI.
			bool ret = RequirementsMet(sim, errors);

			var costs = GetCosts(sim);
			ret = ret && CostHelper.EvaluateAll(costs, sim, errors);
			return ret;
		}
		
		public override void OnProcess(RTSSimulation sim)
		{
			var errors = new List<string>();
			if (!RequirementsMet(sim, errors))
			{
				BFDebug.Assert("{0} : Requirements not met. {1}", GetType().Name, errors.Join("\n"));
				return;
			}

			// Requirements and costs are checked again here because resources shown as available
			// in the UI may have been spent before the command runs.
			var costs = GetCosts(sim);
			if (!CostHelper.EvaluateAll(costs, sim, errors))
			{
				//As a command is issued immediately, resources etc that was checked in the UI, might no longer be available by the time 
				//the command is enacted.
				//quit here, so it doesn't enact any modules

				BFDebug.Assert("{0} : Costs not met. {1}", GetType().Name, errors.Join("\n"));
				return;
			}
	
			// Costs are paid before Execute. An Execute that fails partway does not refund them.
			CostHelper.ApplyAll(costs, sim);

			Execute(sim);
		}

		public override string ToString()
		{
			return string.Format("{0}{1}", base.ToString(), RequiresGuildWar ? " RequiresGuildWar" : string.Empty);
		}
	}

	/// <summary>
	/// Commands flagged as such will first block for they server to verify or calculate data before local simulation is till
	/// For example, Purchase Item.
	/// </summary>
	public abstract class ServerFirstCommand : UserCommand 
	{
		public object ServerData;

		protected ServerFirstCommand()
		{
		}

		public override bool IsServerFirst { get { return true; } }
	}
	
	
	/// <summary>
	/// These commands are internal asynchronous callbacks that the sim queues up
	/// and processes so that they're properly synchronized with the sim's game time.
	/// Only applied when UNITY_EDITOR or BF_DEBUG is defined.
	/// </summary>
	[Conditional("UNITY_EDITOR"), Conditional("BF_DEBUG")]
	public sealed class InternalSimCommandAttribute : Attribute
	{
		public InternalSimCommandAttribute()
		{
		}
	}
}
