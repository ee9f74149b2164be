/*
 * Test scaffolding that runs each test against a real loopback server or a scripted peer. The
 * assembly attribute turns off parallel test runs. ServerTest starts a server per test and opens
 * sessions to it that report to a Recorder. Recorder logs each callback as a short string and lets
 * a test block until enough copies of one have arrived. FakePeer answers only the handshake and
 * login, then writes whatever frames a test hands it. Relay plays an HTTP CONNECT, SOCKS5 or
 * SOCKS4 proxy for a single connection and pipes bytes both ways.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RenlefenServer;
using Six.Renlefen.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Six.Renlefen.Client.Tests
{
	/// <summary>
	/// Records every session and request callback as a line, and waits for them.
	/// </summary>
	internal class Recorder : ISessionEventListener, IRequestEventListener
	{
		/// <summary>
		/// This list is also the monitor that WaitFor waits on and Add pulses.
		/// </summary>
		private readonly List<string> m_events = new List<string>();
		private readonly List<Update> m_updates = new List<Update>();
		public FieldInfoSet FieldSet;
		public string Text;

		/// <summary>
		/// Returns a copy taken under the lock, so a test can read it while callbacks keep
		/// arriving.
		/// </summary>
		public string[] Events
		{
			get { lock (m_events) return m_events.ToArray(); }
		}

		public Update[] Updates
		{
			get { lock (m_updates) return m_updates.ToArray(); }
		}

		public void Add(string e)
		{
			lock (m_events)
			{
				m_events.Add(e);
				Monitor.PulseAll(m_events);
			}
		}

		/// <summary>
		/// The deadline is fixed once, so every wake from Add counts exact matches again against
		/// the same overall limit. For example, WaitFor("Update", 2) after one update blocks until
		/// a second "Update" arrives. A timed-out wait fails the assert and lists every event so
		/// far.
		/// </summary>
		public void WaitFor(string e, int count = 1, int ms = 5000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(ms);
			lock (m_events)
				while (m_events.Count(x => x == e) < count)
					Assert.True(Monitor.Wait(m_events, Max(end - DateTime.Now)), "no " + e + " in: " + string.Join(", ", m_events));
		}

		/// <summary>
		/// Monitor.Wait throws on a negative timeout, so a deadline already passed becomes zero,
		/// which makes the wait return false at once.
		/// </summary>
		private static TimeSpan Max(TimeSpan t)
		{
			return t < TimeSpan.Zero ? TimeSpan.Zero : t;
		}

		public void OnError(ISession session, RenlefenServerSettings server, Error errorCode, string errorMessage) { Add("Error " + errorCode); }
		public void OnConnecting(ISession session, RenlefenServerSettings server, bool reconnecting) { Add("Connecting " + reconnecting + " " + server.Address); }
		public void OnConnected(ISession session, RenlefenServerSettings server, bool reconnected) { Add("Connected " + reconnected); }
		public void OnDisconnected(ISession session, bool unexpected) { Add("Disconnected " + unexpected); }
		public void OnLoggedIn(ISession session, bool reconnected) { Add("LoggedIn " + reconnected); }
		public void OnLoggedOut(ISession session, RenlefenServerSettings server, Error errorCode, string errorMessage) { Add("LoggedOut " + errorCode + " " + errorMessage); }
		public void OnTimingInfo(ISession session, ulong pingTurnaroundTime, ulong estimatedDelayTime, ulong queueSize) { Add("Timing"); }
		public void OnInitTable(IRequest request, int numRecords) { Add("InitTable " + numRecords); }
		public void OnTableFilled(IRequest request) { Add("TableFilled"); }
		public void OnClearTable(IRequest request) { Add("Clear"); }
		public void OnError(IRequest request, Error errorCode, string errorMessage) { Add("RequestError " + errorCode); }
		/// <summary>
		/// The field is assigned before Add takes the lock and pulses, so a test woken by the event
		/// reads the new value.
		/// </summary>
		public void OnFieldSetReceived(IRequest request, FieldInfoSet fieldSet) { FieldSet = fieldSet; Add("FieldSet"); }
		public void OnText(IRequest request, string text) { Text = text; Add("Text"); }
		public void OnDestroyed(IRequest request) { Add("Destroyed"); }

		/// <summary>
		/// Updates are stored before the "Update" event is raised, so a waiter for that event
		/// always finds them.
		/// </summary>
		public void OnRecordUpdate(IRequest request, IEnumerable<Update> updates)
		{
			lock (m_updates)
				m_updates.AddRange(updates);
			Add("Update");
		}

		/// <summary>
		/// The latest update for the key wins. Last throws if no update has that key.
		/// </summary>
		public Update Record(string key)
		{
			lock (m_updates)
				return m_updates.Last(u => u.Key == key);
		}
	}

	/// <summary>
	/// Each test gets its own stand-in server on a free loopback port, with no feed or ping timer,
	/// and a client that the test's end disposes.
	/// </summary>
	public abstract class ServerTest : IDisposable
	{
		/// <summary>
		/// Each test gets its own instance of this class, so each test also gets its own server.
		/// </summary>
		internal readonly Server Server;
		internal readonly Client Client = new Client();
		internal readonly Recorder Rec = new Recorder();

		protected ServerTest()
		{
			Server = StartServer(0, null);
		}

		internal static string DataFile { get { return Path.Combine(AppContext.BaseDirectory, "data.txt"); } }

		/// <summary>
		/// Port 0 picks a free port and feed interval 0 starts no feed timer. A null file means
		/// data.txt beside the test binaries.
		/// </summary>
		internal static Server StartServer(int pingMs, string dataFile)
		{
			Server server = new Server(dataFile ?? DataFile, 0, 0, pingMs);
			server.Start();
			return server;
		}

		/// <summary>
		/// Connects and logs in without waiting for either step; callers wait on Rec's events. A
		/// reconnectMs of 0 passes TimeSpan.MinValue rather than a delay.
		/// </summary>
		internal ISession Open(Server server = null, ReconnectStrategy strategy = ReconnectStrategy.ReconnectNoResubscribe, int reconnectMs = 0)
		{
			ISession session = Client.CreateSession("127.0.0.1:" + (server ?? Server).Port, strategy,
				reconnectMs == 0 ? TimeSpan.MinValue : TimeSpan.FromMilliseconds(reconnectMs), null, Rec);
			session.Connect();
			session.Login(new ClassicLogin("demo", "demo"));
			return session;
		}

		internal static IRequest Execute(ISession session, string prl, IRequestEventListener listener, bool subscribe = false, AcceptFormat format = AcceptFormat.Table)
		{
			IRequest request = session.CreateRequest(prl, format, subscribe, listener);
			request.Execute();
			return request;
		}

		/// <summary>
		/// Polls every 20 ms, at most 250 times (about 5 s), then asserts the condition one last
		/// time.
		/// </summary>
		internal static void WaitUntil(Func<bool> condition)
		{
			for (int i = 0; i < 250 && !condition(); i++)
				Thread.Sleep(20);
			Assert.True(condition());
		}

		public void Dispose()
		{
			Client.Dispose();
			Server.Stop();
		}
	}

	/// <summary>
	/// A peer that says only what a test makes it say: a Welcome of the given version, a
	/// LoginResponse that accepts, and any message the test sends; it answers nothing else.
	/// </summary>
	internal class FakePeer : IDisposable
	{
		private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
		/// <summary>
		/// Set only after the login answer has been written, so a frame sent by Send always follows
		/// it.
		/// </summary>
		private readonly ManualResetEvent m_loggedIn = new ManualResetEvent(false);
		private NetworkStream m_stream;

		public FakePeer(ulong version)
		{
			m_listener.Start();
			new Thread(() => Run(version)) { IsBackground = true }.Start();
		}

		public int Port { get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; } }

		/// <summary>
		/// Reads a header byte, one or two length bytes when the 0x20 flag is set, then the body.
		/// It reads no message id or extended type byte, so it expects every client frame to be a
		/// single block with a type below 15.
		/// </summary>
		private void Run(ulong version)
		{
			try
			{
				m_stream = m_listener.AcceptTcpClient().GetStream();
				int header;
				while ((header = m_stream.ReadByte()) >= 0)
				{
					int length = m_stream.ReadByte();
					if ((header & 0x20) != 0)
						length |= m_stream.ReadByte() << 8;
					byte[] body = new byte[length];
					m_stream.ReadExactly(body);
					EncodingBuffer request = new EncodingBuffer();
					request.Init(body, length);
					EncodingBuffer answer = new EncodingBuffer(64);
					// A Hello is answered by a Welcome (type 11) that carries a fixed protocol
					// string and the version under test.
					if ((header & 0x0F) == 5)
					{
						answer.AddString("SIXPV2");
						answer.AddUInt64(version);
						Write(11, answer);
					}
					else if ((header & 0x0F) == 0)
					{
						answer.AddInt(request.GetInt());
						answer.AddInt(0);
						answer.AddInt(1);
						answer.AddNull();
						answer.AddInt((int)LoginType.Password);
						Write(0, answer);
						m_loggedIn.Set();
					}
				}
			}
			catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
			{
			}
		}

		/// <summary>Sends a message once the client has logged in.</summary>
		public void Send(byte type, EncodingBuffer body)
		{
			// Waits at most 5 s for the login; after that it writes anyway.
			m_loggedIn.WaitOne(5000);
			Write(type, body);
		}

		private void Write(byte type, EncodingBuffer body)
		{
			// 0xC0 marks the frame as both first and last block, and -1 leaves out the message id.
			// The body is never split, so it must fit in one block.
			body.CreateHeader(0xC0, type, -1);
			m_stream.Write(body.Header, 0, body.HeaderSize);
			m_stream.Write(body.Buffer, 0, body.Length);
		}

		/// <summary>
		/// Closing the stream makes the reading thread's next read fail, and Run swallows that
		/// exception.
		/// </summary>
		public void Dispose()
		{
			m_listener.Stop();
			m_stream?.Close();
		}
	}

	/// <summary>
	/// A one-connection proxy of the given type on loopback: it reads the client's handshake and
	/// then relays to the server it names, or refuses.
	/// </summary>
	internal class Relay
	{
		private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);

		public Relay(ProxyType type, bool refuse)
		{
			m_listener.Start();
			new Thread(() => Run(type, refuse)) { IsBackground = true }.Start();
		}

		public int Port { get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; } }

		/// <summary>
		/// ReadExactly throws EndOfStreamException, an IOException, when the peer closes early; Run
		/// catches it.
		/// </summary>
		private static byte[] Read(Stream s, int n)
		{
			byte[] b = new byte[n];
			s.ReadExactly(b);
			return b;
		}

		private static string ReadUntil(Stream s, string end)
		{
			StringBuilder sb = new StringBuilder();
			while (!sb.ToString().EndsWith(end, StringComparison.Ordinal))
				sb.Append((char)Read(s, 1)[0]);
			return sb.ToString(0, sb.Length - end.Length).TrimEnd('\r');
		}

		/// <summary>
		/// Accepts exactly one connection, then the listener is left idle.
		/// </summary>
		private void Run(ProxyType type, bool refuse)
		{
			try
			{
				Serve(m_listener.AcceptTcpClient(), type, refuse);
			}
			catch (IOException)
			{
			}
		}

		private static void Serve(TcpClient client, ProxyType type, bool refuse)
		{
			NetworkStream s = client.GetStream();
			string host;
			int port;
			byte[] reply;
			if (type == ProxyType.HTTP)
			{
				// The client ends its lines as the platform does, so a line ends at '\n'.
				string[] target = ReadUntil(s, "\n").Split(' ')[1].Split(':');
				// Header lines are skipped until the empty line that ends the request.
				while (ReadUntil(s, "\n").Length > 0)
				{
				}
				host = target[0];
				port = int.Parse(target[1]);
				reply = Encoding.ASCII.GetBytes(refuse ? "HTTP/1.1 403 Forbidden\r\n\r\n" : "HTTP/1.1 200 Connection established\r\n\r\n");
			}
			else if (type == ProxyType.SOCKS5)
			{
				// The SOCKS5 greeting is a version byte and a method count. The first offered
				// method is echoed back as the chosen one.
				byte[] hello = Read(s, 2);
				byte method = Read(s, hello[1])[0];
				s.Write(new byte[] { 5, method });
				// Method 2 is username/password: a version byte, the user length and user, then
				// the password length and password. Status 0 is sent only for the one pair the
				// code compares against.
				if (method == 2)
				{
					string user = Encoding.ASCII.GetString(Read(s, Read(s, 2)[1]));
					string password = Encoding.ASCII.GetString(Read(s, Read(s, 1)[0]));
					s.Write(new byte[] { 1, (byte)(user == "user" && password == "secret" ? 0 : 1) });
				}
				// The connect request is read as exactly 10 bytes: version, command, reserved,
				// address type, a 4-byte IPv4 address and a 2-byte big-endian port. This covers
				// only the IPv4 address form. Refusing sends status 2, otherwise 0, with a zero
				// bound address.
				byte[] connect = Read(s, 10);
				host = new IPAddress(connect.AsSpan(4, 4)).ToString();
				port = connect[8] << 8 | connect[9];
				reply = new byte[] { 5, (byte)(refuse ? 2 : 0), 0, 1, 0, 0, 0, 0, 0, 0 };
			}
			else
			{
				// SOCKS4: version, command, 2-byte port, 4-byte address, then a NUL-ended user id.
				// An address whose first byte is 0 means a NUL-ended host name follows (the 4a
				// form). The reply code is 90 for granted and 91 for rejected.
				byte[] connect = Read(s, 8);
				port = connect[2] << 8 | connect[3];
				ReadUntil(s, "\0");
				host = connect[4] == 0 ? ReadUntil(s, "\0") : new IPAddress(connect.AsSpan(4, 4)).ToString();
				reply = new byte[] { 0, (byte)(refuse ? 91 : 90), 0, 0, 0, 0, 0, 0 };
			}
			s.Write(reply);
			if (refuse)
			{
				client.Close();
				return;
			}
			// Connects to the named target, copies target-to-client on a background thread and
			// client-to-target on this one. Each copy ends quietly on an IOException.
			NetworkStream server = new TcpClient(host, port).GetStream();
			new Thread(() => { try { server.CopyTo(s); } catch (IOException) { } }) { IsBackground = true }.Start();
			try { s.CopyTo(server); } catch (IOException) { }
		}
	}
}
