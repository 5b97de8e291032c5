namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// A ProtoId typed with the kind of proto it refers to. The proto is looked up in the loaded
    /// data when it is first asked for (or when ResolveProtoRef is called), so a ProtoRef can be
    /// made before the data holding its proto is loaded.
    /// </summary>
    public struct ProtoRef<TProto> where TProto : ProtoBase
    {
        private ProtoId mId;
        private TProto mProto;

        public ProtoRef(ProtoId id)
        {
            mId = id;
            mProto = null;
        }

        public ProtoId Id
        {
            get { return mId; }
        }

        public bool IsNull
        {
            get { return mId.IsNull; }
        }

        /// <summary>
        /// The proto, or null when the id is null or refers to a proto of another kind.
        /// </summary>
        public TProto Proto
        {
            get
            {
                if (mProto == null)
                {
                    ResolveProtoRef();
                }
                return mProto;
            }
        }

        /// <summary>
        /// Looks the proto up in RTSData.LoadedData.
        /// </summary>
        public void ResolveProtoRef()
        {
            if (mId.IsNull)
            {
                mProto = null;
                return;
            }

            ProtoBase proto = mId.Proto;
            mProto = proto as TProto;
            if (proto != null && mProto == null)
            {
                BFDebug.Assert("{0} is not a {1}", mId, typeof(TProto).Name);
            }
        }

        public static explicit operator ProtoRef<TProto>(ProtoId id)
        {
            return new ProtoRef<TProto>(id);
        }

        public static implicit operator ProtoId(ProtoRef<TProto> protoRef)
        {
            return protoRef.mId;
        }

        public override string ToString()
        {
            return mId.ToString();
        }
    }
}
