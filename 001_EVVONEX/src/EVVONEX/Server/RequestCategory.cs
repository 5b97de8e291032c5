namespace EVVONEX.Server
{
	/// <summary>
	/// What a request is for. RequestManager counts queued requests per category (an array of 7,
	/// indexed by the value) and sends the categories marked in
	/// RequestManager.SynchronousRequestCategories (1 and 2: Sim and App) through the synchronous
	/// bucket, whose time-outs require a session restart.
	/// </summary>
	public enum RequestCategory
	{
		Undefined = 0,
		/// <summary>Session and sim state: create_session, simulate.</summary>
		Sim = 1,
		/// <summary>Account, client config and purchase requests.</summary>
		App = 2,
		Player = 3,
		Social = 4,
		Guild = 5,
		Mail = 6,
	}
}
