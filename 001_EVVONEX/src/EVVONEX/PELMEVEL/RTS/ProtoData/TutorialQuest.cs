/*
 * Reads quest, tutorial dialog, camera, highlight, counter, AI army and feed-prompt definitions
 * from a binary stream, one class per record. Each Load reads its fields in a fixed order that
 * must match the packed data byte for byte, and that order often differs from the order the fields
 * are declared in. Timings, zoom and percentages are stored as integers scaled by 100 and divided
 * on load. Nested records, such as deployments and the counter's event description, are read
 * inline from the same stream. Save in every class only raises an assertion and writes nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// This holds quest dialog data, mostly, it is part of the main quest definitions
    /// </summary>
    public sealed class QuestDetails : IStreamSerializable
    {
        /// <summary>
        /// The string fields start as empty strings, so an instance that has not been loaded still
        /// returns non-null text.
        /// </summary>
        public string Title = string.Empty;
        public string Description = string.Empty;
        public string Instruction = string.Empty;
        public string QuestGiverName = string.Empty;
        public string QuestGiverImage = string.Empty;
        public string VictoryText = string.Empty;
        public string VictoryQuestGiverImage = string.Empty;
        public int Weight = 0;

        public void Save(BinaryWriter writer)
        {
            BFDebug.Assert("QuestDetails can not be serialized on device");
        }

        public void Load(BinaryReader reader)
        {
            Title = reader.ReadString();
            Description = reader.ReadString();
            Instruction = reader.ReadString();
            // The giver name and the victory image are read with ReadId, the giver image with
            // ReadString; the field order must match the packed data exactly.
            QuestGiverName = reader.ReadId();
            QuestGiverImage = reader.ReadString();
            VictoryText = reader.ReadString();
            VictoryQuestGiverImage = reader.ReadId();
            
            // Weight is the last value in the record, so any new field has to be read after it to
            // keep older data aligned.
            Weight = reader.Read7BitEncodedInt32();
        }
    }

    /// <summary>
    /// Defines a dialog message to show, it has the location, the images, the text, flavor text, delays, etc
    /// </summary>
    public sealed class ShowDialogDefinition : IStreamSerializable
    {
        public string Title;
        public string Flavor;
        public string Action;

        public string Image;
        public string OtherImage;
        public string BackerImage;
        public string OtherBackerImage;

        public string Button;
        /// <summary>
        /// This default only holds for an instance that is never loaded, because Load always
        /// overwrites it with a string read from the stream.
        /// </summary>
        public string ButtonClickSound = "ui_button_close";

        public string VoiceClip;

        public bool Both = false;
        public DialogLocations ImagePosition = DialogLocations.CenterLeft;
        public DialogLocations OtherImagePosition = DialogLocations.Center;

        public string WaitForDialog = string.Empty;

        /// <summary>
        /// Load replaces these defaults with stored integers divided by 100; for example, a stored
        /// 150 becomes 1.5f, which keeps two decimal places.
        /// </summary>
        public float Delay = 1f;
        public float AnimationInTime = 0.5f;
        public float AnimationOutTime = 0.5f;

        public DialogLocations Location = DialogLocations.BottomRight;
        public DialogLocations AnimateFrom = DialogLocations.TopCenter;
        public DialogLocations AnimateOutTo = DialogLocations.BottomCenter;

        public MessageType QuestType = MessageType.Toaster;

        public bool TouchToDismiss = true;

        public FixedPointNumber DarkenPct;
        public bool Fade;
        public bool ShowGodBG;
        public bool DismissWhenQuestCompletes;

        public void Save(BinaryWriter writer)
        {
            BFDebug.Assert("ShowDialogDefinition can not be serialized on device");
        }

        public void Load(BinaryReader reader)
        {
            Title = reader.ReadString();
            Flavor = reader.ReadString();
            Action = reader.ReadString();

            // BackerImage is read before OtherImage, unlike the declaration order, and these image
            // and voice fields use ReadId rather than ReadString.
            Image = reader.ReadId();
            BackerImage = reader.ReadId();
            OtherImage = reader.ReadId();
            OtherBackerImage = reader.ReadId();

            VoiceClip = reader.ReadId();

            Both = reader.ReadBoolean();
            // The positions are stored as 7-bit encoded integers and cast straight to
            // DialogLocations, so the stored numbers must match the enum's values.
            ImagePosition = (DialogLocations)reader.Read7BitEncodedInt32();
            OtherImagePosition = (DialogLocations)reader.Read7BitEncodedInt32();

            Button = reader.ReadString();
            WaitForDialog = reader.ReadString();

            // Each stored timing is divided by 100; for example, a stored 50 becomes 0.5f.
            Delay = reader.Read7BitEncodedInt32() / 100f;
            AnimationInTime = reader.Read7BitEncodedInt32() / 100f;
            AnimationOutTime = reader.Read7BitEncodedInt32() / 100f;

            Location = (DialogLocations)reader.Read7BitEncodedInt32();
            AnimateFrom = (DialogLocations)reader.Read7BitEncodedInt32();
            AnimateOutTo = (DialogLocations)reader.Read7BitEncodedInt32();

            QuestType = (MessageType)reader.Read7BitEncodedInt32();
            TouchToDismiss = reader.ReadBoolean();

            // Unlike the float timings, DarkenPct is read as a FixedPointNumber through the
            // generic Read and is not scaled by 100.
            DarkenPct = reader.Read(new FixedPointNumber());
            Fade = reader.ReadBoolean();
            // The last four values come in stream order: DismissWhenQuestCompletes, then
            // ButtonClickSound, then ShowGodBG. Fade is read just before them, and this order
            // differs from the declarations.
            DismissWhenQuestCompletes = reader.ReadBoolean();

            ButtonClickSound = reader.ReadString();
            ShowGodBG = reader.ReadBoolean();
        }
    }

    /// <summary>
    /// Darkens a target for part 2 of Quest Script. 
    /// </summary>
    public sealed class HighlightItemDefinition : IStreamSerializable
    {
        public string TargetName;
        public float DarkenValue;

        public string WaitForDialog = string.Empty;
        public string SelectedObject = string.Empty;

        public float Delay = 1f;

        public void Save(BinaryWriter writer)
        {
            BFDebug.Assert("HighlightItemDefinition can not be serialized on device");
        }

        public void Load(BinaryReader reader)
        {
            TargetName = reader.ReadString();
            // The darken amount is stored as an integer scaled by 100; for example, 75 loads as
            // 0.75f.
            DarkenValue = reader.Read7BitEncodedInt32()/ 100f;
            WaitForDialog = reader.ReadString();
            SelectedObject = reader.ReadString();
            Delay = reader.Read7BitEncodedInt32() / 100f;
        }


    }

    /// <summary>
    /// Defines a camera move for part 2 of Quest Script.
    /// </summary>
    public sealed class CameraMoveDefinition : IStreamSerializable
    {
        public string TargetName;
        /// <summary>
        /// These defaults are overwritten on load. In the stream they come after zoom, move time
        /// and delay, not first as declared here.
        /// </summary>
        public float XPercent = .5f;  
        public float YPercent = .5f;  
        public int TargetX;
        public int TargetY;
        public float DesiredZoom;
        public float MoveTime;
        public float Delay;

        public void Save(BinaryWriter writer)
        {
            BFDebug.Assert("CameraMoveDefinition can not be serialized on device");
        }

        public void Load(BinaryReader reader)
        {
            TargetName = reader.ReadString();
            // The first five values after the name are divided by 100. TargetX and TargetY are
            // read last as raw integers with no scaling.
            DesiredZoom = reader.Read7BitEncodedInt32() / 100f;
            MoveTime = reader.Read7BitEncodedInt32() / 100f;
            Delay = reader.Read7BitEncodedInt32() / 100f;
            XPercent = reader.Read7BitEncodedInt32() / 100f;
            YPercent = reader.Read7BitEncodedInt32() / 100f;
            TargetX = reader.Read7BitEncodedInt32();
            TargetY = reader.Read7BitEncodedInt32();
        }
    }

    /// <summary>
    /// Defines a counter to show in the UI during a counter quest
    /// </summary>
    public sealed class ProtoQuestCounter : IStreamSerializable
    {
        public string Name;
        public int TargetValue;
        public string Description;
        public string Image;

        /// <summary>
        /// UseTotal is read between Image and the event description, as the fourth value.
        /// </summary>
        public bool UseTotal = false;

        public EventDescription EventDesc = new EventDescription();

        public void Save(BinaryWriter writer)
        {
            BFDebug.Assert("ProtoQuestCounter can not be serialized on device");
        }

        public void Load(BinaryReader reader)
        {
            Name = reader.ReadString();
            Description = reader.ReadString();
            Image = reader.ReadString();
            UseTotal = reader.ReadBoolean();
            // The event description reads its own fields from this same stream, so its bytes sit
            // between UseTotal and TargetValue; TargetValue must be read after it.
            EventDesc.Load(null, reader);
            TargetValue = reader.Read7BitEncodedInt32();
        }
    }


    /// <summary>
    /// A single troop placement for an AI army
    /// </summary>
    public sealed class AITroopDeployment : IStreamSerializable
    {
        public ProtoId CardId;
        /// <summary>
        /// The default of 1 only holds until Load, which reads the star count from the stream.
        /// </summary>
        public int Stars=1;
        public Vec2i16 DeployLocation;
        public bool CacheOnly;

        public void Save(BinaryWriter writer)
        {
            BFDebug.Assert("AITroopDeployment can not be serialized on device");
        }

        public void Load(BinaryReader reader)
        {
            // The stream order is card id, deploy location, stars, then the cache flag, which
            // differs from the declaration order for the location and stars.
            CardId = reader.Read(new ProtoId());
            DeployLocation = reader.Read(new Vec2i16());
            Stars = reader.Read7BitEncodedInt32();
            CacheOnly = reader.ReadBoolean();
        }
    }

    public sealed class AIBattleDefinition : IStreamSerializable
    {
        public string Name = null;
        public List<AITroopDeployment> Deployments = new List<AITroopDeployment>();
        public List<ProtoId> CachedCards = new List<ProtoId>();
        /// <summary>
        /// Load does not read Deploy, so a loaded instance keeps the value it was constructed with.
        /// </summary>
        public bool Deploy = true;

        public void Save(BinaryWriter writer)
        {
            BFDebug.Assert("AIBattleDefinition can not be serialized on device");
        }

        public void Load(BinaryReader reader)
        {
            Name = reader.ReadString();
            // ReadList is given null here, so the lists built by the field initializers are
            // replaced by whatever the stream holds. The deployments are read before the cached
            // card ids.
            Deployments = reader.ReadList<AITroopDeployment>(null);
            CachedCards = reader.ReadList<ProtoId>(null);
        }
    }
    
    public sealed class PveBattleDefinition : IStreamSerializable
    {
        public string Name = null;
        public List<AITroopDeployment> BattleArmy = new List<AITroopDeployment>();
        public List<AITroopDeployment> Deployments = new List<AITroopDeployment>();

        public void Save(BinaryWriter writer)
        {
            BFDebug.Assert("PveBattleDefinition can not be serialized on device");
        }

        public void Load(BinaryReader reader)
        {
            Name = reader.ReadString();
            // Both lists use the same deployment record format, so only their order tells them
            // apart: the battle army comes first, then the deployments.
            BattleArmy = reader.ReadList<AITroopDeployment>(null);
            Deployments = reader.ReadList<AITroopDeployment>(null);
        }
    }

    /// <summary>
    /// This holds the prompt text for a single type of game feed suggestion
    /// </summary>
    public sealed class SuggestGameFeedDefinition : IStreamSerializable
    {
        public ProtoFeedType FeedType;
        public string Prompt;
        public string ActionText;

        public void Save(BinaryWriter writer)
        {
            BFDebug.Assert("SuggestGameFeedDefinition can not be serialized on device");
        }

        public void Load(BinaryReader reader)
        {
            // The feed type is stored as a proto reference and resolved to a ProtoFeedType when
            // read, rather than read as a raw id like the cards above.
            FeedType = reader.ReadProtoRef<ProtoFeedType>();
            Prompt = reader.ReadString();
            ActionText = reader.ReadString();
        }
    }
}
