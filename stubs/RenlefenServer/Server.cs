// Stands in for the market-data server: listens on loopback, answers the client's requests from its data file and streams the feed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Six.Renlefen.Client;

namespace RenlefenServer
{
	public class Server
	{
		internal readonly object Lock = new object();
		internal readonly DataFile Data;
		private readonly List<TcpListener> m_listeners = new List<TcpListener>();
		private readonly List<Connection> m_connections = new List<Connection>();
		private readonly int m_feedMs;
		private readonly int m_pingMs;
		private Timer m_feedTimer;
		private Timer m_pingTimer;
		private int m_feedPos;
		private int m_connectionCount;
		private volatile bool m_stopped;

		/// <summary>
		/// Port 0 takes a free port; a feed or ping interval of 0 starts no timer for it.
		/// </summary>
		public Server(string dataFile, int port, int feedMs, int pingMs)
		{
			Data = new DataFile(dataFile);
			Port = port;
			m_feedMs = feedMs;
			m_pingMs = pingMs;
		}

		public int Port { get; private set; }

		public void Start()
		{
			TcpListener v4 = new TcpListener(IPAddress.Loopback, Port);
			v4.Start();
			m_listeners.Add(v4);
			Port = ((IPEndPoint)v4.LocalEndpoint).Port;
			if (Socket.OSSupportsIPv6)
			{
				try
				{
					TcpListener v6 = new TcpListener(IPAddress.IPv6Loopback, Port);
					v6.Start();
					m_listeners.Add(v6);
				}
				catch (SocketException)
				{
				}
			}
			foreach (TcpListener listener in m_listeners)
				new Thread(() => AcceptLoop(listener)) { IsBackground = true }.Start();
			if (m_feedMs > 0)
				m_feedTimer = new Timer(_ => ApplyNextFeed(), null, m_feedMs, m_feedMs);
			if (m_pingMs > 0)
				m_pingTimer = new Timer(_ => Ping(), null, m_pingMs, m_pingMs);
			Console.WriteLine("Listening on " + string.Join(", ", m_listeners.Select(l => l.LocalEndpoint)));
		}

		public void Stop()
		{
			m_feedTimer?.Dispose();
			m_pingTimer?.Dispose();
			m_stopped = true;
			foreach (TcpListener listener in m_listeners)
				listener.Stop();
			m_listeners.Clear();
			DropConnections();
		}

		/// <summary>Closes every connection, as a server that goes away does.</summary>
		public void DropConnections()
		{
			foreach (Connection c in Connections())
				c.Close();
		}

		private void AcceptLoop(TcpListener listener)
		{
			try
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					Connection c = new Connection(this, client, Interlocked.Increment(ref m_connectionCount));
					lock (m_connections)
						m_connections.Add(c);
					Console.WriteLine("conn {0}: connected from {1}", c.Number, client.Client.RemoteEndPoint);
					c.Start();
				}
			}
			// A stopped listener reports itself as a SocketException, or, when Stop came before or during
			// AcceptTcpClient's own check, as another exception: each ends the loop quietly.
			catch (Exception ex) when (ex is SocketException || m_stopped)
			{
			}
		}

		internal void Remove(Connection c)
		{
			lock (m_connections)
				m_connections.Remove(c);
			Console.WriteLine("conn {0}: disconnected", c.Number);
		}

		private List<Connection> Connections()
		{
			lock (m_connections)
				return new List<Connection>(m_connections);
		}

		private void Ping()
		{
			foreach (Connection c in Connections())
				if (c.LoggedIn)
					c.SendPing();
		}

		private void ApplyNextFeed()
		{
			string line;
			lock (Lock)
			{
				if (Data.Feed.Count == 0)
					return;
				line = Data.Feed[m_feedPos++ % Data.Feed.Count];
			}
			ApplyFeed(line);
		}

		/// <summary>
		/// Applies one feed line: path|change|key|Name=Value|…, path|new|value|… (in field order),
		/// path|delete|key or path|clear; the key is the key fields' values joined by '/'.
		/// Each subscription whose filters match the row gets the update.
		/// </summary>
		public void ApplyFeed(string line)
		{
			string[] p = line.Split('|');
			lock (Lock)
			{
				Console.WriteLine("feed: " + line);
				Table table = Data.Tables[p[0]];
				Row row = p[1] == "new" ? table.Add(p.Skip(2)) : p[1] == "clear" ? null : table.Find(p[2]);
				if (row == null && p[1] != "clear")
				{
					Console.WriteLine("feed: no row " + p[2]);
					return;
				}
				List<int> changed = new List<int>();
				UpdateType type = UpdateType.New;
				switch (p[1])
				{
					case "change":
						type = UpdateType.Change;
						foreach (string pair in p.Skip(3))
						{
							int eq = pair.IndexOf('=');
							int index = table.IndexOf(pair.Substring(0, eq));
							string value = eq + 1 == pair.Length ? null : pair.Substring(eq + 1);
							if (row.Values[index] != value)
							{
								row.Values[index] = value;
								changed.Add(index);
							}
						}
						break;
					case "delete":
						type = UpdateType.Delete;
						table.Rows.Remove(row);
						break;
					case "clear":
						table.Rows.Clear();
						break;
				}
				foreach (Connection c in Connections())
					foreach (Subscription s in c.Subscriptions.Values.Where(s => s.Table == table))
					{
						if (row == null)
						{
							c.SendClear(s.Id);
							continue;
						}
						if (!s.Matches(row))
							continue;
						IEnumerable<int> fields = type == UpdateType.Delete ? Enumerable.Empty<int>()
							: type == UpdateType.Change ? changed.Where(s.Selected.Contains) : s.Selected;
						if (type != UpdateType.Change || fields.Any())
							c.SendUpdate(s, row, type, fields.ToList());
					}
			}
		}
	}
}
