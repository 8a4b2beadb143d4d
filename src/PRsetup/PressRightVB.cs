/*
 * Drives a device over a serial, USB or network link through CommLibrary.GenericComm, using
 * byte-framed request and reply exchanges. Each request is written into the shared buffTX, with
 * byte 0 as the count of bytes that follow it and byte 1 as the command code. It is then passed to
 * Invia, and the reply is read from buffRX, usually with a status byte first. Single NVRAM byte
 * reads and writes back the settings accessors. Flash editing is a session of OpenFlash,
 * WriteFlash, CloseFlash and VerifyFlash over a buffered image. The servodriver methods send a
 * cmd43 frame and then poll a status register. Connect or ApriComunicazione must succeed before
 * any request is made.
 */
using System;
using System.Linq;
using System.Text;
using CommLibrary;
using System.Net;
using Microsoft.VisualBasic;

namespace PRsetup
{
    public partial class PressRightVB
    {
        /// <summary>
        /// Extension level taken from reply byte 1 by ReadProtocollo. The counter and
        /// deformation-coefficient methods compare it with 51 and 30. It is 0 until ReadProtocollo
        /// or the Estensioni setter assigns it, which makes those features look absent.
        /// </summary>
        private byte _Protocollo;
        private byte _Estensioni;
        /// <summary>
        /// Set by Connect from the port string prefix. AttivaComunicazionePC checks it for tipoETH
        /// before trying the ENCOMMPC text command.
        /// </summary>
        private tipoporta TipoComm = tipoporta.tipoNONE;
        private CommLibrary.GenericComm _Comm1;

        /// <summary>
        /// Shared request and reply buffers; the constructor replaces these empty arrays with
        /// 51-byte ones. Every request method overwrites buffTX and reads buffRX after Invia, so
        /// two requests on the same instance must not run at once.
        /// </summary>
        private byte[] buffRX = new byte[] { };
        private byte[] buffTX = new byte[] { };

        /// <summary>
        /// Flash edit session state. With both flags false there is no session. After a successful
        /// OpenFlash, Aperta is true and Chiusa is false, which allows WriteFlash and CloseFlash.
        /// After a successful CloseFlash, Chiusa is true, which ReadFlash and VerifyFlash require.
        /// </summary>
        private class FlashData
        {
            public bool Aperta = false;
            public bool Chiusa = false;

            /// <summary>
            /// Indirizzo rounded down to a 1024-byte boundary; every Buffer offset and Cambiato row
            /// index is relative to it.
            /// </summary>
            public uint BaseBanchi;
            public uint Indirizzo;
            public uint Dimensione;

            /// <summary>
            /// Number of 1024-byte banks spanned. Buffer holds Banchi*1024 bytes and Cambiato one
            /// flag per 64-byte row, 16 per bank.
            /// </summary>
            public uint Banchi;
            public byte[] Buffer = new byte[0];
            public bool[] Cambiato;

            public FlashData()
            {
                this.Aperta = false;
                this.Chiusa = false;
                Aperta = false;
                Chiusa = false;
            }
        }
        private FlashData FlashInfo = new FlashData();

        #region Costanti
        /// <summary>
        /// Each name gives the command code in decimal, e.g. cmd13 is 0x0D. cmd14, cmd15 and cmd43
        /// serve several operations, told apart by the length byte or the option byte that follows.
        /// </summary>
        private const byte cmd01 = 0x01;
        private const byte cmd03 = 0x03;
        private const byte cmd13 = 0x0D;
        private const byte cmd14 = 0x0E;
        private const byte cmd15 = 0x0F;
        private const byte cmd16 = 0x10;
        private const byte cmd19 = 0x13;
        private const byte cmd40 = 0x28;
        private const byte cmd43 = 0x2B;
        private const byte cmd44 = 0x2C;
        private enum tipoporta
        {
            tipoNONE, tipoRS, tipoUSB, tipoETH
        }
        #endregion

