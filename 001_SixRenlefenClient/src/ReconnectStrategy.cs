namespace Six.Renlefen.Client
{
	/// <summary>
	/// Decides whether requests are sent again after a lost connection is restored.
	/// </summary>
	public enum ReconnectStrategy
	{
		ReconnectResubscribe = 0,	// Reconnect in case of a lost connection, resend all requests on connect
		ReconnectNoResubscribe = 1	// Reconnect in case of a lost connection, don't send any requests on connect
	}
}
