// A plain stand-in for the instrument (a device, not rebuilt). Its state lives in memory and comes
// from a small settings file ("Name = value" lines, one per public field below); it answers the
// protocols as the program's own driver classes speak them (each part's header names its class)
// from that state, so what is written can be read back: the LAN adapter on UDP 65535
// (Instrument.Lan.cs), the framed protocol on UDP 1001 and on the loopback TCP port that the FTDI
// stand-in opens for the USB link (Instrument.Framed.cs), Modbus TCP on port 502
// (Instrument.Modbus.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace InstrumentStandIn
{
    public partial class Instrument : IDisposable
    {
        // Identity of the USB adapter and of the LAN adapter.
        public string Serial = "MR6000001";
        public int UsbPort = 47001;
        public string Mac = "0.36.119.1.2.3";
        public string Owner = "Lanvotro";
        public string DeviceCode = "PR2";
        public int LanFirmware = 312;
        public int LanBuild = 7;
        public int LanHardware = 2;

        // What the CPU says of itself (commands 0x01 and 0x0C).
        public byte Extension = 80;
        public byte Protocol = 42;
        public int Release = 220;
        public byte VioRelease = 3;
        public byte DisplayRelease = 21;
        public int DisplayProtocol = 5;
        public byte BridgeRelease = 4;
        public byte BridgeProtocol = 2;
        public byte ChipRelease = 1;
        public byte ChipProtocol = 1;

        /// <summary>
        /// The non-volatile memory image (commands 0x29, 0x28, 0x0E).
        /// </summary>
        public readonly byte[] Nvram = new byte[512 * 1024];

        /// <summary>
        /// The FSR memory (command 0x2C).
        /// </summary>
        public readonly byte[] Fsr = new byte[4096];

        /// <summary>
        /// Set by command 0x1C: the instrument's clock.
        /// </summary>
        public DateTime Clock = DateTime.Now;

        /// <summary>
        /// How many times the CPU was reset (command 0x13).
        /// </summary>
        public int Resets;

        private readonly List<IDisposable> listeners = new List<IDisposable>();
        private volatile bool running;

        public Instrument()
        {
            FormatNvram("PR STAND-IN");
            FormatFieldBusMap();
        }

        /// <summary>
        /// Reads "Name = value" lines ('#' starts a comment) into the public fields.
        /// </summary>
        public static Instrument FromFile(string path)
        {
            var instrument = new Instrument();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Split('#')[0].Trim();
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string name = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                FieldInfo field = typeof(Instrument).GetField(name);
                if (name == "DeviceName") instrument.DeviceName = value;
                else if (field == null) throw new InvalidDataException("Unknown setting " + name);
                else field.SetValue(instrument, Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
            }
            return instrument;
        }

        /// <summary>
        /// The device name at NVRAM 106: a length byte and the characters.
        /// </summary>
        public string DeviceName
        {
            get { return System.Text.Encoding.ASCII.GetString(Nvram, 107, Nvram[106]); }
            set
            {
                byte[] text = System.Text.Encoding.ASCII.GetBytes(value);
                Nvram[106] = (byte)text.Length;
                Array.Copy(text, 0, Nvram, 107, text.Length);
            }
        }

        /// <summary>
        /// A configured memory: "PRE1" and the format code at 7, the name at 106.
        /// </summary>
        private void FormatNvram(string name)
        {
            System.Text.Encoding.ASCII.GetBytes("PRE1").CopyTo(Nvram, 7);
            Nvram[11] = 32;
            DeviceName = name;
        }

        public void Start()
        {
            running = true;
            StartLan();
            StartFramed();
            StartModbus();
            StartMonitor();
            StartBoot32();
        }

        public void Dispose()
        {
            running = false;
            lock (listeners)
            {
                foreach (IDisposable listener in listeners) listener.Dispose();
                listeners.Clear();
            }
        }

        private void Track(IDisposable listener)
        {
            lock (listeners) listeners.Add(listener);
        }

        /// <summary>
        /// Runs a receive loop on a background thread until the instrument is disposed.
        /// </summary>
        private void Loop(string name, Action body)
        {
            var thread = new Thread(() =>
            {
                while (running)
                {
                    try { body(); }
                    catch (ObjectDisposedException) { return; }
                    catch (SocketException) { if (!running) return; }
                    catch (Exception ex) { if (!running) return; Console.Error.WriteLine(name + ": " + ex.Message); }
                }
            });
            thread.IsBackground = true;
            thread.Name = name;
            thread.Start();
        }

        private UdpClient OpenUdp(int port)
        {
            var client = new UdpClient();
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.EnableBroadcast = true;
            client.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            Track(client);
            return client;
        }
    }
}
