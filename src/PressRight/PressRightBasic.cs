/*
 * Drives a press controller over a serial, USB or TCP link through one class that owns the
 * connection, two 32-byte frame buffers and a character codec. Most commands put a length byte and
 * a command into buffTX. Invia then adds a checksum, sends the frame with echo checking through
 * SendBytes, and unpacks the checked reply into buffRX for the caller to read. Callers open a
 * port, then run ReadProtocol (which picks the transmit mode) and ReadRelease (which builds the
 * character maps) before the memory, text or sub-device commands. A separate set of raw methods
 * builds unframed packets in Pacchetto for a bootloader exchange.
 */
using CommLibrary;
namespace PressRight
{

    using System;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading;
    using System.Collections.Generic;
    using PressRightLib;

    public class PressRightBasic
    {
        /// <summary>
        /// Command codes for the framed protocol; each constant's name carries its decimal value,
        /// e.g. cmd39 is 0x27.
        /// </summary>
        private const byte cmd01 = 0x01;
        private const byte cmd12 = 0x0C;
        private const byte cmd14 = 0x0E;
        private const byte cmd19 = 0x13;
        private const byte cmd31 = 0x1F;
        private const byte cmd39 = 0x27;
        private const byte cmd40 = 0x28;
        private const byte cmd41 = 0x29;
        private const byte cmd43 = 0x2b;
        private const byte cmd44 = 0x2C;
        private const byte cmd49 = 0x31;

        /// <summary>
        /// Shared transmit and receive frames for every framed command, so calls on one instance
        /// must not overlap; byte 0 holds the length, and Invia refuses replies whose length byte
        /// reaches 32.
        /// </summary>
        private byte[] buffTX = new byte[32];
        private byte[] buffRX = new byte[32];

        /// <summary>
        /// When true, SendBytes writes a whole frame at once and checks the echo afterwards;
        /// ReadProtocol sets it for protocols above 40 and each OpenPort clears it.
        /// </summary>
        private bool fastTX = false;
        private GenericComm Comm1 = new GenericComm();
        /// <summary>
        /// Filled only by CreaMappaCaratteri; until then they are empty, so EncodeCharacter throws
        /// for everything except tab, newline and the angle brackets handled for old releases.
        /// </summary>
        private Dictionary<char, byte> encodeMap = new Dictionary<char, byte>();
        private Dictionary<byte, char> decodeMap = new Dictionary<byte, char>();

        /// <summary>
        /// Outgoing bootloader packet; FirstByte restarts it, AddByte appends, and InviaPacchetto
        /// sends dimPacchetto bytes and then empties it.
        /// </summary>
        private byte[] Pacchetto = new byte[256];
        private int dimPacchetto = 0;

        /// <summary>
        /// Filled from device replies: Protocol and Extension by ReadProtocol, the release values
        /// by ReadRelease, and the sizes and counts from DimTestaFase down by ReadInfoHardware.
        /// </summary>
        public int Protocol { get; private set; }
        public int Extension { get; private set; }
        public int Release { get; private set; }
        public int BridgeRelease { get; private set; }
        public int VioRelease { get; private set; }
        public int CylChipRelease { get; private set; }
        public int CylChipProtocol { get; private set; }
        public int DisplayRelease { get; private set; }
        public int DisplayProtocol { get; private set; }
        public int BridgeProtocol { get; private set; }
        public int DimTestaFase { get; private set; }
        public int MaxPuntiBordo { get; private set; }
        public int MaxNumCheckPoint { get; private set; }
        public int DimCheckPoint { get; private set; }
        public int DimTestaCurva { get; private set; }
        public bool PressaElettrica { get; private set; }
        public int DimDatiExtra { get; private set; }
        public int MaxNumInput { get; private set; }
        public int MaxNumOutput { get; private set; }
        public uint NVRamSize { get; private set; }
        public int DimNomeStrumento { get; private set; }
        public int MaxNumJobCode { get; private set; }
        public int DimJobCode { get; private set; }
        public int offsetCopiaCodicePezzo { get; private set; }
        public int FieldBusMemorySize { get; private set; }
        public int MyBufferSize { get; private set; }
        public int MaxNumPhases { get; private set; }

        public PressRightBasic()
        {
            Protocol = 0;
            Extension = 0;
        }

        /// <summary>
        /// The finalizer closes the link in case the owner never called ClosePort.
        /// </summary>
        ~PressRightBasic()
        {
            ClosePort();
        }

