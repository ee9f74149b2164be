// Stands in for the market-data server: the values and blocks it writes, in the wire format the client reads.
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using Six.Renlefen.Client;

namespace RenlefenServer
{
	internal static class Wire
	{
		/// <summary>Value bits of each width of a number, 1 to 9 bytes.</summary>
		private static readonly int[] Bits = { 7, 14, 21, 28, 35, 40, 48, 56, 64 };

		/// <summary>
		/// Writes a signed number in the smallest width whose top value bit can carry its sign.
		/// </summary>
		public static void AddInt64(EncodingBuffer b, long v)
		{
			int n = 0;
			while (n < 8 && (v < -(1L << (Bits[n] - 1)) || v >= (1L << (Bits[n] - 1))))
				n++;
			ulong u = (ulong)v;
			if (n < 8)
				u &= (1UL << Bits[n]) - 1;
			byte[] bytes = new byte[n + 1];
			int low = n < 5 ? 7 - n : 0;
			bytes[0] = n < 5 ? (byte)((0x80 >> n) | (int)(u & ((1UL << low) - 1))) : (byte)(n - 4);
			for (int i = 1; i <= n; i++)
				bytes[i] = (byte)(u >> (low + 8 * (i - 1)));
			b.Add(bytes);
		}

		public static void AddByte(EncodingBuffer b, int value)
		{
			b.Add(new[] { (byte)value });
		}

		public static long Millis(DateTime from, DateTime to)
		{
			return (long)(to - from).TotalMilliseconds;
		}

		/// <summary>
		/// Writes one field value as its internal type asks; a null value is the single byte 0x00.
		/// </summary>
		public static void AddValue(EncodingBuffer b, Column c, string v, EncodingDictionary dict)
		{
			if (v == null)
			{
				b.AddNull();
				return;
			}
			CultureInfo inv = CultureInfo.InvariantCulture;
			switch (c.Type)
			{
				case FieldInfo.InternalFieldType.Bool:
					b.AddUInt64(v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1UL : 0UL);
					break;
				case FieldInfo.InternalFieldType.UInt16:
				case FieldInfo.InternalFieldType.UInt32:
					b.AddUInt64(ulong.Parse(v, inv));
					break;
				case FieldInfo.InternalFieldType.Double:
				{
					decimal d = decimal.Parse(v, inv);
					long mantissa = (long)(d * (decimal)Math.Pow(10, d.Scale));
					AddInt64(b, mantissa);
					AddInt64(b, -d.Scale);
					break;
				}
				case FieldInfo.InternalFieldType.String:
				case FieldInfo.InternalFieldType.Link:
					b.AddString(v);
					break;
				case FieldInfo.InternalFieldType.Timestamp:
					AddInt64(b, Millis(EncodingBuffer.RenlefenEpochUtc, DateTime.Parse(v, inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)));
					break;
				case FieldInfo.InternalFieldType.Time:
					AddInt64(b, (long)TimeSpan.Parse(v, inv).TotalMilliseconds);
					break;
				case FieldInfo.InternalFieldType.Date:
					AddInt64(b, Millis(EncodingBuffer.RenlefenEpochLocal, DateTime.Parse(v, inv)));
					break;
				case FieldInfo.InternalFieldType.DictionaryString:
					AddDictionaryString(b, dict, v);
					break;
				case FieldInfo.InternalFieldType.DictionaryStringList:
				{
					string[] items = v.Split(',');
					b.AddUInt64((ulong)items.Length);
					foreach (string item in items)
						AddDictionaryString(b, dict, item);
					break;
				}
				case FieldInfo.InternalFieldType.Blob:
				{
					// The client shows the bytes in reverse order, so they go out reversed.
					byte[] bytes = Convert.FromHexString(v);
					Array.Reverse(bytes);
					b.AddUInt64((ulong)bytes.Length);
					b.Add(bytes);
					break;
				}
			}
		}

		private static void AddDictionaryString(EncodingBuffer b, EncodingDictionary dict, string v)
		{
			ulong key;
			if (dict.GetKey(v, out key) == EncodingDictionary.ValueUpdateType.Modified)
			{
				b.AddUInt64(0);
				b.AddUInt64(key);
				b.AddString(v);
			}
			else
			{
				b.AddUInt64(key);
			}
		}

		public static byte[] Compress(byte[] data, int length)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				using (ZLibStream z = new ZLibStream(ms, CompressionLevel.Optimal))
					z.Write(data, 0, length);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Frames a body: in one block up to 4096 bytes (the client's parse buffer), else in blocks
		/// with SOM first, EOM last and one message id.
		/// </summary>
		public static byte[] Frame(byte type, EncodingBuffer body, int messageId)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				int sent = 0;
				do
				{
					int len = Math.Min(4096, body.Length - sent);
					bool first = sent == 0, last = sent + len >= body.Length;
					EncodingBuffer block = new EncodingBuffer(len);
					block.Add(body.Buffer, sent, len);
					block.CreateHeader((byte)((first ? 0x80 : 0) | (last ? 0x40 : 0)), type, first && last ? -1 : messageId);
					ms.Write(block.Header, 0, block.HeaderSize);
					ms.Write(block.Buffer, 0, block.Length);
					sent += len;
				} while (sent < body.Length);
				return ms.ToArray();
			}
		}
	}
}
