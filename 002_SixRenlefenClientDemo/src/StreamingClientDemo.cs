/*
 * Runs one streaming session against the configured servers. Run creates a Client with its own
 * MyLogger, then creates a session with this object as the event listener. It connects, logs in
 * and polls the console until Ctrl+F. Requests are created in OnLoggedIn on the first login only,
 * with one DataListener per path, stored in m_dataListeners under the request Id. The key loop,
 * OnDisconnected and OnLoggedIn reach that dictionary under a lock on it. RunAsync connects
 * asynchronously and sets m_isAsync, so OnConnected performs the login.
 */
#region

using System;
using System.Collections.Generic;
using System.Threading;

#endregion

namespace Six.Renlefen.Client.Demo
{
    /// <summary>
    /// Very simple client demonstrating the streaming api
    /// </summary>
    public class StreamingClientDemo : ISessionEventListener
    {
        private Client m_client;
        private ISession m_session;
        private MyLogger m_ml;
        /// <summary>
        /// Holds the DataListeners keyed by request Id. It is filled in OnLoggedIn, reset on
        /// disconnect, toggled by the 'l' key and cleared on quit.
        /// </summary>
        private Dictionary<int, DataListener> m_dataListeners;
        private List<RenlefenServerSettings> m_servers;
        private ProxySettings m_proxy;
        private ReconnectStrategy m_reconnectStrategy;
        private int m_reconnectIntervalInSec;
        private List<string> m_prls;
        private string m_workDir;
        /// <summary>
        /// Userid
        /// </summary>
        private string m_userId;
        /// <summary>
        /// Password
        /// </summary>
        private string m_password;
        /// <summary>
        /// Do async connection
        /// </summary>
        private bool m_isAsync;

        /// <summary>
        /// Only stores the settings and creates the logger in workDir; no connection is made until
        /// Run or RunAsync.
        /// </summary>
        public StreamingClientDemo(List<RenlefenServerSettings> servers, ProxySettings proxy, ReconnectStrategy reconnectStrategy, int reconnectIntervalInSec, String uid, String pwd, List<String> prls, String workDir)
        {
            m_workDir = workDir;
            m_ml = new MyLogger(m_workDir);
            m_dataListeners = new Dictionary<int, DataListener>(10);
            m_servers = servers;
            m_proxy = proxy;
            m_reconnectStrategy = reconnectStrategy;
            m_reconnectIntervalInSec = reconnectIntervalInSec;
            m_userId = uid;
            m_password = pwd;
            m_prls = prls;
            m_isAsync = false;
        }

        public String TicketQueryCallback()
        {
            return "uniqueticket";
        }

        public void Run()
        {
            m_isAsync = false;
            m_client = new Client();
            Console.WriteLine("Using RENLEFEN API {0}", m_client.Version);
            // Use own logger
            m_client.SetLogging(m_ml);

            // Possibly adjust session and logon values here
            
            // Create session that handles connections and requests
            m_session = m_client.CreateSession(m_servers, m_reconnectStrategy, new TimeSpan(0, 0, m_reconnectIntervalInSec), m_proxy, this);
            // A failed connect disposes the session, client and logger and returns before the key
            // loop.
            try
            {
                m_session.Connect();
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception at connect: " + e.Message);
                m_session.Dispose();
                m_client.Dispose();
                m_ml.Dispose();
                return;
            }
            // Login using classic strategy,
            ClassicLogin cl = new ClassicLogin(m_userId, m_password);
            // Logs in synchronously after a successful Connect; the requests are then created when
            // the session calls OnLoggedIn.
            m_session.Login(cl);

            Console.WriteLine("Waiting for keystroke");
            bool quit = false;
            while (! quit)
            {
                // Polling KeyAvailable keeps ReadKey from blocking, and the 200 ms sleep keeps the
                // loop from spinning while no key is pressed.
                if (Console.KeyAvailable)
                {
                    switch (Console.ReadKey().KeyChar)
                    {
                        // 6 == Ctrl+F
                        case (char)6:
                            quit = true;
                            break;
                        case 'l':
                            // flip logging of data
                            lock (m_dataListeners)
                            foreach (var dataLi in m_dataListeners)
                            {
                                dataLi.Value.LoggaData = ! dataLi.Value.LoggaData;
                            }
                            break;
                    }
                }
                else
                {
                    // sleep
                    Thread.Sleep(200);
                }
            } 

            // Clean up
            m_dataListeners.Clear();
            // The session, then the client, then the logger they were given are disposed, so the
            // logger is disposed last.
            m_session.Dispose();
            m_client.Dispose();
            m_ml.Dispose();
        }

