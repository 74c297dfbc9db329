/*
 * Builds one controller per networked power unit from the setup screens and links each unit in the
 * background. The setup fields are the address list, login, password, polling seconds and native
 * power. At the link step of an apply, the address text is split into IP and port pairs, the login
 * is checked against the first pair, and the credentials and polling interval go into volatile
 * fields that worker threads read. Entries already in the items dictionary are reconciled against
 * the list, each new address gets its own SOLNOTECAten driver wired to a CPLLCSDKPowerOutlets set,
 * and each active entry is then linked on a thread-pool thread. Dispose sets the disposed flag
 * before disposing drivers, so pending links return early.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.Devices;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform.Power;
using SOLNOTEC.SDK.Plug_in;
using System.Threading;
using SOLNOTEC.Data;

namespace SOLNOTEC.SDK.Aten.Platform
{

    /// <summary>
    /// The main class for this driver.
    /// The constructor and the dispose method are executed when the system is started and stopped.
    /// </summary>
    public class Platform : CPLLCSDKPowerPlatform
    {
        #region Local variables

        // The dictionary of all of the remote devices.
        private readonly Dictionary<string, PlatformItem> items = new Dictionary<string, PlatformItem>();

        // The interface used to check the login of the remote device.
        private readonly SOLNOTECAten loginDriver = new SOLNOTECAten();

        // The login and password to send to all devices.
        private volatile string[] credentials;

        // Flag to determine if the service is stopping.
        private volatile bool disposed;

        // Collect the seconds to wait between polling.
        private volatile int pollingSeconds = 30;

        #endregion

        /// <summary>
        /// Constructor that passes device information about this driver to the base class.
        /// </summary>
        /// <param name="args">Information from the Crestron device driver that contains connection and driver interfaces.</param>
        /// <param name="resources">The resources that is needed for this driver.</param>
        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources) :
            base(args, resources, description, Verify.module, Verify.header_册)
        {
            // An exception while defining the setup fields is reported through onException rather
            // than escaping the constructor.
            try
            {
                defineActions();            // Define the actions that you need for the Service Tool.
                // onApply runs for every apply step, but it only does work at the link step, and
                // only when configTextAPI() is empty.
                useApply(onApply);          // Use the onApply with the apply configuration action.
            }
            catch (Exception e)
            {
                onException(Verify.callSuffix, e);
            }
        }

        /// <summary>
        /// The description that this driver will be listed under.
        /// </summary>
        private static SOLNOTECBaseDevice description = new SOLNOTECBaseDevice
        {
            Name = Verify.name,
            URL = Verify.moreInfoURL
        };

        /// <summary>
        /// The main constructor of the driver calls this method to define the action to use in SDKTools.
        /// The string is the key to call the action from the Service Tool.
        /// </summary>
        private void defineActions()
        {
            onConsole?.Invoke($"Platform{Verify.callSuffix}");

            beginPlatform(true);
            configText().addString(Address_Key, addressName, addressIP, string.Empty, true, false);
            configText().addString(Login_Key, Login_Visible, Login_IP, Login_Instructions, false, false);
            configText().addString(Password_Key, Password_Visible, Password_IP, Password_Instructions, false, false);
            configText().errorsOn(Verify.loginError, Login_Key, Password_Key);
            // The 30 and 30 here match the 30-second initial value of the pollingSeconds field,
            // and the 3600 is the largest value passed.
            configText().addPollingSeconds(30, 30, 3600, Polling_Visible, null);
            configText().addNativePower();
            endPlatform();
        }

        /// <summary>
        /// This gets called when the driver starts up.
        /// The database of items to need to be built is passed along with the action of step (begin, link or end).
        /// </summary>
        /// <param name="ac">The action of step that is happening (begin, link or end).</param>
        /// <param name="past">The last step that happened.</param>
        private void onApply(DataDrivenConfigurationController.ApplyConfigurationAction ac, string past)
        {
            onConsole?.Invoke($"onApply{Verify.module},{ac},{past}");

            // Being at the `Link` step is a good time to build the database and initialize the system.
            if (isLinkStep(ac, past) && configTextAPI().Count == 0)
            {
                // Get the login data.
                string login = configText().getString(Login_Key)?.Trim() ?? string.Empty;
                // The login is trimmed but the password is not, so spaces around the password are
                // sent exactly as typed.
                string password = configText().getString(Password_Key) ?? string.Empty;

                // Get the IP(s) and ports to use. Use ' ', ';' and ',' as separators for multiple IP addresses.
                List<KeyValuePair<string, int>> list = breakdown(configText().getString(Address_Key) ?? string.Empty);
                // With an empty address list no login check happens, but the credentials are still
                // stored and every existing item is deactivated by updateIPAddresses.
                if (list.Count > 0)
                {
                    // Only the first address is checked. checkLogin returns a nullable bool, and
                    // only an explicit false aborts, so a null result lets the apply continue.
                    bool? logged = loginDriver.checkLogin(list[0].Key, login, password, list[0].Value);
                    if (logged == false)
                    {
                        // Cannot login correctly so notify the user and abort the link process.
                        CPLLCIO.invalidUsernamePassword(configTextAPI(), configText());
                        // Returning here leaves the credentials, the polling seconds and the items
                        // from the previous apply unchanged.
                        return;
                    }
                }

                // Keep the login data for the devices.
                credentials = new string[] { login, password };

                // The update rate for status checks.
                pollingSeconds = configText().getPollingSeconds(null);

                // Update all of the devices in the platform.
                updateIPAddresses(list);

                // Create any new devices in the platform.
                foreach (KeyValuePair<string, int> pair in list)
                {
                    // Addresses already in the dictionary are skipped inside updateIPAddress, so
                    // this loop only creates entries for new IPs. A repeated IP in the list also
                    // yields a single entry.
                    updateIPAddress(pair.Key, pair.Value);
                }

                onEnd();

                // Start a thread for each active device in the platform.
                foreach (PlatformItem item in getItems().Where(next => next.active))
                {
                    // Each Link runs on a thread-pool thread, so onApply returns without waiting
                    // for any unit. Each iteration's lambda captures its own item.
                    ThreadPool.QueueUserWorkItem(state => updateIPAddress(item));
                }
            }
        }

        /// <summary>
        /// Update all of the current ports to match the new list.
        /// </summary>
        /// <param name="list">The list of IP addresses and ports that this driver should have.</param>
        private void updateIPAddresses(List<KeyValuePair<string, int>> list)
        {
            onConsole?.Invoke($"updateIPAddresses{Verify.module},{list.Count}");

            // The loop works on a snapshot from getItems, so the dictionary lock is not held while
            // items are changed.
            foreach (PlatformItem item in getItems())
            {
                // Items whose IP is in the list are kept or reactivated. Items missing from the
                // list are deactivated but stay in the dictionary, so a later apply with the same
                // IP reuses the entry.
                if (list.Any(pair => pair.Key == item.ip))
                {
                    // Update the port number for this IP address.
                    int newPort = list.First(next => next.Key == item.ip).Value;
                    bool dirty = newPort != item.port || !item.active;

                    item.port = newPort;
                    item.active = true;

                    // Clear the message to trigger a resend of the poll command.
                    if (dirty)
                    {
                        // A null last_sent never equals the built request string, so the next
                        // updateIPAddress(PlatformItem) calls Link even with unchanged
                        // credentials.
                        item.last_sent = null;
                    }
                }
                else if (item.active)
                {
                    // Delete the item.
                    lock (item.itemLock)
                    {
                        // This is done under the item's lock, so a Link already running for this
                        // unit finishes first, and a later one sees active false and returns.
                        item.active = false;
                        item.last_sent = null;
                        item.driver.Dispose();
                    }
                    item.power.stop();
                }
            }
        }

        /// <summary>
        /// Convert the IP address string into a list of IP addresses and their ports.
        /// </summary>
        /// <param name="multi_ip">The IP address string that may contain multiple IP addresses.</param>
        /// <returns>The list of IP addresses and their ports.</returns>
        private List<KeyValuePair<string, int>> breakdown(string multi_ip)
        {
            onConsole?.Invoke($"updateIPAddress{Verify.callSuffix},{multi_ip}");

            List<KeyValuePair<string, int>> result = new List<KeyValuePair<string, int>>();

            foreach (string ip in multi_ip.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the section after the first colon is parsed as the port, and any further
                // sections are ignored.
                string[] sections = ip.Trim().Split(new char[] { ':' });
                string tmp_ip = sections[0].Trim();
                int tmp_port = 0;
                if (tmp_ip != string.Empty)
                {
                    // A missing or non-numeric port leaves tmp_port at 0, which the link step
                    // later turns into Telnet port 23.
                    if (sections.Length > 1 && !int.TryParse(sections[1], out tmp_port))
                    {
                        tmp_port = 0;
                    }

                    // Add the IP address and its port to the result.
                    result.Add(new KeyValuePair<string, int>(tmp_ip, tmp_port));
                }
            }

            return result;
        }

        /// <summary>
        /// Update the dictionary of IP address and port numbers.
        /// </summary>
        /// <param name="ip">The IP address to work with.</param>
        /// <param name="port">The port number to work with.</param>
        private void updateIPAddress(string ip, int port)
        {
            onConsole?.Invoke($"updateIPAddress{Verify.module},{ip},{port}");

            try
            {
                SOLNOTECAten tmp_driver;
                PlatformItem tmp_item;

                // An IP that is already present, active or not, is left as it is, so its driver
                // and outlet set are reused.
                lock (items)
                {
                    // Do not overwrite existing IP address items.
                    if (items.ContainsKey(ip))
                    {
                        return;
                    }
                }

                // Each unit gets its own SOLNOTECAten. The loginDriver field is used only for the
                // login check and for debug output.
                tmp_driver = new SOLNOTECAten();

                tmp_item = new PlatformItem
                {
                    ip = ip,
                    port = port
                };

                tmp_item.driver = tmp_driver;
                tmp_item.power = new CPLLCSDKPowerOutlets(this, $"item_{ip.Replace('.', '_').Replace(':', '_')}", addressName, () => tmp_driver.Outlets.Values,
                    (outlet, state) => tmp_driver.setOutlet(outlet.Number, state))
                {
                    Item = addressName,
                    Rows = 48,
                    namesFromDevice = false,
                    name = () => tmp_driver.Name,
                    model = () => tmp_driver.ProductType,
                    isOnline = () => tmp_driver.isOnline,
                    number = outlet => outlet.Number
                };

                // The driver callbacks feed the platform: errors go to the base handlers, invalid
                // IP and login reports are tagged with this ip, and outlet add, update and status
                // events go to this unit's outlet set.
                tmp_driver.onException = onException;
                tmp_driver.onError = onError;
                tmp_driver.onInvalidIP = () => onInvalidIP(ip);
                tmp_driver.onInvalidLogin = () => onInvalidLogin(ip);
                tmp_driver.onAdd = uv => tmp_item.power.read();
                tmp_driver.onUpdate = uv => tmp_item.power.changed(uv);
                tmp_driver.onStatus = uv => tmp_item.power.refresh();

                tmp_driver.setConsole(onConsole);

                // The entry is stored only after it is fully wired, so threads started later in
                // onApply never see a half-built item.
                lock (items)
                {
                    items[ip] = tmp_item;
                }
            }
            catch (Exception e)
            {
                onException(Verify.callSuffix, e);
            }
        }

        /// <summary>
        /// Initiates a `Link` command for a specific device.
        /// </summary>
        /// <param name="item">The device to link.</param>
        private void updateIPAddress(PlatformItem item)
        {
            onConsole?.Invoke($"updateIPAddress{Verify.callSuffix},{item.ip}");

            try
            {
                // The per-item lock keeps two links for the same unit, or a link and a
                // deactivation, from overlapping.
                lock (item.itemLock)
                {
                    // Get the last data.
                    string[] past = credentials;
                    // Credentials are read once into a local, so the login and password both come
                    // from the same array even if a new apply replaces it.
                    if (disposed || past == null || !item.active)
                    {
                        return;
                    }

                    // Build the request to send
                    string request = string.Format(Verify.requestFormat, past[0], past[1], pollingSeconds);
                    // The request string combines login, password and polling seconds through
                    // Verify.requestFormat. Link is called again only when one of these has changed or
                    // last_sent was cleared.
                    if (request != item.last_sent)
                    {
                        // Send to request
                        item.last_sent = request;
                        item.driver.pollingSeconds = pollingSeconds;
                        // Port 0 from breakdown selects Telnet port 23 here, while Link itself
                        // receives item.port unchanged.
                        item.driver.TelnetPort = item.port > 0 ? item.port : 23;
                        item.driver.Link(item.ip, past[0], past[1], item.port);

                        // Cleanup after stopping.
                        if (disposed)
                        {
                            // Dispose can set disposed while Link is running, so the driver is
                            // disposed here as well once Link returns.
                            item.driver.Dispose();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                onException(Verify.callSuffix, e);
            }
        }

        /// <summary>
        /// This is the method that will get called when the system is being shut down.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke($"Dispose");

            // Setting the flag first makes link threads that have not yet taken the item lock
            // return without linking.
            disposed = true;

            stopping();

            // The loop works on a snapshot and does not take the item locks. A Link that is still
            // running is handled by the disposed check in updateIPAddress(PlatformItem).
            foreach (PlatformItem item in getItems())
            {
                item.driver.Dispose();
            }

            base.Dispose();
        }

        /// <summary>
        /// Get a List of all of the items inside the items dictionary.
        /// This is often used when you need to copy the list to do work.
        /// </summary>
        /// <returns>The current list of items.</returns>
        private List<PlatformItem> getItems()
        {
            onConsole?.Invoke($"getItems{Verify.callSuffix}");

            // The copy is made inside the lock, so callers can iterate it while other threads add
            // entries.
            lock (this.items)
            {
                return this.items.Values.ToList();
            }
        }

        /// <summary>
        /// This method is called when the debug state changes.
        /// </summary>
        protected override void handleDebug()
        {
            onConsole?.Invoke($"handleDebug{Verify.callSuffix}");

            base.handleDebug();

            try
            {
                // Pass the onConsole to the drivers for debugging.
                loginDriver.setConsole(onConsole);

                // The console handler is passed to the login driver and to every current unit
                // driver. Units created later get it through setConsole in updateIPAddress.
                foreach (PlatformItem item in getItems())
                {
                    item.driver.setConsole(onConsole);
                }
            }
            catch (Exception e)
            {
                onException(Verify.callSuffix, e);
            }
        }

        /// <summary>
        /// A remote device of the platform.
        /// </summary>
        private sealed class PlatformItem
        {
            public string ip;
            /// <summary>
            /// The port is written by updateIPAddresses and read by link threads. A value of 0
            /// means the default Telnet port.
            /// </summary>
            public volatile int port;
            public SOLNOTECAten driver;
            public CPLLCSDKPowerOutlets power;
            /// <summary>
            /// This holds the last request string passed to Link. Null forces the next link attempt
            /// to call Link.
            /// </summary>
            public volatile string last_sent;
            /// <summary>
            /// Starts true. False marks a unit that was removed from the address list but is kept
            /// in the dictionary.
            /// </summary>
            public volatile bool active = true;
            /// <summary>
            /// The lock object that serialises linking and deactivation for this one unit.
            /// </summary>
            public readonly object itemLock = new object();
        }
    }
}
