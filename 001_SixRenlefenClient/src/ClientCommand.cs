/*
 * Internal command codes for client messages: 0 to 6, plus Long at 15.
 */
namespace Six.Renlefen.Client
{
	internal enum ClientCommand
	{
		Login = 0,
		Logout = 1,
		Get = 2,
		Subscribe = 3,
		Unsubscribe = 4,
		Hello = 5,
		PingResponse = 6,
		Long = 15
	}
}
