/*
 * Wraps a System.Timers.Timer that fires once or repeatedly after a delay given in seconds or
 * milliseconds, running either the constructor's delegate or onTimedout on a pool thread. Each
 * firing installs the SOLNOTECPolling.ambient value read at construction and restores the previous
 * value afterwards. Dispose stops the timer and makes any later firing return at once.
 */
using System;
using System.Timers;

namespace SOLNOTEC.Support
{
	public class SOLNOTECTimer : IDisposable
	{
		public delegate void onElapsed();

		public Action onTimedout;
		public Action<string> onConsole;
		public Action<string, Exception> onException;

		private Timer timer;
		private onElapsed onTimedoutDelegate;
		private volatile bool disposed;
		private readonly object ambientCapturedAtConstruction = SOLNOTECPolling.ambient; // Timer fires on a background thread, so the callback adopts the ambient captured when the timer was created.

		/// Arms a timer. The onElapsed delegate, when given, is used instead of onTimedout.
		public SOLNOTECTimer(onElapsed callback, double seconds, bool autoReset = false, bool ms = false)
		{
			onTimedoutDelegate = callback;
			create(seconds, autoReset, ms);
		}

		public SOLNOTECTimer(double seconds, bool autoReset = false, bool ms = false)
		{
			create(seconds, autoReset, ms);
		}

		public void Dispose()
		{
			if (disposed) return;
			disposed = true; // no new callbacks accepted
			onConsole?.Invoke(aq.qh(-1014774703));
			Timer t = timer;
			timer = null;
			if (t == null) return;
			t.Enabled = false;
			t.Dispose();
		}

		private void create(double interval, bool autoReset, bool ms)
		{
			// Seconds are scaled to milliseconds unless ms is set: 2.5 gives 2500, while 250 with
			// ms set gives 250.
			double milliseconds = ms ? interval : interval * 1000;
			// Zero, negative and NaN all fail the test, so no timer is created.
			if (!(milliseconds > 0)) return; // no positive interval: the timer never fires
			// Clamped because Timer rejects intervals above Int32.MaxValue.
			if (milliseconds > int.MaxValue) milliseconds = int.MaxValue;
			timer = new Timer(milliseconds) { AutoReset = autoReset };
			timer.Elapsed += timerCallback;
			timer.Enabled = true;
		}

		private void timerCallback(Object sender, System.Timers.ElapsedEventArgs e)
		{
			// A firing already queued when Dispose ran returns here.
			if (disposed) return;
			object was = SOLNOTECPolling.ambient;
			SOLNOTECPolling.ambient = ambientCapturedAtConstruction;
			try
			{
				if (onTimedoutDelegate != null) onTimedoutDelegate();
				else onTimedout?.Invoke();
			}
			catch (Exception ex)
			{
				// Callback exceptions go to onException instead of escaping on the timer thread.
				onException?.Invoke(aq.qh(-1014774344), ex);
			}
			finally { SOLNOTECPolling.ambient = was; }
		}
	}
}
