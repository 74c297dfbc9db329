/*
 * Drives an Aten power controller over telnet and exposes each of its outlets as a relay device.
 * Link saves the address and credentials and bumps a generation counter that makes work from
 * earlier links discard its results. It then runs a first status poll and creates the polling
 * object that keeps calling pollingUpdate. Each poll opens a fresh telnet session through
 * probeOutlets, reads every outlet's On/Off text and hands the results to updateOutlets, which
 * creates, updates and announces AtenOutlet objects. Switching goes through setOutlet, which
 * records the requested state for ten seconds so that polls in that window cannot revert it, then
 * schedules an early poll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Crestron.SimplSharp;

using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
	//******************************************************************
	public class AtenOutlet : SOLNOTECRelayDevice
	{
		/// <summary>
		/// Set once by the constructor through setController; setOpen and setClose call through it.
		/// </summary>
		private SOLNOTECAten _controller;
		//------------------------------------------------------
		#region properties
		//------------------------------------------------------

		// link to the parent controller (1:many)
		public SOLNOTECAten Controller
		{
			get { return _controller; }
		}

		private void setController( SOLNOTECAten value )
		{
			_controller = value;
		}
		#endregion

		
		//------------------------------------------------------
		#region constructor
		//------------------------------------------------------
		public AtenOutlet( SOLNOTECAten controller, int number )
		{
			// Outlet 3 gets ID "outlet_3" and Name "Outlet 3"; the same number is the key in the
			// controller's outlet table and in telnet commands.
			setController( controller );
			Number = number;
			ID = String.Format( "outlet_{0}", number );
			Name = String.Format( "Outlet {0}", number );
			Manufacturer = "Aten";
			hasTransition = false;
		}
		#endregion

		//------------------------------------------------------
		#region actions
		//------------------------------------------------------
		// turn on outlet
		public override void setClose()
		{
			if (onConsole != null) onConsole(String.Format("AtenOutlet.setClose({0}) with onConsole set", Number));
			// Closing the relay means switching the outlet on; the controller, not this method,
			// updates isOn.
			Controller.setOutlet( Number, true );
		}

		// turn off outlet
		public override void setOpen()
		{
			if (onConsole != null) onConsole(String.Format("AtenOutlet.setOpen({0}) with onConsole set", Number));
			Controller.setOutlet( Number, false );
		}
		#endregion

		//------------------------------------------------------
		#region updates
		//------------------------------------------------------
		// called by controller
		internal bool setStatus( bool on )
		{
			if (onConsole != null) onConsole(String.Format("AtenOutlet.setStatus({0}, {1}) with onConsole set", Number, on));
			// Returns whether isOn actually changed, so callers report only real changes; state is
			// set on every call, with on mapped to close and off to open.
			bool changed = isOn != on;

			isOn = on;
			state = on ? SOLNOTECMoveState.close : SOLNOTECMoveState.open;
			return changed;
		}
		#endregion
	}

	//******************************************************************
	public class SOLNOTECAten : SOLNOTECBaseActions
	{
		//------------------------------------------------------
		#region fields
		//------------------------------------------------------
		private int _TelnetPort = 23;
		/// <summary>
		/// Reply timeout for status polls, outlet commands and Command; execute raises it to at
		/// least one second.
		/// </summary>
		private int _timeoutSeconds = 10;
		/// <summary>
		/// In this class it serves only as the reply timeout for checkLogin.
		/// </summary>
		private int _checkSeconds = 5;
		/// <summary>
		/// Upper bound of the discovery scan while the outlet count is still unknown.
		/// </summary>
		private int _maxOutlets = 48;

		/// <summary>
		/// Zero means not yet discovered: the next connect scans outlets until one stops answering
		/// and then fixes the count. Link resets it to zero.
		/// </summary>
		private int _OutletCount = 0;

		/// <summary>
		/// Called after every successful status poll, with this controller as the argument.
		/// </summary>
		public System.Action<SOLNOTECAten> onStatus;

		/// <summary>
		/// thisLock guards _Outlets, the pending-command tables and the timer reference.
		/// commandLock is held for a whole telnet session, so only one session runs at a time.
		/// </summary>
		private readonly Object thisLock = new Object();
		private readonly Object commandLock = new Object();

		/// <summary>
		/// Replaced rather than cleared on each Link, so outlet objects from an earlier link stop
		/// receiving updates.
		/// </summary>
		private Dictionary<int, AtenOutlet> _Outlets = new Dictionary<int, AtenOutlet>();
		private SOLNOTECTimer _commandTimer;
		private SOLNOTECPolling _polling;
		/// <summary>
		/// Incremented by Link and Dispose; work that captured an older value drops its results
		/// instead of touching the current link's state.
		/// </summary>
		private volatile int _activeGeneration = 0;

		/// <summary>
		/// Pending commands: requested state and expiry time per outlet number, always added and
		/// removed together under thisLock.
		/// </summary>
		private Dictionary<int, bool> _commandState = new Dictionary<int, bool>();
		private Dictionary<int, DateTime> _commandUntil = new Dictionary<int, DateTime>();
		private String _username = String.Empty;
		private String _password = String.Empty;
		private volatile String _lastConnectError = String.Empty;
		/// <summary>
		/// Starts true, so pollingUpdate and setOutlet do nothing until Link clears it; Dispose
		/// sets it again.
		/// </summary>
		private volatile Boolean _disposing = true;

		/// <summary>
		/// These choose which of the two command syntaxes is sent first; they are changed only
		/// inside outletStatus and outletCommand.
		/// </summary>
		private volatile bool _useBareOutlet = true;
		private volatile bool _useBareStatus = true;
		#endregion

		//------------------------------------------------------
		#region properties
		//------------------------------------------------------

		// controls telnet port value
		public int TelnetPort
		{
			get { return _TelnetPort; }
			set { _TelnetPort = value; }
		}

		// controls telenet timeout value in seconds
		public int timeoutSeconds
		{
			get { return _timeoutSeconds; }
			set { _timeoutSeconds = value; }
		}

		// controls maximum amount of time that can elapse between status updates from controller (seconds)
		public int checkSeconds
		{
			get { return _checkSeconds; }
			set { _checkSeconds = value; }
		}

		// controls maximum number of supported outlets
		public int maxOutlets
		{
			get { return _maxOutlets; }
			set { _maxOutlets = value; }
		}

		// outlet count is the number of outlets on the power controller
		public int OutletCount
		{
			get { return _OutletCount; }
		}

		private void setOutletCount( int value )
		{
			_OutletCount = value;
		}
		#endregion

		//------------------------------------------------------
		#region collections
		//------------------------------------------------------

		// 1:many link to power outlets
		public Dictionary<int, AtenOutlet> Outlets
		{
			get
			{
				lock (thisLock)
				{
					// Returns a copy taken under the lock, so callers can enumerate it while polls
					// add outlets or Link replaces the table.
					return new Dictionary<int, AtenOutlet>( _Outlets );
				}
			}
		}
		#endregion

		//------------------------------------------------------
		#region internals
		//------------------------------------------------------
		public override String ToString()
		{
			return "SOLNOTECAten:" + Address;
		}

		// attach console event to everything
		public void setConsole(Action<String> console)
		{
			// Passes the console callback on to polling, the command timer and every current
			// outlet; outlets created later get it in updateOutlets.
			onConsole = console;
			if (onConsole != null) onConsole("SOLNOTECAten.setConsole( value ) with onConsole set");
			if (_polling != null) _polling.onConsole = console;
			lock (thisLock)
			{
				if (_commandTimer != null) _commandTimer.onConsole = console;
			}
			foreach(AtenOutlet ao in Outlets.Values)
			{
				ao.onConsole = console;
			}
		}
		#endregion

		//------------------------------------------------------
		#region Link (start polling)
		//------------------------------------------------------
		public Boolean Link(string host, string username, string password, int port = 0)
		{
			if (onConsole != null) onConsole(String.Format("SOLNOTECAten.Link( {0}, port:{1}, {2}, password.length:{3} ) with onConsole set", host, port, username, password == null ? 0 : password.Length));

			try
			{
				// stop polling and release the connection object
				Dispose();

				// save the connection settings
				Address = (host ?? String.Empty).Trim();
				// The password is stored untrimmed, unlike the host and user name.
				_username = (username ?? String.Empty).Trim();
				_password = password ?? String.Empty;
				_lastConnectError = String.Empty;
				_disposing = false;
				// A zero count makes the next connect rediscover the outlets.
				setOutletCount(0);

				// A port of zero or less keeps the current TelnetPort, which defaults to 23.
				if (port > 0) TelnetPort = port;

				// clear the outlets for this link generation
				int generation;
				lock (thisLock)
				{
					// The generation bump and the table swap happen together, so a connect still
					// running for an earlier link sees the new generation and drops its results.
					_activeGeneration++;
					generation = _activeGeneration;
					_Outlets = new Dictionary<int, AtenOutlet>();
				}
				// An empty host or user name fails before any network traffic, raising onInvalidIP
				// or onInvalidLogin, and no polling object is created.
				if (Address == String.Empty)
				{
					if (onInvalidIP != null) onInvalidIP();
					return false;
				}
				else if (_username == String.Empty)
				{
					if (onInvalidLogin != null) onInvalidLogin();
					return false;
				}
				else
				{
					// onEnd runs in finally, so it pairs with onBegin even if connect throws.
					if (onBegin != null) onBegin();
					bool didLink;
					string connectError;
					try
					{
						didLink = connect( generation, out connectError );
					}
					finally
					{
						if (onEnd != null) onEnd();
					}

					// report why the connection failed
					if (!didLink) handleConnectError( generation, connectError );

					lock (thisLock)
					{
						// If Dispose or another Link ran during connect, this link is stale and
						// must not install a polling object.
						if (generation != _activeGeneration) return didLink;
						// Polling is created whether or not the first connect succeeded; that
						// outcome is passed to forLink.
						_polling = SOLNOTECPolling.forLink( didLink, pollingSeconds, pollingUpdate, 60, onConsole, onException );
					}

					return didLink;
				}
			}
			catch (Exception e)
			{
				// problem during connection that we didn't handle
				if (onException != null) onException("SOLNOTECAten.Link() failed with exception", e);
			}
			// unable to connect with connection created
			return false;
		}

		// test whether a host accepts the supplied Aten IP credentials. this intentionally
		// avoids links, outlet discovery, commands, and polling side effects.
		public bool? checkLogin(String host, String username, String password, int port = 0)
		{
			if (onConsole != null) onConsole(String.Format("SOLNOTECAten.checkLogin( {0}, port:{1}, {2}, password.length:0 ) with onConsole set", host, port, username));

			try
			{
				String normalizedHost = (host ?? String.Empty).Trim();
				String normalizedUser = (username ?? String.Empty).Trim();
				// Returns null for an empty host, a connection failure, a login timeout or an
				// exception. It returns false for an empty user or a refused login, and true when
				// the login succeeds.
				if (normalizedHost == String.Empty) return null;
				if (normalizedUser == String.Empty) return false;

				string probeStatus;
				// A null callback makes probeOutlets only log in and out, returning an empty list
				// on success; the wait uses checkSeconds, 5 by default.
				List<String> switchNames = probeOutlets( normalizedHost, port > 0 ? port : TelnetPort, normalizedUser, password ?? String.Empty, checkSeconds, null, out probeStatus );
				if (onConsole != null) onConsole("- login check -> " + ( switchNames != null ? "accepted" : controllerError( probeStatus ) ) );
				if (switchNames != null) return true;
				if (probeStatus == "Refused") return false;
				return null;
			}
			catch (Exception e)
			{
				if (onException != null) onException("SOLNOTECAten.checkLogin() failed with exception", e);
			}
			return null;
		}

		// react to polling timer
		public void pollingUpdate()
		{
			if (onConsole != null) onConsole("SOLNOTECAten.pollingUpdate() with onConsole set");
			if (_disposing) return;
			String connectError;
			// Generation and polling object are captured before the slow telnet session, so a
			// relink during connect neither reports errors for the old link nor feeds the new
			// link's polling object.
			int generation = _activeGeneration;
			SOLNOTECPolling polling = _polling;
			bool didUpdate = connect( generation, out connectError );
			if (generation != _activeGeneration) return;
			if (didUpdate)
			{
				if (polling != null) polling.Succeeded();
			}
			else
			{
				handleConnectError( generation, connectError );
				if (polling != null) polling.Failed();
			}
		}

		// immediately check the controller's status and update the outlets
		public void Refresh()
		{
			if (onConsole != null) onConsole("SOLNOTECAten.Refresh() with onConsole set");
			// Runs one poll directly on the caller's thread, apart from the polling schedule.
			pollingUpdate();
		}
		#endregion

		//------------------------------------------------------
		#region Command
		//------------------------------------------------------
		//
		// only used for testing and verification
		//
		public String Command(String command)
		{
			if (onConsole != null) onConsole("SOLNOTECAten.Command() with onConsole set: " + command);
			// Matches a line that holds only the echoed command, ignoring case and surrounding
			// spaces, so the returned text starts at the echo.
			String regexCommand = "(?im)^\\s*" + Regex.Escape( command ?? String.Empty ) + "\\s*\\r?$";

			string probeStatus;
			// Uses its own session with the stored link settings; a failed session or a missing
			// reply yields empty text.
			List<String> results = probeOutlets( Address, TelnetPort, _username, _password, timeoutSeconds, telnet => {
							List<String> result = new List<String>();
							result.Add( execute( telnet, command, regexCommand ) );
							return result;
						}, out probeStatus );
			if (results != null && results.Count > 0)
			{
				// Leading '>' and spaces are stripped after trimming, so a reply beginning ">
				// text" becomes "text".
				return (results[0] ?? String.Empty).Trim().TrimStart( new Char[] { '>', ' ' } );
			}
			return String.Empty;
		}
		#endregion

		//------------------------------------------------------
		#region Dispose
		//------------------------------------------------------
		//
		// stop timers
		//
		public override void Dispose()
		{
			if (onConsole != null) onConsole("SOLNOTECAten.Dispose() with onConsole set");
			try
			{
				// Setting _disposing first stops new polls and commands from starting while
				// teardown runs.
				_disposing = true;
				if (isLinked)
				{
					// Outlets are marked unavailable while isLinked is still true, because
					// sendUpdates reports nothing once it is false.
					setOnline( false );
				}
				lock (thisLock)
				{
					// Bumping the generation makes any connect or setOutlet still in progress
					// discard its results.
					_activeGeneration++;
					if (_polling != null) _polling.Dispose();
					_polling = null;
					if (_commandTimer != null) _commandTimer.Dispose();
					_commandTimer = null;
					// Pending command overrides are dropped so they cannot apply to a later link.
					_commandState.Clear();
					_commandUntil.Clear();
				}
				isLinked = false;
			}
			catch (Exception e)
			{
				if (onException != null) onException("SOLNOTECAten.Dispose() failed with exception", e);
			}
		}
		#endregion

		//------------------------------------------------------
		#region Set Outlets
		//------------------------------------------------------
		//
		// send a command to the power controller to change the state of an outlet in the device.
		// since the command doesn't return anything, and the status commands have problems, we
		// maintain an internal record about how the device should look for the items
		//
		public void setOutlet( int outlet, bool on )
		{
			if (onConsole != null) onConsole(String.Format("SOLNOTECAten.setOutlet( {0}, {1} ) with onConsole set", outlet, on));
			try
			{
				if (_disposing) return;
				List<String> rawResult;
				String linkError;
				AtenOutlet outView = null;
				bool publish = false;
				bool accepted = false;
				// Captured before the session; a different value afterwards means Link or Dispose
				// ran, and the result is discarded.
				int generation = _activeGeneration;
				// commandLock is held across the session and the bookkeeping; probeOutlets takes
				// the same lock again, which Monitor allows on the same thread.
				lock (commandLock)
				{
					rawResult = probeOutlets( Address, TelnetPort, _username, _password, timeoutSeconds, telnet =>
						{
							return new List<String> { outletCommand( telnet, outlet, on ) };
						}, out linkError );

					accepted = rawResult != null && rawResult[0] != null && Regex.IsMatch( rawResult[0], "(?i)(?m)(E000:Command.+\\r?\\n[ \\t]+.*)|(?:^ *(?<done>)\\s*$)" ) && Regex.Match( rawResult[0], "(?i)(?m)(E000:Command.+\\r?\\n[ \\t]+.*)|(?:^ *(?<done>)\\s*$)" ).Groups["done"].Success;
					// When the command counts as accepted, the requested state is recorded with a
					// ten-second expiry, so updateOutlets keeps it against polls that still show
					// the old state.
					if (accepted)
					{
						lock (thisLock)
						{
							if (generation != _activeGeneration) return;
							_commandState[outlet] = on;
							_commandUntil[outlet] = DateTime.UtcNow.AddSeconds( 10 );
							if (_Outlets.TryGetValue( outlet, out outView ))
							{
								// apply desired state immediately so the UI doesn't bounce back to "Off"
								// while waiting for the next status poll cycle.
								publish = outView.setStatus( on );
							}
						}
					}
				}

				if (generation != _activeGeneration) return;

				if (!accepted)
				{
					// Error text: the probe status mapped through controllerError when the session
					// failed, "timeout" when the command got no reply, otherwise the device's own
					// reply, trimmed.
					String statusError = rawResult == null ? controllerError( linkError ) : rawResult[0] == null ? "timeout" : rawResult[0].Trim();
					if (onError != null) onError( string.Format( "SOLNOTECAten {0} outlet {1} -> {2} failed: {3}", Address, outlet, on ? "on" : "off", statusError ) );
					// If a session was opened, a status poll follows so the outlets show the
					// device's real state.
					if (rawResult != null) connect( generation, out linkError );
					return;
				}
				else if (publish)
				{
					// Sent outside the locks, and only when setStatus reported a change.
					sendUpdates( new List<AtenOutlet> { outView } );
				}

				// restart the timer after command is issued
				lock (thisLock)
				{
					if (_disposing || generation != _activeGeneration) return;
					// The previous timer is disposed so that only the latest command's timer
					// fires; it triggers an early poll through commandTimerElapsed.
					if (_commandTimer != null) _commandTimer.Dispose();
					_commandTimer = new SOLNOTECTimer( commandTimerElapsed, 12, false, false );
					_commandTimer.onConsole = onConsole;
					_commandTimer.onException = onException;
				}
			}
			catch (Exception e)
			{
				if (onException != null) onException("SOLNOTECAten.setOutlet() failed with exception", e);
			}
		}

		// command timer has gone off, kick off the
		// polling process immediately
		private void commandTimerElapsed()
		{
			if (onConsole != null) onConsole("SOLNOTECAten.commandTimedElapsed() with onConsole set");
			// Forces an immediate poll so the assumed state is checked against the device; nothing
			// happens when no polling object exists.
			if( _polling != null ) _polling.PollNow();
		}
		#endregion

		//------------------------------------------------------
		#region Telnet
		//------------------------------------------------------
		private string execute( Support.SOLNOTECTelnet telnet, string command, string pattern )
		{
			if (onConsole != null) onConsole("SOLNOTECAten.execute() with onConsole set: " + command);
			// Read is called before writing, and the reply wait is at least one second:
			// timeoutSeconds 0 waits 1000 ms and 10 waits 10000 ms.
			telnet.Read();
			if (!telnet.Write( command ))
			{
				return null;
			}
			String result = telnet.Expect( pattern, Math.Max( 1, timeoutSeconds ) * 1000 );
			// Null means the write failed or the pattern never appeared. Otherwise text before the
			// first match is dropped, and the whole text is returned if the pattern does not match
			// again.
			if (result == null) return null;
			Match match = Regex.Match( result, pattern );
			return match.Success ? result.Substring( match.Index ) : result;
		}

		private static String controllerError(String responseStatus)
		{
			// Maps internal status strings to reported text: "Refused" becomes "Login failed" and
			// "login timeout" becomes "no response"; anything else passes through.
			if (responseStatus == "connection failed") return "connection failed";
			if (responseStatus == "Refused") return "Login failed";
			if (responseStatus == "login timeout") return "no response";
			if (responseStatus == "no response") return "no response";
			return responseStatus;
		}

		private void handleConnectError(int generation, String responseStatus)
		{
			if (onConsole != null) onConsole("SOLNOTECAten.handleConnectError( responseStatus:\"" + responseStatus + "\", _lastConnectError:\"" + _lastConnectError + "\" ) with onConsole set");
			// Stale generations, empty statuses and repeats of the last reported error are
			// ignored, so each distinct failure is reported once until a successful connect clears
			// _lastConnectError.
			if (generation != _activeGeneration) return;
			if (String.IsNullOrEmpty( responseStatus )) return;
			if (responseStatus == _lastConnectError) return;

			_lastConnectError = responseStatus;
			if (responseStatus == "Refused")
			{
				if (onInvalidLogin != null) onInvalidLogin();
			}
			else if (responseStatus == "connection failed")
			{
				// An unreachable host raises onInvalidIP only before the first successful link;
				// later outages only mark the outlets offline through connect.
				if (!isLinked && onInvalidIP != null) onInvalidIP();
			}
			else
			{
				if (onError != null) onError("SOLNOTEC Driver: Failure connecting to device " + Address + ".  " + controllerError(responseStatus));
			}
		}

		private Boolean connect(int generation, out String responseStatus)
		{
			if (onConsole != null) onConsole(String.Format("SOLNOTECAten.connect( generation:{0} ) with onConsole set, OutletCount:{1}", generation, OutletCount));
			responseStatus = String.Empty;
			try
			{
				// A count of zero puts statusUpdate in discovery mode; the count is read once so
				// the scan and the later check agree.
				int count = OutletCount;
				Dictionary<Int32, String> outletStatuses = new Dictionary<Int32, String>();
				string linkError = String.Empty;
				// The lambda copies statusUpdate's parse error into linkError, which is checked
				// after the session ends.
				List<string> switchNames = probeOutlets( Address, TelnetPort, _username, _password, timeoutSeconds, telnet => statusUpdate( telnet, count, outletStatuses, out linkError ), out responseStatus );
				if (generation != _activeGeneration) return false;

				// take a look at the outlet statuses variable...
				if (switchNames == null || linkError != String.Empty || outletStatuses.Count == 0)
				{
					// A session that logged in but parsed nothing reports the parse error, or
					// "status parse failed" when no outlet was read; a failed session keeps the
					// probe's own status.
					if (switchNames != null) responseStatus = linkError != String.Empty ? linkError : "status parse failed";
					setOnline( false );
					return false;
				}
				// Discovery fixes the count at the number of outlets read: 8 replies give
				// OutletCount 8, and later polls read exactly outlets 1 to 8.
				if( count == 0 ) setOutletCount( outletStatuses.Count );

				updateOutlets( generation, outletStatuses );
				if (_disposing || generation != _activeGeneration) return false;
				_lastConnectError = string.Empty;
				setOnline( true );
				// The first successful connect of a link announces every outlet through
				// addOutlets; before that, updateOutlets only created them, since onAdd and
				// sendUpdates are skipped while unlinked.
				if (!isLinked) addOutlets( generation );

				if (onStatus != null) onStatus( this );
				return true;
			}
			catch (Exception e)
			{
				if (onException != null) onException("SOLNOTECAten.connect() failed with exception", e);
			}
			return false;
		}

		private List<string> statusUpdate( Support.SOLNOTECTelnet telnet, int num, Dictionary<Int32, String> updates, out string linkError )
		{
			if (onConsole != null) onConsole(String.Format("SOLNOTECAten.statusUpdate() {0} switches with onConsole set", num));
			linkError = String.Empty;
			// The loop bound is the known count, or maxOutlets (at least 1) during discovery; with
			// the default 48, an unknown unit is scanned up to outlet 48.
			for (int current = num > 0 ? num : Math.Max( 1, maxOutlets ), outlet = 1; outlet <= current; ++outlet)
			{
				String result = outletStatus( telnet, outlet );
				// During discovery, a missing reply after outlet 1 on a live session ends the
				// scan, so a unit whose outlet 9 goes unanswered is taken to have 8 outlets. Any
				// other missing reply aborts the poll as "no response".
				if (result == null && num == 0 && outlet > 1 && telnet.isConnected) break;
				if (result == null) return null; // timed out, so end attempt
				// An "On" or "Off" in the reply, matched case-insensitively, is stored lowercased,
				// the form updateOutlets expects.
				Match matched = Regex.Match( result, "(?i).*(?<status>Off|On).*" );
				if (matched.Groups["status"].Success)
				{
					// record the state for later
					updates[outlet] = matched.Groups["status"].Value.ToLowerInvariant();
				}
				else if (num == 0 && outlet > 1 && Regex.Match( result, "(?i)(?m)(E000:Command.+\\r?\\n[ \\t]+.*)|(?:^ *(?<done>>)\\s*$)" ).Groups["done"].Success)
				{
					break;
				}
				else
				{
					// Any other reply stops the scan with a parse error, which makes connect fail
					// even if earlier outlets were read.
					linkError = String.Format( "Unable to parse outlet {0} status response: {1}", outlet, result.Trim() );
					break;
				}
			}
			// An empty, non-null list tells probeOutlets the session succeeded; only a null from
			// the loop above signals no response.
			return new List<string>(); // this probe doesn't attempt to return outlet names
		}

		// query an outlet's telnet status, using the discovered status command set first,
		// then trying the other variant as well.
		private String outletStatus(Support.SOLNOTECTelnet telnet, int outlet)
		{
			if (onConsole != null) onConsole("SOLNOTECAten.outletStatus() with onConsole set with outlet:" + outlet + ", _useBareStatus:" + _useBareStatus);
            // The request is one text holding both syntaxes, ordered by _useBareStatus: for outlet
            // 2 with the bare form first it is "outlet.status #2" followed by "/maintenance print
            // outlet status #2".
            bool preferBare = _useBareStatus;
            string firstCommand = preferBare ? string.Format( "outlet.status #{0}\r\n/maintenance print outlet status #{0}", outlet ) : string.Format( "/maintenance print outlet status #{0}\r\noutlet.status #{0}", outlet );
			// The reply pattern accepts either an "E000:Command" line followed by an indented
			// line, or a line holding only a '>' prompt, which is captured as "done".
			String firstResult = execute( telnet, firstCommand, "(?i)(?m)(E000:Command.+\\r?\\n[ \\t]+.*)|(?:^ *(?<done>>)\\s*$)" );
			// The first reply is returned as it is when it is missing, has no prompt line, or
			// contains "Unknown command"; otherwise the same pair is sent again in the other
			// order.
			if (firstResult == null || !Regex.Match( firstResult, "(?i)(?m)(E000:Command.+\\r?\\n[ \\t]+.*)|(?:^ *(?<done>>)\\s*$)" ).Groups["done"].Success || firstResult.IndexOf( "Unknown command", StringComparison.OrdinalIgnoreCase ) >= 0)
			{
				return firstResult;
			}

            string secondCommand = preferBare ? string.Format( "/maintenance print outlet status #{0}\r\noutlet.status #{0}", outlet ) : string.Format( "outlet.status #{0}\r\n/maintenance print outlet status #{0}", outlet );
			String secondResult = execute( telnet, secondCommand, "(?i)(?m)(E000:Command.+\\r?\\n[ \\t]+.*)|(?:^ *(?<done>>)\\s*$)" );
			if (secondResult != null && Regex.Match( secondResult, "(?i)(?m)(E000:Command.+\\r?\\n[ \\t]+.*)|(?:^ *(?<done>>)\\s*$)" ).Groups["done"].Success)
			{
				_useBareStatus = !preferBare;
			}
			// The second reply is returned unless it is null.
			return secondResult != null ? secondResult : firstResult;
		}

		// list switches on the controller
		private List<String> probeOutlets(String host, int port, String username, String password, int responseSeconds, Func<Support.SOLNOTECTelnet, List<String>> func, out String responseStatus)
		{
			if (onConsole != null) onConsole("SOLNOTECAten.probeOutlets( " + host + ", port:" + port +", " + username +" ) with onConsole set");
			responseStatus = String.Empty;
			// An empty host fails as "connection failed" without opening a connection.
			if (String.IsNullOrEmpty( host ))
			{
				responseStatus = "connection failed";
				return null;
			}

			// The lock spans connect, login, the callback and logout, so status polls, outlet
			// commands and login checks never overlap.
			lock (commandLock)
			{
				using (Support.SOLNOTECTelnet telnet = new Support.SOLNOTECTelnet())
				{
					telnet.onConsole = onConsole;
					telnet.onException = onException;
					// Connect and login waits are at least one second, whatever responseSeconds
					// holds.
					if (!telnet.Connect( host, port, Math.Max( 1, responseSeconds ) ))
					{
						responseStatus = "connection failed";
						return null;
					}
					Support.SOLNOTECTelnetLogin login = telnet.Login( username, password, "E000:Command not found", Math.Max( 1, responseSeconds ) * 1000 );
					if (login != Support.SOLNOTECTelnetLogin.LoggedIn)
					{
						// A refused login reports "Refused"; any other non-success reports "login
						// timeout".
						responseStatus = login == Support.SOLNOTECTelnetLogin.Refused ? "Refused" : "login timeout";
						return null;
					}
					// A null callback means login only; a null result from the callback ends the
					// session as "no response" without logging out.
					List<String> result = func == null ? new List<String>() : func( telnet );
					if (result == null)
					{
						responseStatus = "no response";
						return null;
					}
					// Logs out and waits up to a second for a login prompt before the using block
					// disposes the connection; the callback's list is returned whether or not the
					// prompt appears.
					telnet.Read();
					telnet.Write( "logout\n" );
					telnet.Expect( "(?i).*Login:.*", 1000 );
					return result;
				}
			}
		}

		// switch an outlet on or off (probes with alternate formats)
		private string outletCommand( Support.SOLNOTECTelnet telnet, int outlet, Boolean on )
		{
			if (onConsole != null) onConsole("SOLNOTECAten.outletCommand() with onConsole set with outlet:" + outlet + ", on:" + on + ", _useBareOutlet:" + _useBareOutlet );
			// Both syntaxes go in one text ordered by _useBareOutlet: turning outlet 3 on with the
			// bare form first sends "power outlets set #3 on" followed by "/device power set
			// outlet #3 state on".
			string status = on ? "on" : "off";
			bool preferBare = _useBareOutlet;
			// Here the "done" group is empty, so a blank line meets the pattern, as does an
			// "E000:Command" line with an indented follow-up.
			String firstResult = execute( telnet, preferBare ? string.Format( "power outlets set #{0} {1}\r\n/device power set outlet #{0} state {1}", outlet, status ) : string.Format( "/device power set outlet #{0} state {1}\r\npower outlets set #{0} {1}", outlet, status ), "(?i)(?m)(E000:Command.+\\r?\\n[ \\t]+.*)|(?:^ *(?<done>)\\s*$)" );
			// A missing reply, one with no such line, or one containing "Unknown command" is
			// returned as it is; otherwise the pair is sent again in the other order.
			if (firstResult == null || !Regex.Match( firstResult, "(?i)(?m)(E000:Command.+\\r?\\n[ \\t]+.*)|(?:^ *(?<done>)\\s*$)" ).Groups["done"].Success || firstResult.IndexOf( "Unknown command", StringComparison.OrdinalIgnoreCase ) >= 0)
			{
				return firstResult;
			}

			String secondResult = execute( telnet, preferBare ? string.Format( "/device power set outlet #{0} state {1}\r\npower outlets set #{0} {1}", outlet, status ) : string.Format( "power outlets set #{0} {1}\r\n/device power set outlet #{0} state {1}", outlet, status ), "(?i)(?m)(E000:Command.+\\r?\\n[ \\t]+.*)|(?:^ *(?<done>)\\s*$)" );
			if (secondResult != null && Regex.Match( secondResult, "(?i)(?m)(E000:Command.+\\r?\\n[ \\t]+.*)|(?:^ *(?<done>)\\s*$)" ).Groups["done"].Success)
			{
				_useBareOutlet = !preferBare;
			}
			// The second reply is returned unless it is null.
			return secondResult ?? firstResult;
		}
		#endregion

		//------------------------------------------------------
		#region Other Stuff
		//------------------------------------------------------
		private void updateOutlets(int generation, Dictionary<int, string> statuses)
		{
			if (onConsole != null) onConsole("SOLNOTECAten.updateOutlets( " + statuses.Count + " ) with onConsole set");
			List<AtenOutlet> results = new List<AtenOutlet>();
			List<AtenOutlet> added = new List<AtenOutlet>();
			// All table work happens under thisLock; the onAdd and onUpdate callbacks run after it
			// is released.
			lock (thisLock)
			{
				if (generation != _activeGeneration) return;
				foreach (KeyValuePair<int, string> data in statuses)
				{
					int key = data.Key;
					AtenOutlet outView;
					// Unknown numbers get a new outlet, marked available and given the console
					// callback; it is created even if its status text is invalid.
					if (!_Outlets.TryGetValue( key, out outView ))
					{
						// doesn't exist so we have to create it
						outView = new AtenOutlet( this, key );
						outView.onConsole = onConsole;
						outView.isAvailable = true;
						_Outlets[key] = outView;
						added.Add( outView );
					}

					// Only "on" and "off" are applied; any other value leaves the outlet's state
					// untouched.
					if (data.Value != "on" && data.Value != "off")
					{
						if (onConsole != null) onConsole(String.Format("SOLNOTECAten.updateOutlets( {0}, {1} ) with onConsole set with empty or invalid status", key, data.Value));
						continue;
					}
					bool on = data.Value == "on";

					DateTime until;
					// A pending command overrides the polled state until it expires. After outlet
					// 2 is turned on, a poll 3 seconds later that reads off still shows on. A poll
					// 12 seconds later drops the entry and shows off.
					if (_commandUntil.TryGetValue( key, out until ))
					{
						bool expected = _commandState[key];
						if (DateTime.UtcNow >= until)
						{
							_commandState.Remove( key );
							_commandUntil.Remove( key );
						}
						else if (on != expected)
						{
							if (onConsole != null) onConsole( String.Format( "SOLNOTECAten.updateOutlets( {0}, {1} ) preserving pending command {2}", key, on, expected ) );
							on = expected;
						}
					}

					// Only outlets whose isOn changed are collected for onUpdate.
					if (outView.setStatus( on ))
					{
						results.Add( outView );
					}
				}
			}

			// auto attach
			if (isLinked)
			{
				// New outlets are announced here only once the controller is linked; before the
				// first link, addOutlets announces them all together.
				foreach (AtenOutlet ao in added)
				{
					if (onAdd != null) onAdd(ao);
				}
			}

			// Newly added outlets are left out of the updates, since onAdd already delivered them.
			this.sendUpdates( results.Except( added ).ToList<AtenOutlet>() );
		}

		// things that need to be done when we're ready to go live
		// with telnet communication
		private void addOutlets(int generation)
		{
			if (onConsole != null) onConsole( String.Format("SOLNOTECAten.addOutlets() with onConsole set, _Outlets.Count:{0}", _Outlets.Count ) );
			// Runs once per link: isLinked is checked and set under thisLock, so only one caller
			// announces the outlets, in ascending outlet number.
			List<AtenOutlet> order;
			lock (thisLock)
			{
				// check flag
				if (isLinked || generation != _activeGeneration) return;

				// flag ready
				isLinked = true;

				// build sorted copy for addition
				order = _Outlets
					.OrderBy( _ => _.Key )
					.Select( _ => _.Value )
					.ToList<AtenOutlet>();
			}

			// attach
			foreach (AtenOutlet ao in order)
			{
				if (onAdd != null) onAdd( ao );
			}
		}

		// tell the drivers that outlets have updated
		private void sendUpdates( List<AtenOutlet> outlets)
		{
			if (onConsole != null) onConsole("SOLNOTECAten.onUpdate( " + outlets.Count + "isLinked:" + isLinked +" ) with onConsole set");
			// Nothing is reported before the first successful connect of a link, or after Dispose.
			if (!isLinked) return;
			foreach(AtenOutlet ao in outlets)
			{
				if (onUpdate != null) onUpdate ( ao );
			}
		}

		// set all the outlets to online or offline
		void setOnline( bool online )
		{
			if (onConsole != null) onConsole( String.Format("SOLNOTECAten.setOnline( {0} )", online ) );
			// isOnline is set on every call, but only outlets whose availability actually flips
			// are reported.
			isOnline = online;
			List<AtenOutlet> changed;
			lock (thisLock)
			{
				changed = _Outlets.Values.Where( _ => _.isAvailable != online ).ToList();
			}
			foreach(AtenOutlet ao in changed)
			{
				ao.isAvailable = online;
			}
			sendUpdates( changed );
		}
		#endregion
	}
}
