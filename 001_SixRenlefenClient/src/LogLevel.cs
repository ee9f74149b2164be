/*
 * Log severities, from Debug at 0 to Error at 3, for IClientLogging.
 */
namespace Six.Renlefen.Client
{
	public enum LogLevel
	{
		Debug = 0, 
		Info = 1, 
		Warn = 2, 
		Error = 3
	}
}
