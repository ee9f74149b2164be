/*
 * Enumerations for update kinds, transport states and server command codes; all but one count up
 * from zero.
 */
namespace Six.Renlefen.Client
{
	public enum UpdateType
	{
		New,
		Change,
		Delete,
		Initial
	}

	internal enum TransportState
	{
		Header,
		Mtype,
		Length,
		Mid1,
		Data,
	}

	internal enum ServerCommand
	{
		LoginResponse,
		LogoutResponse,
		GetResponse,
		SubscribeResponse,
		UnsubscribeResponse,
		Disconnected,
		Reset,
		Update,
		Clear,
		Ping,
		Status,
		Welcome,
		/// <summary>
		/// Set to 15; Welcome is 11, so no member has the values 12 to 14.
		/// </summary>
		Long = 15
	}
}
