/*
 * One TCP client session. Link connects within connectTimeout seconds and starts a receive loop
 * that hands every received segment to onRx; when the peer closes or the link fails the session
 * calls onDisconnected, and links again after a pause when autoReconnect is set. UnLink closes
 * the socket without a reconnect.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
	public class SOLNOTECTcp : IDisposable
	{
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action<byte[]> onRx;
		public Action onDisconnected;
		public bool traceRx;
		public bool autoReconnect;
		public int connectTimeout = 5;

		private TcpClient _client;
		private volatile bool _unlinked;
		private string _host;
		private int _port;
		private readonly object _lock = new object();

		public bool isConnected
		{
			get { TcpClient client = _client; return client != null && client.Connected; }
		}

		// Connects to host:port; with wait the call returns once the connect has finished, else
		// the connect runs on a pool thread and false is returned.
		public bool Link(string host, int port, bool wait)
		{
			onConsole?.Invoke(String.Format("SOLNOTECTcp.Link( {0}, {1} )", host, port));
			_host = host;
			_port = port;
			_unlinked = false;
			if (!wait)
			{
				ThreadPool.QueueUserWorkItem(_ => open());
				return false;
			}
			return open();
		}

		public bool TxSend(byte[] data)
		{
			try
			{
				TcpClient client = _client;
				if (client == null || !client.Connected) return false;
				client.GetStream().Write(data, 0, data.Length);
				return true;
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECTcp.TxSend() failed", ex);
				drop(client: _client);
			}
			return false;
		}

		public void UnLink()
		{
			onConsole?.Invoke("SOLNOTECTcp.UnLink()");
			_unlinked = true;
			lock (_lock)
			{
				_client?.Close();
				_client = null;
			}
		}

		public void Dispose()
		{
			UnLink();
		}

		private bool open()
		{
			TcpClient client = new TcpClient();
			try
			{
				if (!client.ConnectAsync(_host, _port).Wait(TimeSpan.FromSeconds(Math.Max(1, connectTimeout))) || !client.Connected)
				{
					client.Close();
					return false;
				}
			}
			catch (Exception ex)
			{
				onConsole?.Invoke("SOLNOTECTcp.Link() failed: " + ex.GetBaseException().Message);
				client.Close();
				return false;
			}
			lock (_lock)
			{
				if (_unlinked) { client.Close(); return false; }
				_client = client;
			}
			new Thread(() => receive(client)) { IsBackground = true }.Start();
			return true;
		}

		private void receive(TcpClient client)
		{
			byte[] buffer = new byte[4096];
			try
			{
				NetworkStream stream = client.GetStream();
				int count;
				while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					byte[] data = new byte[count];
					Array.Copy(buffer, data, count);
					if (traceRx) onConsole?.Invoke("SOLNOTECTcp rx " + count + " bytes");
					onRx?.Invoke(data);
				}
			}
			catch (Exception)
			{
				// A closed socket ends the read; the drop below reports it.
			}
			drop(client);
		}

		private void drop(TcpClient client)
		{
			lock (_lock)
			{
				if (client == null || _client != client) return;
				_client = null;
			}
			client.Close();
			onDisconnected?.Invoke();
			if (autoReconnect && !_unlinked)
			{
				Thread.Sleep(1000);
				if (!_unlinked) open();
			}
		}
	}
}
