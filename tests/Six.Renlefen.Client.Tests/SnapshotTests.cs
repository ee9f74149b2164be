/*
 * Tests the snapshot requester, which answers a PRL in one blocking call: Query fills a DataSet
 * and QueryText returns text in the asked format. The first table holds _RecordId and _Key ahead
 * of the fields, typed according to Client.NumberFormat, and it keeps taking updates because the
 * requester is also a request listener. Bad arguments, server errors and an unanswered query each
 * throw, with the cause in Error.
 */
using System;
using System.Data;
using Xunit;

namespace Six.Renlefen.Client.Tests
{
	public class SnapshotTests : ServerTest
	{
		[Fact]
		public void QueryGivesADataSetAndQueryTextTheText()
		{
			// NumberFormat set to decimal makes price columns decimal instead of double.
			Client.NumberFormat = typeof(decimal);
			ISnapshotRequester requester = Open().CreateSnapshotRequester();
			DataTable table = requester.Query("/rt/stock/?Mkt=\"NSX\"", TimeSpan.FromSeconds(5)).Tables[0];
			// The two leading columns plus the 15 fields of the stock table make 17.
			Assert.Equal(17, table.Columns.Count);
			Assert.Equal(new[] { "_RecordId", "_Key", "Mkt" }, new[] { table.Columns[0].ColumnName, table.Columns[1].ColumnName, table.Columns[2].ColumnName });
			Assert.Equal(typeof(decimal), table.Columns["Bid_Price"].DataType);
			Assert.Equal(typeof(long), table.Columns["Bid_Size"].DataType);
			Assert.Equal(typeof(DateTime), table.Columns["Updated"].DataType);
			Assert.Equal(4, table.Rows.Count);
			Assert.Equal("NSX/ABB", table.Rows[0]["_Key"]);
			Assert.Equal(24.10m, table.Rows[0]["Bid_Price"]);
			// Record ids start at 1 and are stored as ulong.
			Assert.Equal(1UL, table.Rows[0]["_RecordId"]);
			((IRequestEventListener)requester).OnRecordUpdate(null, new[] { new Update(UpdateType.Delete, 1, "NSX/ABB", new Field[0]) });
			Assert.Equal(DataRowState.Deleted, table.Rows[0].RowState);

			Assert.Equal("ABB raises its margin target\r\n\r\nABB expects an operating margin of 16 to 19 percent from next year.",
				requester.QueryText("/rt/news/text?Id=\"1\"", TimeSpan.FromSeconds(5), AcceptFormat.Text));
		}

		[Fact]
		public void BadArgumentsAndServerErrorsThrow()
		{
			ISnapshotRequester requester = Open().CreateSnapshotRequester();
			// A zero timeout, an empty PRL and Table format for QueryText are each refused before
			// anything is sent.
			Assert.Throws<RenlefenExceptionInvalidParameter>(() => requester.Query("/rt/stock", TimeSpan.Zero));
			Assert.Throws<RenlefenExceptionInvalidParameter>(() => requester.Query("", TimeSpan.FromSeconds(1)));
			Assert.Throws<RenlefenExceptionInvalidParameter>(() => requester.QueryText("/rt/news/text?Id=\"1\"", TimeSpan.FromSeconds(1), AcceptFormat.Table));
			// Server errors come out as the base RenlefenException, which is the exact type that
			// Assert.Throws requires, with the server's Error in it.
			Assert.Equal(Error.ServerNotFound, Assert.Throws<RenlefenException>(() => requester.Query("/rt/nothing", TimeSpan.FromSeconds(5))).Error);
			Assert.Equal(Error.ServerNotFound, Assert.Throws<RenlefenException>(() => requester.QueryText("/rt/news/text?Id=\"9\"", TimeSpan.FromSeconds(5), AcceptFormat.Xml)).Error);
		}

		[Fact]
		public void NoAnswerInTimeThrowsTimeout()
		{
			using (FakePeer peer = new FakePeer(1))
			{
				ISession session = Client.CreateSession("127.0.0.1:" + peer.Port, Rec);
				session.Connect();
				session.Login(new ClassicLogin("demo", "demo"));
				// The peer logs in but never answers the query, so after 200 ms it throws with
				// Error.Timeout.
				Assert.Equal(Error.Timeout, Assert.Throws<RenlefenException>(() => session.CreateSnapshotRequester().Query("/rt/stock", TimeSpan.FromMilliseconds(200))).Error);
			}
		}
	}
}