        public void RunAsync()
        {
            // m_isAsync is set before connecting so that OnConnected knows to call LoginAsync.
            // Unlike Run, this path neither prints the version nor catches connect exceptions.
            m_isAsync = true;
            m_client = new Client();
            // Possibly adjust session and logon values here
            
            // Use own logger
            m_client.SetLogging(m_ml);

            // Create session that handles connections and requests
            m_session = m_client.CreateSession(m_servers, m_reconnectStrategy, new TimeSpan(0, 0, m_reconnectIntervalInSec), m_proxy, this);
            // Connect
            m_session.ConnectAsync();
            Console.WriteLine("Waiting for keystroke");
            bool quit = false;
            while (! quit)
            {
                if (Console.KeyAvailable)
                {
                    switch (Console.ReadKey().KeyChar)
                    {
                        // 6 == Ctrl+F
                        case (char)6:
                            quit = true;
                            break;
                        case 'l':
                            // flip logging of data
                            lock (m_dataListeners)
                            foreach (var dataLi in m_dataListeners)
                            {
                                dataLi.Value.LoggaData = ! dataLi.Value.LoggaData;
                            }
                            break;
                    }
                }
                else
                {
                    // sleep
                    Thread.Sleep(200);
                }
            } 

            // Clean up
            m_dataListeners.Clear();
            m_session.Dispose();
            m_client.Dispose();
            m_ml.Dispose();
        }


        #region Implementation of ISessionEventListener
        public void OnError(ISession session, RenlefenServerSettings server, Error errorCode, string errorMessage)
        {
            // Errors are written both to the log and to the console.
            m_ml.OnLogMessage(LogLevel.Info, "StreamingClientDemo.OnError ec:" + errorCode + " em:" + errorMessage);
            Console.WriteLine("OnError ec:" + errorCode + " em:" + errorMessage);
        }

        public void OnConnecting(ISession session, RenlefenServerSettings server, bool reconnecting)
        {
            m_ml.OnLogMessage(LogLevel.Info, "StreamingClientDemo.OnConnecting");
        }

        public void OnConnected(ISession session, RenlefenServerSettings server, bool reconnected)
        {
            m_ml.OnLogMessage(LogLevel.Info, "StreamingClientDemo.OnConnected");
            // In synchronous mode, Run logs in itself, so nothing happens here. In async mode,
            // every connect, including a reconnect, triggers a new LoginAsync.
            if (m_isAsync)
            {
                // Login asynchronously
                ClassicLogin cl = new ClassicLogin(m_userId, m_password);
                m_session.LoginAsync(cl);
            }
        }

        public void OnDisconnected(ISession session, bool unexpected)
        {
            Console.WriteLine("OnDisconnected Unexpected=" + unexpected);
            lock (m_dataListeners)
            foreach (var elem in m_dataListeners)
            {
                // do not remove requests. There will be a new execute after a reconnect
                // this to get fresh data after a disconnect
                elem.Value.Reset();
            }
        }

        public void OnLoggedIn(ISession session, bool reconnected)
        {
            m_ml.OnLogMessage(LogLevel.Info, "StreamingClientDemo.OnLoggedIn");

            // only create the requests if we have not done it before
            if (! reconnected)
            {
                // Each path gets its own DataListener, which also keeps the request made for it.
                // The listener is added under the request Id before Execute. Dictionary.Add throws
                // if an Id is already present.
                foreach (var prl in m_prls)
                {
                    DataListener dl = new DataListener(m_session);
                    dl.Request = m_session.CreateRequest(prl, AcceptFormat.Table, true, dl);
                    lock (m_dataListeners)
                        m_dataListeners.Add(dl.Request.Id, dl);
                    dl.Request.Execute();
                }
            }

            // Possibly continue with requests here
        }

        public void OnLoggedOut(ISession session, RenlefenServerSettings server, Error errorCode, string errorMessage)
        {
            m_ml.OnLogMessage(LogLevel.Info, "StreamingClientDemo.OnLoggeOut ec:" + errorCode + " em:" + errorMessage);
        }

        public void OnTimingInfo(ISession session, ulong pingTurnaroundTime, ulong estimatedDelayTime, ulong queueSize)
        {
            // Only the ping turnaround and delay times are printed; queueSize is ignored.
            Console.WriteLine("ping: " + pingTurnaroundTime + " delay: " + estimatedDelayTime);
        }
        #endregion
    }
}
