/*
 * Two tests: one loads the proto data and resolves protos from their "folder/name" ids, and one
 * boots the game and checks the session it gets and builder mode's advancing clock.
 */
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using Xunit;

namespace Game.Tests
{
	/// <summary>The start: the shipped proto data, and the boot from the scene to builder mode.</summary>
	public class StartTests
	{
		[Fact]
		public void ShippedProtoDataLoadsAndFindsProtosById()
		{
			RTSData data = GameHost.LoadProtoData();
			ProtoId temple, hoplite;
			Assert.True(data.TryParseProtoId("buildings/temple_zeus", out temple));
			Assert.True(data.TryParseProtoId("units/hoplite", out hoplite));
			Assert.Equal("temple_zeus", ((ProtoBuilding)temple.Proto).Name);
			Assert.Equal("hoplite", ((ProtoUnit)hoplite.Proto).Name);
			// An unknown id makes TryParseProtoId return false; the out variable is reused only to
			// receive the result.
			Assert.False(data.TryParseProtoId("units/no_such_unit", out hoplite));
			Assert.Equal("main", RTSData.ProtoGlobals.Name);
			Assert.Equal("homeworld", ProtoMap.HomeworldMap.Name);
		}

		[Fact]
		public void BootLogsInAsGuestAndEntersBuilderMode()
		{
			GameHost.Boot();
			Assert.True(Anvil.Session.BFID > 0);
			Assert.False(string.IsNullOrEmpty(Anvil.Session.SessionID));
			Assert.Equal("homeworld", Anvil.BuilderSim.Map.Name);
			System.DateTime before = Anvil.BuilderSim.Now;
			// The condition never holds, so RunUntil spends its whole limit of 30 running the
			// host, which gives the builder sim time to step its clock.
			GameHost.RunUntil(() => false, 30);
			Assert.True(Anvil.BuilderSim.Now > before);
		}
	}
}