        /// <summary>
        /// Port strings take the forms "USB:name", "IP:host" or "IP:host:port" (port 1001 by
        /// default), or start with "COM"; any string shorter than four characters makes Substring
        /// throw before the prefix is checked.
        /// </summary>
        public void OpenPort(string Port)
        {
            fastTX = false;
            if (Port.Substring(0, 4) == "USB:")
            {
                Comm1.OpenUSB(Port.Substring(4), 115200, 8, GenericComm.StopBits.One, GenericComm.Parity.None);
            }
            else if (Port.Substring(0, 3) == "IP:")
            {
                string[] ips = Port.Substring(3).Split(':');
                int porta = 1001;

                if (ips.Count() >= 2)
                    porta = int.Parse(ips[1]);

                // TCP reads wait 500 ms, while serial ports use 50 ms; the USB branch sets no
                // timeout here.
                Comm1.ReadTimeout = 500;
                Comm1.Connect(IPAddress.Parse(ips[0]), porta);
                // Only this variant writes a zero byte right after the TCP connect; OpenPort22
                // skips it.
                Comm1.WriteByte(0x00);
            }
            else if (Port.Substring(0, 3) == "COM")
            {
                Comm1.ReadTimeout = 50;
                Comm1.Open(Port, 115200, 8, GenericComm.StopBits.One, GenericComm.Parity.None);
            }
            else
            {
                throw new Exception("Press Right wrong comm port");
            }
            
            // Drops anything already received while opening, so the first reply is read from a
            // clean buffer.
            Comm1.DiscardInBuffer();
        }

        /// <summary>
        /// Same as OpenPort except that no zero byte is written after a TCP connect.
        /// </summary>
        public void OpenPort22(string Port)
        {
            fastTX = false;
            if (Port.Substring(0, 4) == "USB:")
            {
                Comm1.OpenUSB(Port.Substring(4), 115200, 8, GenericComm.StopBits.One, GenericComm.Parity.None);
            }
            else if (Port.Substring(0, 3) == "IP:")
            {
                string[] ips = Port.Substring(3).Split(':');
                int porta = 1001;

                if (ips.Count() >= 2) 
                    porta = int.Parse(ips[1]);

                Comm1.ReadTimeout = 500;
                Comm1.Connect(IPAddress.Parse(ips[0]), porta);
            }
            else if (Port.Substring(0, 3) == "COM")
            {
                Comm1.ReadTimeout = 50;
                Comm1.Open(Port, 115200, 8, GenericComm.StopBits.One, GenericComm.Parity.None);
            }
            else
            {
                throw new Exception("Press Right wrong comm port");
            }

            Comm1.DiscardInBuffer();
        }

        public void ClosePort()
        {
            Comm1.Close();
        }

        /// <summary>
        /// Writes 255 zero bytes, which covers the largest length a one-byte frame header can
        /// announce, then waits and drops every echo. The link counts as back in step only if one
        /// more zero byte comes back as zero.
        /// </summary>
        public bool AbortComm()
        {
            for (int x = 1; x <= 255; x++)
            {
                Comm1.WriteByte(0x00);
            }

            Thread.Sleep(500);
            Comm1.DiscardInBuffer();

            Comm1.WriteByte(0x00);
            return Comm1.ReadByte() == 0x00;
        }

        /// <summary>
        /// Sends the cmd19 frame with argument 1 by hand, pausing 10 ms between bytes and reading
        /// neither echo nor reply; once the length is bumped from 2 to 3, the checksum is 3 + 0x13
        /// + 1 = 0x17.
        /// </summary>
        public void RestartCPU()
        {
            int Cks = 0x00;

            buffTX[0] = 0x02;
            buffTX[1] = cmd19;
            buffTX[2] = 0x01;

            buffTX[0]++;
            for (int i = 0; i < buffTX[0]; i++)
                Cks = (Cks + buffTX[i]) & 0xFF;
            if (Cks == 0)
                Cks = 0x01;

            Comm1.WriteByte(buffTX[0]);
            Thread.Sleep(10);
            Comm1.WriteByte(buffTX[1]);
            Thread.Sleep(10);
            Comm1.WriteByte(buffTX[2]);
            Thread.Sleep(10);
            Comm1.WriteByte((byte)Cks);
            Thread.Sleep(10);
        }

        /// <summary>
        /// Unlike RestartCPU, this goes through Invia, so it waits for echo and reply; the argument
        /// is 0 when AlsoBridge is set, otherwise 1.
        /// </summary>
        public void ResetCPU(bool AlsoBridge)
        {
            buffTX[0] = 0x02;
            buffTX[1] = cmd19;
            if (AlsoBridge)
                buffTX[2] = 0;
            else
                buffTX[2] = 0x01;
            Invia();
        }

        public void DiscardInBuffer()
        {
            Comm1.DiscardInBuffer();
        }

        /// <summary>
        /// Expects a two-byte reply of extension then protocol. fastTX is set before the support
        /// checks, and an extension below 62 or a protocol below 41 throws, so only protocol 41 and
        /// up pass.
        /// </summary>
        public void ReadProtocol()
        {
            buffTX[0] = 0x01;
            buffTX[1] = cmd01;
            Invia();
            if (buffRX[0] != 0x02)
            {
                throw new Exception("Press Right reading protocol fail");
            }

            Extension = buffRX[1];
            Protocol = buffRX[2];

            if (Protocol > 40)
                fastTX = true;

            if (Extension < 62)
            {
                throw new Exception("The Press Right connected is no more supported, ask Contoso Automation");
            }

            if (Protocol < 41)
            {
                throw new Exception("The Press Right connected is no more supported, ask Contoso Automation");
            }
        }

