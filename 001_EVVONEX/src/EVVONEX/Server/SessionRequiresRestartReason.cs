namespace EVVONEX.Server
{
	/// <summary>
	/// Why the session has to be restarted; passed to RequestManager.SetSessionRequiresRestart,
	/// and Anvil shows a message for each reason before it resets to the title.
	/// </summary>
	public enum SessionRequiresRestartReason
	{
		None = 0,
		/// <summary>Connection to the server lost (synchronous request timed out).</summary>
		Connection,
		/// <summary>The local sim no longer matches the server's.</summary>
		OutOfSync,
		/// <summary>The prototype data version is outdated.</summary>
		ProtoData,
		/// <summary>The access token is not bound to an account any more.</summary>
		AccessTokenNotBound,
		/// <summary>Authentication failed.</summary>
		Unauthorized,
		/// <summary>The server's sim changed (new version).</summary>
		SimModified,
		/// <summary>The player was kicked from the guild.</summary>
		KickedFromGuild,
	}
}
