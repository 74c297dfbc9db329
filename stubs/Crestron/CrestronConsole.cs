/*
 * Host stand-in for the controller SDK's Crestron.SimplSharp part (the controller is a host no
 * registry serves). Console lines go to this process's standard output; the folder that debug
 * flag files are looked for in is the host's own setting.
 */
using System;
using System.IO;

namespace Crestron.SimplSharp
{
	public static class CrestronConsole
	{
		public static void PrintLine(string message)
		{
			Console.WriteLine(message);
		}
	}

	// The host's settings for this machine: CRESTRON_FLAG_FOLDER, or the current folder.
	public static class CrestronHost
	{
		public static string FlagFolder { get; set; } = Environment.GetEnvironmentVariable("CRESTRON_FLAG_FOLDER") ?? Directory.GetCurrentDirectory();
	}

	// Named by a using alias only; nothing calls a member of it.
	public class CTimer
	{
	}
}
