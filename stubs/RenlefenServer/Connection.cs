// Stands in for the market-data server: one client connection, its requests, subscriptions, pings and send queue.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Xml.Linq;
using Six.Renlefen.Client;

namespace RenlefenServer
{
	internal class Subscription
	{
		public int Id;
		public Table Table;
		public List<KeyValuePair<int, string>> Filters = new List<KeyValuePair<int, string>>();
		public List<int> Selected;

		public bool Matches(Row row)
		{
			return Filters.All(f => f.Value == "ALL" || row.Values[f.Key] == f.Value);
		}
	}

	internal class Connection
	{
		private const string NewsTextPath = "/rt/news/text";
		private readonly Server m_server;
		private readonly TcpClient m_tcp;
		private readonly Stream m_stream;
		private readonly Stream m_output;
		private readonly Queue<KeyValuePair<byte[], long>> m_queue = new Queue<KeyValuePair<byte[], long>>();
		private readonly Dictionary<int, EncodingDictionary> m_dictionaries = new Dictionary<int, EncodingDictionary>();
		private readonly Dictionary<int, MemoryStream> m_blocks = new Dictionary<int, MemoryStream>();
		private readonly Stopwatch m_clock = Stopwatch.StartNew();
		private bool m_closed;
		private int m_messageId;
		private int m_pingSeqno;
		private long m_pingSentAt;
		private ulong m_pingTurnaround;

		public readonly int Number;
		public readonly Dictionary<int, Subscription> Subscriptions = new Dictionary<int, Subscription>();
		public bool LoggedIn;

		public Connection(Server server, TcpClient tcp, int number)
		{
			m_server = server;
			m_tcp = tcp;
			m_stream = new BufferedStream(tcp.GetStream());
			m_output = tcp.GetStream();
			Number = number;
		}

		public void Start()
		{
			new Thread(ReadLoop) { IsBackground = true }.Start();
			new Thread(WriteLoop) { IsBackground = true }.Start();
		}

		public void Close()
		{
			lock (m_queue)
			{
				m_closed = true;
				Monitor.PulseAll(m_queue);
			}
			m_tcp.Close();
		}

		private void ReadLoop()
		{
			try
			{
				int header;
				while ((header = m_stream.ReadByte()) >= 0)
				{
					if (header == 0xFF)
						continue;
					int type = header & 0x0F;
					if (type == 15)
						type = ReadByte();
					int length = ReadByte();
					if ((header & 0x20) != 0)
						length |= ReadByte() << 8;
					int id = (header & 0xC0) == 0xC0 ? -1 : ReadByte() & 0x7F;
					byte[] body = new byte[length];
					m_stream.ReadExactly(body);
					if (id == -1)
					{
						Handle(type, body);
						continue;
					}
					if ((header & 0x80) != 0)
						m_blocks[id] = new MemoryStream();
					m_blocks[id].Write(body);
					if ((header & 0x40) != 0)
					{
						Handle(type, m_blocks[id].ToArray());
						m_blocks.Remove(id);
					}
				}
			}
			// Once closed, the buffered stream over the disposed socket stream may also say that it can't read.
			catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException || m_closed)
			{
			}
			Close();
			m_server.Remove(this);
		}

		private int ReadByte()
		{
			int b = m_stream.ReadByte();
			if (b < 0)
				throw new EndOfStreamException();
			return b;
		}

		private void WriteLoop()
		{
			try
			{
				while (true)
				{
					byte[] data;
					lock (m_queue)
					{
						while (m_queue.Count == 0 && !m_closed)
							Monitor.Wait(m_queue);
						if (m_closed)
							return;
						data = m_queue.Dequeue().Key;
					}
					m_output.Write(data);
				}
			}
			catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
			{
				Close();
			}
		}

		private void Send(byte type, EncodingBuffer body)
		{
			lock (m_queue)
			{
				m_messageId = (m_messageId + 1) & 0x7F;
				m_queue.Enqueue(new KeyValuePair<byte[], long>(Wire.Frame(type, body, m_messageId), m_clock.ElapsedMilliseconds));
				Monitor.PulseAll(m_queue);
			}
		}

		private void Handle(int type, byte[] body)
		{
			EncodingBuffer b = new EncodingBuffer();
			b.Init(body, body.Length);
			switch (type)
			{
				case 5: // Hello
				{
					string hello = Encoding.ASCII.GetString(body);
					Console.WriteLine("conn {0}: hello {1}", Number, hello.TrimEnd());
					EncodingBuffer welcome = new EncodingBuffer(64);
					welcome.AddString(hello.Substring(0, 6));
					welcome.AddUInt64(1);
					Send(11, welcome);
					break;
				}
				case 0:
					Login(b);
					break;
				case 2:
				case 3:
					lock (m_server.Lock)
						Request(b, type == 3);
					break;
				case 4:
				{
					int id = b.GetInt();
					lock (m_server.Lock)
						Subscriptions.Remove(id);
					Console.WriteLine("conn {0}: unsubscribe {1}", Number, id);
					EncodingBuffer answer = new EncodingBuffer(16);
					answer.AddInt(id);
					Send(4, answer);
					break;
				}
				case 6:
					if (b.GetInt() == m_pingSeqno)
						m_pingTurnaround = (ulong)(m_clock.ElapsedMilliseconds - m_pingSentAt);
					break;
			}
		}

