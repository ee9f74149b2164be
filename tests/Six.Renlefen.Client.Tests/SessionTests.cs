/*
 * Tests the life of a session against the test server, a local proxy Relay and FakePeer, a peer
 * that sends chosen messages: address forms, connecting, proxies, login strategies, pings,
 * reconnects, a server logoff and timeouts. Most checks read the event strings Rec records, such
 * as "Disconnected True" or "Error Timeout", and wait for the asynchronous ones with WaitFor.
 * Logger collects log texts under a lock so that tests can search them while the client keeps
 * logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Six.Renlefen.Client.Tests
{
	public class SessionTests : ServerTest
	{
		/// <summary>
		/// Keeps only the message text and drops the level and exception; debug logging is always
		/// on so that debug lines such as the CreateSession count get recorded.
		/// </summary>
		private class Logger : IClientLogging
		{
			private readonly List<string> m_lines = new List<string>();
			public string[] Lines { get { lock (m_lines) return m_lines.ToArray(); } }
			public void OnLogMessage(LogLevel level, string text) { lock (m_lines) m_lines.Add(text); }
			public void OnLogMessage(LogLevel level, string text, Exception ex) { lock (m_lines) m_lines.Add(text); }
			public bool IsDebugLoggingEnabled { get { return true; } }
		}

		[Fact]
		public void CreateSessionTakesEveryAddressFormAndClientDisposeEndsItsSessions()
		{
			Logger logger = new Logger();
			Client.SetLogging(logger);
			int port = Server.Port;
			// The four forms are host:port, service@IPv4:port, bracketed IPv6 and a
			// comma-separated list.
			foreach (string address in new[] { "localhost:" + port, "svc@127.0.0.1:" + port, "[::1]:" + port, "127.0.0.1:" + port + ",localhost:" + port })
			{
				ISession session = Client.CreateSession(address, Rec);
				session.Connect();
				Assert.True(session.IsConnected, address);
			}
			// The debug log counts sessions, so after the fourth one it reads "numsess 4".
			Assert.Contains("CreateSession: numsess 4", logger.Lines);
			// An address without a port is refused, both as a string and as settings with only
			// Address set.
			Assert.Throws<RenlefenExceptionInvalidParameter>(() => Client.CreateSession("localhost", Rec));
			Assert.Throws<RenlefenExceptionInvalidParameter>(() => Client.CreateSession(new RenlefenServerSettings { Address = "localhost" }, Rec));
			// Sessions are copied first so that they can still be checked after Client.Dispose.
			List<Session> sessions = new List<Session>(Client.Sessions);
			Client.Dispose();
			Assert.All(sessions, s => Assert.True(s.IsDisposed));
			// Each of the four sessions ended by Dispose reports "Disconnected False", while a
			// lost connection further down reports "Disconnected True".
			Assert.Equal(4, Rec.Events.Count(e => e == "Disconnected False"));
		}

		[Fact]
		public void ConnectReportsTheServerOrItsAbsence()
		{
			ISession session = Client.CreateSession("127.0.0.1:" + Server.Port, Rec);
			session.Connect();
			Assert.True(session.IsConnected);
			Rec.WaitFor("Connected False");
			// Connect returns already connected, and the events that follow are exactly these two.
			Assert.Equal(new[] { "Connecting False 127.0.0.1", "Connected False" }, Rec.Events);

			// Binding port 0 gets a free port, and stopping the listener leaves nothing on it, so
			// the connection is refused.
			TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
			closed.Start();
			int port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
			closed.Stop();
			ISession refused = Client.CreateSession("127.0.0.1:" + port, Rec);
			Assert.Throws<RenlefenExceptionConnect>(() => refused.Connect());
			Assert.Contains("Error Connect", Rec.Events);
		}

		[Theory]
		[InlineData(ProxyType.SOCKS4, null)]
		[InlineData(ProxyType.SOCKS4A, null)]
		[InlineData(ProxyType.SOCKS5, "user")]
		[InlineData(ProxyType.HTTP, null)]
		public void ConnectsThroughAProxy(ProxyType type, string user)
		{
			Relay relay = new Relay(type, false);
			// A password is set only along with a user name, which here is the SOCKS5 case alone.
			ProxySettings proxy = new ProxySettings { Type = type, Address = "127.0.0.1", Port = relay.Port, Username = user, Password = user == null ? null : "secret" };
			ISession session = Client.CreateSession("127.0.0.1:" + Server.Port, ReconnectStrategy.ReconnectNoResubscribe, TimeSpan.MinValue, proxy, Rec);
			session.Connect();
			session.Login(new ClassicLogin("demo", "demo"));
			Assert.True(session.IsLoggedIn);
		}

		[Fact]
		public void RefusingProxyGivesAProxyError()
		{
			Relay relay = new Relay(ProxyType.SOCKS4, true);
			ProxySettings proxy = new ProxySettings { Type = ProxyType.SOCKS4, Address = "127.0.0.1", Port = relay.Port };
			ISession session = Client.CreateSession("127.0.0.1:" + Server.Port, ReconnectStrategy.ReconnectNoResubscribe, TimeSpan.MinValue, proxy, Rec);
			Assert.Throws<RenlefenExceptionProxy>(() => session.Connect());
			Assert.Contains("Error Proxy", Rec.Events);
		}

		[Fact]
		public void LoginWithEachStrategyAndRefusedCredentials()
		{
			string address = "127.0.0.1:" + Server.Port;
			ISession early = Client.CreateSession(address, Rec);
			early.Connect();
			// Creating a request before login throws NotLoggedIn.
			Assert.Throws<RenlefenExceptionNotLoggedIn>(() => early.CreateRequest("/rt/stock", AcceptFormat.Table, false, Rec));

			foreach (ILoginStrategy login in new ILoginStrategy[] { new ClassicLogin("demo", "demo"), new ClassicLogin("trader", "secret", "WS1"), new TicketQueryLogin(() => "uniqueticket", "WS1") })
			{
				ISession session = Client.CreateSession(address, Rec);
				session.Connect();
				session.Login(login);
				Assert.True(session.IsLoggedIn);
				// Ticket login yields LoginType.Ticket, and both password forms yield
				// LoginType.Password.
				Assert.Equal(login is TicketQueryLogin ? LoginType.Ticket : LoginType.Password, session.LoginType);
			}

			ISession wrong = Client.CreateSession(address, Rec);
			wrong.Connect();
			// A wrong password fails Login and is recorded as ServerInvalidTicket.
			Assert.Throws<RenlefenExceptionNotLoggedIn>(() => wrong.Login(new ClassicLogin("demo", "wrong")));
			Assert.Contains("Error ServerInvalidTicket", Rec.Events);

			Recorder async = new Recorder();
			ISession later = Client.CreateSession(address, async);
			// The async calls return at once, so the test waits for the Connected and LoggedIn
			// events instead.
			later.ConnectAsync();
			async.WaitFor("Connected False");
			later.LoginAsync(new ClassicLogin("demo", "demo"));
			async.WaitFor("LoggedIn False");
		}

		[Fact]
		public void TicketQueryLoginAsksForAFreshTicketEachLogin()
		{
			int calls = 0;
			// The ticket function is called each time Credentials is read, so successive reads
			// give "1" and then "2".
			TicketQueryLogin login = new TicketQueryLogin(() => (++calls).ToString(), "WS1");
			Assert.Equal("1", login.Credentials.Ticket);
			Assert.Equal("2", login.Credentials.Ticket);
			// An empty ticket becomes "na", and a throwing ticket function yields "error" rather
			// than an exception.
			Assert.Equal("na", new TicketQueryLogin(() => "", null).Credentials.Ticket);
			Assert.Equal("error", new TicketQueryLogin(() => { throw new InvalidOperationException(); }, null).Credentials.Ticket);
			Assert.Equal(LoginType.Standard, new ClassicLogin("a", "b").Credentials.Type);
			// A third argument, even an empty one, makes the type StandardWithWorkstation.
			Assert.Equal(LoginType.StandardWithWorkstation, new ClassicLogin("a", "b", "").Credentials.Type);
		}

		[Fact]
		public void PingsGiveTimingInfo()
		{
			RenlefenServer.Server pinging = StartServer(100, null);
			try
			{
				Open(pinging);
				// Two Timing events show that the server started with 100 sends pings repeatedly.
				Rec.WaitFor("Timing", 2);
			}
			finally
			{
				pinging.Stop();
			}
		}

		[Fact]
		public void LostConnectionReconnectsToTheNextServerAndResubscribes()
		{
			// Both addresses reach the same server, so after the drop the session moves on to
			// localhost, logs in again, and resubscribes, which gives the second TableFilled
			// without Destroyed.
			ISession session = Client.CreateSession("127.0.0.1:" + Server.Port + ",localhost:" + Server.Port, ReconnectStrategy.ReconnectResubscribe, TimeSpan.FromMilliseconds(200), null, Rec);
			session.Connect();
			session.Login(new ClassicLogin("demo", "demo"));
			Execute(session, "/rt/stock/?Mkt=\"NSX\"", Rec, true);
			Rec.WaitFor("TableFilled");
			Server.DropConnections();
			Rec.WaitFor("Disconnected True");
			Rec.WaitFor("Connecting True localhost");
			Rec.WaitFor("LoggedIn True");
			Rec.WaitFor("TableFilled", 2);
			Assert.DoesNotContain("Destroyed", Rec.Events);
		}

		[Fact]
		public void ReconnectWithoutResubscribeDestroysTheSubscriptions()
		{
			ISession session = Open(null, ReconnectStrategy.ReconnectNoResubscribe, 200);
			Execute(session, "/rt/stock/?Mkt=\"NSX\"", Rec, true);
			Rec.WaitFor("TableFilled");
			Server.DropConnections();
			// Without resubscribing, the subscription is destroyed, yet the session still
			// reconnects and logs in again.
			Rec.WaitFor("Destroyed");
			Rec.WaitFor("LoggedIn True");
		}

		[Fact]
		public void ServerMessagesThatEndASession()
		{
			using (FakePeer old = new FakePeer(0))
			{
				ISession session = Client.CreateSession("127.0.0.1:" + old.Port, Rec);
				// A peer built with 0 fails Connect with ServerVersionNotSupported, and the
				// exception carries that Error.
				RenlefenException error = Assert.Throws<RenlefenExceptionServerVersionNotSupported>(() => session.Connect());
				Assert.Equal(Error.ServerVersionNotSupported, error.Error);
			}
			using (FakePeer peer = new FakePeer(1))
			{
				ISession session = Client.CreateSession("127.0.0.1:" + peer.Port, Rec);
				session.Connect();
				session.Login(new ClassicLogin("demo", "demo"));
				EncodingBuffer bye = new EncodingBuffer(64);
				bye.AddString("Logged off by the server");
				bye.AddUInt64(700);
				// Message type 5 carrying a text and a number logs the session out with
				// ServerLoggedOff and that text.
				peer.Send(5, bye);
				Rec.WaitFor("LoggedOut ServerLoggedOff Logged off by the server");
			}
		}

		[Fact]
		public void SilentServerTimesOutRequestsAndIsDropped()
		{
			using (FakePeer peer = new FakePeer(1))
			{
				ISession session = Client.CreateSession("127.0.0.1:" + peer.Port, Rec);
				// The peer never answers, so the request times out after 100 ms, and after 1500 ms
				// of silence the connection is dropped with a Timeout error.
				session.RequestTimeout = TimeSpan.FromMilliseconds(100);
				session.InactivityTimeout = TimeSpan.FromMilliseconds(1500);
				session.Connect();
				session.Login(new ClassicLogin("demo", "demo"));
				Execute(session, "/rt/stock", Rec);
				Rec.WaitFor("RequestError Timeout");
				Rec.WaitFor("Disconnected True");
				Assert.Contains("Error Timeout", Rec.Events);
			}
		}
	}
}
