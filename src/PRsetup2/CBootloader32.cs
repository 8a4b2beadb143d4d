using System;
using System.Net;
using System.Net.Sockets;

namespace PRsetup2
{
    /// <summary>
    /// Client of the 32-bit bootloader of the bridge and display (VGA) boards, reached over UDP at
    /// "IP:address[:port]", port 6234 when none is given. Its hex and CRC half is CHexManager: the
    /// file is read and checked there, its records go to the bootloader one by one, and the CRC of
    /// the programmed span is compared with CHexManager's.
    /// Wire format: one datagram a request and one a reply, both starting with the command byte;
    /// numbers little-endian.
    ///   01                      boot info      -> 01 major minor
    ///   02                      erase flash    -> 02 (the whole application flash back to FF)
    ///   03 record               program        -> 03 (one Intel HEX record as bytes: length,
    ///                                               address high and low, type, data, checksum)
    ///   04 start(4) length(4)   CRC of a span  -> 04 crc(2) (CHexManager's CRC-16)
    ///   05                      jump to the program, no reply
    /// </summary>
    public class CBootloader32
    {
        public const int PortaBootloader = 6234;

        private const int Timeout = 1000;
        private const int TimeoutCancellazione = 10000;

        private UdpClient udp;
        private readonly CHexManager hex = new CHexManager();
        private uint inizio, lunghezza;
        private ushort crc;

        /// <summary>
        /// The bootloader's release, major in the high byte, from ReadBootInfo.
        /// </summary>
        public int Release { get; private set; }

        public bool OpenPort(string porta)
        {
            ClosePort();
            try
            {
                if (!porta.StartsWith("IP:")) return false;
                string[] pstr = porta.Substring(3).Split(':');
                udp = new UdpClient();
                udp.Connect(IPAddress.Parse(pstr[0]), pstr.Length >= 2 ? int.Parse(pstr[1]) : PortaBootloader);
                return true;
            }
            catch (Exception)
            {
                ClosePort();
                return false;
            }
        }

        public void ClosePort()
        {
            if (udp != null) udp.Close();
            udp = null;
        }

        public bool ReadBootInfo()
        {
            byte[] risposta = Invia(new byte[] { 1 }, Timeout);
            if (risposta == null || risposta.Length < 3) return false;
            Release = risposta[1] << 8 | risposta[2];
            return true;
        }

        /// <summary>
        /// Reads the file and works out the span and CRC to verify; a line that is not a record
        /// refuses the file before anything is erased.
        /// </summary>
        public bool LoadFile(string fileHex)
        {
            try
            {
                hex.LoadFile(fileHex);
                hex.VerifyFlash(out inizio, out lunghezza, out crc);
                return hex.Completato;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool EraseFlash()
        {
            return Invia(new byte[] { 2 }, TimeoutCancellazione) != null;
        }

        /// <summary>
        /// Sends every record of the file, then asks the CRC of the span and compares it.
        /// </summary>
        public bool ProgramFlash(IProgress<float> progress)
        {
            byte[] record = new byte[300];
            ushort letti;
            hex.ResetHexFilePointer();
            while ((letti = hex.GetNextHexRecord(ref record, 0, record.Length)) != 0)
            {
                byte[] richiesta = new byte[letti + 1];
                richiesta[0] = 3;
                Array.Copy(record, 0, richiesta, 1, letti);
                if (Invia(richiesta, Timeout) == null) return false;
                progress?.Report(hex.HexCurrLineNo * 100f / hex.HexTotalLines);
            }

            byte[] verifica = new byte[9];
            verifica[0] = 4;
            BitConverter.GetBytes(inizio).CopyTo(verifica, 1);
            BitConverter.GetBytes(lunghezza).CopyTo(verifica, 5);
            byte[] risposta = Invia(verifica, Timeout);
            return hex.Completato && risposta != null && risposta.Length >= 3 && BitConverter.ToUInt16(risposta, 1) == crc;
        }

        public bool StartProgram()
        {
            try
            {
                udp.Send(new byte[] { 5 }, 1);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// One request, one reply of the same command; null on a timeout or an error.
        /// </summary>
        private byte[] Invia(byte[] richiesta, int timeout)
        {
            try
            {
                udp.Client.ReceiveTimeout = timeout;
                udp.Send(richiesta, richiesta.Length);
                IPEndPoint da = null;
                byte[] risposta = udp.Receive(ref da);
                return risposta.Length > 0 && risposta[0] == richiesta[0] ? risposta : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
