using System;
using System.Linq;

using FTD2XX_NET;
using System.IO.Ports;

namespace PressRightLib
{
    /// <summary>
    /// Gestione porta Usb
    /// </summary>
    public class UsbPortV2
    {
        /// <summary>
        /// The FTDI object is static, so every UsbPortV2 instance shares one device handle. Open,
        /// Close, IsOpen and the read/write calls on any instance act on the same device.
        /// </summary>
        private static FTDI Ftdi = new FTDI();
        /// <summary>
        /// This starts empty rather than null, and it is replaced only by a successful Scan.
        /// </summary>
        private static String[] listSN = new String[0];
        /// <summary>
        /// Lista dei dispositivi disponibili sulla porta
        /// </summary>
        public static String[] Devices { get { return listSN; } }

        /// <summary>
        /// Baudrate della porta usb
        /// </summary>
        public UInt32 BaudRate = 9600;
        /// <summary>
        /// Bit per carattere
        /// </summary>
        public int DataBits = 8;
        /// <summary>
        /// Bit di stop
        /// </summary>
        public StopBits StopBits = StopBits.One;
        /// <summary>
        /// Parità
        /// </summary>
        public Parity Parity = Parity.None;
        /// <summary>
        /// Descrizione del device USB
        /// </summary>
        public string Description = "";
        /// <summary>
        /// Modello del device
        /// </summary>
        public string Manufaturer = "CYNEBEX";
        /// <summary>
        /// ID del produttore
        /// </summary>
        public string ManufaturerID = "MR";
        /// <summary>
        /// tempo massimo di attesa per la ricezione del carattere
        /// </summary>
        public UInt32 ReadTimeout = 1000;
        /// <summary>
        /// abilitazione della linea di richiesta trasmissione
        /// </summary>
        public bool RtsEnable = false;

        /// <summary>
        /// Apri porta ed inizializza
        /// </summary>
        /// <param name="SerialNumber"></param>
        public void Open(string SerialNumber)
        {
            // Set Usb Port
            switch (StopBits)
            {
                // Only one or two stop bits are mapped. Other values throw before the device is
                // opened.
                case StopBits.One:
                    Ftdi.FT_Current_StopBits = FTDI.FT_STOP_BITS.FT_STOP_BITS_1;
                    break;
                case StopBits.Two:
                    Ftdi.FT_Current_StopBits = FTDI.FT_STOP_BITS.FT_STOP_BITS_2;
                    break;
                default:
                    throw new Exception("Stop Bits number not supported");
            }
            switch (Parity)
            {
                case Parity.Even:
                    Ftdi.FT_Current_Parity = FTDI.FT_PARITY.FT_PARITY_EVEN;
                    break;
                case Parity.Mark:
                    Ftdi.FT_Current_Parity = FTDI.FT_PARITY.FT_PARITY_MARK;
                    break;
                case Parity.None:
                    Ftdi.FT_Current_Parity = FTDI.FT_PARITY.FT_PARITY_NONE;
                    break;
                case Parity.Odd:
                    Ftdi.FT_Current_Parity = FTDI.FT_PARITY.FT_PARITY_ODD;
                    break;
                case Parity.Space:
                    Ftdi.FT_Current_Parity = FTDI.FT_PARITY.FT_PARITY_SPACE;
                    break;
                default:
                    throw new Exception("Parity mode not supported");
            }
            // All settings are validated before OpenBySerialNumber, so an unsupported stop-bit or
            // parity value never touches the device.
            Ftdi.FT_Current_BaudRate = BaudRate;
            if (Ftdi.OpenBySerialNumber(SerialNumber) != FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception(FTDI.msgtext);
            }
            // The read timeout comes from ReadTimeout in milliseconds; the write timeout is fixed
            // at 1000 ms.
            if (Ftdi.SetTimeouts(ReadTimeout, 1000) != FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception(FTDI.msgtext);
            }
        }

        /// <summary>
        /// Chiudi porta
        /// </summary>
        public void Close()
        {
            if (Ftdi.Close() != FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception(FTDI.msgtext);
            }
        }

        /// <summary>
        /// Return true if port is open
        /// </summary>
        public bool IsOpen { get { return Ftdi.IsOpen; } }

        /// <summary>
        /// Leggi byte dalla porta usb
        /// </summary>
        public byte ReadByte()
        {
            byte[] buff = new byte[1];
            UInt32 numBytesRead;

            if (Ftdi.Read(buff, 1, out numBytesRead) != FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception(FTDI.msgtext);
            }

            // D2XX returns FT_OK when the timeout expires with fewer bytes read, so the byte count
            // is what detects a timeout.
            if (numBytesRead != 1)
            {
                throw new Exception("Usb Read Byte Time Out");
            }

            return buff[0];
        }

