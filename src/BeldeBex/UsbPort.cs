/*
 * Drives FTDI USB-serial devices through the FTD2XX_NET library. One static FTDI object serves
 * every UsbPort instance, so Close, IsOpen, reads and writes act on the shared handle whichever
 * instance calls them. Scan fills the static serial-number list exposed by Devices. Open applies
 * this instance's baud rate, stop bits, parity and read timeout, then opens a device by serial
 * number. Each library call that does not return FT_OK is turned into an exception carrying
 * msgtext.
 */
using System;
using System.IO.Ports;
using System.Linq;

namespace BeldeBex
{
    public class UsbPort
    {
        public UsbPort() { }

        static FTD2XX_NET.FTDI Ftdi;
        public uint BaudRate = 9600;
        public int DataBits = 8;
        public StopBits StopBits = StopBits.One;
        public Parity Parity = Parity.None;


        public string Description = "";
        public string Manufaturer = "CYNEBEX";
        public string ManufaturerID = "MR";

        static string[] listSN;
        /// <summary>
        /// Empty until a Scan succeeds. A failed Scan leaves the previous list unchanged.
        /// </summary>
        public static string[] Devices { get { return listSN; } }

        public uint ReadTimeout = 1000;
        public bool RtsEnable = false;


        static UsbPort() { Ftdi = new global::FTD2XX_NET.FTDI(); listSN = new string[0]; }
        public void Open(string SerialNumber)
        {
            // Stop bits are checked first, so a value other than One or Two throws before any
            // setting is applied or any device is opened.
            switch (StopBits)
            {
                case StopBits.One: Ftdi.FT_Current_StopBits = global::FTD2XX_NET.FTDI.FT_STOP_BITS.FT_STOP_BITS_1; break;
                case StopBits.Two: Ftdi.FT_Current_StopBits = global::FTD2XX_NET.FTDI.FT_STOP_BITS.FT_STOP_BITS_2; break;
                default: throw new Exception("Stop Bits number not supported");
            }
            switch (Parity)
            {
                case Parity.Even: Ftdi.FT_Current_Parity = global::FTD2XX_NET.FTDI.FT_PARITY.FT_PARITY_EVEN; break;
                case Parity.Mark: Ftdi.FT_Current_Parity = global::FTD2XX_NET.FTDI.FT_PARITY.FT_PARITY_MARK; break;
                case Parity.None: Ftdi.FT_Current_Parity = global::FTD2XX_NET.FTDI.FT_PARITY.FT_PARITY_NONE; break;
                case Parity.Odd: Ftdi.FT_Current_Parity = global::FTD2XX_NET.FTDI.FT_PARITY.FT_PARITY_ODD; break;
                case Parity.Space: Ftdi.FT_Current_Parity = global::FTD2XX_NET.FTDI.FT_PARITY.FT_PARITY_SPACE; break;
                default: throw new Exception("Parity mode not supported");
            }
            Ftdi.FT_Current_BaudRate = BaudRate;
            if (Ftdi.OpenBySerialNumber(SerialNumber) != global::FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                throw new Exception(global::FTD2XX_NET.FTDI.msgtext);

            // The read timeout comes from ReadTimeout and the write timeout is fixed at 1000 ms.
            // The read methods below depend on it to return when too few bytes arrive.
            if (Ftdi.SetTimeouts(ReadTimeout, 1000) != global::FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                throw new Exception(global::FTD2XX_NET.FTDI.msgtext);
        }

        public void Close()
        {
            if (Ftdi.Close() != global::FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                throw new Exception(global::FTD2XX_NET.FTDI.msgtext);
        }

        public bool IsOpen { get { return Ftdi.IsOpen; } }

        public byte ReadByte()
        {
            byte[] ret = new byte[1];
            uint got;
            if (Ftdi.Read(ret, 1, out got) != global::FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                throw new Exception(global::FTD2XX_NET.FTDI.msgtext);
            // A short count means the read timeout passed before the byte arrived.
            if (got != 1)
                throw new Exception("Usb Read Byte Time Out");
            return ret[0];
        }

        public void ReadBytes(byte[] buffer, int count)
        {
            uint got;
            if (Ftdi.Read(buffer, (uint)count, out got) != global::FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                throw new Exception(global::FTD2XX_NET.FTDI.msgtext);
            // Requires exactly count bytes, and buffer must hold at least that many.
            if (got != count)
                throw new Exception("Usb Read Bytes Time Out");
        }

        public byte[] Read(int maxLen)
        {
            byte[] ret = new byte[maxLen];
            uint got;
            if (Ftdi.Read(ret, (uint)maxLen, out got) != global::FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                throw new Exception(global::FTD2XX_NET.FTDI.msgtext);
            // Unlike ReadBytes, a short read is not an error. The array is trimmed to what arrived
            // and may be empty after a timeout.
            if (got < maxLen) Array.Resize(ref ret, (int)got);
            return ret;
        }

        public void Write(byte[] buffer, int count)
        {
            uint sent;
            if (Ftdi.Write(buffer, count, out sent) != global::FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                throw new Exception(global::FTD2XX_NET.FTDI.msgtext);
            // Every byte must be accepted, otherwise the write counts as timed out.
            if (sent != count)
                throw new Exception("Usb Write Bytes Time Out");

        }

        public void DiscardInBuffer()
        {
            if (Ftdi.Purge(1) != global::FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                throw new Exception(global::FTD2XX_NET.FTDI.msgtext);
        }

        public static void Rescan() { Ftdi.Rescan(); }
        
        public static bool Scan()
        {
            global::FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] nodes = new global::FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[127];

            bool out_ = Ftdi.GetDeviceList(nodes) == global::FTD2XX_NET.FTDI.FT_STATUS.FT_OK;
            if (out_)
            {
                int cnt = 0;
                // Counting stops at the first null node, so only the leading filled entries become
                // serial numbers. With two devices attached, the list has two elements.
                for (; cnt < nodes.Count(); cnt++) if (nodes[cnt] == null) break;
                listSN = new string[cnt];
                cnt = 0;
                for (; cnt < listSN.Count(); cnt++) listSN[cnt] = nodes[cnt].SerialNumber;
            }
            return out_;
        }

        public void Program_EEPROM(string serialNumber, string description)
        {
            // Reads the current FT232R EEPROM through the shared handle, changes only the five
            // fields set below, and writes the whole structure back. Every other setting keeps the
            // value that was read.
            global::FTD2XX_NET.FTDI.FT232R_EEPROM_STRUCTURE eestruct  = new global::FTD2XX_NET.FTDI.FT232R_EEPROM_STRUCTURE();
            if (Ftdi.ReadFT232REEPROM(eestruct) != global::FTD2XX_NET.FTDI.FT_STATUS.FT_OK) throw new Exception(global::FTD2XX_NET.FTDI.msgtext);
            eestruct.MaxPower = 10;
            eestruct.SelfPowered = true;
            eestruct.RIsD2XX = true;
            eestruct.Description = description;
            eestruct.SerialNumber = serialNumber;
            if (Ftdi.WriteFT232REEPROM(eestruct) != global::FTD2XX_NET.FTDI.FT_STATUS.FT_OK) throw new Exception(global::FTD2XX_NET.FTDI.msgtext);
        }
    }
}
