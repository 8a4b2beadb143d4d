/*
 * Finds devices on the local IPv4 networks over UDP port 65535, and reads or writes their IP
 * settings with short ASCII commands. Each method walks every interface address that passes
 * TestBroadcast, and Connect opens one socket bound to that address and works out the subnet
 * broadcast address. SearchDevices calls GestioneScansione in a loop, which either reads one reply
 * or sends the next X/Y probe, and fills Devices through AddNewDevice and the optional
 * INewsReport. ReadIpSetup and StartSetupPort instead broadcast a fixed command sequence, wait for
 * an 'A' reply to each step, and stop at the first address where the whole sequence succeeds. All
 * methods share the single socket field and the broadcast endpoint, so their calls must not
 * overlap.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using PressRight;
using System.Drawing.Drawing2D;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices.ComTypes;



#pragma warning disable CS8618, CS8600, CS8625, CS8604, CS8602

namespace PRsetup2
{
    public class LanScannerV1
    {
        /// <summary>
        /// Callback for SearchDevices: Report runs once for each newly added device, on the thread
        /// that is running the scan, before SearchDevices returns.
        /// </summary>
        public interface INewsReport
        {
            void Report(DeviceInfo device);
        }

        /// <summary>
        /// One device found by the scan. Its MAC is the key used to drop duplicate replies, and its
        /// IP is the address the reply came from.
        /// </summary>
        public class DeviceInfo
        {
            /// <summary>
            /// Built from the dotted-decimal first field of the reply, so its byte count is the
            /// number of dot-separated parts.
            /// </summary>
            public System.Net.NetworkInformation.PhysicalAddress MAC;
            public string IP;
            public string Type;
            public string Owner;
            public string Device;
            public int verFirm;
            public int numBuild;
            public int Hardware;
            /// <summary>
            /// True when the reply began with 'A'. Later unicast probes to this device then use X
            /// instead of Y.
            /// </summary>
            public bool isTibbo;

            public bool XYdiretto;
            public bool Alive;

            /// <summary>
            /// Only the constructor sets these fields; verBuild is stored in numBuild, and Type is
            /// left unset.
            /// </summary>
            public DeviceInfo(System.Net.NetworkInformation.PhysicalAddress mac, string IP, bool TibboType, string Owner, string Device, int verFirm, int verBuild, int Hardware)
            {
                this.MAC = mac;
                this.IP = IP;
                this.isTibbo = TibboType;
                this.Owner = Owner;
                this.Device = Device;
                this.verFirm = verFirm;
                this.numBuild = verBuild;
                this.Hardware = Hardware;

                XYdiretto = false;
                Alive = true;
            }
        }

        /// <summary>
        /// Result of ReadIpSetupAsync. When Success is false, the strings can be null or can hold
        /// values read before the failing step.
        /// </summary>
        public class IpSetupResult
        {
            public bool Success { get; set; }
            public string? IndirizzoIP { get; set; }
            public string? Mask { get; set; }
            public string? Gateway { get; set; }
        }

        /// <summary>
        /// Cleared at the start of each SearchDevices and kept across all interfaces of that call,
        /// so later interfaces see devices found on earlier ones.
        /// </summary>
        public List<DeviceInfo> Devices { get; private set; } = new List<DeviceInfo>();
        /// <summary>
        /// Set true before an address is used. GestioneScansione only sends probes while it is
        /// true, and SearchDevices clears it when all interfaces are done.
        /// </summary>
        private bool running = false;
        private INewsReport? newsMethod = null;

        int schedaDiRete = 0;
        int portaSchedaDiRete = 0;

        
        /// <summary>
        /// Starts as the global broadcast address. Connect replaces it with the subnet broadcast
        /// address of the bound address, and every probe and command that is not unicast goes
        /// there.
        /// </summary>
        IPEndPoint currentBroadcastEndPoint = new IPEndPoint(IPAddress.Broadcast, 65535);

        /// <summary>
        /// Index into Devices of the next device to probe by unicast. It is reset per interface, so
        /// on each interface every known device is probed once before any broadcast.
        /// </summary>
        int Indirizzati;
        /// <summary>
        /// Broadcast probe counters for the current address. Each goes from 0 up to 5 sends,
        /// because a send happens while the counter is 4 or less.
        /// </summary>
        int Xinviate;
        int Yinviate;

        System.Net.NetworkInformation.NetworkInterface[] elencoSchedeDiRete;
        System.Net.NetworkInformation.UnicastIPAddressInformationCollection elencoUnicastIp;

        /// <summary>
        /// The single UDP socket, replaced by each Connect call. The public methods close it when
        /// they finish.
        /// </summary>
        System.Net.Sockets.UdpClient noCoreSocket;
        /// <summary>
        /// Kept only so that the debug lines can name the interface and address in use.
        /// </summary>
        System.Net.NetworkInformation.NetworkInterface currentInterface;
        System.Net.NetworkInformation.UnicastIPAddressInformation currentUnicastIp;

        /// <summary>
        /// Phases stepped by Interroga. The first six alternate X and Y for three rounds and then
        /// move to cmdECHO; the other phases send one command each.
        /// </summary>
        enum FaseComm
        {
            idle,

            cmdX_1di3,
            cmdY_1di3,
            cmdX_2di3,
            cmdY_2di3,
            cmdX_3di3,
            cmdY_3di3,

            cmdX_aIP,
            cmdY_aIP,
            cmdECHO,

            cmdW,
            cmdL,
            cmdGIP,
            cmdGNM,
            cmdGGI,
            cmdGPN,
            cmdO,

            cmdA,
            cmdSON,
            cmdSNM,
            cmdSGI,
            cmdSDN,
            cmdSBR,
            cmdSSI,
            cmdSDCA,
            cmdSRC,
            cmdSDS,
        }

        FaseComm FaseElenco = FaseComm.idle;

        enum TipoRichiesta
        {
            List,
            GetIP,
            SetupIP,
            Close,
        }

        TipoRichiesta Request = TipoRichiesta.Close;

        /// <summary>
        /// Binds to the given address with an ephemeral port (0), so datagrams leave through that
        /// interface and replies come back to it. It closes any previous socket first, because only
        /// one is kept.
        /// </summary>
        private void Connect(System.Net.NetworkInformation.UnicastIPAddressInformation uip)
        {
            var localEndPoint = new System.Net.IPEndPoint(uip.Address, 0);

            noCoreSocket?.Close();
            noCoreSocket = new System.Net.Sockets.UdpClient(localEndPoint);
            // Broadcast must be enabled, or sending to the broadcast endpoint fails.
            noCoreSocket.Client.SetSocketOption(
                                SocketOptionLevel.Socket,
                                SocketOptionName.Broadcast, 1);

            // DontRoute keeps datagrams on the directly attached network instead of sending them
            // through a gateway.
            noCoreSocket.Client.SetSocketOption(
                                SocketOptionLevel.Socket,
                                SocketOptionName.DontRoute, 1);

            // Devices are reached on port 65535; the broadcast address comes from the address and
            // its mask.
            currentBroadcastEndPoint = new System.Net.IPEndPoint(CalculateBroadcastAddress(uip), 65535);

            Debug.WriteLine($"[CONNECT] Interface: {currentInterface?.Name} | Description: {currentInterface?.Description}");
            Debug.WriteLine($"[CONNECT] Local endpoint: {noCoreSocket.Client.LocalEndPoint}");
            Debug.WriteLine($"[CONNECT] IPv4: {uip.Address} | Mask: {uip.IPv4Mask} | Broadcast: {currentBroadcastEndPoint.Address}");
        }

        private static System.Net.IPAddress CalculateBroadcastAddress(System.Net.NetworkInformation.UnicastIPAddressInformation uip)
        {
            if (uip?.Address == null || uip.IPv4Mask == null)
            {
                return System.Net.IPAddress.Broadcast;
            }

            var ipBytes = uip.Address.GetAddressBytes();
            var maskBytes = uip.IPv4Mask.GetAddressBytes();

            if (ipBytes.Length != maskBytes.Length)
            {
                return System.Net.IPAddress.Broadcast;
            }

            var broadcastBytes = new byte[ipBytes.Length];
            for (int i = 0; i < ipBytes.Length; i++)
            {
                // ~ widens the mask byte to an int with its upper bits set; the cast back to byte
                // keeps only the low 8 bits. For example, mask 255 gives 0 and mask 0 gives 255.
                broadcastBytes[i] = (byte)(ipBytes[i] | ~maskBytes[i]);
            }

            return new System.Net.IPAddress(broadcastBytes);
        }

        /// <summary>
        /// An address is usable only if its interface is up, supports multicast, has IPv4
        /// properties and is not the loopback interface, and the address itself is IPv4. IPv6
        /// addresses on a valid interface are therefore skipped one by one.
        /// </summary>
        private static bool TestBroadcast(NetworkInterface Interface, System.Net.NetworkInformation.UnicastIPAddressInformation UnicastIP)
        {
            if (Interface.OperationalStatus == OperationalStatus.Up &&
                Interface.SupportsMulticast &&
                Interface.GetIPProperties().GetIPv4Properties() != null)
            {
                // The interface's IPv4 index is compared with the system loopback index to exclude
                // the loopback adapter.
                int interfaceIndex = Interface.GetIPProperties().GetIPv4Properties().Index;

                if (System.Net.NetworkInformation.NetworkInterface.LoopbackInterfaceIndex != interfaceIndex)
                {
                    if (UnicastIP.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Waits up to 100 ms for a datagram, so the replies to a probe can come before the next
        /// probe or the end of the scan, and never blocks on Receive. An empty buffer means nothing
        /// came.
        /// </summary>
        private void ReadBytes(ref byte[] buffer, int Count, ref System.Net.IPEndPoint endPoint )
        {
            // Poll takes microseconds, so 100000 is 100 ms. Receive is called only when data is
            // ready.
            if (noCoreSocket.Client.Poll(100000, SelectMode.SelectRead)) buffer = noCoreSocket.Receive(ref endPoint);
            else buffer = new byte[0];
        }

        /// <summary>
        /// A thin wrapper that sends to an explicit endpoint, so one socket can both broadcast and
        /// unicast.
        /// </summary>
        private void Send(byte[] buffer, int count, System.Net.IPEndPoint endPoint)
        {
            noCoreSocket.Send(buffer, count, endPoint);
        }

        /// <summary>
        /// Method for searching Tibbo devices on network
        /// </summary>
        public void SearchDevices(string Opzione="", INewsReport? news = null)
        {
            // Stored in a field, because AddNewDevice reports through newsMethod rather than
            // through the parameter.
            newsMethod = news;

            Devices.Clear();

            Indirizzati = 0;
            Xinviate = 0;
            Yinviate = 0;

            // This local array hides the field of the same name; the field is not filled here.
            NetworkInterface[] elencoSchedeDiRete = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                        
            foreach (NetworkInterface Interface in elencoSchedeDiRete)
            {
                UnicastIPAddressInformationCollection UnicastIPInformationCollection = Interface.GetIPProperties().UnicastAddresses;
                Debug.WriteLine($"[SCAN] Interface candidate: {Interface.Name} | Status: {Interface.OperationalStatus} | Multicast: {Interface.SupportsMulticast}");
                
                foreach(var UnicastIP in UnicastIPInformationCollection)
                {
                    // Each usable IPv4 address gets its own full scan, so a host with two network
                    // cards sends probes on both.
                    if(TestBroadcast(Interface, UnicastIP))
                    {
                        this.currentInterface = Interface;
                        this.currentUnicastIp = UnicastIP;
                        running = true;

                        Connect(UnicastIP);

                        // Runs until GestioneScansione reports that all probes for this address
                        // are sent and a read found nothing. Each pass takes at most about 100 ms
                        // when it is idle.
                        while(true)               
                        {
                            if( GestioneScansione(news) )
                            {
                                // The counters are reset so that the next address starts with
                                // unicast probes to all known devices and then a fresh set of
                                // broadcasts.
                                Indirizzati = 0;
                                Xinviate = 0;
                                Yinviate = 0;

                                break;
                            }
                        }
                    }
                }
            }

            // The socket from the last scanned address is closed here; earlier ones were closed by
            // Connect.
            running = false;
            noCoreSocket?.Close();
        }

        /// <summary>
        /// Runs one step of the scan and returns true once all probes for this interface are sent
        /// and no reply came within the wait of the read. A reply that arrives after that point is
        /// not read for this interface.
        /// </summary>
        private bool GestioneScansione(INewsReport news)
        {
            bool FineScansione = false;

            // Filled in by Receive with the sender's address, which becomes the device IP.
            System.Net.IPEndPoint tibboIPEndPoint = new System.Net.IPEndPoint(IPAddress.Any, 65535);

            int moreData = 1;

            byte[] rxBuffer = new byte[0];

            try
            {
                // Any receive error is swallowed and leaves rxBuffer empty, so that step sends a
                // probe instead.
                ReadBytes(ref rxBuffer, moreData, ref tibboIPEndPoint);
            }
            catch (Exception)
            {
            }

            // While replies keep arriving no probe is sent, because a probe is sent only on a step
            // where the read found nothing.
            if(rxBuffer.Count() > 0)
            {
                System.Diagnostics.Debug.Print("Ricevuta: " + ASCIIEncoding.ASCII.GetString(rxBuffer));
                Debug.WriteLine($"[RX] From {tibboIPEndPoint.Address}:{tibboIPEndPoint.Port} to {currentUnicastIp?.Address} | {ASCIIEncoding.ASCII.GetString(rxBuffer)}");
                {
                    // Replies are '/'-separated text after a one-letter tag. 'A' marks devices
                    // that are later probed with X, and 'B' marks devices that are probed with Y
                    // and carry version fields.
                    if(rxBuffer[0] == Convert.ToByte('A'))
                    {
                        // The tag byte is dropped. For example, "A0.36.119.1.2.3/x/y/z/Owner/Dev"
                        // splits into six fields: MAC, three fields not read here, owner and
                        // device name.
                        string header = ASCIIEncoding.ASCII.GetString(rxBuffer, 1, rxBuffer.Length - 1);

                        var AnswerFields = header.Split('/');

                        // At least six fields are needed for indexes 0 to 5; shorter 'A' replies
                        // are ignored.
                        if(AnswerFields.Length > 5)
                        {
                            var macConteinerString = AnswerFields[0].Split('.');
                            // byte.Parse throws on a part that is not a number from 0 to 255. The
                            // exception is not caught here, so it ends SearchDevices.
                            byte[] macConteinerBytes = Array.ConvertAll(macConteinerString, new Converter<string, byte>(byte.Parse));

                            AddNewDevice(new System.Net.NetworkInformation.PhysicalAddress(macConteinerBytes), tibboIPEndPoint.Address.ToString(), true, AnswerFields[4], AnswerFields[5], 0, 0, 0);
                        }
                    }

                    // In a 'B' reply, field 2 is read as the firmware version, field 6 as the
                    // build and field 7, when present, as the hardware value. Convert.ToInt16
                    // throws on text that is not a number.
                    if(rxBuffer[0] == Convert.ToByte('B'))
                    {
                        string header = ASCIIEncoding.ASCII.GetString(rxBuffer, 1, rxBuffer.Length - 1);

                        var AnswerFields = header.Split('/');

                        // Seven or more fields give firmware and build, and eight or more also
                        // give hardware. Exactly six fields give firmware only, with build and
                        // hardware left at 0.
                        if (AnswerFields.Length > 6)
                        {
                            var macConteinerString = AnswerFields[0].Split('.');
                            byte[] macConteinerBytes = Array.ConvertAll(macConteinerString, new Converter<string, byte>(byte.Parse));

                            int hardware = AnswerFields.Length > 7 ? Convert.ToInt16(AnswerFields[7]) : 0;

                            AddNewDevice(new System.Net.NetworkInformation.PhysicalAddress(macConteinerBytes), tibboIPEndPoint.Address.ToString(), false, AnswerFields[4], AnswerFields[5], Convert.ToInt16(AnswerFields[2]), Convert.ToInt16(AnswerFields[6]), hardware);
                        }
                        else if (AnswerFields.Length > 5)
                        {
                            var macConteinerString = AnswerFields[0].Split('.');
                            byte[] macConteinerBytes = Array.ConvertAll(macConteinerString, new Converter<string, byte>(byte.Parse));

                            AddNewDevice(new System.Net.NetworkInformation.PhysicalAddress(macConteinerBytes), tibboIPEndPoint.Address.ToString(), false, AnswerFields[4], AnswerFields[5], Convert.ToInt16(AnswerFields[2]), 0, 0);
                        }
                    }
                }
                
            }
            else
            if(running)
            {
                // If no probe is chosen because the scan is finishing, cmd stays empty and nothing
                // is sent.
                byte[] cmd = new byte[0];

                // Defaults to the subnet broadcast and is replaced only for a unicast probe to a
                // known device.
                System.Net.IPEndPoint destEndPoint = currentBroadcastEndPoint;

                // Known devices are probed one per step, in list order. Devices added while the
                // scan runs are appended and get their probe before the remaining broadcasts.
                if (Devices.Count() > Indirizzati)
                {
                    if (Devices[Indirizzati].isTibbo) 
                    { 
                        cmd = System.Text.ASCIIEncoding.ASCII.GetBytes("X");
                    }
                    else
                    {
                        cmd = System.Text.ASCIIEncoding.ASCII.GetBytes("Y");
                    }

                    // The stored IP string always comes from an IPEndPoint, so Parse accepts it.
                    destEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(Devices[Indirizzati].IP), 65535);

                    Indirizzati++;
                }
                else
                {
                    // After the unicast probes come five Y broadcasts and then five X broadcasts.
                    // The eleventh idle step finds both counters at 5 and ends the scan for this
                    // address.
                    if (Yinviate <= 4)
                    {
                        cmd = ASCIIEncoding.ASCII.GetBytes("Y");
                        Yinviate++;
                    }
                    else
                    if (Xinviate <= 4)
                    {
                        cmd = ASCIIEncoding.ASCII.GetBytes("X");
                        Xinviate++;
                    }
                    else
                    {
                        FineScansione=true;
                    }
                }

                if (!FineScansione)
                {
                    // A failed send is swallowed, but the counter was already advanced, so that
                    // probe is not retried.
                    if(running)
                    try
                    {
                        Send(cmd, cmd.Count(), destEndPoint);
                        System.Diagnostics.Debug.Print("Inviato " + ASCIIEncoding.ASCII.GetString(cmd));
                            Debug.WriteLine($"[TX] From {currentUnicastIp?.Address} to {destEndPoint.Address}:{destEndPoint.Port} | {ASCIIEncoding.ASCII.GetString(cmd)}");
                        }
                        catch (Exception)
                    {
                    }
                }
            }

            return FineScansione;
        }

        /// <summary>
        /// New devices are found by comparing MACs with PhysicalAddress.Equals, which compares the
        /// bytes. The first reply for a MAC wins, and later replies with another IP or tag are
        /// ignored.
        /// </summary>
        private void AddNewDevice(System.Net.NetworkInformation.PhysicalAddress MAC, string IP, bool Tibbo, string Owner, string Device, int verFirm, int verBuild, int Hardware)
        {
            bool isDeviceInList = false;

            try
            {
                foreach (var e in Devices)
                {
                    if(object.Equals(e.MAC, MAC)) isDeviceInList = true;
                }

            }
            catch (Exception)
            {
                throw;
            }

            if (isDeviceInList == false)
            {
                var device = new DeviceInfo(MAC, IP, Tibbo, Owner, Device, verFirm, verBuild, Hardware);

                Devices.Add(device);
                // Report runs only for a device that was just added, so each device is reported
                // once per SearchDevices call.
                newsMethod?.Report(device);
            }
        }

        public string InterfaceType { get; private set; }

        public bool Running { get; private set; }

        /// <summary>
        /// Runs the blocking ReadIpSetup on a thread pool thread, so the caller is not held for its
        /// timeouts.
        /// </summary>
        public async Task<IpSetupResult> ReadIpSetupAsync(System.Net.NetworkInformation.PhysicalAddress indirizzoMAC)
        {
            return await Task.Run(() => {

                bool success = ReadIpSetup(indirizzoMAC, out string ip, out string mask, out string gateway);

                return new IpSetupResult
                {
                    Success = success,
                    IndirizzoIP = ip,
                    Mask = mask,
                    Gateway = gateway
                };
            });
        }

        /// <summary>
        /// Returns the IP, mask and gateway of the device with the given MAC. It tries each usable
        /// address in turn until the full W, L, GIP, GNM, GGI, O sequence completes there.
        /// </summary>
        public bool ReadIpSetup(System.Net.NetworkInformation.PhysicalAddress IndirizzoMAC, out string IndirizzoIP, out string Mask, out string Gateway)
        {
            // Out values are set before any attempt, so they are null when no address is usable.
            IndirizzoIP = null;
            Mask = null;
            Gateway = null;

            NetworkInterface[] elencoSchedeDiRete = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface Interface in elencoSchedeDiRete)
            {
                UnicastIPAddressInformationCollection UnicastIPInformationCollection = Interface.GetIPProperties().UnicastAddresses;
                System.Diagnostics.Debug.Print("Scheda di rete " + Interface.Name + " " + Interface.Description);
                Debug.WriteLine($"[SCAN] Interface candidate: {Interface.Name} | Status: {Interface.OperationalStatus} | Multicast: {Interface.SupportsMulticast}");

                foreach (var UnicastIP in UnicastIPInformationCollection)
                {
                    // Any exception in a step, including a timeout or a reply that is not 'A', is
                    // swallowed and the next address is tried. Values read before that step stay
                    // in the out parameters.
                    if (TestBroadcast(Interface, UnicastIP))
                    {
                        this.currentInterface = Interface;
                        this.currentUnicastIp = UnicastIP;
                        running = true;
                        try
                        {
                            Connect(UnicastIP);
                            Debug.WriteLine($"[SCAN] Starting read/setup discovery from {UnicastIP.Address}");

                            // W carries the MAC in dotted-decimal form and is broadcast, so the
                            // MAC is what identifies the target. It must be answered with exactly
                            // "A" before the reads start.
                            SendCmdW(IndirizzoMAC);
                            SendCmdL();

                            IndirizzoIP = SendCmdGIP();
                            Mask = SendCmdGNM();
                            Gateway = SendCmdGGI();

                            SendCmdO();

                            // Closed here because the method returns right away; the failure path
                            // closes it after the loops.
                            noCoreSocket.Close();
                            return true;
                        }
                        catch
                        {
                        }
                    }
                }
            }

            noCoreSocket?.Close();
            return false;
        }

        private void SendCmdA(System.Net.NetworkInformation.PhysicalAddress mac, System.Net.IPAddress ipAddress)
        {
            var bytes = System.Text.ASCIIEncoding.ASCII.GetBytes("A" + ConvertMacInTibboStyle(mac) + "//" + ipAddress.ToString());

            SendMessage(bytes);
            WaitRensponseA();
        }

        private void SendCmdSNM(System.Net.IPAddress netMask)
        {
            var bytes = System.Text.ASCIIEncoding.ASCII.GetBytes("SNM" + netMask.ToString());

            SendMessage(bytes);
            WaitRensponseA();
        }

        private void SendCmdSGI(System.Net.IPAddress gatewayIP)
        {
            var bytes = System.Text.ASCIIEncoding.ASCII.GetBytes("SGI" + gatewayIP.ToString());

            SendMessage(bytes);
            WaitRensponseA();
        }

        private void SendCmdSON(string owner)
        {
            var bytes = System.Text.ASCIIEncoding.ASCII.GetBytes("SON" + owner);

            SendMessage(bytes);
            WaitRensponseA();
        }

        private void SendCmdSDN(string device)
        {
            var bytes = System.Text.ASCIIEncoding.ASCII.GetBytes("SDN" + device);

            SendMessage(bytes);
            WaitRensponseA();
        }

        /// <summary>
        /// The value is sent as decimal text after "SDCA"; StartSetupPort passes 20, which gives
        /// "SDCA20".
        /// </summary>
        private void SendCmdSDCA(int delayus)
        {
            var bytes = System.Text.ASCIIEncoding.ASCII.GetBytes("SDCA" + delayus.ToString());

            SendMessage(bytes);
            WaitRensponseA();            
        }

        /// <summary>
        /// Used first in both command sequences; the commands after it are sent without a MAC.
        /// </summary>
        private void SendCmdW(System.Net.NetworkInformation.PhysicalAddress mac)
        {
            var bytes = System.Text.ASCIIEncoding.ASCII.GetBytes("W" + ConvertMacInTibboStyle(mac));

            SendMessage(bytes);
            WaitRensponseA();
        }

        private void SendCmdL()
        {
            var bytes = System.Text.ASCIIEncoding.ASCII.GetBytes("L");

            SendMessage(bytes);
            WaitRensponseA();
        }

        private void SendCmdO()
        {
            var bytes = System.Text.ASCIIEncoding.ASCII.GetBytes("O");

            SendMessage(bytes);
            WaitRensponseA();
        }

        private void OLD_SendCmdO()
        {
            var bytes = System.Text.ASCIIEncoding.ASCII.GetBytes("L");

            SendMessage(bytes);
            WaitRensponseA();
        }

        private string SendCmdGIP()
        {
            var bytes = System.Text.ASCIIEncoding.ASCII.GetBytes("GIP");

            SendMessage(bytes);
            return WaitRensponse();
        }

        private string SendCmdGNM()
        {
            var bytes = System.Text.ASCIIEncoding.ASCII.GetBytes("GNM");

            SendMessage(bytes);
            return WaitRensponse();
        }

        private string SendCmdGGI()
        {
            var bytes = System.Text.ASCIIEncoding.ASCII.GetBytes("GGI");

            SendMessage(bytes);
            return WaitRensponse();
        }

        /// <summary>
        /// Commands always go to currentBroadcastEndPoint, so Connect must have run first for the
        /// right subnet.
        /// </summary>
        private void SendMessage(byte[] Messaggio)
        {
            var messageText = System.Text.ASCIIEncoding.ASCII.GetString(Messaggio);
            System.Diagnostics.Debug.Print("TX: " + messageText);
            Debug.WriteLine($"[TX] From {currentUnicastIp?.Address} to {currentBroadcastEndPoint.Address}:65535 | {messageText}");
            Send(Messaggio, Messaggio.Count(), currentBroadcastEndPoint);
        }

        /// <summary>
        /// Waits up to 1000 ms. It throws when the reply is empty or does not start with 'A', and
        /// otherwise returns the text after that letter.
        /// </summary>
        private string WaitRensponse()
        {

            var answer = WaitFullRensponse(1000);
            if (answer.Length < 1 || answer[0] != Convert.ToByte('A'))
            {
                throw new Exception("Received packet does not contain the expected character 'A'.");
            }

            System.Diagnostics.Debug.Print("RX: " + System.Text.ASCIIEncoding.ASCII.GetString(answer));
            return System.Text.ASCIIEncoding.ASCII.GetString(answer, 1, answer.Length - 1);
        }

        /// <summary>
        /// Waits up to 2000 ms and accepts only a one-byte reply "A". A longer reply, such as one
        /// carrying data, throws.
        /// </summary>
        private void WaitRensponseA()
        {
            var answer = WaitFullRensponse(2000);
            System.Diagnostics.Debug.Print("RX: " + System.Text.ASCIIEncoding.ASCII.GetString(answer));

            if (answer.Length != 1 || answer[0] != Convert.ToByte('A'))
            {
                throw new Exception("Received packet does not contain the expected character 'A'.");
            }

            return;
        }

        /// <summary>
        /// The first datagram from any sender is returned. The sender is logged but not compared
        /// with the device being addressed.
        /// </summary>
        private byte[] WaitFullRensponse(int timeoutMilliseconds)
        {
            System.Net.IPEndPoint senderEndPoint = new System.Net.IPEndPoint(IPAddress.Any, 65535);

            // ReceiveTimeout stays on the socket after this call, so a later blocking Receive uses
            // the last value set.
            noCoreSocket.Client.ReceiveTimeout = timeoutMilliseconds;

            try
            {
                var answer = noCoreSocket.Receive(ref senderEndPoint);
                Debug.WriteLine($"[RX] From {senderEndPoint.Address}:{senderEndPoint.Port} to {currentUnicastIp?.Address} | {System.Text.ASCIIEncoding.ASCII.GetString(answer)}");
                // A 5 ms pause after each reply before the caller sends the next command.
                System.Threading.Thread.Sleep(5);
                return answer;
            }
            catch (System.Net.Sockets.SocketException ex) when (ex.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut)
            {
                // Only a timeout becomes a TimeoutException; any other socket error leaves as the
                // original SocketException.
                Debug.WriteLine($"[RX-TIMEOUT] Waiting on {currentUnicastIp?.Address} for {timeoutMilliseconds} ms");
                throw new TimeoutException("Timeout in attesa di risposta UDP dal dispositivo.");
            }
        }

        /// <summary>
        /// Same receive as WaitFullRensponse, but a timeout surfaces as the socket's own
        /// SocketException.
        /// </summary>
        private byte[] OLD_WaitFullRensponse(int timeoutMilliseconds)
        {
            System.Net.IPEndPoint senderEndPoint = new System.Net.IPEndPoint(IPAddress.Any, 65535);

            noCoreSocket.Client.ReceiveTimeout = timeoutMilliseconds;

            var answer = noCoreSocket.Receive(ref senderEndPoint);

            System.Threading.Thread.Sleep(5);
            return answer;
        }

        /// <summary>
        /// Runs the blocking StartSetupPort on a thread pool thread; a full run lasts several
        /// seconds because of the pauses between steps.
        /// </summary>
        public async Task<bool> StartSetupPortAsync(System.Net.NetworkInformation.PhysicalAddress indirizzoMAC, System.Net.IPAddress indirizzoIP, System.Net.IPAddress mask, System.Net.IPAddress gateway, string Owner, string Device)
        {
            return await Task.Run(() =>
            {
                return StartSetupPort(indirizzoMAC, indirizzoIP, mask, gateway, Owner, Device);
            });
        }

        /// <summary>
        /// Writes IP, mask, gateway, owner and device name to the device with the given MAC. The
        /// sequence is A, W, L, SNM, SGI, SON, SDN, SDCA, O, with a 990 ms pause after each of the
        /// first eight steps, so a success takes at least about 7.9 s plus the waits for replies.
        /// </summary>
        public bool StartSetupPort(System.Net.NetworkInformation.PhysicalAddress IndirizzoMAC, System.Net.IPAddress IndirizzoIP, System.Net.IPAddress Mask, System.Net.IPAddress Gateway, string Owner, string Device)
        {
            InterfaceType = "";


            // Stored in the same dotted-decimal form that W sends.
            this.SelectedMAC = ConvertMacInTibboStyle(IndirizzoMAC);

  


            NetworkInterface[] elencoSchedeDiRete = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            
            foreach (NetworkInterface Interface in elencoSchedeDiRete)
            {
                UnicastIPAddressInformationCollection UnicastIPInformationCollection = Interface.GetIPProperties().UnicastAddresses;

                foreach (var UnicastIP in UnicastIPInformationCollection)
                {
                    // Each usable address is tried in turn. A failure on one address moves on to
                    // the next, and Connect closes the socket that failed.
                    if (TestBroadcast(Interface, UnicastIP))
                    {
                        running = true;

                        Connect(UnicastIP);

                        bool success = false;
                        try
                        {
                            // A carries both the MAC and the new IP, so the address is assigned
                            // before W selects the device for the later setting commands.
                            SendCmdA(IndirizzoMAC, IndirizzoIP); //Assegna indirizzo IP
                            System.Threading.Thread.Sleep(990);

                            SendCmdW(IndirizzoMAC); //Seleziona da modificare
                            System.Threading.Thread.Sleep(990);

                            SendCmdL(); //Blocca modifiche IP
                            System.Threading.Thread.Sleep(990);

                            SendCmdSNM(Mask); //Assegna indirizzo Maschera di rete
                            System.Threading.Thread.Sleep(990);

                            SendCmdSGI(Gateway); //Assegna indirizzo Gateway
                            System.Threading.Thread.Sleep(990);

                            SendCmdSON(Owner);
                            System.Threading.Thread.Sleep(990);

                            SendCmdSDN(Device);
                            System.Threading.Thread.Sleep(990);

                            SendCmdSDCA(20);
                            System.Threading.Thread.Sleep(990);

                            SendCmdO(); //Sgloccare le modifiche IP

                            // success is set before the socket is closed, so the finally block
                            // does not try to send O on a closed socket.
                            success = true;
                            noCoreSocket.Close();
                            return true;
                        }
                        catch
                        {
                        }
                        finally
                        {
                            // When any step threw, O is still sent on a best-effort basis, so the
                            // device does not stay in the state set by W and L. An error from that
                            // O is swallowed.
                            if (!success)
                            {
                                try
                                {
                                    SendCmdO();
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }

            // Reached only when no address finished the sequence.
            noCoreSocket?.Close();
            return false;
        }

        /// <summary>
        /// Same sequence with 2000 ms pauses. A failing step moves on to the next address without
        /// sending O, and the socket is not closed on success.
        /// </summary>
        public bool OLD_StartSetupPort(System.Net.NetworkInformation.PhysicalAddress IndirizzoMAC, System.Net.IPAddress IndirizzoIP, System.Net.IPAddress Mask, System.Net.IPAddress Gateway, string Owner, string Device)
        {
            InterfaceType = "";


            this.SelectedMAC = ConvertMacInTibboStyle(IndirizzoMAC);


            NetworkInterface[] elencoSchedeDiRete = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            
            foreach (NetworkInterface Interface in elencoSchedeDiRete)
            {
                UnicastIPAddressInformationCollection UnicastIPInformationCollection = Interface.GetIPProperties().UnicastAddresses;

                foreach (var UnicastIP in UnicastIPInformationCollection)
                {
                    if (TestBroadcast(Interface, UnicastIP))
                    {
                        running = true;

                        Connect(UnicastIP);
                        try
                        {
                            SendCmdA(IndirizzoMAC, IndirizzoIP); //Assegna indirizzo IP
                            System.Threading.Thread.Sleep(2000);

                            SendCmdW(IndirizzoMAC); //Seleziona da modificare
                            System.Threading.Thread.Sleep(2000);

                            SendCmdL(); //Blocca modifiche IP
                            System.Threading.Thread.Sleep(2000);

                            SendCmdSNM(Mask); //Assegna indirizzo Maschera di rete
                            System.Threading.Thread.Sleep(2000);

                            SendCmdSGI(Gateway); //Assegna indirizzo Gateway
                            System.Threading.Thread.Sleep(2000);

                            SendCmdSON(Owner);
                            System.Threading.Thread.Sleep(2000);

                            SendCmdSDN(Device);
                            System.Threading.Thread.Sleep(2000);

                            SendCmdSDCA(20);
                            System.Threading.Thread.Sleep(2000);

                            SendCmdO(); //Sgloccare le modifiche IP
                            return true;
                        }
                        catch
                        {
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// When Running is true, Attesa becomes millis / 400 + 1 with integer division, so 1 ms
        /// gives 1 and 800 ms gives 3.
        /// </summary>
        private void InterrogaDopoAttesa(int millis)
        {
            if (Running) Attesa = millis / 400 + 1;
        }

        private void Interroga(string Opzione = "")
        {
            byte[] cmd = new byte[0];

            // Attesa is cleared before the switch, so only the X/Y phases that call
            // InterrogaDopoAttesa leave it non-zero.
            Attesa = 0;

            switch (FaseElenco)
            {
                case FaseComm.cmdX_1di3:
                    cmd = System.Text.ASCIIEncoding.ASCII.GetBytes("X");

                    FaseElenco = FaseComm.cmdY_1di3;
                    InterrogaDopoAttesa(1);
                    break;

                case FaseComm.cmdY_1di3:
                    cmd = System.Text.ASCIIEncoding.ASCII.GetBytes("Y");
                    FaseElenco = FaseComm.cmdX_2di3;

                    InterrogaDopoAttesa(1);
                    break;

                case FaseComm.cmdX_2di3:
                    cmd = System.Text.ASCIIEncoding.ASCII.GetBytes("X");
                    FaseElenco = FaseComm.cmdY_2di3;

                    InterrogaDopoAttesa(1);
                    break;

                case FaseComm.cmdY_2di3:
                    cmd = System.Text.ASCIIEncoding.ASCII.GetBytes("Y");
                    FaseElenco = FaseComm.cmdX_3di3;

                    InterrogaDopoAttesa(1);
                    break;

                case FaseComm.cmdX_3di3:
                    cmd = System.Text.ASCIIEncoding.ASCII.GetBytes("X");
                    FaseElenco = FaseComm.cmdY_3di3;

                    InterrogaDopoAttesa(1);
                    break;

                // The last probe phase moves to cmdECHO, which has no case here, so a further call
                // would send an empty command.
                case FaseComm.cmdY_3di3:
                    cmd = System.Text.ASCIIEncoding.ASCII.GetBytes("Y");
                    FaseElenco = FaseComm.cmdECHO;
                    break;


                // The W phase also stores Opzione as SelectedMAC, so Opzione is expected in
                // dotted-decimal form.
                case FaseComm.cmdW:
                    SelectedMAC = Opzione;
                    cmd = System.Text.ASCIIEncoding.ASCII.GetBytes("W" + SelectedMAC);
                    break;

                case FaseComm.cmdL:
                    cmd = System.Text.ASCIIEncoding.ASCII.GetBytes("L");
                    break;

                case FaseComm.cmdGIP:
                    cmd = ASCIIEncoding.ASCII.GetBytes("GIP");
                    break;

                case FaseComm.cmdGGI:
                    cmd = System.Text.ASCIIEncoding.ASCII.GetBytes("GGI");
                    break;

                case FaseComm.cmdGNM:
                    cmd = System.Text.ASCIIEncoding.ASCII.GetBytes("GNM");
                    break;

                case FaseComm.cmdGPN:
                    cmd = ASCIIEncoding.ASCII.GetBytes("GPN");
                    break;

                case FaseComm.cmdO:
                    cmd = System.Text.ASCIIEncoding.ASCII.GetBytes("O");
                    break;

                case FaseComm.cmdA:
                    cmd = System.Text.ASCIIEncoding.ASCII.GetBytes("A" + Opzione);
                    break;

                case FaseComm.cmdSNM:
                    cmd = System.Text.ASCIIEncoding.ASCII.GetBytes("SNM" + Opzione);
                    break;

                case FaseComm.cmdSGI:
                    cmd = System.Text.ASCIIEncoding.ASCII.GetBytes("SGI" + Opzione);
                    break;


                case FaseComm.cmdSON:
                    cmd = System.Text.ASCIIEncoding.ASCII.GetBytes("SON" + Opzione);
                    break;

                case FaseComm.cmdSDN:
                    cmd = System.Text.ASCIIEncoding.ASCII.GetBytes("SDN" + Opzione);
                    break;

                case FaseComm.cmdSBR:
                    cmd = System.Text.ASCIIEncoding.ASCII.GetBytes("SBR" + Opzione);
                    break;

                case FaseComm.cmdSSI:
                    cmd = System.Text.ASCIIEncoding.ASCII.GetBytes("SSI" + Opzione);
                    break;

                case FaseComm.cmdSDCA:
                    cmd = ASCIIEncoding.ASCII.GetBytes("SDCA" + Opzione);
                    break;

                case FaseComm.cmdSDS:
                    cmd = System.Text.ASCIIEncoding.ASCII.GetBytes("SDS" + Opzione);
                    break;
            }

            try
            {
                Send(cmd, cmd.Count(), new IPEndPoint(IPAddress.Broadcast, 65535));
                System.Diagnostics.Debug.Print("Inviato " + ASCIIEncoding.ASCII.GetString(cmd));
            }
            catch (Exception)
            {
            }

            // Cleared after every send, including a failed one.
            ContaTick = 0;
        }

        #region Utility
        /// <summary>
        /// The dotted-decimal MAC from the last StartSetupPort or W phase.
        /// </summary>
        string SelectedMAC;


        /// <summary>
        /// Joins the MAC bytes as decimal numbers separated by dots, the same form that the scan
        /// parses from replies. For example, 00-24-77-01-02-03 gives "0.36.119.1.2.3".
        /// </summary>
        private string ConvertMacInTibboStyle(System.Net.NetworkInformation.PhysicalAddress MAC)
        {
            var bytes = MAC.GetAddressBytes();

            return string.Join(".", bytes);
        }
        #endregion


        


        /// <summary>
        /// Reset to 0 by Interroga; Attesa is set by InterrogaDopoAttesa.
        /// </summary>
        int ContaTick;
        int Attesa = 0;
    }
}