        /// <summary>
        /// Every value is zeroed first, so fields the reply is too short to carry stay 0. The reply
        /// length in buffRX[0] decides which optional fields are read: e.g. a 6-byte reply fills
        /// Release, VioRelease, DisplayRelease and DisplayProtocol but leaves the bridge and chip
        /// fields at 0.
        /// </summary>
        public void ReadRelease()
        {
            Release = 0;
            VioRelease = 0;
            DisplayRelease = 0;
            DisplayProtocol = 0;
            CylChipRelease = 0;
            CylChipProtocol = 0;
            BridgeRelease = 0;
            BridgeProtocol = 0;

            buffTX[0] = 0x01;
            buffTX[1] = cmd12;
            Invia();
            if (buffRX[0] < 0x02)
            {
                throw new Exception("Press Right reading release fail");
            }

            // Reply bytes 1 and 2 form the 16-bit release through BitConverter, which follows the
            // host's byte order.
            Release = BitConverter.ToUInt16(buffRX, 1);

            if (buffRX[0] >= 0x03)
                VioRelease = buffRX[3];

            if (buffRX[0] >= 0x04)
                DisplayRelease = buffRX[4];

            if (buffRX[0] >= 0x06)
                DisplayProtocol = BitConverter.ToUInt16(buffRX, 5);

            if (buffRX[0] >= 0x07)
                BridgeRelease = buffRX[7];

            if (buffRX[0] >= 0x08)
                BridgeProtocol = buffRX[8];

            if (buffRX[0] >= 0x09)
                CylChipRelease = buffRX[9];

            if (buffRX[0] >= 0x0A)
                CylChipProtocol = buffRX[10];

            // Display firmware above 19 switches on the Cyrillic character layout.
            CreaMappaCaratteri(DisplayRelease > 19);
        }

        /// <summary>
        /// Reads three bytes as an unsigned value with a zero top byte, in the host's byte order;
        /// on a little-endian host the bytes 0x10, 0x27, 0x00 give 10000.
        /// </summary>
        public static UInt32 ToUInt24(byte[] buff, int start)
        {
            byte[] BuffTemp = new byte[4];

            BuffTemp[0] = buff[start];
            BuffTemp[1] = buff[start + 1];
            BuffTemp[2] = buff[start + 2];
            BuffTemp[3] = 0x00;

            return BitConverter.ToUInt32(BuffTemp, 0);
        }

        /// <summary>
        /// Defaults are set first for every value the two replies may not carry. The cmd39 reply
        /// must hold at least 6 bytes, and each later field is read only when the length reaches
        /// it: e.g. a 10-byte reply also sets the input and output counts but keeps the default
        /// NVRamSize.
        /// </summary>
        public void ReadInfoHardware()
        {

            DimNomeStrumento = 13;
            MaxNumJobCode = 13;
            MaxNumInput = 10;
            MaxNumOutput = 8;
            DimDatiExtra = 0;
            NVRamSize = 4 * 128192;
            DimJobCode = 13;
            DimCheckPoint = 7;
            offsetCopiaCodicePezzo = 44;
            FieldBusMemorySize = 0;
            MyBufferSize = 0;
            MaxNumPhases = 4;

            buffTX[0] = 0x01;
            buffTX[1] = cmd39;
            Invia();
            if (buffRX[0] < 0x06)
            {
                throw new Exception("Press Right reading hardware configuration command 39 fail");
            }

            // A zero here keeps the default of 7.
            if (buffRX[1] > 0)
                DimCheckPoint = buffRX[1];

            DimTestaFase = buffRX[2];
            MaxPuntiBordo = buffRX[3];
            MaxNumCheckPoint = buffRX[4];
            DimTestaCurva = buffRX[5];
            // Only bit 3 (value 8) of the flags byte is used, to mark an electric press.
            PressaElettrica = (buffRX[6] & 8) != 0;

            if (buffRX[0] >= 0x07)
                DimDatiExtra = buffRX[7];

            if (buffRX[0] >= 0x0A)
            {
                MaxNumInput = buffRX[9];
                MaxNumOutput = buffRX[10];
            }

            if (buffRX[0] >= 0x0E)
                NVRamSize = ToUInt24(buffRX, 12);

            if (buffRX[0] >= 0x0F)
                DimJobCode = buffRX[15];

            if (buffRX[0] >= 0x010)
                offsetCopiaCodicePezzo = buffRX[16];

            if (buffRX[0] >= 0x012)
                FieldBusMemorySize = BitConverter.ToUInt16(buffRX, 17);

            if (buffRX[0] >= 0x014)
                MyBufferSize = BitConverter.ToUInt16(buffRX, 19);

            if (buffRX[0] >= 0x015)
                MaxNumPhases = buffRX[21];

            // The second command, cmd49, supplies the name length and job-code count, overriding
            // their defaults of 13; its reply needs at least 2 bytes.
            buffTX[0] = 0x01;
            buffTX[1] = cmd49;
            Invia();
            if (buffRX[0] < 0x02)
            {
                throw new Exception("Press Right reading hardware configuration command 49 fail");
            }

            DimNomeStrumento = buffRX[1];
            MaxNumJobCode = buffRX[2];
        }

