using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Six.Renlefen.Client
{
	/// <summary>
	/// Owns every session it creates. Dispose, or the finalizer, disposes all sessions that are
	/// still alive and empties the list.
	/// </summary>
	public class Client : IDisposable
	{
        private readonly List<Session> m_sessions = null;
		private IClientLogging m_logHandler;
        private Type m_numberFormat = typeof(double);

        /// <summary>
        /// Create an instance of a RENLEFEN client.
        /// </summary>
        public Client()
		{
            // Starting capacity only. More sessions can be added.
            m_sessions = new List<Session>(10);
			m_logHandler = null;
		}

        internal List<Session> Sessions { get { return m_sessions; } }

		/// <summary>
		/// Sets logging callback that is called to log messages.
		/// </summary>
		/// <param name="clientLogging">Function callback.</param>
		public void SetLogging(IClientLogging clientLogging)
		{
			m_logHandler = clientLogging;
		}

		internal bool IsDebugLoggingEnabled
		{
			get
			{
				return m_logHandler != null && m_logHandler.IsDebugLoggingEnabled;
			}
		}

		/// <summary>
		/// Never throws to the caller. If string.Format fails on a bad format or argument count, or
		/// the handler throws, the raw format and the exception go to the console.
		/// </summary>
		internal void Log(LogLevel level, string msgFormat, params object[] p)
		{
			try
			{
				if (m_logHandler != null)
				{
					m_logHandler.OnLogMessage(level, string.Format(msgFormat, p));
				}
			}
			catch (Exception ex)
			{
				Console.Out.WriteLine(msgFormat);
				Console.Out.WriteLine(ex);
			}
		}

		/// <summary>
		/// Unlike the overload above, nothing reaches the console when no handler is set. The
		/// console fallback runs only when the handler itself or string.Format throws.
		/// </summary>
		internal void Log(LogLevel level, Exception ex, string msgFormat, params object[] p)
		{
			if (m_logHandler != null)
			{
				try
				{
					m_logHandler.OnLogMessage(level, string.Format(msgFormat, p), ex);
				}
				catch (Exception x)
				{
					Console.Out.WriteLine(ex);
					Console.Out.WriteLine(x);
				}
			}
		}

        /// <summary>
        /// Creates a session and initiates a connection to the RENLEFEN server.
        /// </summary>
        /// <param name="address">Address to the RENLEFEN services. Example: "renlefen://server.example:7271/"</param>
        /// <param name="eventHandler">ISessionEventListener that will provide information about the status of the session.</param>
        /// <returns>
        /// A session object.
        /// </returns>
        /// <exception cref="RenlefenExceptionInvalidParameter">Some other problem occured.</exception>
        /// <remarks>If a SixException is thrown the session is destroyed and can't be reactivated.
        /// For SixExceptionNetwork one possible reason can be that the target machine refuses it.</remarks>
        public ISession CreateSession(string address, ISessionEventListener eventHandler)
        {
            // Defaults: ReconnectNoResubscribe, TimeSpan.MinValue as the interval, and no proxy.
            return CreateSession(address, ReconnectStrategy.ReconnectNoResubscribe, TimeSpan.MinValue, null, eventHandler);
        }

        /// <summary>
        /// Splits a comma-separated list and parses each entry in order, so "a:1,b:2" gives two
        /// settings. The first entry that fails stops parsing.
        /// </summary>
        internal static List<RenlefenServerSettings> ParseAddresses(string address)
        {
            List<RenlefenServerSettings> servers = new List<RenlefenServerSettings>();
            string[] sAddress = address.Split(",".ToCharArray());
            if (sAddress.Length == 0)
            {
                throw new RenlefenExceptionInvalidParameter("Invalid address (" + address + ")");
            }
            RenlefenServerSettings renlefenServerSettings;
            foreach (string s in sAddress)
            {
                try
                {
                    renlefenServerSettings = RenlefenServerSettings.ParseAddress(s);
                    servers.Add(renlefenServerSettings);
                }
                catch (RenlefenExceptionInvalidParameter exc)
                {
                    // Appends the failing entry to the message, so the caller knows which of
                    // several addresses was rejected.
                    throw new RenlefenExceptionInvalidParameter(exc.Message + " (" + s + ")");
                }
            }
            return servers;
        }


        /// <summary>
        /// Creates a session and initiates a connection to the RENLEFEN server.
        /// </summary>
        /// <param name="server">Address to one RENLEFEN server RenlefenServerSettings</param>
        /// <param name="eventHandler">ISessionEventListener that will provide information about the status of the session.</param>
        /// <returns>
        /// A session object.
        /// </returns>
        /// <exception cref="RenlefenExceptionInvalidParameter">Some other problem occured.</exception>
        /// <remarks>If a SixException is thrown the session is destroyed and can't be reactivated.
        /// For SixExceptionNetwork one possible reason can be that the target machine refuses it.</remarks>
        public ISession CreateSession(RenlefenServerSettings server, ISessionEventListener eventHandler)
        {
            return CreateSession(server, ReconnectStrategy.ReconnectNoResubscribe, TimeSpan.MinValue, null, eventHandler);
        }

        /// <summary>
        /// Creates a session and initiates a connection to the RENLEFEN server.
        /// </summary>
        /// <param name="address">Address to the RENLEFEN services. Example: "renlefen://server.example:7271/"</param>
        /// <param name="reconnectStrategy">ReconnectNo, ReconnectKeepSubscriptions or ReconnectNoResubscribe.</param>
        /// <param name="reconnectInterval">Reconnect interval when reconnecting. Min value is 1000 ms.</param>
        /// <param name="eventHandler">SessionEventHandler that will provide information about the status of the session.</param>
        /// <returns>
        /// A session object.
        /// </returns>
        /// <exception cref="RenlefenExceptionInvalidParameter">Some other problem occured.</exception>
        /// <remarks>If a RenlefenException is thrown the session is destroyed and can't be reactivated.
        /// For SixExceptionNetwork one possible reason can be that the target machine refuses it.</remarks>
        public ISession CreateSession(string address, ReconnectStrategy reconnectStrategy, TimeSpan reconnectInterval, ProxySettings proxy, ISessionEventListener eventHandler)
        {
            if (string.IsNullOrEmpty(address))
            {
                throw new RenlefenExceptionInvalidParameter("Address is null or empty");
            }
            // Addresses are parsed before a Session exists, so an invalid address throws without
            // creating or registering a session.
            List<RenlefenServerSettings> servers = ParseAddresses(address);
            var sess = new Session(this);
            // Init runs before the session is added to the list. If Init throws, the session is
            // never registered.
            sess.Init(servers, reconnectStrategy, reconnectInterval, proxy, eventHandler);
            // The list is shared with DestroySession and Deinit, which may run on other threads.
            lock (m_sessions)
            {
                m_sessions.Add(sess);
                if (IsDebugLoggingEnabled)
                {
                    Log(LogLevel.Debug, "CreateSession: numsess {0}", m_sessions.Count);
                }
            }
            return sess;
        }


        /// <summary>
        /// Creates a session and initiates a connection to the RENLEFEN server.
        /// </summary>
        /// <param name="server">Address to one RENLEFEN server RenlefenServerSettings</param>
        /// <param name="reconnectStrategy">ReconnectNo, ReconnectKeepSubscriptions or ReconnectNoResubscribe.</param>
        /// <param name="reconnectInterval">Reconnect interval when reconnecting. Min value is 1000 ms.</param>
        /// <param name="eventHandler">SessionEventHandler that will provide information about the status of the session.</param>
        /// <returns>
        /// A session object.
        /// </returns>
        /// <exception cref="RenlefenExceptionInvalidParameter">Some other problem occured.</exception>
        /// <remarks>If a RenlefenException is thrown the session is destroyed and can't be reactivated.
        /// For SixExceptionNetwork one possible reason can be that the target machine refuses it.</remarks>
        public ISession CreateSession(RenlefenServerSettings server, ReconnectStrategy reconnectStrategy, TimeSpan reconnectInterval, ProxySettings proxy, ISessionEventListener eventHandler)
        {
            if (string.IsNullOrEmpty(server.Address)) 
            {
                throw new RenlefenExceptionInvalidParameter("Address is null or empty");
            }
            if (server.Port == 0 ) 
            {
                throw new RenlefenExceptionInvalidParameter("Port is 0");
            }
            List<RenlefenServerSettings> servers = new List<RenlefenServerSettings>(1);
            servers.Add(server);
            var sess = new Session(this);
            sess.Init(servers, reconnectStrategy, reconnectInterval, proxy, eventHandler);
            lock (m_sessions)
            {
                m_sessions.Add(sess);
                if (IsDebugLoggingEnabled)
                {
                    Log(LogLevel.Debug, "CreateSession: numsess {0}", m_sessions.Count);
                }
            }
            return sess;
        }


        /// <summary>
        /// Creates a session and initiates a connection to the RENLEFEN server.
        /// </summary>
        /// <param name="servers">Addresses to the RENLEFEN servers.</param>
        /// <param name="reconnectStrategy">ReconnectNo, ReconnectKeepSubscriptions or ReconnectNoResubscribe.</param>
        /// <param name="reconnectInterval">Reconnect interval when reconnecting. Min value is 1000 ms.</param>
        /// <param name="eventHandler">SessionEventHandler that will provide information about the status of the session.</param>
        /// <returns>
        /// A session object.
        /// </returns>
        /// <exception cref="RenlefenExceptionInvalidParameter">Some other problem occured.</exception>
        /// <remarks>If a RenlefenException is thrown the session is destroyed and can't be reactivated.
        /// For SixExceptionNetwork one possible reason can be that the target machine refuses it.</remarks>
        public ISession CreateSession(List<RenlefenServerSettings> servers, ReconnectStrategy reconnectStrategy, TimeSpan reconnectInterval, ProxySettings proxy, ISessionEventListener eventHandler)
        {
            // Every entry is checked before any session is created. The list is copied, so later
            // changes to the caller's list do not reach the session. An empty list passes these
            // checks.
            List<RenlefenServerSettings> serversCopy = new List<RenlefenServerSettings>();
            foreach (RenlefenServerSettings server in servers)
            {
                if (string.IsNullOrEmpty(server.Address))
                {
                    throw new RenlefenExceptionInvalidParameter("Address is null or empty");
                }
                if (server.Port == 0)
                {
                    throw new RenlefenExceptionInvalidParameter("Port is 0");
                }
                serversCopy.Add(server);
            }
            var sess = new Session(this);
            sess.Init(serversCopy, reconnectStrategy, reconnectInterval, proxy, eventHandler);
            lock (m_sessions)
            {
                m_sessions.Add(sess);
                if (IsDebugLoggingEnabled)
                {
                    Log(LogLevel.Debug, "CreateSession: numsess {0}", m_sessions.Count);
                }
            }
            return sess;
        }

        /// <summary>
        /// Accepts only Session instances. Any other ISession implementation fails the cast. The
        /// session is disposed before it is removed from the list.
        /// </summary>
        internal void DestroySession(ISession session)
		{
            Session s = (Session)session;
            s.Dispose();
            lock (m_sessions)
            {
                m_sessions.Remove(s);
                if (IsDebugLoggingEnabled)
                {
                    Log(LogLevel.Debug, "DestroySession: numsess {0}", m_sessions.Count);
                }
            }
        }

        private void Deinit()
		{
            lock (m_sessions)
            {
                // Iterates over a copy. Monitor locks are reentrant, so a Dispose that removes
                // itself from m_sessions on this thread will not break the enumeration.
                foreach (var sess in new List<Session>(m_sessions))
                {
                    if (!sess.IsDisposed)
                    {
                        sess.Dispose();
                    }
                }
                m_sessions.Clear();
            }
        }

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The disposing flag is not used. Explicit disposal and finalization run the same Deinit.
		/// </summary>
		private void Dispose(Boolean disposing)
		{
			this.Deinit();
		}

		~Client()
		{
			this.Dispose(false);
		}

		/// <summary>
		/// File version followed by process bitness and platform, e.g. "&lt;fileversion&gt; 64b
		/// Windows". IntPtr.Size of 8 means a 64-bit process. Any Unix platform is reported as
		/// Linux. If the location or version lookup fails, "????" is returned.
		/// </summary>
		public string Version
		{
			get
			{
				String version = "????";
				try
				{
                    if (GetType().Assembly != null && GetType().Assembly.Location != null)
                    {
                        version = FileVersionInfo.GetVersionInfo(GetType().Assembly.Location).FileVersion;
						if (IntPtr.Size == 8)
						{
							version += " 64b";
						}
						else
						{
							version += " 32b";
						}
						if (Environment.OSVersion.Platform == PlatformID.Unix)
						{
							version += " Linux";
						}
						else
						{
							version += " Windows";
						}
					}
				}
				catch (Exception)
				{
				}
				return version;
			}
		}

        /// <summary>
        /// Only double and decimal are accepted. Any other type, including null, throws and keeps
        /// the previous value.
        /// </summary>
        public Type NumberFormat
        {
            get
            {
                return m_numberFormat; 
            }
            set
            {
                if (value == typeof(double) || value == typeof(decimal))
                {
                    m_numberFormat = value;
                }
                else
                {
                    throw new RenlefenExceptionInvalidParameter("Invalid number format");
                }
            }
        }
    }
}
