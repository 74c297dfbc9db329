/*
 * The support library through its public calls: telnet against the TCP listener on loopback,
 * the timer, AES-ECB and the list interlock.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.General;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class SupportTests
    {
        [Fact]
        public void telnetAndListenerTalkWithOptionsAnswered()
        {
            // onClientRx is called on the listener's side, so received bytes go into a concurrent
            // queue.
            var received = new ConcurrentQueue<byte>();
            var listener = new SOLNOTECTcpListener { multiClient = true };
            IPEndPoint client = null;
            listener.onClientConnected = endPoint => client = endPoint;
            listener.onClientRx = (endPoint, data) => { foreach (byte b in data) received.Enqueue(b); };
            int port = Host.freePort();
            Assert.True(listener.Link(port));
            var telnet = new SOLNOTECTelnet();
            try
            {
                // Connect uses a 2-second timeout. Expect returns null when no line matching
                // "ready" arrives within 300 ms.
                Assert.True(telnet.Connect("127.0.0.1", port, 2));
                Assert.True(Host.waitFor(() => client != null));
                Assert.Null(telnet.Expect("ready", 300));

                // The listener sends IAC WILL ECHO and then a text line. Expect returns just the
                // text, without the option bytes or the line end.
                listener.Send(client, new byte[] { 255, 251, 1 }.Concat(Encoding.ASCII.GetBytes("unit ready\r\n")).ToArray());
                Assert.Equal("unit ready", telnet.Expect("ready", 2000));
                Assert.True(telnet.Write("status"));
                Assert.True(Host.waitFor(() => Encoding.ASCII.GetString(received.ToArray()).EndsWith("status")));
                // The client answers the WILL ECHO with IAC DO ECHO, and those bytes reach the
                // listener before the written "status".
                Assert.Equal(new byte[] { 255, 253, 1 }, received.Take(3));

                // Closing the client from the listener's side makes the telnet drop isConnected.
                listener.Close(client);
                Assert.True(Host.waitFor(() => !telnet.isConnected));
                telnet.Disconnect();
            }
            finally
            {
                listener.Dispose();
            }
            Assert.False(listener.isLinked);
            // After the listener is disposed it is no longer linked, and a new connect to its port
            // fails within one second.
            Assert.False(telnet.Connect("127.0.0.1", port, 1));
        }

        [Fact]
        public void timerFiresOnceOrRepeatsUntilDisposed()
        {
            int once = 0, repeated = 0;
            // With the third argument false the timer fires once, and with true it repeats. The
            // one-shot timer is not kept, yet after 400 ms more it must have fired exactly once.
            new SOLNOTECTimer(() => Interlocked.Increment(ref once), 100, false, true);
            var repeating = new SOLNOTECTimer(() => Interlocked.Increment(ref repeated), 100, true, true);
            Assert.True(Host.waitFor(() => repeated >= 3));
            repeating.Dispose();
            int stopped = repeated;
            Thread.Sleep(400);
            Assert.Equal(1, once);
            Assert.Equal(stopped, repeated);
        }

        [Fact]
        public void aesEcbDecryptsWhatItEncrypted()
        {
            // The key is 16 bytes (AES-128). The 11-byte text is not a whole block, so the round
            // trip also shows that decrypt gives back exactly the original length.
            byte[] key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            byte[] data = Encoding.ASCII.GetBytes("outlet 1 on");
            byte[] secret = SOLNOTECAesEcb.encrypt(key, data);
            Assert.NotEqual(data, secret);
            Assert.Equal(data, SOLNOTECAesEcb.decrypt(key, secret));
        }

        private sealed class Owner : ICPLLCOwner
        {
            public int coverType => 1;
        }

        [Fact]
        public void listInterlockKeepsTheModeLastSet()
        {
            // The interlock is built over 3 entries named "Scene". Current starts empty, and after
            // two setMode calls only the last mode is current.
            var list = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice { Name = "Scenes" }, "Scene", 3);
            Assert.Equal(string.Empty, list.Current);
            list.setMode("Scene 2");
            list.setMode("Scene 3");
            Assert.Equal("Scene 3", list.Current);
        }
    }
}
