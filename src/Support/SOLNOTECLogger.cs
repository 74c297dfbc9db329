/*
 * Debug log: while started, each logged message is handed to displayMessage; while stopped,
 * messages are dropped.
 */
using System;

namespace SOLNOTEC.Support
{
	public class SOLNOTECLogger
	{
		public Action<String> displayMessage;

		private volatile Boolean _started = false;

		public void Start()
		{
			_started = true;
		}

		public void Stop()
		{
			_started = false;
		}

		public void Log(String message)
		{
			if (_started && displayMessage != null) displayMessage(message);
		}
	}
}
