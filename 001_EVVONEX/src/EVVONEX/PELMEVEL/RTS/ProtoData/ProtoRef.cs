namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// A ProtoId typed with the kind of proto it refers to. The proto is looked up in the loaded
    /// data when it is asked for, so a ProtoRef can be made before the data holding its proto is
    /// loaded.
    /// </summary>
    public struct ProtoRef<TProto> where TProto : ProtoBase
    {
        private ProtoId mId;

        public ProtoRef(ProtoId id)
        {
            mId = id;
        }

        /// <summary>
        /// The proto, or null when the id is null or refers to a proto of another kind.
        /// </summary>
        public TProto Proto
        {
            get
            {
                ProtoBase proto = mId.Proto;
                TProto typed = proto as TProto;
                if (proto != null && typed == null)
                {
                    BFDebug.Assert("{0} is not a {1}", mId, typeof(TProto).Name);
                }
                return typed;
            }
        }

        public static explicit operator ProtoRef<TProto>(ProtoId id)
        {
            return new ProtoRef<TProto>(id);
        }
    }
}
