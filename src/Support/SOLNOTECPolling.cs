/*
 * Calls onTimedout every polling interval on a timer thread. forLink builds the poller of a
 * linked driver: its update repeats every polling interval, or at least every retry interval
 * while the last link or poll failed (Failed, Succeeded). PollNow runs one poll at once, Dispose
 * stops it. While a poll runs, ambient holds the poller on that thread.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
	public class SOLNOTECPolling : IDisposable
	{
		[ThreadStatic]
		public static object ambient;

		public bool lowPriority = true;
		public Action onTimedout;
		public Action<string> onConsole;
		public Action<string, Exception> onException;

		private SOLNOTECTimer _timer;
		private int _seconds;
		private int _retrySeconds;
		private volatile bool _failed;
		private volatile bool _disposed;
		private readonly object _lock = new object();

		public static SOLNOTECPolling forLink(bool didLink, int pollingSeconds, Action pollingUpdate, int retrySeconds, Action<string> console, Action<string, Exception> exception)
		{
			SOLNOTECPolling polling = new SOLNOTECPolling
			{
				onTimedout = pollingUpdate,
				onConsole = console,
				onException = exception,
				_retrySeconds = retrySeconds,
				_failed = !didLink
			};
			polling.Start(pollingSeconds);
			return polling;
		}

		public void Start(int seconds)
		{
			_seconds = seconds;
			schedule();
		}

		public void PollNow()
		{
			onConsole?.Invoke("SOLNOTECPolling.PollNow()");
			ThreadPool.QueueUserWorkItem(_ => poll());
		}

		public void Succeeded()
		{
			if (!_failed) return;
			_failed = false;
			schedule();
		}

		public void Failed()
		{
			if (_failed) return;
			_failed = true;
			schedule();
		}

		public void Dispose()
		{
			lock (_lock)
			{
				_disposed = true;
				_timer?.Dispose();
				_timer = null;
			}
		}

		private void schedule()
		{
			lock (_lock)
			{
				if (_disposed) return;
				_timer?.Dispose();
				int seconds = _failed && _retrySeconds > 0 ? Math.Min(_seconds, _retrySeconds) : _seconds;
				_timer = new SOLNOTECTimer(poll, seconds, true) { onException = onException };
			}
		}

		private void poll()
		{
			if (_disposed) return;
			object was = ambient;
			ThreadPriority priority = Thread.CurrentThread.Priority;
			ambient = this;
			try
			{
				if (lowPriority) Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
				onTimedout?.Invoke();
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECPolling poll failed", ex);
			}
			finally
			{
				Thread.CurrentThread.Priority = priority;
				ambient = was;
			}
		}
	}
}
