using System;
using System.Collections.Generic;
using System.Linq;

namespace Six.Renlefen.Client
{
	/// <summary>
	/// Receives session-wide events for connection, login and errors, and for timing data.
	/// </summary>
	public interface ISessionEventListener
	{
		// Any error from the server will be sent to this, no matter if it caused a disconnect or not.
		void OnError(ISession session, RenlefenServerSettings server, Error errorCode, string errorMessage);

		// When the client is trying to connect or reconnect this method will be called.
		void OnConnecting(ISession session, RenlefenServerSettings server, bool reconnecting);

		// When the client has connected
		void OnConnected(ISession session, RenlefenServerSettings server, bool reconnected);

		// If the client is disconnected this method is called with unexpected == true if the connection wasn't caused by a Disconnect.hep in the case of an error.
		void OnDisconnected(ISession session, bool unexpected);

		// When the client has successfully logged in. At this stage you may use an ISnapshotRequester. Or call RequestAsync
		void OnLoggedIn(ISession session, bool reconnected);

		// When the client has logged out
		void OnLoggedOut(ISession session, RenlefenServerSettings server, Error errorCode, string errorMessage);

		// Get timing information from server about ongoing request
		// tt - Ping turn-around time (specification of time taken to exchange server ping and client pong, always >= 0), in ms.
		// ed - Estimated time-delay on server processing the request (time from the request is sent to the client until the request has been processing), in ms.
		// qs - Queue size of updates to the given request at the server, as estimated by the callback.tArrived() call for this request, in number of updates.
		void OnTimingInfo(ISession session, UInt64 pingTurnaroundTime, UInt64 estimatedDelayTime, UInt64 queueSize);		
	}
}
