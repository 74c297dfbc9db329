/*
 * Test helpers: a host made of the stand-in's creation args, a free loopback port, the device
 * stand-in started on one, and a wait for a condition.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.SDK.Aten.Platform;
using SOLNOTEC.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Each Host builds its own Platform over its own creation args, so tests share no paired
    /// devices, config values or errors.
    /// </summary>
    public sealed class Host
    {
        public readonly DriverControllerCreationArgs args = new DriverControllerCreationArgs();
        public readonly ConcurrentQueue<string> updates = new ConcurrentQueue<string>();
        public readonly Platform platform;

        public Host(bool nativePower = false)
        {
            // Only the ids of updated devices are recorded, and the PowerOutlets tests look for
            // their item id here.
            args.onUpdated = (id, device) => updates.Enqueue(id);
            // The value is written before the Platform is constructed, so it is already in the
            // config store from the start.
            args.Configuration.Values["nativePower"] = nativePower ? "true" : "false";
            platform = new Platform(args, new DriverImplementationResources());
        }

        public static int freePort()
        {
            // Port 0 lets the system choose a free loopback port. The listener is stopped at once,
            // so a caller can bind the port or use it as one with nothing listening.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static int startUnit(int outlets = 4)
        {
            int port = freePort();
            // The unit's Main loops on accept forever, so it runs on a background thread that does
            // not keep the test process alive. Its credentials, admin and secret, match the logins
            // the tests use.
            new Thread(() => AtenUnit.Main(new[] { port.ToString(), "admin", "secret", outlets.ToString() })) { IsBackground = true }.Start();
            // The pause gives the unit time to start listening before its port is handed out.
            Thread.Sleep(300);
            return port;
        }

        /// <summary>
        /// The condition is checked every 50 ms until it holds or the deadline passes. On timeout
        /// it returns false instead of throwing, so callers wrap it in Assert.True.
        /// </summary>
        public static bool waitFor(Func<bool> condition, int seconds = 5)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < until) Thread.Sleep(50);
            return condition();
        }
    }
}
