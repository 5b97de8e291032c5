/*
 * Describes what a quest's show-me hint points at: a screen or action, a build tab, a building
 * family with required and prohibited tags, a battle map, and an optional arrow, all loaded from a
 * binary stream.
 */
using System.IO;
using EVVONEX.Core.Collections;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core;
using EVVONEX.Core.Time;
using UD=UnityEngine.Debug;

namespace EVVONEX.PELMEVEL.RTS.ProtoData {
    public sealed class QuestShowMeDefinition
    {
        /// <summary>
        /// Stored as a 7-bit encoded unsigned number. None is 0 and the others follow as 1 to 10,
        /// so reordering them changes the meaning of stored data.
        /// </summary>
        public enum ShowType
        {
            None = 0,
            Build,
            Battle,
            Train,
            Research,
            Upgrade,
            Defense,
            Pandora,
            CardCollection,
            SocialHub,
            Select
        }
        public ShowType Show;
        public int BuildMenuTabNumber;
        public string BuildingFamily;
        public BitVector32 BuildingRequiredUnitTags;
        public BitVector32 BuildingProhibitedUnitTags;
        public string BattleMapName;
        public ShowArrowDefinition ShowMeArrow;

        public void Save(BinaryWriter writer)
        {
            // Writes nothing to the stream.
            BFDebug.Assert("ShowArrowDefinition can not be serialized on device");
        }

        public void Load(BinaryReader reader)
        {
            Show = (ShowType)reader.Read7BitEncodedUInt32();
            BuildMenuTabNumber = reader.Read7BitEncodedInt32();
            BuildingFamily = reader.ReadString();
            BattleMapName = reader.ReadString();
            BuildingRequiredUnitTags = reader.Read(new BitVector32());
            BuildingProhibitedUnitTags = reader.Read(new BitVector32());

            // A boolean says whether arrow data follows. When it is false, ShowMeArrow is left as
            // it was.
            if (reader.ReadBoolean())
            {
                ShowMeArrow = new ShowArrowDefinition();
                ShowMeArrow.Load(reader);
            }
        }

    }
}
