/*
 * Runs the demo's DataListener against the test server with the console redirected into a buffer.
 * It subscribes to news filtered on one source, waits for the initial table, adds an article
 * through a feed line, and checks the printed update, the fetched NewsML text, and that one
 * headline is absent.
 */
using System;
using System.IO;
using Six.Renlefen.Client.Demo;
using Xunit;

namespace Six.Renlefen.Client.Tests
{
	public class DemoTests : ServerTest
	{
		[Fact]
		public void DataListenerPrintsUpdatesAfterTheTableAndFetchesTheNewsText()
		{
			StringWriter output = new StringWriter();
			TextWriter console = Console.Out;
			TextWriter synchronized = TextWriter.Synchronized(output);
			// The synchronized writer locks itself around each write, so the output is read under that lock.
			Func<string> printed = () => { lock (synchronized) return output.ToString(); };
			// Console.Out is swapped for the whole process, and the finally block restores it so
			// that later tests print to the real console.
			Console.SetOut(synchronized);
			try
			{
				ISession session = Open();
				DataListener listener = new DataListener(session);
				listener.Request = Execute(session, "/rt/news?Src=\"SX\"", listener, true);
				WaitUntil(() => printed().Contains("OnInitTable: Num records 1"));
				// A "new" feed line gives the values in field order. The test server runs no feed
				// timer, so this line is the only change to the data.
				Server.ApplyFeed("/rt/news|new|3|SX|2026-12-14T09:31:00Z|Roche files new study results|renlefen:/rt/news/text?Id=\"3\";xml");
				// The article text is the last thing printed, so once it appears, the update
				// printed before it is already in the buffer.
				WaitUntil(() => printed().Contains("News text"));
				string text = printed();
				Assert.Contains("Type=New RecId=3 Key=3 (Int64) Id=3 (String) Src=SX", text);
				Assert.Contains("(Link) Text=renlefen:/rt/news/text?Id=\"3\";xmlNews text <NewsML><NewsItem>", text);
				Assert.Contains("<body.content>Roche has filed the results", text);
				Assert.DoesNotContain("HeadLine=ABB raises", text);
			}
			finally
			{
				Console.SetOut(console);
			}
		}
	}
}
