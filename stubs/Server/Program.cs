// Stand-in for the game's online services: starts the stand-in server on 127.0.0.1 at the port given (default 5080),
// until the process is stopped. Point the game at it with GAME_SERVER_URL=http://127.0.0.1:<port>.
using System;
using System.Threading;

namespace Server
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			var server = new StandInServer();
			server.Start(args.Length > 0 ? int.Parse(args[0]) : 5080);
			Console.WriteLine("Stand-in server listening on " + server.Url);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
