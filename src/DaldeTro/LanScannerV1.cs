/*
 * Finds devices on the local IPv4 networks by UDP broadcast, on a background thread. StartScan
 * starts ScanNetwork, which walks every interface address that passes IsBroadcastCapable. For each
 * one, Connect binds a fresh UdpClient and DiscoverDevices sends probes and polls for replies
 * through WaitForResponse. Each parsed reply becomes a DeviceInfo: it is added to the shared list
 * under lockObj and announced through NewDevice. Completed fires when the walk ends. StopScan
 * signals stopEvent and joins the thread, and callers read results at any time through the locked
 * getters.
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

namespace DaldeTro
{
    public class LanScannerV1
    {
        private Thread scanThread;
        /// <summary>
        /// Manual-reset, so once StopScan sets it, it stays signalled for every check the scan
        /// thread makes until StartScan resets it.
        /// </summary>
        private ManualResetEvent stopEvent;
        /// <summary>
        /// Replaced by Connect for each scanned address; the instance made by the constructor is
        /// never bound and is closed by the first Connect.
        /// </summary>
        UdpClient udpClient;
        /// <summary>
        /// Guards only the devices list; the scanning flag and the client are used without it.
        /// </summary>
        private readonly object lockObj = new object();
        private List<DeviceInfo> devices = new List<DeviceInfo>();
        /// <summary>
        /// Set by StartScan and cleared either by StopScan or by the scan thread when it finishes.
        /// </summary>
        private bool scanning = false;

        /// <summary>
        /// Raised on the scan thread once for each parsed reply, after the device is already in the
        /// list and the lock is released.
        /// </summary>
        public event NewDeviceEventHandler NewDevice;

        /// <summary>
        /// Raised on the scan thread when the walk ends, including when a stop request cut it
        /// short.
        /// </summary>
        public event EventHandler Completed;

        public LanScannerV1()
        {
            udpClient = new UdpClient();
            stopEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it while the scan thread keeps adding.
        /// </summary>
        public List<DeviceInfo> GetDevices()
        {
            lock (lockObj)
            {
                return new List<DeviceInfo>(devices);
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
        /// An index of -1 or one equal to the count gives null rather than an exception.
        /// </summary>
        public DeviceInfo GetDeviceAt(int index)
        {
            lock (lockObj)
            {
                if (index >= 0 && index < devices.Count)
                {
                    return devices[index];
                }
                return null;
            }
        }

        /// <summary>
        /// PhysicalAddress.Equals compares the address bytes; the first matching entry wins, and on
        /// false Info is null.
        /// </summary>
        public bool GetDeviceInfo(PhysicalAddress MAC,out DeviceInfo Info)
        {
            lock (lockObj)
            {
                foreach (var d in devices)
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
        /// Does nothing while a scan runs. The event is reset before the thread starts, because a
        /// signal left by an earlier StopScan would otherwise end the new scan at its first check.
        /// </summary>
        public void StartScan()
        {
            if (scanning)
                return;

            scanning = true;
            stopEvent.Reset();
            scanThread = new Thread(ScanNetwork);
            scanThread.IsBackground = true;
            scanThread.Start();
        }

        /// <summary>
        /// Blocks until the scan thread exits. The stop signal is only checked before each
        /// interface, each address and each probe, so Join can also wait through the one-second
        /// sleep in DiscoverDevices.
        /// </summary>
        public void StopScan()
        {
            if (!scanning)
                return;

            stopEvent.Set();
            if (scanThread != null && scanThread.IsAlive)
            {
                scanThread.Join();
            }

            scanning = false;

        }

        public bool IsScanning => scanning;


        /// <summary>
        /// Clears the list first, so each scan reports only what it finds itself. An address is
        /// probed only after the stop check and the capability test pass, and its client is closed
        /// before the next one is bound.
        /// </summary>
        public void ScanNetwork()
        {
            lock (lockObj)
            {
                devices.Clear();
            }

            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface networkInterface in networkInterfaces)
            {
                if (stopEvent.WaitOne(0))
                {
                    break;
                }

                UnicastIPAddressInformationCollection unicastIpInfoColl = networkInterface.GetIPProperties().UnicastAddresses;

                foreach (UnicastIPAddressInformation unicastIPAddressInfo in unicastIpInfoColl)
                {
                    if (stopEvent.WaitOne(0))
                    {
                        break;
                    }

                    if (IsBroadcastCapable(networkInterface, unicastIPAddressInfo))
                    {
                        Connect(unicastIPAddressInfo);
                        DiscoverDevices();
                        udpClient.Close();
                    }
                }
            }
            scanning = false;
            Completed?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Needs an interface that is up, supports multicast, has IPv4 properties and is not the
        /// loopback index, and an address that is IPv4. IPv6 addresses on an interface that
        /// qualifies are therefore skipped.
        /// </summary>
        private static bool IsBroadcastCapable(NetworkInterface networkInterface, UnicastIPAddressInformation ipAddress)
        {
            bool result = false;
            if ((networkInterface.OperationalStatus == OperationalStatus.Up) &
                (networkInterface.SupportsMulticast) &
                (networkInterface.GetIPProperties().GetIPv4Properties() != null))
            {
                int Index = networkInterface.GetIPProperties().GetIPv4Properties().Index;
                if ((NetworkInterface.LoopbackInterfaceIndex != Index) && (ipAddress.Address.AddressFamily == AddressFamily.InterNetwork))
                {
                    result = true;
                }
            }
            return result;
        }

        bool DiscoverDevices()
        {
            for (int step = 0; step < 4; step++)
            {
                if (stopEvent.WaitOne(0)) return false;
                SendMessage("Y", new IPEndPoint(IPAddress.Broadcast, 65535));
                if (WaitForResponse()) return true;
            }

            for (int step = 0; step < 4; step++)
            {
                if (stopEvent.WaitOne(0)) return false;
                SendMessage("X", new IPEndPoint(IPAddress.Broadcast, 65535));
                if (WaitForResponse()) return true;
            }
            // After eight silent probes, gives a late reply one more second before the final poll.
            Thread.Sleep(1000);

            if (WaitForResponse()) return true;

            return false;

        }

        /// <summary>
        /// Sleeps 20 ms, then takes at most one waiting datagram without blocking. A receive error,
        /// an empty read, an unknown first byte or a malformed reply all give false.
        /// </summary>
        bool WaitForResponse()
        {
            Thread.Sleep(20);

            byte[] Received;
            IPEndPoint Sender = new IPEndPoint(IPAddress.Any, 65535);

            try { Received = Receive(ref Sender); }
            catch { return false; }


            if (Received.Length != 0)
            {


                Debug.Print("Received: " + Encoding.ASCII.GetString(Received));
                // A reply is 'A' or 'B' followed by '/'-separated fields, at least six of them.
                // For example "B0.36.119.1.2.3/x/42/y/Lab/Door" gives MAC bytes 0,36,119,1,2,3,
                // firmware 42, owner "Lab" and device "Door".
                if ((Received[0] == Convert.ToByte('A')) || (Received[0] == Convert.ToByte('B')))
                {
                    string MacIpOwner = Encoding.ASCII.GetString(Received, 1, Received.Length - 1);
                    string[] Fields = MacIpOwner.Split('/');

                    if (Fields.Length < 6) return false;

                    // MAC bytes are dotted decimal, each part 0 to 255, with any number of parts;
                    // one non-number rejects the whole reply.
                    string[] MacParts = Fields[0].Split('.');
                    byte[] Mac = new byte[MacParts.Length];
                    for (int k = 0; k < MacParts.Length; k++)
                    {
                        if (!byte.TryParse(MacParts[k], out Mac[k])) return false;
                    }

                    PhysicalAddress MAcAddress = new PhysicalAddress(Mac);
                    // The IP comes from the datagram's sender, not from the payload.
                    string Ip = Sender.Address.ToString();

                    bool Tibbo = (Received[0] == Convert.ToByte('A'));

                    string Owner = Fields[4];
                    string Device = Fields[5];

                    short Firmware = 0, Build = 0, Hardware = 0;
                    // Firmware is parsed only for 'B' replies, so 'A' replies keep 0. Fields 6 and
                    // 7 are optional and default to 0, but if present they must parse.
                    if ((Received[0] == Convert.ToByte('B')) && !short.TryParse(Fields[2], out Firmware)) return false;
                    if (Fields.Length > 6 && !short.TryParse(Fields[6], out Build)) return false;
                    if (Fields.Length > 7 && !short.TryParse(Fields[7], out Hardware)) return false;

                    DeviceInfo Info = new DeviceInfo(MAcAddress, Ip, Tibbo, Owner, Device, Firmware, Build, Hardware);

                    lock (lockObj)
                    {
                        devices.Add(Info);
                    }

                    NewDevice?.Invoke(this, Info);
                    return true;
                }
            }
            return false;
        }

        bool SendMessage(string message, IPEndPoint destination)
        {
            byte[] data = Encoding.ASCII.GetBytes(message);
            try { udpClient.Send(data, data.Length, destination); }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Never blocks: with nothing queued on the socket it returns an empty array.
        /// </summary>
        byte[] Receive(ref IPEndPoint sender)
        {
            if (udpClient.Available > 0)
                return udpClient.Receive(ref sender);
            else
            return new byte[0];
        }

        /// <summary>
        /// Binds to the given local address on port 0, so the system picks the port. DontRoute asks
        /// the stack to send without going through a gateway.
        /// </summary>
        void Connect(UnicastIPAddressInformation ip)
        {
            udpClient?.Close();
            IPEndPoint EndPoint = new IPEndPoint(ip.Address, 0);
            udpClient = new UdpClient(EndPoint);
            udpClient.EnableBroadcast = true;
            udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, true);
        }

        public delegate void NewDeviceEventHandler(object sender, DeviceInfo e);

        /// <summary>
        /// Read-only once constructed; the scanner hands the same instance to the list and to
        /// NewDevice.
        /// </summary>
        public class DeviceInfo
        {
            public DeviceInfo(PhysicalAddress mac, string ip, bool isTibbo, string owner, string deviceName, int firmware, int build, int hardware)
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
            public PhysicalAddress MacAddress { get; }
            /// <summary>
            /// Hyphenated hex pairs; MAC bytes 0,36,119,1,2,3 give "00-24-77-01-02-03".
            /// </summary>
            public string MACstring => BitConverter.ToString(MacAddress.GetAddressBytes());
            public string IpAddress { get; }
            public string Owner { get; }
            public string Device { get; }
            public int FirmwareVersion { get; }
            public int BuildNumber { get; }
            public int HardwareVersion { get; }
            public bool IsTibbo { get; }
        }

    }
}
