// Stands in for the market-data server: starts it from the command line until Ctrl+C.
using System;
using System.IO;
using System.Threading;

namespace RenlefenServer
{
	internal static class Program
	{
		/// <summary>
		/// --port N (default 7271, 0 = a free port), --data FILE (default data.txt beside the
		/// program), --feed-ms N (default 1000), --ping-ms N (default 5000).
		/// </summary>
		private static void Main(string[] args)
		{
			int port = 7271, feedMs = 1000, pingMs = 5000;
			string data = Path.Combine(AppContext.BaseDirectory, "data.txt");
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--port": port = int.Parse(args[i + 1]); break;
					case "--data": data = args[i + 1]; break;
					case "--feed-ms": feedMs = int.Parse(args[i + 1]); break;
					case "--ping-ms": pingMs = int.Parse(args[i + 1]); break;
					default: Console.WriteLine("Unknown option " + args[i]); return;
				}
			}
			Server server = new Server(data, port, feedMs, pingMs);
			server.Start();
			ManualResetEvent stop = new ManualResetEvent(false);
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
			stop.WaitOne();
			server.Stop();
		}
	}
}