        /// <summary>
        /// Issues one cmd44 round trip per byte, so count bytes cost count frames; buffer must hold
        /// count bytes.
        /// </summary>
        public void ReadFSRMemory(uint address, byte[] buffer, int count)
        {
            int i = 0;
            uint addr = address;

            while (i < count)
            {
                buffer[i] = ReadFSRByte(addr);
                i++;
                addr++;
            }
        }

        /// <summary>
        /// Sub-command 1 reads one byte; only the low 16 bits of the address are sent.
        /// </summary>
        public byte ReadFSRByte(uint address)
        {
            byte[] BufAddr = BitConverter.GetBytes(address);
            
            buffTX[0] = 0x04;
            buffTX[1] = cmd44;
            buffTX[2] = 0x01;
            buffTX[3] = BufAddr[0];
            buffTX[4] = BufAddr[1];
            Invia();
            if (buffRX[0] != 0x01)
            {
                throw new Exception("Press Right reading FSR fail");
            }

            return buffRX[1];
        }

        /// <summary>
        /// Sub-command 2 sends two zero bytes and the fixed 0xA1 before the value; the device must
        /// answer with a single byte equal to 1.
        /// </summary>
        private void WriteFSRByte(uint address, byte value)
        {
            byte[] BufAddr = BitConverter.GetBytes(address);

            buffTX[0] = 0x08;
            buffTX[1] = cmd44;
            buffTX[2] = 0x02;
            buffTX[3] = BufAddr[0];
            buffTX[4] = BufAddr[1];
            buffTX[5] = 0x00;
            buffTX[6] = 0x00;
            buffTX[7] = 0xA1;
            buffTX[8] = value;
            Invia();
            if ((buffRX[0] != 0x01) || (buffRX[1] != 1))
            {
                throw new Exception("Press Right writing FSR fail");
            }
        }

        /// <summary>
        /// The device decides how many bytes each cmd41 request returns, and the loop advances by
        /// that amount. E.g. with count 5 and 4-byte replies, the first reply fills 4 bytes and the
        /// second copies 1 and ignores the rest. An empty reply throws instead of repeating the
        /// same address.
        /// </summary>
        public void ReadNonVolatileMemory(uint address, byte[] buffer, int count)
        {
            int i = 0;
            uint addr = address;

            while (i < count)
            {
                
                // The address goes out as its low three bytes, which limits it to 24 bits.
                byte[] BufAddr = BitConverter.GetBytes(addr);
                buffTX[0] = 0x04;
                buffTX[1] = cmd41;
                buffTX[2] = BufAddr[0];
                buffTX[3] = BufAddr[1];
                buffTX[4] = BufAddr[2];
                Invia();
                if (buffRX[0] == 0)
                {
                    throw new Exception("Press-Right reading PRam (CMD41) fail");
                }

                for (int j = 0; j < buffRX[0]; j++)
                {
                    if((i + j) >= count)
                    {
                        break;
                    }
                    buffer[i + j] = buffRX[j + 1];
                }
                i += buffRX[0];
                addr += buffRX[0];
            }
        }

        /// <summary>
        /// Reads three stored bytes and widens them with a zero top byte, as ToUInt24 does.
        /// </summary>
        public uint ReadNonVolatileMemory3byte(uint address)
        {
            byte[] buf = new byte[4];
            ReadNonVolatileMemory(address, buf, 3);
            buf[3] = 0x00;
            return BitConverter.ToUInt32(buf, 0);
        }

        /// <summary>
        /// Sends full 10-byte blocks with cmd40 (length byte 14 = command, three address bytes and
        /// ten data bytes) and writes any remainder one byte at a time with cmd14. E.g. count 23
        /// gives two block frames and three single-byte frames. Replies are checked only by Invia's
        /// framing, not for content.
        /// </summary>
        public void WriteNonVolatileMemory(uint address, byte[] buffer, int start, int count)
        {
            int i = 0;
            uint addr = address;
            
            while ((count - i) >= 0x0A)
            {
                byte[] BufAddr = BitConverter.GetBytes(addr);

                buffTX[0] = 0x0E;
                buffTX[1] = cmd40;
                buffTX[2] = BufAddr[0];
                buffTX[3] = BufAddr[1];
                buffTX[4] = BufAddr[2];

                for (int j = 0; j < 0x0A; j++)
                {
                    buffTX[j + 5] = buffer[start + i + j];
                }
                Invia();
                i += 0x0A;
                addr += 0x0A;
            }

            while (i < count)
            {
                WriteNonVolatileMemory1byte(addr++, buffer[start + i]);
                i++;
            }
        }

