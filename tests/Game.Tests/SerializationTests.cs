/*
 * Checks that user commands written to base64 by the sim's type registry read back field for
 * field, with a null entry kept in its place, and that damaged input reads as null instead of
 * throwing. ReadCommands holds the reading half so the round trip and all three damaged cases go
 * through one reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS;
using Xunit;

namespace Game.Tests
{
    /// <summary>The sim's binary serializer as the session sends commands with it.</summary>
    public class SerializationTests
    {
        /// <summary>
        /// The lambda tells the registry how to read the decoded bytes; a failed decode or read
        /// comes back as null.
        /// </summary>
        static List<UserCommand> ReadCommands(string base64)
        {
            // RTSSession.ValidateSerializedCommands' reading.
            return SimSerializationTypeRegistry.Instance.Base64DecodeAndDeserialize<List<UserCommand>>(base64,
                (SerializationTypeRegistry reg, BinaryReader reader) => reg.ReadList<UserCommand>(reader));
        }

        [Fact]
        public void BuilderCommandsRoundTripAsTheSessionSendsThem()
        {
            var move = new MoveBuildingCommand(17, new FVector2((FixedPointNumber)12.25, (FixedPointNumber)(-3.5)), true);
            // The extra ticks sit below one millisecond, so an equal RealTime shows full tick
            // precision survives.
            move.RealTime = new DateTime(2022, 5, 6, 7, 8, 9, 123, DateTimeKind.Utc).AddTicks(4567);
            move.GameTime = TimeSpan.FromMilliseconds(98765);
            move.Type = 4;
            // This command gets no GameTime, so its reading must report the game time as invalid.
            var place = new PlaceBuildingCardCommand(300, new FVector2(40, 41), true);
            place.RealTime = new DateTime(2022, 5, 6, 7, 8, 10, DateTimeKind.Utc);
            // The null sits between two commands to show a null entry keeps its position in the
            // list.
            var commands = new List<UserCommand> { move, null, place };

            // RTSSession.SerializeCommands' writing.
            string base64 = SimSerializationTypeRegistry.Instance.SerializeAndBase64Encode(
                (SerializationTypeRegistry registry, BinaryWriter writer) => registry.WriteList(writer, commands));
            List<UserCommand> read = ReadCommands(base64);

            Assert.Equal(3, read.Count);
            var readMove = Assert.IsType<MoveBuildingCommand>(read[0]);
            Assert.Equal(17, readMove.BuildingId);
            Assert.Equal(move.Location, readMove.Location);
            Assert.True(readMove.EditorMove);
            Assert.Equal(move.RealTime, readMove.RealTime);
            Assert.Equal(move.GameTime, readMove.GameTime);
            Assert.Equal(4, readMove.Type);
            Assert.Null(read[1]);
            var readPlace = Assert.IsType<PlaceBuildingCardCommand>(read[2]);
            Assert.Equal(300, readPlace.CardId);
            Assert.Equal(place.Location, readPlace.Location);
            Assert.True(readPlace.SelectAfterPlacement);
            Assert.True(readPlace.GameTimeIsInvalid);               // no game time stays none
            Assert.Equal(place.RealTime, readPlace.RealTime);

            // Damaged data gives no commands instead of an exception: cut short, not base64,
            // or a command saved by a newer build (version 4 of the command base).
            Assert.Null(ReadCommands(base64.Substring(0, base64.Length - 8)));
            Assert.Null(ReadCommands("not base64!"));
            byte[] bytes = Convert.FromBase64String(base64);
            Assert.Equal(3, bytes[5]);                               // count (4 bytes), type id (1 byte), then the version
            // Only this byte changes, so the rejection comes from the version check alone.
            bytes[5] = 4;
            Assert.Null(ReadCommands(Convert.ToBase64String(bytes)));
        }
    }
}
