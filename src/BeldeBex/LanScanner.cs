/*
 * Finds instruments on every active IPv4 interface by UDP broadcast and keeps their replies in a
 * list, one entry per MAC. StartScan runs ScanNetwork on a background thread. That thread clears
 * the list, binds a fresh UdpClient to each qualifying local address, sends the probes, and passes
 * each received datagram through WaitForResponse into devices. The list is guarded by lockObj, so
 * other threads can read it while a scan runs. NewDevice and Completed are raised on the scan
 * thread. StopScan sets stopEvent and waits for that thread to finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BeldeBex
{
    /// <summary>
    /// Scanner LAN asincrono per rilevare dispositivi Tibbo sulla rete.
    /// </summary>
    public class LanScanner
    {
        private Thread scanThread;
        /// <summary>
        /// Polled only between interfaces and between addresses, so setting it does not cut short
        /// the probe rounds already running on one address.
        /// </summary>
        private ManualResetEvent stopEvent;
        /// <summary>
        /// Guarded by lockObj. It holds at most one entry per MAC for the current scan.
        /// </summary>
        private readonly List<LanDeviceInfo> devices = new List<LanDeviceInfo>();
        private readonly object lockObj = new object();
        private bool scanning = false;
        /// <summary>
        /// Replaced for each local address by ConnectOnInterface and closed by Disconnect. The
        /// unbound client made in the constructor is closed before anything is sent on it.
        /// </summary>
        private UdpClient udpClient;

        public event NewDeviceEventHandler NewDevice;
        public event EventHandler Completed;

        public LanScanner()
        {
            udpClient = new UdpClient();
            stopEvent = new ManualResetEvent(false);
        }

        /// <summary>Restituisce una copia della lista dei dispositivi</summary>
        public List<LanDeviceInfo> GetDevices()
        {
            lock (lockObj)
            {
                // The list is copied under the lock so the caller can iterate while the scan
                // thread keeps adding. The entries themselves are shared, which is fine because
                // LanDeviceInfo has no setters.
                return new List<LanDeviceInfo>(devices);
            }
        }

        public int GetDevicesCount()
        {
            lock (lockObj)
            {
                return devices.Count;
            }
        }

        /// <summary>
        /// Ritorna il device all'indice i, oppure null se l'indice non è valido
        /// </summary>
        public LanDeviceInfo SelectDeviceAt(int index)
        {
            lock (lockObj)
            {
                if (index >= 0 && index < devices.Count)
                    return devices[index];
                return null;
            }
        }

        /// <summary>
        /// Compares MAC bytes through the static Equals and returns the first match. A null MAC
        /// argument matches nothing instead of throwing.
        /// </summary>
        public bool GetDeviceInfo(PhysicalAddress MAC, out LanDeviceInfo Info)
        {
            lock (lockObj)
            {
                foreach (LanDeviceInfo d in devices)
                {
                    if (Equals(d.MacAddress, MAC))
                    {
                        Info = d;
                        return true;
                    }
                }
                Info = null;
                return false;
            }
        }

        /// <summary>
        /// Scansione on-demand:
        /// - pulisce lista precedente
        /// - scansiona tutte le interfacce broadcast-capable
        /// - invia "Y" 4 volte e "X" 4 volte, aspetta risposte
        /// </summary>
        public void StartScan()
        {
            // A call made while a scan is running is ignored, so no second thread starts.
            if (scanning) return;

            scanning = true;
            // Cleared so that a stop request from an earlier scan does not end this one at once.
            stopEvent.Reset();

            scanThread = new Thread(ScanNetwork);
            // A background thread, so an unfinished scan does not keep the process alive at exit.
            scanThread.IsBackground = true;
            scanThread.Start();
        }

        public void StopScan()
        {
            if (!scanning) return;

            stopEvent.Set();

            if (scanThread != null && scanThread.IsAlive)
            {
                // This wait can last for one address's whole probe cycle, about 4.6 s when nothing
                // replies, because stopEvent is only checked between addresses.
                scanThread.Join();
            }

            scanning = false;
        }

        public bool IsScanning
        {
            get { return scanning; }
        }

        private void ScanNetwork()
        {
            // pulisci lista all'inizio della scansione
            lock (lockObj)
            {
                // Clearing on the scan thread means readers see an empty list as soon as a new
                // scan starts.
                devices.Clear();
            }

            try
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

                foreach (NetworkInterface ni in interfaces)
                {
                    if (stopEvent.WaitOne(0)) break;

                    UnicastIPAddressInformationCollection ips = ni.GetIPProperties().UnicastAddresses;
                    foreach (UnicastIPAddressInformation ip in ips)
                    {
                        if (stopEvent.WaitOne(0)) break;

                        if (IsBroadcastCapable(ni, ip))
                        {
                            // A failure on one address, such as a bind error, is swallowed so the
                            // scan moves on to the next address. The finally block still closes
                            // the socket.
                            try
                            {
                                ConnectOnInterface(ip.Address);
                                DiscoverDevices(ip);
                            }
                            catch
                            {
                            }
                            finally
                            {
                                Disconnect();
                            }
                        }
                    }
                }

            }
            finally
            {
                // Reset before Completed fires, so a handler sees IsScanning as false and may
                // start a new scan.
                scanning = false;
                Completed?.Invoke(this, EventArgs.Empty);
            }
        }

        private void ConnectOnInterface(IPAddress localIp)
        {
            udpClient?.Close();

            // Port 0 lets the OS pick a free local port, and replies come back to that port.
            udpClient = new UdpClient(new IPEndPoint(localIp, 0)); // <-- Bind SULLA LAN DESIDERATA
            // Broadcast must be enabled before sending to IPAddress.Broadcast. The 80 ms receive
            // timeout set below bounds each WaitForResponse. With 4 + 4 + 50 = 58 waits per
            // address, a silent address takes about 58 × 80 ms ≈ 4.6 s.
            udpClient.EnableBroadcast = true;

            // opzioni che possono stabilizzare il broadcast in Windows
            udpClient.Client.ReceiveTimeout = 80;
            udpClient.Client.SendTimeout = 200;
            udpClient.Client.ReceiveBufferSize = 256 * 1024;

            Debug.Print($"[CONNECT] Local endpoint: {udpClient.Client.LocalEndPoint}");
        }


        // ------------------ Helpers ------------------

        private static bool IsBroadcastCapable(NetworkInterface networkInterface, UnicastIPAddressInformation ipAddress)
        {
            // Accepts the address only if its interface is up, supports multicast, has IPv4
            // properties and is not loopback, and the address itself is IPv4. IPv6 addresses on a
            // qualifying interface are skipped one by one.
            if (networkInterface.OperationalStatus == OperationalStatus.Up &&
                networkInterface.SupportsMulticast &&
                networkInterface.GetIPProperties().GetIPv4Properties() != null)
            {
                int idx = networkInterface.GetIPProperties().GetIPv4Properties().Index;
                if (NetworkInterface.LoopbackInterfaceIndex != idx &&
                    ipAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    return true;
                }
            }
            return false;
        }

        // ------------------ Discovery logic ------------------
        private bool DiscoverDevices(UnicastIPAddressInformation ip)
        {
            Debug.Print(ip.Address.ToString());

            return OLD_DiscoverDevices(ip);
        }

        private bool OLD_DiscoverDevices(UnicastIPAddressInformation ip)
        {
            // send first message 4 times
            for (int i = 0; i < 4; i++)
            {
                SendMessage("Y", new IPEndPoint(IPAddress.Broadcast, 65535));
                WaitForResponse();
            }

            // send second message 4 times
            for (int i = 0; i < 4; i++)
            {
                SendMessage("X", new IPEndPoint(IPAddress.Broadcast, 65535));
                WaitForResponse();
            }

            // collect all responses
            for (int i = 0; i < 50; i++)
            {
                WaitForResponse();
            }

            return true;
        }


        /// <summary>
        /// Attende una risposta e popola 'devices'.
        /// Restituisce true se trova almeno 1 device valido.
        /// </summary>
        private bool WaitForResponse()
        {
            // Replies from any sender are accepted. The sender's address, not the payload, becomes
            // the device IP.
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            byte[] recv = Receive(ref remote);
            // An empty result means the receive timed out or failed. The caller simply moves on to
            // its next wait.
            if (recv.Length == 0)
                return false;

            Debug.Print($"[RX] From {remote.Address}:{remote.Port}");
            Debug.Print("Received: " + Encoding.ASCII.GetString(recv));

            // A reply is 'A' or 'B' followed by slash-separated fields: field 0 is the MAC as
            // dot-separated decimal octets, field 4 the owner and field 5 the device name. For
            // example, "B0.36.119.10.20.30/x/305/y/Lab/VP2/12/3" gives MAC 00-24-77-0A-14-1E,
            // firmware 305, owner "Lab", device "VP2", build 12, hardware 3 and IsTibbo false.
            if (recv[0] == 'A' || recv[0] == 'B')
            {
                string tail = Encoding.ASCII.GetString(recv, 1, recv.Length - 1);
                string[] parts = tail.Split('/');
                if (parts.Length < 6)
                    return false;

                // MAC
                string[] macOctets = parts[0].Split('.');
                // A non-numeric or out-of-range octet drops this reply; the scan goes on.
                byte[] macBytes = new byte[macOctets.Length];
                // Any number of octets is accepted. An empty field 0 fails here, because it splits
                // into one empty string.
                for (int i = 0; i < macOctets.Length; i++)
                    if (!byte.TryParse(macOctets[i], out macBytes[i])) return false;
                PhysicalAddress mac = new PhysicalAddress(macBytes);

                string ip = remote.Address.ToString();
                bool isTibbo = (recv[0] == 'A');

                string owner = parts[4];
                string devName = parts[5];
                // Firmware comes from field 2 only for 'B' replies; build and hardware are
                // optional fields 6 and 7. A field that is absent or not a number gives 0.
                int firmware = 0, build = 0, hardware = 0;
                if (recv[0] == 'B') int.TryParse(parts[2], out firmware);
                if (parts.Length > 6) int.TryParse(parts[6], out build);
                if (parts.Length > 7) int.TryParse(parts[7], out hardware);

                LanDeviceInfo dev = new LanDeviceInfo(mac, ip, isTibbo, owner, devName, firmware, build, hardware);

                // evita duplicati
                lock (lockObj)
                {
                    // Only the first reply for a MAC is stored. A later reply with a different IP
                    // or owner does not replace it.
                    bool existing = false;
                    foreach (LanDeviceInfo d in devices)
                    {
                        if (d.MacAddress.Equals(dev.MacAddress))
                        {
                            existing = true;
                            break;
                        }
                    }
                    if (!existing)
                        devices.Add(dev);
                }
                // Raised for every parsed reply, including repeats of a MAC already listed. It
                // runs outside the lock, so a handler can call GetDevices.
                NewDevice?.Invoke(this, dev);

                return true;
            }

            return false;
        }

        // ------------------ Send & Receive ------------------

        private bool SendMessage(string message, IPEndPoint destination)
        {
            Debug.Print("Sending: " + message);
            byte[] bytes = Encoding.ASCII.GetBytes(message);

            // Any send failure becomes false. OLD_DiscoverDevices ignores the result, so that
            // round just ends in a receive timeout.
            try
            {
                udpClient.Send(bytes, bytes.Length, destination);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        private byte[] Receive(ref IPEndPoint sender)
        {
            // Only a SocketException, which includes the receive timeout, turns into an empty
            // array. Other exceptions reach the catch in ScanNetwork and end work on that address.
            try { return udpClient.Receive(ref sender); }
            catch (SocketException) { return  new byte[0]; }
        }

        // ------------------ Connection handling ------------------

        private void Disconnect()
        {
            // Closing the socket after each address frees it before the next ConnectOnInterface
            // binds a new one.
            udpClient?.Close();
        }

        // ------------------ Device info ------------------

        public class LanDeviceInfo
        {
            public PhysicalAddress MacAddress { get; }
            public string IpAddress { get; }
            public string Owner { get; }
            public string Device { get; }
            public int FirmwareVersion { get; }
            public int BuildNumber { get; }
            public int HardwareVersion { get; }
            public bool IsTibbo { get; }

            /// <summary>
            /// Uses the same hyphenated uppercase hex format as
            /// DiscoveredInstrument.MacAddressString.
            /// </summary>
            public string MACstring => BitConverter.ToString(MacAddress.GetAddressBytes());

            public LanDeviceInfo(PhysicalAddress mac, string ip, bool isTibbo,
                                 string owner, string deviceName,
                                 int firmware, int build, int hardware)
            {
                MacAddress = mac;
                IpAddress = ip;
                IsTibbo = isTibbo;
                Owner = owner;
                Device = deviceName;
                FirmwareVersion = firmware;
                BuildNumber = build;
                HardwareVersion = hardware;
            }
        }

        public delegate void NewDeviceEventHandler(object sender, LanDeviceInfo e);
    }
}