		private void Login(EncodingBuffer b)
		{
			bool isNull;
			string user, hash, password;
			int id = b.GetInt();
			b.GetUInt64(out _, out isNull);
			b.GetString(out user, out isNull);
			b.GetString(out hash, out isNull);
			LoginType type = LoginType.Unknown;
			if (string.IsNullOrEmpty(hash))
			{
				if (m_server.Data.Tickets.Contains(user))
					type = LoginType.Ticket;
			}
			else if (m_server.Data.Users.TryGetValue(user, out password)
				&& Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(password))) == hash.ToUpperInvariant())
			{
				type = LoginType.Password;
			}
			Console.WriteLine("conn {0}: login {1} {2}", Number, user, type == LoginType.Unknown ? "refused" : type.ToString());
			EncodingBuffer answer = new EncodingBuffer(256);
			answer.AddInt(id);
			if (type == LoginType.Unknown)
			{
				answer.AddInt((int)Error.ServerInvalidTicket);
				answer.AddString("Invalid user, password or ticket");
			}
			else
			{
				answer.AddInt(0);
				answer.AddInt(m_server.Data.Users.Keys.Concat(m_server.Data.Tickets).ToList().IndexOf(user) + 1);
				Wire.AddInt64(answer, Wire.Millis(EncodingBuffer.RenlefenEpochUtc, DateTime.UtcNow.AddDays(1)));
				answer.AddInt((int)type);
				LoggedIn = true;
			}
			Send(0, answer);
		}

		/// <summary>
		/// A Get (field set, table or text) or a Subscribe; called under the server's lock.
		/// </summary>
		private void Request(EncodingBuffer b, bool subscribe)
		{
			bool isNull;
			string prl;
			ulong format = 1;
			int id = b.GetInt();
			b.GetString(out prl, out isNull);
			if (!subscribe)
				b.GetUInt64(out format, out isNull);
			Console.WriteLine("conn {0}: {1} {2} {3} format {4}", Number, subscribe ? "subscribe" : "get", id, prl, format);
			byte type = (byte)(subscribe ? 3 : 2);
			bool fieldSet = prl.EndsWith("#fs");
			string p = fieldSet ? prl.Substring(0, prl.Length - 3) : prl;
			int q = p.IndexOf('?');
			string path = (q < 0 ? p : p.Substring(0, q)).TrimEnd('/');
			List<KeyValuePair<string, string>> query = (q < 0 ? "" : p.Substring(q + 1)).Split('&')
				.Where(pair => pair.Contains('='))
				.Select(pair => new KeyValuePair<string, string>(pair.Substring(0, pair.IndexOf('=')).Trim(), pair.Substring(pair.IndexOf('=') + 1).Trim().Trim('"')))
				.ToList();
			Table table;
			if (path == NewsTextPath)
			{
				Article article;
				string articleId = query.Where(kv => kv.Key == "Id").Select(kv => kv.Value).FirstOrDefault() ?? "";
				if (format == (ulong)AcceptFormat.Table)
					SendError(type, id, Error.ServerNotAcceptable, NewsTextPath + " is not a table");
				else if (!m_server.Data.News.TryGetValue(articleId, out article))
					SendError(type, id, Error.ServerNotFound, "No article " + articleId);
				else
					SendText(type, id, articleId, article, (AcceptFormat)format);
			}
			else if (!m_server.Data.Tables.TryGetValue(path, out table))
				SendError(type, id, Error.ServerNotFound, "Unknown path " + path);
			else if (format != (ulong)AcceptFormat.Table)
				SendError(type, id, Error.ServerNotAcceptable, path + " is a table");
			else if (fieldSet)
				SendFieldSet(type, id, table);
			else
			{
				Subscription s = new Subscription { Id = id, Table = table };
				string fields = query.Where(kv => kv.Key.Equals("~fields", StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Value).FirstOrDefault();
				foreach (KeyValuePair<string, string> kv in query)
				{
					int index = table.IndexOf(kv.Key);
					if (!kv.Key.StartsWith("~") && index >= 0)
						s.Filters.Add(new KeyValuePair<int, string>(index, kv.Value));
				}
				s.Selected = Enumerable.Range(0, table.Fields.Count)
					.Where(i => fields == null || table.Fields[i].Key || fields.Split(';').Any(f => f.Trim().Trim('"').Equals(table.Fields[i].Name, StringComparison.OrdinalIgnoreCase)))
					.ToList();
				m_dictionaries[id] = new EncodingDictionary();
				SendTable(type, s);
				if (subscribe)
					Subscriptions[id] = s;
			}
		}

		private EncodingBuffer Answer(int id, int size)
		{
			EncodingBuffer answer = new EncodingBuffer(size);
			answer.AddInt(id);
			answer.AddInt(0);
			return answer;
		}

		private void SendError(byte type, int id, Error error, string message)
		{
			Console.WriteLine("conn {0}: {1} {2}", Number, (int)error, message);
			EncodingBuffer answer = new EncodingBuffer(256 + message.Length * 3);
			answer.AddInt(id);
			answer.AddInt((int)error);
			answer.AddString(message);
			Send(type, answer);
		}

		private void SendFieldSet(byte type, int id, Table table)
		{
			EncodingBuffer answer = Answer(id, 64 + table.Fields.Sum(f => 16 + f.Name.Length * 3));
			Wire.AddByte(answer, 0);
			foreach (Column c in table.Fields)
			{
				answer.AddString(c.Name);
				Wire.AddByte(answer, (c.Hidden ? 0x80 : 0) | (c.Key ? 0x40 : 0) | (int)c.Type);
				answer.AddInt(c.Length);
			}
			Send(type, answer);
		}

		/// <summary>
		/// The rows the filters select; a change table sends only what differs from the record
		/// before, and a payload over 1024 bytes goes compressed.
		/// </summary>
		private void SendTable(byte type, Subscription s)
		{
			List<Row> rows = s.Table.Rows.Where(s.Matches).ToList();
			EncodingBuffer payload = new EncodingBuffer(1024 + rows.Sum(r => 32 + r.Values.Sum(v => 32 + (v == null ? 0 : v.Length * 3))));
			Wire.AddInt64(payload, 0);
			payload.AddInt(rows.Count);
			Row previous = null;
			foreach (Row row in rows)
			{
				Wire.AddInt64(payload, row.Id - (previous == null ? 0 : previous.Id));
				List<int> fields = s.Selected.Where(i => !s.Table.Change || previous == null || previous.Values[i] != row.Values[i]).ToList();
				payload.AddInt(fields.Count);
				foreach (int i in fields)
				{
					payload.AddInt(i);
					Wire.AddValue(payload, s.Table.Fields[i], row.Values[i], m_dictionaries[s.Id]);
				}
				previous = row;
			}
			bool compress = payload.Length > 1024;
			byte[] data = compress ? Wire.Compress(payload.Buffer, payload.Length) : payload.Buffer;
			int length = compress ? data.Length : payload.Length;
			EncodingBuffer answer = Answer(s.Id, 64 + length);
			Wire.AddByte(answer, (s.Table.Change ? 0x80 : 0) | (compress ? 0x40 : 0));
			answer.Add(data, 0, length);
			Send(type, answer);
		}

		private void SendText(byte type, int id, string articleId, Article article, AcceptFormat format)
		{
			string text = format == AcceptFormat.Json
				? JsonSerializer.Serialize(new { Id = articleId, article.HeadLine, article.Body })
				: new XElement("NewsML", new XElement("NewsItem", new XElement("NewsComponent",
					new XElement("NewsLines", new XElement("HeadLine", article.HeadLine)),
					new XElement("ContentItem", new XElement("DataContent", new XElement("body", new XElement("body.content", article.Body)))))))
					.ToString(SaveOptions.DisableFormatting);
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			byte[] data = Wire.Compress(bytes, bytes.Length);
			EncodingBuffer answer = Answer(id, 64 + data.Length);
			answer.AddUInt64((ulong)data.Length);
			answer.Add(data);
			Send(type, answer);
		}

		/// <summary>Called under the server's lock.</summary>
		public void SendUpdate(Subscription s, Row row, UpdateType updateType, List<int> fields)
		{
			EncodingBuffer update = new EncodingBuffer(64 + fields.Sum(i => 32 + (row.Values[i] == null ? 0 : row.Values[i].Length * 3)));
			update.AddInt(s.Id);
			update.AddUInt64((ulong)row.Id);
			int flags = (int)updateType << 5;
			if (fields.Count < 32)
				Wire.AddByte(update, flags | fields.Count);
			else
				update.Add(new[] { (byte)(0x80 | flags | (fields.Count >> 8)), (byte)fields.Count });
			foreach (int i in fields)
			{
				update.AddInt(i);
				Wire.AddValue(update, s.Table.Fields[i], row.Values[i], m_dictionaries[s.Id]);
			}
			Send(7, update);
		}

		public void SendClear(int id)
		{
			EncodingBuffer clear = new EncodingBuffer(16);
			clear.AddInt(id);
			Send(8, clear);
		}

		/// <summary>
		/// Sequence number, the turnaround of the previous ping, and the delay and size of this
		/// connection's send queue.
		/// </summary>
		public void SendPing()
		{
			EncodingBuffer ping = new EncodingBuffer(64);
			lock (m_queue)
			{
				long now = m_clock.ElapsedMilliseconds;
				ping.AddInt(++m_pingSeqno);
				ping.AddUInt64(m_pingTurnaround);
				ping.AddUInt64(m_queue.Count == 0 ? 0 : (ulong)(now - m_queue.Peek().Value));
				ping.AddUInt64((ulong)m_queue.Count);
				m_pingSentAt = now;
			}
			Send(9, ping);
		}
	}
}
