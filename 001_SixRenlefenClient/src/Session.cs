/*
 * Runs one client connection to a server: it resolves and opens a TCP socket, optionally through a
 * SOCKS or HTTP proxy, exchanges a hello/welcome handshake, logs in, and then tracks requests
 * whose responses arrive on a dedicated read thread. Control flows Connect → DnsCallback →
 * DoConnect → asyncConnectCallback → ConnectStep2. After that, ReadThread feeds bytes to Analyze,
 * which reassembles framed blocks and dispatches them through ProcessPacket to per-request
 * callbacks. A one-second service timer tracks bandwidth, request and inactivity timeouts, and
 * quarantined deletions, while an optional aggregate thread throttles record updates per request.
 * The m_requests dictionary, guarded by its own lock, is shared by these threads, and Init must
 * run before any connect because the connect path indexes m_servers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace Six.Renlefen.Client
{
    /// <summary>
    /// Implements ISession; the finalizer routes to the same Deinit as Dispose, so the socket,
    /// timers and threads are torn down even if Dispose is never called.
    /// </summary>
    class Session : ISession, IDisposable
    {
        /// <summary>
        /// Minimum protocol version accepted in the server welcome, and also the version sent in
        /// the hello, formatted as three digits ("001").
        /// </summary>
        private const int PROTVER_APP_V2 = 1;
        /// <summary>
        /// Above this many entries in m_requests, resubscription after a reconnect is paced one
        /// request at a time instead of sent in one burst; the count includes every request, not
        /// only subscriptions.
        /// </summary>
        const int ASYNC_RESUBSCRIBE_THRESHOLD = 30;
        /// <summary>
        /// Seconds a deleted request stays in m_requests before ServiceTimer removes it and
        /// releases its id.
        /// </summary>
        const int RequestQuarantineTime = 30;
        /// <summary>
        /// Partially received multi-block messages, keyed by the message id from the block header,
        /// each holding a pooled buffer until its end-of-message block arrives.
        /// </summary>
        readonly Dictionary<int, Buffer> m_dataBuffers = new Dictionary<int, Buffer>();
        /// <summary>
        /// Raw bytes from each socket read; Analyze consumes all numBytes of it before the next
        /// read reuses the array.
        /// </summary>
        readonly byte[] m_receiveBuffer = new byte[1024 * 4];
        /// <summary>
        /// Holds the length bytes of the current block header and then its payload, filled byte by
        /// byte by the Analyze state machine.
        /// </summary>
        readonly byte[] m_parseBuffer = new byte[1024 * 4];
        readonly EncodingBuffer m_encBuf = new EncodingBuffer();
        /// <summary>
        /// Subscriptions waiting to be resent after a reconnect, drained one per server reply by
        /// checkReconnctRequests.
        /// </summary>
        readonly Queue<Request> m_resubscribeRequests = new Queue<Request>();
        /// <summary>
        /// Counts service-timer intervals in which data arrived; when it reaches 60 the buffer pool
        /// is cleared.
        /// </summary>
        int m_serviceCounter = 0;
        /// <summary>
        /// Current position of the Analyze parser; it persists across reads because one block can
        /// span several socket reads.
        /// </summary>
        TransportState m_state = TransportState.Header;
        byte m_flags = 0;
        /// <summary>
        /// Payload bytes still expected for the current block, counted down as data bytes arrive.
        /// </summary>
        int m_len = 0;
        int m_lenBytes = 0;
        /// <summary>
        /// m_hpos indexes the length bytes collected so far; m_rpos indexes the payload bytes
        /// collected so far.
        /// </summary>
        int m_hpos = 0;
        int m_rpos = 0;
        ServerCommand m_message_type = 0;
		int m_msg_id = 0;
		/// <summary>
		/// Base in milliseconds added to timestamp fields of live updates; it is set by a Reset
		/// message.
		/// </summary>
		long m_reference_time = 0;
        readonly BufferPool m_bufferPool = new BufferPool();
        readonly Dictionary<int, Request> m_requests = new Dictionary<int, Request>();
        readonly Stopwatch m_timeout = new Stopwatch();
        readonly EncodingId m_messageIds;
		bool m_IsDisposed = false;
		/// <summary>
		/// Running sum and count of update message lengths since the last connect attempt, used by
		/// AverageMessageSize.
		/// </summary>
		long m_avgMessageSizeTotal = 0;
		long m_avgMessageSizeCount = 0;
        readonly object m_clientLock = new object();
		List<RenlefenServerSettings> m_servers;
		ProxySettings m_proxy;
		/// <summary>
		/// A value of TimeSpan.MinValue disables automatic reconnect in Disconnected.
		/// </summary>
		TimeSpan m_reconnectInterval = TimeSpan.FromSeconds (10);
		readonly string m_appName;
		readonly string m_apiName;
		/// <summary>
		/// Maximum quiet time before ServiceTimer reports an inactivity timeout and drops the
		/// connection.
		/// </summary>
		TimeSpan m_inactivityTimeout = TimeSpan.FromSeconds (20);
        /// <summary>
        /// Age after which an unanswered command in m_outStandingrequests is failed with a timeout
        /// error.
        /// </summary>
        TimeSpan m_requestTimeout = TimeSpan.FromSeconds(10);
        readonly object m_serviceTimerLock = new object();
		FieldSets m_fieldSets;
		TcpClient m_tcpClient;
		Stream m_readStream;
		Stream m_writeStream;
		int m_server = 0;
		ReconnectStrategy m_reconnectStartegy;
		ILoginStrategy m_loginStrategy;
        /// <summary>
        /// One-shot timer that calls Reconnect; it is disposed and replaced on every Disconnected
        /// call.
        /// </summary>
        Timer m_reconnectTimer = null;
		/// <summary>
		/// Counters of records and fields parsed from updates and full tables, exposed as
		/// NumUpdates and NumFieldUpdates.
		/// </summary>
		long m_numUpdates;
		long m_numFieldUpdates;
		/// <summary>
		/// Incremented by Analyze on each read and swapped to zero by ServiceTimer; a zero swap
		/// means no data arrived during the last interval.
		/// </summary>
		int m_tmoCount = 0;
        Timer m_serviceTimer = null;
        Thread m_readThread;
		Thread m_aggregateThread = null;
		/// <summary>
		/// Sleep between aggregate flushes in milliseconds, recalculated by CheckMinTime and capped
		/// at 1000.
		/// </summary>
		int m_aggSleep = 1000;
		/// <summary>
		/// Pending throttled field changes per request and record id, flushed by AggregateThread.
		/// </summary>
		readonly Dictionary<Request, Dictionary<UInt64, AggregateInstrument>> m_agg = new Dictionary<Request, Dictionary<UInt64, AggregateInstrument>> ();
        /// <summary>
        /// Login expiry, read from the login response when the server includes it.
        /// </summary>
        DateTime m_expiryTime = DateTime.MaxValue;
        TimeSpan m_connectTimeout = TimeSpan.FromSeconds(10);
		long m_totalBytesRead = 0;
        /// <summary>
        /// Bytes received during each of the last three service-timer seconds, oldest first.
        /// </summary>
        readonly int[] m_avgBps = new int[3];
        long m_prevTotalBytesRead = 0;
        LoginType m_loginType = LoginType.Unknown;
        /// <summary>
        /// Commands sent but not yet answered, each with its send time, checked for request
        /// timeouts.
        /// </summary>
        readonly List<RequestTMOItem> m_outStandingrequests;
        /// <summary>
        /// Set after the first successful login and not cleared anywhere in this class, so
        /// Reconnect knows to log in again; unlike m_isLoggedIn, which Close resets.
        /// </summary>
        bool m_loggedIn;
        /// <summary>
        /// Cached local UTC offset in ticks; long.MinValue means it has not been computed yet.
        /// </summary>
        long m_utcDiff = long.MinValue;

		ISessionEventListener m_eventHandler;

		// ISession
		public BufferPool BufferPool { get { return m_bufferPool; } }
		internal Client Client { get { return m_client; } }
		public bool IsDisposed { get { return m_IsDisposed; } }

		readonly Client m_client;

        /// <summary>
        /// Creates both wait events unsignalled, so Connect and Login block until the read thread
        /// reports a result. It also builds the application and API names that are sent with every
        /// login.
        /// </summary>
        internal Session(Client client)
        {
            m_numConnects = 0;
            m_isConnected = false;
            m_lastError = new ErrorItem(Error.NoError, "");
            m_connectDoneEvent = new ManualResetEvent(false);
            m_isLoggedIn = false;
            m_loggedInDoneEvent = new ManualResetEvent(false);
            m_IsDisposed = false;

            m_client = client;
            m_messageIds = new EncodingId(m_client);
            m_loginType = LoginType.Unknown;

            m_outStandingrequests = new List<RequestTMOItem>(10);

            string smVersion = "";
            using (Process currentProcess = Process.GetCurrentProcess())
            {
                try
                {
                    m_appName = currentProcess.MainModule.ModuleName;
                    smVersion = currentProcess.MainModule.FileVersionInfo.FileVersion;
                }
                catch (Exception)
                {
                    m_appName = currentProcess.MainModule.ModuleName;
                }
            }
            // Strips a trailing .exe regardless of case and appends the file version, so Foo.EXE
            // with version v becomes "Foo v"; if the version lookup failed, the name ends with a
            // single space.
            if (m_appName.ToLower().EndsWith(".exe"))
            {
                m_appName = m_appName.Substring (0, m_appName.Length - 4);
            }
            m_appName = m_appName + " " + smVersion;

            // The API name is "dotnetapi" plus _l on Unix or _w elsewhere, followed by a space and
            // the library file version when it can be read.
            m_apiName = "dotnetapi";
            string libVersion = null;
            if (System.Environment.OSVersion.Platform == PlatformID.Unix)
                m_apiName += "_l";
            else
                m_apiName += "_w";

            try
            {
                // Failure to read the assembly version is ignored; the API name then carries no
                // version.
                if (this.GetType().Assembly != null && this.GetType().Assembly.Location != null)
                {
                    libVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(this.GetType().Assembly.Location).FileVersion;
                }
            }
            catch (Exception)
            {
            }
            if (libVersion != null)
                m_apiName += " " + libVersion;
        }
		internal FieldSets fieldSets { get { return m_fieldSets; } }

        #region ISession
        /// <summary>
        /// Averages the three one-second byte counts and converts the result to bits. For example,
        /// counts 1000, 2000 and 3000 give (6000 × 8) / 3 = 16000.
        /// </summary>
        public int Bps
        {
            get
            {
                int bps = 0;
                foreach (int bp in m_avgBps)
                {
                    bps += bp;
                }
                return (bps * 8) / m_avgBps.Length;
            }
        }

		internal int NumRequests { get { return m_requests.Count; } }
		internal EncodingId MessagesIds { get { return m_messageIds; } }

		public long NumUpdates {
			get { return m_numUpdates; }
		}
		public long NumFieldUpdates {
			get { return m_numFieldUpdates; }
		}
		public TimeSpan InactivityTimeout {
			get { return m_inactivityTimeout; }
			set { m_inactivityTimeout = value; }
		}
		public TimeSpan RequestTimeout {
            get { return m_requestTimeout; }
            set { m_requestTimeout = value; }
		}
		public TimeSpan ConnectTimeout {
			get { return m_connectTimeout; }
			set { m_connectTimeout = value; }
		}
		/// <summary>
		/// Mean size of update messages since the last connect attempt; returns 0 before any
		/// update, which avoids dividing by zero.
		/// </summary>
		public int AverageMessageSize {
			get { if (m_avgMessageSizeCount == 0)
					return 0;
				else
					return (int) (m_avgMessageSizeTotal / m_avgMessageSizeCount);
			}
		}
		long m_numConnects;
		bool m_reconnecting;
		bool m_isConnected;
		readonly ErrorItem m_lastError;

		public bool IsConnected { get { return m_isConnected; } }
		public bool IsReconnecting { get { return m_reconnecting; } }
        readonly ManualResetEvent m_connectDoneEvent;
		bool m_isLoggedIn;
        readonly ManualResetEvent m_loggedInDoneEvent;
		/// <summary>
		/// Polls the login-done event without blocking; IsLoggedIn reports this event rather than
		/// m_isLoggedIn.
		/// </summary>
		private bool testIsLoggedInEvent()
		{
			return m_loggedInDoneEvent.WaitOne (0);
		}
		public bool IsLoggedIn { 
			get {
				return testIsLoggedInEvent (); } }

        public LoginType LoginType { get { return m_loginType; } }
		
        public long TotalBytesReceived { get { return m_totalBytesRead; } }
		bool m_closing;

		/// <summary>
		/// Performs a login to a server.
		/// </summary>
		/// <exception cref="Six.Renlefen.Client.RenlefenExceptionServerVersionNotSupported">Throws an exception if the server is unsupported</exception>
		/// <exception cref="Six.Renlefen.Client.RenlefenExceptionConnect">Throws an exception if the client can't connect</exception>
		/// <exception cref="Six.Renlefen.Client.RenlefenExceptionTimeout">Throws an exception if the server doesn't respond within a certain time</exception>
		/// <exception cref="Six.Renlefen.Client.RenlefenExceptionNotLoggedIn">Throws an exception if the client can't log in</exception>
		/// <exception cref="Six.Renlefen.Client.RenlefenExceptionGeneral">Throws an exception if the call is made from within an event method</exception>
		/// <returns>Nothing</returns>
		/// <param name="loginStrategy">Logincredentials.</param> 
        public void Login(ILoginStrategy loginStrategy)
        {
			// Make sure the login call is not made from within an event
			if (m_readThread != null &&
			    Thread.CurrentThread.ManagedThreadId == m_readThread.ManagedThreadId)
				throw new RenlefenExceptionGeneral ("Not allowed from within events");
			if (m_client.IsDebugLoggingEnabled)
				m_client.Log (LogLevel.Debug, "Command - Login begin");
            m_loginStrategy = loginStrategy;
            this.InternalLogin();
			// Blocks until the read thread signals a login result or the strategy's BlockTimeout
			// elapses. The event is also signalled by a login error, which is why m_isLoggedIn is
			// checked afterwards.
			bool res = m_loggedInDoneEvent.WaitOne (m_loginStrategy.BlockTimeout);
			if (!res)
				throw new RenlefenExceptionNotLoggedIn ("Timeout at login");
			if (!m_isLoggedIn)
				throw new RenlefenExceptionNotLoggedIn ("Not logged in");

			if (m_client.IsDebugLoggingEnabled)
				m_client.Log (LogLevel.Debug, "Command - Login end");
        }

		/// <summary>
		/// Performs an asynchronous login to a server.
		/// </summary>
		/// <exception cref="Six.Renlefen.Client.RenlefenExceptionServerVersionNotSupported">Throws an exception if the server is unsupported</exception>
		/// <exception cref="Six.Renlefen.Client.RenlefenExceptionConnect">Throws an exception if the client can't connect</exception>
		/// <exception cref="Six.Renlefen.Client.RenlefenExceptionTimeout">Throws an exception if the server doesn't respond within a certain time</exception>
		/// <returns>Nothing</returns>
		/// <param name="loginStrategy">Logincredentials.</param> 
        public void LoginAsync(ILoginStrategy loginStrategy)
        {
			if (m_client.IsDebugLoggingEnabled)
				m_client.Log (LogLevel.Debug, "Command - LoginAsync begin");
            // Stores the strategy for later re-logins by Reconnect and returns without waiting;
            // the outcome arrives through the session event listener.
            m_loginStrategy = loginStrategy;
            InternalLogin();
			if (m_client.IsDebugLoggingEnabled)
				m_client.Log (LogLevel.Debug, "Command - LoginAsync end");
        }

		/// <summary>
		/// Consumes m_lastError: the stored error is cleared before the matching exception is
		/// thrown. NoError or any unmapped value returns normally, leaving the caller to throw its
		/// own generic exception.
		/// </summary>
		private void lastErrorToException()
		{
			Error err = m_lastError.Error;
			String msg = m_lastError.ErrorMsg;
			m_lastError.Error = Error.NoError;
			m_lastError.ErrorMsg = "";
			switch (err) {
			case Error.General:
				throw new RenlefenExceptionGeneral(msg);
			case Error.InvalidParameter:
				throw new RenlefenExceptionInvalidParameter(msg);
			case Error.Connect:
				throw new RenlefenExceptionConnect(msg);
			case Error.Proxy:
				throw new RenlefenExceptionProxy(msg);
			case Error.NotLoggedIn:
				throw new RenlefenExceptionNotLoggedIn(msg);
			case Error.Disconnected:
				throw new RenlefenExceptionDisconnected(msg);
			case Error.Timeout:
				throw new RenlefenExceptionTimeout(msg);
			case Error.ServerVersionNotSupported:
				throw new RenlefenExceptionServerVersionNotSupported(msg);
			}
		}

        /// <summary>
        /// Connects to a server
        /// </summary>
        /// <exception cref="Six.Renlefen.Client.RenlefenExceptionServerVersionNotSupported">Throws an exception if the server is unsupported</exception>
        /// <exception cref="Six.Renlefen.Client.RenlefenExceptionConnect">Throws an exception if the client can't connect</exception>
        /// <exception cref="Six.Renlefen.Client.RenlefenExceptionTimeout">Throws an exception if the server doesn't respond within a certain time</exception>
        /// <exception cref="Six.Renlefen.Client.RenlefenExceptionGeneral">Throws an exception if the call is used from within an event method</exception>
        /// <returns>Nothing</returns>
        public void Connect()
		{
			// Make sure the connect call is not made from within an event
			if (m_readThread != null &&
			    Thread.CurrentThread.ManagedThreadId == m_readThread.ManagedThreadId)
				throw new RenlefenExceptionGeneral ("Not allowed from within events");
			// Every explicit connect starts from the first configured server; Reconnect rotates
			// through the list from there.
			m_server = 0;

			try {
				Connect (false);
			} catch (Exception ex) {
				throw new RenlefenExceptionConnect (String.Format ("Execption at Connect: {0}", ex.Message));
			}
			// The welcome that ends this wait is parsed on the read thread, which is why that
			// thread may not call Connect. A DNS failure, connect error, timeout watch or Close
			// also signals the event, so m_isConnected is what tells success from failure.
			bool res = m_connectDoneEvent.WaitOne (m_connectTimeout);
			if (!res) {
				throw new RenlefenExceptionConnect ("Timeout at Connect");
			}
			// A failed connect first throws the specific exception recorded in m_lastError, such
			// as an unsupported server version. The generic connect exception is reached only when
			// no error was recorded.
			if (!m_isConnected) {
				lastErrorToException();
				throw new RenlefenExceptionConnect("Failed to connect");
			}
		}

		/// <summary>
		/// Asynchronously connects to a server
		/// </summary>
		/// <exception cref="Six.Renlefen.Client.RenlefenExceptionServerVersionNotSupported">Throws an exception if the server is unsupported</exception>
		/// <exception cref="Six.Renlefen.Client.RenlefenExceptionConnect">Throws an exception if the client can't connect</exception>
		/// <exception cref="Six.Renlefen.Client.RenlefenExceptionTimeout">Throws an exception if the server doesn't respond within a certain time</exception>
		/// <exception cref="Six.Renlefen.Client.RenlefenExceptionGeneral">Throws an exception if the call is used from within an event method</exception>
		/// <returns>Nothing</returns>
		public void ConnectAsync()
		{
			// Starts the same asynchronous chain as Connect without waiting; results arrive via
			// OnConnected or OnError on the event listener.
			m_server = 0;

			try {
				Connect (false);
			} catch (Exception ex) {
				throw new RenlefenExceptionConnect (String.Format ("Execption at ConnectAsync: {0}", ex.Message));
			}
		}


        /// <summary>
        /// Creates a new request.
        /// </summary>
        /// <exception cref="Six.Renlefen.Client.RenlefenExceptionNotLoggedIn">Throws an exception if the client is not logged in</exception>
        /// <returns>Request</returns>
        /// <param name="subscribe"></param>
		public IRequest CreateRequest(String prl, AcceptFormat format, bool subscribe, IRequestEventListener eventHandler)
		{
			// Requests can only be created while logged in. Each request registers under its own
			// id so that responses parsed on the read thread can find it.
			if (!m_isLoggedIn)
				throw new RenlefenExceptionNotLoggedIn ("Session not logged in");

            Request request = new Request(this, prl, format, subscribe, 0, eventHandler);

	
            // CheckMinTime runs on each registration, so a request with a short
            // MinTimeBetweenUpdates shortens the aggregate thread's sleep.
            lock (m_requests)
			{
				m_requests[request.Id] = request;
				CheckMinTime ();
			}
			return request;
		}

        public ISnapshotRequester CreateSnapshotRequester()
        {
            return new SnapshotRequester(this);
        }
        #endregion

        #region Outstanding requests
        /// <summary>
        /// Looks up the entry by reference. When nothing matches, found stays null and
        /// List.Remove(null) leaves the list unchanged, so replies for requests that already timed
        /// out change nothing here.
        /// </summary>
        private void RemoveRequestFromOutstanding(Request request)
        {
            lock (m_outStandingrequests)
            {
                RequestTMOItem found = null;
                foreach (RequestTMOItem item in m_outStandingrequests)
                {
                    if (object.ReferenceEquals(item.request, request))
                    {
                        found = item;
                        break;
                    }
                }
                m_outStandingrequests.Remove(found);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread so the request's error callback executes outside the
        /// m_outStandingrequests lock. Setting IsError makes ProcessGetResponse ignore a late
        /// reply.
        /// </summary>
        private void InternalOnErrorDueToTMO(object param)
        {
            try
            {
                Request request = (Request)param;
                request.IsError = true;
                request.OnError(Error.Timeout, "Timeout");
            }
            catch (Exception ex)
            {
                m_client.Log(LogLevel.Error, string.Empty, ex);
            }
        }

        /// <summary>
        /// Called each second by ServiceTimer. Expired entries are gathered first and removed after
        /// the loop, because a List cannot be modified while it is being enumerated.
        /// </summary>
        private void CheckTmoOnOutstandingRequests()
        {
            lock (m_outStandingrequests)
            {
                List<RequestTMOItem> timedOut = new List<RequestTMOItem>(10);
                foreach (RequestTMOItem item in m_outStandingrequests)
                {
                    // For example, with a 10 s request timeout, a command sent 10.5 s ago expires
                    // and one sent 9 s ago stays.
                    if ((DateTime.Now - item.timestamp).TotalMilliseconds > m_requestTimeout.TotalMilliseconds)
                    {
                        if (item.request.IsSubscription)
                            item.request.IsSubScribed = true;
                        ThreadPool.QueueUserWorkItem(InternalOnErrorDueToTMO, item.request);
                        timedOut.Add(item);
                    }
                }
                foreach (RequestTMOItem item in timedOut)
                {
                    m_outStandingrequests.Remove(item);
                }
                timedOut.Clear();
            }
        }
        #endregion
     
        #region Init
        /// <summary>
        /// Must run before any connect. Servers are tried round-robin by index, and a null or empty
        /// list is rejected here so that later m_servers[m_server] lookups have at least one entry.
        /// </summary>
        internal void Init(List<RenlefenServerSettings> servers, ReconnectStrategy reconnectStartegy, TimeSpan reconnectInterval, ProxySettings proxy, ISessionEventListener eventHandler)
		{
			if (servers == null || servers.Count < 1)
			{
				throw new RenlefenExceptionInvalidParameter("No server specified");
			}

			m_servers = servers;
			m_server = 0;
			m_proxy = proxy;
			m_reconnectStartegy = reconnectStartegy;
			m_reconnectInterval = reconnectInterval;

			m_eventHandler = eventHandler;
		}

		/// <summary>
		/// Marks the session logged in with empty field sets and optionally registers a placeholder
		/// request, so commands can be executed without a server.
		/// </summary>
		internal void InitForUnitTest(bool IsLoginTest)
		{
			// Patch up so that it's possible to call executecommand for u.tests
			m_isLoggedIn = true;
			m_fieldSets = new FieldSets();
			if (IsLoginTest)
			{
				Request request = new Request(this, null, AcceptFormat.Table, false, 0, null);

				lock (m_requests)
				{
					m_requests[request.Id] = request;
				}
			}
        }

		/// <summary>
		/// Tears down the socket side of the session. The work under the m_tcpClient check runs
		/// only while a client exists, so a second call after teardown only stops the service
		/// timer.
		/// </summary>
		private void Close(bool fromReadThread, bool unexpected)
        {
            // Set first so that ServiceTimer, ExecuteCommand and the read thread's error paths
            // treat the session as closing and stop acting on it.
            m_closing = true;
            if (m_serviceTimer != null)
            {
                m_serviceTimer.Dispose();
                m_serviceTimer = null;
            }

			if (m_tcpClient != null)
			{
				if (m_client.IsDebugLoggingEnabled)
					m_client.Log(LogLevel.Debug, String.Format ("Close - Releasing {0} data buffers", m_dataBuffers.Count));
                // Pooled buffers for half-received messages are returned, because their remaining
                // blocks will not arrive on this socket.
                foreach (KeyValuePair<int, Buffer> pair in m_dataBuffers)
				{
                    m_bufferPool.Release(pair.Value);
				}
				m_dataBuffers.Clear();

				// Wakes any thread waiting in Connect, Reconnect or the connect watch. Those
				// callers still check m_isConnected, so this counts as a failed attempt unless the
				// welcome had already arrived.
				m_connectDoneEvent.Set ();
				m_isLoggedIn = false;

				try
				{
                    // After Dispose, or when resubscription is disabled, every request is
                    // destroyed. Otherwise only login and get requests are dropped, and
                    // subscriptions are kept for Reconnect to resend.
                    if (m_IsDisposed || m_reconnectStartegy == ReconnectStrategy.ReconnectNoResubscribe)
                    {
                        // Destroy all requests
                        DestroyAllRequests();
                    }
                    else
                    {
                        // Remove login and get requests, keep subscriptions
                        List<int> destroy = new List<int> ();
                        lock (m_requests)
                        {
                            foreach (KeyValuePair<int, Request> kvp in m_requests)
                            {
                                if (kvp.Value.Cmd == Request.CmdType.Login)
                                    destroy.Add(kvp.Key);
								if (kvp.Value.Cmd == Request.CmdType.Get)
								{
                                    kvp.Value.DisconnectFromSession();
									destroy.Add(kvp.Key);
								}
                            }
                            foreach (int i in destroy)
                            {
                                m_requests.Remove (i);
                            }
                        }
                    }

                    // OnDisconnected fires only if the welcome had made the session connected, so
                    // a failed connect attempt does not raise it.
                    if (m_eventHandler != null && m_isConnected)
						m_eventHandler.OnDisconnected(this, unexpected);
				}
				catch
				{
				}
				m_isConnected = false;

                try
				{
					m_tcpClient.Close();
					// When Close runs on the read thread itself, that thread is not aborted; it
					// returns from ReadThread on its own after Disconnected.
					if (!fromReadThread && m_readThread != null)
					{
						try
						{
							m_readThread.Abort();
						}
						catch
						{}

						m_readThread = null;
					}
				}
				catch
				{}

				m_tcpClient = null;

				// The aggregate thread is stopped and its field cleared, so StartAggThread creates
				// a fresh one for the next connection.
				if (m_aggregateThread != null)
				{
					try
					{
						m_aggregateThread.Abort();
					}
					catch
					{}

					m_aggregateThread = null;
				}
			}
        }

		/// <summary>
		/// Central teardown path for errors, timeouts and explicit disconnects. It cancels any
		/// pending reconnect, closes the connection and, if reconnectFlag is set, schedules a new
		/// attempt.
		/// </summary>
		private void Disconnected(bool reconnectFlag, bool fromReadThread, bool unexpected)
        {
            if (m_reconnectTimer != null)
            {
                m_reconnectTimer.Dispose();
                m_reconnectTimer = null;
            }
			Close(fromReadThread, unexpected);

			if ( reconnectFlag && m_reconnectInterval != TimeSpan.MinValue)
			{
				// Due after m_reconnectInterval with a zero period, so the timer fires Reconnect
				// exactly once.
				m_reconnectTimer = new Timer(Reconnect, null, m_reconnectInterval, TimeSpan.FromSeconds(0));
            }
        }
        /// <summary>
        /// Runs on a timer thread. It clears per-connection state, moves to the next server,
        /// reconnects, and logs in again only if a login had succeeded before.
        /// </summary>
        private void Reconnect (object p)
        {
            if (m_client.IsDebugLoggingEnabled)
                m_client.Log(LogLevel.Debug, "Session.Reconnect");

			// Requests are reset and the aggregate and field-set caches cleared, so nothing parsed
			// on the old connection is reused on the new one.
			lock (m_requests)
			{
				foreach (Request r in m_requests.Values)
				{
					r.Reset();
				}
			}
			// Clear agg
			lock (m_agg)
			{
				m_agg.Clear();
			}
			if (m_fieldSets != null)
				m_fieldSets.Clear();
			// Round-robin over the server list: with three servers, index 2 becomes 3 and wraps to
			// 0.
			m_server++;
			if (m_server >= m_servers.Count)
				m_server = 0;

            try
            {
                // Captured before connecting; m_loggedIn is true once any login on this session
                // has succeeded.
                bool loggedin = m_loggedIn;
                Connect(true);
                bool isSignaled = m_connectDoneEvent.WaitOne(m_connectTimeout, false);
                if (!isSignaled)
                {
                    if (m_client.IsDebugLoggingEnabled)
                        m_client.Log(LogLevel.Debug, "Session.Reconnect: timeout at tcp/ip connect");
                    return;
                }
                if (!m_isConnected)
                {
                    if (m_client.IsDebugLoggingEnabled)
                        m_client.Log(LogLevel.Debug, "Session.Reconnect: failed to connect");
                    return;
                }
                
                
                // Skipped for a session that never logged in, so a reconnect after a failed first
                // login only restores the connection.
                if (loggedin)
                {
                    this.InternalLogin();
                    isSignaled = m_loggedInDoneEvent.WaitOne(m_loginStrategy.BlockTimeout);
                    if (!isSignaled && m_client.IsDebugLoggingEnabled)
                    {
                        m_client.Log(LogLevel.Debug, "Session.Reconnect: timeout at login");
                    }
                    if (!m_isLoggedIn)
                    {
                        if (m_client.IsDebugLoggingEnabled)
                            m_client.Log(LogLevel.Debug, "Session.Reconnect: Failed to login");
                        return;
                    }

                    // The queue is rebuilt under its own lock. Subscribe and error responses on
                    // the read thread call checkReconnctRequests, which takes the same lock.
                    lock (m_resubscribeRequests)
                    {
                        m_resubscribeRequests.Clear();
                        if (m_reconnectStartegy == ReconnectStrategy.ReconnectResubscribe)
                        {
                            if (m_client.IsDebugLoggingEnabled)
                                m_client.Log(LogLevel.Debug, "Session.Reconnect: OK. Resubscribing");
                            lock (m_requests)
                            foreach (KeyValuePair<int, Request> kvp in m_requests)
                            {
                                if (kvp.Value.IsDisposed)
                                    continue;
                                if (kvp.Value.Cmd == Request.CmdType.Subscribe)
                                {
                                    // For example, with 12 entries in m_requests every
                                    // subscription is executed at once. With 40 entries,
                                    // subscriptions not in error are queued and sent one per
                                    // subscribe response or error.
                                    if (m_requests.Count < ASYNC_RESUBSCRIBE_THRESHOLD)
                                    {
                                        // Protocol can handle all in one burst
                                        kvp.Value.Execute();
                                    }
                                    else if (!kvp.Value.IsError)
                                    {
                                        // Add request to queue for later execution
                                        m_resubscribeRequests.Enqueue(kvp.Value);
                                    }
                                }
                            }
						}
						else
						{
                            if (m_client.IsDebugLoggingEnabled)
                                m_client.Log(LogLevel.Debug, "Session.Reconnect: OK. No resubscribing");
                        }
                    }
				}
				// Recomputes the aggregate sleep and sends the first queued resubscription; the
				// remaining ones follow from the server's responses.
				CheckMinTime ();
				checkReconnctRequests ();
            }
            catch (Exception ex)
            {
                // Any failure schedules another attempt through Disconnected, and the next
                // Reconnect moves on to the following server.
                m_client.Log(LogLevel.Error, "Session.Reconnect failure.", ex);
                Disconnected(true, false, true);
            }
        }
		/// <summary>
		/// Sends at most one queued resubscription per call. It is called after each subscribe
		/// response and each error response, so the queue drains by one request per server reply.
		/// </summary>
		private void checkReconnctRequests()
		{
			lock (m_resubscribeRequests)
			{ 
				if (m_resubscribeRequests.Count > 0)
				{
					Request r = m_resubscribeRequests.Dequeue();
					m_client.Log (LogLevel.Info, "Resubscribing to {0}, {1} left", r.Prl, m_resubscribeRequests.Count);
					r.Execute ();
				}
			}
		}
		/// <summary>
		/// Handle of the pending DNS lookup, plus the resolved addresses and the address chosen for
		/// the current connect.
		/// </summary>
		private IAsyncResult m_dnsAr = null;
		IPAddress m_addressUsed = null;
		IPAddress[] m_dnsAddresses = null;

        /// <summary>
        /// Completion of BeginConnect: on success it moves to ConnectStep2. A failed IPv6 attempt
        /// with several resolved addresses is retried once over IPv4 before the error is reported.
        /// </summary>
        private void asyncConnectCallback(IAsyncResult ar)
        {
            if (m_client.IsDebugLoggingEnabled)
                m_client.Log(LogLevel.Debug, "Session.asyncConnectCallback proxy=" + (m_proxy != null));
            try
            {
                if (m_tcpClient != null)
				{
					try
					{
                    m_tcpClient.EndConnect(ar);
					ConnectStep2();
					}
					catch(Exception)
					{
						// Connect using IP V4 ?
						if (m_addressUsed.AddressFamily == AddressFamily.InterNetworkV6 &&
						    m_dnsAddresses.Length != 1)
						{
							// Only do this once
							m_addressUsed = null;
							// The loop keeps the last IPv4 address listed. Because that replaces
							// the IPv6 address, a second failure no longer meets the IPv6
							// condition and is rethrown.
							foreach (IPAddress ip in m_dnsAddresses)
							{
								if (ip.AddressFamily == AddressFamily.InterNetwork)
								{
									m_addressUsed = ip;
								}
							}
							if (m_addressUsed == null)
								throw;
							// The failed client is closed, and DoConnect creates a new one for the
							// IPv4 family with a fresh connect timeout watch.
							m_tcpClient.Close();
							DoConnect();
						}
						else
							throw;
					}
				}
			}
			catch(ArgumentNullException ex)
			{
				// Each typed catch records a connect error for lastErrorToException, notifies the
				// listener and schedules a reconnect; the final catch-all only logs and
				// reconnects.
				m_client.Log(LogLevel.Error, "Session.asyncConnectCallback proxy=" + (m_proxy != null), ex);
				if (m_eventHandler != null)
					m_eventHandler.OnError(this, m_servers[m_server], Error.Connect, ex.Message);
				m_lastError.Error = Error.Connect;
				m_lastError.ErrorMsg = ex.Message;
				Disconnected(true, false, true);
			}
			catch(ArgumentException ex)
			{
				m_client.Log(LogLevel.Error, "Session.asyncConnectCallback proxy=" + (m_proxy != null), ex);
				if (m_eventHandler != null)
					m_eventHandler.OnError(this, m_servers[m_server], Error.Connect, ex.Message);
				m_lastError.Error = Error.Connect;
				m_lastError.ErrorMsg = ex.Message;
				Disconnected(true, false, true);
			}
			catch(InvalidOperationException ex)
			{
				m_client.Log(LogLevel.Debug, "Session.asyncConnectCallback proxy=" + (m_proxy != null), ex);
				if (m_eventHandler != null)
					m_eventHandler.OnError(this, m_servers[m_server], Error.Connect, ex.Message);
				m_lastError.Error = Error.Connect;
				m_lastError.ErrorMsg = ex.Message;
				Disconnected(true, false, true);
			}
			catch(SocketException ex)
			{
				m_client.Log(LogLevel.Error, "Session.asyncConnectCallback proxy=" + (m_proxy != null), ex);
				if (m_eventHandler != null)
					m_eventHandler.OnError(this, m_servers[m_server], Error.Connect, ex.Message);
				m_lastError.Error = Error.Connect;
				m_lastError.ErrorMsg = ex.Message;
				Disconnected(true, false, true);
			}
			catch (Exception ex)
			{
				m_client.Log(LogLevel.Error, "Session.asyncConnectCallback proxy=" + (m_proxy != null), ex);
				Disconnected(true, false, true);
			}
        }

		/// <summary>
		/// Runs on the thread pool for each connect attempt. If neither the welcome nor a failure
		/// signals the event within m_connectTimeout, a timeout is recorded and the connection
		/// dropped with a reconnect scheduled.
		/// </summary>
		private void connectTimeOutWatch(object x)
		{
			try
			{
				bool isSignaled = m_connectDoneEvent.WaitOne (m_connectTimeout);

				if (!isSignaled)
				{
		            if (m_client.IsDebugLoggingEnabled)
		                m_client.Log(LogLevel.Debug, "Session.connectTimeOutWatch");
					if (m_eventHandler != null)
						m_eventHandler.OnError(this, m_servers[m_server], Error.Connect, "Timeout on connect");
					m_lastError.Error = Error.Timeout;
					m_lastError.ErrorMsg = "Timeout on connect";
					Disconnected(true, false, true);
				}
			}
			catch (Exception ex)
			{
				m_client.Log (LogLevel.Error, string.Empty, ex);
			}
		}
		/// <summary>
		/// Begins a connect attempt; reconnect is true only when called from Reconnect, and it
		/// shapes the flag passed to OnConnecting and OnConnected.
		/// </summary>
		private void Connect(bool reconnect)
		{
			if (m_client.IsDebugLoggingEnabled)
				m_client.Log(LogLevel.Debug, "Session.connect reconnect=" + reconnect + " proxy=" + (m_proxy != null));
            // An existing TcpClient means an attempt or connection is still active; Close must
            // clear it before a new attempt may start.
            if (m_tcpClient != null)
            {
				m_client.Log (LogLevel.Error, "Already connected");
                throw new RenlefenExceptionConnect("Already connected");
            }
			// Per-attempt state is reset so that earlier results cannot satisfy the waits: the
			// error, the connected flag, both events and the message-size average.
			m_lastError.Error = Error.NoError;
            m_isConnected = false;
            m_connectDoneEvent.Reset();
			m_loggedInDoneEvent.Reset();
            m_reconnecting = reconnect;
			m_avgMessageSizeTotal = 0;
			m_avgMessageSizeCount = 0;

			// OnConnecting reports a reconnect only if an earlier connect on this session reached
			// the welcome; Disconnect resets that count. The DNS lookup then starts
			// asynchronously.
			if (m_eventHandler != null)
				m_eventHandler.OnConnecting(this, m_servers[m_server], m_numConnects > 0 && m_reconnecting);

			// Start connecting
			m_dnsAr = Dns.BeginGetHostAddresses (m_servers [m_server].Address, DnsCallback, null);

        }
        /// <summary>
        /// Completes the DNS lookup on a thread-pool thread. A failed or empty lookup signals the
        /// connect event at once, so a waiting Connect returns with m_isConnected false and the
        /// recorded error.
        /// </summary>
        private void DnsCallback(IAsyncResult ar)
        {
            try
            {
                // Resolve address
                m_dnsAddresses = Dns.EndGetHostAddresses(ar);
                if (m_dnsAddresses == null || m_dnsAddresses.Length == 0)
                {
                    throw new RenlefenExceptionConnect("Dns lookup failed"); ;
                }
                m_addressUsed = null;

                // Prefer IP V6 if available
                foreach (IPAddress ip in m_dnsAddresses)
                {
                    // The last IPv6 address in the list wins; if there is none, the first address
                    // of any family is used.
                    if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        m_addressUsed = ip;
                    }
                }
                if (m_addressUsed == null)
                    // else take First
                    m_addressUsed = m_dnsAddresses[0];
			}
			catch (Exception e)
			{
				m_lastError.Error = Error.Connect;
				m_lastError.ErrorMsg = e.Message;
				m_connectDoneEvent.Set ();
				if (m_eventHandler != null)
					m_eventHandler.OnError (this, m_servers [m_server], Error.Connect, e.Message);
				return;
			}
			// Reached only after an address was chosen; exceptions from DoConnect propagate out of
			// this callback.
			DoConnect();
		}
		/// <summary>
		/// Opens a TcpClient for the chosen address family and starts an asynchronous connect,
		/// either to the server or, when configured, to the proxy, which ConnectStep2 then asks to
		/// reach the server.
		/// </summary>
		private void DoConnect()
        {
            m_tcpClient = new TcpClient(m_addressUsed.AddressFamily);
            try
            {
				// The timeout watch is queued before BeginConnect, so even a connect that never
				// completes ends in Disconnected.
				ThreadPool.QueueUserWorkItem(connectTimeOutWatch);
                if (m_proxy == null)
                    m_tcpClient.BeginConnect(m_addressUsed, m_servers[m_server].Port, asyncConnectCallback, null);
                else
                    m_tcpClient.BeginConnect(m_proxy.Address, m_proxy.Port, asyncConnectCallback, null);
            }
            catch (Exception e)
            {
                // On a synchronous failure the event is signalled and the client discarded, so a
                // later Connect does not hit the "Already connected" check.
                m_lastError.Error = Error.Connect;
                m_lastError.ErrorMsg = e.Message;
                m_connectDoneEvent.Set();
                if (m_tcpClient != null)
                {
                    m_tcpClient.Close();
                    m_tcpClient = null;
                }
				throw new RenlefenExceptionConnect (e.Message);
            }
        }

		/// <summary>
		/// Second half of connecting, run on the socket callback thread: the proxy handshake, the
		/// hello, a parser reset and the start of the read thread.
		/// </summary>
		private void ConnectStep2()
		{
			if (m_client.IsDebugLoggingEnabled)
				m_client.Log (LogLevel.Debug , "Session.connectStep2 proxy=" + (m_proxy != null));
			try
			{
				// The proxy handshake uses the raw stream synchronously and must finish before the
				// hello, since the proxy forwards bytes only after it has connected to the server.
				if (m_proxy != null)
					ProxyConnect(m_proxy, m_servers[m_server].Address, m_servers[m_server].Port, m_tcpClient);
			}
			catch (Exception ex)
			{
				m_client.Log (LogLevel.Error, "Session.connectStep2 proxy=" + (m_proxy != null) + " Exception at proxyConnect.", ex);
				if (m_eventHandler != null)
					m_eventHandler.OnError(this, m_servers[m_server], Error.Proxy, ex.Message);
				m_lastError.Error = Error.Proxy;
				m_lastError.ErrorMsg = ex.Message;
				Disconnected(true, false, true);
				return;
			}
			// Sets a 1 MiB socket receive buffer; the reads themselves use the 4 KiB
			// m_receiveBuffer.
			m_tcpClient.ReceiveBufferSize = 1024 * 1024;
			m_readStream = m_tcpClient.GetStream();
			m_writeStream = m_tcpClient.GetStream();
			// The hello is sent before the read thread starts; the server's Welcome reply is then
			// parsed by that thread.
			SendHello();

			// The parser, field sets, data-arrival counter and inactivity stopwatch are reset, so
			// nothing from a previous connection carries into this one.
			m_closing = false;
			m_state = TransportState.Header;
			m_fieldSets = new FieldSets();
			Interlocked.Exchange (ref m_tmoCount, 0);
			m_timeout.Reset ();
			m_timeout.Start ();
			m_readThread = new Thread(ReadThread);
			m_readThread.IsBackground = true;
			m_readThread.Name = "readThread";
			m_readThread.Start();
            // Close disposes the service timer and clears the field, so it is recreated here with
            // a one-second period for each new connection.
            if (m_serviceTimer == null)
            {
                if (m_client.IsDebugLoggingEnabled)
                    m_client.Log(LogLevel.Debug, "Session.ConnectStep2 Starting service timer");
                m_serviceTimer = new Timer(ServiceTimer, null, 1000, 1000);
            }
		}

		/// <summary>
		/// Queued by each login. If no login result signals the event within BlockTimeout, the
		/// connection is dropped and a reconnect scheduled.
		/// </summary>
		private void loginTimeOutWatch(object x)
		{
			try
			{
				bool isSignaled = m_loggedInDoneEvent.WaitOne (m_loginStrategy.BlockTimeout);

				if (!isSignaled)
				{
	                if (m_client.IsDebugLoggingEnabled)
	                    m_client.Log(LogLevel.Debug, "Session.LoginTimeOutWatch");
					if (m_eventHandler != null)
						m_eventHandler.OnError(this, m_servers[m_server], Error.Connect, "Timeout on login");
					Disconnected(true, false, true);
				}
			}
			catch (Exception ex)
			{
				m_client.Log (LogLevel.Error, ex, string.Empty);
			}
		}

        /// <summary>
        /// The hello payload is a fixed prefix, the protocol version as three digits, and the
        /// service name left-aligned and padded to 30 characters. For example, service "abc" adds
        /// "abc" and 27 spaces, and a null service yields 30 spaces.
        /// </summary>
        private void SendHello()
        {
            EncodingBuffer buf = new EncodingBuffer(1000);
			string str = String.Format ("SIXPV2{0}{1,-30}",
                                        PROTVER_APP_V2.ToString("000"),
										(m_servers[m_server].Service == null ? "" : m_servers[m_server].Service));
            buf.Add(Encoding.Default.GetBytes(str));
			// Built as a single block with -1 passed as the message id, as in the other
			// single-block commands here.
			buf.CreateHeader((int)ProtocolFlag.SINGLE, (int)ClientCommand.Hello, -1);
            SendBuffer(buf);
        }


        /// <summary>
        /// Registers a login request and sends it through ExecuteCommand, so it is subject to the
        /// request timeout; the reply is matched back by request id in ProcessLoginResponse.
        /// </summary>
        private void InternalLogin()
        {
            // Reset before the watch is queued, so a result from an earlier login cannot satisfy
            // this one.
            m_loggedInDoneEvent.Reset();
			// Set a timeout for login messages.
			ThreadPool.QueueUserWorkItem(loginTimeOutWatch);


            Request request = new Request(this, null, AcceptFormat.Table, false, 0 , null);

            lock (m_requests)
            {
                m_requests[request.Id] = request;
            }

			// Payload order: the request id, a protocol number of 1, four strings chosen by login
			// type, then the application and API names.
			EncodingBuffer buf = new EncodingBuffer(1000);
			buf.AddInt(request.Id);

			buf.AddUInt64(1);	// Protocol

            // Password types send the user name, the password as a SHA-1 hex string, the machine
            // name and an empty workstation id. Tickets put the ticket in the user slot and leave
            // the password slot empty.
            LoginCredentials creds = m_loginStrategy.Credentials;
            switch(creds.Type)
            {
			case LoginType.Standard:
			case LoginType.Password:
				buf.AddString(creds.UserName);
                buf.AddString(SHA1_HashString(creds.Password));
				buf.AddString(System.Environment.MachineName);
				buf.AddString("");
                if (m_client.IsDebugLoggingEnabled)
                    m_client.Log(LogLevel.Debug , "Command - Login: Classic ID:{0} userid:{1}", request.Id, creds.UserName);
                    
                break;
            case LoginType.Ticket:
				buf.AddString(creds.Ticket);
				buf.AddString("");
				buf.AddString(System.Environment.MachineName);
				buf.AddString(creds.WorkstationId);
                if (m_client.IsDebugLoggingEnabled)
                    m_client.Log(LogLevel.Debug , "Command - Login: Ticket ID:{0} wid:{1}", request.Id, creds.WorkstationId);
                break;
            // Workstation and emergency logins use the password layout but fill in the workstation
            // id.
            case LoginType.StandardWithWorkstation:
            case LoginType.Emergency:
                buf.AddString(creds.UserName);
                buf.AddString(SHA1_HashString(creds.Password));
                buf.AddString(System.Environment.MachineName);
                buf.AddString(creds.WorkstationId);
                if (m_client.IsDebugLoggingEnabled)
                    m_client.Log(LogLevel.Debug , "Command - Login: Emergency ID:{0} userid:{1} wid:{2}", request.Id, creds.UserName, creds.WorkstationId);
                break;
            // An unknown login type sends nothing; the request is disposed and the listener is
            // told.
            default:
				request.DisposeFromSession(false);
				if (m_eventHandler != null)
					m_eventHandler.OnError(this, m_servers[m_server], Error.InvalidParameter, "Unknown login type in login credentials");
                return;
            }

			buf.AddString(m_appName);
			buf.AddString(m_apiName);
            buf.CreateHeader((int)ProtocolFlag.SINGLE, (int)ClientCommand.Login, -1);
			ExecuteCommand(request, buf);
        }
        /// <summary>
        /// Returns the SHA-1 hash of the UTF-8 bytes as 40 uppercase hex characters.
        /// </summary>
        private string SHA1_HashString(string s)
        {
			System.Security.Cryptography.SHA1CryptoServiceProvider SHA1Hasher = new System.Security.Cryptography.SHA1CryptoServiceProvider();
            byte[] arrbytHashValue = SHA1Hasher.ComputeHash(Encoding.UTF8.GetBytes(s));
            String strHashData = "";

            foreach (byte bytHashValue in arrbytHashValue)
            {
                // The {0,2:X} format pads with a space, so byte 0x0A gives " A"; the Replace below
                // turns it into "0A".
                strHashData += string.Format("{0,2:X}", bytHashValue);
            }

            // Sloppy Formating may result in" " instead of "0", Let's clean up the mess
            strHashData = strHashData.Replace(" ", "0");

            return strHashData;
        }

        /// <summary>
        /// Sends a buffer to the server, split into chunks when it is large.
        /// </summary>
        private void SendBuffer(EncodingBuffer buf)
        {
            // Payloads over 1000 bytes are split into 1000-byte blocks that share one message id.
            // For example, 2500 bytes go out as 1000 (SOM), 1000 (no flag) and 500 (EOM). A
            // payload of exactly 1000 bytes is sent as one block.
            if (buf.Length > 1000)
            {
                bool first = true;
                // The id is taken from m_messageIds for the duration of the split send and
                // released after the last block.
                int id = m_messageIds.GetId();
                int sent = 0;
                while (sent < buf.Length)
                {
                    int left = buf.Length - sent;
                    int len = left > 1000 ? 1000 : left;
                    bool last = sent + len >= buf.Length;

                    EncodingBuffer temp = new EncodingBuffer(1500);
                    temp.Add(buf.Buffer, sent, len);
                    // Only the message type of the caller's header is reused, and each chunk gets
                    // its own header with SOM/EOM flags; the caller must therefore have called
                    // CreateHeader before SendBuffer.
                    temp.CreateHeader((byte)((first ? (int)ProtocolFlag.SOM : 0) | (last ? (int)ProtocolFlag.EOM : 0)), buf.MessageType, id);

                    using (MemoryStream memoryStream = new MemoryStream(temp.HeaderSize + temp.Length))
                    {
                        memoryStream.Write(temp.Header, 0, temp.HeaderSize);
                        memoryStream.Write(temp.Buffer, 0, temp.Length);

                        byte[] packet = memoryStream.ToArray();

                        // Send the data to the server
                        m_writeStream.Write(packet, 0, packet.Length);

                        sent += len;
                        first = false;
                    }
                }
                m_messageIds.ReleaseId(id);
            }
            else
            {
                // Header and payload are combined into one array, so each block is written with a
                // single Write call.
                using (MemoryStream memoryStream = new MemoryStream(buf.HeaderSize + buf.Length))
                {
                    memoryStream.Write(buf.Header, 0, buf.HeaderSize);
                    memoryStream.Write(buf.Buffer, 0, buf.Length);
                    byte[] packet = memoryStream.ToArray();

                    // Send the data to the server
                    m_writeStream.Write(packet, 0, packet.Length);
                }
            }
        }

        /// <summary>
        /// A timer for timeout checks.
        /// </summary>
        /// <param name="p"></param>
        private void ServiceTimer(object p)
        {
            // The lock keeps timer callbacks from overlapping when one runs longer than the
            // one-second period.
            lock (m_serviceTimerLock)
            {
                if (m_closing)
                    return;

                long bytesRead = m_totalBytesRead;

                // Shifts the three-slot window left and appends the bytes read since the previous
                // tick, so [a,b,c] becomes [b,c,new].
                for (int i = 0; i < m_avgBps.Length - 1; ++i )
                {
                    m_avgBps[i] = m_avgBps[i + 1];
                }

                m_avgBps[m_avgBps.Length - 1] = (int)(bytesRead- m_prevTotalBytesRead);

                m_prevTotalBytesRead = bytesRead;

                CheckTmoOnOutstandingRequests();

                // A zero swap means Analyze did not run since the last tick; only then is the
                // stopwatch compared with the inactivity timeout. Otherwise data arrived and the
                // stopwatch restarts.
                if (Interlocked.Exchange(ref m_tmoCount, 0) == 0)
                {
                    if (m_timeout.IsRunning && m_timeout.ElapsedMilliseconds > m_inactivityTimeout.TotalMilliseconds)
                    {
                        try
                        {
                            if (m_eventHandler != null)
                                m_eventHandler.OnError(this, m_servers[m_server], Error.Timeout, "Inactivity timeout");
                            m_timeout.Reset();
                            m_timeout.Stop();
                            Disconnected(true, false, true);
                        }
                        catch (Exception e)
                        {
                            m_client.Log(LogLevel.Error, e, "Service timer exception.");
                        }
                    }
                }
                else if (!m_closing)
                {
                    // We have received some stuff
                    m_timeout.Reset();
                    m_timeout.Start();
                }

				// Time out deleted requests
				lock (m_requests)
				{
					// Deleted requests stay in m_requests for RequestQuarantineTime seconds, so a
					// request deleted 31 s ago is purged on this tick. They are collected first
					// because DeleteSubscription removes entries from the dictionary being
					// enumerated, and each purged id is then released.
					List<Request> req = null;
					foreach(Request r in m_requests.Values)
					{
						if (r.IsDeleted)
						{
							if ((DateTime.Now - r.DeletedTime).TotalSeconds > RequestQuarantineTime)
							{
								if (req == null)
									req = new List<Request>();
								req.Add(r);
							}
						}
					}
					if (req != null)
					{
						foreach (Request r in req)
						{
							DeleteSubscription(r);
                            // Del from client
                            MessagesIds.ReleaseId(r.Id);
						}
					}
				}
            }
        }

        /// <summary>
        /// Drops pooled buffers; called from Analyze after 60 service intervals that saw traffic.
        /// </summary>
        private void Service()
        {
            m_bufferPool.Clear();
        }

        /// <summary>
        /// Body of the read thread: it reads until the stream ends or fails and feeds each chunk to
        /// Analyze, so all response callbacks run on this thread.
        /// </summary>
        private void ReadThread(object p)
        {
            if (m_client.IsDebugLoggingEnabled)
                m_client.Log(LogLevel.Debug, "Session readthread started");
            try
            {
                while (true)
                {
                    int numBytes = m_readStream.Read(m_receiveBuffer, 0, m_receiveBuffer.Length);

                    // Zero bytes means the server closed the socket; when Close started the
                    // shutdown (m_closing is set), no error is reported.
                    if (numBytes == 0)
                    {
                        // Server disconnected
                        if (!m_closing)
                        {
                            if (m_client.IsDebugLoggingEnabled)
                                m_client.Log(LogLevel.Debug, "Session disconnected from server. Readthread stopped");
                            if (m_eventHandler != null)
                                m_eventHandler.OnError(this, m_servers[m_server], Error.Disconnected, "Server has disconnected");
                            Disconnected(true, true, true);
                        }
                        return;
                    }
					// Counted before parsing; ServiceTimer reads this total for the bandwidth
					// window.
					m_totalBytesRead += numBytes;
                    Analyze(m_receiveBuffer, numBytes);
                }
            }
            catch (ObjectDisposedException ex)
            {
                // Exceptions caused by Close disposing the socket are expected while m_closing is
                // set, so they are not reported.
                if (!m_closing)
                {
                    m_client.Log(LogLevel.Error, ex, "Session: exception at read from server. Readthread stopped");
                    if (m_eventHandler != null)
                        m_eventHandler.OnError(this, m_servers[m_server], Error.Disconnected, "Exception reading from server " + ex.Message);
                }
            }
            catch (IOException ex)
            {
                if (!m_closing)
                {
                    m_client.Log(LogLevel.Error, ex, "Session: exception at read from server. Readthread stopped");
                    if (m_eventHandler != null)
                        m_eventHandler.OnError(this, m_servers[m_server], Error.Disconnected, "Exception reading from server " + ex.Message);
                }
            }
            // Reached after either caught exception. A reconnect is requested, with this thread
            // marked as the caller so that Close does not abort it.
            Disconnected(true, true, true);
        }

        /// <summary>
        /// Explicit disconnect: resets m_numConnects so the next connect is not reported as a
        /// reconnect, and schedules no reconnect.
        /// </summary>
        private void Disconnect()
        {
            m_numConnects = 0;
            Disconnected(false, false, false);
        }
        #endregion

        #region Proxy
        /// <summary>
        /// Performs the tunnel handshake on the already-connected proxy socket; an unknown type
        /// throws, which ConnectStep2 turns into a proxy error.
        /// </summary>
        private void ProxyConnect(ProxySettings proxy, string server, int port, TcpClient client)
        {
            switch (proxy.Type)
            {
                case ProxyType.SOCKS4:
                    ProxyConnect4(proxy, server, port, client);
                    break;
                case ProxyType.SOCKS4A:
                    ProxyConnect4A(proxy, server, port, client);
                    break;
                case ProxyType.SOCKS5:
                    ProxyConnect5(proxy, server, port, client);
                    break;
                case ProxyType.HTTP:
                    ProxyConnectHttp(proxy, server, port, client);
                    break;
                default:
                    throw new RenlefenExceptionProxy("Unknown proxy type");
            }
        }
        private void ProxyConnectHttp(ProxySettings proxy, string server, int port, TcpClient client)
        {
            try
            {
                SendHttpConnect(client, server, port, proxy.Username, proxy.Password);
                ReceiveHttpConnectReply(client);
            }
            catch (Exception ex)
            {
                string msg = "An error occurred connecting to the HTTP proxy server.";

                m_client.Log (LogLevel.Error, ex, msg);

                throw new RenlefenExceptionProxy(msg);
            }
        }

        /// <summary>
        /// Reads the status line and requires a 2xx code: "HTTP/1.1 200 Connection established"
        /// passes and "HTTP/1.1 407 ..." fails. It then consumes header lines up to the blank line,
        /// so no proxy text remains ahead of server data.
        /// </summary>
        private void ReceiveHttpConnectReply(TcpClient tcpClient)
        {
            try
            {
                StreamReader streamReader;
                string httpStatus;
                string[] httpTokens;

                streamReader = new StreamReader(tcpClient.GetStream());

                httpStatus = streamReader.ReadLine();

                if (httpStatus == null)
                {
                    string msg = "No response was received from the proxy server.";

                    m_client.Log (LogLevel.Error, msg);

                    throw new RenlefenExceptionProxy(msg);
                }

                m_client.Log(LogLevel.Debug, "Received: " + httpStatus);

                if (!httpStatus.StartsWith("HTTP"))
                {
                    string msg = "The response format is unexpected.";

                    m_client.Log (LogLevel.Error, msg);

                    throw new RenlefenExceptionProxy(msg);
                }

                httpTokens = httpStatus.Split(' ');

                if (httpTokens.Length < 2)
                {
                    string msg = "The response format is unexpected.";

                    m_client.Log (LogLevel.Error, msg);

                    throw new RenlefenExceptionProxy(msg);
                }
                else
                {
                    if (httpTokens[1].StartsWith("2") == false)
                    {
                        string msg = "An HTTP error response code of " + httpTokens[1] + " was returned by the proxy server.";

                        m_client.Log (LogLevel.Error, msg);

                        throw new RenlefenExceptionProxy(msg);
                    }
                }

                while (true)
                {
                    httpStatus = streamReader.ReadLine();

                    if (httpStatus == null)
                    {
                        string msg = "The response received from the proxy server is incomplete.";

                        m_client.Log (LogLevel.Error, msg);

                        throw new RenlefenExceptionProxy(msg);
                    }

                    if (httpStatus.Trim().Length == 0)
                        break;

                    m_client.Log(LogLevel.Debug , "Received: " + httpStatus);
                }
            }
            catch (Exception ex)
            {
                string msg = "An error occurred receiving the HTTP connect reply.";

                m_client.Log (LogLevel.Error, ex, msg);

                throw new RenlefenExceptionProxy(msg);
            }
        }

        /// <summary>
        /// Writes "CONNECT host:port HTTP/1.1", optional Basic credentials in both the
        /// Authorization and Proxy-Authorization headers, and the blank line that ends the request.
        /// </summary>
        private void SendHttpConnect(TcpClient tcpClient, string serverAddress, int serverPort, string userName, string password)
        {
            try
            {
                StreamWriter streamWriter = new StreamWriter(tcpClient.GetStream());

                StringBuilder buffer = new StringBuilder();

                buffer.AppendFormat("{0}:{1}", serverAddress, serverPort);

                string serverEndpoint = buffer.ToString();

                buffer = new StringBuilder();

                buffer.AppendFormat("CONNECT {0} HTTP/1.1", serverEndpoint);

                streamWriter.WriteLine(buffer.ToString());

                // Credentials are sent when either value is set; a null part is appended as
                // nothing in ToBase64.
                if (userName != null || password != null)
                {
                    string data = ToBase64(userName, password);

                    buffer = new StringBuilder();

                    buffer.AppendFormat("Authorization: Basic {0}", data);

                    streamWriter.WriteLine(buffer.ToString());

                    buffer = new StringBuilder();

                    buffer.AppendFormat("Proxy-Authorization: Basic {0}", data);

                    streamWriter.WriteLine(buffer.ToString());
                }

                streamWriter.WriteLine();
                streamWriter.Flush();
            }
            catch (Exception ex)
            {
                string msg = "An error occurred sending the HTTP connect reply.";

                m_client.Log(LogLevel.Error, ex, msg);

                throw new RenlefenExceptionProxy(msg);
            }
        }


        /// <summary>
        /// Encodes "user:password" as UTF-8 and then Base64; for example, "a" and "b" give "YTpi".
        /// </summary>
        private string ToBase64(string userName, string password)
        {
            StringBuilder buffer = new StringBuilder();

            buffer.Append(userName);
            buffer.Append(":");
            buffer.Append(password);

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(buffer.ToString()));
        }

        /// <summary>
        /// SOCKS4 connect: resolves the server locally and sends version 4, command 1, the port,
        /// the first resolved address and the user id ending in a zero byte. It then reads an
        /// 8-byte reply and accepts only status 90.
        /// </summary>
        private void ProxyConnect4(ProxySettings proxy, string server, int port, TcpClient client)
        {
            MemoryStream buffer = new MemoryStream();

            IPAddress[] serverIp = Dns.GetHostAddresses(server);
            if (serverIp.Length < 1)
                throw new RenlefenExceptionProxy("Error looking up IP address for " + server);

            using (BinaryWriter binaryWriter = new BinaryWriter(buffer))
            {
                binaryWriter.Write((byte)4); // Version 4
                binaryWriter.Write((byte)1); // TCP Connect

                // Swaps the port's bytes so the little-endian BinaryWriter puts it on the wire in
                // network order. For example, 443 (0x01BB) becomes 0xBB01 and is written as 01 BB.
                binaryWriter.Write((UInt16)(((port & 0xFF00) >> 8) | ((port & 0xFF) << 8))); // Server port

                binaryWriter.Write(serverIp[0].GetAddressBytes()); // Server address

                if(proxy.Username != null && proxy.Username.Length > 0)
                    binaryWriter.Write(Encoding.Default.GetBytes(proxy.Username));  // user id terminated by null
                binaryWriter.Write((byte)0);        // user id terminated by null

                client.GetStream().Write(buffer.GetBuffer(), 0, (int)buffer.Length);
            }

            // Now get the reply
            byte[] connectreply = new byte[8];
            try
            {
                client.GetStream().Read(connectreply, 0, connectreply.Length);
            }
            catch (SocketException)
            {
                throw new RenlefenExceptionProxy("Connection refused by proxy");
            }

            if (connectreply[1] != 90)
            {
                throw new RenlefenExceptionProxy("Connection refused by proxy: " + connectreply[1]);
            }
        }

        private void ProxyConnect4A(ProxySettings proxy, string server, int port, TcpClient client)
        {
            MemoryStream buffer = new MemoryStream();

            using (BinaryWriter binaryWriter = new BinaryWriter(buffer))
            {
                binaryWriter.Write((byte)4); // Version 4
                binaryWriter.Write((byte)1); // TCP Connect

                binaryWriter.Write((UInt16)(((port & 0xFF00) >> 8) | ((port & 0xFF) << 8))); // Server port

                // Unknown ip address
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)1);

                if(proxy.Username != null && proxy.Username.Length > 0)
                    binaryWriter.Write(Encoding.Default.GetBytes(proxy.Username)); // user id terminated by null
                binaryWriter.Write((byte)0);        //  user id terminated by null

                binaryWriter.Write(Encoding.Default.GetBytes(server));       // Hostname I really want to talk to for 4a
                binaryWriter.Write((byte)0);                                        // terminated with null

                client.GetStream().Write(buffer.GetBuffer(), 0, (int)buffer.Length);
            }

            // Now get the reply
            byte[] connectreply = new byte[8];
            try
            {
                client.GetStream().Read(connectreply, 0, connectreply.Length);
            }
            catch (SocketException)
            {
                throw new RenlefenExceptionProxy("Connection refused by proxy");
            }

            if (connectreply[1] != 90)
            {
                throw new RenlefenExceptionProxy("Connection refused by proxy: " + connectreply[1]);
            }
        }
        // Socks5
        private void ProxyConnect5(ProxySettings proxy, string server, int port, TcpClient client)
        {
			// SOCKS5 in three exchanges. It offers one method (no authentication, or
			// username/password when a user name is set), optionally authenticates, then requests
			// a TCP connect to the first resolved address as IPv4 and requires reply code 0.
			byte [] readBuffer = new byte [10];
			MemoryStream buffer = new MemoryStream ();

			IPAddress[] serverIp = Dns.GetHostAddresses(server);
			if (serverIp.Length < 1)
				throw new RenlefenExceptionProxy("Error looking up IP address for " + server);

			try {
				byte val;
				using (BinaryWriter binaryWriter = new BinaryWriter (buffer)) {
					// First negotiate the authentication method
					binaryWriter.Write ((byte)5); //socks version, 5;
					binaryWriter.Write ((byte)1); //number of authentication methods supported, 1;  
					val = (proxy.Username == null || proxy.Username.Length == 0 ? (byte)0 : (byte)2);
					binaryWriter.Write (val); // 0 = no authentication, 2 = username/password

					// Write it all to the proxy
					client.GetStream ().Write (buffer.GetBuffer (), 0, (int)buffer.Length);
				}

				// Read back
				client.GetStream ().Read (readBuffer, 0, 2);

				// 0xff means that none of the offered methods is acceptable
				if (readBuffer[1] == 0xff)
					throw new RenlefenExceptionProxy ("Proxy authentication type not accepted");

				// Now finally check that the type we sent is the one the server responded with. Only support noauth or user/pass for now
				if (readBuffer [1] != val)
					throw new RenlefenExceptionProxy (String.Format ("Proxy authentication negotiation failed ({0}/{1})", val, readBuffer [1]));

				
				// Username/password sub-negotiation: version 1, then the user name and password,
				// each preceded by its length written as a single byte.
				if (readBuffer [1] == 2) {
					buffer = new MemoryStream ();
					using (BinaryWriter binaryWriter = new BinaryWriter (buffer)) {
						// Then try to logon if we need it.
						binaryWriter.Write ((byte)1); // version of user/pw logon

						binaryWriter.Write ((byte)(proxy.Username == null ? 0 : proxy.Username.Length));
						// Users name... plain ascii since there is no real information about encoding in the specification
						binaryWriter.Write (Encoding.Default.GetBytes (proxy.Username == null ? string.Empty : proxy.Username));

						// Password, plain ascii since there is no real information about encoding in the specification
						binaryWriter.Write ((byte)proxy.Password.Length);
						binaryWriter.Write (Encoding.Default.GetBytes (proxy.Password));

						client.GetStream ().Write (buffer.GetBuffer (), 0, (int)buffer.Length);
					}

					client.GetStream ().Read (readBuffer, 0, 2);

					// Status; 0 = accepted, 1-255 = denied.
					if (readBuffer [1] != 0)
						throw new RenlefenExceptionProxy ("Proxy logon failed: " + readBuffer [1]);
				}

				buffer = new MemoryStream ();
				using (BinaryWriter binaryWriter = new BinaryWriter (buffer)) {
					// Then try to connect to the server

					binaryWriter.Write ((byte)5); // socks version, 5	
					binaryWriter.Write ((byte)1); // Connection, 1 = TCP
					binaryWriter.Write ((byte)0); // reserved, must be 0x00	

					binaryWriter.Write ((byte)1); // address type, 1 = IPV4

					binaryWriter.Write (serverIp [0].GetAddressBytes ());	// dst.addr

					// Port is network order (big-endian)
					binaryWriter.Write ((UInt16)(((port & 0xFF00) >> 8) | ((port & 0xFF) << 8)));	

					// Send that junk.
					client.GetStream ().Write (buffer.GetBuffer (), 0, (int)buffer.Length);
				}
				// Reads the 10 bytes of a reply that carries an IPv4 bound address; byte 1 is the
				// reply code.
				client.GetStream ().Read (readBuffer, 0, 10);
				if (readBuffer [1] != 0)
					throw new RenlefenExceptionProxy ("Proxy connect failed: " + readBuffer [1]);
			} catch (SocketException) {
				throw new RenlefenExceptionProxy ("Connection refused by proxy");
			}
        }
        #endregion

        /// <summary>
        /// Sets the aggregate sleep to the smallest MinTimeBetweenUpdates over all requests, capped
        /// at 1000 ms. For example, values 250 and 5000 give 250, and no requests give 1000.
        /// </summary>
        private void CheckMinTime()
		{
			int minTime = Int32.MaxValue;
			lock (m_requests)
			{
				foreach (Request r in m_requests.Values)
				{
					minTime = Math.Min (minTime, r.MinTimeBetweenUpdates);
				}
			}
			m_aggSleep = minTime < 1000 ? minTime : 1000;
		}

		/// <summary>
		/// Suppresses delivery to requests that were deleted while updates were pending.
		/// </summary>
		private void AggOnRecordUpdate(Request subscription, Update[] updates)
		{
			if (!subscription.IsDeleted)
			    subscription.OnRecordUpdate(updates);
		}

		/// <summary>
		/// Flush loop of the aggregate thread: every m_aggSleep ms, each record whose pending
		/// fields are due is sent as one Change update. Callbacks run while m_agg is locked, so
		/// AggregateRecordUpdate on the read thread waits meanwhile.
		/// </summary>
		private void AggregateThread(object p)
		{
			try
			{
				while (true)
				{
					Thread.Sleep(m_aggSleep);
					DateTime now = DateTime.Now;
					lock (m_agg)
					{
						foreach (KeyValuePair<Request, Dictionary<UInt64, AggregateInstrument>> req in m_agg)
						{
							foreach (KeyValuePair<UInt64, AggregateInstrument> rec in req.Value)
							{
								// Fields being null means nothing is pending; the array order
								// follows the dictionary's enumeration, which is not necessarily
								// field-index order.
								if (rec.Value.Fields != null && rec.Value.UpdateTime <= now)
								{
									Field[] fldList = new Field[rec.Value.Fields.Count];
									int idx = 0;
									foreach (KeyValuePair<int, Field> fld in rec.Value.Fields)
									{
										fldList[idx++] = fld.Value;
									}
									// Cleared so that the next change opens a new throttling
									// window in AggregateRecordUpdate.
									rec.Value.Fields = null;
									Update[] updates = new Update[1]{
										new Update(){UpdateType = UpdateType.Change, RecordId=rec.Key, Key=rec.Value.Key, Fields=fldList}
									};
									AggOnRecordUpdate(req.Key, updates);
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				m_client.Log(LogLevel.Error, ex, "AggregateThread exception.");
			}
		}

		/// <summary>
		/// Removes a purged request from m_requests; the caller holds the m_requests lock. With
		/// debug logging on, a failed removal also dumps every entry's key, id, identity hash and
		/// deletion time.
		/// </summary>
		private void DeleteSubscription(Request subscription)
		{
			bool failed = false;
			if (m_client.IsDebugLoggingEnabled)
				m_client.Log(LogLevel.Debug , "Session.DeleteSubscription: req {0} hash:{1}. Num Id in use {2}",
				             subscription.Id,
				             RuntimeHelpers.GetHashCode(subscription),
				             this.MessagesIds.InUse());
			if (m_requests.ContainsValue(subscription))
			{
				if (!m_requests.Remove(subscription.Id))
				{
					if (m_client.IsDebugLoggingEnabled)
					{
						m_client.Log(LogLevel.Error , "Session.DeleteSubscription: req {0} hash:{1}. Remove failed",
						             subscription.Id,
						             RuntimeHelpers.GetHashCode(subscription));
						failed = true;
					}
				}
			}
			else
			{
				if (m_client.IsDebugLoggingEnabled)
				{
					m_client.Log(LogLevel.Error , "Session.DeleteSubscription: req {0} hash:{1}. Not found by value",
					             subscription.Id,
					             RuntimeHelpers.GetHashCode(subscription));
					failed = true;
				}
			}
			if (failed)
			{
				foreach (KeyValuePair<int, Request> kvp in m_requests)
				{
					m_client.Log(LogLevel.Debug, string.Format("Key:{0} reqId:{1} hash:{2} DeletedTime:{3}",
					             kvp.Key,
					             kvp.Value.Id,
					             RuntimeHelpers.GetHashCode(kvp.Value),
					             kvp.Value.DeletedTime));
				}
			}
		}

		/// <summary>
		/// Throttles updates per record: the first update for a record is delivered at once, and
		/// later field changes are merged (latest value per field index) and flushed by
		/// AggregateThread. For example, with MinTimeBetweenUpdates 500, an update at t=0 is sent,
		/// one at t=100 opens a window due at t=600, and further changes before the flush overwrite
		/// or add fields.
		/// </summary>
		private void AggregateRecordUpdate(Request subscription, UpdateType updateType, UInt64 recordid, Field[] fields)
		{
			lock (m_agg)
			{
				Dictionary<ulong, AggregateInstrument> reqList;
				if (!m_agg.TryGetValue(subscription, out reqList))
				{
					reqList = new Dictionary<ulong, AggregateInstrument> ();
					m_agg[subscription] = reqList;
				}
				AggregateInstrument ai;
				if (!reqList.TryGetValue(recordid, out ai))
				{
					ai = new AggregateInstrument ();
					subscription.Keys.TryGetValue (recordid, out ai.Key);
					reqList[recordid] = ai;
					Update[] updates = new Update[1]{
						new Update(){UpdateType = updateType, RecordId=recordid, Key=ai.Key, Fields=fields}
					};
					AggOnRecordUpdate (subscription, updates);
					ai.UpdateTime = DateTime.Now.AddMilliseconds(subscription.MinTimeBetweenUpdates);
				}
				else
				{
					if (ai.Fields == null)
					{
						ai.Fields = new Dictionary<Int32, Field> ();
						ai.UpdateTime = DateTime.Now.AddMilliseconds(subscription.MinTimeBetweenUpdates);
					}
					foreach (Field fld in fields)
					{
						ai.Fields[fld.FieldInfo.Index] = fld;
					}
				}
			}
		}

        /// <summary>
        /// Byte-at-a-time frame parser that carries its state across reads. A frame is a header
        /// byte (0xff is padding), an optional type byte, one or two little-endian length bytes, a
        /// message-id byte for multi-block messages, and the payload. Any exception here is a
        /// protocol error that disconnects and schedules a reconnect.
        /// </summary>
        private void Analyze(byte[] buf, int length)
		{
			// Only the first read after each service tick advances m_serviceCounter, so it counts
			// seconds with traffic rather than individual reads.
			if (Interlocked.Increment (ref m_tmoCount) == 1)
            {
				// Periodically release pooled buffers
				m_serviceCounter++;
				if (m_serviceCounter >= 60)
				{
					m_serviceCounter = 0;
					Service();
                }
            }
            try
            {
				for (int i = 0; i < length; i++)
				{
					byte b = buf[i];

					switch (m_state)
					{
						case TransportState.Header:
	                        if (b == 0xff)
	                        {
	                            // Skip nop
	                            break;
	                        }
	                        m_flags = b;
	                        m_len = 0;
	                        m_hpos = 0;
	                        m_rpos = 0;
	                        // Flag 0x20 selects a two-byte length. The low four bits are the
	                        // message type, and type Long means the real type follows in the next
	                        // byte.
	                        m_lenBytes = ((m_flags & 0x20)!=0) ? 2 : 1;
	                        m_message_type = (ServerCommand)(m_flags & 0x0F);
	                        m_state = (m_message_type == ServerCommand.Long) ? TransportState.Mtype : TransportState.Length;
						break;
						case TransportState.Mtype:
							m_message_type = (ServerCommand)b;
							m_state = TransportState.Length;
						break;
						case TransportState.Length:
							m_parseBuffer[m_hpos++] = b;
	                        if (m_hpos == m_lenBytes)
	                        {
	                            // Two length bytes are little-endian: 0x10 then 0x02 give 0x0210 =
	                            // 528.
	                            if (m_lenBytes == 1)
	                                m_len = m_parseBuffer[0];
	                            else
	                                m_len = m_parseBuffer[1] << 8 | m_parseBuffer[0];
	                            // A block with all SINGLE flag bits set goes straight to its
	                            // payload; other blocks carry a message-id byte first.
	                            m_state = ((m_flags & (int)ProtocolFlag.SINGLE)==(int)ProtocolFlag.SINGLE)? TransportState.Data : TransportState.Mid1;
	                        }
						break;
	                    case TransportState.Mid1:
	                        // The id byte must have its high bit set, and the id is the low seven
	                        // bits; for example, 0x85 gives 5.
	                        if ((b & 0x80)!=0)
	                        {
	                            m_msg_id = b & 0x7f;
	                            m_state = TransportState.Data;
	                        }
	                        else
	                        {
								if (m_eventHandler != null)
									m_eventHandler.OnError(this, m_servers[m_server], Error.General, "Protocol error: mid");
	                            Disconnected(true, true, true);
	                        }
					    break;
	                    case TransportState.Data:
	                        // When the length reaches zero, the whole block is in m_parseBuffer
	                        // and is processed before the next header byte is read.
	                        m_parseBuffer[m_rpos++] = b;
	                        m_len--;
	                        if (m_len == 0)
	                        {
	                            ProcessBlock(m_parseBuffer, m_rpos);
	                            m_state = TransportState.Header;
	                        }
						break;
					}
				}
			}
			catch (Exception ex)
			{
				if (m_eventHandler != null)
					m_eventHandler.OnError(this, m_servers[m_server], Error.General,  String.Format("Protocol error: {0}", ex.Message));
				Disconnected(true, true, true);
			}
        }

        /// <summary>
        /// Passes single blocks straight to ProcessPacket and reassembles multi-block messages by
        /// message id, using the command type of the first block for the whole message.
        /// </summary>
        private void ProcessBlock(byte[] data, int length)
        {
            if ((m_flags & (int)ProtocolFlag.SINGLE) == (int)ProtocolFlag.SINGLE)
            {
                // Both first & last block set
                m_encBuf.Init(data, length);
                this.ProcessPacket(m_message_type, m_encBuf);
            }
            else
            {
                Buffer buf;
                bool first = (m_flags & (int)ProtocolFlag.SOM)!=0;
                bool contains = m_dataBuffers.TryGetValue(m_msg_id, out buf);
                // A start-of-message block for an id already in progress is a protocol error, and
                // the session disconnects.
                if (first && contains)
                {
					if (m_eventHandler != null)
						m_eventHandler.OnError(this, m_servers[m_server], Error.General, String.Format("Protocol error: SOM Buffer for msgid {0} already allocated", m_msg_id));
                    Disconnected(true, true, true);
                }
                // A new buffer is taken from the pool for the first block; later blocks grow it to
                // hold the appended payload.
                if (!contains)
                {
                    buf = m_bufferPool.Get(length);
                    m_dataBuffers[m_msg_id] = buf;
                    buf.Pos = 0;
                    buf.Command = (int)m_message_type;
                }
                else
                {
                    buf.Resize(buf.Pos + length);
                }

                System.Array.Copy(data, 0, buf.Data, buf.Pos, length);
                buf.Pos += length;

                // On the end-of-message block, the assembled data is decoded through the shared
                // m_encBuf; the id is then freed and its buffer returned to the pool.
                if ((m_flags & (int)ProtocolFlag.EOM)!=0)
                {
                    m_encBuf.Init(buf.Data, buf.Pos);
                    this.ProcessPacket((ServerCommand)buf.Command, m_encBuf);
                    m_dataBuffers.Remove(m_msg_id);
                    m_bufferPool.Release(buf);
                }
            }
        }

        /// <summary>
        /// Routes a complete message by its server command; unlisted commands are ignored.
        /// </summary>
        private void ProcessPacket(ServerCommand type, EncodingBuffer buf)
        {
            switch (type)
            {
                case ServerCommand.LoginResponse:
                    this.ProcessLoginResponse(buf);
                    break;
                case ServerCommand.LogoutResponse:
                    this.ProcessLogoutResponse(buf);
                    break;
                case ServerCommand.GetResponse:
                    this.ProcessGetResponse(buf);
                    break;
                case ServerCommand.SubscribeResponse:
                    this.ProcessSubscribeResponse(buf);
                    break;
                case ServerCommand.UnsubscribeResponse:
                    this.ProcessUnsubscribeResponse(buf);
                    break;
                case ServerCommand.Disconnected:
                    this.ProcessDisconnected(buf);
                    break;
                case ServerCommand.Reset:
                    this.ProcessReset(buf);
                    break;
                case ServerCommand.Update:
                    this.ProcessUpdate(buf);
                    break;
                case ServerCommand.Clear:
                    this.ProcessClear(buf);
                    break;
                case ServerCommand.Ping:
                    this.ProcessPing(buf);
                    break;
                case ServerCommand.Status:
                    this.ProcessStatus(buf);
                    break;
                case ServerCommand.Welcome:
                    this.ProcessWelcome(buf);
					break;
            }
        }

		/// <summary>
		/// Answers at once with the same sequence number, then reports the optional trailing
		/// values, each read only if present and otherwise 0.
		/// </summary>
		private void ProcessPing(EncodingBuffer buf)
		{
			bool isEmpty;
			// Sending seqno used for probing latency
			int seqno = buf.GetInt();

			UInt64 pingTurnaroundTime=0;
			if (!buf.GetEof())
				buf.GetUInt64(out pingTurnaroundTime, out isEmpty);

			UInt64 estimatedDelayTime = 0;
			if (!buf.GetEof())
				buf.GetUInt64(out estimatedDelayTime, out isEmpty);

			UInt64 queueSize = 0;
			if (!buf.GetEof())
				buf.GetUInt64(out queueSize, out isEmpty);

            EncodingBuffer rBuf = new EncodingBuffer(100);
			rBuf.AddInt(seqno);
            rBuf.CreateHeader((int)ProtocolFlag.SINGLE, (int)ClientCommand.PingResponse, -1);
            SendBuffer(rBuf);

			if (m_eventHandler != null)
				m_eventHandler.OnTimingInfo(this, pingTurnaroundTime, estimatedDelayTime, queueSize);
        }

		/// <summary>
		/// Status messages are accepted and ignored.
		/// </summary>
		private void ProcessStatus(EncodingBuffer buf)
		{
		}

		/// <summary>
		/// Only allow supported protocol
		/// </summary>
		private void ProcessWelcome(EncodingBuffer buf)
		{
			bool isEmpty;

			string protocol;
            buf.GetString(out protocol, out isEmpty);
            UInt64 version;
            buf.GetUInt64(out version, out isEmpty);
			if (m_client.IsDebugLoggingEnabled)
				m_client.Log (LogLevel.Debug, "ProcessWelcome Prot: {0} Ver: {1}", protocol, version);

			// A server below the required version ends the wait without setting m_isConnected, so
			// Connect throws the recorded version error.
			if (version < PROTVER_APP_V2)
			{
				if (m_eventHandler != null)
					m_eventHandler.OnError(this, m_servers[m_server], Error.ServerVersionNotSupported, "Server reports protocol version " + version + ". " + PROTVER_APP_V2 + " required");
				m_lastError.Error = Error.ServerVersionNotSupported;
				m_lastError.ErrorMsg = "Server reports protocol version " + version + ". " + PROTVER_APP_V2 + " required";
				m_connectDoneEvent.Set ();
			}
			else
			{
                // m_isConnected is set before the event, so a thread woken in Connect or Reconnect
                // sees success. The reconnect flag is computed before m_numConnects is
                // incremented.
                m_isConnected = true;
				m_connectDoneEvent.Set();
				if (m_eventHandler != null)
					m_eventHandler.OnConnected(this, m_servers[m_server], m_numConnects > 0 && m_reconnecting);
				m_numConnects++;
			}
		}

		/// <summary>
		/// Handles a non-zero result. The server message (empty if absent) goes to the request's
		/// error callback; for a login it goes to the listener, and the login-done event wakes
		/// Login with m_isLoggedIn still false.
		/// </summary>
		private void ProcessError(Message msg, EncodingBuffer buf)
		{
			bool isEmpty;
			buf.GetString(out msg.Response, out isEmpty);
			if (isEmpty)
				msg.Response = "";

            try
            {
                if (msg.request.Cmd != Request.CmdType.Login)
                {
                    if (m_client.IsDebugLoggingEnabled)
                        m_client.Log(LogLevel.Debug , "Command - Req: ID:{0} Failed FS:{1} SUB:{2} RES:{3} {4}", msg.request.Id, msg.request.IsFieldSetGet, msg.request.IsSubscription, msg.Result, msg.request.Prl);
                    if (!msg.request.IsDeleted)
					    msg.request.OnError(ApiUtils.ServerErrorToEnum(msg.Result), msg.Response);
                }
                else
                {
                    try
                    {
                        if (m_client.IsDebugLoggingEnabled)
                            m_client.Log(LogLevel.Debug , "Command - Login: ID:{0} Failed: ({1}) {2}", msg.request, msg.Result, msg.Response);
                        if (m_eventHandler != null && msg.request.IsDeleted == false)
                            m_eventHandler.OnError(this, m_servers[m_server], ApiUtils.ServerErrorToEnum(msg.Result), msg.Response);
                    }
                    finally
                    {
                        m_loggedInDoneEvent.Set();
                    }
                }

				// An error response also advances the resubscription queue, so one rejected
				// subscription does not stall the rest.
				checkReconnctRequests();
            }
            catch (Exception ex)
            {
                m_client.Log(LogLevel.Error, ex, "Session.ProcessError exception.");
            }
		}
		/// <summary>
		/// Returns null when the id is unknown, for example after the request was purged.
		/// </summary>
		private Request FindRequest(int subscrId)
		{
			Request request;
			lock (m_requests)
			{
				if (!m_requests.TryGetValue (subscrId, out request))
					request = null;
			}
			return request;
		}

		/// <summary>
		/// The response carries the request id and a result code; on success it also carries a user
		/// id, an optional expiry time and the login type.
		/// </summary>
		private void ProcessLoginResponse(EncodingBuffer buf)
		{
			int subscrId = buf.GetInt ();
			Message msg = new Message ();
			msg.request = FindRequest (subscrId);
			RemoveRequestFromOutstanding(msg.request);

			msg.Result = buf.GetInt();

            if (msg.Result == 0)
            {
                if (m_client.IsDebugLoggingEnabled)
                    m_client.Log(LogLevel.Debug, "Command - Login: ID:{0} OK", msg.request.Id);
				// The user id is read only to advance the buffer.
				int userid = buf.GetInt();
				if (!buf.GetEof())
				{
					bool isEmpty;
					buf.GetDateTime (ref m_expiryTime, out isEmpty, 0);
				}
				m_loginType = (LoginType)buf.GetInt();

				m_isLoggedIn = true;
				m_loggedInDoneEvent.Set();
				if (m_eventHandler != null)
                {
                    if (m_client.IsDebugLoggingEnabled)
                        m_client.Log(LogLevel.Debug , "Command - ProcessLoginResponse id:" + msg.request.Id);
					// The listener gets m_loggedIn as it was before this login, so it is false on
					// the first login and true on re-logins.
					m_eventHandler.OnLoggedIn(this, m_loggedIn);
                }
				m_loggedIn = true;
            }
			else
            {
                ProcessError(msg, buf);
            }

            // The login request is disposed whether the login succeeded or failed.
            msg.request.Dispose();
        }

        private void ProcessLogoutResponse(EncodingBuffer buf)
        {
        }

        /// <summary>
        /// Matches a get or subscribe response to its request. Unknown requests, and requests
        /// already failed (for example by a request timeout), are ignored.
        /// </summary>
        private void ProcessGetResponse(EncodingBuffer buf)
		{
			int id = buf.GetInt();
			Message msg = new Message ();
			msg.request = FindRequest (id);
			RemoveRequestFromOutstanding(msg.request);

			if (msg.request == null || msg.request.IsError)
				return;

			msg.Result = buf.GetInt ();
			if (msg.Result == 0)
			{
                if (m_client.IsDebugLoggingEnabled)
                    m_client.Log(LogLevel.Debug , "Command - Req: ID:{0} Done ok FS:{1} SUB:{2} {3}", msg.request.Id, msg.request.IsFieldSetGet, msg.request.IsSubscription, msg.request.Prl);

				// Field-set responses are parsed and cached by FSPrl in m_fieldSets before the
				// request is notified.
				if (msg.request.IsFieldSetGet)
				{
					FieldInfoSet rs = this.ProcessFieldset(buf);
					m_fieldSets.Add(msg.request.FSPrl, rs);
                    if (!msg.request.IsDeleted)
					    msg.request.OnFieldsetReceived(rs);
				}
				else if (msg.request.Cmd == Request.CmdType.Get)
				{
					if (msg.request.Format == AcceptFormat.Table)
						ProcessFullTable(msg, buf);
					else
						ProcessText(msg, buf);
				}
				else if (msg.request.Cmd == Request.CmdType.Subscribe)
				{
					// The subscription is marked active before its initial table is delivered.
					msg.request.IsSubScribed = true;
					if (msg.request.Format == AcceptFormat.Table)
						ProcessFullTable(msg, buf);
					else
						ProcessText(msg, buf);
				}
			}
			else
			{
                ProcessError(msg, buf);
            }
		}

		/// <summary>
		/// A subscribe response is parsed like a get response and then releases the next queued
		/// resubscription.
		/// </summary>
		private void ProcessSubscribeResponse(EncodingBuffer buf)
		{
			ProcessGetResponse(buf);
			checkReconnctRequests ();
		}

		/// <summary>
		/// Notifies the request that the server has removed it.
		/// </summary>
		private void ProcessUnsubscribeResponse(EncodingBuffer buf)
		{
			var subscrId = buf.GetInt();
			Request request = FindRequest(subscrId);
			this.RemoveRequestFromOutstanding(request);
            if (m_client.IsDebugLoggingEnabled)
                m_client.Log(LogLevel.Debug , "Command - Req: ID:{0} unsubscribed OK {1}", request.Id, request.Prl);
			request.OnDestroyed();
        }

        /// <summary>
        /// A server-initiated logout: the reason defaults to "???" and the result code to 0 when
        /// absent. Only the login type is reset; the socket is left open.
        /// </summary>
        private void ProcessDisconnected(EncodingBuffer buf)
		{
			bool isEmpty;
			string reason;
			buf.GetString(out reason, out isEmpty);
			if (isEmpty)
				reason = "???";
			Int64 result = 0;
			if (!buf.GetEof())
				buf.GetInt64(out result, out isEmpty);
			if (m_eventHandler != null)
				m_eventHandler.OnLoggedOut(this, m_servers[m_server], ApiUtils.ServerErrorToEnum ((int)result), reason);
			m_loginType = LoginType.Unknown;
		}

		/// <summary>
		/// Sets the reference time added to timestamp fields of later live updates; full tables
		/// carry their own reference time.
		/// </summary>
		private void ProcessReset(EncodingBuffer buf)
		{
			bool isEmpty;
			buf.GetInt64 (out m_reference_time, out isEmpty);
		}

		/// <summary>
		/// Decodes a live update message into one update per record. Requests with
		/// MinTimeBetweenUpdates set go through aggregation; for the others, all updates are
		/// delivered together in a single OnRecordUpdate call at the end.
		/// </summary>
		private void ProcessUpdate(EncodingBuffer buf)
		{
            StringBuilder keyBuilder = new StringBuilder();
            List<Update> updates = new List<Update>();

            // subscrid
            int id = buf.GetInt();

            Request request = FindRequest(id);

            if (request == null)
                return;

			m_avgMessageSizeTotal += buf.Length;
			m_avgMessageSizeCount++;

			while (!buf.GetEof())
            {
                m_numUpdates ++;
                UInt64 recordId;
				bool isEmpty;
				// An empty record id means the same record as this request's previous update.
				buf.GetUInt64 (out recordId, out isEmpty);
				if (isEmpty)
					recordId = request.LastRecordId;
                request.LastRecordId = recordId;

				// The low five bits of flags give the field count, extended by the next byte when
				// 0x80 is set: flags 0x83 then 0x10 give (3 << 8) + 16 = 784 fields. Bits 5-6 hold
				// the update type.
				byte flags = buf.GetByte();
                int numFields = flags & 0x1f;
                if ((flags & 0x80) != 0)
                    numFields = (numFields << 8) + buf.GetByte();
				UpdateType updateType = (UpdateType)((flags >> 5) & 3);
				Field [] fields = new Field[numFields];
				string key = null;
				int fldCount = 0;
				for (; numFields > 0; numFields--)
                {
					m_numFieldUpdates ++;
					int fieldId = buf.GetInt();
					Field field = new Field();
					// The field id indexes the request's field set, and the value is decoded with
					// the session's current reference time.
					field.FieldInfo = request.FieldSet[fieldId];
                    GetFieldValue(buf, field.FieldInfo, request.Dictionary, out field.m_value, m_reference_time);
					fields[fldCount++] = field;
                }
                // Build key for update
				if (!request.Keys.TryGetValue(recordId, out key))
				{
					// The key is built only the first time a record id is seen, then cached in
					// request.Keys.
					key = buildKey(keyBuilder, request, fields);
					request.Keys[recordId] = key;
				}

				if (request.MinTimeBetweenUpdates != 0)
				{
					AggregateRecordUpdate(request, updateType, recordId, fields);
				}
				else
				{
					Update update = new Update();
					update.UpdateType = updateType;
					update.RecordId = recordId;
					update.Fields = fields;
					update.Key = key;
					updates.Add (update);
				}
			}
			if (request.MinTimeBetweenUpdates == 0 && !request.IsDeleted)
			{
                request.OnRecordUpdate(updates);
			}
        }
		/// <summary>
		/// Joins key field values in field-set order with '/', using &lt;NULL&gt; for a key field
		/// that is absent or null. For example, "X" and an absent field give "X/&lt;NULL&gt;"; with
		/// no key fields the result is null.
		/// </summary>
		private String buildKey(StringBuilder keyBuilder, Request req, Field[] fields)
		{
			bool first = true;
			keyBuilder.Length = 0;
			foreach (FieldInfo k in req.FieldSet.KeyFields)
			{
				if (!first)
				{
					keyBuilder.Append ('/');
				}
				first = false;
				bool found = false;
				foreach (Field f in fields)
				{
					if (object.Equals (f.FieldInfo, k))
					{
						found = true;
						if (f.Value == null || f.Value == DBNull.Value)
						{
							keyBuilder.Append ("<NULL>");
						}
						else
						{
							keyBuilder.Append (f.Value);
						}
						break;
					}
				}
				if (!found)
				{
					keyBuilder.Append ("<NULL>");
				}
			}
			if (keyBuilder.Length != 0)
				return keyBuilder.ToString();
			else
				return null;
        }

        /// <summary>
        /// Tells the request that its table was cleared.
        /// </summary>
        private void ProcessClear(EncodingBuffer buf)
		{
			int subscrId = buf.GetInt ();
			Request request = FindRequest (subscrId);
            request.OnClearTable();
        }


		/// <summary>
		/// Parses a field-set definition: one leading byte is skipped, then each field has a name,
		/// a flags byte and a length, and fields are numbered by position.
		/// </summary>
		private FieldInfoSet ProcessFieldset(EncodingBuffer buf)
		{
            List<FieldInfo> fs = new List<FieldInfo>();
			buf.GetByte();

			int index = 0;

            int keyNum = 0;

			while (!buf.GetEof())
            {
                FieldInfo info = new FieldInfo();
                fs.Add(info);

                info.Index = index;
				string tag;
				bool isEmpty;
				buf.GetString (out tag, out isEmpty);
				info.Name = tag;
                    byte flags = buf.GetByte();

					info.Flags = 0;
					// 0x80 marks a field hidden, and 0x40 marks a key field numbered by its order
					// among key fields. The low four bits are the type, with LongIndicator meaning
					// the type follows in its own byte.
					if ((flags & 0x80) != 0)
						info.Flags |= FieldFlags.Hidden;

					if ((flags & 0x40) != 0)
                    {
						info.Flags |= FieldFlags.Key;
                        info.KeyNum = keyNum++;
                    }
                    else
                    {
                        info.KeyNum = 0;
                    }
				info.InternalType = (FieldInfo.InternalFieldType)(flags & 0xf);
				if (info.InternalType == FieldInfo.InternalFieldType.LongIndicator)
					info.InternalType = (FieldInfo.InternalFieldType)buf.GetByte();
				info.Type = this.InternalType2Public(info.InternalType);
                info.Length = buf.GetInt();

                if (info.InternalType == FieldInfo.InternalFieldType.Blob)
                {
                    info.Length = info.Length * 2;
                }
                info.SortNum = 0;

                index++;
            }
			return new FieldInfoSet (fs);
		}

		/// <summary>
		/// Flag 0x80 selects the change-table layout, and 0x40 means the rest of the message is
		/// zlib-compressed; the rest is then inflated into a new EncodingBuffer read from its
		/// start.
		/// </summary>
		private void ProcessFullTable(Message msg, EncodingBuffer buf)
		{
			byte flags = buf.GetByte();
			bool isChangeTable = (flags & 0x80) != 0;
			if ((flags & 0x40) != 0)
			{
				// Payload is compressed, inflate it into a new buffer
				using (MemoryStream compressed = new MemoryStream(buf.Buffer, buf.GetPos(), buf.Length - buf.GetPos()))
				using (ZLibStream zlib = new ZLibStream(compressed, CompressionMode.Decompress))
				{
					byte[] chunk = new byte[32768];
					using (MemoryStream inflated = new MemoryStream())
					{
						int read = zlib.Read(chunk, 0, chunk.Length);
						while (read != 0)
						{
							inflated.Write(chunk, 0, read);
							read = zlib.Read(chunk, 0, chunk.Length);
						}
						byte[] data = inflated.ToArray();
						buf = new EncodingBuffer();
						buf.Init(data, data.Length);
					}
				}
			}
			if (isChangeTable)
				ProcessFullChangeTable(msg, buf);
			else
				ProcessFullNormalTable(msg, buf);
		}

		/// <summary>
		/// Parses an initial table in which each record lists its own fields. All records are
		/// delivered in one OnRecordUpdate call, or via aggregation, between OnInitTable and
		/// OnTableFilled.
		/// </summary>
		private void ProcessFullNormalTable(Message msg, EncodingBuffer buf)
		{
			StringBuilder keyBuilder = new StringBuilder();
			List<Update> updates = new List<Update>();
			long lastRecordId = 0;
			bool isEmpty;
			long referenceTime;
			buf.GetInt64(out referenceTime, out isEmpty);
			int numRecords = buf.GetInt();
			FieldInfoSet fieldSet = msg.request.FieldSet;
			if (!msg.request.IsDeleted)
				msg.request.OnInitTable(numRecords);

			// Record ids are delta coded: stored values 5, 2 and 3 decode to ids 5, 7 and 10.
			while (!buf.GetEof())
			{
				m_numUpdates++;
				long recordId;
				buf.GetInt64(out recordId, out isEmpty);
				// Record ids are delta coded
				recordId += lastRecordId;
				lastRecordId = recordId;
				int numFields = buf.GetInt();
				Field[] fields = new Field[numFields];
				int fldCount = 0;
				for (; numFields > 0; numFields--)
				{
					m_numFieldUpdates++;
					Field field = new Field();
					int fieldId = buf.GetInt();
					field.FieldInfo = fieldSet[fieldId];
					GetFieldValue(buf, field.FieldInfo, msg.request.Dictionary, out field.m_value, referenceTime);
					fields[fldCount++] = field;
				}
				// Keys are rebuilt for every record of a full table, replacing any cached key.
				string key = buildKey(keyBuilder, msg.request, fields);
				msg.request.Keys[(UInt64)recordId] = key;
				if (msg.request.MinTimeBetweenUpdates != 0)
				{
					AggregateRecordUpdate(msg.request, UpdateType.Initial, (UInt64)recordId, fields);
				}
				else
				{
					Update update = new Update();
					update.UpdateType = UpdateType.Initial;
					update.RecordId = (UInt64)recordId;
					update.Fields = fields;
					update.Key = key;
					updates.Add(update);
				}
			}
			if (msg.request.MinTimeBetweenUpdates == 0 && !msg.request.IsDeleted)
				msg.request.OnRecordUpdate(updates);
			if (!msg.request.IsDeleted)
				msg.request.OnTableFilled();
		}

		/// <summary>
		/// Parses an initial table in which each record holds only the fields changed from the
		/// previous record; one array indexed by field id carries the other values forward.
		/// </summary>
		private void ProcessFullChangeTable(Message msg, EncodingBuffer buf)
		{
			StringBuilder keyBuilder = new StringBuilder();
			bool firstRecord = true;
			List<Update> updates = new List<Update>();
			long lastRecordId = 0;
			bool isEmpty;
			long referenceTime;
			buf.GetInt64(out referenceTime, out isEmpty);
			int numRecords = buf.GetInt();
			FieldInfoSet fieldSet = msg.request.FieldSet;
			if (!msg.request.IsDeleted)
				msg.request.OnInitTable(numRecords);

			// Each record only carries the fields that changed since the previous one
			Field[] fields = new Field[fieldSet.Count];
			while (!buf.GetEof())
			{
				m_numUpdates++;
				long recordId;
				buf.GetInt64(out recordId, out isEmpty);
				recordId += lastRecordId;
				lastRecordId = recordId;
				for (int numFields = buf.GetInt(); numFields > 0; numFields--)
				{
					m_numFieldUpdates++;
					Field field = new Field();
					int fieldId = buf.GetInt();
					field.FieldInfo = fieldSet[fieldId];
					GetFieldValue(buf, field.FieldInfo, msg.request.Dictionary, out field.m_value, referenceTime);
					// Storing by field id overwrites the inherited value for that field only.
					fields[fieldId] = field;
				}
				string key = buildKey(keyBuilder, msg.request, fields);
				// After the first record, slots still lacking a FieldInfo are filled with a
				// valueless Field for that field, so every later record inherits a complete set.
				if (firstRecord)
				{
					for (int i = 0; i < fieldSet.Count; i++)
					{
						if (fields[i].FieldInfo == null)
						{
							Field empty = new Field();
							empty.FieldInfo = fieldSet[i];
							fields[i] = empty;
						}
					}
				}
				msg.request.Keys[(UInt64)recordId] = key;
				if (msg.request.MinTimeBetweenUpdates != 0)
				{
					AggregateRecordUpdate(msg.request, UpdateType.Initial, (UInt64)recordId, fields);
				}
				else
				{
					Update update = new Update();
					update.UpdateType = UpdateType.Initial;
					update.RecordId = (UInt64)recordId;
					update.Fields = fields;
					update.Key = key;
					updates.Add(update);
				}
				firstRecord = false;
				// The next record starts from a copy, so the array already placed in this record's
				// Update is not changed by later records.
				fields = (Field[])fields.Clone();
			}
			if (msg.request.MinTimeBetweenUpdates == 0 && !msg.request.IsDeleted)
				msg.request.OnRecordUpdate(updates);
			if (!msg.request.IsDeleted)
				msg.request.OnTableFilled();
		}

		/// <summary>
		/// Handles text responses: no payload yields OnText(null). Otherwise a length-prefixed zlib
		/// payload is inflated and read as UTF-8 JSON, or loaded as XML and returned as plain news
		/// text for Text format or as raw XML otherwise.
		/// </summary>
		private void ProcessText(Message msg, EncodingBuffer buf)
		{
			if (buf.GetEof())
			{
				if (!msg.request.IsDeleted)
					msg.request.OnText(null);
				return;
			}
			UInt64 length;
			bool isEmpty;
			buf.GetUInt64(out length, out isEmpty);
			try
			{
				using (MemoryStream compressed = new MemoryStream(buf.Buffer, buf.GetPos(), (int)length))
				using (ZLibStream zlib = new ZLibStream(compressed, CompressionMode.Decompress))
				{
					if (msg.request.Format == AcceptFormat.Json)
					{
						using (StreamReader reader = new StreamReader(zlib, Encoding.UTF8))
						{
							string json = reader.ReadToEnd();
							if (!msg.request.IsDeleted)
								msg.request.OnText(json);
						}
					}
					else
					{
						XmlReader xmlReader = XmlReader.Create(zlib);
						XmlDocument doc = new XmlDocument();
						doc.Load(xmlReader);
						string text = msg.request.Format == AcceptFormat.Text ? ConvertNewsXmlToText(doc) : doc.InnerXml;
						if (!msg.request.IsDeleted)
							msg.request.OnText(text);
					}
				}
			}
			catch (Exception ex)
			{
				msg.request.OnError(Error.ServerUnknownError, "Error parsing news article: " + ex.Message);
			}
		}

		/// <summary>
		/// Builds "headline\r\n\r\nbody" from a NewsML document, preferring the pre element over
		/// the whole body content. Missing parts are empty; for example, headline "H" and body "B"
		/// give "H\r\n\r\nB".
		/// </summary>
		private string ConvertNewsXmlToText(XmlDocument xml)
		{
			XmlNode node = xml.SelectSingleNode("/NewsML/NewsItem/NewsComponent/NewsLines/HeadLine");
			string headline = node != null ? node.InnerText : null;
			if (headline == null)
				headline = "";

			node = xml.SelectSingleNode("/NewsML/NewsItem/NewsComponent/ContentItem/DataContent/body/body.content/pre");
			if (node == null)
				node = xml.SelectSingleNode("/NewsML/NewsItem/NewsComponent/ContentItem/DataContent/body/body.content");
			string separator = "\r\n\r\n";
			string body = node != null ? node.InnerText : null;
			if (body == null)
				body = string.Empty;
			return headline + separator + body;
		}

		/// <summary>
		/// Unsigned 16- and 32-bit wire types are exposed as Int32 and Int64, and the dictionary,
		/// list and blob types as strings.
		/// </summary>
		private FieldType InternalType2Public(FieldInfo.InternalFieldType intType)
		{
			switch (intType)
			{
				case FieldInfo.InternalFieldType.Bool:
					return FieldType.Bool;
				case FieldInfo.InternalFieldType.UInt16:
					return FieldType.Int32;
				case FieldInfo.InternalFieldType.UInt32:
					return FieldType.Int64;
				case FieldInfo.InternalFieldType.Double:
					return FieldType.Double;
				case FieldInfo.InternalFieldType.String:
					return FieldType.String;
				case FieldInfo.InternalFieldType.Link:
					return FieldType.Link;
				case FieldInfo.InternalFieldType.Timestamp:
					return FieldType.Timestamp;
				case FieldInfo.InternalFieldType.Time:
					return FieldType.Time;
				case FieldInfo.InternalFieldType.Date:
					return FieldType.Date;
				case FieldInfo.InternalFieldType.DictionaryString:
					return FieldType.String;
				case FieldInfo.InternalFieldType.DictionaryStringList:
					return FieldType.String;
				case FieldInfo.InternalFieldType.Blob:
					return FieldType.String;
				default:
					throw new RenlefenExceptionGeneral("Unhandled internal fieldtype:" + intType);
			}
		}

		/// <summary>
		/// Decodes one field value by its internal type, and an empty marker gives null. Timestamps
		/// add the reference time to the delta, times are milliseconds after today's local
		/// midnight, and dates are milliseconds after the local epoch.
		/// </summary>
		private void GetFieldValue(EncodingBuffer buf, FieldInfo field, EncodingDictionary dict, out object value, long referenceTime)
		{
			field.Type = InternalType2Public(field.InternalType);
			bool isEmpty;
			switch (field.InternalType)
			{
				case FieldInfo.InternalFieldType.Bool:
				{
					bool boolValue;
					buf.GetBool(out boolValue, out isEmpty);
					value = isEmpty ? null : (object)boolValue;
					break;
				}
				case FieldInfo.InternalFieldType.UInt16:
				{
					UInt64 intValue;
					buf.GetUInt64(out intValue, out isEmpty);
					value = isEmpty ? null : (object)(int)intValue;
					break;
				}
				case FieldInfo.InternalFieldType.UInt32:
				{
					UInt64 longValue;
					buf.GetUInt64(out longValue, out isEmpty);
					value = isEmpty ? null : (object)(long)longValue;
					break;
				}
				case FieldInfo.InternalFieldType.Double:
				{
					// Doubles are returned as double or decimal according to the client's
					// NumberFormat.
					if (m_client.NumberFormat == typeof(double))
					{
						double doubleValue;
						buf.GetDouble(out doubleValue, out isEmpty);
						value = isEmpty ? null : (object)doubleValue;
					}
					else
					{
						decimal decimalValue = buf.GetDecimal(out isEmpty);
						value = isEmpty ? null : (object)decimalValue;
					}
					break;
				}
				case FieldInfo.InternalFieldType.String:
				case FieldInfo.InternalFieldType.Link:
				{
					string stringValue;
					buf.GetString(out stringValue, out isEmpty);
					value = isEmpty ? null : stringValue;
					break;
				}
				case FieldInfo.InternalFieldType.Timestamp:
				{
					long timestamp;
					buf.GetInt64(out timestamp, out isEmpty);
					// For example, a delta of 500 with reference time 1000 gives the epoch plus
					// 1500 ms, which is then shifted to local time.
					value = isEmpty ? null : (object)ToLocalTimestamp(EncodingBuffer.RenlefenEpochUtc.AddMilliseconds(timestamp + referenceTime));
					break;
				}
				case FieldInfo.InternalFieldType.Time:
				{
					long time;
					buf.GetInt64(out time, out isEmpty);
					if (isEmpty)
					{
						value = null;
					}
					else
					{
						// Time of day relative to today's midnight
						DateTime now = DateTime.Now;
						DateTime midnight = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0, DateTimeKind.Unspecified);
						value = midnight.AddMilliseconds(time);
					}
					break;
				}
				case FieldInfo.InternalFieldType.Date:
				{
					long date;
					buf.GetInt64(out date, out isEmpty);
					value = isEmpty ? null : (object)EncodingBuffer.RenlefenEpochLocal.AddMilliseconds(date);
					break;
				}
				case FieldInfo.InternalFieldType.DictionaryString:
				{
					string stringValue;
					buf.GetString(dict, out stringValue, out isEmpty);
					value = isEmpty ? null : stringValue;
					break;
				}
				case FieldInfo.InternalFieldType.DictionaryStringList:
				{
					UInt64 count;
					buf.GetUInt64(out count, out isEmpty);
					if (isEmpty)
					{
						value = null;
						break;
					}
					// Non-empty list items are joined with commas and cut to the field length. For
					// example, with length 5, "AB", "CD" and "EF" join to "AB,CD,EF" and become
					// "AB,CD".
					StringBuilder list = new StringBuilder();
					for (; count != 0; count--)
					{
						string item;
						buf.GetString(dict, out item, out isEmpty);
						if (!isEmpty)
						{
							if (list.Length != 0)
								list.Append(',');
							list.Append(item);
						}
					}
					value = list.Length > field.Length ? list.ToString().Substring(0, field.Length) : list.ToString();
					break;
				}
				case FieldInfo.InternalFieldType.Blob:
				{
					string blob;
					buf.GetBinary(out blob, out isEmpty);
					value = isEmpty ? null : blob;
					break;
				}
				default:
					value = null;
					break;
			}
		}

		/// <summary>
		/// Converts a UTC-based time to local time using an offset computed once per session from
		/// the current time; with +1 h, 12:00 becomes 13:00 of kind Local. Inputs already of kind
		/// Local, or a zero offset, are returned unchanged.
		/// </summary>
		private DateTime ToLocalTimestamp(DateTime input)
		{
			if (input.Kind == DateTimeKind.Local)
				return input;
			if (m_utcDiff == long.MinValue)
			{
				TimeSpan offset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
				m_utcDiff = offset.Ticks;
			}
			if (m_utcDiff == 0)
				return input;
			return new DateTime(input.Ticks + m_utcDiff, DateTimeKind.Local);
		}

		/// <summary>
		/// Starts the aggregate thread only if none is running; Close stops it and clears the
		/// field.
		/// </summary>
		internal void StartAggThread()
		{
			if (m_aggregateThread == null)
			{
				if (m_client.IsDebugLoggingEnabled)
					m_client.Log(LogLevel.Debug, "Session Aggregate thread started");
				m_aggregateThread = new Thread(AggregateThread);
				m_aggregateThread.IsBackground = true;
				m_aggregateThread.Name = "aggregateThread";
				m_aggregateThread.Start();
			}
		}

		internal void DestroyRequest(Request request)
		{
			request.DisposeFromSession(true);
		}

		/// <summary>
		/// Sends a request's command. Sends are serialized by m_clientLock, and nothing is sent
		/// once Close has begun. The request is recorded as outstanding before sending, so its
		/// reply cannot arrive before it can be matched.
		/// </summary>
		internal void ExecuteCommand(Request request, EncodingBuffer buf)
		{
			lock (m_clientLock)
			{
				if (m_closing)
					return;
				RequestTMOItem item = new RequestTMOItem();
				item.request = request;
				item.timestamp = DateTime.Now;
				lock (m_outStandingrequests)
				{
					m_outStandingrequests.Add(item);
				}
				SendBuffer(buf);
			}
		}

		/// <summary>
		/// Disposes every request from a snapshot taken under the lock, so disposal runs outside
		/// the lock and does not disturb the enumeration.
		/// </summary>
		private void DestroyAllRequests()
		{
			Dictionary<int, Request> copy = new Dictionary<int, Request>(200);
			lock (m_requests)
			{
				foreach (KeyValuePair<int, Request> kvp in m_requests)
				{
					copy.Add(kvp.Key, kvp.Value);
				}
			}
			foreach (KeyValuePair<int, Request> kvp in copy)
			{
				kvp.Value.DisposeFromSession(false);
			}
		}

		/// <summary>
		/// Runs once. m_IsDisposed is set before Disconnect so that Close destroys all requests
		/// instead of keeping subscriptions; the session is then removed from the client and the
		/// wait events released.
		/// </summary>
		private void Deinit()
		{
			if (m_IsDisposed)
				return;
			m_IsDisposed = true;
			if (m_reconnectTimer != null)
				m_reconnectTimer.Dispose();
			Disconnect();
			m_client.DestroySession(this);
			m_connectDoneEvent.Close();
			m_connectDoneEvent.Dispose();
			m_loggedInDoneEvent.Dispose();
		}

		public void Dispose()
		{
			if (!IsDisposed)
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}
		}

		private void Dispose(bool disposing)
		{
			Deinit();
		}

		/// <summary>
		/// The finalizer tears the session down through the same Deinit path as Dispose.
		/// </summary>
		~Session()
		{
			Dispose(false);
		}

		public Type NumberFormat
		{
			get { return m_client.NumberFormat; }
		}

		/// <summary>
		/// Entry of m_outStandingrequests: the request and the time its command was sent.
		/// </summary>
		private class RequestTMOItem
		{
			public Request request;
			public DateTime timestamp;
		}
    }
}