        private void WriteNonVolatileMemory1byte(uint address, byte value)
        {
            byte[] BufAddr = BitConverter.GetBytes(address);

            buffTX[0] = 0x05;
            buffTX[1] = cmd14;
            buffTX[2] = BufAddr[0];
            buffTX[3] = BufAddr[1];
            buffTX[4] = BufAddr[2];
            buffTX[5] = value;
            Invia();
        }

        /// <summary>
        /// Writes the value's two bytes in BitConverter order as two separate single-byte frames.
        /// </summary>
        private void WriteNonVolatileMemoryUInt16(uint address, UInt16 value)
        {
            byte[] BufArr = BitConverter.GetBytes(value);

            WriteNonVolatileMemory1byte(address, BufArr[0]);
            WriteNonVolatileMemory1byte(address + 1, BufArr[1]);
        }

        /// <summary>
        /// Stores a length-prefixed string truncated to lenmax, so it uses at most lenmax + 1
        /// bytes. E.g. an 11-character name with lenmax 10 writes prefix 10 and the first ten
        /// codes. A character missing from the map makes EncodeString throw before anything is
        /// written.
        /// </summary>
        private void WriteNonVolatileMemoryString(uint address, string text, byte lenmax)
        {
            byte[] buffertx = new byte[lenmax + 1];
            byte[] text_enc = EncodeString(text);
            int i;

            buffertx[0] = (byte)text_enc.Length;
            if (buffertx[0] > lenmax)
                buffertx[0] = lenmax;

            for (i = 0; i < buffertx[0]; i++)
                buffertx[i + 1] = text_enc[i];

            WriteNonVolatileMemory(address, buffertx, 0, buffertx[0] + 1);
        }

        /// <summary>
        /// Sends lentx bytes to the chip device under sub-command 0x11 and then polls status; the
        /// frame's checksum lands at buffTX index lentx + 5, so lentx must stay at 26 or below to
        /// fit the 32-byte buffer.
        /// </summary>
        public void CylChipCommand(byte[] buffertx, byte lentx, byte[] bufferrx, byte lenrx)
        {
            int i;

            buffTX[0] = (byte)(lentx + 4);
            buffTX[1] = cmd43;
            buffTX[2] = 0x11;
            buffTX[3] = lentx;
            buffTX[4] = lenrx;
            for (i = 0; i < lentx; i++)
            {
                buffTX[i + 5] = buffertx[i];
            }
            Invia();
            
            if (buffRX[0] != 0x01 || buffRX[1] != 1)
            {
                throw new Exception("Press Right reading CylChip fail");
            }

            Thread.Sleep(1);

            // Polls up to 100 times with no pause beyond the round trip. Status bit 0x04 means a
            // chip error; bit 0x02 means the answer is ready, and it is fetched with sub-command
            // 2.
            for (i = 0; i < 100; i++)
            {
                buffTX[0] = 0x02;
                buffTX[1] = cmd43;
                buffTX[2] = 0;
                Invia();
                
                if (buffRX[0] != 0x01)
                {
                    throw new Exception("Press Right reading CylChip fail");
                }

                if ((buffRX[1] & 0x04) != 0)
                {
                    throw new Exception("CylChip communication error");
                }

                if ((buffRX[1] & 0x02) != 0)
                {
                    buffTX[0] = 0x02;
                    buffTX[1] = cmd43;
                    buffTX[2] = 0x02;
                    Invia();
                    if (buffRX[0] < lenrx + 2)
                    {
                        throw new Exception("Press Right reading Display Controller fail");
                    }

                    // The answer data starts at payload byte 3, so lenrx + 2 bytes must be there.
                    for (i = 0; i < lenrx; i++)
                        bufferrx[i] = buffRX[i + 3];

                    return;

                }
            }

            // Reached when none of the polls saw the ready bit.
            throw new Exception("CylChip response time out");
        }

        /// <summary>
        /// Writes an admin record: flag 1, the 16-bit password, the name as a length byte plus up
        /// to 10 codes at offsets 3 to 13, and 65535 at offset 14. Protocol 42 and later keep the
        /// record at 1087; older firmware holds a 24-bit pointer to it at 0x26.
        /// </summary>
        public void InitUsersList(string AdminName, UInt16 Password)
        {
            if (Protocol >= 42)
            {
                uint NVramAddress = 1087;
                WriteNonVolatileMemory1byte(NVramAddress, 0x01);
                WriteNonVolatileMemoryUInt16(NVramAddress + 1, Password);
                WriteNonVolatileMemoryString(NVramAddress + 3, AdminName, 10);
                WriteNonVolatileMemoryUInt16(NVramAddress + 14, 65535);
            }
            else
            {
                uint NVramAddress = ReadNonVolatileMemory3byte(0x26);
                WriteNonVolatileMemory1byte(NVramAddress, 0x01);
                WriteNonVolatileMemoryUInt16(NVramAddress + 1, Password);
                WriteNonVolatileMemoryString(NVramAddress + 3, AdminName, 10);
                WriteNonVolatileMemoryUInt16(NVramAddress + 14, 65535);
            }
        }

