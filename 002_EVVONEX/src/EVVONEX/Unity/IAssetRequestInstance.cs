namespace EVVONEX.Unity
{
	/// <summary>
	/// One caller's handle on a shared asset request (see AssetRequestInstance): many instances can
	/// share the load of the same asset.
	/// </summary>
	public interface IAssetRequestInstance
	{
		/// <summary>True when this instance is a handle on the given shared request.</summary>
		bool IsInstanceOf(IAssetRequest req);
	}
}
