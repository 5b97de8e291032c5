using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// The game speeds a player can cycle through (in battle, in replays, or while debugging),
    /// and the one used when the current time scale matches none of them.
    /// </summary>
    public sealed class ProtoGameSpeeds
    {
        /// <summary>
        /// One selectable speed: the label shown and the time scale it sets.
        /// </summary>
        public struct GameSpeed : IStreamSerializable
        {
            public string DisplayName;
            public float Multiplier;

            public GameSpeed(string displayName, float multiplier)
            {
                DisplayName = displayName;
                Multiplier = multiplier;
            }

            public void Save(BinaryWriter writer)
            {
                writer.Write(DisplayName ?? string.Empty);
                writer.Write(Multiplier);
            }

            public void Load(BinaryReader reader)
            {
                DisplayName = reader.ReadString();
                Multiplier = reader.ReadSingle();
            }
        }

        /// <summary>
        /// Two time scales closer than this count as the same speed.
        /// </summary>
        private const float cMultiplierTolerance = 0.001f;

        private List<GameSpeed> mSpeeds = new List<GameSpeed>();
        private int mDefaultIndex;

        /// <summary>
        /// Until loaded, the only speed is normal speed.
        /// </summary>
        public ProtoGameSpeeds()
        {
            mSpeeds.Add(new GameSpeed("1x", 1.0f));
        }

        /// <summary>
        /// The default speed, or null when there are no speeds.
        /// </summary>
        public GameSpeed? DefaultSpeed
        {
            get
            {
                if (mSpeeds.Count == 0)
                {
                    return null;
                }
                int index = (mDefaultIndex >= 0 && mDefaultIndex < mSpeeds.Count) ? mDefaultIndex : 0;
                return mSpeeds[index];
            }
        }

        /// <summary>
        /// The speed whose multiplier is the given time scale, else the default speed. Null only
        /// when there are no speeds.
        /// </summary>
        public GameSpeed? FindSpeedOrDefault(float multiplier)
        {
            int index = IndexOf(multiplier);
            return (index != -1) ? mSpeeds[index] : DefaultSpeed;
        }

        /// <summary>
        /// The speed after the one whose multiplier is the given time scale, wrapping round to the
        /// first; the default speed when the time scale matches none. Null only when there are no
        /// speeds.
        /// </summary>
        public GameSpeed? FindNextSpeedOrDefault(float multiplier)
        {
            int index = IndexOf(multiplier);
            if (index == -1)
            {
                return DefaultSpeed;
            }
            return mSpeeds[(index + 1) % mSpeeds.Count];
        }

        private int IndexOf(float multiplier)
        {
            for (int i = 0; i < mSpeeds.Count; i++)
            {
                if (System.Math.Abs(mSpeeds[i].Multiplier - multiplier) < cMultiplierTolerance)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Reads the speeds (a count, then per speed its display name and its multiplier as a
        /// 4-byte float), then the index of the default speed (7-bit int).
        /// </summary>
        public void Load(BinaryReader reader)
        {
            reader.ReadList(mSpeeds);
            mDefaultIndex = reader.ReadPositiveInt32();
        }
    }
}
