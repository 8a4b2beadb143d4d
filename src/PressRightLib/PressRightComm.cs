/*
 * Talks to a Press-Right instrument over USB or UDP using a small framed request-and-answer
 * protocol, and reads its firmware, memory layout and live state. Callers build each request in
 * the shared buffTX, where byte 0 is the payload length, followed by the command and its
 * parameters. Invia then frames it with PrepareTxMessage, sends it through InviaUsb or InviaEth,
 * and checks the echoed request and the answer checksum. It leaves the answer in buffRX, with byte
 * 0 turned into the data count, and puts any trailing point data in buffPNT. Calls must come in
 * the order OpenPort, then UnsafeReadInfo (which creates FirmwareInfo), then ReadMemoryStructure,
 * because nearly every later method branches on the protocol and extension numbers or on sizes
 * read there. buffTX, buffRX and buffPNT are shared by all calls, so exchanges on one instance
 * must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BeldeBex;

namespace PressRightLib
{
    /// <summary>
    /// Each instance holds at most one open connection; ComUsb and ComEth, declared at the end,
    /// tell which transport is active.
    /// </summary>
    public class PressRightComm
    {
        #region Costanti
        //Comandi principali
        private const Byte cmd01 = 0x01;
        /// <summary>
        /// Command codes go in byte 1 of buffTX; the number in each name is the decimal value, so
        /// cmd10 is 0x0A and cmd49 is 0x31.
        /// </summary>
        private const Byte cmd04 = 0x04;
        private const Byte cmd05 = 0x05;
        private const Byte cmd06 = 0x06;
        private const Byte cmd07 = 0x07;
        private const Byte cmd08 = 0x08;
        private const Byte cmd09 = 0x09;
        private const Byte cmd10 = 0x0A;
        private const Byte cmd11 = 0x0B;
        private const Byte cmd12 = 0x0C;
        private const Byte cmd14 = 0x0E;
        private const Byte cmd18 = 0x12; // comando FLEX
        private const Byte cmd19 = 0x13; // Version
        private const Byte cmd20 = 0x14; // Gestione dati da editor
        private const Byte cmd21 = 0x15;
        private const Byte cmd28 = 0x1C;
        private const Byte cmd30 = 0x1E;
        private const Byte cmd31 = 0x1F;
        private const Byte cmd39 = 0x27;
        private const Byte cmd40 = 0x28; // Scrive data in NVRam
        private const Byte cmd41 = 0x29; // Legge data da NVRam
        private const Byte cmd42 = 0x2A;
        private const Byte cmd43 = 0x2B;
        private const Byte cmd44 = 0x2C;
        private const Byte cmd48 = 0x30;
        private const Byte cmd49 = 0x31;

        // Sotto-comandi del cmd42 - Gestione lavori da editor
        private const Byte cmd42_renameJob = 1;
        /// <summary>
        /// Subcommand values go in the last parameter byte of a cmd42 request; CambiaLavoro sends
        /// cmd42_selectJobByNum after the two job-number bytes.
        /// </summary>
        private const Byte cmd42_eliminaJob = 2;
        private const Byte cmd42_selectJobByNum = 3;
        private const Byte cmd42_saveJobBufferByNum = 4;
        private const Byte cmd42_creaListaJobs = 5;
        private const Byte cmd42_getNumInLista = 6;
        private const Byte cmd42_getNomeInLista = 7;

        /// <summary>
        /// Receive timeout in milliseconds for the persistent UDP socket; OpenPort sets it to 1000
        /// for IP connections, and DiscardInBuffer restores it after briefly using 1 ms.
        /// </summary>
        private int reciveTimeout; //ricezione con attesa risposta, mS

        /// <summary>
        /// USB transport, created by OpenPort for a "USB:" port name and used directly by InviaUsb
        /// and by the point reception in RiceviPuntuUsb.
        /// </summary>
        private UsbPort USB;
        #endregion

        #region variabili relative alla gestione comunicazione eth
            /// <summary>
            /// Persistent UDP socket opened by OpenPort. Only ReadBytes, ReadBuffer, WriteByte and
            /// DiscardInBuffer use it; framed exchanges through Invia open a fresh socket per
            /// request in SendAndReceiveUdpData.
            /// </summary>
            UdpClient udpClient;
            /// <summary>
            /// Each Receive on the persistent socket overwrites this with the sender of the
            /// datagram; it starts as any address with port 0.
            /// </summary>
            IPEndPoint remoteEndPoint;
            /// <summary>
            /// Destination for WriteByte, built from the address and port parsed in OpenPort.
            /// </summary>
            IPEndPoint targetEndPoint;

        #endregion
        #region proprietà pubbliche
        /// <summary>
        /// UnsafeReadInfo creates this object anew and ReadMemoryStructure fills it. Pass-through
        /// properties such as Protocol and Release read from it, so it must exist before they are
        /// used.
        /// </summary>
        public PressRightFirmwareInfo FirmwareInfo { get; set; }
        /// <summary>
        /// UnsafeReadInfo resets these board release and protocol values to 0, and sets each one
        /// only when the cmd12 answer is long enough to hold it.
        /// </summary>
        public int BridgeRelease { get; private set; }
        public int VioRelease { get; private set; }
        public int CylChipRelease { get; private set; }
        public int CylChipProtocol { get; private set; }
        public int DisplayRelease { get; private set; }
        public int DisplayProtocol { get; private set; }
        public int BridgeProtocol { get; private set; }

        /// <summary>
        /// Start addresses in non-volatile memory of the job area and of the current job.
        /// ReadIndirizzi reads them from cmd30 or, on protocols before 42, from memory address 44.
        /// </summary>
        protected UInt16 AddressLavori { get; private set; }
        protected UInt16 AddressLavoroAttuale { get; private set; }

        /// <summary>
        /// Fifth byte of the signature block read by IsMemoryConfigured; it is stored whether or
        /// not the signature matches.
        /// </summary>
        private int MemoryConfigurationCode { get; set; }

        /// <summary>
        /// Size of the configuration area. ReadIndirizzi takes it as the start of the current-job
        /// area, or of the job area on older answers.
        /// </summary>
        internal UInt16 DimConfigurazione { get; private set; }

        // Struttura dei lavori
        /// <summary>
        /// Dimensione in byte della intestazioen del lavoro
        /// </summary>
        protected int DimTestaFase { get; private set; } // Dimensione testa in byte 

        // Struttura dei lavori



        private int MaxNumTools { get; set; } // Numero massimo di strumenti
        /// <summary>
        /// ReadIndirizzi defaults this to 250 and replaces it with the 16-bit count from a cmd31
        /// answer of at least 10 bytes.
        /// </summary>
        public int MaxNumJobs { get; private set; } // Numero massimo di lavori
        private int DimDatiExtra { get; set; }
        private int MaxNumInput { get; set; } // Numero massimo di Input digitali
        public int MaxNumOutput { get; private set; } // Numero massimo di Output digitali
        /// <summary>
        /// ReadInfoHardware defaults this to 512768 and replaces it with the 3-byte little-endian
        /// value at bytes 12..14 when the cmd39 answer has at least 14 bytes.
        /// </summary>
        public UInt32 NVRamSize { get; private set; } // Dimensione della memoria ram NV in Byte
        public int LenMaxCodicePezzo { get; private set; } // Lunghezza massima del codice con cui viene identificato il pezzo
        public int MaxLenOfLotName { get; private set; } // Lunghezza massima del nome lotto
        public int LenMaxOperatore { get; private set; } // Lunghezza massima del nome operatore
        /// <summary>
        /// ReadBaseConfig sets this from the channel count. For each allowed count, PuntiCheckSum
        /// times DimPunto stays at or below 255: 51 points of 5 bytes with one channel, 18 of 14
        /// with four, 12 of 20 with six.
        /// </summary>
        public int PuntiCheckSum { get; private set; }

        /// <summary>
        /// Acquisition period in microseconds, 100 times the byte from cmd04.
        /// </summary>
        public int usecAcquisizione { get; private set; }

        /// <summary>
        /// Offset read from cmd39, default 44; ReadInfoHardware adds 14 to it to get
        /// FirmwareInfo.OffsetJobCodes.
        /// </summary>
        public int offsetCopiaCodicePezzo { get; private set; }
        public int FieldBusMemorySize { get; private set; }
        public int MyBufferSize { get; private set; }
        public string PartNumber { get; private set; }
        #endregion

        #region Destructor

        /// <summary>
        /// Closes any transport still open when the object is collected. Exceptions are swallowed
        /// because one escaping a finalizer would end the process.
        /// </summary>
        ~PressRightComm()
        {
            try
            {
                ClosePort();
            }
            catch
            {
            }
        }
        #endregion

        #region comunicazione interaction seriale
        /// <summary>
        /// Apertura porta COM
        /// </summary>
        /// <remarks>In caso di errore viene generata una eccezione</remarks>
        public void OpenPort(string Port)
        {
            // Chiusura se già aperta
            if (PortOpened) ClosePort();

            ResponseDelayed = 0;


            // The port name chooses the transport by prefix: "USB:" plus a device name, or "IP:"
            // plus address[:port]. A name starting with "COM", or anything else, throws.
            if (Port.Substring(0, 4) == "USB:") // USB?
            {
                ComUsb = true;
                USB = new UsbPort();
                USB.RtsEnable = true;
                USB.BaudRate = 115200;
                USB.DataBits = 8;
                USB.StopBits = StopBits.One;
                USB.Parity = Parity.None;
                // The USB read timeout is 50 ms, much shorter than the 1000 ms used for IP.
                USB.ReadTimeout = 50;

                // Everything after the four-character prefix is the device name handed to
                // UsbPort.Open.
                USB.Open(Port.Substring(4));

            }
            else if (Port.Substring(0, 3) == "IP:") // Ethernet?
            {
                ComEth = true;

                // Splitting on ':' gives the address in temp[0] and an optional port in temp[1];
                // any further parts are ignored. Without a port the default 1001 stays.
                string[] temp = Port.Substring(3).Split(':');

                this.reciveTimeout = 1000;
                this.portaTcp = 1001; // DEFAULT VALUE

                if (temp.Length >= 2)
                    this.portaTcp = int.Parse(temp[1]);

                // IPAddress.Parse below accepts only a numeric address, so a host name here makes
                // OpenPort throw.
                this.ipAddress = temp[0];

                this.udpClient = new UdpClient();
                this.udpClient.Client.ReceiveTimeout = this.reciveTimeout;

                this.remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

                this.targetEndPoint = new IPEndPoint(IPAddress.Parse(ipAddress), portaTcp);
            }
            else if (Port.Substring(0, 3) == "COM")
            {
                throw new Exception("Press-Right serial port communication not supported");
            }
            else
            {
                throw new Exception("Press-Right wrong comm port");
            }
            return;
        }

        /// <summary>
        /// Chiusura porta
        /// </summary>
        public void ClosePort()
        {
            // Only the transport that was opened is closed. The flags are then cleared, so
            // PortOpened turns false and a second call does nothing.
            if (ComUsb) USB?.Close();
            if (ComEth) udpClient?.Close();
            ComUsb = false;
            ComEth = false;
        }

        /// <summary>
        /// Lettura di un byte dalla porta
        /// </summary>
        /// <returns>Il dato letto</returns>
        /// <remarks>Questo metodo è vulnerabile a timeout</remarks>
        public byte ReadByte()
        {
            // Over IP one whole datagram is received and only its first byte is kept. With no port
            // open, 0 is returned instead of throwing.
            if (ComUsb)
            {
                return USB.ReadByte();
            }
            else if (ComEth)
            {
                byte[] temp = new byte[1];
                ReadBytes(temp, 1);
                return temp[0];
            }
            else return 0;
        }

        /// <summary>
        /// Over IP a single datagram fills the buffer. At most count bytes are copied, and if the
        /// datagram is shorter the rest of buffer keeps its old content.
        /// </summary>
        public void ReadBytes(byte[] buffer, int count)
        {
            if (ComUsb)
            {
                USB.ReadBytes(buffer, count);
                return;
            }
            if (ComEth)
            {
                udpClient.Client.ReceiveTimeout = reciveTimeout;
                byte[] temp = udpClient.Receive(ref remoteEndPoint);
                int lenToCopy = Math.Min(count, temp.Length);
                Array.Copy(temp, 0, buffer, 0, lenToCopy);
            }
        }
        /// <summary>
        /// Returns what one read delivers: up to 2048 bytes from USB, or one full datagram over IP.
        /// With no port open it returns an empty array.
        /// </summary>
        public byte[] ReadBuffer()
        {
            if (ComUsb)
            {
                return USB.Read(2048);
            }
            else if (ComEth)
            {
                udpClient.Client.ReceiveTimeout = reciveTimeout;
                return udpClient.Receive(ref remoteEndPoint);
            }
            else return new byte[0];
        }
        /// <summary>
        /// Over IP the byte goes out as a one-byte datagram to targetEndPoint; with no port open
        /// nothing is sent.
        /// </summary>
        public void WriteByte(byte dato)
        {
            byte[] buffer = new byte[] { dato };
            if (ComUsb)
            {
                USB.Write(buffer, 1);
                return;
            }
            if (ComEth)
            {
                udpClient.Send(buffer, 1, targetEndPoint);
            }
        }

        /// <summary>
        /// Over IP, clearing means reading one pending datagram with a 1 ms timeout and dropping
        /// it, then restoring reciveTimeout.
        /// </summary>
        public void DiscardInBuffer()
        {
            if (ComUsb)
            {
                USB.DiscardInBuffer();
                return;
            }
            if (ComEth)
            {    // Buffer degli ingressi
                udpClient.Client.ReceiveTimeout = 1;
                ReadBuffer(); // DiscardInBuffer occurred
                udpClient.Client.ReceiveTimeout = reciveTimeout;
            }
        }
        /// <summary>
        /// True while either transport flag is set; OpenPort uses it to close an earlier connection
        /// first.
        /// </summary>
        public bool PortOpened
        {
            get
            {
                return ComUsb||ComEth;
            }
        }
        #endregion

        #region COMUNICAZIONI

        /// <summary>
        /// Riavvio CPU
        /// </summary>
        public void RestartCPU(bool panicReset)
        {
            // Builds and sends a cmd19 frame by hand, one byte every 10 ms, and reads no answer,
            // unlike ResetCPU, which goes through Invia. The frame matches PrepareTxMessage:
            // buffTX[0] goes from 2 to 3 so it counts the checksum, which is the byte sum of the
            // first three bytes. A normal restart gives 3 + 0x13 + 1 = 23; with panicReset the
            // parameter 0x80 gives 150.
            int chk = 0;
            buffTX[0] = 2;
            buffTX[1] = cmd19;

            if (panicReset)
                buffTX[2] = 0x80;
            else
                buffTX[2] = 1;

            buffTX[0]++;
            for (int i = 0; i < buffTX[0]; i++)
            {
                chk += buffTX[i];
                chk &= 0xFF;
            }
            // A checksum of 0 is sent as 1, the same rule every frame and answer checksum in this
            // class follows.
            if (chk == 0) chk = 1;
            // Invio
            WriteByte(buffTX[0]);
            Thread.Sleep(10);
            WriteByte(buffTX[1]);
            Thread.Sleep(10);
            WriteByte(buffTX[2]);
            Thread.Sleep(10);
            WriteByte((byte)chk);
            Thread.Sleep(10);
        }

        public void ResetCPU(bool AlsoBridge)
        {
            // Same cmd19 command as RestartCPU, but sent through Invia so the answer is read and
            // checked. AlsoBridge selects parameter 0, otherwise 1 is sent, the value RestartCPU
            // sends for a normal restart.
            buffTX[0] = 2;
            buffTX[1] = cmd19;
            if (AlsoBridge)
                buffTX[2] = 0;
            else
                buffTX[2] = 1;
            Invia();
        }

        [Obsolete("Questo metodo è obsoleto. Usa UnsafeReadProtocol() al suo posto.")]
        public void ReadProtocol()
        {
            // Forwards through UnsafeReadProtocol to UnsafeReadInfo, so it reads release and
            // protocol together and replaces FirmwareInfo.
            UnsafeReadProtocol();
        }

        [Obsolete("Questo metodo è obsoleto. Usa UnsafeReadRelease() al suo posto.")]
        public void ReadRelease()
        {
            UnsafeReadRelease();
        }

        /// <summary>
        /// These pass-throughs read FirmwareInfo, which stays null until UnsafeReadInfo or a caller
        /// sets it, so using them earlier throws a NullReferenceException.
        /// </summary>
        public int Protocol { get => FirmwareInfo.Protocol; }
        public int Extension { get => FirmwareInfo.Extensions; }
        public int Release { get => FirmwareInfo.Release; }
        public int MaxNumPhases { get => FirmwareInfo.MaxNumOfPhases; }
        public bool PressaElettrica { get => FirmwareInfo.ForElectricPress; } // PRESSA ELETTRICA
        public int DimNomeStrumento { get => FirmwareInfo.MaxLenDeviceName; } // Dimensione nome strumento

        /// <summary>
        /// Codifica la stringa passata come argomento in un array con terminatore di stringa
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        /// <remarks>La terminazione di stringa viene riservata solo in fase di codifica
        /// dato che nell'alfabeto ASCII di Press Right non viene utilizzato quel codice</remarks>
        public byte[] EncodeStringAsNullTerminated(string str)
        {
            // Maps each character into one byte with FirmwareInfo.EncodeCharacter. The array has
            // exactly str.Length bytes and no terminator is appended; WriteNonVolatileMemoryString
            // adds its own length prefix instead.
            byte[] ret = new byte[str.Length];

            for (int i = 0; i < str.Length; i++)
            {
                ret[i] = FirmwareInfo.EncodeCharacter(str[i]);
            }

            return ret;
        }

        [Obsolete("Questo metodo è obsoleto. Usa UnsafeReadInfo() al suo posto.")]
        public void UnsafeReadProtocol()
        {
            UnsafeReadInfo();
        }

        [Obsolete("Questo metodo è obsoleto. Usa UnsafeReadInfo() al suo posto.")]
        public void UnsafeReadRelease()
        {

        }

        public void UnsafeReadInfo()
        {
            // Asks cmd12 for the release numbers, creates FirmwareInfo, then asks cmd01 for
            // extension and protocol, refusing firmware below extension 63 or protocol 41. After
            // Invia, buffRX[0] is the number of answer data bytes and the data start at buffRX[1].
            int release = 0;
            // Optional values start at 0, so a short cmd12 answer leaves them at 0 rather than at
            // values from an earlier connection.
            VioRelease = 0;
            BridgeRelease = 0;
            DisplayRelease = 0;
            DisplayProtocol = 0;
            CylChipRelease = 0;
            CylChipProtocol = 0;
            BridgeProtocol = 0;

            // Versione
            buffTX[0] = 1;
            buffTX[1] = cmd12;
            // Invio
            Invia();
            if (buffRX[0] < 2)
            {   // Risposta insufficente
                throw new Exception("Press-Right reading release wrong rensponse (cmd12)");
            }
            // Release is the 16-bit little-endian value in bytes 1..2; bytes 0x2C, 0x01 give 300.
            release = BitConverter.ToUInt16(buffRX, 1);

            // Each further field is read only if the answer is long enough to contain it.
            // DisplayProtocol occupies bytes 5 and 6, which is why the checks jump from 6 to 7.
            if (buffRX[0] >= 3)
                VioRelease = buffRX[3];
            if (buffRX[0] >= 4)
                DisplayRelease = buffRX[4];
            if (buffRX[0] >= 6)
                DisplayProtocol = BitConverter.ToUInt16(buffRX, 5);
            if (buffRX[0] >= 7)
                BridgeRelease = buffRX[7];
            if (buffRX[0] >= 8)
                BridgeProtocol = buffRX[8];
            if (buffRX[0] >= 9)
                CylChipRelease = buffRX[9];
            if (buffRX[0] >= 10)
                CylChipProtocol = buffRX[10];

            // FirmwareInfo is rebuilt here on every call, with a constructor flag that is true
            // when the display release is above 19. Everything ReadMemoryStructure stored in it is
            // lost and must be read again.
            FirmwareInfo = new PressRightFirmwareInfo(DisplayRelease > 19);            
            FirmwareInfo.Release = release;
            // Protocollo
            buffTX[0] = 1;
            buffTX[1] = cmd01;
            // Invio
            Invia();
            // cmd01 must answer exactly two data bytes: extension first, protocol second.
            if (buffRX[0] != 2)
            {   // Risposta insufficente
                throw new Exception("Press-Right reading protocol wrong rensponse (cmd01)");
            }
            FirmwareInfo.Extensions = buffRX[1];
            FirmwareInfo.Protocol = buffRX[2];
            // Test se lo strumento riconosce quello usato
            if (FirmwareInfo.Extensions < 63)
            {   // Protocollo non supportato
                throw new Exception(string.Format("The Press-Right connected is no more supported, ask Lanvotro (comm mode: {0}.{1})", FirmwareInfo.Protocol, FirmwareInfo.Extensions));
            }
            if (FirmwareInfo.Protocol < 41)
            {   // Protocollo non supportato
                throw new Exception(string.Format("The Press-Right connected is no more supported, ask Lanvotro (comm mode: {0}.{1})", FirmwareInfo.Protocol, FirmwareInfo.Extensions));
            }
        }
        /// <summary>
        /// Reads three bytes little-endian into a 32-bit value whose top byte is 0; bytes 0x10,
        /// 0x27, 0x00 give 10000. buff must hold at least start + 3 bytes.
        /// </summary>
        UInt32 ToUInt24(byte[] buff, int start)
        {
            byte[] temp = new byte[4];
            temp[0] = buff[start + 0];
            temp[1] = buff[start + 1];
            temp[2] = buff[start + 2];
            temp[3] = 0;
            return BitConverter.ToUInt32(temp, 0);
        }

        public void ReadMemoryStructure()
        {
            // Order matters. ReadIndirizzi fills the job table and addresses, including DimJobHead
            // from extension 73. ReadInfoHardware sets DimJobHead only for older firmware and
            // computes DimPhase. ReadBaseConfig sets DimPunto, which point reception needs. All
            // three need FirmwareInfo from UnsafeReadInfo.
            ReadIndirizzi();
            ReadInfoHardware();
            ReadBaseConfig();
        }

        private void ReadIndirizzi()
        {
            // These defaults hold when the firmware lacks the matching commands: no job table
            // address, 250 jobs, no tools and no users.
            FirmwareInfo.JobsTableAddress = 0;
            FirmwareInfo.ToolsLifeAddress = 0;
            MaxNumJobs = 250;
            MaxNumTools = 0;
            FirmwareInfo.MaxNumUsers = 0;

            // cmd31 exists from extension 73 and must return at least 4 bytes: the tool count in
            // byte 1 and the job header size in bytes 3..4. Byte 2 is not read here.
            if (FirmwareInfo.Extensions >= 73)
            {
                // Configurazione
                buffTX[0] = 1;
                buffTX[1] = cmd31;
                // Invio
                Invia();
                if (buffRX[0] < 4)
                {   // Risposta insufficente
                    throw new Exception("Press-Right reading hardware configuration wrong rensponse (cmd31)");
                }
                MaxNumTools = buffRX[1];
                FirmwareInfo.DimJobHead = BitConverter.ToUInt16(buffRX, 3);
                // A 10-byte answer also describes the job table: start address, job count, bytes
                // per job and header size. Only 3-byte entries with a 3-byte header are accepted;
                // any other value throws.
                if (buffRX[0] >= 10)
                {
                    FirmwareInfo.JobsTableAddress = BitConverter.ToUInt16(buffRX, 5);
                    MaxNumJobs = BitConverter.ToUInt16(buffRX, 7);
                    JobTableSingleMult = buffRX[9];
                    JobTableDimTesta = buffRX[10];
                    if (JobTableSingleMult < 3 || JobTableSingleMult > 3)
                    {   // tabella lavori max versione V3
                        throw new Exception("Press-Right reading configuration wrong jobs table (cmd31)");
                    }
                    if (JobTableDimTesta < 3 || JobTableDimTesta > 3)
                    {   // dimensione testa tabella lavori V3
                        throw new Exception("Press-Right reading configuration wrong jobs table (cmd31)");
                    }
                }
            }

            // From protocol 42 the addresses come from cmd30. Its answer must be exactly 11 bytes
            // from extension 79, and exactly 9 before it.
            if (FirmwareInfo.Protocol >= 42)
            // INDIRIZZI MEMORIA > 31.1
            {
                buffTX[0] = 1;
                buffTX[1] = cmd30;
                // Invio
                Invia();
                if (FirmwareInfo.Extensions >= 79)
                {
                    if (buffRX[0] != 11)
                    {   // Risposta errata
                        throw new Exception("Press-Right reading hardware configuration wrong rensponse (cmd30)");
                    }
                    AddressLavori = BitConverter.ToUInt16(buffRX, 1);
                    FirmwareInfo.UsersAddress = BitConverter.ToUInt16(buffRX, 3);
                    FirmwareInfo.ToolsLifeAddress = BitConverter.ToUInt16(buffRX, 5);
                    // The 11-byte answer carries the current-job address at bytes 10..11; bytes
                    // 7..9 are not read here.
                    AddressLavoroAttuale = BitConverter.ToUInt16(buffRX, 10);
                    DimConfigurazione = AddressLavoroAttuale; //protocollo>=31
                    // When cmd31 gave a job table, the job area must start right after it: table
                    // start + 3-byte header + 3 bytes per job. A table at 1000 with 250 jobs gives
                    // 1000 + 3 + 750 = 1753.
                    if (FirmwareInfo.JobsTableAddress > 0)
                    {
                        if (AddressLavori != FirmwareInfo.JobsTableAddress + JobTableDimTesta + MaxNumJobs * JobTableSingleMult)
                        {   // tabella lavori max versione V3
                            throw new Exception("Press-Right reading configuration wrong jobs table address (cmd30)");
                        }
                    }
                }
                else
                {
                    if (buffRX[0] != 9)
                    {   // Risposta errata
                        throw new Exception("Press-Right reading hardware configuration wrong rensponse (cmd30)");
                    }
                    AddressLavori = BitConverter.ToUInt16(buffRX, 1);
                    FirmwareInfo.UsersAddress = BitConverter.ToUInt16(buffRX, 3);
                    FirmwareInfo.ToolsLifeAddress = BitConverter.ToUInt16(buffRX, 5);
                    AddressLavoroAttuale = AddressLavori; //protocollo>=31
                    DimConfigurazione = AddressLavori; //protocollo>=31
                }
                // Protocol 42 and later get room for 15 users; older firmware keeps the default 0.
                FirmwareInfo.MaxNumUsers = 15;
            }
            else
            // INDIRIZZI MEMORIA 31
            {
                // Before protocol 42 the addresses are read straight from non-volatile memory
                // after its signature is checked: 2 bytes at 44 for the job area and 3 bytes at 38
                // for users.
                if (!IsMemoryConfigured())
                {
                    throw new Exception("Press-Right memory corrupted");
                }
                AddressLavori = ReadNonVolatileMemory2byte(44);
                FirmwareInfo.UsersAddress = (int)ReadNonVolatileMemory3byte(38);
                AddressLavoroAttuale = AddressLavori; //protocollo30
                DimConfigurazione = AddressLavori; //protocollo30
            }
            // From protocol 43 a tester-job prefix of up to 10 characters sits 72 bytes after the
            // tool-life area, so at 2072 when that area starts at 2000.
            if (FirmwareInfo.Protocol >= 43)
            {
                FirmwareInfo.TesterJobPrefixAddress = FirmwareInfo.ToolsLifeAddress + 72;
                FirmwareInfo.MaxLenTesterJobPrefix = 10;
            }
        }

        public void ReadInfoHardware()
        {
            // Every field gets a default first, so a short cmd39 or cmd49 answer, or firmware
            // lacking those commands, leaves these sizes in place.
            FirmwareInfo.MaxLenDeviceName = 13; // Lunghezza nome strumanto
            FirmwareInfo.MaxLenPhaseName = 10; // Lunghezza massima nome fase
            FirmwareInfo.MaxLenTestName = 13; // Lunghezza nome strumento
            FirmwareInfo.MaxLenEnableName = 13; // Lunghezza nome pressostato i Enable
            FirmwareInfo.MaxLenSetPointName = 13; // Lunghezza nome set point 
            FirmwareInfo.MaxLenBoxName = 13; // Lunghezza nome cassetta 
            FirmwareInfo.MaxLenToolName = 13; // Lunghezza nome 
            LenMaxCodicePezzo = 28;
            MaxLenOfLotName = 28;
            LenMaxOperatore = 28;
            FirmwareInfo.MaxLenJobName = 13; // Dimensione nome lavoro
            FirmwareInfo.MaxLenJobInfo = 0;
            FirmwareInfo.MaxNumJobCode = 1;
            MaxNumInput = 10; // Numero massimo input
            MaxNumOutput = 8; // Numero massimo output
            DimDatiExtra = 0; // Dimensioni vettore dati extra
            NVRamSize = 512768; // Dimensione memoria NVRam
            FirmwareInfo.MaxLenJobCode = 13; // Lunghezza SW id
            FirmwareInfo.DimCheckPoint = 7; // Dimensione struttura dati checkpoint
            offsetCopiaCodicePezzo = 44;
            FieldBusMemorySize = 0;
            MyBufferSize = 0;
            FirmwareInfo.MaxNumOfPhases = 4;

            // Configurazione
            buffTX[0] = 1;
            buffTX[1] = cmd39;
            // Invio
            Invia();
            // cmd39 must return at least 6 bytes. Bytes 1..6 are always read, the rest only when
            // present.
            if (buffRX[0] < 6)
            {   // Risposta insufficente
                throw new Exception("Press-Right reading hardware configuration wrong rensponse (cmd39)");
            }
            // Byte 1 is the job header size before extension 73, when cmd31 does not supply it.
            // From extension 76 it is the checkpoint record size instead, where 0 keeps the
            // default 7.
            if (FirmwareInfo.Extensions < 73)
            {
                FirmwareInfo.DimJobHead = buffRX[1]; // Dimensione testa lavoro
            }
            if (FirmwareInfo.Extensions >= 76)
            {   // Esiste la nuova struttura punti
                if (buffRX[1] > 0) FirmwareInfo.DimCheckPoint = buffRX[1];
            }
            DimTestaFase = buffRX[2];
            FirmwareInfo.MaxPuntiBordo = buffRX[3]; // PUNTI DI STAMPA
            FirmwareInfo.MaxNumCheckPoint = buffRX[4]; // Massimo numero punti check
            FirmwareInfo.MeasuredDataSize = buffRX[5];
            // Three bits of byte 6 are tested; a set SD bit makes the whole read fail.
            FirmwareInfo.ForElectricPress = (buffRX[6] & 0x08) != 0; // PRESSA ELETTRICA
            bool LavoriSuSD = (buffRX[6] & 0x10) != 0; // PRESSA con scheda SD
            FirmwareInfo.NoKeyboard = (buffRX[6] & 0x20) != 0; // PRESSA senza tastiera
            if (LavoriSuSD)
            {
                throw new Exception("Saving jobs on SD is not supported.");
            }
            // A field at byte n is read only when the answer has at least n bytes, and a two-byte
            // field needs the position of its last byte; bytes 17..18 need 18.
            if (buffRX[0] >= 7)
                DimDatiExtra = buffRX[7]; // Dimensioni vettore dati extra
            if (buffRX[0] >= 10)
                MaxNumInput = buffRX[9]; // Numero massimo input
            if (buffRX[0] >= 10)
                MaxNumOutput = buffRX[10]; // Numero massimo output
            if (buffRX[0] >= 14)
                NVRamSize = ToUInt24(buffRX, 12); // Dimensione memoria NVRam
            if (buffRX[0] >= 15)
                FirmwareInfo.MaxLenJobCode = buffRX[15]; // Lunghezza SW id
            if (buffRX[0] >= 16)
                offsetCopiaCodicePezzo = buffRX[16];
            if (buffRX[0] >= 18)
                FieldBusMemorySize = BitConverter.ToUInt16(buffRX, 17); // Dimensione memoria spazio condiviso con fieldbus
            if (buffRX[0] >= 20)
                MyBufferSize = BitConverter.ToUInt16(buffRX, 19); // Dimensione di un buffer pressright
            if (buffRX[0] >= 21)
                FirmwareInfo.MaxNumOfPhases = buffRX[21]; // Numero massimo di coppie fase/ripetizione

            // cmd49 exists from extension 68 and needs at least 1 byte, the device-name length.
            // Two bytes add the job-code count, and five bytes add VioType in byte 3 and HmsType
            // in bytes 4..5.
            if (FirmwareInfo.Extensions >= 68)
            {   // Da protocollo 36.3
                // Configurazione
                buffTX[0] = 1;
                buffTX[1] = cmd49;
                // Invio
                Invia();
                if (buffRX[0] < 1)
                {   // Risposta insufficente
                    throw new Exception("Press-Right reading hardware configuration wrong rensponse (cmd49)");
                }
                FirmwareInfo.MaxLenDeviceName = buffRX[1];
                if (buffRX[0] >= 2)
                    FirmwareInfo.MaxNumJobCode = buffRX[2];
                if (buffRX[0] >= 5)
                    FirmwareInfo.VioType = buffRX[3];
                if (buffRX[0] >= 5)
                    FirmwareInfo.HmsType = BitConverter.ToUInt16(buffRX, 4);
            }

            // Name length limits grow with the extension number and override the defaults above.
            if (FirmwareInfo.Extensions >= 75)
                FirmwareInfo.MaxLenJobName = 24;

            if (FirmwareInfo.Extensions >= 83)
                FirmwareInfo.MaxLenJobInfo = 28;

            if (FirmwareInfo.Extensions >= 79)
                FirmwareInfo.MaxLenPhaseName = 15;

            if (FirmwareInfo.Extensions >= 76)
                FirmwareInfo.MaxLenEnableName = 20;


            // DimPhase adds the phase header, extra data and all checkpoint records, plus (1 + 4 ×
            // MaxPuntiBordo) 16-bit words. Header 20, no extra data, 10 checkpoints of 7 bytes and
            // 8 points give 20 + 0 + 70 + (1 + 32) × 2 = 156.
            FirmwareInfo.DimPhase = DimTestaFase + DimDatiExtra +
                                        FirmwareInfo.DimCheckPoint * FirmwareInfo.MaxNumCheckPoint +
                                        (1 + (FirmwareInfo.MaxPuntiBordo * 4)) * 2; // Dimensione di ogni riga

            // Job codes start 14 bytes after offsetCopiaCodicePezzo, so at 58 with the default 44.
            FirmwareInfo.OffsetJobCodes = offsetCopiaCodicePezzo + 13 + 1;
        }

        public void ReadBaseConfig()
        {
            // Baseconfig
            buffTX[0] = 1;
            buffTX[1] = cmd04;
            // Invio
            Invia();
            // cmd04 must return at least 5 bytes: the channel count in byte 3, the acquisition
            // period in 100 µs steps in byte 4 (5 gives 500 µs), and the VIO load-cell channel
            // count in byte 5.
            if (buffRX[0] < 5)
            {   // Risposta insufficente
                throw new Exception("Press-Right reading hardware configuration wrong rensponse (cmd04)");
            }
            FirmwareInfo.MaxNumChannels = buffRX[3]; // Numero massimo di canali di ingresso
            usecAcquisizione = 100 * buffRX[4]; // microsecondi di acquisizione
            FirmwareInfo.VioLoadCellChannels = buffRX[5]; // Numero di canali presenti sulla cella di carico integrata nel VIO
            // Each measured point is 2 bytes plus 3 per channel, so 14 bytes with 4 channels;
            // RiceviPuntuUsb sizes its read from it.
            FirmwareInfo.DimPunto = 2 +
                                    3 * FirmwareInfo.MaxNumChannels; // Dimensione struttura dati misura, version 36.1\

            // The table covers 1 to 6 channels. Any other count throws, with PuntiCheckSum left at
            // its previous value.
            if (FirmwareInfo.MaxNumChannels == 1) PuntiCheckSum = 51;
            if (FirmwareInfo.MaxNumChannels == 2) PuntiCheckSum = 31;
            if (FirmwareInfo.MaxNumChannels == 3) PuntiCheckSum = 23;
            if (FirmwareInfo.MaxNumChannels == 4) PuntiCheckSum = 18;
            if (FirmwareInfo.MaxNumChannels == 5) PuntiCheckSum = 15;
            if (FirmwareInfo.MaxNumChannels == 6) PuntiCheckSum = 12;
            if (FirmwareInfo.MaxNumChannels < 1 || FirmwareInfo.MaxNumChannels > 6)
            {
                throw new Exception("Press-Right reading load cell inputs fail");
            }
        }

        /// <summary>
        /// Test se la memoria della stampante è Ok
        /// </summary>
        public bool IsMemoryConfigured()
        {
            // Reads 5 bytes at address 7: a four-character signature, then the configuration code.
            byte[] buff = new byte[5];

            ReadNonVolatileMemory(7, buff, buff.Length, 0);

            MemoryConfigurationCode = buff[4];

            return ((buff[0] == 'P') &&
                    (buff[1] == 'R') &&
                    (buff[2] == 'E') &&
                    (buff[3] == '1'));
        }
        /// <summary>
        /// Lettura della memoria non volatile della stampante
        /// </summary>
        /// <param name="address">Indirizzo di partenza, quello nella stampante</param>
        /// <param name="buffer">Vettore di destinazione quello nel pc</param>
        /// <param name="count">Numero di elementi da leggere</param>
        /// <param name="offset">Indirizzo di partenza già nel vettore di destinazione</param>
        /// <remarks>Non controlla la overflow del vettore, va usata con attenzione</remarks>
        internal void ReadNonVolatileMemory(uint address, byte[] buffer, int count, int offset = 0)
        {
            // Sends cmd41 with the low three address bytes, little-endian, and copies each answer
            // in; the device decides how many bytes come back per request. Index and address both
            // advance by the full answer length, so surplus bytes are dropped: asking for 5 when
            // 16 arrive copies 5 and ends the loop. An empty answer throws rather than looping
            // forever.
            int i = 0; // Indice
            uint a = address; // Indirizzo di partenza
            while (i < count)
            {    // Esiste ancora qualcosa da leggere
                byte[] addr = BitConverter.GetBytes(a);
                buffTX[0] = 4;
                buffTX[1] = cmd41;
                buffTX[2] = addr[0];
                buffTX[3] = addr[1];
                buffTX[4] = addr[2];
                Invia();
                if (buffRX[0] == 0)
                {   // Risposta insufficente
                    throw new Exception("Press-Right reading PRam (CMD41) fail");
                }
                for (int n = 0; n < buffRX[0]; n++)
                {   // Per tutti i dati arrivati
                    if (i + n >= count) break;
                    buffer[offset + i + n] = buffRX[n + 1];
                }
                i += buffRX[0];
                a += buffRX[0];
            }
        }

        /// <summary>
        /// Reads one byte through the chunked reader; any extra bytes the device sends are
        /// discarded.
        /// </summary>
        public Byte ReadNonVolatileMemory1byte(UInt32 address)
        {
            byte[] b1 = new byte[1];
            ReadNonVolatileMemory(address, b1, 1);
            return b1[0];
        }

        public UInt16 ReadNonVolatileMemory2byte(int address)
        {
            byte[] b2 = new byte[2];
            ReadNonVolatileMemory((uint)address, b2, 2);
            // Little-endian: bytes 0xE8, 0x03 give 1000.
            return BitConverter.ToUInt16(b2, 0);
        }

        public UInt32 ReadNonVolatileMemory3byte(uint address)
        {
            // A four-byte buffer lets BitConverter.ToUInt32 read the three little-endian bytes
            // with a zero top byte.
            byte[] b3 = new byte[4];
            ReadNonVolatileMemory(address, b3, 3);
            b3[3] = 0;
            return BitConverter.ToUInt32(b3, 0);
        }

        protected void WriteNonVolatileMemory1byte(uint address, byte value)
        {
            // Preparazione comando NV memory write request
            byte[] addr = BitConverter.GetBytes(address);
            // cmd14 carries a 3-byte little-endian address and one value. The answer content is
            // not checked, so failures show only as exceptions from Invia.
            buffTX[0] = 5;
            buffTX[1] = cmd14;
            buffTX[2] = addr[0];
            buffTX[3] = addr[1];
            buffTX[4] = addr[2];
            buffTX[5] = value;
            Invia();
        }

        protected void WriteNonVolatileMemoryUInt16(uint address, ushort value)
        {
            // Writes the low byte at address and the high byte at address + 1, as two separate
            // single-byte writes.
            byte[] b = BitConverter.GetBytes(value);
            WriteNonVolatileMemory1byte(address, b[0]);
            WriteNonVolatileMemory1byte(address + 1, b[1]);
        }

        protected void WriteNonVolatileMemoryString(uint address, string text, byte lenmax)
        {
            // Memory holds a length byte followed by the encoded characters. The length is capped
            // at lenmax and only length + 1 bytes are written, so older bytes past the new text
            // stay. "ABCDEFGH" with lenmax 5 writes 5 and then five codes; an empty string writes
            // the single byte 0.
            byte[] buff = new byte[lenmax + 1];
            byte[] encodedText = EncodeStringAsNullTerminated(text);
            buff[0] = (byte)encodedText.Length;
            if (buff[0] > lenmax) buff[0] = lenmax;
            for (int i = 0; i < buff[0]; i++)
            {
                buff[i + 1] = encodedText[i];
            }
            WriteNonVolatileMemory(address, buff, 0, buff[0] + 1);
        }

        public void WriteNonVolatileMemory(uint address, byte[] buffer, int start, int count)
        {
            int i = 0;
            uint a = address;
            // Blocks of 10 bytes go out as cmd40 frames, with payload 14: command, 3 address bytes
            // and 10 data bytes. The remainder goes byte by byte with cmd14, so 23 bytes take two
            // blocks and three single writes. No answer content is checked.
            while ((count - i) >= 10)
            {    // Esiste ancora qualcosa da scrivere
                byte[] addr = BitConverter.GetBytes(a);
                buffTX[0] = 14;
                buffTX[1] = cmd40;
                buffTX[2] = addr[0];
                buffTX[3] = addr[1];
                buffTX[4] = addr[2];
                for (int j = 0; j < 10; j++)
                {
                    buffTX[j + 5] = buffer[start + i + j];
                }
                Invia();
                i += 10;
                a += 10;
            }
            while (i < count)
            {
                WriteNonVolatileMemory1byte(a++, buffer[start + i]);
                i++;
            }
        }

        /// <summary>
        /// Sends one cmd44 request per byte, so a read costs one round trip for every byte.
        /// </summary>
        protected void ReadFSRMemory(UInt32 address, byte[] buffer, int count)
        {
            int i = 0;
            UInt32 a = address;
            while (i < count)
            {    // Esiste ancora qualcosa da leggere
                buffer[i] = ReadFSRByte(a);
                i++;
                a++;
            }
        }

        protected Byte ReadFSRByte(UInt32 address)
        {
            byte[] b = BitConverter.GetBytes(address);
            // Subcommand 1 of cmd44 with the low 16 bits of the address; the answer must be
            // exactly one byte, the value.
            buffTX[0] = 4;
            buffTX[1] = cmd44;
            buffTX[2] = 1;
            buffTX[3] = b[0];
            buffTX[4] = b[1];

            Invia();
            if (buffRX[0] != 1)
            {   // Risposta insufficente
                throw new Exception("Press Right reading FSR fail");
            }
            return buffRX[1];
        }

        protected void WriteFSRByte(UInt32 address, Byte value)
        {
            byte[] b = BitConverter.GetBytes(address);
            // Subcommand 2 of cmd44 with a 16-bit address, the fixed bytes 0, 0, 0xA1 and the
            // value; the device must answer the single byte 1.
            buffTX[0] = 8;
            buffTX[1] = cmd44;
            buffTX[2] = 2;
            buffTX[3] = b[0];
            buffTX[4] = b[1];
            buffTX[5] = 0;
            buffTX[6] = 0;
            buffTX[7] = 0xA1;
            buffTX[8] = value;
            Invia();
            if ((buffRX[0] != 1) || (buffRX[1] != 1))
            {   // Risposta insufficente
                throw new Exception("Press Right writing FSR fail");
            }
        }

        public void ReadPartNumber()
        {

            // Preparazione comando lettura part number
            buffTX[0] = 1;
            buffTX[1] = cmd05;
            // Invio
            Invia();
            // When the length byte is not smaller than the answer length (which counts it too),
            // there is no part code and PartNumber keeps its previous value.
            if (buffRX[1] >= buffRX[0])
            {   // Nessun codice pezzo
            }
            else
            {
                // Passes buffRX, start index 1 and LenMaxCodicePezzo to FirmwareInfo.DecodeString,
                // which turns the device's character codes back into text.
                PartNumber = FirmwareInfo.DecodeString(buffRX, 1, LenMaxCodicePezzo);
            }
        }

        // Numero lavoro attuale, in protocollo30 è a 2 bytes
        public int ReadJobNumber()
        {
            // Takes the job number from a full status read and discards the other status fields.
            int numeroLavoro;

            ReadStatus(out _, out _, out numeroLavoro, out _, out _);

            return numeroLavoro;
        }

        /// <summary>
        /// Comando per scrivere l'inizio della curva
        /// </summary>
        /// <param name="address">Indirizzo di risposta</param>
        public void WriteCurveAddress(UInt32 address)
        {
            // cmd11 with a 3-byte little-endian address; anything but the one-byte answer 1
            // throws.
            byte[] addr = BitConverter.GetBytes(address);
            buffTX[0] = 4;
            buffTX[1] = cmd11;
            buffTX[2] = addr[0];
            buffTX[3] = addr[1];
            buffTX[4] = addr[2];
            Invia();
            if ((buffRX[0] != 1) || (buffRX[1] != 1))
            {   // Risposta errata
                throw new Exception("Press-Right start streaming fail, wrong answer from command 11");
            }
        }

        /// <summary>
        /// Avvio streaming punti
        /// </summary>
        /// <param name="startPoint">Numero punto di inizio, Attenzione: Protocollo >= 32: parte da 0</param>
        /// <param name="numPoints">Numero punti richiesti</param>
        /// <param name="phase">Numero fase corrente</param>
        /// <param name="repetition">Numero ripetizione</param>
        /// <param name="finalNumberOfPoints">Numero di punti definitivo (dipende dallo strumento)</param>
        /// <param name="startPosition">Enable Position column </param>
        /// <param name="startPositionValid"></param>
        /// <returns></returns>  
        public bool ReadPoints(UInt32 startAddress, int startPoint, int numPoints, int phase, int repetition, out byte[] buffer, out bool finalNumberOfPoints, ref bool startPositionValid, out ushort startPosition)
        {
            // A request asks for at most 20 points. The returned buffer is the array buffPNT holds
            // after the exchange. Each successful exchange assigns a new array, so a buffer
            // already handed out is not changed by later calls.
            if (numPoints > 20) numPoints = 20; // Limite forzato

            bool ret = StartStream(startAddress, startPoint, numPoints, phase, repetition, out finalNumberOfPoints, ref startPositionValid, out startPosition);
            buffer = buffPNT;
            return ret;
        }

        private bool StartStream(UInt32 address, int startPoint, int numPoints, int phase, int repetition, out bool finalNumberOfPoints, ref bool startPositionValid, out ushort startPosition)
        {
            // Phase and repetition must both be at least 1.
            if (phase < 1)
            {
                throw new Exception("Wrong phase number");
            }
            if (repetition < 1)
            {
                throw new Exception("Wrong repetition number");
            }
            finalNumberOfPoints = false;
            startPosition = 0;
            byte[] addr = BitConverter.GetBytes(address);
            // The request carries startPoint + numPoints as 16 bits; 40 + 20 gives 60, sent as 60,
            // 0.
            byte[] numPointsBytes = BitConverter.GetBytes(startPoint + numPoints);
            buffTX[0] = 7;
            buffTX[1] = cmd10;
            buffTX[2] = addr[0];
            buffTX[3] = addr[1];
            buffTX[4] = addr[2];
            // The phase goes in the low bits of byte 5, with 0x40 asking for the long answer and
            // 0x80 marking the start position as not valid. Phase 2 without a valid start gives
            // 0xC2.
            buffTX[5] = (Byte)phase;
            buffTX[5] |= 0x40; // Risposta lunga
            if (startPositionValid == false) // Valore non valido
                buffTX[5] |= 0x80;
            buffTX[6] = numPointsBytes[0];
            buffTX[7] = numPointsBytes[1];
            bool ret = Invia();
            if (ret)
            {
                if (buffRX[0] == 3)
                {
                    // The 3-byte answer is either a start position, when flag 0x02 is set, or a
                    // point count with the final flag in bit 0. A position is stored and the
                    // request is sent again with startPositionValid now true, so 0x80 is cleared;
                    // the inner call's own position output is dropped.
                    if ((buffRX[3] & 0x02) != 0)
                    {   // Attivo flag posizione iniziale valida
                        startPositionValid = true;
                        startPosition = BitConverter.ToUInt16(buffRX, 1);
                        // Risend
                        ret = StartStream(address, startPoint, numPoints, phase, repetition, out finalNumberOfPoints, ref startPositionValid, out _);
                    }
                    else
                    {
                        // The count minus startPoint is the number of points read, so 60 - 40 =
                        // 20. Over USB the points follow as a separate block; over IP they come
                        // with the answer and InviaEth has already put them in buffPNT.
                        int NumReceivingPoints = BitConverter.ToUInt16(buffRX, 1);
                        finalNumberOfPoints = (buffRX[3] & 0x01) == 1;
                        if (NumReceivingPoints > 0 && ComUsb)
                        {   // Ci sono punti espositi
                            // Up to three tries. After a failed read, 22 zero bytes are written,
                            // pending input is discarded and the cmd10 request is sent again.
                            for (int j = 0; j < 3; j++)
                            {
                                bool esito = RiceviPuntuUsb(NumReceivingPoints - startPoint);
                                if (esito)
                                {
                                    break; // Letto correttamente
                                }
                                byte[] b = new byte[22];
                                USB.Write(b, b.Length); // Mando il print punti con lunghezza nulla per wakeup
                                USB.DiscardInBuffer();
                                // Reinvio
                                ret = Invia();
                                if (ret == false)
                                {
                                    break; // problema di comunicaizoned
                                }
                            }
                        }
                    }
                }
                else if (buffRX[0] == 1)
                {   // NACK
                    ret = false;
                }
                else
                {   // Risposta errata
                    throw new Exception("Press-Right start streaming fail, wrong answer from command 10");
                }
            }
            return ret;
        }

        bool RiceviPuntuUsb(int numPoints)
        {
            bool ret = true;
            // Expects numPoints × DimPunto data bytes plus one checksum byte, so 20 points of 14
            // bytes read 281 bytes. A read exception or a checksum mismatch returns false, which
            // makes StartStream retry. buffPNT is replaced with the data before the checksum is
            // compared.
            byte[] buffor = new byte[numPoints * FirmwareInfo.DimPunto + 1];
            try
            {
                USB.ReadBytes(buffor, buffor.Length);
            }
            catch (Exception)
            {
                ret = false;
            }
            if (ret)
            {
                buffPNT = new byte[buffor.Length - 1];
                int chk1 = 0;
                for (int i = 0; i < buffor.Length - 1; i++)
                {
                    buffPNT[i] = buffor[i];
                    chk1 += buffPNT[i];
                    chk1 &= 0xFF;
                }
                if (chk1 == 0) chk1 = 1;
                if (chk1 != buffor[buffor.Length - 1])
                {   // Checksum errato
                    ret = false;
                }
            }
            return ret;
        }

        public void CambiaLavoro(int jobNumber)
        {
            // From extension 79 the job number is sent as 16 bits, followed by subcommand
            // selectJobByNum. Before that only the low byte goes out, so 300 is sent as 44.
            byte[] num = BitConverter.GetBytes((UInt16)jobNumber);
            if (FirmwareInfo.Extensions >= 79)
            {
                buffTX[0] = 4;
                buffTX[1] = cmd42;
                buffTX[2] = num[0];
                buffTX[3] = num[1];
                buffTX[4] = cmd42_selectJobByNum;
                Invia();
                if (buffRX[0] != 1)
                {   // Risposta errata
                    throw new Exception("Press-Right clear flag new cofiguration fail");
                }
            }
            else
            {
                buffTX[0] = 4;
                buffTX[1] = cmd42;
                buffTX[2] = num[0];
                buffTX[3] = 0; // Attesa che guscio becchi il codice
                buffTX[4] = 0; // Solo guscio
                Invia();
                if (buffRX[0] != 1)
                {   // Risposta errata
                    throw new Exception("Press-Right clear flag new cofiguration fail");
                }
            }
            // The switch is confirmed by polling ReadStatus with no pause for up to 5 seconds; if
            // the reported job never matches, the method throws.
            Stopwatch t = Stopwatch.StartNew();
            while (t.ElapsedMilliseconds < 5000)
            {
                if (ReadJobNumber() == jobNumber)
                {
                    return;
                }
            }
            throw new Exception("Press-Right job selection fail");
        }

        // ********************************** Gestione Flag pressa **********************************
        /// <summary>
        /// Azzeramento flag NEW CONFIGURATION
        /// </summary>
        public void ResetFlagNewConfiguration()
        {
            // cmd07 without parameters; the device must answer the single byte 1.
            buffTX[0] = 1;
            buffTX[1] = cmd07;
            Invia();
            if ((buffRX[0] != 1) || (buffRX[1] != 1))
            {   // Risposta errata
                throw new Exception("Press-Right clear flag new cofiguration fail");
            }
        }
        public void ResetFlagNewJob2()
        {
            // From extension 82 cmd08 takes three zero parameters, before that two.
            if (FirmwareInfo.Extensions >= 82)
            {
                buffTX[0] = 4;
                buffTX[1] = cmd08;
                buffTX[2] = 0; // Attesa che guscio becchi il codice
                buffTX[3] = 0;
                buffTX[4] = 0; // Solo guscio
                Invia();
                if ((buffRX[0] != 1) || (buffRX[1] != 1))
                {   // Risposta errata
                    throw new Exception("Press-Right clear flag new job fail");
                }
            }
            else
            {
                buffTX[0] = 3;
                buffTX[1] = cmd08;
                buffTX[2] = 0; // Attesa che guscio becchi il codice
                buffTX[3] = 0;
                Invia();
                if ((buffRX[0] != 1) || (buffRX[1] != 1))
                {   // Risposta errata
                    throw new Exception("Press-Right clear flag new job fail");
                }
            }
        }

        /// <summary>
        /// Set del flag curva salvata
        /// </summary>
        public void SetFlagCurveSaved()
        {
            // From extension 64 the flag is set with cmd48 and parameter 0x80. Older firmware
            // keeps it in non-volatile byte 104, which is read, masked with 0xB0 and written back,
            // so 0xFF becomes 0xB0 and only bits 4, 5 and 7 survive.
            if (FirmwareInfo.Extensions >= 64)
            {
                buffTX[0] = 2;
                buffTX[1] = cmd48;
                buffTX[2] = 0x80;
                Invia();
                if ((buffRX[0] != 1) || (buffRX[1] != 1))
                {   // Risposta errata
                    throw new Exception("Press-Right set saved curve flag fail");
                }
            }
            else
            {
                byte par7 = ReadNonVolatileMemory1byte(104);
                par7 &= 0xB0;
                WriteNonVolatileMemory1byte(104, par7);
            }
        }


        public void PreventJobSelection2()
        {
        }

        public void AllowJobSelection2()
        {
        }


        public void LockForBackup2()
        {
            FlexCommand18(3, true);
        }

        public void UnlockForBackup2()
        {
            FlexCommand18(3, false);
        }

        public void LockForUpdate2()
        {
            FlexCommand18(4, true);
        }

        public void UnlockForUpdate2()
        {
            FlexCommand18(4, false);
        }

        bool FlexCommand18(byte command, bool activate)
        {
            // Sets bit 0x80 on the code, plus 0x40 when activating. LockForBackup2 therefore sends
            // 0xC3 and UnlockForBackup2 0x83, while the update lock uses 0xC4 and 0x84. Returns
            // whether the one-byte answer is 1; any other answer length throws.
            command |= 0x80;
            if (activate) command |= 0x40;
            buffTX[0] = 2;
            buffTX[1] = cmd18;
            buffTX[2] = command;
            Invia();
            if (buffRX[0] != 1)
            {   // Risposta errata
                throw new Exception("Press-Right command 18 fails");
            }
            return buffRX[1] == 1;
        }

        protected bool PreventWorking2()
        {
            // These cmd18 calls send a bare code without the 0x80 bit: 4 here, 3 in AllowWorking2,
            // 0 in LockPress2 and 1 in UnlockPress2.
            buffTX[0] = 2;
            buffTX[1] = cmd18;
            buffTX[2] = 4;
            Invia();
            if (buffRX[0] != 1)
            {   // Risposta errata
                throw new Exception("Press-Right command 18 fails");
            }
            return buffRX[1] == 1;
        }

        public void AllowWorking2()
        {
            buffTX[0] = 2;
            buffTX[1] = cmd18;
            buffTX[2] = 3;
            Invia();
            if (buffRX[0] != 1)
            {   // Risposta errata
                throw new Exception("Press-Right command 18 fails");
            }
        }

        protected bool LockPress2()
        {
            buffTX[0] = 2;
            buffTX[1] = cmd18;
            buffTX[2] = 0;
            Invia();
            if (buffRX[0] != 1)
            {   // Risposta errata
                throw new Exception("Press-Right command 18 fails");
            }
            return buffRX[1] == 1;
        }

        public void UnlockPress2()
        {
            buffTX[0] = 2;
            buffTX[1] = cmd18;
            buffTX[2] = 1;
            Invia();
            if (buffRX[0] != 1)
            {   // Risposta errata
                throw new Exception("Press-Right set saved curve flag fail");
            }
        }

        public void PreventJobModifications2()
        {
            // cmd20 with 1 to block and 0 to allow job changes; both need the one-byte answer 1.
            buffTX[0] = 2;
            buffTX[1] = cmd20;
            buffTX[2] = 1;
            Invia();
            if ((buffRX[0] != 1) || (buffRX[1] != 1))
            {   // Risposta errata
                throw new Exception("Press-Right prevent job access fail");
            }
        }

        public void AllowJobModifications2()
        {
            buffTX[0] = 2;
            buffTX[1] = cmd20;
            buffTX[2] = 0;
            Invia();
            if ((buffRX[0] != 1) || (buffRX[1] != 1))
            {   // Risposta errata
                throw new Exception("Press-Right prevent job access fail");
            }
        }

        public void RequestJobAccess2()
        {
            // cmd06 with 1 or 0. SetFlagRemoteChanges2 and ClearFlagRemoteChanges2 send exactly
            // the same frames as RequestJobAccess2 and CancelJobAccess2.
            buffTX[0] = 2;
            buffTX[1] = cmd06;
            buffTX[2] = 1;
            Invia();
            if ((buffRX[0] != 1) || (buffRX[1] != 1))
            {   // Risposta errata
                throw new Exception("Press-Right request job access fail");
            }
        }

        public void CancelJobAccess2()
        {
            buffTX[0] = 2;
            buffTX[1] = cmd06;
            buffTX[2] = 0;
            Invia();
            if ((buffRX[0] != 1) || (buffRX[1] != 1))
            {   // Risposta errata
                throw new Exception("Press-Right cancel job access fail");
            }
        }



        public void SetFlagRemoteChanges2()
        {
            buffTX[0] = 2;
            buffTX[1] = cmd06;
            buffTX[2] = 1;
            Invia();
            if ((buffRX[0] != 1) || (buffRX[1] != 1))
            {   // Risposta errata
                throw new Exception("Press Right setting falg job different fail");
            }
        }

        public void ClearFlagRemoteChanges2()
        {
            buffTX[0] = 2;
            buffTX[1] = cmd06;
            buffTX[2] = 0;
            Invia();
            if ((buffRX[0] != 1) || (buffRX[1] != 1))
            {   // Risposta errata
                throw new Exception("Press Right setting falg job different fail");
            }
        }
        public void DisplayControllerComm(byte[] buffertx, byte lentx, byte[] bufferrx, byte lenrx, bool UlraFast = false)
        {
            // Passes a message through cmd43: subcommand 9 (41 with UlraFast, which adds 32), then
            // lentx, lenrx and the data. buffTX has 32 bytes and buffTX[0] = lentx + 4 must stay
            // below 32, so lentx can be at most 27; a longer message throws.
            buffTX[0] = (byte)(lentx + 4);
            buffTX[1] = cmd43;
            buffTX[2] = 9;
            if (UlraFast) buffTX[2] += 32;
            buffTX[3] = lentx;
            buffTX[4] = lenrx;
            for (int j = 0; j < lentx; j++)
            {   // Copio il buffer dei dati
                buffTX[j + 5] = buffertx[j];
            }
            // Invio
            Invia();
            if ((buffRX[0] != 1) || (buffRX[1] != 1))
            {   // Risposta errata
                throw new Exception("Press Right reading Display Controller fail");
            }
            // When an answer is expected, up to 10 rounds each query the status with subcommand 0
            // and fetch with subcommand 2. A fetch of at least lenrx bytes with bit 0x20 clear in
            // buffRX[17] is copied out; a shorter one throws, and otherwise the round repeats.
            if (lenrx > 0)
            {   // Si attende una risposta
                Thread.Sleep(1); // Lascio tempo al DC di elaborare, altrimento fa stallo del bus
                // Ciclo di attesa
                int j = 0;
                while (j < 10)
                {
                    buffTX[0] = 2;
                    buffTX[1] = cmd43;
                    buffTX[2] = 0;
                    Invia();
                    if ((buffRX[0] != 1))
                    {   // Risposta errata
                        throw new Exception("Press Right reading Display Controller fail");
                    }
                    if (buffRX[1] > (byte)0)
                    {   // Valore in uscita da ott-app di errore di chiamata asicrona
                        buffRX[1] = 12;
                    }
                    buffTX[0] = 2;
                    buffTX[1] = cmd43;
                    buffTX[2] = 2;
                    Invia();
                    if (buffRX[0] >= lenrx)
                    {   // Tutto ok dati ricevuti
                        if ((buffRX[1 + 16] & 0x20) == 0)
                        {    // Risposta OK
                            for (j = 0; j < lenrx; j++)
                            {
                                bufferrx[j] = buffRX[j + 1];
                            }
                            return;
                        }
                    }
                    else
                    {   // Risposta errata
                        throw new Exception("Press Right reading Display Controller fail");
                    }
                    j++;
                }

                throw new Exception("Press Right reading Display Controller answer timeout");
            }
        }

        public void BridgeControllerComm(byte[] buffertx, byte lentx, byte[] bufferrx, byte lenrx)
        {
            // Cancellazione buffer (over IP each exchange has a socket of its own)
            if (ComUsb) DiscardInBuffer();

            // Same exchange as DisplayControllerComm but with subcommand 33. It polls up to 100
            // times and fetches only once the status byte equals 2.
            buffTX[0] = (byte)(lentx + 4);
            buffTX[1] = cmd43;
            buffTX[2] = 33;
            buffTX[3] = lentx;
            buffTX[4] = lenrx;
            for (int j = 0; j < lentx; j++)
            {   // Copio il buffer dei dati
                buffTX[j + 5] = buffertx[j];
            }
            // Invio
            Invia();
            if ((buffRX[0] != 1) || (buffRX[1] != 1))
            {   // Risposta errata
                throw new Exception("Press Right reading Display Controller fail");
            }
            if (lenrx > 0)
            {   // Si attende una risposta
                Thread.Sleep(1); // Lascio tempo al DC di elaborare, altrimento fa stallo del bus
                // Ciclo di attesa
                int j = 0;
                while (j < 100)
                {
                    buffTX[0] = 2;
                    buffTX[1] = cmd43;
                    buffTX[2] = 0;
                    Invia();
                    if ((buffRX[0] != 1))
                    {   // Risposta errata
                        throw new Exception("Press Right reading Display Controller fail");
                    }
                    if (buffRX[1] == 2)
                    {    // Risposta pronta
                        buffTX[0] = 2;
                        buffTX[1] = cmd43;
                        buffTX[2] = 2;
                        Invia();
                        if (buffRX[0] >= lenrx)
                        {   // Tutto ok dati ricevuti
                            for (j = 0; j < lenrx; j++)
                            {
                                bufferrx[j] = buffRX[j + 1];
                            }
                            return;
                        }
                        else
                        {   // Risposta errata
                            throw new Exception("Press Right reading Display Controller fail");
                        }
                    }
                    j++;
                }

                throw new Exception("Press Right reading Display Controller answer timeout");
            }
        }


        public UInt32 ReadServodriver4bytes(UInt16 addr)
        {
            byte[] ad = BitConverter.GetBytes(addr);
            // Sends a fixed 5-byte message through cmd43 subcommand 1, expecting 7 answer bytes,
            // with the register address placed high byte first. Polling then works as in
            // BridgeControllerComm.
            buffTX[0] = 9;
            buffTX[1] = cmd43;
            buffTX[2] = (byte)0x01;
            buffTX[3] = (byte)5;
            buffTX[4] = 7;
            buffTX[5] = 3;
            buffTX[6] = ad[1];
            buffTX[7] = ad[0];
            buffTX[8] = 0;
            buffTX[9] = 2;
            Invia();
            if ((buffRX[0] != 1) || (buffRX[1] != 1))
            {   // Risposta errata
                throw new Exception("Press Right reading Display Controller fail");
            }

            Thread.Sleep(1); // Lascio tempo al DC di elaborare, altrimento fa stallo del bus
            // Ciclo di attesa
            int j = 0;
            while (j < 100)
            {
                buffTX[0] = 2;
                buffTX[1] = cmd43;
                buffTX[2] = 0;
                Invia();
                if ((buffRX[0] != 1))
                {   // Risposta errata
                    throw new Exception("Press Right reading Display Controller fail");
                }
                if (buffRX[1] == 2)
                {    // Risposta pronta
                    buffTX[0] = 2;
                    buffTX[1] = cmd43;
                    buffTX[2] = 2;
                    Invia();
                    // The value is big-endian: buffRX[6..9] with 16 or more bytes, buffRX[5..8]
                    // with exactly 15. Bytes 0x00, 0x01, 0x86, 0xA0 give 100000.
                    if (buffRX[0] >= 16)
                    {   // Tutto ok dati ricevuti
                        byte[] temp = new byte[4];
                        temp[0] = buffRX[9];
                        temp[1] = buffRX[8];
                        temp[2] = buffRX[7];
                        temp[3] = buffRX[6];
                        return BitConverter.ToUInt32(temp, 0);
                    }
                    else if (buffRX[0] == 15)
                    {   // Accettabile perchè alcune versioni CC non hanno betatonica, quindi invia solo 3 byte
                        byte[] temp = new byte[4];
                        temp[0] = buffRX[8];
                        temp[1] = buffRX[7];
                        temp[2] = buffRX[6];
                        temp[3] = buffRX[5];
                        return BitConverter.ToUInt32(temp, 0);
                    }
                    else
                    {   // Risposta errata
                        throw new Exception("Press Right reading Display Controller fail");
                    }
                }
                j++;
            }

            throw new Exception("Press Right reading Display Controller answer timeout");
        }

        public bool ReadServodriverCommStatus(out bool bitTX, out bool bitRX, out bool bitERROR, out byte codeERROR)
        {
            bool esito = true;
            // Unlike the other cmd43 helpers, a wrong-length answer returns false with all outputs
            // false and 0, instead of throwing. Status 0x35 decodes to TX true, RX false, ERROR
            // true and code 3.
            buffTX[0] = 2;
            buffTX[1] = cmd43;
            buffTX[2] = 0;
            esito = Invia();
            if (esito) esito = buffRX[0] == 1;

            if (esito)
            {
                bitTX = (buffRX[1] & 0x01) != 0;
                bitRX = (buffRX[1] & 0x02) != 0;
                bitERROR = (buffRX[1] & 0x04) != 0;
                codeERROR = (byte)((buffRX[1] >> 4) & 0x0F);
            }
            else
            {
                bitTX = false;
                bitRX = false;
                bitERROR = false;
                codeERROR = 0;
            }
            return esito;
        }


        /// <summary>
        /// Lettura status stampante
        /// </summary>
        /// <param name="flag1">bit 0: Fine trasferimento curva</param>
        /// <param name="flag2"></param>
        /// <param name="nJob">Numero lavoro</param>
        /// <param name="nPhase">Numero fase</param>
        /// <param name="nRipet">Numero ripetizione</param>
        public void ReadStatus(out byte flag1, out byte flag2, out int nJob, out byte nPhase, out byte nRipet)
        {
            // The answer length sets the layout. Six bytes carry a 16-bit job number plus separate
            // phase and repetition bytes; four bytes pack the phase in the low nibble and the
            // repetition in the high nibble. Repetition arrives 0-based and is returned 1-based,
            // so 0x23 gives phase 3, repetition 3.
            buffTX[0] = 1;
            buffTX[1] = cmd09;
            Invia();
            if (buffRX[0] == 6)
            {   // Da protocollo 37
                flag1 = buffRX[1];
                flag2 = buffRX[2];
                nJob = BitConverter.ToUInt16(buffRX, 3); // Numero lavoro a 2 bytes
                nPhase = buffRX[5]; // Numero fase /  ripetizione
                nRipet = (byte)(buffRX[6] + 1);
            }
            else if (buffRX[0] == 4)
            {
                flag1 = buffRX[1];
                flag2 = buffRX[2];
                nJob = buffRX[3];
                nPhase = (byte)(buffRX[4] & 0x0F);
                nRipet = (byte)(((buffRX[4] & 0xF0) >> 4) + 1);
            }
            else
            {   // Risposta insufficente
                throw new Exception("Press-Right reading status wrong rensponse (cmd09)");
            }
        }

        public void InitJobsMemory()
        {
            // From protocol 43 cmd31 is asked again. A 10-byte answer gives the job table start,
            // where a 16-bit zero count and a zero byte after it are written. Otherwise, and
            // before protocol 43, non-volatile byte 105 is set to 0.
            if (Protocol >= 43)
            // INDIRIZZI MEMORIA > 31.1
            {
                buffTX[0] = 1;
                buffTX[1] = cmd31; // Lettura configurazione hardware
                // Invio
                Invia();
                if (buffRX[0] >= 10)
                {   // Versione nuova
                    UInt16 ind = BitConverter.ToUInt16(buffRX, 5); // Indirizzo inizio tabella
                    WriteNonVolatileMemoryUInt16(ind, 0); // Write record number
                    // Intestazione di recapito array lavori
                    WriteNonVolatileMemory1byte((uint)(ind + 2), 0);
                }
                else
                {   // Versione vecchia
                    WriteNonVolatileMemory1byte(105, 0);
                }
            }
            else
            // INDIRIZZI MEMORIA 31
            {
                WriteNonVolatileMemory1byte(105, 0);
            }
        }

        /// <summary>
        /// Sincronizza l'orario della stampante con l'orario corrente
        /// </summary>
        public void SynchronizeTime()
        {
            // Sends local time as BCD, seconds first and the two-digit year last. Each value puts
            // tens in the high nibble and units in the low, so 37 minutes becomes 0x37. The
            // weekday goes as the plain DayOfWeek number, Sunday being 0.
            DateTime d = DateTime.Now;

            int anno = d.Year % 100;
            int mese = d.Month;
            int giorno = d.Day;
            int giornoDellaSettimana = Convert.ToInt16(d.DayOfWeek);
            int ora = d.Hour;
            int minuti = d.Minute;
            int secondi = d.Second;

            byte bAnno = (byte)((anno / 10 << 4) + (anno % 10));
            byte bMese = (byte)((mese / 10 << 4) + (mese % 10));
            byte bGiorno = (byte)((giorno / 10 << 4) + (giorno % 10));
            byte bOra = (byte)((ora / 10 << 4) + (ora % 10));
            byte bMinuti = (byte)((minuti / 10 << 4) + (minuti % 10));
            byte bSecondi = (byte)((secondi / 10 << 4) + (secondi % 10));


            buffTX[0] = 8;
            buffTX[1] = cmd28;
            buffTX[2] = bSecondi;
            buffTX[3] = bMinuti;
            buffTX[4] = bOra;
            buffTX[5] = bGiorno;
            buffTX[6] = (byte)giornoDellaSettimana;
            buffTX[7] = bMese;
            buffTX[8] = bAnno;
            Invia();
            if ((buffRX[0] != 1) || (buffRX[1] != 1))
            {   // Risposta errata
                throw new Exception("Press Right synchronize time fail");
            }
        }

        public bool InviaEth(byte[] toSend)
        {
        
            // Up to 2 rounds of 4 UDP exchanges. A good answer starts with the echo of the whole
            // request, then a length byte that counts itself, the data, and a checksum over length
            // and data. An optional point block may follow, whose last byte is its own checksum.
            // If both rounds fail the method throws, so it never returns false.
            for (int i = 0; i < 2; i++)
            {   // Più tentativi
                for (int j = 0; j < 4; j++)
                {   // Più tentativi
                    byte[] respSent;
                    if (SendAndWaitForResponseUdp(toSend, out respSent, this.reciveTimeout))
                    {
                        // The answer must be longer than the echo; ConfrontaDueBuffer then checks
                        // all toSend[0] + 1 echoed bytes.
                        if (respSent.Length > toSend[0] + 1)
                        {   // Comando corretto, copia dentro il buffRX
                            if (ConfrontaDueBuffer(toSend, respSent, toSend[0] + 1))
                            {

                                // For request [2, 0x0C, 14], the echo fills bytes 0..2 and a
                                // length of 4 at byte 3 means data at bytes 4..6 and the checksum
                                // at byte 7. The length byte lands in buffRX[0] and is reduced
                                // below to the data count 3.
                                byte len = respSent[toSend[0] + 1]; // Lunghezza risposta
                                if (len <= (respSent.Length - 1 - (toSend[0] + 1)))
                                {     // Verifico di non eccedere il buffRX Controllo numerico
                                    // A length of 32 or more would overflow buffRX, so it counts
                                    // as a failed try.
                                    if (len < buffRX.Length)
                                    {
                                        int l = 0;
                                        for (int k = 0; k < len; k++)
                                        {   // Per tutti i dati di risposta
                                            buffRX[k] = respSent[k + toSend[0] + 1];
                                            l += buffRX[k];
                                            l &= 0xFF;
                                        }
                                        if (l == 0) l = 1;
                                        if (l == respSent[toSend[0] + len + 1])
                                        {   // Buon fine protocollo rispondendo correttamente
                                            // Copia degli eventuali dati in transito 
                                            buffRX[0]--;
                                            // Bytes after the answer checksum are point data
                                            // followed by their own checksum byte. buffPNT gets
                                            // all but that last byte, and a wrong second checksum
                                            // counts as a failed try.
                                            int p = respSent.Length - (toSend[0] + len + 2); // Numero dati con coda
                                            if (p > 0)
                                            {   // Ci sono anche dati in transito
                                                int i2 = 0;
                                                buffPNT = new byte[p - 1];
                                                // Calcolo check su questi secondi dati
                                                l = 0;
                                                for (int k = toSend[0] + len + 2; k < respSent.Length - 1; k++)
                                                {   // Riempimento buffer dati
                                                    l += respSent[k];
                                                    l &= 0xFF;
                                                    buffPNT[i2++] = respSent[k];
                                                }
                                                if (l == 0) l = 1;
                                                if (respSent[respSent.Length - 1] == l)
                                                {   // Buon fine seconda parte
                                                    return true;
                                                }
                                            }
                                            else
                                            {   // Dati corretti, nessun secondo dato
                                                buffPNT = new byte[0];
                                                return true;
                                            }
                                        }
                                        else
                                        {   // Problemi protocollo
                                            Debug.Print("TX: " + string.Join(",", toSend));
                                            Debug.Print("RX: " + string.Join(",", respSent));
                                        }
                                    }
                                    else
                                    {   // Problemi protocollo
                                        Debug.Print("TX: " + string.Join(",", toSend));
                                        Debug.Print("RX: " + string.Join(",", respSent));
                                    }
                                }
                                else
                                {   // Problemi protocollo
                                    Debug.Print("TX: " + string.Join(",", toSend));
                                    Debug.Print("RX: " + string.Join(",", respSent));
                                }
                            }
                            else
                            {   // Problemi protocollo
                                Debug.Print("TX: " + string.Join(",", toSend));
                                Debug.Print("RX: " + string.Join(",", respSent));
                            }
                        }
                        else
                        {   // Problemi protocollo
                        }
                    }
                    else
                    {   // Problemi protocollo
                    }
                }
                // Invio CMD faittizio per sbloccare il fail protocol
                byte[] cmd = new byte[22];
                byte[] reply;
                // The reply to the zero frame, or its timeout, is ignored.
                SendAndWaitForResponseUdp(cmd, out reply, 100);
            }

            throw new Exception("Press Right communication fails");
        }


        /// <summary>
        /// True when the first lunghezza bytes of both arrays match; both must hold at least that
        /// many bytes.
        /// </summary>
        private bool ConfrontaDueBuffer(byte[] buffer1,byte[] buffer2,int lunghezza)
        {
            for (int i = 0; i < lunghezza; i++)
            {
                if (buffer1[i] != buffer2[i])
                {   // Problemi protocollo
                    return false;
                }
            }
            return true;
        }

        public bool InviaUsb(byte[] toSend)
        {
            // Up to 2 rounds of 2 tries. Each try writes the frame, reads the echo plus the length
            // byte, then reads exactly that many more bytes: the data and the checksum. The
            // checksum starts from the length and adds the data, as on IP. A failed round ends
            // with a 22-byte zero frame, and two failed rounds throw.
            for (int i = 0; i < 2; i++)
            {   // Più tentativi

                for (int j = 0; j < 2; j++)
                {   // Più tentativi
                    USB.Write(toSend, toSend.Length);
                    // Ritorno
                    byte[] respSent = new byte[toSend.Length + 1];
                    // toSend.Length + 1 covers the echoed request and the length byte at index
                    // toSend[0] + 1.
                    USB.ReadBytes(respSent, respSent.Length);
                    if (ConfrontaDueBuffer(toSend,respSent,toSend[0]+1))
                    {   // Comando corretto, copia dentro il buffRX
                        buffRX[0] = respSent[toSend[0] + 1];
                        respSent = new byte[buffRX[0]];
                        USB.ReadBytes(respSent, respSent.Length);
                        // As over UDP, an answer of 0 bytes or of 32 or more (beyond buffRX) is
                        // sent again.
                        if (buffRX[0] == 0 || buffRX[0] >= buffRX.Length) continue;

                        int check2 = buffRX[0]; // Questo lunghezza
                        // respSent holds the data and then the checksum, so data byte ijk - 1 goes
                        // to buffRX[ijk] and the checksum is the last byte.
                        for (int ijk = 1; ijk < buffRX[0]; ijk++)
                        {   // Per tutti i dati di risposta
                            buffRX[ijk] = respSent[ijk - 1];
                            check2 += buffRX[ijk];
                            check2 &= 0xFF;
                        }
                        if (check2 == 0) check2 = 1;
                        if (check2 == respSent[buffRX[0] - 1])
                        {   // Buon fine protocollo rispondendo correttamente
                            // Copia degli eventuali dati in transito 
                            buffRX[0]--;
                            int p = respSent.Length - (buffRX[0] + 1); // Numero dati con checksum
                            if (p > 0)
                            {   // Ci sono anche dati in transito
                                int i2 = 0;
                                buffPNT = new byte[p - 1];
                                // Calcolo check su questi secondi dati
                                int check12 = 0;
                                for (int lm = toSend[0] + buffRX[0] + 2; lm < respSent.Length - 1; lm++)
                                {   // Riempimento buffer dati
                                    check12 += respSent[lm];
                                    check12 &= 0xFF;
                                    buffPNT[i2++] = respSent[lm];
                                }
                                if (check12 == 0) check12 = 1;
                                if (respSent[respSent.Length - 1] == check12)
                                {   // Buon fine seconda parte
                                    return true;
                                }
                            }
                            else
                            {   // Dati corretti, nessun secondo dato
                                buffPNT = new byte[0];
                                return true;
                            }
                        }
                        else
                        {   // Problemi protocollo
                            Debug.Print(string.Join(",", toSend));
                            Debug.Print(string.Join(",", respSent));
                        }
                    }
                    else
                    {   // Problemi protocollo
                        Debug.Print(string.Join(",", toSend));
                        Debug.Print(string.Join(",", respSent));
                    }
                }
                // Invio CMD faittizio per sbloccare il fail protocol
                byte[] cmd = new byte[22];
                USB.Write(cmd, cmd.Length);
            }

            throw new Exception("Press Right communication fails");
        }

        internal int ResponseDelayed = 0;

        /// <summary>
        /// Invia pacchetto dei dati
        /// </summary>
        /// <returns>Valore di ritorno se comunicazione è andata a buon fine</returns>
        private bool Invia()
        {
            // Ethernet is checked first. Both transports return true or throw, so false here means
            // only that no port is open and nothing was sent.
            byte[] toSend = PrepareTxMessage();

            if (ComEth)
            {
                return InviaEth(toSend);
            }
            else if (ComUsb)
            {
                return InviaUsb(toSend);
            }
            else return false;
        }

        private byte[] PrepareTxMessage()
        {
            // buffTX[0] must be between 1 and 31. The frame is the payload with a leading length N
            // + 1 and a trailing checksum of all preceding bytes, 0 sent as 1. Payload length 1
            // with cmd12 (0x0C) gives [2, 12, 14].
            if (buffTX[0] < 1)
            {   // Messaggio troppo corto
                throw new Exception("Press Right communication request too short");
            }
            if (buffTX[0] >= buffTX.Length)
            {   // Messaggio troppo lungo
                throw new Exception("Press Right communication request too long");
            }

            int check;
            // Preparazione messaggio
            byte[] toSend = new byte[buffTX[0] + 2];
            toSend[0] = (byte)(buffTX[0] + 1);
            check = toSend[0];
            for (int i = 1; i <= buffTX[0]; i++)
            {
                toSend[i] = buffTX[i];
                check += toSend[i];
                check &= 0xFF;
            }
            if (check == 0) check = 1;
            toSend[toSend[0]] = (byte)check;

            return toSend;
        }

        private bool SendAndWaitForResponseUdp(byte[] toSend, out byte[] response, int receiveTimeout)
        {

            
            // A receive timeout yields false with an empty response, so InviaEth can retry; any
            // other socket error propagates.
            try
            {
                response = SendAndReceiveUdpData(this.ipAddress, this.portaTcp, toSend);
                return true;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
            {
                response = new byte[0];
                return false;
            }
        }

        /// <summary>
        /// Invio e ricezione dati UDP
        /// </summary>
        /// <param name="serverIpAddress"></param>
        /// <param name="serverPort"></param>
        /// <param name="dataToSend"></param>
        /// <returns></returns>
        private byte[] SendAndReceiveUdpData(string serverIpAddress, int serverPort, byte[] dataToSend)
        {
            // Each exchange uses a new connected socket, so only datagrams from the device's
            // address and port are received. The reply must arrive within 1000 ms, or Receive
            // throws a timeout SocketException.
            using (UdpClient udpClient = new UdpClient())
            {
                IPAddress serverIp = IPAddress.Parse(serverIpAddress);
                IPEndPoint serverEndPoint = new IPEndPoint(serverIp, serverPort);

                udpClient.Connect(serverEndPoint);
                udpClient.Send(dataToSend, dataToSend.Length);

                udpClient.Client.ReceiveTimeout = 1000;

                IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                return udpClient.Receive(ref remoteEndPoint);
            }
        }
        #endregion

        #region variabili
        /// <summary>
        /// OpenPort sets exactly one of these and ClosePort clears both; every transport method
        /// branches on them.
        /// </summary>
        bool ComUsb = false;
        bool ComEth = false;
        Dictionary<Char, Byte> encodeMap = new Dictionary<char, byte>();
        Dictionary<Byte, Char> decodeMap = new Dictionary<byte, char>();

        /// <summary>
        /// Shared request buffer: byte 0 is the payload length, byte 1 the command, then the
        /// parameters. Every command method overwrites it.
        /// </summary>
        byte[] buffTX = new byte[32]; // Vettore dati per la trasmissione dati
        /// <summary>
        /// InviaUsb or InviaEth fill this: byte 0 is the number of data bytes and the data start at
        /// byte 1. Each exchange overwrites it, so results must be read before the next Invia.
        /// </summary>
        byte[] buffRX = new byte[32]; // Vettore dati per la ricezione dati
        /// <summary>
        /// Point data from the last exchange, replaced with a new array each time.
        /// </summary>
        byte[] buffPNT = new byte[0]; // Vettore dati punto attuale
        /// <summary>
        /// Address and port for every framed UDP exchange, set by OpenPort.
        /// </summary>
        string ipAddress = "";
        int portaTcp = 1001;

        /// <summary>
        /// Bytes per job-table entry and header size, taken from cmd31. ReadIndirizzi accepts only
        /// 3 for both and uses them to check the job area address.
        /// </summary>
        int JobTableSingleMult = 0; // Moltiplicatore jobTable
        int JobTableDimTesta = 0; // Dimensione testa jobTable in Bytes
        #endregion
    }
}
