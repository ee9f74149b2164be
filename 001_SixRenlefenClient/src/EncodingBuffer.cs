/*
 * Reads and writes a compact binary wire format over one byte array, with separate read and write
 * cursors. Integers use a variable-length form whose first byte tells how many bytes follow.
 * Doubles and decimals are a signed mantissa followed by a signed base-10 exponent, and strings
 * are a byte count followed by UTF-8 bytes. Dictionary strings go through an EncodingDictionary,
 * so repeated values travel as small keys. Readers wrap received bytes with the byte[] constructor
 * or Init, then call the Get methods in the order the fields were written, since each call
 * advances the read cursor. Writers allocate with the int constructor, call the Add methods, and
 * then CreateHeader, which takes the written length to build the frame header exposed by Header
 * and HeaderSize.
 */
using System;
using System.Text;

namespace Six.Renlefen.Client
{
	internal class EncodingBuffer
	{
		/// <summary>
		/// Zero point for GetDateTime: decoded timestamps are millisecond offsets from this UTC
		/// instant.
		/// </summary>
		public static DateTime RenlefenEpochUtc = new DateTime(2012, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		public static DateTime RenlefenEpochLocal = new DateTime(2012, 1, 1, 0, 0, 0, DateTimeKind.Local);

		//
		// Internal encodings
		//

		const byte INT_PREFIX_NULL = 0x00;
		/// <summary>
		/// Together with INT_PREFIX_NULL, this is a leading byte that GetUInt64 and GetInt64 read
		/// as null, consuming only that byte; AddNull is the only writer here that emits such a
		/// marker, and it writes INT_PREFIX_NULL.
		/// </summary>
		const byte INT_PREFIX_EMPTY = 0x05;

		/// <summary>
		/// Shared by reading and writing and never grown by this class, so writers must size it for
		/// everything they add; a write past its end throws IndexOutOfRangeException.
		/// </summary>
		private byte[] m_buffer;

		/// <summary>
		/// Next byte the Get methods decode.
		/// </summary>
		private int m_read_pos;
		/// <summary>
		/// End of valid data: advanced by the Add methods and set by Init for received data.
		/// GetEof, Length and CreateHeader all depend on it.
		/// </summary>
		private int m_write_pos;

		/// <summary>
		/// CreateHeader uses at most four of these bytes: flags, up to two length bytes and one id
		/// byte.
		/// </summary>
		private readonly byte[] m_header = new byte[10];
		private int m_headerSize;
		private byte m_message_type;
		private int m_message_id;

		/// <summary>
		/// Indexed by the byte count of a signed integer; OR-ing entry n into a negative payload
		/// sets every bit above the payload's sign bit, giving a two's-complement Int64.
		/// </summary>
		private static readonly ulong[] sign_mask = new ulong[]
		{
			0x0000000000000000L,
            0xFFFFFFFFFFFFFF80L,
			0xFFFFFFFFFFFFC000L,
			0xFFFFFFFFFFE00000L,
			0xFFFFFFFFF0000000L,
			0xFFFFFFF800000000L,
			0xFFFFFF8000000000L,
			0xFFFF800000000000L,
			0xFF80000000000000L,
			0x8000000000000000L
		};

		/// <summary>
		/// Lookup for the exponents in GetDouble and GetDecimal; its length bounds the exponent
		/// magnitudes those methods accept.
		/// </summary>
		private static readonly long[] powers10 = new long[] // currently up to E18 only
		{
		   1L,
		   10L,
		   100L,
		   1000L,
		   10000L,
		   100000L,
		   1000000L,
		   10000000L,
		   100000000L,
		   1000000000L,
		   10000000000L,
		   100000000000L,
		   1000000000000L,
		   10000000000000L,
		   100000000000000L,
		   1000000000000000L,
		   10000000000000000L,
		   100000000000000000L,
		   1000000000000000000L,
		};

		private enum DictionaryKeyTypes : int
		{
			/// <summary>
			/// A dictionary key of 0 means a new key and its string follow inline, not a reference
			/// to one already sent; EncodingDictionary.GetKey never assigns 0.
			/// </summary>
			Modified = 0,
		}

		/// <summary>
		/// Wraps existing bytes for reading from the start; unlike Init, it leaves the write cursor
		/// at 0.
		/// </summary>
		public EncodingBuffer(byte[] buffer)
		{
			m_buffer = buffer;
			m_read_pos = 0;
		}

		/// <summary>
		/// Leaves the buffer null, so Init must run before any Get or Add call.
		/// </summary>
		public EncodingBuffer()
		{
		}

		/// <summary>
		/// Points this object at another received message; length marks where valid data ends, so
		/// GetEof turns true once reads reach it.
		/// </summary>
		public void Init(byte[] buffer, int length)
		{
			m_buffer = buffer;
			m_read_pos = 0;
			m_write_pos = length;
		}

		/// <summary>
		/// Allocates a fixed-size buffer for writing; length is the capacity, not the size of the
		/// data.
		/// </summary>
		public EncodingBuffer(int length)
		{
			m_buffer = new byte[length];
			m_read_pos = 0;
			m_write_pos = 0;
		}

		/// <summary>
		/// Reads a variable-length unsigned integer and narrows it to Int32 with a cast, so the
		/// value needs to fit in 32 bits; a null reads as 0 with isnull set.
		/// </summary>
		public void GetInt(out Int32 value, out bool isnull)
		{
			UInt64 value64;
			GetUInt64(out value64, out isnull);
			if (isnull == false)
				value = (int)value64;
			else
				value = 0;
		}

		/// <summary>
		/// Same as the out form but drops the null flag, so a null and a real 0 look alike to the
		/// caller.
		/// </summary>
		public Int32 GetInt()
		{
			bool isnull;
			UInt64 value64;
			GetUInt64(out value64, out isnull);
			if (isnull == false)
				return (int)value64;
			return 0;
		}

		/// <summary>
		/// Decodes one variable-length unsigned integer at the read cursor and moves past it. A set
		/// top bit in the leading byte means one byte with a 7-bit value. High-bit patterns 01,
		/// 001, 0001 and 00001 mean 2 to 5 bytes; the header's remaining low bits are the least
		/// significant bits, and the following bytes are stacked above them. Headers 0x01 to 0x04
		/// mean 5 to 8 raw little-endian bytes follow.
		/// </summary>
		public void GetUInt64(out UInt64 value, out bool isnull)
		{
			byte header = m_buffer[m_read_pos];

			// Check valid lengths and NULL markers
			if (header == INT_PREFIX_NULL || m_buffer[m_read_pos] == INT_PREFIX_EMPTY)
			{
				value = 0;
				isnull = true;
				moveForwardRead(1);
				return;
			}

			// Example: 0x85 gives 5 and uses one byte.
			if ((header & 0x80) != 0)
			{
				value = (UInt32)(header & ~0x80);
				moveForwardRead(1);
			}
			else if ((header & 0x40) != 0)
			{
				// Example: 0x41 0x02 gives 0x01 | (0x02 << 6) = 129.
				value =
					((((UInt64)header) & ~(UInt64)0xC0)
					| (((UInt64)m_buffer[m_read_pos + 1]) << 6)
					);
				moveForwardRead(2);
			}
			else if ((header & 0x20) != 0)
			{
				value =
					((((UInt64)header) & ~(UInt64)0xE0)
					| (((UInt64)m_buffer[m_read_pos + 1]) << 5)
					| (((UInt64)m_buffer[m_read_pos + 2]) << 13)
					);
				moveForwardRead(3);
			}
			else if ((header & 0x10) != 0)
			{
				value =
					((((UInt64)header) & ~(UInt64)0xF0)
					| (((UInt64)m_buffer[m_read_pos + 1]) << 4)
					| (((UInt64)m_buffer[m_read_pos + 2]) << 12)
					| (((UInt64)m_buffer[m_read_pos + 3]) << 20)
					);
				moveForwardRead(4);
			}
			else if ((header & 0x08) != 0)
			{
				value =
					((((UInt64)header) & ~(UInt64)0xF8)
					| (((UInt64)m_buffer[m_read_pos + 1]) << 3)
					| (((UInt64)m_buffer[m_read_pos + 2]) << 11)
					| (((UInt64)m_buffer[m_read_pos + 3]) << 19)
					| (((UInt64)m_buffer[m_read_pos + 4]) << 27)
					);
				moveForwardRead(5);
			}
			else if ((header & 0x07) == 0x01)
			{
				// From here on the header carries no payload bits, only a byte count in its low
				// three bits.
				value =
					m_buffer[m_read_pos + 1]
					| (((UInt64)m_buffer[m_read_pos + 2]) << 8)
					| (((UInt64)m_buffer[m_read_pos + 3]) << 16)
					| (((UInt64)m_buffer[m_read_pos + 4]) << 24)
					| (((UInt64)m_buffer[m_read_pos + 5]) << 32)
					;
				moveForwardRead(6);
			}
			else if ((header & 0x07) == 0x02)
			{
				value =
					m_buffer[m_read_pos + 1]
					| (((UInt64)m_buffer[m_read_pos + 2]) << 8)
					| (((UInt64)m_buffer[m_read_pos + 3]) << 16)
					| (((UInt64)m_buffer[m_read_pos + 4]) << 24)
					| (((UInt64)m_buffer[m_read_pos + 5]) << 32)
					| (((UInt64)m_buffer[m_read_pos + 6]) << 40)
					;
				moveForwardRead(7);
			}
			else if ((header & 0x07) == 0x03)
			{
				value =
					m_buffer[m_read_pos + 1]
					| (((UInt64)m_buffer[m_read_pos + 2]) << 8)
					| (((UInt64)m_buffer[m_read_pos + 3]) << 16)
					| (((UInt64)m_buffer[m_read_pos + 4]) << 24)
					| (((UInt64)m_buffer[m_read_pos + 5]) << 32)
					| (((UInt64)m_buffer[m_read_pos + 6]) << 40)
					| (((UInt64)m_buffer[m_read_pos + 7]) << 48)
					;
				moveForwardRead(8);
			}
			else if ((header & 0x07) == 0x04)
			{
				value =
					m_buffer[m_read_pos + 1]
					| (((UInt64)m_buffer[m_read_pos + 2]) << 8)
					| (((UInt64)m_buffer[m_read_pos + 3]) << 16)
					| (((UInt64)m_buffer[m_read_pos + 4]) << 24)
					| (((UInt64)m_buffer[m_read_pos + 5]) << 32)
					| (((UInt64)m_buffer[m_read_pos + 6]) << 40)
					| (((UInt64)m_buffer[m_read_pos + 7]) << 48)
					| (((UInt64)m_buffer[m_read_pos + 8]) << 56)
					;
				moveForwardRead(9);
			}
			else
			{
				// Headers 0x06 and 0x07 match no layout and are reported as null, with the read
				// cursor left on them.
				isnull = true;
				value = 0;
				return;
			}
			isnull = false;
		}

		/// <summary>
		/// Reads the same layouts as GetUInt64 but treats the top payload bit as a sign. The
		/// payload is 7, 14, 21, 28 or 35 bits for 1 to 5 bytes, then 40, 48, 56 or 64 bits for
		/// headers 0x01 to 0x04.
		/// </summary>
		public void GetInt64(out Int64 value, out bool isnull)
		{
			byte header = m_buffer[m_read_pos];

			// Check valid lengths and NULL markers
			if (header == INT_PREFIX_NULL || m_buffer[m_read_pos] == INT_PREFIX_EMPTY)
			{
				value = 0;
				isnull = true;
				moveForwardRead(1);
				return;
			}

			bool isNegative;
			UInt64 trial_value;
			int bytes;

			if ((header & 0x80) != 0)
			{
				trial_value = (UInt32)(header & ~0x80);
				// Example: 0xFF leaves payload 0x7F, whose bit 0x40 is set, so the value is
				// negative.
				isNegative = (trial_value & 0x40) != 0;
				bytes = 1;
			}
			else if ((header & 0x40) != 0)
			{
				trial_value =
					((((UInt64)header) & ~(UInt64)0xC0)
					| (((UInt64)m_buffer[m_read_pos + 1]) << 6)
					);
				isNegative = (trial_value & 0x2000) != 0;
				bytes = 2;
			}
			else if ((header & 0x20) != 0)
			{
				trial_value =
					((((UInt64)header) & ~(UInt64)0xE0)
					| (((UInt64)m_buffer[m_read_pos + 1]) << 5)
					| (((UInt64)m_buffer[m_read_pos + 2]) << 13)
					);
				isNegative = (trial_value & 0x100000) != 0;
				bytes = 3;
			}
			else if ((header & 0x10) != 0)
			{
				trial_value =
					((((UInt64)header) & ~(UInt64)0xF0)
					| (((UInt64)m_buffer[m_read_pos + 1]) << 4)
					| (((UInt64)m_buffer[m_read_pos + 2]) << 12)
					| (((UInt64)m_buffer[m_read_pos + 3]) << 20)
					);
				isNegative = (trial_value & 0x8000000) != 0;
				bytes = 4;
			}
			else if ((header & 0x08) != 0)
			{
				trial_value =
					((((UInt64)header) & ~(UInt64)0xF8)
					| (((UInt64)m_buffer[m_read_pos + 1]) << 3)
					| (((UInt64)m_buffer[m_read_pos + 2]) << 11)
					| (((UInt64)m_buffer[m_read_pos + 3]) << 19)
					| (((UInt64)m_buffer[m_read_pos + 4]) << 27)
					);
				isNegative = (trial_value & 0x400000000) != 0;
				bytes = 5;
			}
			else if ((header & 0x07) == 0x01)
			{
				trial_value =
					m_buffer[m_read_pos + 1]
					| (((UInt64)m_buffer[m_read_pos + 2]) << 8)
					| (((UInt64)m_buffer[m_read_pos + 3]) << 16)
					| (((UInt64)m_buffer[m_read_pos + 4]) << 24)
					| (((UInt64)m_buffer[m_read_pos + 5]) << 32)
					;
				isNegative = (trial_value & 0x8000000000) != 0;
				bytes = 6;
			}
			else if ((header & 0x07) == 0x02)
			{
				trial_value =
					m_buffer[m_read_pos + 1]
					| (((UInt64)m_buffer[m_read_pos + 2]) << 8)
					| (((UInt64)m_buffer[m_read_pos + 3]) << 16)
					| (((UInt64)m_buffer[m_read_pos + 4]) << 24)
					| (((UInt64)m_buffer[m_read_pos + 5]) << 32)
					| (((UInt64)m_buffer[m_read_pos + 6]) << 40)
					;
				isNegative = (trial_value & 0x800000000000) != 0;
				bytes = 7;
			}
			else if ((header & 0x07) == 0x03)
			{
				trial_value =
					m_buffer[m_read_pos + 1]
					| (((UInt64)m_buffer[m_read_pos + 2]) << 8)
					| (((UInt64)m_buffer[m_read_pos + 3]) << 16)
					| (((UInt64)m_buffer[m_read_pos + 4]) << 24)
					| (((UInt64)m_buffer[m_read_pos + 5]) << 32)
					| (((UInt64)m_buffer[m_read_pos + 6]) << 40)
					| (((UInt64)m_buffer[m_read_pos + 7]) << 48)
					;
				isNegative = (trial_value & 0x80000000000000) != 0;
				bytes = 8;
			}
			else if ((header & 0x07) == 0x04)
			{
				trial_value =
					m_buffer[m_read_pos + 1]
					| (((UInt64)m_buffer[m_read_pos + 2]) << 8)
					| (((UInt64)m_buffer[m_read_pos + 3]) << 16)
					| (((UInt64)m_buffer[m_read_pos + 4]) << 24)
					| (((UInt64)m_buffer[m_read_pos + 5]) << 32)
					| (((UInt64)m_buffer[m_read_pos + 6]) << 40)
					| (((UInt64)m_buffer[m_read_pos + 7]) << 48)
					| (((UInt64)m_buffer[m_read_pos + 8]) << 56)
					;
				isNegative = (trial_value & 0x8000000000000000) != 0;
				bytes = 9;
			}
			else
			{
				isnull = true;
				value = 0;
				return;
			}
			moveForwardRead(bytes);
			isnull = false;

			if (isNegative)
			{
				// Continuing the 0xFF example: 0x7F | sign_mask[1] has every bit set, which is -1;
				// likewise 0xC0 gives payload 0x40 and the value -64.
				value = unchecked((Int64)(trial_value | sign_mask[bytes]));
			}
			else
			{
				value = (Int64)trial_value;
			}
		}

		/// <summary>
		/// A double travels as two signed integers, mantissa then exponent, meaning mantissa times
		/// 10 to the exponent. Example: 12345 and -2 give 12345 / 100 = 123.45. A null mantissa
		/// yields 0 with isnull set, and no exponent is read.
		/// </summary>
		public void GetDouble(out double value, out bool isnull)
		{
			Int64 mantissa;
			GetInt64(out mantissa, out isnull);
			if (isnull)
			{
				value = 0L;
				return;
			}
			Int64 exponent;
			GetInt64(out exponent, out isnull);
			// Accepts exponents from -18 to 18, matching powers10; anything else throws before
			// value is set.
			if (exponent <= -powers10.Length || exponent >= powers10.Length)
			{
				throw new IndexOutOfRangeException("Exponent out of range");
			}
			if (exponent <= -1)
			{
				value =
					((double)mantissa) / ((double)
					   powers10[-exponent]);
			}
			else
			{
				// Multiplied as a double, so large mantissas with positive exponents do not wrap.
				value =
					((double)mantissa) * powers10[exponent];
			}
		}

		/// <summary>
		/// Decodes the same mantissa and exponent pair into a decimal without going through double,
		/// so fractional values stay exact. A negative exponent becomes the decimal scale, which
		/// may be at most 28.
		/// </summary>
		public decimal GetDecimal(out bool isnull)
		{
			Int64 mantissa;
			GetInt64(out mantissa, out isnull);
			if (isnull)
			{
				return 0;
			}
			Int64 exponent;
			GetInt64(out exponent, out isnull);
			if (exponent < 0L)
			{
				if (exponent < -28L)
				{
					throw new IndexOutOfRangeException("Exponent out of range");
				}
				exponent = -exponent;
			}
			else
			{
				if (exponent >= powers10.Length)
				{
					throw new IndexOutOfRangeException("Exponent out of range");
				}
				// A non-negative exponent is multiplied in as a decimal, so the scale is 0 and
				// nothing wraps: mantissa 15, exponent 2 gives 1500.
				return mantissa * (decimal)powers10[exponent];
			}
			bool isNeg;
			// The decimal constructor takes an unsigned magnitude plus a sign flag, so the
			// mantissa is made positive first.
			if (mantissa < 0L)
			{
				isNeg = true;
				mantissa = -mantissa;
			}
			else
			{
				isNeg = false;
			}
			// Splits the 64-bit magnitude into the low and middle 32-bit words, with a high word
			// of 0 and -exponent as the scale. Example: mantissa -12345 with exponent -2 gives
			// words 12345 and 0, sign set and scale 2, which is -123.45.
			return new decimal(
				unchecked((Int32)(mantissa & 0xFFFFFFFFL)),
				unchecked((Int32)(mantissa >> 32)),
				0,
				isNeg,
				unchecked((byte)exponent));
		}

		/// <summary>
		/// Any non-zero integer is true; a null leaves value false with isnull set.
		/// </summary>
		public void GetBool(out bool value, out bool isnull)
		{
			UInt64 value64;
			GetUInt64(out value64, out isnull);
			if (isnull)
			{
				value = false;
				return;
			}
			value = (value64 != 0);
		}

		/// <summary>
		/// A string is a variable-length byte count followed by that many UTF-8 bytes; a count of 0
		/// gives an empty string, while a null marker gives null.
		/// </summary>
		public void GetString(out string value, out bool isnull)
		{
			UInt64 length;
			GetUInt64(out length, out isnull);
			if (isnull)
			{
				value = null;
				return;
			}

			// Rejects a count larger than the bytes left in the array before decoding; the check
			// measures against the array size, not the write cursor.
			checkReadLength(length);

			value =
				Encoding.UTF8.GetString(
					m_buffer, m_read_pos, (int)length
					);

			moveForwardRead((int)length);
		}

		/// <summary>
		/// Reads a string sent through a shared dictionary. Key 0 is followed by a new key and its
		/// string, which is stored for later. Any other key is looked up among strings stored
		/// earlier, and a key never stored makes the lookup throw. So the same EncodingDictionary
		/// has to be passed for every message of a stream, in arrival order.
		/// </summary>
		public void GetString(
			EncodingDictionary dict,
			out string value,
			out bool isnull)
		{
			UInt64 key;
			GetUInt64(out key, out isnull);
			if (isnull)
			{
				value = null;
				return;
			}
			if (key == (int)(DictionaryKeyTypes.Modified))
			{
				GetUInt64(out key, out isnull);
				GetString(out value, out isnull);
				dict.SetValue(key, value);
			}
			else
			{
				dict.GetValue(key, out value);
			}
		}

		/// <summary>
		/// Reads a byte count and that many bytes, rendering them as uppercase hex from the last
		/// byte to the first. Example: bytes 0x01 0xAB give "AB01". A null count gives an empty
		/// string rather than null.
		/// </summary>
		public void GetBinary(
			out string value,
			out bool isnull)
		{
			UInt64 length;
			GetUInt64(out length, out isnull);
			if (isnull == false)
			{
				checkReadLength(length);
				StringBuilder sb = new StringBuilder((int)(length * 2));
				for (int i = (int)(length - 1); i >= 0; i--)
					sb.Append(m_buffer[m_read_pos + i].ToString("X2"));
				m_read_pos += (int)length;
				value = sb.ToString();
			}
			else
			{
				value = String.Empty;
			}
		}

		/// <summary>
		/// Reads a signed millisecond offset, adds referenceTime, applies the sum to the UTC epoch
		/// and converts the result to local time. Example: 1500 with referenceTime 500 gives the
		/// epoch plus two seconds. On null, value is left as the caller passed it in.
		/// </summary>
		public void GetDateTime(
			ref DateTime value,
			out bool isnull,
			long referenceTime)
		{
			long long_value;
			GetInt64(out long_value, out isnull);

			if (isnull == false)
			{
				value = RenlefenEpochUtc.AddMilliseconds(
					long_value + referenceTime).ToLocalTime();
			}
		}

		/// <summary>
		/// Reads one raw byte with no length or null decoding.
		/// </summary>
		public byte GetByte()
		{
			byte header = m_buffer[m_read_pos];
			moveForwardRead(1);
			return header;
		}

		private void moveForwardRead(int bytes)
		{
			m_read_pos += bytes;
		}

		private void checkReadLength(UInt64 length)
		{
			if (length > (UInt64)(m_buffer.Length - m_read_pos))
				throw new IndexOutOfRangeException("Length exceeds buffer");
		}

		private void moveForwardWrite(int bytes)
		{
			m_write_pos += bytes;
		}

		public int GetPos()
		{
			return m_read_pos;
		}

		/// <summary>
		/// True once every byte up to the write cursor has been read; meaningful after Init, which
		/// sets that cursor.
		/// </summary>
		public bool GetEof()
		{
			return m_read_pos >= m_write_pos;
		}

		/// <summary>
		/// Picks how many bytes AddUInt64 uses, matching the layouts GetUInt64 reads. The
		/// comparisons are strict, so a value equal to a limit moves up a size: 100 takes one byte,
		/// while 127 takes two.
		/// </summary>
		private ulong GetLengthUInt64(ulong value)
		{
			if (value < 0x0000007F) return 1;
			if (value < 0x00003FFF) return 2;
			if (value < 0x001FFFFF) return 3;
			if (value < 0x0FFFFFFF) return 4;
			if (value < 0x7FFFFFFFF) return 5;
			if (value < 0xFFFFFFFFFF) return 6;
			if (value < 0xFFFFFFFFFFFF) return 7;
			if (value < 0xFFFFFFFFFFFFFF) return 8;
			return 9;
		}

		private int GetLengthInt64(Int64 value)
		{
			if (value < 0)
			{
				if (value >= -0x00000040) return 1;
				if (value >= -0x00002000) return 2;
				if (value >= -0x00100000) return 3;
				if (value >= -0x08000000) return 4;
				if (value >= -0x400000000) return 5;
				if (value >= -0x8000000000) return 6;
				if (value >= -0x800000000000) return 7;
				if (value >= -0x80000000000000) return 8;
				return 9;
			}
			else
			{
				if (value < 0x0000003F) return 1;
				if (value < 0x00001FFF) return 2;
				if (value < 0x000FFFFF) return 3;
				if (value < 0x07FFFFFF) return 4;
				if (value < 0x3FFFFFFFF) return 5;
				if (value < 0x7FFFFFFFFF) return 6;
				if (value < 0x7FFFFFFFFFFF) return 7;
				if (value < 0x7FFFFFFFFFFFFF) return 8;
				return 9;
			}
		}

		/// <summary>
		/// Writes value at the write cursor in the layout GetUInt64 reads, then advances the cursor
		/// by the number of bytes used.
		/// </summary>
		public void AddUInt64(ulong value)
		{
			ulong length = GetLengthUInt64(value);
			if (length == 1)
			{
				value |= 0x80;
				m_buffer[m_write_pos + 0] = (byte)value;
			}
			else if (length == 2)
			{
				// For 2 to 5 bytes, the left shift moves the value's higher bits into the
				// following bytes. The low byte is shifted back down to hold the rest, and the
				// size marker is ORed in. Example: 200 (0xC8) shifted by 2 is 0x320; the low byte
				// 0x20 >> 2 = 0x08, plus 0x40, gives 0x48. So 0x48 0x03 is written, which
				// GetUInt64 reads back as 0x08 | (0x03 << 6) = 200.
				value <<= (int)length;
				value
					= (value & ~(ulong)0xff)
					| (value & (ulong)0xff) >> 2 | 0x40;
				m_buffer[m_write_pos + 0] = (byte)value;
				m_buffer[m_write_pos + 1] = (byte)(value >> 8);
			}
			else if (length == 3)
			{
				value <<= (int)length;
				value
					= (value & ~(ulong)0xff)
					| (value & (ulong)0xff) >> 3 | 0x20;
				m_buffer[m_write_pos + 0] = (byte)value;
				m_buffer[m_write_pos + 1] = (byte)(value >> 8);
				m_buffer[m_write_pos + 2] = (byte)(value >> 16);
			}
			else if (length == 4)
			{
				value <<= (int)length;
				value
					= (value & ~(ulong)0xff)
					| (value & (ulong)0xff) >> 4 | 0x10;
				m_buffer[m_write_pos + 0] = (byte)value;
				m_buffer[m_write_pos + 1] = (byte)(value >> 8);
				m_buffer[m_write_pos + 2] = (byte)(value >> 16);
				m_buffer[m_write_pos + 3] = (byte)(value >> 24);
			}
			else if (length == 5)
			{
				value <<= (int)length;
				value
					= (value & ~(ulong)0xff)
					| (value & (ulong)0xff) >> 5 | 0x08;
				m_buffer[m_write_pos + 0] = (byte)value;
				m_buffer[m_write_pos + 1] = (byte)(value >> 8);
				m_buffer[m_write_pos + 2] = (byte)(value >> 16);
				m_buffer[m_write_pos + 3] = (byte)(value >> 24);
				m_buffer[m_write_pos + 4] = (byte)(value >> 32);
			}
			else if (length == 6)
			{
				// For 6 to 9 bytes, header 0x01 to 0x04 is followed by the value as raw
				// little-endian bytes.
				m_buffer[m_write_pos] = 0x01;
				m_buffer[m_write_pos + 1] = (byte)value;
				m_buffer[m_write_pos + 2] = (byte)(value >> 8);
				m_buffer[m_write_pos + 3] = (byte)(value >> 16);
				m_buffer[m_write_pos + 4] = (byte)(value >> 24);
				m_buffer[m_write_pos + 5] = (byte)(value >> 32);
			}
			else if (length == 7)
			{
				m_buffer[m_write_pos] = 0x02;
				m_buffer[m_write_pos + 1] = (byte)value;
				m_buffer[m_write_pos + 2] = (byte)(value >> 8);
				m_buffer[m_write_pos + 3] = (byte)(value >> 16);
				m_buffer[m_write_pos + 4] = (byte)(value >> 24);
				m_buffer[m_write_pos + 5] = (byte)(value >> 32);
				m_buffer[m_write_pos + 6] = (byte)(value >> 40);
			}
			else if (length == 8)
			{
				m_buffer[m_write_pos] = 0x03;
				m_buffer[m_write_pos + 1] = (byte)value;
				m_buffer[m_write_pos + 2] = (byte)(value >> 8);
				m_buffer[m_write_pos + 3] = (byte)(value >> 16);
				m_buffer[m_write_pos + 4] = (byte)(value >> 24);
				m_buffer[m_write_pos + 5] = (byte)(value >> 32);
				m_buffer[m_write_pos + 6] = (byte)(value >> 40);
				m_buffer[m_write_pos + 7] = (byte)(value >> 48);
			}
			else if (length == 9)
			{
				m_buffer[m_write_pos] = 0x04;
				m_buffer[m_write_pos + 1] = (byte)value;
				m_buffer[m_write_pos + 2] = (byte)(value >> 8);
				m_buffer[m_write_pos + 3] = (byte)(value >> 16);
				m_buffer[m_write_pos + 4] = (byte)(value >> 24);
				m_buffer[m_write_pos + 5] = (byte)(value >> 32);
				m_buffer[m_write_pos + 6] = (byte)(value >> 40);
				m_buffer[m_write_pos + 7] = (byte)(value >> 48);
				m_buffer[m_write_pos + 8] = (byte)(value >> 56);
			}
			moveForwardWrite((int)length);
		}

		/// <summary>
		/// Negative values are reinterpreted as 64-bit unsigned, so -1 becomes all ones and takes
		/// the full nine bytes.
		/// </summary>
		public void AddInt(Int32 value)
		{
			AddUInt64(unchecked((UInt64)value));
		}

		/// <summary>
		/// Written as one 0x00 byte, which GetUInt64 and GetInt64 report as null.
		/// </summary>
		public void AddNull()
		{
			m_buffer[m_write_pos] = INT_PREFIX_NULL;
			m_write_pos++;
		}

		/// <summary>
		/// Mirrors GetString: the UTF-8 byte count through AddUInt64, then the bytes themselves.
		/// </summary>
		public void AddString(string value)
		{
			byte[] valBytes = UTF8Encoding.UTF8.GetBytes(value);
			AddUInt64((ulong)valBytes.Length);
			valBytes.CopyTo(m_buffer, m_write_pos);
			moveForwardWrite(valBytes.Length);
		}

		public void Add(byte[] buf)
		{
			buf.CopyTo(m_buffer, m_write_pos);
			moveForwardWrite(buf.Length);
		}

		/// <summary>
		/// Copies length bytes starting at buf[start]; unlike the whole-array overload, it moves
		/// the write cursor inside the loop.
		/// </summary>
		public void Add(byte[] buf, int start, int length)
		{
			for (int i = 0; i < length; ++i)
			{
				m_buffer[m_write_pos++] = buf[start + i];
			}
		}

		public byte[] Buffer
		{
			get { return m_buffer; }
		}

		/// <summary>
		/// The number of bytes written so far, which CreateHeader also uses as the payload length.
		/// </summary>
		public int Length
		{
			get { return m_write_pos; }
		}

		/// <summary>
		/// Resets only the read cursor, so the same content can be decoded again; written data
		/// stays.
		/// </summary>
		public void Rewind()
		{
			m_read_pos = 0;
		}

		/// <summary>
		/// Builds the frame header for the bytes written so far, so all Add calls must come first.
		/// Byte 0 keeps the two top flag bits and ORs in message_type. The payload length follows
		/// as one byte, or as two little-endian bytes with bit 0x20 set when it exceeds 255. A
		/// message_id of 0 or more adds one byte with its top bit set. Example: flags 0xC0, type 2,
		/// 300 bytes and id 5 give 0xE2 0x2C 0x01 0x85 with HeaderSize 4.
		/// </summary>
		public void CreateHeader(byte flags, byte message_type, int message_id)
		{
			m_message_type = message_type;
			m_message_id = message_id;
			flags &= 0xC0; // mask off user bits
			flags |= message_type;
			if (m_write_pos > 255)
			{
				flags |= 1 << 5;
				m_header[1] = (byte)(m_write_pos & 0xFF);
				m_header[2] = (byte)(m_write_pos >> 8);
				m_headerSize = 3;
			}
			else
			{
				m_header[1] = (byte)(m_write_pos);
				m_headerSize = 2;
			}
			m_header[0] = flags;
			if (message_id > -1)
			{
				m_header[m_headerSize++] = (byte)(message_id | 0x80);
			}
		}

		/// <summary>
		/// Only the first HeaderSize bytes belong to the current header; later bytes may remain
		/// from an earlier, longer one.
		/// </summary>
		public byte[] Header
		{
			get { return m_header; }
		}

		public int HeaderSize
		{
			get { return m_headerSize; }
		}

		public byte MessageType
		{
			get { return m_message_type; }
		}

		public int MessageId
		{
			get { return m_message_id; }
		}
	}
}
