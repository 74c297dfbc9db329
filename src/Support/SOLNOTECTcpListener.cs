/*
 * Accepts TCP peers on one port and keeps a lock-guarded map from remote endpoint to socket, which
 * Link, the accept loop, each pump thread, Send, Close and UnLink all share. Link starts the
 * accept thread. That thread registers each new socket in the map, first closing whatever it
 * displaces, and starts a pump thread for it. The pump checks that it still owns its map entry
 * before announcing the peer, then reads until end of stream, a fault or unlinking. Each pump
 * removes only its own entry on exit, so a replacement peer under the same endpoint survives the
 * old socket's teardown. Host callbacks run through Notify, which hands their exceptions to
 * onException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
    // Minimal TCP server: listens on a port, accepts peers on a background thread and pumps each peer's stream on its own thread.
    // Link(ipPort) binds + starts a background accept loop, raising onConnected. multiClient off = a new client supersedes the previous ones; on = many at once (a new connection from the same endpoint replaces that entry). A peer's stream is pumped by its own thread, raising onRx(raw bytes) + onClientRx(remote, bytes); Send(remote, bytes) writes to that peer; Close(remote) drops it, raising onClientDisconnected as its thread exits.
    public class SOLNOTECTcpListener : IDisposable
    {
        #region callbacks

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// Raised only when binding or starting the listener in Link throws a SocketException, such
        /// as a port already in use; other Link failures go to onException.
        /// </summary>
        public Action<Exception> onInvalidAddress;
        /// <summary>
        /// Raised for each received segment from any peer, with a fresh array the handler may keep.
        /// </summary>
        public Action<byte[]> onRx;
        /// <summary>
        /// Gets the segment decoded as UTF-8 and trimmed; the decoder belongs to the peer's pump
        /// thread, so a multi-byte character split across two reads still decodes.
        /// </summary>
        public Action<string> onRxTrim;
        public Action<IPEndPoint, byte[]> onClientRx;

        /// <summary>
        /// Link-level events: onConnected fires once the listener runs, and onDisconnected fires
        /// from UnLink only if a link was up; neither fires per peer.
        /// </summary>
        public Action onConnected;
        public Action onDisconnected;
        public Action<IPEndPoint> onClientConnected;
        public Action<IPEndPoint> onClientDisconnected;

        // Present for interface parity with SOLNOTECTcp; the listener never raises them.
        public Action onReconnecting;
        public Action onReconnected;

        #endregion callbacks

        #region configuration

        private int port; // ipPort chosen by Link
        private TcpListener listener; // the single accepting socket; null until Link succeeds
        private Thread acceptThread; // background accept loop; started only by Link
        public bool isLinked { get => linked; }  // external read-only view of the link-up flag
        /// <summary>
        /// Volatile because the accept and pump threads read it without the lock; UnLink clears it
        /// before closing sockets.
        /// </summary>
        private volatile bool linked;
        /// <summary>
        /// Guards listener and clientMap; socket reads, writes and closes happen outside it.
        /// </summary>
        private readonly object clientLock = new object();
        private readonly Dictionary<IPEndPoint, TcpClient> clientMap = new Dictionary<IPEndPoint, TcpClient>(); // remote endpoint → active peer socket
        private bool mTraceRx = true;    // one console line per received peer segment (count + endpoint)
        public bool traceRx { get => mTraceRx; set => mTraceRx = value; }
        private bool mMultiClient;       // OFF = a new connection displaces the previous clients; ON = several at once, keyed by full endpoint.
        public bool multiClient { get => mMultiClient; set => mMultiClient = value; }
        private int mWriteTimeout = 10;  // seconds a peer socket's sends wait before failing
        public int writeTimeout { get => mWriteTimeout; set => mWriteTimeout = value; }
        /// <summary>
        /// Returns a copy, so the caller can iterate while peers come and go.
        /// </summary>
        public List<IPEndPoint> clients { get { lock (clientLock) { return new List<IPEndPoint>(clientMap.Keys); } } }

        #endregion configuration

        #region public API

        public bool Link(int ipPort)
        {
            onConsole?.Invoke(String.Format(aq.qh(-1014772000), ipPort, multiClient));
            // Calling Link again first tears down the current listener, raising onDisconnected if
            // it was linked, and then binds the new port.
            UnLink();

            TcpListener tcpListener = null;
            try
            {
                port = ipPort;
                tcpListener = new TcpListener(IPAddress.Any, port);
                tcpListener.Start();
                lock (clientLock) { listener = tcpListener; }
                // Must be set before the thread starts, because loopAccept exits at once while
                // linked is false.
                linked = true;
                // Thread name carries the listener port, so a log can tell listeners apart.
                acceptThread = new Thread(loopAccept) { IsBackground = true, Name = String.Format(aq.qh(-1014772003), port) };
                acceptThread.Start();
                onConsole?.Invoke(String.Format(aq.qh(-1014772186), port));
                Notify(onConnected, aq.qh(-1014772194));
                return true;
            }
            catch (SocketException sex)
            {
                // Stops a listener that Start may have half-opened and leaves the object unlinked,
                // so isLinked reads false.
                try { tcpListener?.Stop(); } catch { }
                lock (clientLock) { listener = null; }
                linked = false;
                onInvalidAddress?.Invoke(sex);
                return false;
            }
            catch (Exception ex)
            {
                try { tcpListener?.Stop(); } catch { }
                lock (clientLock) { listener = null; }
                linked = false;
                onException?.Invoke(aq.qh(-1014772100), ex);
                return false;
            }
        }

        /// <summary> Write bytes to one connected peer, identified by its remote endpoint (the IPEndPoint raised with onClientRx). </summary>
        /// <returns> false when no such peer is connected or the write faults. </returns>
        public bool Send(IPEndPoint client, byte[] data)
        {
            onConsole?.Invoke(String.Format(aq.qh(-1014772155), client, data == null ? 0 : data.Length));
            if (client == null || data == null) return false;

            TcpClient tcpClient;
            // No snapshot is taken for a null key because the method has already returned false
            // for it.
            lock (clientLock) { clientMap.TryGetValue(client, out tcpClient); } // snapshot under the lock
            if (tcpClient == null) return false;

            // Locking on the peer socket serialises concurrent Sends to that one peer so their
            // bytes don't interleave, while different peers write in parallel.
            lock (tcpClient)
            {
                try
                {
                    NetworkStream stream = tcpClient.GetStream();
                    // writeTimeout is in seconds and clamped to at least 1: 0 gives 1000 ms, 10
                    // gives 10000 ms.
                    stream.WriteTimeout = Math.Max(1, writeTimeout) * 1000;
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                    return true;
                }
                catch (Exception ex)
                {
                    onConsole?.Invoke(String.Format(aq.qh(-1014771806), client, ex.Message));
                    // Closing a socket that failed to write makes its pump thread's Read fail;
                    // that thread then drops the map entry.
                    try { tcpClient.Close(); } catch { }
                    return false;
                }
            }
        }

        /// <summary> Drop one connected peer (no-op when that peer was never connected). Its pump thread raises onClientDisconnected on the way out. </summary>
        public void Close(IPEndPoint client)
        {
            onConsole?.Invoke(String.Format(aq.qh(-1014771812), client));
            if (client == null) return;
            TcpClient tcpClient;
            lock (clientLock) { clientMap.TryGetValue(client, out tcpClient); }
            // The entry is not removed here; the peer's pump thread removes it in its finally
            // block once the closed socket ends its Read.
            try { tcpClient?.Close(); } catch { }
        }

        #endregion public API

        #region housekeeping

        public void Dispose()
        {
            UnLink();
        }

        // Snapshot and clear under the lock, act outside it — stopping the listener unblocks the accept thread; closing the client sockets unblocks their pump threads.
        public void UnLink()
        {
            bool wasLinked = linked;
            linked = false; // before the sockets die, so an accept/read fault during the unwind can tell it was asked to stop

            TcpListener tcpListener;
            Thread thread;
            List<TcpClient> clients;
            lock (clientLock)
            {
                tcpListener = listener;
                clients = new List<TcpClient>(clientMap.Values);
                listener = null;
                clientMap.Clear();
            }

            // Nothing to tear down: a repeated UnLink, or the one Link makes on a fresh instance,
            // returns without tracing or callbacks.
            if (tcpListener == null && clients.Count == 0 && acceptThread == null) return;
            onConsole?.Invoke(aq.qh(-1014771720));

            try { tcpListener?.Stop(); } catch { }
            // Pump threads see linked false, so the read faults these closes cause are not
            // reported.
            foreach (TcpClient tcpClient in clients) { try { tcpClient.Close(); } catch { } }

            // Join the accept thread before the link-down callback; skipped if UnLink is reentered from that thread.
            thread = acceptThread;
            acceptThread = null;
            if (thread != null && thread != Thread.CurrentThread)
            {
                try
                {
                    // Waits at most 3 seconds; if the accept thread is still running, UnLink only
                    // logs it and carries on.
                    if (!thread.Join(TimeSpan.FromSeconds(3))) onConsole?.Invoke(aq.qh(-1014771773));
                }
                catch (Exception ex)
                {
                    onException?.Invoke(aq.qh(-1014771917), ex);
                }
            }

            // wasLinked was read before clearing the flag, so onDisconnected fires once per linked
            // period and not on repeated UnLink calls.
            if (wasLinked) Notify(onDisconnected, aq.qh(-1014771942));
        }

        #endregion housekeeping

        #region accept loop

        // The worker is spawned by Link and unwinds when UnLink closes the listener — AcceptTcpClient then throws and linked = false makes the catch fall through.
        private void loopAccept()
        {
            onConsole?.Invoke(aq.qh(-1014771843));
            try
            {
                while (linked)
                {
                    TcpListener tcpListener;
                    // The listener is re-read under the lock each round; null means UnLink has
                    // already taken it.
                    lock (clientLock) { tcpListener = listener; }
                    if (tcpListener == null) break;
                    onConsole?.Invoke(aq.qh(-1014771904));

                    TcpClient tcpClient;
                    try
                    {
                        tcpClient = tcpListener.AcceptTcpClient();
                    }
                    catch (ObjectDisposedException)
                    {
                        break; // listener's socket torn down by UnLink — the expected ending
                    }
                    catch (InvalidOperationException)
                    {
                        break; // same, defensive
                    }
                    catch (SocketException sex)
                    {
                        if (!linked) break;
                        onConsole?.Invoke(String.Format(aq.qh(-1014775620), sex.SocketErrorCode));
                        Thread.Sleep(250); // avoid a hot spin on repeated non-fatal accept faults
                        continue;
                    }

                    // Remote endpoint doubles as the client key everywhere else; a socket whose peer address can't be read is dropped.
                    IPEndPoint remote = null;
                    try { remote = tcpClient.Client?.RemoteEndPoint as IPEndPoint; } catch { }
                    if (remote == null) { try { tcpClient.Close(); } catch { } continue; }

                    List<TcpClient> superseded = new List<TcpClient>();
                    bool dropped;
                    lock (clientLock)
                    {
                        dropped = !linked; // never register into a listener that's on its way out
                        // Example: with multiClient off, peer A then peer B puts A's socket in
                        // superseded and leaves only B in the map. With it on, a reconnect from
                        // exactly the same address and port supersedes the old socket, while a
                        // different port gets its own entry.
                        if (!multiClient || dropped)
                        {
                            superseded.AddRange(clientMap.Values);
                            clientMap.Clear();
                        }
                        else
                        {
                            TcpClient existing;
                            if (clientMap.TryGetValue(remote, out existing)) superseded.Add(existing);
                        }
                        // When dropped, the new socket is not registered; it is closed just below,
                        // and the loop ends.
                        if (!dropped) clientMap[remote] = tcpClient;
                    }

                    // Closing a superseded socket lets its pump thread unwind cleanly.
                    foreach (TcpClient existing in superseded) { try { existing.Close(); } catch { } }
                    if (dropped) { try { tcpClient.Close(); } catch { } break; }

                    // One background thread per peer, so a slow peer doesn't hold up accept or the
                    // other peers, and the process can exit while peers are still connected.
                    Thread t = new Thread(() => { loopRx(tcpClient, remote); }) { IsBackground = true };
                    t.Start();
                }
                return;
            }
            catch (ThreadAbortException)
            {
                return;
            }
            catch (Exception ex)
            {
                onException?.Invoke(aq.qh(-1014771843), ex);
                return;
            }
            finally
            {
                onConsole?.Invoke(aq.qh(-1014775573));
            }
        }

        #endregion accept loop

        #region per-peer rx pump

        private void loopRx(TcpClient tcpClient, IPEndPoint remote)
        {
            onConsole?.Invoke(String.Format(aq.qh(-1014775561), remote));
            bool clientConnected = false;
            try
            {
                // The accept loop may have superseded this socket before the thread got here; then
                // it returns without raising onClientConnected, and finally only closes the
                // socket.
                lock (clientLock)
                {
                    // Identity check on the socket, not the key: a replacement peer may already own this key.
                    TcpClient current;
                    if (!clientMap.TryGetValue(remote, out current) || current != tcpClient) return;
                }
                onConsole?.Invoke(String.Format(aq.qh(-1014775765), remote));

                clientConnected = true;
                Notify(onClientConnected, remote, aq.qh(-1014775796));

                NetworkStream stream = tcpClient.GetStream();
                byte[] buffer = new byte[10000];
                int n;
                // Sized with GetMaxCharCount for the full buffer, so one decode call can't
                // overflow it.
                char[] chars = new char[System.Text.Encoding.UTF8.GetMaxCharCount(buffer.Length)];
                System.Text.Decoder decoder = System.Text.Encoding.UTF8.GetDecoder();
                // Read returns 0 when the peer closes its side, which ends the loop; once UnLink
                // clears linked, no further read is started.
                while (linked && (n = stream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    if (traceRx) onConsole?.Invoke(String.Format(aq.qh(-1014775712), n, remote));
                    // Handler faults are caught per segment, so a throwing callback doesn't end
                    // this peer's session.
                    try
                    {
                        // Copied because buffer is reused by the next Read.
                        byte[] chunk = new byte[n];
                        Buffer.BlockCopy(buffer, 0, chunk, 0, n);

                        onRx?.Invoke(chunk);
                        onClientRx?.Invoke(remote, chunk);
                        // A trailing partial UTF-8 sequence yields charCount 0 until its remaining
                        // bytes arrive; whitespace-only text reaches onRxTrim as an empty string.
                        if (onRxTrim != null) { int charCount = decoder.GetChars(buffer, 0, n, chars, 0); if (charCount > 0) onRxTrim(new string(chars, 0, charCount).Trim()); }
                    }
                    catch (Exception ex) { onException?.Invoke(aq.qh(-1014775691), ex); }
                }
            }
            catch (IOException ioex)
            {
                // Faults are reported only while linked, so the teardown UnLink causes stays
                // quiet.
                if (linked) onConsole?.Invoke(aq.qh(-1014775728) + ioex.Message);
            }
            catch (SocketException sex)
            {
                if (linked) onConsole?.Invoke(String.Format(aq.qh(-1014775370), sex.SocketErrorCode));
            }
            catch (ObjectDisposedException)
            {
                // stream torn down mid-read by close-down
            }
            catch (Exception ex)
            {
                if (linked) onException?.Invoke(aq.qh(-1014775323), ex);
            }
            finally
            {
                bool tracked = false;
                lock (clientLock)
                {
                    TcpClient current; // only the socket this thread actually served — a replacement peer may reuse this key with its own socket.
                    if (clientMap.TryGetValue(remote, out current) && current == tcpClient) { clientMap.Remove(remote); tracked = true; }
                }
                try { tcpClient.Close(); } catch { }
                // With multiClient on, only the thread whose socket still owned the entry raises
                // the disconnect, so a same-endpoint replacement sees no stray disconnect after
                // its own connect. With it off, every announced peer reports one, even when
                // displaced or when its entry was already cleared by UnLink.
                if (clientConnected && (tracked || !multiClient))
                {
                    onConsole?.Invoke(String.Format(aq.qh(-1014775348), remote));
                    Notify(onClientDisconnected, remote, aq.qh(-1014775514));
                }
            }
        }

        /// <summary>
        /// Skips a null callback and routes any exception the host callback throws to onException
        /// with the context text, so it can't escape into Link, UnLink or a worker thread.
        /// </summary>
        void Notify(Action cb, string context)
        {
            if (cb == null) return;
            try { cb(); }
            catch (Exception ex) { onException?.Invoke(context, ex); }
        }

        void Notify(Action<IPEndPoint> cb, IPEndPoint remote, string context)
        {
            if (cb == null) return;
            try { cb(remote); }
            catch (Exception ex) { onException?.Invoke(context, ex); }
        }

        #endregion per-peer rx pump
    }
}