        /// <summary>
        /// Read bytes from usb port
        /// </summary>
        public void ReadBytes(byte[] buffer, int count)
        {
            UInt32 numBytesRead;

            if (Ftdi.Read(buffer, (UInt32)count, out numBytesRead) != FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception(FTDI.msgtext);
            }

            // As in ReadByte, a short read still returns FT_OK and is reported here as a timeout.
            // count must not exceed buffer.Length.
            if (numBytesRead != count)
            {
                throw new Exception("Usb Read Bytes Time Out");
            }
        }

        /// <summary>
        /// Read all bytes on usb buffer and Copy inside buffer
        /// </summary>
        /// <param name="recived">array of read bytes</param>
        /// <param name="maxLen">max len of buffer</param>
        public void Read(out byte[] recived, int maxLen)
        {
            // Unlike ReadBytes, a short read is not an error. recived holds only what arrived
            // before the timeout and may be empty.
            byte[] buffer = new byte[maxLen];
            UInt32 numBytesRead;

            if (Ftdi.Read(buffer, (UInt32)maxLen, out numBytesRead) != FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception(FTDI.msgtext);
            }

            recived = new byte[numBytesRead];

            Buffer.BlockCopy(buffer, 0, recived, 0, (int)numBytesRead);
        }

        /// <summary>
        /// Write bytes on usb buffer
        /// </summary>
        /// <param name="buffer">array of byte to write</param>
        public void Write(byte[] buffer, int count)
        {
            UInt32 numBytesWritten;

            if (Ftdi.Write(buffer, count, out numBytesWritten) != FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception(FTDI.msgtext);
            }
            // A partial write returns FT_OK, so the written count is checked separately.
            if (numBytesWritten != count)
            {
                throw new Exception("Usb Write Bytes Time Out");
            }
        }

        /// <summary>
        /// Annulla ricezione dal buffer della porta
        /// </summary>
        public void DiscardInBuffer()
        {
            // Purge mask 1 is the D2XX receive-buffer flag, so only pending input is dropped and
            // queued output is kept.
            if (Ftdi.Purge(1) != FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception(FTDI.msgtext);
            }
        }

        /// <summary>
        /// Rescan di tutti i device collegati al PC con driver ftdi caricato
        /// </summary>
        public static void Rescan()
        {
            Ftdi.Rescan();
        }

        /// <summary>
        /// Ottieni l'elenco dei device disponibili
        /// </summary>
        /// <returns> true if succcess</returns>
        public static bool Scan()
        {
            // The list holds up to 127 entries. GetDeviceList fills it from the front and leaves
            // unused entries null, so the first null marks the end.
            FTDI.FT_DEVICE_INFO_NODE [] node = new FTDI.FT_DEVICE_INFO_NODE[127];
            bool scan = (Ftdi.GetDeviceList(node) == FTDI.FT_STATUS.FT_OK);

            if (scan)
            {
                int n;
                for (n = 0; n < node.Count(); n++)
                    if (node[n] == null)
                        break;

                // If GetDeviceList fails, listSN keeps the previous scan's serial numbers.
                listSN = new String[n];

                for (n = 0; n < listSN.Count(); n++)
                    listSN[n] = node[n].SerialNumber;
            }

            return scan;
        }

        /// <summary>
        /// Program EEPROM Of port
        /// </summary>
        /// <param name="serialNumber">Seril number new</param>
        /// <param name="description">Description new</param>
        public void Program_EEPROM(string serialNumber, String description)
        {
            // The current FT232R EEPROM is read first so that fields not set here keep their
            // stored values. A device must already be open.
            FTDI.FT232R_EEPROM_STRUCTURE eepromData = new FTDI.FT232R_EEPROM_STRUCTURE();

            if (Ftdi.ReadFT232REEPROM(eepromData) != FTDI.FT_STATUS.FT_OK)
                throw new Exception(FTDI.msgtext);

            // MaxPower is in mA in the D2XX EEPROM structure.
            eepromData.MaxPower = 10;
            eepromData.SelfPowered = true;
            // This makes the device load the D2XX driver rather than the virtual COM port driver.
            eepromData.RIsD2XX = true;
            eepromData.Description = description;
            eepromData.SerialNumber = serialNumber;

            if (Ftdi.WriteFT232REEPROM(eepromData) != FTDI.FT_STATUS.FT_OK)
                throw new Exception(FTDI.msgtext);
        }
    }
}
