// Stand-in for the MSTAR-TK printer SDK's logger: writes each line, with its time, level and tag,
// to the console, one at a time.
using System;

namespace Multisoft.MSTAR.Logger
{
	public static class SyncLogger
	{
		private static readonly object Sync = new object();

		public static bool Enabled { get; set; }

		public static void Info(string tag, string text)
		{
			Write("INFO", tag, text);
		}

		public static void Error(string tag, string text)
		{
			Write("ERROR", tag, text);
		}

		private static void Write(string level, string tag, string text)
		{
			if (!Enabled) return;
			lock (Sync)
			{
				Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, level, tag, text.TrimEnd('\r', '\n'));
			}
		}
	}
}
