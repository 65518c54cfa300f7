namespace SOLNOTEC.Devices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.Support;

    /// <summary>
    /// SOLNOTEC WattBox library communicating over Telnet or HTTP/XML.
    /// </summary>
    public class SOLNOTECWattBox : SOLNOTECBaseActions
    {
        /// <summary>
        /// Minimum Polling seconds.
        /// </summary>
        public const int minPolling = 30;

        /// <summary>
        /// HTTP/XML status page.
        /// </summary>
        internal const string cpGetState = "wattbox_info.xml";

        /// <summary>
        /// HTTP/XML request switching an outlet, followed by the outlet number.
        /// </summary>
        internal const string cpSetOutlet = "control.cgi?outlet=";

        /// <summary>
        /// HTTP/XML tag of the host name.
        /// </summary>
        internal const string cpXmlTagSystem = "host_name";

        /// <summary>
        /// HTTP/XML tag of the firmware.
        /// </summary>
        internal const string cpXmlTagFirmware = "firmware_version";

        /// <summary>
        /// HTTP/XML tag of the serial number.
        /// </summary>
        internal const string cpXmlTagSerial = "serial_number";

        /// <summary>
        /// HTTP/XML tag of the model.
        /// </summary>
        internal const string cpXmlTagModel = "hardware_version";

        /// <summary>
        /// HTTP/XML tag of the outlet names.
        /// </summary>
        internal const string cpXmlTagName = "outlet_name";

        /// <summary>
        /// HTTP/XML tag of the outlet states.
        /// </summary>
        internal const string cpXmlTagState = "outlet_status";

        /// <summary>
        /// HTTP/XML tag of the outlet modes.
        /// </summary>
        internal const string cpXmlTagMode = "outlet_mode";

        /// <summary>
        /// HTTP/XML outlet state off.
        /// </summary>
        internal const string cpButtonOff = "0";

        /// <summary>
        /// HTTP/XML outlet mode disabled.
        /// </summary>
        internal const string cpDisabled = "0";

        /// <summary>
        /// HTTP/XML outlet mode enabled.
        /// </summary>
        internal const string cpEnabled = "1";

        /// <summary>
        /// HTTP/XML outlet mode reset only.
        /// </summary>
        internal const string cpResetOnly = "2";

        /// <summary>
        /// Regex Parsing of Names.
        /// </summary>
        private static readonly Regex nameRegex = new Regex("\"([^\"]*)\"");

        /// <summary>
        /// Valid IPv4 address of WattBox.
        /// </summary>
        private string address = string.Empty;

        /// <summary>
        /// Port of WattBox Telnet.
        /// </summary>
        private int telnetPort = 23;

        /// <summary>
        /// Port of WattBox HTTP/XML.
        /// </summary>
        private int httpPort = 80;

        /// <summary>
        /// Timeout length in seconds for requests.
        /// </summary>
        private int timeout = 10;

        /// <summary>
        /// Length in seconds to poll the device when in XML.
        /// </summary>
        private int polling = 30;

        /// <summary>
        /// Status that we have connected.
        /// </summary>
        private bool linked;

        /// <summary>
        /// Current Protocol used.
        /// </summary>
        private WattBoxProtocol protocol;

        /// <summary>
        /// Current Model.
        /// </summary>
        private string model = string.Empty;

        /// <summary>
        /// Current Firmware.
        /// </summary>
        private string firmware = string.Empty;

        /// <summary>
        /// Current Hostname.
        /// </summary>
        private string hostname = string.Empty;

        /// <summary>
        /// Current Serial Numer.
        /// </summary>
        private string serialNumber = string.Empty;

        /// <summary>
        /// Lock guarding the list of WattBox outlets.
        /// </summary>
        private readonly object outletLock = new object();

        /// <summary>
        /// A collection of WattBox Outlets.
        /// </summary>
        private Dictionary<int, WattBoxOutlet> outlets = new Dictionary<int, WattBoxOutlet>();

        /// <summary>
        /// Telnet Communication classes.
        /// </summary>
        private WattBoxTcpClient telnet;

        /// <summary>
        /// HTTP/XML communication Class.
        /// </summary>
        private WattBoxHttpConnector http;

        /// <summary>
        /// Polling Classes to continually update.
        /// </summary>
        private SOLNOTECPolling poller;

        /// <summary>
        /// Telnet Requests come in multiple phases where state is tracked in these bools.
        /// </summary>
        private bool namesReceived;

        /// <summary>
        /// Telnet Requests come in multiple phases where state is tracked in these bools.
        /// </summary>
        private bool modesReceived;

        /// <summary>
        /// Manual Reset Event while handling Telnet Request.
        /// </summary>
        private ManualResetEvent telnetReady = new ManualResetEvent(false);

        /// <summary>
        /// Telnet States if bad login was encountered.
        /// </summary>
        private bool badLogin;

        /// <summary>
        /// Username for credentials.
        /// </summary>
        private string username = string.Empty;

        /// <summary>
        /// Password for credentials.
        /// </summary>
        private string password = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="SOLNOTECWattBox"/> class.
        /// </summary>
        public SOLNOTECWattBox()
        {
        }

        /// <summary>
        /// Gets the address of the WattBox device.
        /// </summary>
        public string Address { get => address; }

        /// <summary>
        /// Internal Address update.
        /// </summary>
        /// <param name="value">address to set.</param>
        private void setAddress(string value) => address = value;

        /// <summary>
        /// Gets or sets the Telnet port to use when connecting the WattBox.
        /// </summary>
        public int TelnetPort { get => telnetPort; set => telnetPort = value; }

        /// <summary>
        /// Gets or sets the HTTP port to use when connecting to the WattBox
        /// </summary>
        public int HttpPort { get => httpPort; set => httpPort = value; }

        /// <summary>
        /// Gets or sets the timeout in seconds for requests to the WattBox
        /// </summary>
        public int timeoutSeconds { get => timeout; set => timeout = value; }

        /// <summary>
        /// Gets or sets the polling interval in seconds for WattBox requests.
        /// </summary>
        public int pollingSeconds { get => polling; set => polling = value; }

        /// <summary>
        /// Gets the protocol used with the connection.
        /// </summary>
        public WattBoxProtocol Protocol { get => protocol; }

        /// <summary>
        /// Internal Protocol Update.
        /// </summary>
        /// <param name="value">value to set.</param>
        private void setProtocol(WattBoxProtocol value) => protocol = value;

        /// <summary>
        /// Gets the current connected device model.
        /// </summary>
        public string Model { get => model; }

        /// <summary>
        /// Internal Model Update.
        /// </summary>
        /// <param name="value">value to set.</param>
        private void setModel(string value) => model = value;

        /// <summary>
        /// Gets the current connect device firmware.
        /// </summary>
        public string Firmware { get => firmware; }

        /// <summary>
        /// Internal Firmware Update.
        /// </summary>
        /// <param name="value">value to set.</param>
        private void setFirmware(string value) => firmware = value;

        /// <summary>
        /// Gets the current connected device host name.
        /// </summary>
        public string Hostname { get => hostname; }

        /// <summary>
        /// Internal Hostname Update.
        /// </summary>
        /// <param name="value">value to set.</param>
        private void setHostname(string value) => hostname = value;

        /// <summary>
        /// Gets the current connected device serial number.
        /// </summary>
        public string SerialNumber { get => serialNumber; }

        /// <summary>
        /// Internal Serial NUmber Update.
        /// </summary>
        /// <param name="value">value to set.</param>
        private void setSerialNumber(string value) => serialNumber = value;

        /// <summary>
        /// Gets the current number of outlets found on the connected device.
        /// </summary>
        public int OutletCount
        {
            get
            {
                lock (outletLock)
                {
                    return outlets.Count;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether we are connected and know the device capabilities.
        /// </summary>
        public bool isLinked { get => linked; }

        /// <summary>
        /// Udpates the LinkedStatus
        /// </summary>
        /// <param name="value">value to set.</param>
        private void setLinked(bool value) => linked = value;

        /// <summary>
        /// Gets all the individual outlets on the WattBox
        /// </summary>
        public Dictionary<int, WattBoxOutlet> Outlets
        {
            get
            {
                // we make a copy so not to be modified outside this class. Becuase we are dispose outlets.
                lock (outletLock)
                {
                    // The dictionary is copied but the outlet objects are shared, so callers see
                    // later state changes on them.
                    return new Dictionary<int, WattBoxOutlet>(outlets);
                }
            }
        }

        /// <summary>
        /// Returns the Model if avaialbe otherwise WattBox
        /// </summary>
        /// <returns>Returns the Model if avaialbe otherwise WattBox.</returns>
        public override string ToString()
        {
            // Model stays empty until the device reports it, so the fallback name is used before
            // linking.
            if (!string.IsNullOrEmpty(Model))
            {
                return Model;
            }
            else
            {
                return "WattBox";
            }
        }

        /// <summary>
        /// Link to a WattBox device by negotiating the protocol the device supports.
        /// </summary>
        /// <param name="host">IPv4 of the device.</param>
        /// <param name="username">Username for authentication.</param>
        /// <param name="password">Password for authentication.</param>
        /// <param name="port">Port to connect to when using Telnet. Set zero for default.</param>
        /// <returns>true if able to connect. False otherwise.</returns>
        public bool Link(string host, string username, string password, int port = 0)
        {
            // The password is logged only as a mask, or empty when none was given.
            onConsole?.Invoke($"SOLNOTECWattBox: Link H:{host} TP:{port} U:{username} P:{(string.IsNullOrEmpty(password) ? string.Empty : "****")}");
            try
            {
                // disconnect in case we are already linked.
                Dispose();
                setAddress(host?.Trim() ?? string.Empty);
                this.username = username?.Trim() ?? string.Empty;
                // The password is kept as given, spaces included; only null becomes empty.
                this.password = password ?? string.Empty;
                // Zero or a negative port keeps the current TelnetPort.
                if (port > 0)
                {
                    TelnetPort = port;
                }

                lock (outletLock)
                {
                    // The dictionary is replaced rather than cleared. Copies already handed out by
                    // Outlets keep the old outlet objects, and new outlets are created from
                    // scratch.
                    outlets = new Dictionary<int, WattBoxOutlet>();
                }

                namesReceived = false;
                modesReceived = false;
                badLogin = false;
                // The event and flags must be cleared before connecting. Otherwise a Set or flags
                // left over from an earlier link would end the wait at once and pass the checks
                // below.
                telnetReady.Reset();

                // require valid IP.
                if (Address == string.Empty)
                {
                    onInvalidIP?.Invoke();
                    return false;
                }

                // require some login.
                if (this.username == string.Empty)
                {
                    onInvalidLogin?.Invoke();
                    return false;
                }

                // attempt to connect.
                onBegin?.Invoke();
                // linkTelnet returns null only when the Telnet socket could not be opened, so only
                // that case falls over to HTTP/XML. A false result (bad login, or names and modes
                // never arrived) is final and HTTP is not tried.
                bool result = linkTelnet() ?? linkHttp();
                onEnd?.Invoke();
                return result;
            }
            catch (Exception e)
            {
                onException?.Invoke($"SOLNOTECWattBox: Link", e);
                return false;
            }
        }

        /// <summary>
        /// Attempt to connect via Telnet.
        /// </summary>
        /// <returns>true if connected, false is bad login credentials, null if we need to failover to XML</returns>
        private bool? linkTelnet()
        {
            onConsole?.Invoke($"SOLNOTECWattBox: attempting Telnet to H:{Address} SP:{TelnetPort}");
            telnet = new WattBoxTcpClient
            {
                LogConsole = onConsole,
                LogException = onException,
                LoggedIn = processLogin,
                LoginFailed = processBadLogin,
                Disconnected = processDisconnect,
                LineReceived = processResponse,
            };

            // A failed socket connect returns null so Link tries HTTP/XML next.
            if (!telnet.Connect(Address, TelnetPort, username, password, timeoutSeconds))
            {
                telnet = null;
                return null;
            }

            // we will be connected as far as communications. But we need to make sure we get a Model name first
            // and at this time could switch to XML so make sure we got a sucess response for names.
            setProtocol(WattBoxProtocol.telnet);
            // The wait result is ignored; the flags below decide the outcome. It waits up to twice
            // the request timeout, e.g. 10 s gives 20 s. The event is set either by a bad login or
            // once both names and modes have been parsed.
            telnetReady.WaitOne(TimeSpan.FromSeconds(timeoutSeconds * 2));
            // A bad login is checked first, because it also sets the event while names and modes
            // are still missing.
            if (badLogin)
            {
                return false;
            }
            else if (!namesReceived || !modesReceived)
            {
                onError?.Invoke($"WattBox {Address} failed to communicate correctly via Telnet.");
                return false;
            }

            return completeLink();
        }

        /// <summary>
        /// Attempt to connect via HTTP/XML.
        /// </summary>
        /// <returns>true if connected else false.</returns>
        private bool linkHttp()
        {
            onConsole?.Invoke($"SOLNOTECWattBox: attempting HTTP to H:{Address} SP:{HttpPort}");
            http = new WattBoxHttpConnector
            {
                LogConsole = onConsole,
                LogException = onException,
            };
            if (!http.Connect(Address, HttpPort, username, password))
            {
                // A failed HTTP connect is reported as an invalid address and ends linking with
                // false.
                http.Dispose();
                http = null;
                onInvalidIP?.Invoke();
                return false;
            }

            setProtocol(WattBoxProtocol.xml);

            // process login.
            if (http.IsUnauthorized())
            {
                onInvalidLogin?.Invoke();
                return false;
            }

            // process data.
            httpRequest();
            poller = new SOLNOTECPolling
            {
                onConsole = onConsole,
                onException = onException,
                onTimedout = pollingUpdate,
            };
            // The poll interval is never below minPolling, e.g. pollingSeconds 10 polls every 30
            // s.
            poller.Start(Math.Max(minPolling, pollingSeconds));
            // Success depends on the first httpRequest having fetched a status, because
            // modesReceived is only set there on this path.
            return modesReceived && completeLink();
        }

        /// <summary>
        /// Establishes the connection addeds the outlets.
        /// </summary>
        /// <returns>true if succeed else false.</returns>
        private bool completeLink()
        {
            onConsole?.Invoke($"SOLNOTECWattBox: Confirmed Protocl:{Protocol} M:{Model} OC:{OutletCount}");
            // Linked is set before the outlets are announced. Until now updateOutletCount and
            // notifyUpdated emit nothing, so outlets found during negotiation are added here once
            // each, ordered by number.
            setLinked(true);
            // Outlets returns a copy, so onAdd handlers run without holding outletLock and may
            // call back into this class.
            foreach (WattBoxOutlet outlet in Outlets.OrderBy(a => a.Key).Select(a => a.Value))
            {
                onAdd?.Invoke(outlet);
            }

            return true;
        }

        /// <summary>
        /// Whole refresh of the Outlet available
        /// </summary>
        public void Refresh()
        {
            onConsole?.Invoke($"SOLNOTECWattBox: Refresh P:{Protocol}");
            switch (Protocol)
            {
                case WattBoxProtocol.telnet:
                    telnetRefresh();
                    break;

                case WattBoxProtocol.xml:
                    pollingUpdate();
                    break;
            }
        }

        /// <summary>
        /// Timer cycle will update the interface
        /// </summary>
        public void pollingUpdate()
        {
            onConsole?.Invoke($"SOLNOTECWattBox: pollingUpdate");
            if (httpRequest())
            {
                poller?.Succeeded();
            }
            else
            {
                poller?.Failed();
            }
        }

        /// <summary>
        /// Disconnect from the device.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke($"SOLNOTECWattBox: Dispose");
            try
            {
                // The poller is disposed before the connectors its timer uses. Outlets are kept,
                // and their availability is not changed here.
                poller?.Dispose();
                poller = null;
                telnet?.Dispose();
                telnet = null; // telnet communication
                http?.Dispose();
                http = null; // xml communication
                setLinked(false);
                setProtocol(WattBoxProtocol.none);
            }
            catch (Exception e)
            {
                onException?.Invoke($"SOLNOTECWattBox: Dispose", e);
            }
        }

        /// <summary>
        /// Sets the state of the socket outlet, if this is an PrimeSocket, use this to turn on/off computers.
        /// </summary>
        /// <param name="outlet">The desired outlet to control. Starts at 1.</param>
        /// <param name="on">True to turn on and False to turn off the specified outlet.</param>
        public void setOutlet(int outlet, bool on)
        {
            onConsole?.Invoke($"SOLNOTECWattBox: setOutlet outlet:{outlet} on:{on}");
            switch (Protocol)
            {
                case WattBoxProtocol.telnet:
                    sendTelnet(string.Format("outlet {0} {1}", outlet, on ? "on" : "off"));
                    break;

                case WattBoxProtocol.xml:
                    httpSetOutlet(outlet, on ? 1 : 0);
                    break;
            }
        }

        /// <summary>
        /// Toggles the state of the specified outlet, possibly turning some outlets on, and others off.
        /// </summary>
        /// <param name="outlet">The desired outlet to control. Starts at 1.</param>
        public void toggleOutlet(int outlet)
        {
            onConsole?.Invoke($"SOLNOTECWattBox: toggleOutlet outlet:{outlet}");
            switch (Protocol)
            {
                case WattBoxProtocol.telnet:
                    sendTelnet(string.Format("outlet {0} toggle", outlet));
                    break;

                case WattBoxProtocol.xml:
                    WattBoxOutlet wattBoxOutlet;
                    lock (outletLock)
                    {
                        outlets.TryGetValue(outlet, out wattBoxOutlet);
                    }

                    // The XML toggle is based on the cached on state. An outlet not yet in the
                    // dictionary, including 0 for all, sends nothing.
                    if (wattBoxOutlet != null)
                    {
                        httpSetOutlet(outlet, wattBoxOutlet.isOn ? 0 : 1);
                    }

                    break;
            }
        }

        /// <summary>
        /// Reset Outlet
        /// </summary>
        /// <param name="outlet">The desired outlet to control. Starts at 1.</param>
        /// <param name="seconds">the amount of seconds to reset the port from 0 to 600.</param>
        public void resetOutlet(int outlet, int seconds = 0)
        {
            onConsole?.Invoke($"SOLNOTECWattBox: resetOutlet outlet:{outlet} seconds:{seconds}");
            switch (Protocol)
            {
                case WattBoxProtocol.telnet:
                    // Seconds are capped at 600. For example 900 sends "outlet 2 reset 600s",
                    // while 0 or less sends no time so the device uses its own.
                    string secondsParam = seconds > 0 ? string.Format(" {0}s", Math.Min(seconds, 600)) : string.Empty;
                    sendTelnet(string.Format("outlet {0} reset{1}", outlet, secondsParam));
                    break;

                case WattBoxProtocol.xml:
                    // Outlet numbers below 1 address all outlets, which is refused over HTTP/XML.
                    if (outlet < 1)
                    {
                        onError?.Invoke("You cannot affect all the outlets via HTTP/XML api please use Telnet instead.");
                        return;
                    }

                    // Value 3 is the reset request, per httpSetOutlet.
                    httpSetOutlet(outlet, 3);
                    break;
            }
        }

        /// <summary>
        /// Sets the name of the outlet.
        /// </summary>
        /// <param name="outlet">The Outlet number who's name to change.</param>
        /// <param name="name">The desired name. nullable so will be string.Empty.</param>
        public void setName(int outlet, string name)
        {
            onConsole?.Invoke($"SOLNOTECWattBox: setName outlet:{outlet} name:{name}");
            // Quotes and commas are stripped because the name is sent inside quotes and names are
            // read back as a comma or quote delimited list. For example Rack "A", left becomes
            // Rack A left. A name empty after stripping is silently ignored, on any protocol.
            name = (name ?? string.Empty).Replace("\"", string.Empty).Replace(",", string.Empty).Trim();
            if (name == string.Empty)
            {
                return;
            }

            if (Protocol != WattBoxProtocol.telnet)
            {
                onError?.Invoke("You cannot set the name of the outlet over HTTP/XML api please use Telnet instead.");
                return;
            }

            sendTelnet(string.Format("outlet {0} name \"{1}\"", outlet, name));
            // The names are re-queried so the cached name is updated from the device's OutletNames
            // reply rather than assumed.
            sendTelnet("outlet name status");
        }

        /// <summary>
        /// Sets the mode of the Outlets.
        /// </summary>
        /// <param name="outlet">Desired Outlet.</param>
        /// <param name="mode">Mode to set.</param>
        public void setMode(int outlet, WattBoxMode mode)
        {
            onConsole?.Invoke($"SOLNOTECWattBox: setName setMode:{outlet} mode:{mode}");
            if (Protocol != WattBoxProtocol.telnet || mode == WattBoxMode.unknown)
            {
                onError?.Invoke("You cannot set the mode via HTTP/XML api please use Telnet instead.");
                return;
            }

            int modeNumber;
            // Device mode numbers are enabled 0, disabled 1 and resetOnly 2. This matches the
            // parsing of OutletMode in processResponse; the default branch covers resetOnly.
            switch (mode)
            {
                case WattBoxMode.disabled:
                    modeNumber = 1;
                    break;

                case WattBoxMode.enabled:
                    modeNumber = 0;
                    break;

                default:
                    modeNumber = 2;
                    break;
            }

            // The cached mode is changed only if the command was written. It reflects the request,
            // not a confirmed reply.
            if (!sendTelnet(string.Format("outlet {0} mode {1}", outlet, modeNumber)))
            {
                return;
            }

            WattBoxOutlet wattBoxOutlet;
            lock (outletLock)
            {
                outlets.TryGetValue(outlet, out wattBoxOutlet);
            }

            if (wattBoxOutlet == null)
            {
                return;
            }

            wattBoxOutlet.ApplyMode(mode);
            onUpdate?.Invoke(wattBoxOutlet);
        }

        /// <summary>
        /// Execute a raw telnet command.
        /// </summary>
        /// <param name="line">command to execute</param>
        /// <returns>false if no telnet communication else true.</returns>
        public bool Command(string line)
        {
            onConsole?.Invoke("SOLNOTECWattBox: Command l:" + line);
            if (Protocol == WattBoxProtocol.telnet)
            {
                return sendTelnet(line);
            }

            return false;
        }

        private bool sendTelnet(string line)
        {
            onConsole?.Invoke($"SOLNOTECWattBox: write to telnet:" + line);
            // Commands are refused until the Telnet client reports a completed login.
            if (telnet == null || !telnet.IsLoggedIn())
            {
                onError?.Invoke($"WattBox {Address} is not connected please be sure to call Link first.");
                return false;
            }
            else
            {
                return telnet.SendLine(line);
            }
        }

        private void telnetRefresh()
        {
            onConsole?.Invoke($"SOLNOTECWattBox: telnetRefresh");
            // Stops at the first line that cannot be written. The name and mode queries are the
            // replies Link waits for.
            string[] requests = { "outlet all status", "outlet all current status", "outlet all power status", "get outlet names", "get outlet count", "outlet name status", "outlet mode status" };
            foreach (string line in requests)
            {
                if (!sendTelnet(line))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Just finished processing telnet login. Query these items.
        /// </summary>
        private void processLogin()
        {
            onConsole?.Invoke($"SOLNOTECWattBox: process Login Response");
            telnetRefresh();
        }

        /// <summary>
        /// Telnet Login Failure we'll throw the result.
        /// </summary>
        private void processBadLogin()
        {
            onConsole?.Invoke($"SOLNOTECWattBox: process Bad Login Response");
            badLogin = true;
            updateOutletAvailability(false);
            onInvalidLogin?.Invoke();
            telnetReady.Set();
        }

        /// <summary>
        /// Process the Telnet Response from WattBox for all the information we are tracking.
        /// </summary>
        /// <param name="response">Text of the Telnet Response.</param>
        private void processResponse(string response)
        {
            onConsole?.Invoke("SOLNOTECWattBox: process Response r:" + response);
            try
            {
                // Error replies are reported only. They set no flags and so never end the Link
                // wait.
                if (response.StartsWith("~Invalid command"))
                {
                    onError?.Invoke($"WattBox {Address} error: {response}");
                }
                else
                {
                    int separator = response.IndexOf('=');
                    // Keyed lines start with '?' or '~' and have '=' after at least one character.
                    // For example "?OutletCount=8" gives key "OutletCount" and value "8". Lines
                    // without that shape are ignored.
                    if (separator >= 1 && (response[0] == '?' || response[0] == '~'))
                    {
                        string key = response.Substring(1, separator - 1);
                        string value = response.Substring(separator + 1).Trim();
                        if (key != "Model")
                        {
                            switch (key)
                            {
                                case "Firmware":
                                    setFirmware(value);
                                    break;
                                case "Hostname":
                                    setHostname(value);
                                    break;
                                case "SerialNumber":
                                    setSerialNumber(value);
                                    break;
                                case "OutletCount":
                                    if (int.TryParse(value, out int count))
                                    {
                                        updateOutletCount(count);
                                    }

                                    break;
                                case "OutletNames":
                                    updateOutletNames(parseNames(value));
                                    namesReceived = true;
                                    break;
                                case "OutletStatus":
                                    // Only "1" counts as on, e.g. "1,0,1" gives on, off, on; any
                                    // other token is off.
                                    updateOutletValues(value.Split(',').Select(a => a == "1").ToList());
                                    break;
                                case "OutletMode":
                                    // Unrecognised mode tokens become unknown rather than failing
                                    // the line.
                                    updateOutletModes(value.Split(',').Select(a => a == "0" ? WattBoxMode.enabled : a == "1" ? WattBoxMode.disabled : a == "2" ? WattBoxMode.resetOnly : WattBoxMode.unknown).ToList());
                                    modesReceived = true;
                                    break;
                            }
                        }
                        else
                        {
                            setModel(value);
                        }

                        // This runs after every keyed line. Once both flags are true, each later
                        // response re-marks outlets available and sets the event again. Only
                        // outlets whose availability changed are notified.
                        if (namesReceived && modesReceived)
                        {
                            updateOutletAvailability(true);
                            telnetReady.Set();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The whole line is wrapped so a malformed reply is reported through onException
                // instead of thrown out of the receive callback.
                onException?.Invoke(string.Empty, e);
            }
        }

        /// <summary>
        /// Execute a HTTP/XML request.
        /// </summary>
        /// <returns>true if able to communicate and do request else false.</returns>
        private bool httpRequest()
        {
            onConsole?.Invoke("SOLNOTECWattBox: process HTTP Request");
            // With no HTTP connector the status is null, and all outlets are marked unavailable.
            DeviceStatus status = http?.FetchStatus();
            if (status == null)
            {
                // A missing status caused by credentials is reported as a bad login. Any other
                // failure only marks outlets unavailable.
                if (http != null && http.IsUnauthorized())
                {
                    onInvalidLogin?.Invoke();
                }

                updateOutletAvailability(false);
                return false;
            }

            setModel(status.Description);
            setHostname(status.Hostname);
            setSerialNumber(status.Serial);
            setFirmware(status.Firmware);
            // Order matters. Names and states create any missing outlets through
            // updateOutletCount, while updateOutletModes only touches outlets that already exist.
            // Modes must therefore come last.
            updateOutletNames(status.OutletNames);
            updateOutletValues(status.OutletStates);
            updateOutletModes(status.Modes);
            // These flags let linkHttp report success. Only a successful fetch sets them, since
            // Link cleared them beforehand.
            namesReceived = true;
            modesReceived = true;
            updateOutletAvailability(true);
            return true;
        }

        /// <summary>
        /// Process a HTTP/XML request to modify.
        /// </summary>
        /// <param name="outlet">Outlet number or 0 for all.</param>
        /// <param name="value">0 to set OFF, 1 to set ON, or 3 to send Reset command.</param>
        private void httpSetOutlet(int outlet, int value)
        {
            onConsole?.Invoke("SOLNOTECWattBox: process HTTP Request to update outlet:" + outlet + " with value:" + value);
            if (http == null)
            {
                return;
            }

            if (!http.SetOutletState(outlet, value))
            {
                if (http.IsUnauthorized())
                {
                    onInvalidLogin?.Invoke();
                }
                else
                {
                    onError?.Invoke($"WattBox {Address} failed HTTP/XML request to outlet:{outlet} and value:{value}");
                }
            }

            // The status is always re-fetched, even after a failed set, so cached outlet states
            // follow the device.
            httpRequest();
        }

        /// <summary>
        /// Process the Response of Names which might include spaces or embedded
        /// chariots.
        /// </summary>
        /// <param name="text">Full text without the detector header such as OutletNames=.</param>
        /// <returns>List of Names found.</returns>
        public static List<string> parseNames(string text)
        {
            text = text ?? string.Empty;
            if (text.Contains("\""))
            {
                // In the quoted form each name is taken between its quotes, so names may contain
                // commas. For example "TV","Amp, Left" gives [TV, Amp, Left joined as one name].
                // Text inside the quotes is not trimmed.
                return nameRegex.Matches(text).Cast<Match>().Select(a => a.Value.Substring(1, a.Value.Length - 2)).ToList();
            }

            if (text.Trim() != string.Empty)
            {
                // The unquoted form is split on commas and trimmed, e.g. "TV , Amp" gives [TV,
                // Amp]. Blank text gives an empty list.
                return text.Split(',').Select(a => a.Trim()).ToList();
            }

            return new List<string>();
        }

        /// <summary>
        /// Updates the outlet counts. Will only add more. Will not remove.
        /// </summary>
        /// <param name="value">Count to establish.</param>
        private void updateOutletCount(int value)
        {
            onConsole?.Invoke($"SOLNOTECWattBox: updateOutletCount value:" + value);
            List<WattBoxOutlet> list = new List<WattBoxOutlet>();
            lock (outletLock)
            {
                // Outlets are only added, never removed. A count of zero or less adds nothing.
                for (int i = 1; i <= value; i++)
                {
                    if (!outlets.ContainsKey(i))
                    {
                        WattBoxOutlet wattBoxOutlet = new WattBoxOutlet(this, i);
                        wattBoxOutlet.onConsole = onConsole;
                        outlets[i] = wattBoxOutlet;
                        list.Add(wattBoxOutlet);
                    }
                }
            }

            // Add events are raised outside the lock and only once linked. Before that
            // completeLink announces them.
            if (isLinked)
            {
                foreach (WattBoxOutlet item in list)
                {
                    onAdd?.Invoke(item);
                }
            }
        }

        /// <summary>
        /// Updates the name of the outlets.
        /// </summary>
        /// <param name="values">List of names.</param>
        private void updateOutletNames(List<string> values)
        {
            onConsole?.Invoke($"SOLNOTECWattBox: updateOutletNames count:{values.Count}");
            // Keys 1 to Count are ensured first, so the outlets[i + 1] lookups below cannot miss.
            updateOutletCount(values.Count);
            List<WattBoxOutlet> list = new List<WattBoxOutlet>();
            lock (outletLock)
            {
                for (int i = 0; i < values.Count; i++)
                {
                    WattBoxOutlet wattBoxOutlet = outlets[i + 1];
                    // An empty name from the device falls back to "Outlet n", e.g. the third entry
                    // empty gives "Outlet 3".
                    string name = values[i] == string.Empty ? $"Outlet {i + 1}" : values[i];
                    // Passing the current on state means only a name change can mark this outlet
                    // changed.
                    if (wattBoxOutlet.ApplyState(wattBoxOutlet.isOn, name))
                    {
                        list.Add(wattBoxOutlet);
                    }
                }
            }

            notifyUpdated(list);
        }

        /// <summary>
        /// Handle updates to Outlets on and off.
        /// </summary>
        /// <param name="values">List of On of Offs.</param>
        private void updateOutletValues(List<bool> values)
        {
            onConsole?.Invoke($"SOLNOTECWattBox: updateOutletValues count:{values.Count}");
            updateOutletCount(values.Count);
            List<WattBoxOutlet> list = new List<WattBoxOutlet>();
            lock (outletLock)
            {
                for (int i = 0; i < values.Count; i++)
                {
                    WattBoxOutlet wattBoxOutlet = outlets[i + 1];
                    if (wattBoxOutlet.ApplyState(values[i], null))
                    {
                        list.Add(wattBoxOutlet);
                    }
                }
            }

            notifyUpdated(list);
        }

        /// <summary>
        /// Handle updates to the Outlets modes.
        /// </summary>
        /// <param name="values">List of modes.</param>
        private void updateOutletModes(List<WattBoxMode> values)
        {
            // Modes for outlet numbers not yet known are dropped, and mode changes raise no
            // update.
            for (int i = 0; i < values.Count; i++)
            {
                WattBoxOutlet outlet;
                lock (outletLock)
                {
                    outlets.TryGetValue(i + 1, out outlet);
                }

                outlet?.ApplyMode(values[i]);
            }
        }

        /// <summary>
        /// Emits an update for each of the given outlets when linked.
        /// </summary>
        /// <param name="changed">outlets that changed.</param>
        private void notifyUpdated(List<WattBoxOutlet> changed)
        {
            if (!isLinked)
            {
                return;
            }

            foreach (WattBoxOutlet item in changed)
            {
                onUpdate?.Invoke(item);
            }
        }

        /// <summary>
        /// Updates the Availability of all the Outlets.
        /// </summary>
        /// <param name="available">Is the avaialbe?</param>
        private void updateOutletAvailability(bool available)
        {
            onConsole?.Invoke($"SOLNOTECWattBox: updateOutletAvailability isAvailable:{available}");
            List<WattBoxOutlet> list;
            lock (outletLock)
            {
                // Only outlets whose availability differs are changed and notified, so repeated
                // calls with the same value emit nothing.
                list = outlets.Values.Where(a => a.isAvailable != available).ToList();
            }

            foreach (WattBoxOutlet item in list)
            {
                item.isAvailable = available;
            }

            notifyUpdated(list);
        }

        /// <summary>
        /// Resolves the issue where a WattBox connection was lost and we need to notify the UI that commands will fail
        /// by setting all outlets to unavailable.
        /// </summary>
        private void processDisconnect() => updateOutletAvailability(false);
    }

    /// <summary>
    /// A Unique Outlet to be controlled and emit its state.
    /// </summary>
    public class WattBoxOutlet : SOLNOTECRelayDevice
    {
        /// <summary>
        /// Number of the Outlet based from 1.
        /// </summary>
        private int number;

        /// <summary>
        /// The parent WattBox Controller.
        /// </summary>
        private SOLNOTECWattBox controller;

        /// <summary>
        /// The mode of the Outlet.
        /// </summary>
        private WattBoxMode mode;

        /// <summary>
        /// Initializes a new instance of the <see cref="WattBoxOutlet"/> class.
        /// </summary>
        /// <param name="controller">Parent Controller.</param>
        /// <param name="number">The outlet number stepping from 1.</param>
        public WattBoxOutlet(SOLNOTECWattBox controller, int number)
        {
            setController(controller);
            setNumber(number);
            // The ID is derived from the number, e.g. outlet 3 gives "outlet3".
            ID = $"outlet{number}";
            Name = $"Outlet {number}";
            Manufacturer = "WattBox";
            hasTransition = false;
        }

        /// <summary>
        /// Gets the outlet number.
        /// </summary>
        public int Number { get => number; }

        /// <summary>
        /// Internal Outlet Update.
        /// </summary>
        /// <param name="value">value to set.</param>
        private void setNumber(int value) => number = value;

        /// <summary>
        /// Gets the Parent WattBox.
        /// </summary>
        public SOLNOTECWattBox Controller { get => controller; }

        /// <summary>
        /// Internal Controlled Update.
        /// </summary>
        /// <param name="value">value to set.</param>
        private void setController(SOLNOTECWattBox value) => controller = value;

        /// <summary>
        /// Gets the mode of the Outlet.
        /// </summary>
        public WattBoxMode Mode { get => mode; }

        /// <summary>
        /// Internal Mode Update.
        /// </summary>
        /// <param name="value">value to set.</param>
        internal void ApplyMode(WattBoxMode value) => mode = value;

        /// <summary>
        /// Closes or Turns On the Outlet.
        /// </summary>
        public override void setClose()
        {
            onConsole?.Invoke($"WattBox Outlet:{Number}, SendClose");
            Controller.setOutlet(Number, on: true);
        }

        /// <summary>
        /// Opens or Turns Off the Outlet.
        /// </summary>
        public override void setOpen()
        {
            onConsole?.Invoke($"WattBox Outlet:{Number}, SendOpen");
            Controller.setOutlet(Number, on: false);
        }

        /// <summary>
        /// Toggles between on and off state.
        /// </summary>
        public void setToggle()
        {
            onConsole?.Invoke($"WattBox Outlet:{Number}, Toggle");
            Controller.toggleOutlet(Number);
        }

        /// <summary>
        /// Sends a Reset command to Power Cycle the port.
        /// </summary>
        /// <param name="seconds">Seconds of rest time. Max 600. 0 won't send any time and use built in.</param>
        public void setReset(int seconds = 0)
        {
            onConsole?.Invoke($"WattBox Outlet:{Number}, Reset seconds:{seconds}");
            Controller.resetOutlet(Number, seconds);
        }

        /// <summary>
        /// Renames the Outlet
        /// </summary>
        /// <param name="name">Desitred name.</param>
        public void setName(string name)
        {
            onConsole?.Invoke($"WattBox Outlet:{Number}, name:{name}");
            Controller.setName(Number, name);
        }

        /// <summary>
        /// Sets the mode of the Outlet.
        /// </summary>
        /// <param name="mode">Desired Mode of the Outlet.</param>
        public void setMode(WattBoxMode mode)
        {
            onConsole?.Invoke($"WattBox Outlet:{Number}, mode:{mode}");
            Controller.setMode(Number, mode);
        }

        /// <summary>
        /// Internal State and Name Update.
        /// </summary>
        /// <param name="on">on state to set.</param>
        /// <param name="name">name to set, ignored when empty.</param>
        /// <returns>true if state change detected else false.</returns>
        internal bool ApplyState(bool on, string name)
        {
            onConsole?.Invoke($"WattBox Outlet:{Number}, SetState: on:{on} name:{name}");
            // The change result is computed before assignment. A null or empty name never counts
            // as a change and leaves Name as it is.
            bool result = isOn != on || (!string.IsNullOrEmpty(name) && name != Name);
            isOn = on;
            // On maps to closed and off to open, matching setClose turning the outlet on and
            // setOpen turning it off.
            state = on ? SOLNOTECMoveState.closed : SOLNOTECMoveState.open;
            if (!string.IsNullOrEmpty(name))
            {
                Name = name;
            }

            return result;
        }
    }
}