        /// <summary>
        /// Clears the job area. From protocol 43, a cmd31 reply of at least 10 bytes gives the
        /// area's address in bytes 5 and 6, and three zero bytes are written there; shorter replies
        /// and older protocols only zero the byte at 105.
        /// </summary>
        public void InitJobsMemory()
        {
            if (Protocol >= 43)
            {
                buffTX[0] = 0x01;
                buffTX[1] = cmd31;
                Invia();
                if (buffRX[0] < 0x0A)
                {
                    WriteNonVolatileMemory1byte(105, 0);
                }
                else
                {
                    UInt16 NVramAddress = BitConverter.ToUInt16(buffRX, 5);
                    WriteNonVolatileMemoryUInt16(NVramAddress, 0);
                    WriteNonVolatileMemory1byte((uint)NVramAddress + 2, 0);
                }
            }
            else
            {
                WriteNonVolatileMemory1byte(105, 0);
            }
        }

        /// <summary>
        /// Read-modify-write of FSR byte 0x6CF that sets or clears only bit 6 (0x40); 0xBF is its
        /// complement, so the other bits keep their values.
        /// </summary>
        public void ChangeTestTouchScreen(bool enable)
        {
            byte Buf = ReadFSRByte(0x6CF);

            if (enable)
                Buf |= 0x40;
            else
                Buf &= 0XBF;

            WriteFSRByte(0x6CF, Buf);
        }

        /// <summary>
        /// Forwards lentx bytes to the display controller with sub-command 0x09, or 0x29 when
        /// UlraFast adds 0x20; when lenrx is 0, the acknowledgement ends the call.
        /// </summary>
        public void DisplayControllerComm(byte[] buffertx, byte lentx, byte[] bufferrx, byte lenrx, bool UlraFast = false)
        {
            int j=0;
            byte i = (byte)(lentx + 4);

            buffTX[0] = i;
            buffTX[1] = cmd43;
            buffTX[2] = 0x09;
            if (UlraFast)
                buffTX[2] += 0x20;

            buffTX[3] = lentx;
            buffTX[4] = lenrx;
            for (i = 0; i < lentx; i++)
            {
                buffTX[i + 5] = buffertx[i];
            }
            Invia();
            
            if (buffRX[0] != 0x01 || buffRX[1] != 1)
            {
                throw new Exception("Press Right reading Display Controller fail");
            }

            if (lenrx > 0)
            {
                Thread.Sleep(1);

                for (j = 0; j < 10; j++)     // dieci tentativi
                {
                    // Each attempt polls status, then fetches the answer with sub-command 2 and
                    // accepts it only when bit 0x20 of reply byte 17 is clear; once the attempts
                    // run out, the call throws.
                    buffTX[0] = 0x02;
                    buffTX[1] = cmd43;
                    buffTX[2] = 0;
                    Invia();
                    if (buffRX[0] != 0x01)
                    {
                        throw new Exception("Press Right reading Display Controller fail");
                    }

                    if (buffRX[1] != 0)
                    {
                        buffRX[1] = 12;
                    }

                    buffTX[0] = 0x02;
                    buffTX[1] = cmd43;
                    buffTX[2] = 0x02;
                    Invia();
                    if (buffRX[0] < lenrx)
                    {
                        throw new Exception("Press Right reading Display Controller fail");
                    }

                    if((buffRX[17] & 0x20) == 0)
                    {
                        // Unlike CylChipCommand, the answer is copied starting at reply byte 1.
                        for (i = 0; i < lenrx; i++)
                            bufferrx[i] = buffRX[i + 1];

                        return;
                    }
                }

                throw new Exception("Press Right reading Display Controller answer timeout");
            }
        }

