using System.IO;
using EVVONEX.Core.Collections;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Base of every prototype record. RTSData creates one instance per name listed in the data
    /// file's header, names it and gives it its id before any body is read, then calls Load on
    /// each instance in file order. Subclasses call base.Load first and read their own fields
    /// after it.
    /// </summary>
    public abstract class ProtoBase : IStreamSerializable
    {
        private ProtoId mId = ProtoId.Null;
        private string mName = string.Empty;

        protected ProtoBase()
        {
        }

        /// <summary>
        /// The id within the loaded data: type index and index in its pool. It is given once,
        /// when the pool adds the proto; giving another id afterwards asserts. SetIdUnsafe is
        /// the way to replace it.
        /// </summary>
        public ProtoId Id
        {
            get { return mId; }
            set
            {
                if (mId.IsNotNull && mId != value)
                {
                    BFDebug.Assert("Proto {0} already has the id {1}, can't give it {2}", mName, mId, value);
                    return;
                }
                mId = value;
            }
        }

        /// <summary>
        /// The unique name of the proto within its category, as listed in the data file.
        /// </summary>
        public string Name
        {
            get { return mName; }
            set { mName = value ?? string.Empty; }
        }

        /// <summary>
        /// The name to show to players. Protos without a display name of their own show their
        /// Name; protos that have one override this.
        /// </summary>
        public virtual string FriendlyName
        {
            get { return mName; }
        }

        /// <summary>
        /// Tag bits of the proto, indexed by tag (for units the ProtoUnitTag indices). Protos
        /// without tags have none set.
        /// </summary>
        public virtual BitVector32 Tags
        {
            get { return new BitVector32(); }
        }

        /// <summary>
        /// Replaces the id without the check done by the Id setter. Used by the pools when a proto
        /// is added at a given index.
        /// </summary>
        public void SetIdUnsafe(ProtoId id)
        {
            mId = id;
        }

        /// <summary>
        /// Reads the proto's body. The name and the id are not in the body (they come from the
        /// file's header), so the base reads nothing; subclasses read their fields after calling
        /// it.
        /// </summary>
        public virtual void Load(BinaryReader reader)
        {
        }

        /// <summary>
        /// Proto data is only read by the client; writing it is not supported, as in RTSData.Save.
        /// </summary>
        public virtual void Save(BinaryWriter writer)
        {
            throw new System.NotSupportedException();
        }

        public override string ToString()
        {
            return string.Format("{0} '{1}'", GetType().Name, mName);
        }
    }
}
