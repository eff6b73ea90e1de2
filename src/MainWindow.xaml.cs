/*
 * Finds devices on the local network by sending a text command block, either as a UDP broadcast or
 * over a direct TCP connection, and turns each reply into a Device shown in a grid sorted by name.
 * Double-clicking a row stores that device in editDevice, swaps the combo-box lists to suit its
 * model and fills the form. Edit, reboot, config restore and firmware actions then read
 * editDevice, so a scan and a selection must come first. Edits are sent as differences against
 * editDevice through sendToDevice, which starts a fresh scan once the device answers.
 * searchSettings.searchType picks the transport on every path: 0 and 2 broadcast to port 50001,
 * and 1 uses TCP to searchHost:searchPort. Firmware files are pushed in 1024-byte chunks over TCP
 * by one of two upload routines.
 */
using System.Net.Sockets;
using System.Net;
using System.Windows;
using System;
using System.Diagnostics;
using System.Text;
using System.Net.NetworkInformation;
using System.Linq;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace JaldeTec
{
    public partial class MainWindow : Window
    {
        public bool CanLockUnlock { get; private set; }

        /// <summary>
        /// Replaced with a new list at the start of every scan and filled by parseUdpData.
        /// scanDevices binds it to the grid, sorted by name, once the two-second receive window
        /// ends, so the grid shows nothing new until then.
        /// </summary>
        private List<Device> devicesList;
        /// <summary>
        /// The device picked by the last double-click. EditButton, RebootDevice, SaveConfig,
        /// LoadConfig, UploadFirmware, the upload routines and OnCmbNwOpModeChanged read its
        /// fields, so it must be set before any of them runs. After a TCP send, sendToDevice
        /// replaces it with an empty Device.
        /// </summary>
        private Device editDevice;
        /// <summary>
        /// Shared transport settings for every send path. searchType 0 and 2 mean UDP broadcast to
        /// port 50001 and 1 means TCP to searchHost:searchPort. In mode 2, sendToDevice also reads
        /// searchHost as a colon-separated MAC.
        /// </summary>
        private Settings searchSettings;

        /// <summary>
        /// The device exchanges indexes, not rates. The form sends and receives SelectedIndex, so
        /// BR3 selects 1800 here (0 is 300, 1 is 600, 2 is 1200, 3 is 1800). Reordering or
        /// inserting entries changes what each index means on the wire.
        /// </summary>
        private List<int> baudrateList = new() { 300, 600, 1200, 1800, 2400, 4800, 9600, 14400, 19200, 28800, 38400, 57600, 115200, 230400 };
        /// <summary>
        /// Default lists for models other than the special one. dataGrid_MouseDoubleClick swaps
        /// these with the SCM lists, and since only the index is stored, a device value of 1 for DB
        /// shows 8 here but 6 in databitListSCM.
        /// </summary>
        private List<int> databitList = new() { 7, 8, 9 };
        private List<string> parityList = new() { "NONE", "ODD", "EVEN" };
        private List<int> stopbitList = new() { 1, 2 };
        private List<string> flowcontrolList = new() { "NONE", "XON/XOFF", "CTS/RTS" };
        /// <summary>
        /// Index 0 is static addressing. cmbNwType_SelectionChanged enables the address boxes only
        /// at that index.
        /// </summary>
        private List<string> networkConfigList = new() { "Statische IP", "DHCP" };
        /// <summary>
        /// OnCmbNwOpModeChanged chooses visible fields by index for this list. Indexes 0 and 3 show
        /// remote host, remote port and reconnect timer; 1 shows local port and the password
        /// fields; 2 shows the local port together with the remote fields.
        /// </summary>
        private List<string> datamodList = new() { "TCP Client", "TCP Server", "TCP Mixed", "UDP" };

        /// <summary>
        /// Six modes used for the special model only. OnCmbNwOpModeChanged maps indexes 0 to 5 of
        /// this list to its own field sets, and indexes 4 and 5 show only the local port.
        /// </summary>
        private List<string> datamodListSCM = new() { "TCP Client", "TCP Server", "Modbus TCP", "pelbedexConnect", "UDP Master", "UDP Slave" };
        private List<int> databitListSCM = new() { 5, 6, 7, 8, 9 };
        private List<string> parityListSCM = new() { "NONE", "ODD", "EVEN" };
        /// <summary>
        /// Strings because one entry uses a decimal comma. Only the index is sent or stored, so the
        /// text is for display only.
        /// </summary>
        private List<string> stopbitListSCM = new() { "1", "1,5", "2", "3" };
        private List<string> flowcontrolListSCM = new() { "Normal", "Invertiert" };
        private List<string> nwModListSCM = new() { "Ethernet", "Ethernet + WiFi" };

        /// <summary>
        /// Count of replies received in the current scan, reset to 0 at its start. Every reply that
        /// is read increments it before parsing, including one whose parse later fails, and the
        /// status text is built from it.
        /// </summary>
        private int deviceCntInt;

        /// <summary>
        /// Scan and send parameters. ChangeScanSettings copies each field from the settings dialog
        /// when it is confirmed.
        /// </summary>
        public class Settings
        {
            /// <summary>
            /// Appended after PW on the second line of every command block.
            /// </summary>
            public string searchCode { get; set; }
            public int searchType { get; set; }
            public string searchHost { get; set; }
            /// <summary>
            /// Kept as text and parsed with int.Parse at each TCP use, so a non-numeric value
            /// throws at that point.
            /// </summary>
            public string searchPort { get; set; }

            /// <summary>
            /// Local IPv4 address that UDP sockets bind to, which selects the interface broadcasts
            /// leave through. It is null when no up, non-loopback interface had an IPv4 address at
            /// startup.
            /// </summary>
            public System.Net.IPAddress nwAdapter { get; set;}
        }

        /// <summary>
        /// One device as parsed from a reply. Integer fields hold list indexes exactly as the
        /// device sent them, not physical values. String fields keep the raw text so that
        /// EditButton can compare them directly with textbox contents.
        /// </summary>
        public class Device
        {
            public string name { get; set; }
            public string version { get; set; }
            public string model { get; set; }
            /// <summary>
            /// Colon-separated hex MAC from the MC line. The send paths split it on colons and
            /// convert the first six parts into the address bytes of the command block.
            /// </summary>
            public string macAdresse { get; set; }
            /// <summary>
            /// Raw value after the MA key of the reply.
            /// </summary>
            public string macAdresseBinary { get; set; }
            public string ipAdresse { get; set; }
            public string subnetz { get; set; }
            public string gateway { get; set; }
            public int networkSetting { get; set; }
            public string port { get; set; }
            public string dnsServer { get; set; }
            public string remoteHost { get; set; }
            public string remotePort { get; set; }
            public int operationMode { get; set; }
            public int networkMode { get; set; }
            public int deviceAddress { get; set; }
            public int baudrate { get; set; }
            public int databit { get; set; }
            public int paritybit { get; set; }
            public int stopbit { get; set; }
            public int flowcontrol { get; set; }

            public string serialTimer { get; set; }
            public string serialSize { get; set; }
            public string serialCharacter { get; set; }
            public bool debugMessage { get; set; }
            public bool passwordEnable { get; set; }
            public string tcpPassword { get; set; }
            public string reconnectTimer { get; set; }
            public string offlineTimer { get; set; }

            /// <summary>
            /// Search password from the SP line. A reply value of a single space is stored as an
            /// empty string.
            /// </summary>
            public string password { get; set; }

            /// <summary>
            /// Every reply line except MC, MN and MA, rejoined with CRLF. SaveConfig writes it out
            /// unchanged, and LoadConfig splices such a file into a command block.
            /// </summary>
            public string deviceString { get; set; }

            /// <summary>
            /// True when ipAdresse lies in the subnet of the host's first IPv4 address, as decided
            /// by IsIPAddressInRange.
            /// </summary>
            public bool pingAble { get; set;  }
        }
        public MainWindow()
        {
            InitializeComponent();

            // The spinner and the extra tab stay hidden until a scan starts or a device of the
            // special model is selected.
            loadingSpinner.Visibility = Visibility.Hidden;
            scmTab.Visibility = Visibility.Hidden;

            searchSettings = new Settings();
            // Defaults are an empty code, broadcast mode and port 50001. searchHost stays null
            // until the settings dialog fills it, so TCP mode needs that dialog first.
            searchSettings.searchCode = "";
            searchSettings.searchType = 0;
            searchSettings.searchPort = "50001";
            // The default adapter's address also preselects the matching entry in the interface
            // combo box.
            searchSettings.nwAdapter = GetDefaultNetworkInterface();
            LoadNetworkInterfaces(searchSettings.nwAdapter);

            // The first lists assume the default model. A double-click rebinds them per device.
            cmbSeBaudrate.ItemsSource = baudrateList;
            cmbSeDatabit.ItemsSource = databitList;
            cmbSeParitybit.ItemsSource = parityList;
            cmbSeStopbit.ItemsSource = stopbitList;
            cmbSeFlowcontrol.ItemsSource = flowcontrolList;
            cmbNwType.ItemsSource = networkConfigList;
            cmbNwOpMode.ItemsSource = datamodList;
        }
        /// <summary>
        /// Returns the first IPv4 address of the first interface that is up and not loopback, in
        /// the order the OS lists interfaces. It returns null when no such interface exists or when
        /// that interface has no IPv4 address; later interfaces are not tried.
        /// </summary>
        public System.Net.IPAddress GetDefaultNetworkInterface()
        {
            var networkInterface = NetworkInterface.GetAllNetworkInterfaces()
            .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .ToList()
            .FirstOrDefault();

            if (networkInterface == null)
            {
                return null;
            }

            var ipv4Address = networkInterface.GetIPProperties().UnicastAddresses
                .FirstOrDefault(ip => ip.Address.AddressFamily == AddressFamily.InterNetwork);

            return ipv4Address?.Address;
        }
        /// <summary>
        /// Shared by scanDevices, sendToDevice and sendUploadStart. Each of them assigns a new
        /// socket before use, so the field holds whichever socket the last caller made: UDP for
        /// scans and sends, TCP for uploads.
        /// </summary>
        private static Socket socketSnd;
        /// <summary>
        /// Shared target endpoint. ReceiveFrom overwrites it with each reply's sender, and
        /// sendUploadStart in mode 1 passes whatever value the last scan or send left here.
        /// </summary>
        private static EndPoint ipEndPoint;

        /// <summary>
        /// scanDevices is async void, so the click handler returns at its first await and
        /// exceptions are not passed back to this caller.
        /// </summary>
        private void ScanButton(object sender, RoutedEventArgs e)
        {
            scanDevices();
        }
        /// <summary>
        /// Sends one query block, then collects replies for two seconds, parsing each one into
        /// devicesList. After that it updates the status text, hides the spinner and binds the
        /// sorted list to the grid.
        /// </summary>
        private async void scanDevices()
        {
            // Created in every mode but used only when searchType is 1.
            Socket socketSndtcp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            devicesList = new List<Device>();
            deviceCntInt = 0;
            bool connected = false;
            
            // Broadcast modes use a UDP socket bound to the chosen adapter and aimed at the
            // broadcast address on port 50001.
            if (searchSettings.searchType == 0 || searchSettings.searchType == 2)
            {
                socketSnd = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Non-blocking, so the receive loop checks Available instead of waiting in
                // ReceiveFrom.
                socketSnd.Blocking = false;
                socketSnd.EnableBroadcast = true;
                // The bool overload passes 1 for true, so datagrams carry a time-to-live of 1 and
                // stay on the local segment.
                socketSnd.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                // Port 0 lets the OS choose the local port. Binding to the adapter's address
                // chooses the outgoing interface.
                socketSnd.Bind(new IPEndPoint(searchSettings.nwAdapter, 0));

                socketSnd.ReceiveTimeout = 1000;
                ipEndPoint = new IPEndPoint(IPAddress.Broadcast, 50001);
            }
            else
            {
                try
                {
                    // The spinner is shown before the connect, which may take up to 4000 ms.
                    Dispatcher.Invoke(DispatcherPriority.Render, () =>
                    {
                        loadingSpinner.Visibility = Visibility.Visible;
                    });

                    // A host or port that fails to parse falls into the empty catch below.
                    // connected then stays false and the connection-error dialog appears.
                    ipEndPoint = new IPEndPoint(IPAddress.Parse(searchSettings.searchHost), int.Parse(searchSettings.searchPort));

                    if (!socketSndtcp.Connected)
                    {
                        // In TCP mode, only this result decides whether the query is sent.
                        connected = await TcpClientWithTimeout.ConnectAsync(socketSndtcp, (IPEndPoint)ipEndPoint, 4000);
                    }
                    await Task.Delay(200);
                }
                catch
                {

                }
            }

            // Broadcast modes always go on to send. TCP mode goes on only if the connect reported
            // success.
            if (searchSettings.searchType == 0 || searchSettings.searchType == 2 || (searchSettings.searchType == 1 && connected))
            {
                // Every command block starts with MA and six placeholder characters, then PW plus
                // the search code. The placeholders sit at byte offsets 2 to 7 and are overwritten
                // with the target address before sending.
                String sendString = "MA000000\r\n" + "PW";
                sendString += searchSettings.searchCode + "\r\n";
                // One bare two-letter line per field. The reply lines come back with the same
                // keys, and parseUdpData matches on them.
                sendString += "MC\r\nVR\r\nMN\r\nUN\r\nST\r\nIM\r\nOP\r\nCP\r\nDG\r\nRI\r\nLI\r\nSM\r\nGW\r\nDS\r\nDH\r\nLP\r\nRP\r\nRH\r\nBR\r\nDB\r\nPR\r\nSB\r\nFL\r\nIT\r\nPT\r\nPS\r\nPD\r\nTE\r\nSS\r\nNP\r\nSP\r\nNM\r\nDA\r\n";

                // ASCII gives exactly one byte per character, which the fixed offsets 2 to 7
                // depend on.
                byte[] sendBytes = Encoding.ASCII.GetBytes(sendString);
                //Set MAC address to broadcast
                for (int i = 0; i < 6; i++)
                {
                    // The raw byte value is written, not its hex spelling. sendToDevice uses the
                    // same offsets for a real address parsed from hex.
                    sendBytes[2 + i] = 0xff;
                }
                try
                {
                    if (searchSettings.searchType == 0 || searchSettings.searchType == 2)
                    {
                        socketSnd.SendTo(sendBytes, sendBytes.Length, SocketFlags.None, ipEndPoint);
                    }
                    else
                    {
                        // connected was true to reach this branch, so the loop normally falls
                        // through. The 500 ms delay after it still runs before the send.
                        while (!socketSndtcp.Connected)
                        {
                            await Task.Delay(500);
                        }

                        await Task.Delay(500);

                        await socketSndtcp.SendAsync(sendBytes, SocketFlags.None);
                    }
                }
                catch
                {
                    // A send failure shows the error but does not return, so the two-second
                    // receive loop below still runs.
                    MessageBox.Show("Gegenstelle sendet keine Antwort. (Möglicherweiße blockiert WMIPComm die Verbindung)", "Verbindungsfehler");
                    loadingSpinner.Visibility = Visibility.Hidden;
                }

                // The fixed two-second window starts after the send. Replies arriving later are
                // not read.
                Stopwatch sw = new Stopwatch();
                sw.Start();
                while (sw.Elapsed < TimeSpan.FromSeconds(2))
                {
                    // Called on the UI thread, so the spinner is shown again on every pass of the
                    // loop.
                    Dispatcher.Invoke(DispatcherPriority.Render, () =>
                    {
                        loadingSpinner.Visibility = Visibility.Visible;
                    });
                    try
                    {
                        if (searchSettings.searchType == 0 || searchSettings.searchType == 2)
                        {
                            // Checking Available avoids a would-block exception on the
                            // non-blocking socket. Each ReceiveFrom takes one datagram, so one
                            // reply is one datagram read into 1024 bytes.
                            if (socketSnd.Available > 0)
                            {
                                byte[] recvBytes = new byte[1024];

                                // ReceiveFrom overwrites the shared ipEndPoint with the address of
                                // the reply's sender.
                                int bytes = socketSnd.ReceiveFrom(recvBytes, 0, recvBytes.Length, 0, ref ipEndPoint);

                                // Splitting on CRLF with None leaves an empty last element after
                                // the final CRLF. parseUdpData skips it by stopping one element
                                // early.
                                String[] parameters = Encoding.ASCII.GetString(recvBytes, 0, bytes).Split(new string[] { "\r\n" }, StringSplitOptions.None);

                                deviceCntInt += 1;

                                parseUdpData(parameters);
                            }                            
                        }
                        else
                        {
                            if (socketSndtcp.Connected)
                            {
                                byte[] recvBytes = new byte[1024];
                                int bytes;
                                try
                                {
                                    // One read of up to 1024 bytes, parsed as one reply.
                                    bytes = await socketSndtcp.ReceiveAsync(recvBytes, SocketFlags.None);
                                    if (bytes > 0)
                                    {
                                        String[] parameters = Encoding.ASCII.GetString(recvBytes, 0, bytes).Split(new string[] { "\r\n" }, StringSplitOptions.None);
                                        deviceCntInt += 1;

                                        parseUdpData(parameters);
                                    }
                                    else
                                    {
                                        // A zero-byte read means the peer closed the connection.
                                        // The status and spinner are updated here and again after
                                        // the loop.
                                        deviceCntText.DataContext = deviceCntInt.ToString() + " Geräte gefunden.";
                                        loadingSpinner.Visibility = Visibility.Hidden;
                                    }
                                }
                                catch
                                {
                                    // A receive failure shows the unreachable dialog. The loop
                                    // keeps running until the window ends or the outer catch
                                    // breaks it.
                                    MessageBox.Show("Verbindung konnte innerhalb des Zeitlimits nicht hergestellt werden. Gegenstelle nicht erreichbar.", "Verbindungsfehler");
                                    loadingSpinner.Visibility = Visibility.Hidden;
                                }
                            }
                            else
                            {
                                deviceCntText.DataContext = deviceCntInt.ToString() + " Geräte gefunden.";
                                loadingSpinner.Visibility = Visibility.Hidden;
                            }
                            // Shutting down both directions after the first pass means only the
                            // data from that first read reaches parseUdpData.
                            socketSndtcp.Shutdown(SocketShutdown.Both);
                        }
                    }
                    catch
                    {
                        // Any exception not caught above ends the wait early; in broadcast mode
                        // this includes a failure inside parseUdpData.
                        deviceCntText.DataContext = deviceCntInt.ToString() + " Geräte gefunden.";
                        loadingSpinner.Visibility = Visibility.Hidden;
                        break;
                    }
                }
            }
            else
            {
                // Reached only in TCP mode, when the connect failed, timed out or could not parse
                // the endpoint.
                MessageBox.Show("Verbindung konnte innerhalb des Zeitlimits nicht hergestellt werden. Gegenstelle nicht erreichbar.", "Verbindungsfehler");
            }
            deviceCntText.DataContext = deviceCntInt.ToString() + " Geräte gefunden.";
            loadingSpinner.Visibility = Visibility.Hidden;

            // OrderBy is lazy: it is evaluated when the grid enumerates it, and the sort is by
            // name only.
            var result = devicesList.OrderBy(x => x.name);
            
            devices.ItemsSource = result;
        }
        /// <summary>
        /// Sends a prepared command block addressed to one device. If a reply comes back, it starts
        /// a fresh scan so the grid shows the new values.
        /// </summary>
        private async void sendToDevice(String sendString)
        {
            Socket socketSndtcp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            if (searchSettings.searchType == 0 || searchSettings.searchType == 2)
            {
                // Same broadcast socket setup as in scanDevices. The datagram reaches every device
                // on the segment but carries one device's address.
                socketSnd = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socketSnd.Blocking = false;
                socketSnd.EnableBroadcast = true;
                socketSnd.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                socketSnd.Bind(new IPEndPoint(searchSettings.nwAdapter, 0));

                socketSnd.ReceiveTimeout = 1000;
                ipEndPoint = new IPEndPoint(IPAddress.Broadcast, 50001);
            }
            else
            {
                try
                {
                    // Parse errors on host or port text go to the catch, which shows the dialog
                    // and abandons the send.
                    ipEndPoint = new IPEndPoint(IPAddress.Parse(searchSettings.searchHost), int.Parse(searchSettings.searchPort));

                    if (!socketSndtcp.Connected)
                    {
                        // Unlike scanDevices, this connect has no explicit timeout.
                        await socketSndtcp.ConnectAsync(ipEndPoint);
                    }
                }
                catch
                {
                    MessageBox.Show("Verbindung konnte innerhalb des Zeitlimits nicht hergestellt werden. Gegenstelle nicht erreichbar.", "Verbindungsfehler");
                    return;
                }
            }
            try
            {
                string[] mac;
                // In mode 2, the target address comes from searchHost, which must then hold a
                // colon-separated MAC. Otherwise it comes from the selected device's MC value.
                if(searchSettings.searchType == 2)
                {
                    mac = searchSettings.searchHost.Split(":");
                }
                else
                {
                    mac = editDevice.macAdresse.Split(":");
                }

                byte[] sendBytes = Encoding.ASCII.GetBytes(sendString);
                for (int i = 0; i < 6; i++)
                {
                    // Each part is parsed as hex into one raw byte; for example, part 3F gives
                    // 0x3F, written at offset 2 + i. Fewer than six parts or non-hex text throws
                    // and leads to the refresh-error dialog.
                    sendBytes[2 + i] = Convert.ToByte(mac[i], 16);
                }

                if(searchSettings.searchType == 0 || searchSettings.searchType == 2)
                {
                    // The datagram is broadcast. On a non-blocking socket, SendTo does not wait
                    // for a reply.
                    socketSnd.SendTo(sendBytes, sendBytes.Length, SocketFlags.None, ipEndPoint);

                    try
                    {
                        // The device gets 200 ms to answer before a single non-blocking
                        // ReceiveFrom. If no datagram has arrived, that call throws into the inner
                        // catch, which only writes to the console, and no rescan happens.
                        await Task.Delay(200);
                        byte[] recvBytes = new byte[1024];

                        int bytes = socketSnd.ReceiveFrom(recvBytes, 0, recvBytes.Length, 0, ref ipEndPoint);

                        String[] parameters = Encoding.ASCII.GetString(recvBytes, 0, bytes).Split(new string[] { "\r\n" }, StringSplitOptions.None);

                        // A reply with any content triggers a full rescan, which replaces
                        // socketSnd, devicesList and the shared endpoint.
                        scanDevices();
                    }
                    catch{
                        Console.WriteLine("Connection to cloned endpoint failed");
                    }
                }
                else
                {
                    // ConnectAsync finished above, so this normally falls straight through before
                    // the extra 500 ms delay.
                    while (!socketSndtcp.Connected)
                    {
                        await Task.Delay(500);
                    }

                    await Task.Delay(500);

                    await socketSndtcp.SendAsync(sendBytes, SocketFlags.None);

                    byte[] recvBytes = new byte[1024];

                    // Only the length of the first received chunk is checked. Its content is not
                    // used.
                    int bytes = await socketSndtcp.ReceiveAsync(recvBytes, SocketFlags.None);
                    if (bytes > 0)
                    {
                        String[] parameters = Encoding.ASCII.GetString(recvBytes, 0, bytes).Split(new string[] { "\r\n" }, StringSplitOptions.None);

                        scanDevices();
                    }
                    // The connection is closed in both directions whether or not data arrived.
                    socketSndtcp.Shutdown(SocketShutdown.Both);
                    
                    // Fields of the new Device are null or zero until the next double-click, so
                    // later actions that read editDevice see those values.
                    editDevice = new Device();
                }
            }
            catch
            {
                // Catches address parsing, send and receive failures, and a null editDevice.
                MessageBox.Show("Bitte Module neu scannen.", "Refreshfehler");
            }
        }
        /// <summary>
        /// Firmware path for the special model. It sends the FW block, reads the device's reply to
        /// learn a TCP endpoint from its third line, closes that exchange, then opens a new TCP
        /// connection to that endpoint and streams the file in 1024-byte chunks.
        /// </summary>
        private async void sendESP32Upload(String sendString, byte[] uploadFile)
        {
            string tcp_host;
            int tcp_port;

            if (searchSettings.searchType == 0 || searchSettings.searchType == 2)
            {
                Socket socketSndudp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socketSndudp.EnableBroadcast = true;
                socketSndudp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                socketSndudp.Bind(new IPEndPoint(searchSettings.nwAdapter, 0));
                // A blocking socket is used here, unlike in scanDevices, so ReceiveFrom waits up
                // to 4000 ms before throwing SocketException.
                socketSndudp.ReceiveTimeout = 4000;

                // editDevice must be set. Its MAC is used in both broadcast modes, including mode
                // 2.
                string[] mac_udp = editDevice.macAdresse.Split(":");

                EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Broadcast, 50001);

                byte[] sendBytes = Encoding.ASCII.GetBytes(sendString);
                for (int i = 0; i < 6; i++)
                {
                    sendBytes[2 + i] = Convert.ToByte(mac_udp[i], 16);
                }
                socketSndudp.SendTo(sendBytes, sendBytes.Length, SocketFlags.None, remoteEndPoint);

                byte[] recvBytes = new byte[1024];

                int bytes;
                try
                {
                    bytes = socketSndudp.ReceiveFrom(recvBytes, 0, recvBytes.Length, 0, ref remoteEndPoint);
                }
                catch (SocketException)
                {
                    MessageBox.Show("Gegenstelle sendet keine Antwort. (Möglicherweiße blockiert WMIPComm die Verbindung)", "Verbindungsfehler");
                    uploadText.Visibility = Visibility.Hidden;
                    uploadProgressbar.Visibility = Visibility.Hidden;
                    return;
                }

                String[] parameters = Encoding.ASCII.GetString(recvBytes, 0, bytes).Split(new string[] { "\r\n" }, StringSplitOptions.None);

                // parameters[2] must exist and hold a two-character key followed by host, colon
                // and port. Remove(0, 2) drops the key, and the text before the colon becomes the
                // host.
                tcp_host = parameters[2].Remove(0, 2).Split(":")[0];
                // Splitting the whole line on the colon gives the port as the second part. The key
                // stays attached only to the first part, which is not used for the port.
                tcp_port = int.Parse(parameters[2].Split(":")[1]);
            }
            else
            {
                Socket socketSndtcp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                // TCP mode has no timeout or catch around this connect or the exchange below.
                EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Parse(searchSettings.searchHost), int.Parse(searchSettings.searchPort));

                if (!socketSndtcp.Connected)
                {
                    await socketSndtcp.ConnectAsync(remoteEndPoint);
                }

                string[] mac = editDevice.macAdresse.Split(":");

                byte[] sendBytes = Encoding.ASCII.GetBytes(sendString);
                for (int i = 0; i < 6; i++)
                {
                    sendBytes[2 + i] = Convert.ToByte(mac[i], 16);
                }
                // ConnectAsync has already finished, so this normally falls through.
                while (!socketSndtcp.Connected)
                {
                    await Task.Delay(500);
                }

                await Task.Delay(500);

                await socketSndtcp.SendAsync(sendBytes, SocketFlags.None);

                byte[] recvBytes = new byte[1024];

                int bytes = await socketSndtcp.ReceiveAsync(recvBytes, SocketFlags.None);

                String[] parameters = Encoding.ASCII.GetString(recvBytes, 0, bytes).Split(new string[] { "\r\n" }, StringSplitOptions.None);

                tcp_host = parameters[2].Remove(0, 2).Split(":")[0];
                tcp_port = int.Parse(parameters[2].Split(":")[1]);

                // This control connection is closed before the separate data connection opens.
                socketSndtcp.Shutdown(SocketShutdown.Both);
            }

            Socket socketSndtcpNew = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            EndPoint remoteEndPointNew = new IPEndPoint(IPAddress.Parse(tcp_host), tcp_port);
            // Connect blocks the UI thread until it succeeds or throws.
            socketSndtcpNew.Connect(remoteEndPointNew);

            if (socketSndtcpNew == null)
            {
                Console.WriteLine("Connection to cloned endpoint failed");
            }

            // count holds the bytes still to send and StartSegment the chunk index, so chunk k
            // starts at k × 1024. For a 2500-byte file, chunks of 1024 bytes go out at offsets 0
            // and 1024, then 452 bytes at offset 2048, after which count is 0.
            byte[] sendbuffer = new byte[1024];
            int count = uploadFile.Length;
            int StartSegment = 0;
            int Timeout = 10;

            uploadProgressbar.Maximum = count;
            uploadProgressbar.Value = 0;
            // Stops when everything is sent or the socket is no longer connected. A count above
            // zero afterwards is what reports the update as failed.
            while (count > 0 && socketSndtcpNew.Connected)
            {
                try
                {
                    if (count >= 1024)
                    {
                        Array.Copy(uploadFile, StartSegment * 1024, sendbuffer, 0, 1024);
                        // The value returned by Send is not checked; the full 1024 bytes are
                        // assumed sent.
                        socketSndtcpNew.Send(sendbuffer, 1024, SocketFlags.None);
                        count -= 1024;
                    }
                    else
                    {
                        Array.Copy(uploadFile, StartSegment * 1024, sendbuffer, 0, count);
                        socketSndtcpNew.Send(sendbuffer, count, SocketFlags.None);
                        count -= count;
                    }
                }
                catch
                {
                    // After a send error, the socket is closed and the bar is filled before the
                    // result dialog.
                    socketSndtcpNew.Close();
                    uploadProgressbar.Dispatcher.Invoke(() =>
                    {
                        uploadProgressbar.Value = uploadProgressbar.Maximum;
                    }, System.Windows.Threading.DispatcherPriority.Render);
                }
                uploadProgressbar.Dispatcher.Invoke(() =>
                {
                    // The bar advances by 1024 on every pass, even for the last, shorter chunk.
                    // Maximum is the file length, and WPF clamps Value to Maximum.
                    uploadProgressbar.Value += 1024;
                }, System.Windows.Threading.DispatcherPriority.Render);

                // A 10 ms pause between chunks paces the transfer and blocks the UI thread for
                // that time.
                System.Threading.Thread.Sleep( Timeout );
                StartSegment++;
            }
            System.Threading.Thread.Sleep(Timeout);
            uploadProgressbar.Value = uploadProgressbar.Maximum;

            // The message depends only on whether count reached zero. The socket is closed and the
            // upload controls are hidden after the user confirms.
            if (MessageBox.Show(count > 0 ? "Update fehlgeschlagen!" : "Update erfolgreich!", "Update", MessageBoxButton.OK) == MessageBoxResult.OK)
            {
                socketSndtcpNew.Close();
                uploadText.Visibility = Visibility.Hidden;
                uploadProgressbar.Visibility = Visibility.Hidden;
            }
        }
        /// <summary>
        /// Returns the position, in the list of up interfaces, of the first interface that owns
        /// ipAddress, or 0 when none matches or ipAddress is null. The index is valid for the combo
        /// box only because LoadNetworkInterfaces builds its list with the same filter.
        /// </summary>
        int SetIndexByIPAddress(System.Net.IPAddress ipAddress)
        {
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
                                .Where(ni => ni.OperationalStatus == OperationalStatus.Up)
                                .ToList();

            for (int i = 0; i < networkInterfaces.Count; i++)
            {
                var ipProperties = networkInterfaces[i].GetIPProperties();
                var matchingIP = ipProperties.UnicastAddresses.FirstOrDefault(ip => ip.Address.Equals(ipAddress));
                if (matchingIP != null)
                {
                    return i;
                }
            }

            return 0;
        }
        /// <summary>
        /// Binds every up interface, including loopback unlike GetDefaultNetworkInterface, and
        /// shows its Name. It then preselects the interface that owns nwAdapter, or the first one
        /// if none does.
        /// </summary>
        private void LoadNetworkInterfaces(System.Net.IPAddress nwAdapter)
        {
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
                                .Where(ni => ni.OperationalStatus == OperationalStatus.Up)
                                .ToList();

            NetworkInterfaceComboBox.ItemsSource = networkInterfaces;
            NetworkInterfaceComboBox.DisplayMemberPath = "Name"; // Display the interface name

            NetworkInterfaceComboBox.SelectedIndex = SetIndexByIPAddress(nwAdapter);
        }

        /// <summary>
        /// Takes the first IPv4 unicast address of the chosen interface as the bind address for
        /// later UDP sockets. An interface without one keeps the previous address and only shows a
        /// message.
        /// </summary>
        private void OnCmbNiChange(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            NetworkInterface selectedNetworkInterface = comboBox.SelectedItem as NetworkInterface;

            var ipAddress = selectedNetworkInterface.GetIPProperties().UnicastAddresses
                                .FirstOrDefault(ip => ip.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;

            if (ipAddress == null)
            {
                MessageBox.Show("No IPv4 address found for the selected network interface.");
                return;
            }

            searchSettings.nwAdapter = ipAddress; // Set the selected IP address
        }
        /// <summary>
        /// Firmware path for models other than the special one, run synchronously on the UI thread.
        /// In broadcast modes, the FW block goes out by UDP and the reply names the TCP endpoint.
        /// In mode 1, the configured host and port are used directly, and the FW block goes over
        /// the same TCP connection just before the file.
        /// </summary>
        private void sendUploadStart(String sendString, byte[] uploadFile)
        {
            string tcp_host;
            int tcp_port;
            if (searchSettings.searchType == 0 || searchSettings.searchType == 2)
            {
                Socket socketSndudp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socketSndudp.EnableBroadcast = true;
                socketSndudp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                socketSndudp.Bind(new IPEndPoint(searchSettings.nwAdapter, 0));
                // A blocking socket is used, so the receive below waits up to 4000 ms before
                // throwing SocketException.
                socketSndudp.ReceiveTimeout = 4000;

                string[] mac = editDevice.macAdresse.Split(":");

                EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Broadcast, 50001);

                byte[] sendBytes = Encoding.ASCII.GetBytes(sendString);
                for (int i = 0; i < 6; i++)
                {
                    sendBytes[2 + i] = Convert.ToByte(mac[i], 16);
                }
                socketSndudp.SendTo(sendBytes, sendBytes.Length, SocketFlags.None, remoteEndPoint);

                byte[] recvBytes = new byte[1024];

                int bytes;
                try
                {
                    bytes = socketSndudp.ReceiveFrom(recvBytes, 0, recvBytes.Length, 0, ref remoteEndPoint);
                }
                catch (SocketException)
                {
                    MessageBox.Show("Gegenstelle sendet keine Antwort. (Möglicherweiße blockiert WMIPComm die Verbindung)", "Verbindungsfehler");
                    uploadText.Visibility = Visibility.Hidden;
                    uploadProgressbar.Visibility = Visibility.Hidden;
                    return;
                }

                // The reply must have at least three lines. The third carries the endpoint in the
                // same key-host-colon-port form as in the other upload routine.
                String[] parameters = Encoding.ASCII.GetString(recvBytes, 0, bytes).Split(new string[] { "\r\n" }, StringSplitOptions.None);

                // socketSnd is replaced by a TCP socket. Later broadcast operations build their
                // own UDP socket before using it.
                socketSnd = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                tcp_host = parameters[2].Remove(0, 2).Split(":")[0];
                tcp_port = int.Parse(parameters[2].Split(":")[1]);
            }
            else
            {
                socketSnd = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                // Mode 1 connects straight to the configured host and port without asking the
                // device for an endpoint.
                tcp_host = searchSettings.searchHost;
                tcp_port = int.Parse(searchSettings.searchPort);
            }

            EndPoint remoteEndPointNew = new IPEndPoint(IPAddress.Parse(tcp_host), tcp_port);
            // The socket was just created, so this connect always runs here.
            if (!socketSnd.Connected)
            {
                socketSnd.Connect(remoteEndPointNew);
            }
            // Only mode 1 sends the FW block over the upload connection itself. Broadcast modes
            // already sent it by UDP.
            if(searchSettings.searchType == 1)
            {
                string[] mac = editDevice.macAdresse.Split(":");

                byte[] sendBytes = Encoding.ASCII.GetBytes(sendString);
                for (int i = 0; i < 6; i++)
                {
                    sendBytes[2 + i] = Convert.ToByte(mac[i],16);
                }
                socketSnd.SendTo(sendBytes, sendBytes.Length, SocketFlags.None, ipEndPoint);
            }

            if (socketSnd == null)
            {
                Console.WriteLine("Connection to cloned endpoint failed");
            }

            byte[] sendbuffer = new byte[1024];

            int count = uploadFile.Length;

            int StartSegment = 0;

            int Timeout = 10;

            uploadProgressbar.Maximum = count;
            uploadProgressbar.Value = 0;
            // Same chunking as the other upload routine: chunk k starts at k × 1024, and the last
            // chunk carries the remainder.
            while (count > 0 && socketSnd.Connected)
            {
                try
                {
                    if (count >= 1024)
                    {
                        Array.Copy(uploadFile, StartSegment * 1024, sendbuffer, 0, 1024);
                        socketSnd.Send(sendbuffer,1024, SocketFlags.None);
                        count -= 1024;
                    }
                    else
                    {
                        Array.Copy(uploadFile, StartSegment * 1024, sendbuffer, 0, count);
                        socketSnd.Send(sendbuffer, count, SocketFlags.None);
                        count -= count;
                    }
                }
                catch
                {
                    // A send error closes the socket and fills the bar. Any bytes left in count
                    // mark the result as failed.
                    socketSnd.Close();
                    uploadProgressbar.Dispatcher.Invoke(() =>
                    {
                        uploadProgressbar.Value = uploadProgressbar.Maximum;
                    }, System.Windows.Threading.DispatcherPriority.Render);
                }
                uploadProgressbar.Dispatcher.Invoke(() =>
                {
                    uploadProgressbar.Value += 1024;
                }, System.Windows.Threading.DispatcherPriority.Render);

                System.Threading.Thread.Sleep(Timeout);
                StartSegment++;
            }

            // Closed before the result dialog, unlike the other upload routine, which closes after
            // it.
            socketSnd.Close();
            uploadProgressbar.Value = uploadProgressbar.Maximum;
            
            if (MessageBox.Show(count > 0 ? "Update fehlgeschlagen!" : "Update erfolgreich!", "Update", MessageBoxButton.OK) == MessageBoxResult.OK)
            {
                uploadText.Visibility = Visibility.Hidden;
                uploadProgressbar.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Builds a command block holding only the settings whose form value differs from
        /// editDevice, then appends the query lines so the reply carries the full new state. Combo
        /// boxes are compared by index; for example, a device that reported BR6 and a user who
        /// picks 115200 (index 12) produce the line BR12.
        /// </summary>
        private void EditButton(object sender, RoutedEventArgs e)
        {
            String sendString = "MA000000\r\n" + "PW";
            sendString += searchSettings.searchCode + "\r\n";
            // Reads either the text box or the password box, depending on which one the
            // show-characters checkbox makes current. An emptied password goes out as SP followed
            // by a space, which parseUdpData turns back into an empty string.
            if (cbShowSearchPassword.IsChecked == true)
            {
                if (editDevice.password != tbSearchPassword.Text)
                {
                    if (tbSearchPassword.Text == "")
                    {
                        sendString += "SP \r\n";
                    }
                    else
                    {
                        sendString += "SP" + tbSearchPassword.Text + "\r\n";
                    }
                }
            }
            else
            {
                if (editDevice.password != pbSearchPassword.Password)
                {
                    if (pbSearchPassword.Password == "")
                    {
                        sendString += "SP \r\n";
                    }
                    else
                    {
                        sendString += "SP" + pbSearchPassword.Password + "\r\n";
                    }
                }
            }

            // An unselected combo box has SelectedIndex -1, which differs from any stored index
            // and would be sent as such.
            if (editDevice.baudrate != cmbSeBaudrate.SelectedIndex)
                sendString += "BR" + cmbSeBaudrate.SelectedIndex.ToString() + "\r\n";
            if (editDevice.databit != cmbSeDatabit.SelectedIndex)
                sendString += "DB" + cmbSeDatabit.SelectedIndex.ToString() + "\r\n";
            if (editDevice.stopbit != cmbSeStopbit.SelectedIndex)
                sendString += "SB" + cmbSeStopbit.SelectedIndex.ToString() + "\r\n";
            if (editDevice.flowcontrol != cmbSeFlowcontrol.SelectedIndex)
                sendString += "FL" + cmbSeFlowcontrol.SelectedIndex.ToString() + "\r\n";
            if (editDevice.paritybit != cmbSeParitybit.SelectedIndex)
                sendString += "PR" + cmbSeParitybit.SelectedIndex.ToString() + "\r\n";
            // Text fields are compared as raw strings. A value the device reported as null always
            // counts as changed once the box holds text, even empty text.
            if (editDevice.serialTimer != tbSeTimer.Text)
                sendString += "PT" + tbSeTimer.Text + "\r\n";
            if (editDevice.serialSize != tbSeSize.Text)
                sendString += "PS" + tbSeSize.Text + "\r\n";
            if (editDevice.serialCharacter != tbSeCharacter.Text)
                sendString += "PD" + tbSeCharacter.Text + "\r\n";
            // Convert.ToInt16 on the boxed nullable gives 1 for checked and 0 for unchecked or
            // null.
            if (editDevice.debugMessage != cbSeDebug.IsChecked)
                sendString += "DG" + Convert.ToInt16(cbSeDebug.IsChecked).ToString() + "\r\n";
            if (editDevice.networkSetting != cmbNwType.SelectedIndex)
                sendString += "IM" + cmbNwType.SelectedIndex.ToString() + "\r\n";
            // IpAddress comes from the form's address control, and its text is compared with the
            // stored string as it is.
            if (editDevice.ipAdresse != tbNwIp.IpAddress)
                sendString += "LI" + tbNwIp.IpAddress + "\r\n";
            if (editDevice.port != tbNwPort.Text)
                sendString += "LP" + tbNwPort.Text + "\r\n";
            // The special model takes its subnet under SN, other models under SM. The reply is
            // still parsed from SM in both cases.
            if (editDevice.subnetz != tbNwSm.IpAddress)
            {
                if (editDevice.model == "CM12-NET")
                {
                    sendString += "SN" + tbNwSm.IpAddress + "\r\n";
                }
                else
                {
                    sendString += "SM" + tbNwSm.IpAddress + "\r\n";
                }
            }
            if (editDevice.gateway != tbNwGw.IpAddress)
                sendString += "GW" + tbNwGw.IpAddress + "\r\n";
            if (editDevice.dnsServer != tbNwDns.IpAddress)
                sendString += "DS" + tbNwDns.IpAddress + "\r\n";
            if (editDevice.reconnectTimer != tbNwReconTimer.Text)
                sendString += "RI" + tbNwReconTimer.Text + "\r\n";
            if (editDevice.operationMode != cmbNwOpMode.SelectedIndex)
                sendString += "OP" + cmbNwOpMode.SelectedIndex.ToString() + "\r\n";
            if (editDevice.remotePort != tbNwRemotePort.Text)
                sendString += "RP" + tbNwRemotePort.Text + "\r\n";
            if (editDevice.remoteHost != tbNwRemoteHost.Text)
                sendString += "RH" + tbNwRemoteHost.Text + "\r\n";
            if (editDevice.passwordEnable != cbNwConPassEn.IsChecked)
                sendString += "CP" + Convert.ToInt16(cbNwConPassEn.IsChecked).ToString() + "\r\n";

            if (cbShowPassword.IsChecked == true)
            {
                if (editDevice.tcpPassword != tbNwConPassword.Text)
                    sendString += "NP" + tbNwConPassword.Text + "\r\n";
            }
            else
            {
                if (editDevice.tcpPassword != pbNwConPassword.Password)
                    sendString += "NP" + pbNwConPassword.Password + "\r\n";
            }
            if (editDevice.offlineTimer != tbNwOfflineTimer.Text)
                sendString += "IT" + tbNwOfflineTimer.Text + "\r\n";
            if (editDevice.name != tbDevicename.Text)
                sendString += "DH" + tbDevicename.Text + "\r\n";
            // NM and DA are sent only for the special model, since only that model has the extra
            // tab holding them.
            if (editDevice.model == "CM12-NET")
            {
                if (editDevice.networkMode != cmbScmNetworkMode.SelectedIndex)
                    sendString += "NM" + cmbScmNetworkMode.SelectedIndex.ToString() + "\r\n";

                // DA is added only when the box holds a valid 16-bit number that differs from the
                // stored one. Non-numeric text sends nothing.
                if (Int16.TryParse(tbScmDeviceAddress.Text, out short deviceAddress) && editDevice.deviceAddress != deviceAddress)
                    sendString += "DA" + deviceAddress.ToString() + "\r\n";
            }
            // The two query blocks differ only by NM and DA. Both end with SV and RT after the
            // query lines.
            if (editDevice.model == "CM12-NET")
            {
                sendString += "MC\r\nVR\r\nMN\r\nUN\r\nST\r\nIM\r\nOP\r\nCP\r\nDG\r\nRI\r\nLI\r\nSM\r\nGW\r\nDS\r\nDH\r\nLP\r\nRP\r\nRH\r\nBR\r\nDB\r\nPR\r\nSB\r\nFL\r\nIT\r\nPT\r\nPS\r\nPD\r\nTE\r\nSS\r\nNP\r\nSP\r\nNM\r\nDA\r\nSV\r\nRT\r\n";
            }
            else
            {
                sendString += "MC\r\nVR\r\nMN\r\nUN\r\nST\r\nIM\r\nOP\r\nCP\r\nDG\r\nRI\r\nLI\r\nSM\r\nGW\r\nDS\r\nDH\r\nLP\r\nRP\r\nRH\r\nBR\r\nDB\r\nPR\r\nSB\r\nFL\r\nIT\r\nPT\r\nPS\r\nPD\r\nTE\r\nSS\r\nNP\r\nSP\r\nSV\r\nRT\r\n";
            }

            // sendToDevice is async void, so this returns before the device answers. The rescan
            // after the reply refreshes the grid.
            sendToDevice(sendString);
        }
        public bool IsIPAddressInRange(string ipAddressToCheck)
        {
            try
            {
                // Retrieve current host's IP address and subnet mask
                GetIpAndSubnetMask(out string currentIp, out string subnetMask);

                // Convert IP addresses to byte arrays for bitwise operation
                var ipToCheckBytes = IPAddress.Parse(ipAddressToCheck).GetAddressBytes();
                // If GetIpAndSubnetMask found nothing, its null outputs make Parse throw, and the
                // catch turns that into false.
                var currentIpBytes = IPAddress.Parse(currentIp).GetAddressBytes();
                var subnetMaskBytes = IPAddress.Parse(subnetMask).GetAddressBytes();

                // Calculate network address
                var networkAddress = new byte[4];
                for (int i = 0; i < 4; i++)
                {
                    // Masking the candidate address here; the host address is masked inline in the
                    // comparison loop below.
                    networkAddress[i] = (byte)(ipToCheckBytes[i] & subnetMaskBytes[i]);                    
                }

                // The loop assumes 4-byte IPv4 addresses. An IPv6 string parses to 16 bytes, and
                // only its first four are compared.
                for (int i = 0; i < 4; i++)
                {
                    if (networkAddress[i] != (currentIpBytes[i] & subnetMaskBytes[i]))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Log exception details if necessary
                Console.WriteLine("Exception while checking IP range: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Picks the first IPv4 unicast address of the first up, non-loopback interface, the same
        /// rule as GetDefaultNetworkInterface, not the adapter chosen in the combo box. Both
        /// outputs stay null if no such address exists.
        /// </summary>
        private void GetIpAndSubnetMask(out string ipAddress, out string subnetMask)
        {
            ipAddress = null;
            subnetMask = null;

            try
            {
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.OperationalStatus == OperationalStatus.Up && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        foreach (var addrInfo in networkInterface.GetIPProperties().UnicastAddresses)
                        {
                            if (addrInfo.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                ipAddress = addrInfo.Address.ToString();
                                subnetMask = addrInfo.IPv4Mask.ToString();
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Log exception details if necessary
                Console.WriteLine("Exception while getting IP and subnet mask: " + ex.Message);
            }
        }
        private void OpenWebPage(object sender, RoutedEventArgs e)
        {
            Console.WriteLine(editDevice);
            Process.Start(new ProcessStartInfo("http://" + editDevice.ipAdresse) { UseShellExecute = true});
        }
        /// <summary>
        /// Each line starts with a two-character key and the rest is its value. Keys with no case
        /// are kept only in deviceString. A line shorter than two characters, or a bad number for
        /// an Int16 key, throws to the caller, so no Device is added for that reply.
        /// </summary>
        private void parseUdpData(string[] parameters)
        {
            Device device = new Device();
            string output = "";

            for (int cnt = 0; cnt < parameters.Length-1; cnt++)
            {
                // The console echo hides the values of SP and NP lines and prints only their keys.
                Console.WriteLine(parameters[cnt].StartsWith("SP") || parameters[cnt].StartsWith("NP") ? parameters[cnt].Substring(0, 2) : parameters[cnt]);
                string op = parameters[cnt].Substring(0, 2);
                string val = parameters[cnt].Remove(0,2);

                // MC, MN and MA are left out of deviceString, so a saved config does not carry
                // these three values.
                if (op != "MC" && op != "MN" && op != "MA")
                {
                    output += op;
                    output += val;
                    output += "\r\n";
                }
                switch (op)
                {
                    case "MA":
                        device.macAdresseBinary = val;
                        break;
                    case "MC":
                        device.macAdresse = val;
                        break;
                    case "SP":
                        // A single space is how an empty password travels on the wire, so it is
                        // turned back into an empty string.
                        if(val != " "){
                            device.password = val;
                        }
                        else{
                            device.password = "";
                        }
                        break;
                    case "DH":
                        device.name = val;
                        break;
                    case "MN":
                        device.model = val;
                        break;
                    case "VR":
                        device.version = val;
                        break;
                    case "LI":
                        device.ipAdresse = val;
                        break;
                    case "DS":
                        device.dnsServer = val;
                        break;
                    case "RH":
                        device.remoteHost = val;
                        break;
                    case "RP":
                        device.remotePort = val;
                        break;
                    case "GW":
                        device.gateway = val;
                        break;
                    case "SM":
                        device.subnetz = val;
                        break;
                    case "IM":
                        // Int16.Parse throws on non-numeric text and stops the whole parse. NM and
                        // DA are wrapped instead, so a bad value there leaves 0.
                        device.networkSetting = Int16.Parse(val);
                        break;
                    case "LP":
                        device.port = val;
                        break;
                    case "OP":
                        device.operationMode = Int16.Parse(val);
                        break;
                    case "NM":
                        try
                        {
                            device.networkMode = Int16.Parse(val);
                        }
                        catch
                        {

                        }
                        break;
                    case "DA":
                        try
                        {
                            device.deviceAddress = Int16.Parse(val);
                        }
                        catch
                        {

                        }
                        break;
                    case "BR":
                        device.baudrate = Int16.Parse(val);
                        break;
                    case "DB":
                        device.databit = Int16.Parse(val);
                        break;
                    case "PR":
                        device.paritybit = Int16.Parse(val);
                        break;
                    case "SB":
                        device.stopbit = Int16.Parse(val);
                        break;
                    case "FL":
                        device.flowcontrol = Int16.Parse(val);
                        break;
                    case "PT":
                        device.serialTimer = val;
                        break;
                    case "PS":
                        device.serialSize = val;
                        break;
                    case "PD":
                        device.serialCharacter = val;
                        break;
                    case "DG":
                        if (val == "1")
                            device.debugMessage = true;
                        else
                            device.debugMessage = false;
                        break;
                    case "CP":
                        if (val == "1")
                            device.passwordEnable = true;
                        else
                            device.passwordEnable = false;
                        break;
                    case "NP":
                        if (val != " ")
                        {
                            device.tcpPassword = val;
                        }
                        else
                        {
                            device.tcpPassword = "";
                        }
                        break;
                    case "RI":
                        device.reconnectTimer = val;
                        break;
                    case "IT":
                        device.offlineTimer = val;
                        break;
                    default:
                        break;
                }
            }
            // Set only after every line is read, so a failed parse adds nothing at all.
            device.deviceString = output;
            // Depends on the host's first IPv4 address and mask at parse time. A null ipAdresse
            // gives false.
            device.pingAble = IsIPAddressInRange(device.ipAdresse);
            // Device does not override Equals, so Contains compares references and never finds a
            // freshly created Device. Every parsed reply therefore adds an entry, duplicates
            // included.
            if (!devicesList.Contains(device))
            {
                devicesList.Add(device);
            }
        }
        /// <summary>
        /// Copies the MAC to the clipboard, binds the combo-box lists for the device's model, then
        /// fills every form field from the device. The lists must be bound before the SelectedIndex
        /// assignments, because the stored values are indexes into whichever list is active.
        /// </summary>
        private void dataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (sender != null)
                {
                    DataGrid grid = sender as DataGrid;
                    if (grid != null && grid.SelectedItems != null && grid.SelectedItems.Count == 1)
                    {
                        editDevice = grid.SelectedItems[0] as Device;

                        Clipboard.SetDataObject(editDevice.macAdresse);

                        // The special model gets its own lists and the extra tab. The extended
                        // serial row is hidden for it.
                        if (editDevice.model == "CM12-NET")
                        {
                            cmbNwOpMode.ItemsSource = datamodListSCM;
                            cmbSeDatabit.ItemsSource = databitListSCM;
                            cmbSeParitybit.ItemsSource = parityListSCM;
                            cmbSeStopbit.ItemsSource = stopbitListSCM;
                            cmbSeFlowcontrol.ItemsSource = flowcontrolListSCM;
                            // The network-mode list is bound only for this model, but its
                            // selection is set for every model further down.
                            cmbScmNetworkMode.ItemsSource = nwModListSCM;                            

                            scmTab.Visibility = Visibility.Visible;
                            lbExtendedCom.Visibility = Visibility.Hidden;
                            rowExtendedCom.Visibility = Visibility.Hidden;
                        }
                        else
                        {
                            cmbNwOpMode.ItemsSource = datamodList;
                            cmbSeDatabit.ItemsSource = databitList;
                            cmbSeParitybit.ItemsSource = parityList;
                            cmbSeStopbit.ItemsSource = stopbitList;
                            cmbSeFlowcontrol.ItemsSource = flowcontrolList;

                            scmTab.Visibility = Visibility.Hidden;
                            lbExtendedCom.Visibility = Visibility.Visible;
                            rowExtendedCom.Visibility = Visibility.Visible;
                        }

                        tbShowDeviceName.Text = editDevice.name;

                        // These buttons appear only once a device is selected, which is what lets
                        // their handlers rely on editDevice.
                        btnUploadFirmware.Visibility = Visibility.Visible;
                        btnRebootDevice.Visibility = Visibility.Visible;
                        btnEditDevice.Visibility = Visibility.Visible;
                        saveConfigBtn.Visibility = Visibility.Visible;
                        loadConfigBtn.Visibility = Visibility.Visible;

                        tbDevicename.Text = editDevice.name;
                        tbModel.Text = editDevice.model;
                        tbVersion.Text = editDevice.version;
                        cmbNwType.SelectedIndex = editDevice.networkSetting;
                        tbNwIp.IpAddress = editDevice.ipAdresse;
                        tbNwPort.Text = editDevice.port;
                        tbNwSm.IpAddress = editDevice.subnetz;
                        tbNwGw.IpAddress = editDevice.gateway;
                        tbNwDns.IpAddress = editDevice.dnsServer;
                        cmbNwOpMode.SelectedIndex = editDevice.operationMode;
                        tbNwRemoteHost.Text = editDevice.remoteHost;
                        tbNwRemotePort.Text = editDevice.remotePort;
                        // Both password controls get the same value, so switching visibility later
                        // shows the same text.
                        tbNwConPassword.Text = editDevice.tcpPassword;
                        pbNwConPassword.Password = editDevice.tcpPassword;                        
                        cbNwConPassEn.IsChecked = editDevice.passwordEnable;
                        // Mirrors OnCbNwPassEnChanged, because setting IsChecked from code may not
                        // match the state the form last showed.
                        if (cbNwConPassEn.IsChecked == true)
                        {
                            tbNwConPassword.IsEnabled = true;
                            pbNwConPassword.IsEnabled = true;
                        }
                        else
                        {
                            tbNwConPassword.IsEnabled = false;
                            pbNwConPassword.IsEnabled = false;
                        }
                        tbNwReconTimer.Text = editDevice.reconnectTimer;
                        tbNwOfflineTimer.Text = editDevice.offlineTimer;

                        cmbSeBaudrate.SelectedIndex = editDevice.baudrate;
                        cmbSeDatabit.SelectedIndex = editDevice.databit;
                        cmbSeParitybit.SelectedIndex = editDevice.paritybit;
                        cmbSeStopbit.SelectedIndex = editDevice.stopbit;
                        cmbSeFlowcontrol.SelectedIndex = editDevice.flowcontrol;
                        tbSeTimer.Text = editDevice.serialTimer;
                        tbSeSize.Text = editDevice.serialSize;
                        tbSeCharacter.Text = editDevice.serialCharacter;
                        cbSeDebug.IsChecked = editDevice.debugMessage;

                        cmbScmNetworkMode.SelectedIndex = editDevice.networkMode;
                        // An int field, so a device that sent no DA line shows 0.
                        tbScmDeviceAddress.Text = Convert.ToString(editDevice.deviceAddress);

                        tbSearchPassword.Text = editDevice.password;
                        pbSearchPassword.Password = editDevice.password;
                    }
                }
            }
            catch (Exception ae)
            {
                // Any failure while filling the form is shown to the user. Fields set before the
                // failure keep their new values.
                MessageBox.Show("A handled exception just occurred: " + ae.Message, "Exception Sample", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Collapses every mode-dependent field, then shows again the ones the selected index
        /// needs. The meaning of each index depends on which list dataGrid_MouseDoubleClick bound,
        /// and editDevice must be non-null when this runs.
        /// </summary>
        private void OnCmbNwOpModeChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            cbNwConPassEn.Visibility = Visibility.Collapsed;
            lbNwConPassEn.Visibility = Visibility.Collapsed;
            lbNwConPassword.Visibility = Visibility.Collapsed;
            pbNwConPassword.Visibility = Visibility.Collapsed;
            tbNwConPassword.Visibility = Visibility.Collapsed;
            cbShowPassword.Visibility = Visibility.Collapsed;
            tbNwRemoteHost.Visibility = Visibility.Collapsed;
            lbNwRemoteHost.Visibility = Visibility.Collapsed;
            tbNwRemotePort.Visibility = Visibility.Collapsed;
            lbNwRemotePort.Visibility = Visibility.Collapsed;
            lbNwReconTimer.Visibility = Visibility.Collapsed;
            tbNwReconTimer.Visibility = Visibility.Collapsed;
            lbExtendedNetSettings.Visibility = Visibility.Collapsed;
            gridExtendedNetSettings.Visibility = Visibility.Collapsed;
            tbNwPort.Visibility = Visibility.Collapsed;
            lbNwPort.Visibility = Visibility.Collapsed;
            gridReconTimer.Visibility = Visibility.Collapsed;

            // Special model: index 0 shows the remote target and extended settings; 1 shows local
            // port, password fields and extended settings; 2 shows local port and timer; 3 shows
            // only the timer; 4 and 5 show only the local port.
            if (editDevice.model == "CM12-NET")
            {
                if (comboBox.SelectedIndex == 0)
                {
                    tbNwRemoteHost.Visibility = Visibility.Visible;
                    lbNwRemoteHost.Visibility = Visibility.Visible;
                    tbNwRemotePort.Visibility = Visibility.Visible;
                    lbNwRemotePort.Visibility = Visibility.Visible;
                    lbNwReconTimer.Visibility = Visibility.Visible;
                    tbNwReconTimer.Visibility = Visibility.Visible;
                    gridReconTimer.Visibility = Visibility.Visible;
                    lbExtendedNetSettings.Visibility = Visibility.Visible;
                    gridExtendedNetSettings.Visibility = Visibility.Visible;
                }
                else if (comboBox.SelectedIndex == 1)
                {
                    tbNwPort.Visibility = Visibility.Visible;
                    lbNwPort.Visibility = Visibility.Visible;
                    cbNwConPassEn.Visibility = Visibility.Visible;
                    lbNwConPassEn.Visibility = Visibility.Visible;
                    lbNwConPassword.Visibility = Visibility.Visible;
                    pbNwConPassword.Visibility = Visibility.Visible;
                    tbNwConPassword.Visibility = Visibility.Visible;
                    cbShowPassword.Visibility = Visibility.Visible;
                    lbExtendedNetSettings.Visibility = Visibility.Visible;
                    gridExtendedNetSettings.Visibility = Visibility.Visible;
                }
                else if (comboBox.SelectedIndex == 2)
                {
                    tbNwPort.Visibility = Visibility.Visible;
                    lbNwPort.Visibility = Visibility.Visible;
                    lbNwReconTimer.Visibility = Visibility.Visible;
                    tbNwReconTimer.Visibility = Visibility.Visible;
                    gridReconTimer.Visibility = Visibility.Visible;
                }
                else if (comboBox.SelectedIndex == 3)
                {
                    lbNwReconTimer.Visibility = Visibility.Visible;
                    tbNwReconTimer.Visibility = Visibility.Visible;
                    gridReconTimer.Visibility = Visibility.Visible;
                }
                else if (comboBox.SelectedIndex == 4 || comboBox.SelectedIndex == 5)
                {
                    tbNwPort.Visibility = Visibility.Visible;
                    lbNwPort.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // For other models the extended settings are always visible. Index 2 shows local
                // port and remote fields, but not gridReconTimer.
                lbExtendedNetSettings.Visibility = Visibility.Visible;
                gridExtendedNetSettings.Visibility = Visibility.Visible;
                // Indexes 0 and 3 share the same remote-target fields.
                if (comboBox.SelectedIndex == 0 || comboBox.SelectedIndex == 3)
                {
                    tbNwRemoteHost.Visibility = Visibility.Visible;
                    lbNwRemoteHost.Visibility = Visibility.Visible;
                    tbNwRemotePort.Visibility = Visibility.Visible;
                    lbNwRemotePort.Visibility = Visibility.Visible;
                    lbNwReconTimer.Visibility = Visibility.Visible;
                    tbNwReconTimer.Visibility = Visibility.Visible;
                    gridReconTimer.Visibility = Visibility.Visible;
                }
                else if (comboBox.SelectedIndex == 1)
                {
                    tbNwPort.Visibility = Visibility.Visible;
                    lbNwPort.Visibility = Visibility.Visible;
                    cbNwConPassEn.Visibility = Visibility.Visible;
                    lbNwConPassEn.Visibility = Visibility.Visible;
                    lbNwConPassword.Visibility = Visibility.Visible;
                    pbNwConPassword.Visibility = Visibility.Visible;
                    tbNwConPassword.Visibility = Visibility.Visible;
                    cbShowPassword.Visibility = Visibility.Visible;                    
                }
                else if (comboBox.SelectedIndex == 2)
                {
                    tbNwPort.Visibility = Visibility.Visible;
                    lbNwPort.Visibility = Visibility.Visible;
                    tbNwRemoteHost.Visibility = Visibility.Visible;
                    lbNwRemoteHost.Visibility = Visibility.Visible;
                    tbNwRemotePort.Visibility = Visibility.Visible;
                    lbNwRemotePort.Visibility = Visibility.Visible;
                    lbNwReconTimer.Visibility = Visibility.Visible;
                    tbNwReconTimer.Visibility = Visibility.Visible;
                }
            }
        }
        /// <summary>
        /// Keeps the enabled state in line with the checkbox, just as the selection handler does
        /// when it loads a device.
        /// </summary>
        private void OnCbNwPassEnChanged(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            if (checkBox.IsChecked == true)
            {
                tbNwConPassword.IsEnabled = true;
                pbNwConPassword.IsEnabled = true;
            }
            else
            {
                tbNwConPassword.IsEnabled = false;
                pbNwConPassword.IsEnabled = false;
            }
        }
        /// <summary>
        /// The value is copied across before visibility is swapped, so the control that becomes
        /// visible holds what was typed. EditButton reads whichever control this checkbox marks as
        /// current.
        /// </summary>
        private void ShowPasswordCharsCheckBox(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            if (checkBox.IsChecked == true)
            {
                tbNwConPassword.Text = pbNwConPassword.Password;
                pbNwConPassword.Visibility = Visibility.Collapsed;
                tbNwConPassword.Visibility = Visibility.Visible;
                tbNwConPassword.Focus();
            }
            else
            {
                pbNwConPassword.Password = tbNwConPassword.Text;
                tbNwConPassword.Visibility = Visibility.Collapsed;
                pbNwConPassword.Visibility = Visibility.Visible;
                pbNwConPassword.Focus();
            }
        }
        /// <summary>
        /// Same swap for the search password. EditButton and LoadConfig choose which control to
        /// read by this checkbox's state.
        /// </summary>
        private void ShowSearchPasswordCharsCheckBox(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            if (checkBox.IsChecked == true)
            {
                tbSearchPassword.Text = pbSearchPassword.Password;
                pbSearchPassword.Visibility = Visibility.Collapsed;
                tbSearchPassword.Visibility = Visibility.Visible;
                tbSearchPassword.Focus();
            }
            else
            {
                pbSearchPassword.Password = tbSearchPassword.Text;
                tbSearchPassword.Visibility = Visibility.Collapsed;
                pbSearchPassword.Visibility = Visibility.Visible;
                pbSearchPassword.Focus();
            }
        }
        /// <summary>
        /// Sends a block with no query lines after a yes confirmation. sendToDevice starts a rescan
        /// only if a reply arrives.
        /// </summary>
        private void RebootDevice(object sender, RoutedEventArgs e)
        {

            if (MessageBox.Show(editDevice.name + " neu starten?", "Reboot", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                String sendString = "MA000000\r\n" + "PW";
                sendString += searchSettings.searchCode + "\r\n";
                sendString += "RT\n\r";

                sendToDevice(sendString);
            }
        }
        /// <summary>
        /// Writes deviceString, the stored reply lines without MC, MN and MA. It is declared async
        /// but has no await, so it runs synchronously.
        /// </summary>
        private async void SaveConfig(object sender, RoutedEventArgs e)
        {
            if (editDevice != null)
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                // Set filter for file extension and default file extension 
                saveFileDialog.Filter = "Config File (*.cfg)|*.cfg";

                // Display SaveFileDialog by calling ShowDialog method 
                Nullable<bool> result = saveFileDialog.ShowDialog();

                if (result == true)
                {
                    System.IO.File.WriteAllText(saveFileDialog.FileName, editDevice.deviceString);
                }
            }
        }
        /// <summary>
        /// Puts the file text between the password line and the query block. The file must end with
        /// CRLF, or its last line runs into the first query key. editDevice must be set, because
        /// its name and model are read.
        /// </summary>
        private void LoadConfig(object sender, RoutedEventArgs e)
        {
            string deviceConfigString;
            // Configure open file dialog box 
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Config File (*.cfg)|*.cfg";

            // Show open file dialog box 
            Nullable<bool> result = dlg.ShowDialog();

            // Process open file dialog box results 
            if (result == true)
            {
                if (MessageBox.Show("Konfiguration von: " + editDevice.name + " überschreiben?", "Konfiguration überschreiben", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    deviceConfigString = System.IO.File.ReadAllText(dlg.FileName);
                    String sendString = "MA000000\r\n" + "PW";
                    sendString += searchSettings.searchCode + "\r\n";
                    if (cbShowSearchPassword.IsChecked == true)
                    {
                        if (editDevice.password != tbSearchPassword.Text)
                        {
                            if (tbSearchPassword.Text == "")
                                sendString += "SP \r\n";
                            else
                                sendString += "SP" + tbSearchPassword.Text + "\r\n";
                        }

                    }
                    else
                    {
                        if (editDevice.password != pbSearchPassword.Password)
                        {
                            if (pbSearchPassword.Password == "")
                                sendString += "SP \r\n";
                            else
                                sendString += "SP" + pbSearchPassword.Password + "\r\n";
                        }
                    }
                    // The file's lines are sent as given, with no check against the device's model
                    // or keys.
                    sendString += deviceConfigString;
                    if (editDevice.model == "CM12-NET")
                    {
                        sendString += "MC\r\nVR\r\nMN\r\nUN\r\nST\r\nIM\r\nOP\r\nCP\r\nDG\r\nRI\r\nLI\r\nSM\r\nGW\r\nDS\r\nDH\r\nLP\r\nRP\r\nRH\r\nBR\r\nDB\r\nPR\r\nSB\r\nFL\r\nIT\r\nPT\r\nPS\r\nPD\r\nTE\r\nSS\r\nNP\r\nSP\r\nNM\r\nDA\r\nSV\r\nRT\r\n";
                    }
                    else
                    {
                        sendString += "MC\r\nVR\r\nMN\r\nUN\r\nST\r\nIM\r\nOP\r\nCP\r\nDG\r\nRI\r\nLI\r\nSM\r\nGW\r\nDS\r\nDH\r\nLP\r\nRP\r\nRH\r\nBR\r\nDB\r\nPR\r\nSB\r\nFL\r\nIT\r\nPT\r\nPS\r\nPD\r\nTE\r\nSS\r\nNP\r\nSP\r\nSV\r\nRT\r\n";
                    }

                    sendToDevice(sendString);
                }
            }
        }
        /// <summary>
        /// Pings the device before offering the file dialog. Ping.Send blocks the UI thread until
        /// the reply or its timeout, and a failed ping stops here.
        /// </summary>
        private void UploadFirmware(object sender, RoutedEventArgs e)
        {
            Ping pingSender = new Ping();
            var senderReply = pingSender.Send(editDevice.ipAdresse);

            if (senderReply.Status != IPStatus.Success)
            {
                MessageBox.Show(this, "Die Verbindung: " + editDevice.name + " ist nicht erreichbar.\r\nPrüfen Sie ob sie sich im selben Netzwerk befinden!", "Firmware Update Fehler", MessageBoxButton.OKCancel);
                return;
            }

            if (editDevice.model != "CM12-NET")
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Filter = "Bin Files (*.bin)|*.bin";

                // Show open file dialog box 
                Nullable<bool> result = dlg.ShowDialog();

                // Process open file dialog box results 
                if (result == true)
                {
                    if (MessageBox.Show(editDevice.name + " updaten?", "Update", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        uploadText.Visibility = Visibility.Visible;
                        uploadProgressbar.Visibility = Visibility.Visible;
                        //Send firmware flash command
                        byte[] uploadFile = System.IO.File.ReadAllBytes(dlg.FileName);

                        // If the major version, the text before the first dot, is in this list,
                        // the file must be between 52225 and 65535 bytes, and FW announces 52224.
                        // Otherwise FW announces the full length, up to 52224. For example,
                        // version 5.2 with a 60000-byte file gives FW52224.
                        int[] FirmwareVersions = { 3, 4, 5, 7 };

                        int uploadCount = uploadFile.Length;
                        // An empty file sends nothing, and the upload controls stay visible.
                        if (uploadCount > 0)
                        {
                            if (Array.IndexOf(FirmwareVersions, int.Parse(editDevice.version.Split(new char[] { '.' })[0])) >= 0)
                            {
                                if (uploadCount < 65536 && uploadCount > 52224)
                                {
                                    uploadCount = 52224;
                                }
                                else
                                {
                                    MessageBox.Show("Firmware Dateifehler! Bitte die Datei prüfen.", "Fehler", MessageBoxButton.OKCancel);
                                    return;
                                }

                            }
                            else
                            {
                                if (uploadCount > 52224)
                                {
                                    MessageBox.Show("Firmware Dateifehler! Bitte die Datei prüfen.", "Fehler", MessageBoxButton.OKCancel);
                                    return;
                                }
                            }

                            String sendString = "MA000000\r\n" + "PW";
                            sendString += searchSettings.searchCode + "\r\n";
                            sendString += "FW" + uploadCount.ToString() + "\r\n";

                            // Runs on the UI thread until the whole file is sent or the connection
                            // fails.
                            sendUploadStart(sendString, uploadFile);
                        }
                    }
                }
            }
            else
            {
                // Special model: no size or version checks, and the full file length is announced.
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Filter = "Bin Files (*.bin)|*.bin";

                // Show open file dialog box 
                Nullable<bool> result = dlg.ShowDialog();

                // Process open file dialog box results 
                if (result == true)
                {
                    if (MessageBox.Show(editDevice.name + " ESP 32 updaten?", "Update", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        uploadText.Visibility = Visibility.Visible;
                        uploadProgressbar.Visibility = Visibility.Visible;
                        byte[] uploadFile = System.IO.File.ReadAllBytes(dlg.FileName);

                        int uploadCount = uploadFile.Length;
                        if (uploadCount > 0)
                        {
                            String sendString = "MA000000\r\n" + "PW";
                            sendString += searchSettings.searchCode + "\r\n";
                            sendString += "FW" + uploadCount.ToString() + "\r\n";

                            // async void, so this returns at the upload routine's first await
                            // while the transfer continues.
                            sendESP32Upload(sendString, uploadFile);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The dialog starts from the current settings. All five values are copied only when it
        /// returns true, so cancelling keeps the old ones.
        /// </summary>
        private void ChangeScanSettings(object sender, RoutedEventArgs e)
        {
            SettingsDialog dlg = new SettingsDialog(searchSettings.searchHost,searchSettings.searchPort, searchSettings.searchType,searchSettings.searchCode, searchSettings.nwAdapter);
            Nullable<bool> result = dlg.ShowDialog();

            if (result == true)
            {
                searchSettings.searchCode = dlg.settingsObject.searchCode;
                searchSettings.searchType = dlg.settingsObject.searchType;
                searchSettings.searchPort = dlg.settingsObject.searchPort;
                searchSettings.searchHost = dlg.settingsObject.searchHost;
                searchSettings.nwAdapter = dlg.settingsObject.nwAdapter;
            }
        }
        
        /// <summary>
        /// Index 0 of networkConfigList is static addressing, the only case in which the address
        /// fields can be edited.
        /// </summary>
        private void cmbNwType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            if (comboBox.SelectedIndex == 0)
            {
                tbNwIp.IsEnabled = true;
                tbNwGw.IsEnabled = true;
                tbNwDns.IsEnabled = true;
                tbNwSm.IsEnabled = true;
            }
            else
            {
                tbNwIp.IsEnabled = false;
                tbNwGw.IsEnabled = false;
                tbNwDns.IsEnabled = false;
                tbNwSm.IsEnabled = false;
            }
        }

        private void devices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