        /// <summary>
        /// Turns buffTX into a full frame. The length byte is bumped to count the checksum, which
        /// is the byte sum of length and body modulo 256, with 0 replaced by 1; e.g. length 1 and
        /// cmd01 become 02 01 03. After the checks, buffRX[0] holds the payload length and
        /// buffRX[1..] the payload.
        /// </summary>
        private void Invia()
        {
            int Cks;
            byte[] buffertemp;

            buffTX[0]++;
            Cks = 0x00;
            for (int i = 0; i < buffTX[0]; i++)
                Cks = (Cks + buffTX[i]) & 0xFF;
            if (Cks == 0)
                Cks = 0x01;
            buffTX[buffTX[0]] = (byte)Cks;

            // Sends the length byte, body and checksum, i.e. buffTX[0] + 1 bytes.
            SendBytes(buffTX[0] + 1);

            buffRX[0] = Comm1.ReadByte();

            // A length byte of 32 or more could overrun buffRX, so it is rejected before reading.
            if (buffRX[0] >= buffRX.Count())
                throw new Exception("Press-Right communication response too long");

            buffertemp = new byte[buffRX[0]];

            // The received length counts the checksum too, so only length - 1 bytes are payload
            // and the last byte of buffertemp is the checksum.
            Comm1.ReadBytes(buffertemp, buffRX[0]);
            for(int i = 0; i < buffRX[0] - 1; i++)
                buffRX[i + 1] = buffertemp[i];

            Cks = 0x00;
            for (int i = 0; i < buffRX[0]; i++)
                Cks = (Cks + buffRX[i]) & 0xFF;
            if (Cks == 0)
                Cks = 0x01;
            // From here on, buffRX[0] counts payload bytes only, which is the form every caller
            // tests.
            buffRX[0]--;

            if (buffertemp[buffRX[0]] != (Cks & 0xFF))
            {
                // Unread bytes are discarded so the next command does not start in the middle of a
                // frame.
                Comm1.DiscardInBuffer();
                throw new Exception("Press-Right communication response check sum error");
            }
        }

        /// <summary>
        /// The device echoes every byte. In fast mode the whole frame is written and the echo is
        /// read back afterwards; otherwise each byte waits for its echo before the next is sent.
        /// The echo lands in buffRX, which Invia then overwrites with the reply.
        /// </summary>
        private void SendBytes(int count)
        {
            if (fastTX)
            {
                Comm1.WriteBytes(buffTX, count);
                Comm1.ReadBytes(buffRX, count);
                for (int i = 0; i < count; i++)
                {
                    if(buffTX[i] != buffRX[i])
                    {
                        Comm1.DiscardInBuffer();
                        throw new Exception("Press-Right communication echo error");
                    }
                }
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    Comm1.WriteByte(buffTX[i]);
                    buffRX[i] = Comm1.ReadByte();
                    if (buffTX[i] != buffRX[i])
                    {
                        throw new Exception("Press-Right communication echo error");
                    }
                }
            }
        }

        /// <summary>
        /// Maps space through code 255 one-to-one in both tables. The Cyrillic layout then puts А–Я
        /// at 128–159 and а–я at 160–191, keeps À–ÿ, and puts °, µ, Ё, ё on the codes of [, ], {
        /// and }. Later entries overwrite earlier ones in decodeMap, so byte 91 then decodes to °,
        /// while encodeMap still maps '[' to 91. The maps are never cleared, so a second call
        /// layers on top of the first.
        /// </summary>
        public void CreaMappaCaratteri(bool conCirillico)
        {
            for (char c = ' '; c <= 255; c++)
                AddMapping(c, c);

            if (conCirillico)
            {
                for (char c = ' '; c <= '~'; c++)
                    AddMapping(c, c);
                for (char c = 'А'; c <= 'Я'; c++)
                    AddMapping(c, c - 1040 + 128);
                for (char c = 'а'; c <= 'я'; c++)
                    AddMapping(c, c - 1072 + 160);
                for (char c = 'À'; c <= 255; c++)
                    AddMapping(c, c);
                AddMapping('°', '[');
                AddMapping('µ', ']');
                AddMapping('Ё', '{');
                AddMapping('ё', '}');
            }
            else
            {
                for (char c = ' '; c <= 255; c++)
                    AddMapping(c, c);
            }
        }

        /// <summary>
        /// Only codes 32 to 255 are accepted; anything else throws.
        /// </summary>
        private void AddMapping(char c, int b)
        {
            if (b < 32 || b > 255)
            {
                throw new ArgumentException(
                    string.Format("Code {0} for the character {1} is not allowed.", b, c));
            }

            encodeMap[c] = (byte)b;
            decodeMap[(byte)b] = c;
        }

        public byte[] EncodeString(string str)
        {
            byte[] result = new byte[str.Length];
            for (int i = 0; i < str.Length; ++i)
            {
                result[i] = EncodeCharacter(str[i]);
            }

            return result;
        }

        /// <summary>
        /// Tab and newline pass through unchanged, and with Release below 389, '&lt;' and '&gt;'
        /// are sent as codes 91 and 93; every other character must be in encodeMap or the call
        /// throws.
        /// </summary>
        public byte EncodeCharacter(char c)
        {
            byte b;

            if (
                        c == '\t'
                     || c == '\n'
                )
                return (byte)c;

            if (Release < 389)
            {
                if (c == '<')
                    return (byte)91;
                if (c == '>')
                    return (byte)93;
            }

            if (encodeMap.TryGetValue(c, out b))
            {
                return b;
            }

            else
                throw new ArgumentException(
                    string.Format("Character {0} is not supported by the codec.", c));
        }

