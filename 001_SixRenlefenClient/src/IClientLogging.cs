using System;

namespace Six.Renlefen.Client
{
	/// <summary>
	/// The host implements this to receive the library's log output.
	/// </summary>
	public interface IClientLogging
	{
		// Called to log a message
		void OnLogMessage(LogLevel level, string text);

		// Called to log a message+exception
		void OnLogMessage(LogLevel level, string text, Exception ex);

		// Is debug logging enabled?
		bool IsDebugLoggingEnabled { get; }
	}

}
