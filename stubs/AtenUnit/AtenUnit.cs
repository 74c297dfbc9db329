/*
 * Device stand-in: a small telnet server that plays an Aten power unit on this machine.
 * Usage: AtenUnit <port> <user> <password> <outlets>
 * It asks for a login, checks user and password, keeps an On/Off state per outlet, answers the
 * outlet status and set commands in both syntaxes the driver sends, answers anything else with
 * E000:Command not found and an indented line, prints a '>' prompt line after each answer and
 * ends the session on logout.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SOLNOTEC.Stubs
{
	public static class AtenUnit
	{
		private static bool[] outlets;
		private static readonly object outletLock = new object();

		public static void Main(string[] args)
		{
			if (args.Length < 4)
			{
				Console.WriteLine("usage: AtenUnit <port> <user> <password> <outlets>");
				return;
			}
			int port = int.Parse(args[0]);
			outlets = new bool[int.Parse(args[3])];
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine($"Aten unit stand-in on 127.0.0.1:{port}, {outlets.Length} outlets");
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => session(client, args[1], args[2])) { IsBackground = true }.Start();
			}
		}

		private static void session(TcpClient client, string user, string password)
		{
			using (client)
			using (NetworkStream stream = client.GetStream())
			{
				try
				{
					// IAC WILL ECHO, IAC WILL SUPPRESS-GO-AHEAD: the unit echoes and runs full duplex.
					stream.Write(new byte[] { 255, 251, 1, 255, 251, 3 });
					while (true)
					{
						send(stream, "Login: ");
						string name = readLine(stream);
						send(stream, "Password: ");
						string secret = readLine(stream);
						if (name == null || secret == null) return;
						if (name == user && secret == password) break;
						send(stream, "Login incorrect\r\n");
					}
					send(stream, "\r\nWelcome\r\n>\r\n");
					string line;
					while ((line = readLine(stream)) != null)
					{
						Console.WriteLine("< " + line);
						if (line.Trim() == "logout")
						{
							send(stream, "Logged out\r\nLogin: ");
							return;
						}
						send(stream, answer(line.Trim()) + ">\r\n");
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("session ended: " + ex.Message);
				}
			}
		}

		private static string answer(string line)
		{
			Match status = Regex.Match(line, @"^(?:outlet\.status|/maintenance print outlet status) #(\d+)$");
			Match set = Regex.Match(line, @"^(?:power outlets set #(\d+) (on|off)|/device power set outlet #(\d+) state (on|off))$");
			int outlet = status.Success ? int.Parse(status.Groups[1].Value) : set.Success ? int.Parse(set.Groups[1].Value + set.Groups[3].Value) : 0;
			if (outlet < 1 || outlet > outlets.Length)
			{
				return "E000:Command not found\r\n    type help for the command list\r\n";
			}
			lock (outletLock)
			{
				if (set.Success) outlets[outlet - 1] = (set.Groups[2].Value + set.Groups[4].Value) == "on";
				return $"Outlet {outlet}: {(outlets[outlet - 1] ? "On" : "Off")}\r\n";
			}
		}

		private static void send(NetworkStream stream, string text)
		{
			byte[] data = Encoding.ASCII.GetBytes(text);
			stream.Write(data, 0, data.Length);
		}

		// Reads one line, skipping telnet commands (IAC and its option byte or sub-negotiation).
		private static string readLine(NetworkStream stream)
		{
			StringBuilder line = new StringBuilder();
			int b;
			while ((b = stream.ReadByte()) >= 0)
			{
				if (b == 255)
				{
					int command = stream.ReadByte();
					if (command == 250) { while ((b = stream.ReadByte()) >= 0 && b != 240) { } }
					else if (command >= 251) stream.ReadByte();
					continue;
				}
				if (b == '\n') return line.ToString().TrimEnd('\r');
				if (b != 0) line.Append((char)b);
			}
			return null;
		}
	}
}
