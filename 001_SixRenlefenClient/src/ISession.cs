using System;
using System.Linq;


namespace Six.Renlefen.Client
{
	// The client library interface class.
	public interface ISession : IDisposable
	{
		// The average size of a renlefen message, max(256, <num-bytes> / <num-messages>). 
		int AverageMessageSize { get; }

		// Total number of updates received (only real updates are counted, not heartbeat and information messages).
		long NumUpdates { get; }
		
		// Total number of field updates received. For each update message the # of field updates will increment with the number of
		// fields contained. This is the number of transitions between states. 
		long NumFieldUpdates { get; }

		// Automatic timeout value (in seconds) for Click requests, after this time a RenlefenException will be thrown
		// containing SixException.ERROR_TIMEOUT
		TimeSpan RequestTimeout { get; set; }
		
		// Automatic timeout value (in seconds) for connect or login requests, after this time a RenlefenException will be thrown
		// containing SixException.ERROR_TIMEOUT. If the client is reconnecting, the connectTimeout will be used
		// and it must then be longer than the ConnectionWatchdog timeout.
		// Has to be greater than InactivityTimeout, since the connection may be idle while logging in, when for example 
		// entering credentials.
		TimeSpan ConnectTimeout { get; set; }

		// Is true when TCP connection is made to server, this will stay true even after the logout.
		// If this is false, any connect attempts or reconnects will try all the parameters in the list
		// of login strategies for each login.
		bool IsConnected { get; }
		
		// Is true as the attempt to reconnect is being made.
		bool IsReconnecting { get; }

		// Is true after successful login
		bool IsLoggedIn { get; }

		// Type of login as entered by the user, not until after connect it will contain a valid value
		LoginType LoginType { get; }

		// This will return the total number of bytes that the client has received from the server
		// since the client instance was created
		long TotalBytesReceived { get; }

		// Calls Connect and then Login blocking
		// Throws exception upon failure or timeout
		void Login(ILoginStrategy loginStrategy);
		
		// Initiate Login and Connect in a separate thread 
		// Implies new connection to the server (separate thread) and login (resend of all current requests if applicable)
		// from the server. Will automatically call ConnectAsync if the client is not already connected
		// and start the login process in a separate thread.
		// Will return immediately and continue to process login request before notifying any sessoin listeners.
		// Consecutive calls to LoginAsync will be ignored. Logging out will cancel any ongoing LoginAsync.
		// The login crendentials are automatically saved when necessary.
		// 
		// login may be called at any time, even from within callbacks
		void LoginAsync(ILoginStrategy loginStrategy);

		// Makes a blocking connection, throws if it fails
		void Connect();

		// Runs Connect in a separate thread, must call Login after async connect
		void ConnectAsync();
		
		// Create new request to be executed in the future
		IRequest CreateRequest(string prl, AcceptFormat format, bool subscribe, IRequestEventListener eventHandler);

		// Create synchronous snapshot request to get a snapshot
		ISnapshotRequester CreateSnapshotRequester();

		// The claculated avergae bauds per second as the sum of sent and received bytes per second
		int Bps { get; }

		// Number format as defined by the settings
		Type NumberFormat { get; }
		
		// Automatic timeout value (in seconds) for when the client will disconnect if
		// it doesn't send or receive any data from or to server.
		// This needs to be longer than the server watchdog intervall (which is the time after which
		// if no request came in from a client, it will kill the connection and send a LOG_OUT to
		// the client [error 503] Which is a rough guesstimate 15 seconds). It also needs to be
		// longer than the server-supervise timestamp which is how oftern Supervise or Control
		// will update the exe-*.chk file.
		// This also entails that when logged out the client will send something to server to notify
		// of this fact.
		TimeSpan InactivityTimeout { get; set; }
	}
}
