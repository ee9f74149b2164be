/*
 * Tests the encoding and support classes without a server: numbers, doubles, decimals and
 * dictionary strings in EncodingBuffer, id allocation in EncodingId, buffer reuse in BufferPool,
 * address parsing and PRL cleanup in Request. Written is the shared helper for the encoding tests.
 * It encodes into one buffer and wraps the written bytes in a fresh buffer for reading, so each
 * test reads back exactly what it wrote, in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Six.Renlefen.Client.Tests
{
	public class RuleTests
	{
		private static EncodingBuffer Written(Action<EncodingBuffer> write)
		{
			EncodingBuffer written = new EncodingBuffer(1024);
			write(written);
			EncodingBuffer read = new EncodingBuffer();
			read.Init(written.Buffer, written.Length);
			return read;
		}

		[Fact]
		public void NumbersRoundTripAtEveryWidthBoundary()
		{
			// Each all-ones value and the one below it sit where the encoded length can change: 7,
			// 14, 21, 28 and 35 bits, then 40, 48 and 56 bits, and finally ulong.MaxValue.
			ulong[] values = { 0, 0x7E, 0x7F, 0x3FFE, 0x3FFF, 0x1FFFFE, 0x1FFFFF, 0xFFFFFFE, 0xFFFFFFF, 0x7FFFFFFFE, 0x7FFFFFFFF,
				0xFFFFFFFFFE, 0xFFFFFFFFFF, 0xFFFFFFFFFFFE, 0xFFFFFFFFFFFF, 0xFFFFFFFFFFFFFE, 0xFFFFFFFFFFFFFF, ulong.MaxValue };
			// The trailing AddNull reads back as isNull = true, after which the buffer is at its
			// end.
			EncodingBuffer read = Written(b => { foreach (ulong v in values) b.AddUInt64(v); b.AddNull(); });
			foreach (ulong v in values)
			{
				read.GetUInt64(out ulong value, out bool isNull);
				Assert.False(isNull);
				Assert.Equal(v, value);
			}
			read.GetUInt64(out _, out bool isNullAtEnd);
			Assert.True(isNullAtEnd);
			Assert.True(read.GetEof());

			long[] signed = { -1, -64, -8193, int.MinValue, long.MinValue, long.MaxValue, 1L << 54 };
			// Signed values are written as their unsigned bit patterns and read with GetInt64, so
			// -1 must come back from all ones and long.MinValue from its top bit alone.
			read = Written(b => { foreach (long v in signed) b.AddUInt64(unchecked((ulong)v)); b.AddInt(-5); });
			foreach (long v in signed)
			{
				read.GetInt64(out long value, out bool isNull);
				Assert.Equal(v, value);
			}
			Assert.Equal(-5, read.GetInt());
		}

		[Fact]
		public void DoublesAndDecimalsAtTheEndsOfTheExponentRange()
		{
			// Each number is written as mantissa 5 and a signed exponent, so the value is 5 ×
			// 10^exponent, e.g. -18 gives 5e-18.
			Func<long, EncodingBuffer> number = exponent => Written(b => { b.AddUInt64(5); b.AddUInt64(unchecked((ulong)exponent)); });
			number(-18).GetDouble(out double small, out _);
			number(18).GetDouble(out double large, out _);
			Assert.Equal(5e-18, small);
			Assert.Equal(5e18, large);
			// Doubles accept exponents from -18 to 18; -19 or 19 throws IndexOutOfRangeException.
			Assert.Throws<IndexOutOfRangeException>(() => number(-19).GetDouble(out _, out _));
			Assert.Throws<IndexOutOfRangeException>(() => number(19).GetDouble(out _, out _));
			// Decimals accept exponents from -28 to 18, so 5e-28m decodes while -29 and 19 throw.
			Assert.Equal(5e-28m, number(-28).GetDecimal(out _));
			Assert.Equal(5e18m, number(18).GetDecimal(out _));
			// Mantissa -15 with exponent -1 gives -15 × 10^-1 = -1.5m.
			Assert.Equal(-1.5m, Written(b => { b.AddUInt64(unchecked((ulong)-15L)); b.AddUInt64(unchecked((ulong)-1L)); }).GetDecimal(out _));
			Assert.Throws<IndexOutOfRangeException>(() => number(-29).GetDecimal(out _));
			Assert.Throws<IndexOutOfRangeException>(() => number(19).GetDecimal(out _));
		}

		[Fact]
		public void DictionaryStringsAreStoredOnKeyZeroAndLookedUpAfter()
		{
			EncodingDictionary dictionary = new EncodingDictionary();
			// Key 0 announces a new entry: the key 7 and the string "SMI" follow and are stored,
			// the next bare key 7 looks "SMI" up, and key 9 was never stored, so it throws
			// KeyNotFoundException.
			EncodingBuffer read = Written(b => { b.AddUInt64(0); b.AddUInt64(7); b.AddString("SMI"); b.AddUInt64(7); b.AddUInt64(9); });
			read.GetString(dictionary, out string first, out _);
			read.GetString(dictionary, out string again, out _);
			Assert.Equal("SMI", first);
			Assert.Equal("SMI", again);
			Assert.Throws<KeyNotFoundException>(() => read.GetString(dictionary, out _, out _));

			// Past 16383 strings the keys wrap, and a string whose key was taken again gets a new one.
			EncodingDictionary sender = new EncodingDictionary();
			// This registers 16384 strings, s0 through s16383; the keys wrap, so s0's key was
			// taken again and asking for s0 reports Modified with a key that decodes back to "s0".
			for (int i = 0; i <= 16383; i++)
				sender.GetKey("s" + i, out _);
			Assert.Equal(EncodingDictionary.ValueUpdateType.Modified, sender.GetKey("s0", out ulong key));
			sender.GetValue(key, out string decoded);
			Assert.Equal("s0", decoded);
		}

		[Fact]
		public void EncodingIdReusesTheLowestGrowsAndRefusesADoubleRelease()
		{
			EncodingId ids = new EncodingId(null);
			Assert.Equal(new[] { 0, 1, 2 }, new[] { ids.GetId(), ids.GetId(), ids.GetId() });
			ids.ReleaseId(1);
			// The released id 1 is the lowest free one, so it is handed out before 3.
			Assert.Equal(1, ids.GetId());
			// The next 254 ids run from 3 to 256, leaving ids 0 through 256, or 257 in all, in
			// use.
			Assert.Equal(Enumerable.Range(3, 254), Enumerable.Range(0, 254).Select(i => ids.GetId()));
			Assert.Equal(257, ids.InUse());
			ids.ReleaseId(5);
			// Releasing an id that is already free throws.
			Assert.Throws<RenlefenExceptionInvalidParameter>(() => ids.ReleaseId(5));

			// Threads that make the table grow together still get an id each.
			for (int round = 0; round < 500; round++)
			{
				// Four threads taking 300 ids each on a fresh allocator must get 1200 distinct
				// ids; 500 rounds make a clash during growth likely to show.
				EncodingId shared = new EncodingId(null);
				int[][] taken = new int[4][];
				Parallel.For(0, taken.Length, t => taken[t] = Enumerable.Range(0, 300).Select(i => shared.GetId()).ToArray());
				Assert.Equal(1200, taken.SelectMany(t => t).Distinct().Count());
			}
		}

		[Fact]
		public void BufferPoolHandsOutTheSmallestIdleBufferThatFits()
		{
			BufferPool pool = new BufferPool();
			Buffer small = pool.Get(100);
			// Even a 100-byte request gets a 1048576-byte buffer.
			Assert.Equal(1048576, small.Size);
			small.Data[0] = 42;
			// Growing one byte past 1048576 doubles the size to 2097152 and keeps the data already
			// written.
			small.Resize(1048577);
			Assert.Equal(2097152, small.Size);
			Assert.Equal(42, small.Data[0]);
			Buffer large = pool.Get(3000000);
			Buffer medium = pool.Get(1048576);
			pool.Release(large);
			pool.Release(small);
			pool.Release(medium);
			// After the releases, the smallest idle buffer that fits wins: medium for 1048576,
			// small (now 2097152) for 1500000, and large only once small is taken.
			Assert.Same(medium, pool.Get(1048576));
			Assert.Same(small, pool.Get(1500000));
			Assert.Same(large, pool.Get(1500000));
			Assert.Equal(4000000, pool.Get(4000000).Size);

			// Threads that find the same larger idle buffer: the one that loses it gets a new buffer.
			for (int round = 0; round < 200; round++)
			{
				BufferPool shared = new BufferPool();
				// One idle 2097152-byte buffer is seeded so that both threads asking for 100 bytes
				// find it; the round passes when no call throws or hangs.
				shared.Release(shared.Get(2097152));
				Parallel.For(0, 2, t => { for (int i = 0; i < 1000; i++) shared.Release(shared.Get(100)); });
			}
		}

		[Fact]
		public void ServerSettingsParseEveryAddressForm()
		{
			RenlefenServerSettings plain = new RenlefenServerSettings("host.example:7271");
			Assert.Equal(new object[] { "host.example", 7271, "" }, new object[] { plain.Address, plain.Port, plain.Service });
			// The part before @ becomes the service, trimmed of spaces; without @ the service is
			// "".
			RenlefenServerSettings service = new RenlefenServerSettings(" feed @host:1");
			Assert.Equal(new object[] { "host", 1, "feed" }, new object[] { service.Address, service.Port, service.Service });
			// The brackets around an IPv6 address are removed.
			Assert.Equal("::1", new RenlefenServerSettings("[::1]:5000").Address);
			Assert.Equal(new[] { "a", "b" }, Client.ParseAddresses("a:1,b:2").Select(s => s.Address));
			// Two @ signs, and a 31-character service name, are both refused.
			Assert.Throws<RenlefenExceptionInvalidParameter>(() => new RenlefenServerSettings("a@b@c:1"));
			Assert.Throws<RenlefenExceptionInvalidParameter>(() => new RenlefenServerSettings(new string('s', 31) + "@host:1"));
			// The error message names the entry that lacks a port, here "(b)".
			Assert.Contains("(b)", Assert.Throws<RenlefenExceptionInvalidParameter>(() => Client.ParseAddresses("a:1,b")).Message);
			Assert.Throws<RenlefenExceptionInvalidParameter>(() => new Client().NumberFormat = typeof(float));
		}

		[Fact]
		public void RequestCleansThePrlAndKeysTheFieldSet()
		{
			Session session = new Session(new Client());
			Func<string, Request> request = prl => new Request(session, prl, AcceptFormat.Table, false, 0, null);
			// The renlefen: prefix and the ;xml or ;text suffix are stripped from the PRL.
			Assert.Equal("/rt/news/text?Id=\"1\"", request("renlefen:/rt/news/text?Id=\"1\";xml").Prl);
			Assert.Equal("/rt/news/text", request("/rt/news/text;text").Prl);
			// FSPrl drops the filters and ~fields, keeps ~sample and ~period, and chains kept
			// parameters with "?", so requests that differ only in filters share one field set.
			Assert.Equal("/rt/stock/", request("/rt/stock/?Mkt=\"NSX\"&~fields=\"Bid\"").FSPrl);
			Assert.Equal("/rt/stock?~sample=\"AB\"", request("/rt/stock?~sample=\"AB\"&Mkt=\"NSX\"").FSPrl);
			Assert.Equal("/rt/stock?~sample=\"AB\"?~period=\"close\"", request("/rt/stock?~sample=\"AB\"&~period=\"close\"").FSPrl);
			// A subscription is refused when the fifth argument is 100.
			Assert.Throws<RenlefenExceptionInvalidParameter>(() => new Request(session, "/rt/stock", AcceptFormat.Table, true, 100, null));
		}
	}
}
