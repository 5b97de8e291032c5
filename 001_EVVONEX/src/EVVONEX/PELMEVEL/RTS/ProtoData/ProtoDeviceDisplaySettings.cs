using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Screen and camera render-target limits for one class of device, picked by name from
    /// ProtoRenderGlobals.DisplaySettings (see Anvil.SetDisplaySettings).
    /// </summary>
    public sealed class ProtoDeviceDisplaySettings : IStreamSerializable
    {
        /// <summary>
        /// Largest screen width used; 0 means no limit.
        /// </summary>
        public int MaxScreenWidth;

        /// <summary>
        /// Largest screen height used; 0 means no limit.
        /// </summary>
        public int MaxScreenHeight;

        public float BFCameraFrameBufferRenderRatio = 1.0f;
        public float BFCameraLightBufferRenderRatio = 1.0f;
        public int BFCameraMaxRenderTargetWidth;
        public int BFCameraMaxRenderTargetHeight;

        public ProtoDeviceDisplaySettings()
        {
        }

        public void Save(BinaryWriter writer)
        {
            writer.WritePositiveInt32(MaxScreenWidth);
            writer.WritePositiveInt32(MaxScreenHeight);
            writer.Write(BFCameraFrameBufferRenderRatio);
            writer.Write(BFCameraLightBufferRenderRatio);
            writer.WritePositiveInt32(BFCameraMaxRenderTargetWidth);
            writer.WritePositiveInt32(BFCameraMaxRenderTargetHeight);
        }

        /// <summary>
        /// Screen width and height (7-bit ints), the two buffer ratios (4-byte floats), then the
        /// render target width and height (7-bit ints).
        /// </summary>
        public void Load(BinaryReader reader)
        {
            MaxScreenWidth = reader.ReadPositiveInt32();
            MaxScreenHeight = reader.ReadPositiveInt32();
            BFCameraFrameBufferRenderRatio = reader.ReadSingle();
            BFCameraLightBufferRenderRatio = reader.ReadSingle();
            BFCameraMaxRenderTargetWidth = reader.ReadPositiveInt32();
            BFCameraMaxRenderTargetHeight = reader.ReadPositiveInt32();
        }
    }
}
