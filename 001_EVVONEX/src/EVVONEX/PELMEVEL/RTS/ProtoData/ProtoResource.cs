/*
 * Loads a resource proto holding one RTSResource value. It also provides a single shared comparer
 * that orders, equates and hashes RTSResource values by their byte value. The reference attribute
 * is conditional, so its uses are kept only when UNITY_EDITOR or BF_PROTO_RAWDATA_SERIALIZATION is
 * defined.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    [ProtoDataCategoryName("resources")]
    public sealed class ProtoResource : ProtoBase
    {
        /// <summary>
        /// Holds byte.MaxValue cast to RTSResource until Load reads the real value.
        /// </summary>
        private RTSResource mResourceType = (RTSResource)byte.MaxValue;

        public ProtoResource()
        {
        }

        public RTSResource ResourceType { get { return mResourceType; } }

        public override void Load(BinaryReader reader)
        {
            base.Load(reader);
            mResourceType = reader.ReadRTSResource();
        }

        public sealed class ComparerImpl : IComparer<RTSResource>, IEqualityComparer<RTSResource>
        {
            public static readonly ComparerImpl sInstance = new ComparerImpl();

            public int Compare(RTSResource x, RTSResource y)
            {
                // Both operands lie in 0 to 255, so the difference can't overflow, and its sign
                // gives the order.
                return (byte)x - (byte)y;
            }

            public bool Equals(RTSResource x, RTSResource y)
            {
                return x == y;
            }

            public int GetHashCode(RTSResource obj)
            {
                return ((byte)obj).GetHashCode();
            }
        }
        
        public static ComparerImpl Comparer { get { return ComparerImpl.sInstance; } }
    }

    /// <summary>
    /// Attribute added to classes that reference proto resource types
    /// </summary>
    [Conditional("UNITY_EDITOR")]
    [Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
    [System.AttributeUsage(System.AttributeTargets.Property | System.AttributeTargets.Field, AllowMultiple = false)]
    public sealed class ProtoResourceReferenceAttribute : ProtoDataReferenceAttribute
    {
    }
}
