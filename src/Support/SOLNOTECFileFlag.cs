/*
 * Watches for a flag file named prefix + name in the host's flag folder. Start checks at once and
 * then every 30 seconds; onChanged is called with the new state whenever the file appears or goes.
 */
using System;
using System.IO;

using Crestron.SimplSharp;

namespace SOLNOTEC.Support
{
	public class SOLNOTECFileFlag : IDisposable
	{
		public Action<String, Exception> onException;
		public Action<Boolean> onChanged;

		private readonly String _fileName;
		private volatile Boolean _isSet = false;
		private SOLNOTECTimer _timer;

		public SOLNOTECFileFlag(String prefix, String name)
		{
			_fileName = prefix + name;
		}

		public Boolean isSet
		{
			get { return _isSet; }
		}

		public void Start()
		{
			_timer = new SOLNOTECTimer(check, 30, true) { onException = onException };
			check();
		}

		public void Dispose()
		{
			if (_timer != null) _timer.Dispose();
		}

		private void check()
		{
			try
			{
				Boolean value = File.Exists(Path.Combine(CrestronHost.FlagFolder, _fileName));
				if (value == _isSet) return;
				_isSet = value;
				if (onChanged != null) onChanged(value);
			}
			catch (Exception ex)
			{
				if (onException != null) onException("SOLNOTECFileFlag.check() failed for " + _fileName, ex);
			}
		}
	}
}
