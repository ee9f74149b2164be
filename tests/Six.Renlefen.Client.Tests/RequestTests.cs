/*
 * Exercises requests against the test server: a table request decodes each field type and reuses a
 * cached field set, change-coded, compressed and multi-block tables arrive complete, server errors
 * reach the listener, subscriptions stream changes until disposed, text comes in the asked format,
 * the event adapter relays callbacks, and the session counts traffic. Each test opens a session
 * through the base class and runs a PRL with Execute against a Recorder. It then blocks on WaitFor
 * for a named event string before asserting on the recorded updates. Server.ApplyFeed pushes a
 * feed line into the server so that live subscriptions receive changes.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Six.Renlefen.Client.Tests
{
	public class RequestTests : ServerTest
	{
		/// <summary>
		/// Single throws when the update has no field of that name or has it twice, so asking for
		/// an absent field fails the test instead of yielding null.
		/// </summary>
		private static object Value(Update update, string name)
		{
			return update.Fields.Single(f => f.FieldInfo.Name == name).Value;
		}

		[Fact]
		public void TableDecodesEveryTypeAndTakesTheFieldSetFromTheCache()
		{
			ISession session = Open();
			Execute(session, "/rt/stock/?Mkt=\"NSX\"", Rec);
			Rec.WaitFor("TableFilled");
			// The NSX filter leaves four records, and the table announces that count before any
			// rows arrive.
			Assert.Contains("InitTable 4", Rec.Events);
			Update abb = Rec.Record("NSX/ABB");
			Assert.Equal(UpdateType.Initial, abb.UpdateType);
			Assert.Equal("NSX", Value(abb, "Mkt"));
			Assert.Equal("ABB Ltd", Value(abb, "Description"));
			Assert.Equal("Industrials", Value(abb, "Sector"));
			// Values come back boxed in their decoded CLR type, and Assert.Equal on objects uses
			// Equals, so 24.1 must be a double, 1200L a long and Lot an int; a boxed 1L would not
			// match the expected 1.
			Assert.Equal(24.1, Value(abb, "Bid_Price"));
			Assert.Equal(1200L, Value(abb, "Bid_Size"));
			Assert.Equal(1, Value(abb, "Lot"));
			Assert.Equal(false, Value(abb, "Halted"));
			// Last_Time carries only a time of day, which is placed on today's date.
			Assert.Equal(DateTime.Today.AddHours(9).AddMinutes(29).AddSeconds(58), Value(abb, "Last_Time"));
			Assert.Equal(new DateTime(2026, 12, 14), Value(abb, "Trade_Date"));
			// Updated is sent as UTC and handed out converted to local time.
			Assert.Equal(new DateTime(2026, 12, 14, 9, 29, 58, DateTimeKind.Utc).ToLocalTime(), Value(abb, "Updated"));
			Assert.Equal("SMI,SPI", Value(abb, "Indices"));
			Assert.Equal("0A1B2C3D", Value(abb, "Isin_Raw"));
			FieldInfoSet fieldSet = Rec.FieldSet;
			Assert.Equal(FieldType.Int32, fieldSet["Lot"].Type);
			Assert.Equal(FieldType.String, fieldSet["Isin_Raw"].Type);
			// Isin_Raw is flagged hidden but is still decoded into the record, with its declared
			// length of 8.
			Assert.Equal(FieldFlags.Hidden, fieldSet["Isin_Raw"].Flags);
			Assert.Equal(8, fieldSet["Isin_Raw"].Length);
			// The key fields in this order build the record key, e.g. Mkt NSX and Symbol ABB give
			// "NSX/ABB".
			Assert.Equal(new[] { "Mkt", "Symbol" }, fieldSet.KeyFields.Select(f => f.Name));

			Recorder second = new Recorder();
			Execute(session, "/rt/stock/?Mkt=\"XSW\"", second);
			// This is checked before waiting for the table, so the second request must already
			// hold the very same FieldInfoSet instance when Execute returns; the filters differ,
			// but the field set is shared.
			Assert.Same(fieldSet, second.FieldSet);
			second.WaitFor("TableFilled");
			// A field the server leaves empty decodes as null, not as zero.
			Assert.Null(Value(second.Record("XSW/SREN"), "Bid_Price"));
		}

		[Fact]
		public void ChangeCodedCompressedAndBlockedTablesArriveWhole()
		{
			string data = Path.GetTempFileName();
			// The second server gets one user, a table /big with a UInt32 key Id and a
			// 40-character String Text, and 400 rows whose text is a 32-character hex Guid.
			File.WriteAllLines(data, new[] { "user|demo|demo", "table|/big", "field|Id|UInt32|key|8", "field|Text|String|40" }
				.Concat(Enumerable.Range(1, 400).Select(i => "row|" + i + "|" + Guid.NewGuid().ToString("N"))));
			// The server is started separately so that the finally block stops it and deletes the
			// file even when an assertion fails.
			RenlefenServer.Server big = StartServer(0, data);
			try
			{
				ISession session = Open();
				Execute(session, "/rt/stock/order", Rec);
				Rec.WaitFor("TableFilled");
				// Order records are keyed "DC/102", unlike the Mkt/Symbol keys of the stock table.
				Update order = Rec.Record("DC/102");
				Assert.Equal("NSX", Value(order, "Mkt"));
				Assert.Equal("Buy", Value(order, "Side"));
				Assert.Equal(41.75, Value(order, "Order_Price"));
				Assert.Equal(200L, Value(order, "Order_Quantity"));

				Recorder compressed = new Recorder();
				Execute(session, "/rt/derivative", compressed);
				compressed.WaitFor("TableFilled");
				Assert.Equal(24, compressed.Updates.Length);
				Assert.Equal(3.05, Value(compressed.Record("NXT/ROGP325"), "Last_Price"));

				Recorder blocks = new Recorder();
				Execute(Open(big), "/big", blocks);
				blocks.WaitFor("TableFilled");
				Assert.Equal(400, blocks.Updates.Length);
				// The text of row 400 must equal the third column of the file's last line, which
				// proves the final row arrived and decoded intact.
				Assert.Equal(File.ReadLines(data).Last().Split('|')[2], Value(blocks.Record("400"), "Text"));
			}
			finally
			{
				big.Stop();
				File.Delete(data);
			}
		}

		[Fact]
		public void ServerErrorsReachTheRequest()
		{
			ISession session = Open();
			Execute(session, "/rt/nothing", Rec);
			Rec.WaitFor("RequestError ServerNotFound");
			// The same path that works as a table is refused when asked for as Text, and the
			// refusal comes back as a request error, not an exception.
			Execute(session, "/rt/stock", Rec, false, AcceptFormat.Text);
			Rec.WaitFor("RequestError ServerNotAcceptable");
		}

		[Fact]
		public void SubscriptionStreamsChangesNewRowsDeletesAndClears()
		{
			ISession session = Open();
			// The trailing true makes this request a subscription, and the returned request is
			// kept so that it can be disposed later.
			IRequest request = Execute(session, "/rt/stock/?Mkt=\"NSX\"", Rec, true);
			Rec.WaitFor("TableFilled");
			// LOGN is on XSW, outside the Mkt="NSX" filter; WaitFor on two Update events (the
			// initial fill plus one change) and the key check show that only the NSX change
			// arrived.
			Server.ApplyFeed("/rt/stock|change|XSW/LOGN|Bid_Price=72.31");
			Server.ApplyFeed("/rt/stock|change|NSX/ABB|Bid_Price=24.12|Lot=1");
			Rec.WaitFor("Update", 2);
			Update change = Rec.Updates.Last();
			Assert.Equal(UpdateType.Change, change.UpdateType);
			Assert.Equal("NSX/ABB", change.Key);
			// Lot is sent with its unchanged value 1, yet the change carries only Bid_Price.
			Assert.Equal(24.12, Assert.Single(change.Fields).Value);

			// A new row lists its cells in column order; the trailing empty cells leave those
			// fields null.
			Server.ApplyFeed("/rt/stock|new|NSX|SIKA|Sika AG|Materials|210.5|10|210.7|20|1|false|||||");
			Rec.WaitFor("Update", 3);
			Assert.Equal(UpdateType.New, Rec.Updates.Last().UpdateType);
			Assert.Equal("NSX/SIKA", Rec.Updates.Last().Key);
			Assert.Equal("Sika AG", Value(Rec.Updates.Last(), "Description"));

			Server.ApplyFeed("/rt/stock|delete|NSX/SIKA");
			Rec.WaitFor("Update", 4);
			Assert.Equal(UpdateType.Delete, Rec.Updates.Last().UpdateType);
			Assert.Equal("NSX/SIKA", Rec.Updates.Last().Key);
			// A delete names the key only and carries no fields.
			Assert.Empty(Rec.Updates.Last().Fields);

			Server.ApplyFeed("/rt/stock|clear");
			Rec.WaitFor("Clear");

			request.Dispose();
			// Disposing raises Destroyed at once, so it is asserted without waiting.
			Assert.Contains("Destroyed", Rec.Events);
			Server.ApplyFeed("/rt/stock|new|NSX|SIKA|Sika AG|Materials|210.5|10|210.7|20|1|false|||||");
			// This failing request serves as a marker: once its error arrives, any update for the
			// fed row would already have been recorded, and the count staying at 4 shows the
			// disposed request got nothing.
			Execute(session, "/rt/nothing", Rec);
			Rec.WaitFor("RequestError ServerNotFound");
			Assert.Equal(4, Rec.Events.Count(e => e == "Update"));

			// A subscription is refused up front for the Xml format.
			Assert.Throws<RenlefenExceptionInvalidParameter>(() => session.CreateRequest("/rt/stock", AcceptFormat.Xml, true, Rec));

			// A subscription that the session destroys is destroyed once.
			Recorder destroyed = new Recorder();
			IRequest byTheSession = Execute(session, "/rt/stock/?Mkt=\"NSX\"", destroyed, true);
			destroyed.WaitFor("TableFilled");
			((Session)session).DestroyRequest((Request)byTheSession);
			Execute(session, "/rt/nothing", destroyed);
			destroyed.WaitFor("RequestError ServerNotFound");
			Assert.Single(destroyed.Events, "Destroyed");
		}

		[Theory]
		[InlineData("/rt/news/text?Id=\"1\"", AcceptFormat.Xml, "<NewsML><NewsItem><NewsComponent><NewsLines><HeadLine>ABB raises its margin target</HeadLine>")]
		[InlineData("/rt/news/text?Id=\"1\"", AcceptFormat.Text, "ABB raises its margin target\r\n\r\nABB expects an operating margin")]
		[InlineData("/rt/news/text?Id=\"1\"", AcceptFormat.Json, "\"HeadLine\":\"ABB raises its margin target\"")]
		[InlineData("renlefen:/rt/news/text?Id=\"2\";xml", AcceptFormat.Xml, "<HeadLine>Nestle opens a new plant</HeadLine>")]
		public void TextArrivesInTheAskedFormat(string prl, AcceptFormat format, string expected)
		{
			// Rule tests show the renlefen: prefix and the ;xml suffix being stripped from the
			// PRL, so the fourth case is the same kind of request.
			Execute(Open(), prl, Rec, false, format);
			Rec.WaitFor("Text");
			// Contains checks only a leading part of the document, so longer bodies still match.
			Assert.Contains(expected, Rec.Text);
		}

		[Fact]
		public void RequestToEventAdapterRaisesOneEventPerCallback()
		{
			RequestToEventAdapter adapter = new RequestToEventAdapter();
			adapter.FieldSetReceived += (r, fs) => Rec.Add("FieldSet " + fs.Count);
			adapter.TableInitialized += (r, n) => Rec.Add("InitTable " + n);
			adapter.RecordUpdate += (r, u) => Rec.Add("Update " + u.Count());
			adapter.TableFilled += r => Rec.Add("TableFilled");
			adapter.Destroyed += r => Rec.Add("Destroyed");
			// The adapter is passed as the listener and turns each callback into one of the
			// handlers attached above.
			IRequest request = Execute(Open(), "/rt/stock/order?Id=\"DC\"", adapter);
			Rec.WaitFor("TableFilled");
			request.Dispose();
			// Skip(3) drops the three events recorded while opening the session; one Update event
			// carries all three records, and "FieldSet 8" is the count of the order table's
			// fields.
			Assert.Equal(new[] { "FieldSet 8", "InitTable 3", "Update 3", "TableFilled", "Destroyed" }, Rec.Events.Skip(3));
		}

		[Fact]
		public void FiguresCountWhatArrived()
		{
			ISession session = Open();
			Execute(session, "/rt/stock/?Mkt=\"NSX\"", Rec, true);
			Rec.WaitFor("TableFilled");
			// Four records of 15 fields each make 60 field updates; the change below adds one
			// update with two fields, giving 5 and 62.
			Assert.Equal(4, session.NumUpdates);
			Assert.Equal(60, session.NumFieldUpdates);
			long received = session.TotalBytesReceived;
			Server.ApplyFeed("/rt/stock|change|NSX/ABB|Bid_Price=24.12|Ask_Price=24.16");
			Rec.WaitFor("Update", 2);
			Assert.Equal(5, session.NumUpdates);
			Assert.Equal(62, session.NumFieldUpdates);
			Assert.True(session.TotalBytesReceived > received);
			// The change is the one Update message: a two-byte header (SOM|EOM, type, one-byte length) and its body.
			Assert.Equal(session.TotalBytesReceived - received - 2, session.AverageMessageSize);
		}
	}
}
