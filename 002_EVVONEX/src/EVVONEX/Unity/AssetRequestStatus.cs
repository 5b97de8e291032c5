namespace EVVONEX.Unity
{
	/// <summary>
	/// The states of an asset request, in order: Created until started, Active while loading, then
	/// one of the final states. Requests test "finished" as status &gt; Active.
	/// </summary>
	public enum AssetRequestStatus
	{
		Created = 0,
		Active,
		Succeeded,
		Failed,
		Canceled,

		/// <summary>Same as Succeeded: the asset is loaded.</summary>
		Loaded = Succeeded,
	}
}