        /// <summary>
        /// Allocates the 51-byte buffers the frame builders index into; the largest fixed frame, in
        /// WriteNVRam10bytes, fills indices 0 to 14.
        /// </summary>
        public PressRightVB()
        {
            TipoComm = tipoporta.tipoNONE;
            Comm1 = new CommLibrary.GenericComm();
            buffRX = new byte[51];
            buffTX = new byte[51];
            FlashInfo = new FlashData();
        }
        public byte Protocollo
        {
            get { return _Protocollo; }
            set { _Protocollo = value; }
        }
        public byte Estensioni
        {
            get { return _Estensioni; }
            set { _Estensioni = value; }
        }
        /// <summary>
        /// Only the setter is synchronized: MethodImplOptions.Synchronized locks the instance
        /// during assignment, while reads of Comm1 take no lock.
        /// </summary>
        private GenericComm Comm1
        {
            get { return _Comm1; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set { _Comm1 = value; }
        }

        /// <summary>
        /// Opens the link, then reads the protocol and extension levels that the feature checks
        /// depend on. If the link opens but ReadProtocollo fails, false is returned yet the link
        /// stays open until Disconnect.
        /// </summary>
        public bool ApriComunicazione(string Porta)
        {
            bool Result = this.Connect(Porta);
            if(Result) Result = this.ReadProtocollo();
            return Result;
        }
        /// <summary>
        /// Chooses the transport from a case-sensitive prefix read with the 1-based Strings.Mid:
        /// "COM..." opens that serial port, "USB:name" the named USB device, "IP:address" or
        /// "IP:address:port" a network connection. Serial and USB use 115200 baud, 8 data bits, one
        /// stop bit, no parity. Any exception while opening, or an unknown prefix (which also sets
        /// tipoNONE), returns false. On success the receive buffer is emptied so stale bytes are
        /// not taken as a reply.
        /// </summary>
        public bool Connect(string Porta)
        {
            bool Result = true;
            if (Strings.Mid(Porta, 1, 3) == "COM")
            {
                TipoComm = tipoporta.tipoRS;
                try
                {
                    // Serial reads time out after 50 ms and network reads after 500 ms; the USB
                    // path sets no timeout, so it keeps whatever ReadTimeout Comm1 already has.
                    Comm1.ReadTimeout = 50;
                    Comm1.Open(Porta, 115200, 8, GenericComm.StopBits.One, GenericComm.Parity.None);
                }
                catch (Exception e)
                {
                    return false;
                }
            }
            else if (Strings.Mid(Porta, 1, 4) == "USB:")
            {
                TipoComm = tipoporta.tipoUSB;
                try
                {
                    Comm1.OpenUSB(Strings.Mid(Porta, 5), 115200, 8, GenericComm.StopBits.One, GenericComm.Parity.None);
                }
                catch (Exception e)
                {
                    return false;
                }
            }
            else if (Strings.Mid(Porta, 1, 3) == "IP:")
            {
                TipoComm = tipoporta.tipoETH;
                int Porta1;
                // The text after "IP:" is split on colons: part one goes to IPAddress.Parse, part
                // two, if present, is the port. Without it the port is 1001; Conversion.Val reads
                // the leading number, so a port text "2000x" gives 2000 and a non-numeric one
                // gives 0.
                string[] Indirizzi = Strings.Split(Strings.Mid(Porta, 4), ":");
                if (Indirizzi.Count<string>() < 2) Porta1 = 1001;
                else
                {
                    Porta1 = Convert.ToInt32(Math.Round(Conversion.Val(Indirizzi[1])));
                }

                try
                {
                    Comm1.ReadTimeout = 500;
                    Comm1.Connect(IPAddress.Parse(Indirizzi[0]), Porta1);
                    this.Comm1.WriteByte(0); //Per elinimnare bit di avvio
                }
                catch (Exception e)
                {
                    return false;
                }
            }
            else
            {
                TipoComm = tipoporta.tipoNONE;
                return false;
            }
            try
            {
                this.Comm1.DiscardInBuffer();
                Result = true;
            }
            catch (Exception e)
            {
                Result = false;
            }
            return Result;
        }
        /// <summary>
        /// TipoComm is reset only when Close succeeds; on failure the previous transport kind
        /// stays.
        /// </summary>
        public bool Disconnect()
        {
            bool Result;
            try
            {
                Comm1.Close();
                TipoComm = tipoporta.tipoNONE;
                Result = true;
            }
            catch (Exception e)
            {
                Result = false;
            }
            return Result;
        }
        /// <summary>
        /// Sends cmd01 with no parameters (length byte 1). Whenever Invia succeeds, reply byte 1
        /// goes to Estensioni and byte 2 to Protocollo, even if the first byte is not 0x02, the
        /// only value counted as success.
        /// </summary>
        public bool ReadProtocollo()
        {
            buffTX[0] = 0x01;
            buffTX[1] = cmd01;

            if (Invia())
            {
                _Estensioni = buffRX[1];
                _Protocollo = buffRX[2];
                return buffRX[0] == 0x02;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Reads the 32-bit counter only when Estensioni is at least 51 and the NVRAM version byte
        /// at 0x0B is between 11 and 254. The bytes at 0x48 to 0x4B are little-endian on a
        /// little-endian host, so 10 27 00 00 gives 10000. Otherwise buffTotal stays zero, Total
        /// becomes 0, and the result is that of the version read.
        /// </summary>
        public bool ReadCounter(ref UInt64 Total)
        {
            bool Result;
            byte[] buffTotal = new byte[4];
            byte Version = 0;
            Result = ReadNVRam1Byte(0x0B, ref Version);
            if (_Estensioni >= 51 && Version > 10 && Version < 255) //Supporta Deformation + 8 versioni
            {
                if(Result) Result = ReadNVRam1Byte(0x48, ref buffTotal[0]);
                if(Result) Result = ReadNVRam1Byte(0x49, ref buffTotal[1]);
                if(Result) Result = ReadNVRam1Byte(0x4A, ref buffTotal[2]);
                if(Result) Result = ReadNVRam1Byte(0x4B, ref buffTotal[3]);
            }
            if (Result) Total = BitConverter.ToUInt32(buffTotal, 0);
            return Result;
        }
        /// <summary>
        /// Same gate as ReadCounter. BitConverter.GetBytes on the 64-bit Total yields eight bytes
        /// and only the lowest four are stored, so values above 0xFFFFFFFF lose their high part.
        /// When the gate fails nothing is written and the version read's result is returned.
        /// </summary>
        public bool WriteCounter(ref UInt64 Total)
        {
            bool Result;
            byte Version = 0;
            Result = ReadNVRam1Byte(0x0B, ref Version);
            if (_Estensioni >= 51 && Version > 10 && Version < 255)     // Supporta Deformation + 8 versioni
            {
                byte[] buffTotal = BitConverter.GetBytes(Total);
                if(Result) Result = WriteNVRam1Byte(0x48, buffTotal[0]);
                if(Result) Result = WriteNVRam1Byte(0x49, buffTotal[1]);
                if(Result) Result = WriteNVRam1Byte(0x4A, buffTotal[2]);
                if(Result) Result = WriteNVRam1Byte(0x4B, buffTotal[3]);
            }
            return Result;
        }
        /// <summary>
        /// Convert.ToByte throws OverflowException before any request if the incoming Samples is
        /// outside 0 to 255. Samples gets reply byte 1 whenever Invia succeeds, even with a failing
        /// status, and keeps its value when Invia fails.
        /// </summary>
        public bool ReadAcquirePrescaler(ref int Samples)
        {
            Int64 Addr = 0x34;
            byte iSamples = Convert.ToByte(Samples);
            bool Result = this.ReadNVRam1Byte(Addr, ref iSamples);
            Samples = iSamples;
            return Result;
        }
        /// <summary>
        /// Convert.ToByte throws OverflowException outside 0 to 255; success reflects only Invia,
        /// since WriteNVRam1Byte inspects no reply byte.
        /// </summary>
        public bool WriteAcquirePrescaler(int Valore)
        {
            return this.WriteNVRam1Byte(0x34, Convert.ToByte(Valore));
        }
        /// <summary>
        /// Same pattern as ReadAcquirePrescaler, for the byte at 0x35.
        /// </summary>
        public bool ReadWaitEndSamples(ref int Samples)
        {
            Int64 Addr = 0x35;
            byte iSamples = Convert.ToByte(Samples);
            bool Result = ReadNVRam1Byte(Addr, ref iSamples);
            Samples = iSamples;
            return Result;
        }
        public bool WriteWaitEndSamples(int Valore)
        {
            return this.WriteNVRam1Byte(0x35, Convert.ToByte(Valore));
        }
        /// <summary>
        /// Same single-byte pattern at 0x011C, which uses the second of the three address bytes
        /// ReadNVRam1Byte sends.
        /// </summary>
        public bool ReadDefaultContactForce(ref int Force)
        {
            Int64 Addr = 0x011C;
            byte iForce = Convert.ToByte(Force);
            bool Result = ReadNVRam1Byte(Addr, ref iForce);
            Force = iForce;
            return Result;
        }
        public bool WriteDefaultContactForce(int Valore)
        {
            return this.WriteNVRam1Byte(0x011C, Convert.ToByte(Valore));
        }
        /// <summary>
        /// Signed 16-bit value split over 0x01F0 (low byte) and 0x01F1 (high byte): bytes F4 01
        /// give 500 and 38 FF give -200. The second read is skipped if the first fails, and
        /// Position is assigned only when both succeed.
        /// </summary>
        public bool ReadLubrificationPosition(ref Int16 Position)
        {
            bool Result;
            byte[] Dato = new byte[2];
            Result = true;
            if(Result) Result = ReadNVRam1Byte(0x01F0, ref Dato[0]);
            if(Result) Result = ReadNVRam1Byte(0x01F1, ref Dato[1]);
            if (Result) Position = BitConverter.ToInt16(Dato, 0);
            return Result;
        }
        /// <summary>
        /// Low byte first, then high; if the second write fails the stored value is left
        /// half-updated.
        /// </summary>
        public bool WriteLubrificationPosition(Int16 Valore)
        {
            bool Result = true;
            byte[] Buffer = BitConverter.GetBytes(Valore);
            if (Result) Result = WriteNVRam1Byte(0x01F0, Buffer[0]);
            if (Result) Result = WriteNVRam1Byte(0x01F1, Buffer[1]);
            return Result;
        }
        /// <summary>
        /// With Estensioni 30 or less the setting is treated as absent: Coefficient becomes 0 and
        /// true is returned without any request.
        /// </summary>
        public bool ReadDeformationCoefficient(ref int Coefficient)
        {
            if (this._Estensioni > 30)
            {
                Int64 Addr = 0x010D;
                byte iCoefficient = Convert.ToByte(Coefficient);
                bool Result = ReadNVRam1Byte(Addr, ref iCoefficient);
                Coefficient = iCoefficient;
                return Result;
            }
            else
            {
                Coefficient = 0;
                return true;
            }
        }
        /// <summary>
        /// With Estensioni 30 or less this sends nothing and reports success; above that,
        /// Convert.ToByte throws OverflowException outside 0 to 255.
        /// </summary>
        public bool WriteDeformationCoefficient(int Coefficient)
        {
            if (this._Estensioni > 30)
                return this.WriteNVRam1Byte(0x010D, Convert.ToByte(Coefficient));
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Frame: length 5, cmd14, three address bytes least significant first, then the data byte.
        /// Address bits above 23 are dropped, so 0x1000048 targets 0x000048. Only Invia's result is
        /// returned; reply bytes are not inspected.
        /// </summary>
        public bool WriteNVRam1Byte(Int64 Addr, byte Dato)
        {
            byte[] buff = BitConverter.GetBytes(Addr);

            buffTX[0] = 0x05;
            buffTX[1] = cmd14;
            buffTX[2] = buff[0];
            buffTX[3] = buff[1];
            buffTX[4] = buff[2];
            buffTX[5] = Dato;
            return this.Invia();
        }
        /// <summary>
        /// Like WriteNVRam1Byte but with cmd40 and ten data bytes, so the length byte is 14
        /// (command, three address bytes, ten data). Buffer needs at least ten elements or indexing
        /// throws; extra elements are ignored.
        /// </summary>
        public bool WriteNVRam10bytes(UInt32 Addr, byte[] Buffer)
        {
            byte[] buff = BitConverter.GetBytes(Addr);

            buffTX[0] = 0x0E;
            buffTX[1] = cmd40;
            buffTX[2] = buff[0];
            buffTX[3] = buff[1];
            buffTX[4] = buff[2];
            buffTX[5] = Buffer[0];
            buffTX[6] = Buffer[1];
            buffTX[7] = Buffer[2];
            buffTX[8] = Buffer[3];
            buffTX[9] = Buffer[4];
            buffTX[10] = Buffer[5];
            buffTX[11] = Buffer[6];
            buffTX[12] = Buffer[7];
            buffTX[13] = Buffer[8];
            buffTX[14] = Buffer[9];
            return this.Invia();
        }
        /// <summary>
        /// Length 4, cmd15, three address bytes; masking each byte keeps Convert.ToByte in range.
        /// Dato takes reply byte 1 whenever Invia succeeds, but only a first byte of 0x01 counts as
        /// success.
        /// </summary>
        private bool ReadNVRam1Byte(Int64 Addr, ref byte Dato)
        {
            buffTX[0] = 0x04;
            buffTX[1] = cmd15;
            buffTX[2] = Convert.ToByte(Addr & 0x00FF);
            buffTX[3] = Convert.ToByte(((Addr & 0xFF00) / 0x100) & 0x00FF);
            buffTX[4] = Convert.ToByte(((Addr & 0xFF0000) / 0x10000) & 0x00FF);

            if (this.Invia())
            {
                Dato = buffRX[1];
                return buffRX[0] == 0x01;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Turns buffTX into a complete frame: buffTX[0] grows by one, bytes from index 0 up to the
        /// new length minus one are summed, and the low eight bits go to index buffTX[0], with 0
        /// replaced by 1. Example: ReadProtocollo's 01 01 becomes length 2, sum 2+1 = 3, frame 02
        /// 01 03.
        /// </summary>
        private void PreparaMessaggio()
        {
            // Calcola la lunghezza del messaggio
            Int64 Lrc = 0;
            buffTX[0] += 1;
            for (int i = 0; i <= buffTX[0] - 1; i++) Lrc += buffTX[i];
            Lrc &= 0xFF;
            if (Lrc == 0) Lrc = 1;
            buffTX[buffTX[0]] = Convert.ToByte(Lrc);
        }
        /// <summary>
        /// With eco, the byte read back must equal the byte written, so success depends on the
        /// device echoing it. Any exception from the write or the read, including a read timeout,
        /// gives false.
        /// </summary>
        private bool TxByte(byte Valore, bool eco = true )
        {
            byte Appo = 0;
            bool Result;
            try
            {
                Comm1.WriteByte(Valore);
                if (eco)
                {
                    if (RxByte(ref Appo))
                    {
                        Result = Appo == Valore;
                    }
                    else
                        Result =  false;
                }
                else
                    Result =  true;
            }
            catch (Exception e)
            {
                Result =  false;
            }
            return Result;
        }
        /// <summary>
        /// Valore is left unchanged when ReadByte throws, e.g. on a timeout.
        /// </summary>
        private bool RxByte(ref byte Valore)
        {
            bool Result;
            try
            {
                Valore = Comm1.ReadByte();
                Result = true;
            }
            catch (Exception e)
            {
                Result = false;
            }
            return Result;
        }
        /// <summary>
        /// Sends 255 zero bytes without echo checks, busy-waits 500 ms on the clock, keeping a CPU
        /// core busy, then discards whatever arrived. It succeeds only if one more zero is echoed;
        /// failures among the first 255 writes are ignored.
        /// </summary>
        private bool ResetPic()
        {
            for(int i = 1; i <= 255; i++)
                TxByte(0, false);
            DateTime fine = DateAndTime.Now.AddMilliseconds(500);
            while (DateTime.Compare( DateAndTime.Now, fine) <= 0);
            Comm1.DiscardInBuffer();
            return TxByte(0);
        }
        /// <summary>
        /// Opens a flash edit session over Indirizzo to Indirizzo+Dimensione-1, widened to whole
        /// 1024-byte banks. Example: Indirizzo 0x1234 and Dimensione 100 give BaseBanchi 0x1000,
        /// iniziale 564, finale 360 (564+100+360 = 1024), finalblk 0x1400 and one bank. If the
        /// range ends on a bank boundary the double mask makes finale 0 rather than 1024. Bytes
        /// outside the range are read into Buffer XORed with 0xB3, the transform VerifyFlash also
        /// applies; each bank then gets a cmd14 request.
        /// </summary>
        public bool OpenFlash(uint Indirizzo, uint Dimensione)
        {
            byte Dato = 0;
            bool Result = true;

            FlashInfo.Indirizzo = Indirizzo;
            FlashInfo.Dimensione = Dimensione;

            // Indirizzo base del primo Bank
            FlashInfo.BaseBanchi = (Indirizzo & 0xFFFC00);

            // Parte iniziale di Bank
            uint iniziale = (Indirizzo - FlashInfo.BaseBanchi);
            // Byte tra la fine della parte attiva e la fine del Bank di 1024 byte
            uint finale = ((1024 - ((iniziale + FlashInfo.Dimensione) & 1023)) & 1023);
            // Parte finale
            uint finalblk = ((Indirizzo + FlashInfo.Dimensione + finale) & 0xFFFC00);

            // Il numero di Bank è
            FlashInfo.Banchi = (finalblk - FlashInfo.BaseBanchi) / 1024;

            // Alloca i buffer
            FlashInfo.Buffer = new Byte[FlashInfo.Banchi * 1024];
            // One flag per 64-byte row, matching the >>6 indexing in WriteFlash, CloseFlash and
            // VerifyFlash.
            FlashInfo.Cambiato = new bool[(int)FlashInfo.Banchi * 16];

            // The preserved bytes are read as from a closed session, as ReadFlash requires.
            FlashInfo.Aperta = true;
            FlashInfo.Chiusa = true;
            // Legge i bancchi dalla flash
            for (uint i = 0; i < iniziale; i++)
            {
                // After a failed read, later reads are skipped but the last Dato is still stored;
                // the method then returns false.
                if (Result) Result = ReadFlash(FlashInfo.BaseBanchi + i, ref Dato);
                FlashInfo.Buffer[i] = (byte)(Dato ^ 0xB3);
            }
            for (uint i = 0; i < finale; i++)
            {
                if (Result) Result = ReadFlash(Indirizzo + Dimensione + i, ref Dato);
                FlashInfo.Buffer[iniziale + Dimensione + i] = (byte)(Dato ^ 0xB3);
            }

            // Pre-flags rows whose start offset lies before the range or at or after its end, so
            // CloseFlash rewrites them even if WriteFlash never touches them. In the example, rows
            // 0 to 8 and 11 to 15 are flagged, while rows 9 and 10 wait for WriteFlash.
            for (int i = 0; i <= FlashInfo.Cambiato.Count() - 1; i++) FlashInfo.Cambiato[i] = (i * 64 < iniziale) | (i * 64 >= (iniziale + FlashInfo.Dimensione));
            // Aperta records whether the preserved reads succeeded; Chiusa stays true during the
            // bank requests.
            FlashInfo.Aperta = Result;
            for (int i = 0; i <= FlashInfo.Banchi - 1; i++)
            {
                if (Result)
                {
                    // Length 4, cmd14 and the bank's three address bytes; the reply must be 01 01,
                    // and after a failure the remaining banks are skipped.
                    Int64 Addr = FlashInfo.BaseBanchi + (i * 1024);
                    buffTX[0] = 0x04;
                    buffTX[1] = cmd14;
                    buffTX[2] = Convert.ToByte(Addr & 0x00FF);
                    buffTX[3] = Convert.ToByte(((Addr & 0xFF00) / 0x100) & 0x00FF);
                    buffTX[4] = Convert.ToByte(((Addr & 0xFF0000) / 0x10000) & 0x00FF);
                    Result = Invia();
                    if (Result) Result = buffRX[0] == 0x01 && buffRX[1] == 0x01;
                }
            }
            // The session opens for WriteFlash whenever the preserved reads succeeded, even if a
            // bank request then failed, so the returned value must be checked.
            if (FlashInfo.Aperta) FlashInfo.Chiusa = false;
            return Result;
        }
        /// <summary>
        /// Accepted only in an open session and inside the OpenFlash range; otherwise false is
        /// returned and nothing changes. The value goes into Buffer at its offset from BaseBanchi
        /// and its row is flagged; nothing is sent until CloseFlash.
        /// </summary>
        public bool WriteFlash(Int64 Indirizzo, byte Value)
        {
            if (!FlashInfo.Aperta | FlashInfo.Chiusa) return false;
            if (Indirizzo < FlashInfo.Indirizzo) return false;
            if (Indirizzo >= (FlashInfo.Indirizzo + FlashInfo.Dimensione)) return false;
            FlashInfo.Cambiato[(int)(Indirizzo - FlashInfo.BaseBanchi) >> 6] = true;
            FlashInfo.Buffer[(int)(Indirizzo - FlashInfo.BaseBanchi)] = Value;
            return true;
        }
        /// <summary>
        /// For every flagged row, sends 64 single-byte requests (length 5, cmd15, address, byte),
        /// each needing reply 01 01, then a cmd16 request with the row's start address. It stops at
        /// the first failure. Success sets Chiusa, ending the session and allowing VerifyFlash. On
        /// failure Chiusa stays false, so CloseFlash can be called again and resends every flagged
        /// row.
        /// </summary>
        public bool CloseFlash()
        {
            bool valido = true;
            UInt32 cont = 0;
            // One row per 64 bytes, e.g. 16 for a single bank.
            UInt32 righe = (UInt32)(FlashInfo.Buffer.Count() >> 6);
            uint i, j;

            if (!FlashInfo.Aperta | FlashInfo.Chiusa) return false;

            for (i = 0; i < righe; i++)
            {
                if (FlashInfo.Cambiato[i])
                {
                    cont = i * 64;
                    for (j = 0; j < 64; j++)
                    {
                        if (valido)
                        {
                            UInt32 ndir = FlashInfo.BaseBanchi + cont;
                            buffTX[0] = 5;
                            buffTX[1] = cmd15;
                            buffTX[2] = (byte)(ndir & 0xFF);
                            buffTX[3] = (byte)((ndir & 0xFF00) >> 8);
                            buffTX[4] = (byte)((ndir & 0xFF0000) >> 16);
                            buffTX[5] = FlashInfo.Buffer[cont];
                            valido = Invia();
                            if (valido) valido = buffRX[0] == 0x01 && buffRX[1] == 0x01;
                            cont++;
                        }
                    }
                    if (valido)
                    {
                        UInt32 ndir = FlashInfo.BaseBanchi + i * 64;
                        buffTX[0] = 4;
                        buffTX[1] = cmd16;
                        buffTX[2] = (byte)(ndir & 0xFF);
                        buffTX[3] = (byte)((ndir & 0xFF00) >> 8);
                        buffTX[4] = (byte)((ndir & 0xFF0000) >> 16);
                        valido = Invia();
                        if (valido) valido = buffRX[0] == 0x01 && buffRX[1] == 0x01;
                    }
                }
                if (!valido) break;
            }
            FlashInfo.Chiusa = valido;
            return valido;
        }
        /// <summary>
        /// Reads back each byte of every flagged row and compares it, XORed with 0xB3, with Buffer;
        /// unflagged rows go unchecked. Because ReadFlash needs the closed state, this works only
        /// after a successful CloseFlash, and it stops at the first mismatch or failed read.
        /// </summary>
        public bool VerifyFlash()
        {
            bool valido = true;
            byte dato = 0;

            uint ultimo = ((uint)FlashInfo.Buffer.Count() - 1);
            for (uint i = 0; i <= ultimo; i++)
            {
                if (FlashInfo.Cambiato[i >> 6])
                {
                    valido = ReadFlash(FlashInfo.BaseBanchi + i, ref dato);
                    if (valido) valido = FlashInfo.Buffer[i] == (dato ^ 0xB3);
                    if (!valido) break;
                }
            }
            return valido;
        }
        /// <summary>
        /// Length 4, cmd13, three address bytes; refuses unless Aperta and Chiusa are both true.
        /// Dato takes reply byte 1 whenever Invia succeeds; success needs a first byte of 0x01.
        /// </summary>
        private bool ReadFlash(UInt32 Addr, ref byte Dato)
        {
            if (!FlashInfo.Aperta | !FlashInfo.Chiusa) return false;
            buffTX[0] = 4;
            buffTX[1] = cmd13;
            buffTX[2] = (byte)(Addr & 255);
            buffTX[3] = (byte)((Addr & 0xFF00) / 0x100);
            buffTX[4] = (byte)((Addr & 0xFF0000) / 0x10000);
            if (Invia())
            {
                Dato = buffRX[1];
                return buffRX[0] == 0x01;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// First tries an echoed zero byte. If that fails on a network link, the input is cleared
        /// and ENCOMMPC is sent; its reply text is ignored and only the exchange's success counts.
        /// If both fail, the bytes 04 'R' 'S' 'T' are sent unframed without echo checks and false
        /// is still returned.
        /// </summary>
        public bool AttivaComunicazionePC()
        {

            bool Result;

            Result = TxByte(0);
            if (Result == false)
            {
                if (this.TipoComm == tipoporta.tipoETH)
                {
                    string Risposta = "";
                    try
                    {
                        Comm1.DiscardInBuffer();
                        Result = true;
                    }
                    catch (Exception e)
                    {
                        Result = false;
                    }
                    if (Result == true)
                        Result = ComandoUDP("ENCOMMPC", ref Risposta);
                }
            }
            if (Result == false)
            {
                byte[] Buffer = Encoding.ASCII.GetBytes("RST");
                TxByte(0x04, false);
                TxByte(Buffer[0], false);
                TxByte(Buffer[1], false);
                TxByte(Buffer[2], false);
            }
            return Result;
        }
        /// <summary>
        /// Appends a carriage return to Comando and sends it, then collects bytes into Risposta
        /// until a carriage return, which is not appended. Success needs the write to succeed and
        /// the terminator to arrive before a read throws or times out.
        /// </summary>
        private bool ComandoUDP(string Comando, ref string Risposta)
        {
            bool Result = true;
            byte byteRX = 0;

            byte[] Buffer = System.Text.Encoding.ASCII.GetBytes(Comando + (char)13);
            try
            {
                this.Comm1.WriteBytes(Buffer, Buffer.Length);
                Result = true;
            }
            catch (Exception e)
            {
                Result = false;
            }
            while (Result)
            {
                    try
                    {
                        byteRX = Comm1.ReadByte();
                        Result = true;
                    }
                    catch (Exception e)
                    {
                        Result = false;
                    }
                if (byteRX == 13) break;
                Risposta += Strings.Chr(byteRX);
            }
            return Result;
        }
        /// <summary>
        /// One request per byte: length 5, cmd03, three address bytes, count 1. Buffer must hold at
        /// least Dimensione bytes. Reply byte 1 is stored before the status is checked, so a
        /// failing byte is still written; the loop stops at the first failure, and Dimensione 0
        /// returns true without a request.
        /// </summary>
        public bool ReadRamMemory(uint Indirizzo, uint Dimensione, ref byte[] Buffer)
        {
            uint i,ift;
            byte[] bufft = BitConverter.GetBytes(Indirizzo);
            bool Result = true;
            for (i = 0; i < Dimensione; i++)
            {
                ift = Indirizzo + i;
                bufft = BitConverter.GetBytes(ift);
                buffTX[0] = 5;
                buffTX[1] = cmd03;
                buffTX[2] = bufft[0];
                buffTX[3] = bufft[1];
                buffTX[4] = bufft[2];
                buffTX[5] = 1;
                Result = Invia();
                if (Result) Buffer[i] = buffRX[1];
                if (Result) Result = buffRX[0] == 0x01;
                if (Result == false) break;
            }
            return Result;
        }
        /// <summary>
        /// Same per-byte loop with cmd44 option 1 and only the two low address bytes, so addresses
        /// wrap at 0x10000.
        /// </summary>
        public bool ReadFsrMemory(uint Indirizzo, uint Dimensione, ref byte[] Buffer)
        {
            uint i,ift;
            byte[] bufft = BitConverter.GetBytes(Indirizzo);
            bool Result = true;
            for (i = 0; i < Dimensione; i++)
            {
                ift = Indirizzo + i;
                bufft = BitConverter.GetBytes(ift);
                buffTX[0] = 4;
                buffTX[1] = cmd44;
                buffTX[2] = 1;
                buffTX[3] = bufft[0];
                buffTX[4] = bufft[1];
                Result = Invia();
                if (Result) Buffer[i] = buffRX[1];
                if (Result) Result = buffRX[0] == 0x01;
                if (Result == false) break;
            }
            return Result;
        }
        /// <summary>
        /// Each byte goes out with cmd44 option 2: four address bytes least significant first, the
        /// constant 0xA1, then the data byte. Every reply must be 01 01, and the loop stops at the
        /// first failure.
        /// </summary>
        public bool WriteMemory(uint Indirizzo, uint Dimensione, byte[] Buffer)
        {
            uint i,ift;
            byte[] bufft = BitConverter.GetBytes(Indirizzo);
            bool Result = true;
            /* Buffer nr Bytes Indirizzo x1 valore x2 */
            for (i = 0; i < Dimensione; i++)
            {
                ift = Indirizzo + i;
                bufft = BitConverter.GetBytes(ift);
                buffTX[0] = 8;
                buffTX[1] = cmd44;
                buffTX[2] = 2;
                buffTX[3] = bufft[0];
                buffTX[4] = bufft[1];
                buffTX[5] = bufft[2];
                buffTX[6] = bufft[3];
                buffTX[7] = 0xA1;
                buffTX[8] = Buffer[i];
                Result = Invia();
                if (Result)
                    Result = buffRX[0] == 0x01 && buffRX[1] == 0x01;
                if (Result == false) break;
            }
            return Result;
        }

        /// <summary>
        /// Three steps: a cmd43 option 1 frame needing reply 01 01; up to 100
        /// ReadServodriverCommStatus polls until the RX bit is set; then cmd43 option 2, whose
        /// reply carries the value. The address is 16 bits, sent high byte first in [6] and [7].
        /// </summary>
        public bool ReadServodriver4bytes(uint Indirizzo, ref uint Valore)
        {
            uint Inc = 0;
            uint AddAppo;
            byte[] buff1 = BitConverter.GetBytes(Indirizzo);
            bool Result = true;

            bool bitTXs = false, bitRXs = false, bitERRORss = false;
            byte codeERRORss = 0;

            //
            // [0]    --> Lunghezza del messaggio
            // [1]    --> Codice del messaggio (vedi protocollo in ENTRY.ASx)
            // [2]    --> Opzione del messaggio (tipo identificazione del super comando)
            // [3]    --> Comando FlexBus
            // [4]    --> Comando FlexBus
            // [5]    --> Nr di Bytes che seguono (Ind1 - Ind2 - NRValori x 2 : val1 LSB : val1 MSB : val2 LSB : val2 MSB ...)
            // [6]    --> Byte Alto  del valore a cui iniziare leggere se nr chiamate > 1
            // [7]    --> Byte Medio
            // [8]    --> Byte Basso
            // [9]    --> Nr valori - 1 (0 - 255)

            AddAppo = Indirizzo + Inc;
            // Inc is still 0 here, so the address sent is Indirizzo itself.
            buff1 = BitConverter.GetBytes(AddAppo);
            buffTX[0] = 0x09;
            buffTX[1] = cmd43;
            buffTX[2] = 1;
            buffTX[3] = 5;
            buffTX[4] = 7;
            buffTX[5] = 3;
            buffTX[6] = buff1[1];
            buffTX[7] = buff1[0];
            buffTX[8] = 0;
            buffTX[9] = 2;
            Result = Invia();

            if (Result == true)
                Result = (buffRX[0] == 0x01) && (buffRX[1] == 0x01);
            if (Result == true)
            {
                Inc = 1;
                while (Inc <= 100)
                {
                    //Leggi Registro di Diagnosi della Seriale di FlexBus
                    Result = ReadServodriverCommStatus(ref bitTXs, ref bitRXs, ref bitERRORss, ref codeERRORss);
                    if (Result == false) break;
                    // An error bit makes the result false only when it comes in the same reply
                    // that sets RX, because the next poll overwrites Result; 100 polls without RX
                    // also give false.
                    if (bitERRORss) Result = false;
                    if (bitRXs) break;
                    Inc += 1;
                }
                if (bitRXs == false) Result = false;
            }

            if (Result == true)
            {
                // Va a leggere DATOxxxx
                buffTX[0] = 0x02;
                buffTX[1] = cmd43;
                buffTX[2] = 2;
                Result = Invia();
                // The first reply byte picks the layout: 0x10 or more takes bytes 6 to 9, 0x0F
                // takes bytes 5 to 8, most significant first, so 00 01 86 A0 gives 100000. Any
                // other value leaves Valore unchanged while returning true.
                if (Result)
                    if (buffRX[0] >= 0x10)
                    {
                        byte[] buff2a = new byte[4];
                        buff2a[0] = buffRX[9];
                        buff2a[1] = buffRX[8];
                        buff2a[2] = buffRX[7];
                        buff2a[3] = buffRX[6];
                        Valore = BitConverter.ToUInt32(buff2a, 0);
                    }
                    else if (buffRX[0] == 0x0F)
                    {
                        byte[] buff2a = new byte[4];
                        buff2a[0] = buffRX[8];
                        buff2a[1] = buffRX[7];
                        buff2a[2] = buffRX[6];
                        buff2a[3] = buffRX[5];
                        Valore = BitConverter.ToUInt32(buff2a, 0);
                    }
            }
            return Result;
        }
        /// <summary>
        /// Sends the 32-bit Valore to a 16-bit address in one cmd43 option 1 frame: address high
        /// byte first, word count 2, byte count 4, then the value most significant first, so
        /// 0x12345678 goes out as 12 34 56 78. It needs reply 01 01, then polls status as
        /// ReadServodriver4bytes does.
        /// </summary>
        public bool WriteServodriver4bytes(uint Indirizzo, uint Valore)
        {
            uint Inc = 0;
            uint AddAppo;
            byte[] buff1 = BitConverter.GetBytes(Indirizzo);
            byte[] buff2 = BitConverter.GetBytes(Valore);
            bool Result = true;

            bool bitTXs = false, bitRXs = false, bitERRORss = false;
            byte codeERRORss = 0;

            //
            // [0]    --> Lunghezza del messaggio
            // [1]    --> Codice del messaggio (vedi protocollo in ENTRY.ASx)
            // [2]    --> Opzione del messaggio (tipo identificazione del super comando)
            // [3]    --> Comando FlexBus
            // [4]    --> Comando FlexBus
            // [5]    --> Nr di Bytes che seguono (Ind1 - Ind2 - NRValori x 2 : val1 LSB : val1 MSB : val2 LSB : val2 MSB ...)
            // [6]    --> Byte Alto  del valore a cui iniziare scrivere nel caso di multiple chiamate
            // [7]    --> Byte Medio quando > 1 chiamata all'interno di una lista, trasmessa insieme senza dovere chiudere manualmente la lista
            // [8]    --> Byte Basso
            // [9]    --> Trasferisce nr parole a 2 bytes (Val LSB, VAL MSB) - 1 --> Significa che non ne trasferisco solo 1 ma quelle indicate come 3 in questo esempio
            // [10]   --> Nr Bytes da trasferire (10 bytes x 3 sequenze = 30 bytes)
            AddAppo = Indirizzo + Inc;
            buff1 = BitConverter.GetBytes(AddAppo);
            buffTX[0] = 14;
            buffTX[1] = cmd43;
            buffTX[2] = 1;
            buffTX[3] = 10;
            buffTX[4] = 0;
            buffTX[5] = 16;
            buffTX[6] = buff1[1];
            buffTX[7] = buff1[0];
            buffTX[8] = 0;
            buffTX[9] = 2;
            buffTX[10] = 4;
            buffTX[11] = buff2[3];
            buffTX[12] = buff2[2];
            buffTX[13] = buff2[1];
            buffTX[14] = buff2[0];

            Result = Invia();

            if (Result == true)
                Result = (buffRX[0] == 0x01) && (buffRX[1] == 0x01);
            if (Result == true)
            {
                Inc = 1;
                while (Inc <= 100)
                {
                    //Leggi Registro di Diagnosi della Seriale di FlexBus
                    Result = ReadServodriverCommStatus(ref bitTXs, ref bitRXs, ref bitERRORss, ref codeERRORss);
                    if (Result == false)
                        break;
                    if (bitERRORss)
                        Result = false;
                    if (bitRXs)
                        break;
                    Inc += 1;
                }
                if (bitRXs == false)
                    Result = false;
            }
            return Result;
        }
        /// <summary>
        /// Only the low 16 bits of Valore are sent, high byte first in [8] and [9], so 1000 goes
        /// out as 03 E8 and higher bits are dropped. The address is likewise 16 bits, and
        /// completion is polled as in the other writes.
        /// </summary>
        public bool WriteServodriver2bytes(uint Indirizzo, uint Valore)
        {
            uint Inc;
            byte[] buff1 = BitConverter.GetBytes(Indirizzo);
            byte[] buff2 = BitConverter.GetBytes(Valore);
            bool Result;

            bool bitTXs = false, bitRXs = false, bitERRORss = false;
            byte codeERRORss = 0;

            //
            // [0]    --> Lunghezza del messaggio
            // [1]    --> Codice del messaggio (vedi protocollo in ENTRY.ASx)
            // [2]    --> Opzione del messaggio (tipo identificazione del super comando)
            // [3]    --> Comando FlexBus
            // [4]    --> Comando FlexBus
            // [5]    --> Nr di Bytes che seguono (Ind1 - Ind2 - NRValori x 2 : val1 LSB : val1 MSB : val2 LSB : val2 MSB ...)
            // [6]    --> Byte Alto  del valore a cui iniziare scrivere se nr chiamate > 1
            // [7]    --> Byte Medio
            // [8]    --> Byte Basso
            // [9]    --> Nr valori - 1 (0 - 255)
            buffTX[0] = 9;
            buffTX[1] = cmd43;
            buffTX[2] = 1;
            buffTX[3] = 5;
            buffTX[4] = 0;
            buffTX[5] = 6;
            buffTX[6] = buff1[1];
            buffTX[7] = buff1[0];
            buffTX[8] = buff2[1];
            buffTX[9] = buff2[0];
            Result = Invia();

            if (Result)
                Result = buffRX[0] == 0x01 && buffRX[1] == 0x01;
            if (Result)
            {
                Inc = 1;
                while (Inc <= 100)
                {
                    //Leggi Registro di Diagnosi della Seriale di FlexBus
                    Result = ReadServodriverCommStatus(ref bitTXs, ref bitRXs, ref bitERRORss, ref codeERRORss);
                    if (Result == false)
                        break;
                    if (bitERRORss)
                        Result = false;
                    if (bitRXs)
                        break;
                    Inc += 1;
                }
                if (bitRXs == false)
                    Result = false;
            }
            return Result;
        }
        /// <summary>
        /// With NumBytes 4 this builds the same frame as WriteServodriver4bytes (length 14, [3] =
        /// 10, word count 2, byte count 4), but copies data bytes as given, with no reordering. Odd
        /// NumBytes sends nothing and returns false, since Result starts as Pari and polling is
        /// skipped.
        /// </summary>
        public bool WriteServodriverNbytes(uint Indirizzo, int NumBytes, byte[] Buffer)
        {
            uint Inc;
            bool Pari = ((NumBytes & 0x01) == 0);
            byte[] buff1 = BitConverter.GetBytes(Indirizzo);
            // NumBytes is even wherever this is used, so halving is exact.
            ushort NumParole = Convert.ToUInt16(Math.Round(NumBytes / 2.0));
            bool Result = Pari;

            bool bitTXs = false, bitRXs = false, bitERRORss = false;
            byte codeERRORss = 0;

            if (Pari)
            {
                byte[] buff2 = BitConverter.GetBytes(NumParole);

            //
            // [0]    --> Lunghezza del messaggio
            // [1]    --> Codice del messaggio (vedi protocollo in ENTRY.ASx)
            // [2]    --> Opzione del messaggio (tipo identificazione del super comando)
            // [3]    --> Comando FlexBus
            // [4]    --> Comando FlexBus
            // [5]    --> Nr di Bytes che seguono (Ind1 - Ind2 - NRValori x 2 : val1 LSB : val1 MSB : val2 LSB : val2 MSB ...)
            // [6]    --> Byte Alto  del valore a cui iniziare scrivere se nr chiamate > 1
            // [7]    --> Byte Medio
            // [8]    --> Byte Basso
            // [9]    --> Trasferisce nr parole a 2 bytes (Val LSB, VAL MSB) - 1 --> Significa che non ne trasferisco solo 1 ma quelle indicate come 3 in questo esempio
            // [10]   --> Nr Bytes da trasferire (10 bytes x 3 sequenze = 30 bytes)
                buffTX[0] = (byte)(10 + NumBytes);
                buffTX[1] = cmd43;
                buffTX[2] = 1;
                buffTX[3] = (byte)(6 + NumBytes);
                buffTX[4] = 0;
                buffTX[5] = 16;
                buffTX[6] = buff1[1];
                buffTX[7] = buff1[0];
                buffTX[8] = buff2[1];
                buffTX[9] = buff2[0];
                buffTX[10] = Convert.ToByte(NumBytes);
                // Data fills indices 11 to 10+NumBytes of the 51-byte buffTX, so NumBytes above 40
                // overruns it. NumBytes 0 copies nothing, since Inc is compared with -1.
                for (Inc = 0; Inc <= NumBytes - 1; Inc++)
                    buffTX[11 + Inc] = Buffer[Inc];
                Result = Invia();

                if (Result == true)
                    Result = (buffRX[0] == 0x01) && (buffRX[1] == 0x01);
            }
            if (Result == true)
            {
                Inc = 1;
                while (Inc <= 100)
                {
                    //Leggi Registro di Diagnosi della Seriale di FlexBus
                    Result = ReadServodriverCommStatus(ref bitTXs, ref bitRXs, ref bitERRORss, ref codeERRORss);
                    if (Result == false)
                        break;
                    if (bitERRORss)
                        Result = false;
                    if (bitRXs)
                        break;
                    Inc += 1;
                }
                if (bitRXs == false)
                    Result = false;
            }
            return Result;
        }
        /// <summary>
        /// cmd43 option 0. Reply byte 0 must be 0x01. Byte 1 holds TX in bit 0, RX in bit 1, error
        /// in bit 2 and an error code in the upper nibble, so 0x52 means RX set, no error flag,
        /// code 5. The outputs are untouched when the request fails.
        /// </summary>
        public bool ReadServodriverCommStatus(ref bool bitTX, ref bool bitRX, ref bool bitERROR, ref byte codeERROR)
        {
            bool Result = true;

            buffTX[0] = 0x02;
            buffTX[1] = cmd43;
            buffTX[2] = 0;
            Result = Invia();
            if (Result) Result = buffRX[0] == 0x01;
            if (Result)
            {
                bitTX = (buffRX[1] & 0x01) > 0;
                bitRX = (buffRX[1] & 0x02) > 0;
                bitERROR = (buffRX[1] & 0x04) > 0;
                codeERROR = (byte)((byte)(buffRX[1] >> 4) & 0xF);
            }
            return Result;
        }
    }
}
