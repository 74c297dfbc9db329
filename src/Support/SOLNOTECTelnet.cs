/*
 * Drives a telnet conversation over one SOLNOTECTcp session. The session's receive callback,
 * onSessionRx, passes bytes through SOLNOTECTelnetOptions, sends back its negotiation answers, appends
 * the remaining text to rxBuffer and pulses rxLock. Expect, Login and Read consume that buffer on
 * the caller's thread; expectUntil sleeps in Monitor.Wait on rxLock, so new text or a disconnect
 * wakes it. mDisconnected is the session-down flag: Connect clears it, while Disconnect and
 * the session's drop set it and wake every waiter, which makes isConnected false and Write refuse.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace SOLNOTEC.Support
{
    // Telnet session layered over SOLNOTECTcp: send/expect scripting, option negotiation and login.
    // Connect() opens the underlying SOLNOTECTcp; received bytes are stripped of telnet commands and accumulated for Expect()/Read(). Login() answers the user and password prompts until the logged-in text, the refusal text or the timeout.
    public class SOLNOTECTelnet : IDisposable
    {
        #region callbacks + public settings

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        // The host may override these before Connect().
        private string mLineEnd = aq.qh(-1014991653);
        /// <summary>
        /// UserPrompt, PasswordPrompt, RefusedText and Login's loggedIn argument are spliced into
        /// Login's regex without escaping, so they are read as regular-expression text.
        /// </summary>
        private string mUserPrompt = aq.qh(-1014775521);
        private string mPasswordPrompt = aq.qh(-1014775480);
        private string mRefusedText = aq.qh(-1014775467);
        public string LineEnd { get => mLineEnd; set => mLineEnd = value; }
        public string UserPrompt { get => mUserPrompt; set => mUserPrompt = value; }
        public string PasswordPrompt { get => mPasswordPrompt; set => mPasswordPrompt = value; }
        public string RefusedText { get => mRefusedText; set => mRefusedText = value; }

        #endregion callbacks

        #region internal state

        /// <summary>
        /// Replaced only by Connect and nulled by Disconnect; readers copy it to a local before
        /// use.
        /// </summary>
        private SOLNOTECTcp mSession;

        // Rx accumulates into rxBuffer; expectUntil consumes matches from it under the same lock.
        private readonly object rxLock = new object();
        private readonly StringBuilder rxBuffer = new StringBuilder();
        /// <summary>
        /// True whenever no live session exists: it starts true, Connect clears it, and Disconnect
        /// or the session's drop sets it again; volatile because isConnected reads it outside
        /// rxLock.
        /// </summary>
        private volatile bool mDisconnected = true;
        private SOLNOTECTelnetOptions mOptions = new SOLNOTECTelnetOptions(); // telnet negotiation filter; rx applies Filter before buffering, Write escapes outbound IAC.

        #endregion internal state

        #region public API

        public SOLNOTECTelnet() { }

        /// <summary>
        /// Also passes the sink to the option parser and the current session, so all their traces
        /// go to the same place.
        /// </summary>
        public void setConsole(Action<string> console) { onConsole = console; onConsole?.Invoke(aq.qh(-1014775163)); mOptions.onConsole = console; var session = mSession; if (session != null) session.onConsole = console; }

        /// <summary>
        /// Reads false after a drop even though the session object is still held, because
        /// onSessionDisconnected has set mDisconnected.
        /// </summary>
        public bool isConnected { get { var session = mSession; return session != null && session.isConnected && !mDisconnected; } }

        public bool Connect(string host, int port, int timeoutSeconds)
        {
            onConsole?.Invoke(string.Format(aq.qh(-1014775059), host, port));
            try
            {
                // Disconnect first drops any old session and wakes waiters; the buffer and parse
                // state are then reset under rxLock, so no stale text or half-parsed command
                // carries into the new session.
                Disconnect();
                lock (rxLock) { rxBuffer.Clear(); mOptions.onConsole = onConsole; mOptions.Reset(); }

                SOLNOTECTcp session = new SOLNOTECTcp
                {
                    onConsole = onConsole,
                    onException = onException,
                    onRx = onSessionRx,
                    onDisconnected = onSessionDisconnected,
                    traceRx = false,                // Telnet owns its own Rx trace, independent of the underlying session.
                    autoReconnect = false,          // Telnet detects drop via onDisconnected.
                    connectTimeout = Math.Max(1, timeoutSeconds)
                };

                mSession = session;
                // Cleared before Link, so if the session drops during Link, the true value set by
                // onSessionDisconnected stays in place.
                mDisconnected = false;

                // Both Link's result and the session's isConnected must hold; otherwise Disconnect
                // removes the half-made session and false is returned.
                if (session.Link(host, port, true) && session.isConnected)
                {
                    return true;
                }
                Disconnect();
            }
            catch (Exception ex)
            {
                onException?.Invoke(aq.qh(-1014775096), ex);
            }
            return false;
        }

        // Script the telnet login sequence: answer the user prompt with the username and the password prompt with the password, until the logged-in text, the refusal text or the timeout.
        public SOLNOTECTelnetLogin Login(string username, string password, string loggedIn, int timeoutMs)
        {
            onConsole?.Invoke(aq.qh(-1014775073) + username + aq.qh(-1014900298) + "****" + aq.qh(-1014775261) + loggedIn);
            try
            {
                // One pattern with named groups; below, the group that reports Success tells which
                // of the four texts was seen.
                string pattern = aq.qh(-1014775247) + UserPrompt + aq.qh(-1014775282) + PasswordPrompt + aq.qh(-1014775275) + loggedIn + aq.qh(-1014775198) + RefusedText + aq.qh(-1014901472);
                // One deadline spans all rounds, and each expectUntil gets only what is left: with
                // timeoutMs 5000 and a first prompt after 1200 ms, the next wait gets about 3800
                // ms.
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                bool passwordSent = false;
                while (true)
                {
                    int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (remaining <= 0) break;

                    Match match;
                    if (expectUntil(pattern, remaining, out match) == null) break; // timed out waiting for this round

                    if (match.Groups[aq.qh(-1014775178)].Success) { return SOLNOTECTelnetLogin.LoggedIn; }
                    // Refusal text seen before the password was sent, such as in a banner, is
                    // skipped; after the password it ends the login as Refused.
                    if (match.Groups[aq.qh(-1014775231)].Success)
                    {
                        if (!passwordSent) continue;
                        return SOLNOTECTelnetLogin.Refused;
                    }

                    // A prompt that appears again after the password is not answered; a 500 ms
                    // probe decides instead: logged-in text gives LoggedIn, anything else gives
                    // NoAnswer.
                    if (passwordSent)
                    {
                        // After-password probe: logged in vs no answer.
                        Match login;
                        return (expectUntil(aq.qh(-1014775201) + loggedIn + aq.qh(-1014775198) + RefusedText + aq.qh(-1014901472), 500, out login) != null && login.Groups[aq.qh(-1014775178)].Success) ? SOLNOTECTelnetLogin.LoggedIn : SOLNOTECTelnetLogin.NoAnswer;
                    }
                    // If the user group matched, the username is sent; otherwise the match is
                    // taken as the password prompt, and the password goes out with secret set so
                    // the trace masks it.
                    if (match.Groups[aq.qh(-1014774870)].Success) Write(username ?? string.Empty);
                    else             { passwordSent = true; Write(password ?? string.Empty, true); }
                }
                onConsole?.Invoke(aq.qh(-1014774873));
            }
            catch (Exception ex)
            {
                onException?.Invoke(aq.qh(-1014774910), ex);
            }
            // Reached when the deadline passes, when a round times out or the session drops, or
            // when an exception is thrown.
            return SOLNOTECTelnetLogin.NoAnswer;
        }

        /// <summary> Send a line terminated by LineEnd. </summary>
        public bool Write(string line)
        {
            return Write(line, false);
        }

        private bool Write(string line, bool secret)
        {
            onConsole?.Invoke(aq.qh(-1014774889) + (secret ? "****" : line));
            try
            {
                var session = mSession;
                // Refuses when there is no session or it has dropped, so nothing is queued for a
                // dead link.
                if (session == null || !isConnected) return false;
                // LineEnd is appended before encoding and escaping, so it is sent as part of the
                // escaped payload.
                return session.TxSend(SOLNOTECTelnetOptions.Escape(Encoding.UTF8.GetBytes(line + LineEnd)));
            }
            catch (Exception ex)
            {
                onException?.Invoke(aq.qh(-1014774789), ex);
            }
            return false;
        }

        /// <summary> Wait until the received text matches the regex pattern; returns the text up to and including the match, or null on timeout. </summary>
        public string Expect(string pattern, int timeoutMs)
        {
            onConsole?.Invoke(String.Format(aq.qh(-1014774836), pattern, timeoutMs));
            Match match;
            return expectUntil(pattern, timeoutMs, out match);
        }

        string expectUntil(string pattern, int timeoutMs, out Match match)
        {
            onConsole?.Invoke(String.Format(aq.qh(-1014774998), timeoutMs));
            match = null;
            try
            {
                // The pattern is compiled on each call; an invalid pattern throws here, is
                // reported below and gives null.
                Regex rx = new Regex(pattern);
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                // Monitor.Wait releases rxLock while sleeping, so onSessionRx can append; each wake
                // rescans the whole buffer.
                lock (rxLock)
                {
                    while (true)
                    {
                        string candidate = rxBuffer.ToString();
                        Match m = rx.Match(candidate);
                        if (m.Success)
                        {
                            // Example: a buffer of "abc login: x" matched by "login:" at index 4,
                            // length 6, returns "abc login:" and leaves " x".
                            string consumed = candidate.Substring(0, m.Index + m.Length);
                            rxBuffer.Remove(0, m.Index + m.Length); // consume only what was matched; the remainder stays for the next call
                            match = m;
                            onConsole?.Invoke(aq.qh(-1014774988) + consumed + aq.qh(-1014905824));
                            return consumed;
                        }
                        int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                        // The buffer is matched before this check, so text that already matches is
                        // still returned after a drop or at the deadline.
                        if (remaining <= 0 || mDisconnected) break;
                        System.Threading.Monitor.Wait(rxLock, remaining);
                    }
                }
                onConsole?.Invoke(aq.qh(-1014775034) + (mDisconnected ? aq.qh(-1014774931) : aq.qh(-1014925904)));
            }
            catch (Exception ex)
            {
                onException?.Invoke(aq.qh(-1014774923), ex);
            }
            return null;
        }

        /// <summary> Non-blocking: return and clear whatever has been received since the last Read. </summary>
        public string Read()
        {
            onConsole?.Invoke(aq.qh(-1014774951));
            // Takes everything, including text that an earlier Expect left unconsumed after its
            // match.
            lock (rxLock)
            {
                string result = rxBuffer.ToString();
                rxBuffer.Clear();
                return result;
            }
        }

        // Tear down — safe to call twice.
        public void Disconnect()
        {
            onConsole?.Invoke(aq.qh(-1014774613));
            try
            {
                SOLNOTECTcp session = mSession;
                // Nulled before the teardown, so a concurrent Write or isConnected sees no
                // session.
                mSession = null;
                if (session != null)
                {
                    session.onDisconnected = null; // detach first so the teardown doesn't call back into this session
                    session.onRx = null;
                    session.UnLink();
                    session.Dispose();
                }
                // Wakes blocked Expect and Login calls so they return null now rather than waiting
                // out their timeouts.
                lock (rxLock) { mDisconnected = true; System.Threading.Monitor.PulseAll(rxLock); }
            }
            catch (Exception ex)
            {
                onException?.Invoke(aq.qh(-1014774613), ex);
            }
        }

        public void Dispose()
        {
            onConsole?.Invoke(aq.qh(-1014774605));
            Disconnect();
        }

        #endregion public API

        #region internal

        void onSessionDisconnected()
        {
            onConsole?.Invoke(aq.qh(-1014774650));
            lock (rxLock) { mDisconnected = true; System.Threading.Monitor.PulseAll(rxLock); }
        }

        // Every received segment: telnet commands are stripped and answered, the remaining text goes into rxBuffer.
        void onSessionRx(byte[] data)
        {
            onConsole?.Invoke(String.Format(aq.qh(-1014774554), data?.Length));
            try
            {
                byte[] replies;
                StringBuilder clean = new StringBuilder();
                lock (rxLock)
                {
                    // Filter runs under rxLock because its parse state carries over between
                    // segments and Connect resets it under the same lock.
                    foreach (byte b in mOptions.Filter(data, out replies))
                    {
                        // NUL and CR are dropped.
                        if (b == 0 || b == 13) continue;
                        // Each byte becomes one char with no UTF-8 decoding: byte 0xE9 becomes 'é'
                        // (U+00E9).
                        clean.Append((char)b);
                    }
                    if (clean.Length > 0) { rxBuffer.Append(clean.ToString()); System.Threading.Monitor.PulseAll(rxLock); }
                }
                // Sent outside the lock; after Disconnect mSession is null and the answers are
                // dropped.
                if (replies.Length != 0) mSession?.TxSend(replies); // negotiation answers
            }
            catch (Exception ex) { onException?.Invoke(aq.qh(-1014774592), ex); }
        }

        #endregion
    }
}
