// Stand-in for the maker's communication library CommLibrary.GenericComm, which is not to be had
// here. Only the members the program calls, doing real I/O: a COM port ("COM:" + name, as the
// instrument picker tags it, or the bare name) through System.IO.Ports.SerialPort, USB through
// BeldeBex.UsbPort (the FTDI stand-in) and IP through SocketUDP.SocketUDPnocore (a connected UDP
// socket read as one byte stream).
using System;
using System.Net;

namespace CommLibrary
{
    public class GenericComm
    {
        public enum StopBits { None = 0, One = 1, Two = 2, OnePointFive = 3, one = One, two = Two }

        public enum Parity { None = 0, Odd = 1, Even = 2, Mark = 3, Space = 4, none = None, odd = Odd, even = Even }

        private System.IO.Ports.SerialPort serial;
        private BeldeBex.UsbPort usb;
        private SocketUDP.SocketUDPnocore udp;
        private int readTimeout = 1000;

        /// <summary>
        /// Milliseconds a read waits before it throws TimeoutException.
        /// </summary>
        public int ReadTimeout
        {
            get { return readTimeout; }
            set
            {
                readTimeout = value;
                if (serial != null) serial.ReadTimeout = value;
                if (usb != null) usb.ReadTimeout = (uint)value;
                if (udp != null) udp.ReadTimeout = value;
            }
        }

        public void Open(string portName, int baudRate, int dataBits, StopBits stopBits, Parity parity)
        {
            Close();
            if (portName.StartsWith("COM:", StringComparison.OrdinalIgnoreCase)) portName = portName.Substring(4);
            serial = new System.IO.Ports.SerialPort(portName, baudRate, (System.IO.Ports.Parity)(int)parity, dataBits, (System.IO.Ports.StopBits)(int)stopBits);
            serial.ReadTimeout = readTimeout;
            serial.Open();
        }

        public void OpenUSB(string serialNumber, int baudRate, int dataBits, StopBits stopBits, Parity parity)
        {
            Close();
            var port = new BeldeBex.UsbPort
            {
                BaudRate = (uint)baudRate,
                DataBits = dataBits,
                StopBits = (System.IO.Ports.StopBits)(int)stopBits,
                Parity = (System.IO.Ports.Parity)(int)parity,
                ReadTimeout = (uint)readTimeout
            };
            port.Open(serialNumber);
            usb = port;
        }

        public void Connect(IPAddress address, int port)
        {
            Close();
            udp = new SocketUDP.SocketUDPnocore { ReadTimeout = readTimeout };
            udp.Connect(address, port);
        }

        public void Close()
        {
            if (serial != null) serial.Close();
            if (usb != null && usb.IsOpen) usb.Close();
            if (udp != null && udp.IsOpen) udp.Close();
            serial = null;
            usb = null;
            udp = null;
        }

        public byte ReadByte()
        {
            if (udp != null) return udp.ReadByte();
            if (usb != null) return usb.ReadByte();
            if (serial != null)
            {
                try { return (byte)serial.ReadByte(); }
                catch (InvalidOperationException ex) { throw new TimeoutException(ex.Message); }
            }
            throw new InvalidOperationException("Port not open");
        }

        public void ReadBytes(byte[] buffer, int count)
        {
            if (udp != null) { udp.ReadBytes(buffer, count); return; }
            if (usb != null) { usb.ReadBytes(buffer, count); return; }
            for (int i = 0; i < count; i++) buffer[i] = ReadByte();
        }

        public void WriteByte(byte value)
        {
            WriteBytes(new[] { value }, 1);
        }

        public void WriteBytes(byte[] buffer, int count)
        {
            if (udp != null) udp.Send(buffer, count);
            else if (usb != null) usb.Write(buffer, count);
            else if (serial != null) serial.Write(buffer, 0, count);
            else throw new InvalidOperationException("Port not open");
        }

        public void DiscardInBuffer()
        {
            if (udp != null) udp.DiscardInBuffer();
            else if (usb != null) usb.DiscardInBuffer();
            else if (serial != null) serial.DiscardInBuffer();
        }

        /// <summary>
        /// The FTDI adapters seen on USB: the same list as BeldeBex.UsbPort.
        /// </summary>
        public static class UsbPortV3
        {
            public static bool Scan() { return BeldeBex.UsbPort.Scan(); }

            public static string[] Devices { get { return BeldeBex.UsbPort.Devices; } }
        }
    }
}
