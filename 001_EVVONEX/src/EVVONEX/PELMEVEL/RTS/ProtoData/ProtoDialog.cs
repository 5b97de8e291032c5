/*
 * Describes a dialog as a typed, prioritised tree of UI objects. Each object carries its layout
 * (anchor, position, rotation, size) along with text, image and colour settings, button actions
 * and child objects. Objects and actions write and read themselves as streams, so each Save and
 * its Load must handle the same fields in the same order. The dialog's own Load reads the object
 * list first, then the type and the priority.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    [ProtoDataCategoryName("dialog")]
    public class ProtoDialog : ProtoBase
    {
        /// <summary>
        /// Starts at 100, but Load replaces it with the stored value.
        /// </summary>
        public int Priority = 100;

        public enum ProtoDialogType
        {
            Offer,
            Other,
        }

        /// <summary>
        /// Save and Load stay mirrored, handling Type, DialogName, ExtraData and then TypeData,
        /// which differs from declaration order. Type is stored as its integer value, so reordering
        /// ProtoButtonActionType changes what saved actions mean.
        /// </summary>
        public class ProtoButtonAction : IStreamSerializable
        {
            public enum ProtoButtonActionType
            {
                Exit,
                Push,
                GoTo,
                None,
            }

            public ProtoButtonAction()
            {
            }

            public ProtoButtonActionType Type = ProtoButtonActionType.None;
            public string DialogName = String.Empty;
            public string TypeData = String.Empty;
            public string ExtraData = String.Empty;

            public void Save(BinaryWriter writer)
            {
                writer.Write7BitEncodedInt32((int)Type);
                writer.Write(DialogName);
                writer.Write(ExtraData);
                writer.Write(TypeData);
            }

            public void Load(BinaryReader reader)
            {
                Type = (ProtoButtonActionType)reader.Read7BitEncodedInt32();
                DialogName = reader.ReadString();
                ExtraData = reader.ReadString();
                TypeData = reader.ReadString();
            }
        }

        /// <summary>
        /// Stored by member name and read back with Enum.Parse, so renaming a member stops existing
        /// data from loading, while reordering members is harmless.
        /// </summary>
        public enum AnchorPresets
        {
            TopLeft,
            TopCenter,
            TopRight,
            MiddleLeft,
            MiddleCenter,
            MiddleRight,
            BottomLeft,
            BottonCenter,
            BottomRight,
            BottomStretch,
            VertStretchLeft,
            VertStretchRight,
            VertStretchCenter,
            HorStretchTop,
            HorStretchMiddle,
            HorStretchBottom,
            StretchAll,
        }

        public enum PivotPresets
        {
            TopLeft,
            TopCenter,
            TopRight,
            MiddleLeft,
            MiddleCenter,
            MiddleRight,
            BottomLeft,
            BottomCenter,
            BottomRight,
        }

        public class ProtoDialogObject : IStreamSerializable
        {
            /// <summary>
            /// Stored as an integer, unlike the anchor, so member order is part of the binary
            /// format.
            /// </summary>
            public enum ProtoDialogObjectType
            {
                Image,
                Text,
                Button,
                Banner,
                Panel,
            }

            public ProtoDialogObject()
            {
            }

            public ProtoDialogObjectType type;
            public string transformName = String.Empty;
            public AnchorPresets anchor = AnchorPresets.MiddleCenter;
            public bool keepAspect;
            public int fontAlignment;
            public int imageType;
            public int Priority = 100;

            public FVector2 anchoredPosition = FVector2.Zero;

            public FVector3 eulerAngles = FVector3.Zero;

            public FixedPointNumber height = FixedPointNumber.Zero;
            public FixedPointNumber width = FixedPointNumber.Zero;

            public string textString = String.Empty;
            public string fontAsset = String.Empty;
            public BFColor textColor = BFColor.white;
            public int fontSize = 20;

            public string imageName = String.Empty;
            public BFColor imageColor = BFColor.white;
            public List<ProtoButtonAction> actions = new List<ProtoButtonAction>();
            public string buttonSound = String.Empty;
            public List<ProtoDialogObject> children = new List<ProtoDialogObject>();

            /// <summary>
            /// Adds this object's image and font names, skipping empty ones, then recurses
            /// depth-first through the children into the same list, keeping duplicates. A root with
            /// image "a" and a child with font "b" yields "a", "b". A null argument starts a new
            /// list.
            /// </summary>
            public List<string> GetAllAssetNames(List<string> list = null)
            {
                if (list == null)
                {
                    list = new List<string>();
                }

                if (!imageName.IsNullOrEmpty())
                {
                    list.Add(imageName);
                }
                if (!fontAsset.IsNullOrEmpty())
                {
                    list.Add(fontAsset);
                }
                for (int i = 0; i < children.Count; ++i)
                {
                    children[i].GetAllAssetNames(list);
                }
                return list;
            }

            /// <summary>
            /// Writes fields in the exact order Load reads them. The anchor and keepAspect go out
            /// as text, while the type and other ints go out 7-bit-encoded. Actions and children
            /// follow as lists, and buttonSound comes last.
            /// </summary>
            public void Save(BinaryWriter writer)
            {
                writer.Write(transformName);
                writer.Write(anchor.ToString());
                writer.Write(keepAspect.ToString());
                writer.Write7BitEncodedInt32((int)type);

                writer.Write<FVector2>(anchoredPosition);

                writer.Write<FVector3>(eulerAngles);

                writer.Write<FixedPointNumber>(height);
                writer.Write<FixedPointNumber>(width);

                writer.Write(textString);
                writer.Write(fontAsset);
                writer.Write<BFColor>(textColor);
                writer.Write7BitEncodedInt32(fontSize);
                writer.Write7BitEncodedInt32(fontAlignment);

                writer.Write(imageName);
                writer.Write<BFColor>(imageColor);
                writer.Write7BitEncodedInt32(imageType);

                writer.Write7BitEncodedInt32(Priority);

                writer.WriteList(actions);
                writer.WriteList(children);
                writer.Write(buttonSound);
            }

            public void Load(BinaryReader reader)
            {
                transformName = reader.ReadString();
                anchor = (AnchorPresets)Enum.Parse(typeof(AnchorPresets), reader.ReadString());
                // Parses the text written by bool.ToString, so the stored value must read as True
                // or False.
                keepAspect = Boolean.Parse(reader.ReadString());
                type = (ProtoDialogObjectType)reader.Read7BitEncodedInt32();

                anchoredPosition = reader.Read<FVector2>();

                eulerAngles = reader.Read<FVector3>();

                height = reader.Read<FixedPointNumber>();
                width = reader.Read<FixedPointNumber>();

                textString = reader.ReadString();
                fontAsset = reader.ReadString();
                textColor = reader.Read<BFColor>();
                fontSize = reader.Read7BitEncodedInt32();
                fontAlignment = reader.Read7BitEncodedInt32();

                imageName = reader.ReadString();
                imageColor = reader.Read<BFColor>();
                imageType = reader.Read7BitEncodedInt32();

                Priority = reader.Read7BitEncodedInt32();

                // Children are ProtoDialogObjects too, so reading this list rebuilds the nested
                // tree before buttonSound is read.
                actions = reader.ReadList(actions);
                children = reader.ReadList(children);
                buttonSound = reader.ReadString();
            }
        }

        public List<ProtoDialogObject> DialogObjects;

        public ProtoDialogType Type;

        /// <summary>
        /// Reads the object list, then the dialog type as an integer, then Priority, in the order
        /// the binary holds them.
        /// </summary>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);
            DialogObjects = reader.ReadList(DialogObjects);
            Type = (ProtoDialogType)reader.Read7BitEncodedInt32();
            Priority = reader.Read7BitEncodedInt32();
        }
    }
}
