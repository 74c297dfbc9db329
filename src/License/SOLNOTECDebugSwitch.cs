/*
 * Decides whether debug logging is on by OR-ing four sources: a forced flag from the constructor,
 * a caller-supplied alsoOn check polled on a timer, and two watched flag files, one named after
 * the assembly and one with a fixed name. Start must run after alsoOn and the callbacks are set,
 * because it creates the watchers, wires their change events and makes the first alsoOn check.
 * Every trigger ends in statusOnChanged, which recomputes the combined value. On a change it
 * prints the new state to the console, starts the logger when switching on, and calls onChanged.
 */
using System;
using System.Reflection;

using Crestron.SimplSharp;

using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
	//--------------------------------------------------------------------------------------
	public class SOLNOTECDebugSwitch : IDisposable
	{
		public Action<Boolean> onChanged;
		public Action<String, Exception> onException;
		public Action<string> onConsole;
		/// <summary>
		/// Optional extra on-switch, read only by Start and alsoPoll, so it must be set before
		/// Start.
		/// </summary>
		public Func<bool> alsoOn;

		private Boolean _isOn = false;
		private SOLNOTECLogger _Logger = new SOLNOTECLogger();
		/// <summary>
		/// Start replaces this with the assembly's version, falling back to this value when that is
		/// empty.
		/// </summary>
		private String _driverVersion = "0.0.0.0";

		/// <summary>
		/// Set once by the constructor; when true, debug stays on whatever the flags say.
		/// </summary>
		private Boolean _forced = false;
		private Assembly _assembly;
		private String _module;

		// parent manager for turning debug on and off
		private SOLNOTECFileFlag _assemblyManager;
		private SOLNOTECFileFlag _globalManager;

		// watches for a check on
		private SOLNOTECPolling _alsoManager = null;
		/// <summary>
		/// Last alsoOn result, so that only a change in it triggers a recompute.
		/// </summary>
		private Boolean _alsoFlag = false;
		private Boolean _disposing = false;

		private object _dlock = new object();

		//------------------------------------------------------
		#region Constructor
		//------------------------------------------------------
		public SOLNOTECDebugSwitch(Assembly assembly, String module, Boolean atStart)
		{
			_assembly = assembly;
			_module = module;
			// atStart both forces debug on for good and starts the logger at once, before Start is
			// called.
			_forced = atStart;
			_isOn = atStart;
			if (isOn)
			{
				statusDebugON();
			}
		}
		#endregion

		//------------------------------------------------------
		#region Public Methods
		//------------------------------------------------------
		// debug logger
		public SOLNOTECLogger Logger
		{
			get
			{
				return _Logger;
			}
		}

		// debug is on or off
		public Boolean isOn
		{
			get
			{
				return _isOn;
			}
		}

		// the version of the driver assembly
		public String driverVersion
		{
			get
			{
				return _driverVersion;
			}
		}

		// disable any timers and close any debug
		public void Dispose()
		{
			if (onConsole != null) onConsole("SOLNOTECDebugSwitch.Dispose() with onConsole set");
			// Setting _disposing first makes later alsoPoll and statusOnChanged calls return
			// early.
			_disposing = true;

			// close resources
			if (_alsoManager != null) _alsoManager.Dispose();
			if (_assemblyManager != null) _assemblyManager.Dispose();
			if (_globalManager != null) _globalManager.Dispose();
			// Logger.Stop is called only here; switching debug off only notifies onChanged.
			if (Logger != null) Logger.Stop();
		}

		// start the debug manager so it can determine whether
		// to turn on debug when something changes
		public void Start()
		{
			//get version of the assembly
			AssemblyName assemblyName = _assembly.GetName();
			String name = assemblyName.Name;
			_driverVersion = SOLNOTECLicenseFiles.driverVersion( _assembly );
			if (_driverVersion == String.Empty) _driverVersion = "0.0.0.0";

			// report to console what version is built
			if (onConsole != null) onConsole("SOLNOTECDebugSwitch.Start() with onConsole set for " + name);

			// initial display if debug is forced
			if (_forced)
			{
				CrestronConsole.PrintLine( _module + " Device Driver (version " + _driverVersion + ") Debug Info: forced by program" );
			}

			// start the manager
			_assemblyManager = new SOLNOTECFileFlag( "flag_debug_", name );
			_globalManager = new SOLNOTECFileFlag( "flag_debug_", "allcpllc" );

			// watch for policy changes (debug flag, etc.)
			foreach (SOLNOTECFileFlag manager in new SOLNOTECFileFlag[] { _assemblyManager, _globalManager })
			{
				// Each watcher's change goes to flagOnChanged, which recomputes from all sources
				// instead of using the watcher's value.
				manager.onException = statusException;
				manager.onChanged = flagOnChanged;
				manager.Start();
			}

			if (alsoOn != null)
			{
				// watch for method on override
				_alsoManager = new SOLNOTECPolling();
				_alsoManager.lowPriority = false;
				_alsoManager.onException = statusException;
				_alsoManager.onTimedout = alsoPoll;
				// The polling object re-runs the check with 30 passed to Start, and one check runs
				// right away so an initial true takes effect without waiting.
				_alsoManager.Start( 30 );

				// initial check
				alsoPoll();
			}
		}
		#endregion

		//------------------------------------------------------
		#region Private Methods
		//------------------------------------------------------
		private void alsoPoll()
		{
			if (_disposing) return;

			Boolean res = false;
			try
			{
				// An exception from alsoOn is reported and counts as false.
				res = alsoOn == null ? false : alsoOn();
			}
			catch (Exception ex)
			{
				if (onException != null) onException( "SOLNOTECDebugSwitch.alsoPoll() failed", ex );
			}

			// monitor flag
			if (res == _alsoFlag) return;

			// set the state
			_alsoFlag = res;

			// pretend the statusChanged() was triggered
			statusOnChanged();
		}

		public void Log( String message )
		{
			Logger.Log( message );
		}

		// keep track of changes to the debug flag
		private void statusOnChanged()
		{
			if (onConsole != null) onConsole("SOLNOTECDebugSwitch.statusOnChanged() with onConsole set");
			if (_disposing) return;

			Boolean value;
			// The lock stops concurrent triggers from both printing or both starting the logger
			// for the same change; onChanged is called after the lock is released.
			lock (_dlock)
			{
				// put together the new state
				value = _forced || _alsoFlag || ( _assemblyManager != null ? _assemblyManager.isSet : false ) || ( _globalManager != null ? _globalManager.isSet : false );
				// Any one source is enough: with only the fixed-name flag set, value is true.
				// Nothing happens when the combined value equals the current state.
				if (value == isOn) return;

				// tell what's happening
				CrestronConsole.PrintLine( _module + " Device Driver (version " + driverVersion + ") Debug Info: " + ( value ? "on" : "off" ) );

				// save value
				_isOn = value;

				// something major
				if (value)
				{
					statusDebugON();
				}
			}

			// simple change
			if (onChanged != null) onChanged( value );
		}

		// a watched flag file changed
		private void flagOnChanged(Boolean value)
		{
			statusOnChanged();
		}

		// after flags that say debug is on
		private void statusDebugON()
		{
			// start the logger
			Logger.Start();

			// start displaying messages
			if (Logger.displayMessage == null)
			{
				// A display handler already set by a caller is kept.
				Logger.displayMessage = displayLog;
			}
		}

		// exceptions occurred in SOLNOTEC debug manager
		private void statusException(String message, Exception ex)
		{
			if (onException != null) onException( message, ex );
		}

		// displaying message for SOLNOTEC debug logging
		private void displayLog(String message)
		{
			CrestronConsole.PrintLine( _module + " Device Driver (version " + driverVersion + ") " + message );
		}
		#endregion
	}
}
