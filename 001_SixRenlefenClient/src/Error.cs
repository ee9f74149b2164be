using System.Linq;

namespace Six.Renlefen.Client
{
	/// <summary>
	/// Negative values mean the server has disconnected the client, zero means no error, small
	/// positive values are client-side errors, and values of 400 and up come from the server.
	/// </summary>
	public enum Error
	{
		// Server disconnects with error
		ServerTicketExpired = -1,			// Server ticket has expired
		ServerSwitchedWid = -2,				// Ticket is temporarily locked to another WID
		ServerEmergencyLoginExpired = -3,	// A recovery login is valid only for one hour.
		ServerOtherSessionLoggedIn = -4,	// The user has logged in using another session.

		// No problem, NOT an error
		NoError = 0,

		// Client errors
		General = 1,		// General client error
		/// <summary>
		/// Thrown when a call receives an invalid argument, such as an empty prl or a timeout that
		/// is not positive.
		/// </summary>
		InvalidParameter = 2,	// An invalid parameter was used in the correspondent call (e.g. RenlefenException[Error.INVALID_PARAMETER, ex=An invalid parameter, toString()=RENLEFEN_EXCEPTION[err=Invalid parameter, ex=An invalid parameter]])
		Connect = 3,	// Client could not connect to the server
		Proxy = 4,	// Client error while communicating with a Proxy
		NotLoggedIn = 5,                   // Client has not logged in
		Disconnected = 6,	// Client is disconnected

		/// <summary>
		/// SnapshotRequester raises this when the server gives no answer within the timeout.
		/// </summary>
		Timeout = 7,		// A method call timed out

		// Server errors
		ServerBadRequest = 400,	// The server received an invalid request
		ServerUnauthorized = 401,	// The client is not logged in
		ServerNotFound = 404,	// The header server could not find any Markets servers that cover the requested market
		ServerNotAllowed = 405,	// The client is not allowed to send the request
		ServerNotAcceptable = 406,	// The server cannot handle the request
		ServerInvalidTicket = 407,	// Ticket is invalid, login not successful
		ServerInternalServerError = 500,	// In this version this error would terminate the client
		ServerNotImplemented = 501,	// Method is not yet implemented
		ServerServiceUnavailable = 503, // The server has not received or does not use authorization from CC
		ServerVersionNotSupported = 505,	// Got a message version that this server does not support
		ServerLoggedOff = 700,	// Connection was closed now, the client is logged out.
		ServerUnknownError = 999	// Unknown server error
	}
}