        /// <summary>
        /// Reads a length-prefixed string at start, capping the length at lenmax; it decodes with
        /// Encoding.ASCII rather than decodeMap, so bytes above 127 come back as '?'.
        /// </summary>
        public string DecodeString(byte[] buffer, int start, int lenmax)
        {
            int len = buffer[start];
            if (len > lenmax)
                len = lenmax;
            return Encoding.ASCII.GetString(buffer, start + 1, len);
        }

        /// <summary>
        /// Reverse of EncodeCharacter through decodeMap, without the tab, newline and angle-bracket
        /// special cases.
        /// </summary>
        public char DecodeCharacter(byte b)
        {
            char c;

            if (decodeMap.TryGetValue(b, out c))
            {
                return c;
            }
            else
                throw new ArgumentException(
                    string.Format("Encoded byte {0} is not supported by the codec.", b));
        }

        /// <summary>
        /// Bootloader exchanges bypass Invia: they write single raw bytes with no length, checksum
        /// or echo check.
        /// </summary>
        public byte ReadCpuBootloaderVersion()
        {
            Comm1.WriteByte(0x0A);
            Thread.Sleep(10);
            return Comm1.ReadByte();
        }

        public bool ResetCpuBootloader()
        {
            try
            {
                Comm1.WriteByte(0x0C);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Turns a read failure or timeout into false, with Valore set to 0.
        /// </summary>
        public bool RiceviByte(out byte Valore)
        {
            try
            {
                Valore = Comm1.ReadByte();
            }
            catch (Exception)
            {
                Valore = 0;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Appends the low three bytes of the address to the packet, sends it, and succeeds only if
        /// the next received byte is 1.
        /// </summary>
        public bool SendIndirizzo(int Indirizzo)
        {
            AddAddress(Indirizzo);

            if (InviaPacchetto() == false)
                return false;

            return RiceviOK();
        }

        private bool RiceviOK()
        {
            try
            {
                return Comm1.ReadByte() == 1;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Shifts the byte right by one, rotating the low bit into bit 7, then XORs it with 0x04;
        /// when Indice is 0 or 3 modulo 4, the byte is first XORed with 0x40. E.g. 0x41 at Indice 2
        /// rotates to 0xA0 and goes out as 0xA4.
        /// </summary>
        public void AddByteCodificato(byte Valore, int Indice)
        {
            short Codificato = Valore;

            if (((8 - Indice) & 0x02) == 0)
            {
                Codificato ^= 0x40;
            }

            // For an odd value, adding 255 before halving carries the dropped low bit into bit 7:
            // 0x41 + 255 = 320, halved to 160 = 0xA0.
            if ((Codificato & 0x1) != 0)
            {
                Codificato += 256;
                Codificato -= 1;
            }
            Codificato /= 2;
            Codificato ^= 0x04;
            AddByte((byte)Codificato);
        }

        private void AddByte(byte NewByte)
        {
            Pacchetto[dimPacchetto] = NewByte;
            dimPacchetto++;
        }

        public void FirstByte(byte first)
        {
            Pacchetto[0] = first;
            dimPacchetto = 1;
        }

        /// <summary>
        /// dimPacchetto is reset on both success and failure, so a failed packet must be rebuilt
        /// from FirstByte.
        /// </summary>
        public bool InviaPacchetto()
        {
            try
            {
                Comm1.WriteBytes(Pacchetto, dimPacchetto);
                dimPacchetto = 0;
                return true;
            }
            catch (Exception)
            {
                dimPacchetto = 0;
                return false;
            }
        }

        private void AddAddress(int Indirizzo)
        {
            byte[] Addr;
            Addr = BitConverter.GetBytes(Indirizzo);
            AddByte(Addr[0]);
            AddByte(Addr[1]);
            AddByte(Addr[2]);
        }

        /// <summary>
        /// Starts an erase at Indirizzo with 0x0E and needs two bytes equal to 1: one read inside
        /// SendIndirizzo and one here. Each of the EraseSize / CheckSize blocks is then queried
        /// with 0x12 and must answer the low byte of CheckSize * 255. A zero CheckSize throws
        /// DivideByZeroException; an EraseSize below CheckSize checks nothing and returns true.
        /// </summary>
        public bool EraseBanco(int Indirizzo, UInt16 EraseSize, UInt16 CheckSize)
        {
            byte Valore;
            Int32 Check = 0;

            FirstByte(0x0E);
            if (SendIndirizzo(Indirizzo) == false)
            {
                return false;
            }
            if (RiceviByte(out Valore))
            {
                if (Valore != 1)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            for (int i = 0; i < (EraseSize / CheckSize); i++)
            {

                // CheckSize * 255 equals the sum of CheckSize bytes of 0xFF; e.g. 128 gives 32640,
                // whose low byte is 0x80, and 256 gives 0.
                Check = (CheckSize * 255) & 0xFF;

                FirstByte(0x12);
                if (SendIndirizzo(Indirizzo + (CheckSize * i)) == false)
                {
                    return false;
                }
                if (RiceviByte(out Valore))
                {
                    if (Valore != Check)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }
    }
}
