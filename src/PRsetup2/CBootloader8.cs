using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;


namespace PRsetup2
{
    /// <summary>
    /// Calls must not overlap, because all requests share buffTX, buffRX and one connection.
    /// </summary>
    public class CBootloader8
    {
        private CommLibrary.GenericComm Comm1 = new CommLibrary.GenericComm();
        private byte[] Pacchetto = new byte[256];
        private int dimPacchetto = 0;

        private const byte cmd01 = 0x01;
        private const byte cmd12 = 0x0C;
        private const byte cmd14 = 0x0E;
        private const byte cmd19 = 0x13;
        private const byte cmd39 = 0x27;    // Read Hardware Configuration	
        private const byte cmd40 = 0x28;    // Write NonVolatile Memory
        private const byte cmd41 = 0x29;    // Read NonVolatile Memory
        private const byte cmd43 = 0x2B;
        private const byte cmd44 = 0x2C;    // Read/Write FSR
        private const byte cmd49 = 0x31;    // Read Hardware Configuration 2

        // i numeri dei byte dei valori nel buffer CPUinfo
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





        /// <summary>
        /// Port needs at least 4 chars; shorter names throw from Substring before the "wrong comm
        /// port" exception. Unlike OpenCommPort, the IP branch sends one zero byte, the serial
        /// timeout is 50 ms, and pending input is dropped at the end. fastTX is cleared so the next
        /// ReadProtocol goes byte by byte.
        /// </summary>
        public void OpenPort(string Port)
        // Apre la porta di comunicazione in base al nome
       {
            fastTX = false;
            if (Port.Substring(0, 4) == "USB:")
            // USB:string serial number
            {
                // This branch leaves ReadTimeout at whatever an earlier call set.
                Comm1.OpenUSB(Port.Substring(4), 115200, 8, CommLibrary.GenericComm.StopBits.one, CommLibrary.GenericComm.Parity.none);
            }
            else if (Port.Substring(0, 3) == "IP:")
            // IP:ipnum   o    IP:ipnum:portnum
            {
                // "IP:a.b.c.d" uses port 1001 and "IP:a.b.c.d:n" uses n. Splitting on ':' leaves
                // only IPv4 literals usable, and a non-numeric port throws FormatException.
                string[] pstr = Port.Substring(3).Split(':');
                int nPort = 1001;
                if (pstr.Count() >= 2) nPort = int.Parse(pstr[1]);
                Comm1.ReadTimeout = 500;
                Comm1.Connect(System.Net.IPAddress.Parse(pstr[0]), nPort);
                Comm1.WriteByte(0);
            }
            else if (Port.Substring(0, 3) == "COM")
            // la porta è del tipo COMn
            {

                // inizializza la porta seriale
                Comm1.ReadTimeout = 50;
                Comm1.Open(Port, 115200, 8, CommLibrary.GenericComm.StopBits.one, CommLibrary.GenericComm.Parity.none);
            }
            else
            {
                throw new System.Exception("Press Right wrong comm port");
            }

            Comm1.DiscardInBuffer();

        }

 /// <summary>
 /// Same as OpenPort, except that no zero byte is sent on IP.
 /// </summary>
 public void OpenPort22(string Port)
       // Funzione usata da apri porta scegli port, come OpenPort ma senza inviare il byte iniziale sulla connessione IP
        
       {
            fastTX = false;
            if (Port.Substring(0, 4) == "USB:")
            // USB:string serial number
            {
                Comm1.OpenUSB(Port.Substring(4), 115200, 8, CommLibrary.GenericComm.StopBits.one, CommLibrary.GenericComm.Parity.none);
            }
            else if (Port.Substring(0, 3) == "IP:")
            // IP:ipnum   o    IP:ipnum:portnum
            {
                string[] pstr = Port.Substring(3).Split(':');
                int nPort = 1001;
                if (pstr.Count() >= 2) nPort = int.Parse(pstr[1]);
                Comm1.ReadTimeout = 500;
                Comm1.Connect(System.Net.IPAddress.Parse(pstr[0]), nPort);
            }
            else if (Port.Substring(0, 3) == "COM")
            // la porta è del tipo COMn
            {

                // inizializza la porta seriale
                Comm1.ReadTimeout = 50;
                Comm1.Open(Port, 115200, 8, CommLibrary.GenericComm.StopBits.one, CommLibrary.GenericComm.Parity.none);
            }
            else
            {
                throw new System.Exception("Press Right wrong comm port");
            }

            Comm1.DiscardInBuffer();

        }







        /// <summary>
        /// Exceptions from Close are swallowed; the finalizer and the retry loops call this even
        /// when the port never opened.
        /// </summary>
        public void CloseCommPort()
        // Chiude la porta di comunicazione 
        {
            try
            {
                Comm1.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The pause and the discard drop the echoes of the 255 zeros, so the last read sees only
        /// the answer to the final zero. Nothing here catches a failing write or read.
        /// </summary>
        public bool AbortComm()
        //  Aborta comunicazione corrente col cpu, manda 255 bytes di 0x00  attende mezzo secondo 
        // svuota il buffer in ricezione e manda un altro zero, aspetta sempre una risposta e restituisce true se risponde 0.
        {
            for (int i = 1; i <= 255; i++)
            {
                Comm1.WriteByte(0);
            }
            System.Threading.Thread.Sleep(500);
            Comm1.DiscardInBuffer();
            Comm1.WriteByte(0);
            return Comm1.ReadByte()==0;
        }

        /// <summary>
        /// Builds the frame Invia would build, command 0x13 with 0x80 or 0x01. It writes the frame
        /// byte by byte with 10 ms gaps and reads no echo or reply, so anything sent back stays in
        /// the input buffer. Checksums: 3 + 0x13 + 0x01 = 0x17, or 0x96 with panicReset.
        /// </summary>
        public void RestartCPU(bool panicReset)
        // Restart CPU panicReset false caso normale canccellazione RAM salvataggio memorie
        // panicReset true mormale canccellazione RAM  ma NO salvataggio memorie
        {
            int check = 0;
            buffTX[0] = 0x02;
            buffTX[1] = cmd19;
            if (panicReset)
                buffTX[2] = 0x80;
            else
                buffTX[2] = 0x01;    // impostazioni di fabbrica oltre a rimettere a posto, calibrazioni e fotok, e numero di serie
            buffTX[0]++;
            for (int i = 0; i < buffTX[0]; i = i + 1)
                check = (check + buffTX[i]) & 0x00FF;
            if (check == 0)
                check = 0x01;

            Comm1.WriteByte(buffTX[0]);
            System.Threading.Thread.Sleep(10);
            Comm1.WriteByte(buffTX[1]);
            System.Threading.Thread.Sleep(10);
            Comm1.WriteByte(buffTX[2]);
            System.Threading.Thread.Sleep(10);
            Comm1.WriteByte((byte)check);
            System.Threading.Thread.Sleep(10);
        }

        public void RestartCPU()
        // Restart CPU  normale canccellazione RAM salvataggio memorie
        {
            int check = 0;
            buffTX[0] = 0x02;
            buffTX[1] = cmd19;
            buffTX[2] = 0x01;    // impostazioni di fabbrica oltre a rimettere a posto, calibrazioni e fotok, e numero di serie
            buffTX[0]++;
            for (int i = 0; i < buffTX[0]; i = i + 1)
                check = (check + buffTX[i]) & 0x00FF;
            if (check == 0)
                check = 0x01;

            Comm1.WriteByte(buffTX[0]);
            System.Threading.Thread.Sleep(10);
            Comm1.WriteByte(buffTX[1]);
            System.Threading.Thread.Sleep(10);
            Comm1.WriteByte(buffTX[2]);
            System.Threading.Thread.Sleep(10);
            Comm1.WriteByte((byte)check);
            System.Threading.Thread.Sleep(10);
        }
        /// <summary>
        /// Same command 0x13, but sent through Invia, so it waits for echoes and a checksummed
        /// reply and throws without them.
        /// </summary>
        public void ResetCPU(bool AlsoBridge)
        // Resetta World Control, e a richiesta anche il Bridge, la così detta soft reset
        {
            buffTX[0] = 0x02;
            buffTX[1] = cmd19;
            if (AlsoBridge)
                buffTX[2] = 0x00;    // resetta anche bridge
            else
                buffTX[2] = 0x01;    // resetta solo World Control
            Invia();
        }

        public void DiscardInBuffer()
        {
            Comm1.DiscardInBuffer();
        }


        // Elementi privati a livello di istanza


        // Sinistra quanto indirizzo, buffTX[0] è sempre lenght
        private byte[] buffTX = new byte[32];

        // Sinistra quanto indirizzo, buffRX[0] è sempre lenght
        private byte[] buffRX = new byte[32];

        // to tell SendBytes what to do
        private bool fastTX = false;

        // codemap  decoded character => encoded byte
        private Dictionary<char, byte> encodeMap = new Dictionary<char, byte>();

        // codemap encoded byte => decoded character
        private Dictionary<byte, char> decodeMap = new Dictionary<byte, char>();





        public CBootloader8()
        // costruttore
        {
            Protocol = 0;
            Extension = 0;
        }

        ~CBootloader8()
        // Distruttore
        {
            CloseCommPort();
        }




        /// <summary>
        /// Same port syntax as OpenPort, but with a 500 ms serial timeout, no zero byte and no
        /// input discard.
        /// </summary>
        public void OpenCommPort(string Port)
        // Apre la porta di comunicazione in base al nome
        {
            // Normal restart after fast tx
            fastTX = false;
            if (Port.Substring(0, 4) == "USB:")
            // USB:string serial number
            {
                Comm1.OpenUSB(Port.Substring(4), 115200, 8, CommLibrary.GenericComm.StopBits.one, CommLibrary.GenericComm.Parity.none);
            }
            else if (Port.Substring(0, 3) == "IP:")
            // IP:ipnum   o    IP:ipnum:portnum
            {
                string[] pstr = Port.Substring(3).Split(':');
                int nPort = 1001;
                if (pstr.Length >= 2)
                    nPort = Int32.Parse(pstr[1]);
                Comm1.ReadTimeout = 500;
                Comm1.Connect(System.Net.IPAddress.Parse(pstr[0]), nPort); 
            }
            else if (Port.Substring(0, 3) == "COM")
            // la porta è del tipo COMn
            {

                // inizializza la porta seriale
                Comm1.ReadTimeout = 500;
                Comm1.Open(Port, 115200, 8, CommLibrary.GenericComm.StopBits.one, CommLibrary.GenericComm.Parity.none);
            }
            else
            {
                throw new System.Exception("Press-Right wrong comm port");
            }
        }

        /// <summary>
        /// The reply must be exactly two bytes, extension then protocol. fastTX is switched on
        /// before the support checks. Any protocol below 41 throws, so every frame after a
        /// successful call goes out in fast mode. Protocol and Extension keep the read values even
        /// when the call throws.
        /// </summary>
        public void ReadProtocol()
        // Legge il protocollo
        {
            buffTX[0] = 1;
            buffTX[1] = cmd01;
            Invia();
            if (buffRX[0] != 2)
            {
                throw new System.Exception("Press Right reading protocol fail");
            }
            Extension=buffRX[1];
            Protocol=buffRX[2];
            if (Protocol > 40)
                fastTX = true;
            if (Extension < 62)
            {
                throw new System.Exception("The Press Right connected is no more supported, ask Lanvotro");
            }
            if (Protocol < 41)
            {
                throw new System.Exception("The Press Right connected is no more supported, ask Lanvotro");
            }
        }

        /// <summary>
        /// Each field is taken only when the payload reaches it; older units leave it at 0.
        /// Example: bytes 1-2 of 0x85 0x01 give Release 389. Release drives the '&lt;' '&gt;'
        /// substitution and DisplayRelease above 19 selects the Cyrillic map, so call this before
        /// encoding text.
        /// </summary>
        public void ReadRelease()
        // Legge la Release
        {
            // clear values
            Release = 0;
            VioRelease = 0;
            DisplayRelease = 0;
            DisplayProtocol = 0;
            CylChipRelease = 0;
            CylChipProtocol = 0;
            BridgeRelease = 0;
            BridgeProtocol = 0;

            buffTX[0] = 1;
            buffTX[1] = cmd12;
            Invia();
            if (buffRX[0] < 2)
            {
                throw new System.Exception("Press Right reading release fail");
            }
            Release =        BitConverter.ToUInt16(buffRX, 1); // Release che di solito è di 3 cifre decimali
            if (buffRX[0] >= 3) VioRelease = buffRX[3];
            if (buffRX[0] >= 4) DisplayRelease = buffRX[4];
            // DisplayProtocol needs bytes 5 and 6, hence the test for 6.
            if (buffRX[0] >= 6) DisplayProtocol = BitConverter.ToUInt16(buffRX, 5);
            if (buffRX[0] >= 7) BridgeRelease = buffRX[7];
            if (buffRX[0] >= 8) BridgeProtocol = buffRX[8];
            if (buffRX[0] >= 9) CylChipRelease = buffRX[9];
            if (buffRX[0] >= 10) CylChipProtocol = buffRX[10];
            
            // Create character coding rules
            CreaMappaCaratteri(DisplayRelease > 19);
        }


        /// <summary>
        /// Returns true only when the zero byte comes back as zero. The RST frame (length 4, then
        /// 'R', 'S', 'T') is a side effect; the result stays false even when it is written.
        /// </summary>
        public bool AttivaComunicazionePC()
        // Prova a vedere se è in bootloader 8
        // Usata nel programma 
        {
            bool ret = true;


            try
            {
                // Scrive un byte e attende la risposta, se non arriva va in time out
                Comm1.WriteByte(0x00);
                byte Valore = Comm1.ReadByte();
                if (Valore != 0x00)
                    ret = false;
            }
            catch
            {
                ret=false;
            }

            if (!ret)      // se non risponde questa prova col protocollo a 8 bit con la stringa comando RST facendo reset
            {
                byte[] stringa = Encoding.ASCII.GetBytes("RST");
                try
                {
                    Comm1.WriteByte(0x04);
                    Comm1.WriteByte(stringa[0]);
                    Comm1.WriteByte(stringa[1]);
                    Comm1.WriteByte(stringa[2]);
                }
                catch
                {
                    ret = false;
                }
            }

            return ret;

        }

        /// <summary>
        /// The port is always closed before returning, and any exception counts as false.
        /// </summary>
        public bool TestCommPort(string porta)
        // Prova a dialogare sulla porta e ritorna true se il PressRight è in bootloader 8 bit
        // Usata in apri porta e setup
        {
            bool ret=true;
            // inizializza la porta seriale
            try
            {
                OpenCommPort(porta);
                ret=AttivaComunicazionePC();
                
            }
            catch
            {
                ret=false;
            }
            CloseCommPort();

            return ret;


        }

        
        
        /// <summary>
        /// An open failure is ignored and shows up as a failed read, so 0 covers both cases.
        /// </summary>
        public byte ReadBootloaderRelease(String porta)
        // prova a leggere la release 
        // ritorna a) 0 errore comunicazione  b)  h50  per release n.1 con errore in bootloader  
        // c) h40 bootloader pronto a comunicare con altro per esempio con scaricatore dalla memoria interna e PC
        // d) 0x80 bootloder pronto a ricevere programma da PC o scaricarlo con la funzione StartBootloader
        {
            byte ret = 0;
            try
            {
                OpenCommPort(porta);
            }
            catch
            {
                // non fa nulla
            }
            try
            {
                ret = ReadCpuBootloaderVersion();
            }
            catch   // comunicazione non risponde
            {

            }
            CloseCommPort();


            return ret;

        }

         /// <summary>
         /// The first TestCommPort result is ignored; it only probes and closes. There are up to 10
         /// rounds of up to 5 open-and-read attempts. A reply with bit 7 set ends the loop with the
         /// port left open. A nonzero reply with bit 7 clear triggers abort, panic restart and a 3
         /// s wait before the next round. After 10 rounds the last value is returned with the port
         /// closed, so a nonzero result alone does not prove bit 7 is set.
         /// </summary>
         public byte StartBootloader(string porta)
        // Prova per 5 volte ad aprire reset attende piu di un secondo e cerca di vedere se c'è un programma e se bootloader, 
        // se c'è programma lo scarica in memoria comandando restart come normale operazione
        // Ritorna con la release del bootloader che è almeno 80h se il bootloader lavora con programma in riavvio e 
        // 0 se non riesce a far comunicazione per 5 tentativi, aborta reset e legge 

        // Fa anche 10 volte, il problema che a volte non riesce ad aprire una porta o a far reset.
        {
            byte ret = 0;

            TestCommPort(porta);

            for (int r = 1; r <= 10; r++)

            {

                ret = 0;


                // Apri porta  leggi release
                for (int i = 1; i <= 5; i++)
                {
                    try
                    {
                        OpenCommPort(porta);
                    }
                    catch
                    {
                        // non fa nulla la riprova dopo 
                    }
                    try
                    {
                        ret = ReadCpuBootloaderVersion();
                    }
                    catch   // comunicazione non risponde aspetta un po sperando sia in reset 
                    {

                    }
                    if (ret > 0)
                    {
                        // Leaves the port open for AbortComm and RestartCPU below, or for the
                        // caller after success.
                        break;
                    }
                    // se la release non è 0 esce con successo
                    CloseCommPort();
                }
                if (ret > 0)
                {
                    if ((ret & 0x80) == 0x00)// se il bootloader è in esecuzione prova a farlo saltare
                    {
                        // aborta comm e fa reset non attende bootloader
                        try
                        {
                            AbortComm();
                        }
                        catch
                        {   // non fa nulla il reset parte comunque
                        }
                        try
                        {
                            RestartCPU(true);
                        }
                        catch
                        {   // riprova subito sperando che il reset parta
                        }
                      
                        
                        CloseCommPort();
                        // attende che il WC abbia rifatto il reset 
                        System.Threading.Thread.Sleep(3000);
                    }
                    else
                    {
                        break;
                    }

                   
                }
                else    // se la release è 0 la comunicazione non è riuscita faccio lo stesso tentativo
                {
                    CloseCommPort();
                }
            }


            return ret;
        }





        /// <summary>
        /// Little-endian with the fourth byte forced to 0, so buff needs start + 3 bytes. Example:
        /// 0x00 0xD3 0x07 gives 0x07D300 = 512768, the NVRamSize default.
        /// </summary>
        public static uint ToUInt24(byte[] buff, int start)  // byte[] buff , la stringa di byte, start l'indirizzo del primo di tre
        // Mette tre bytes in un intero estenzione delle convert.ToUint16
        {
            byte[] buff2 = new byte[4];   // buffer da dare a ToUint32
            buff2[0] = buff[0 + start];
            buff2[1] = buff[1 + start];
            buff2[2] = buff[2 + start];
            buff2[3] = 0x00;
            

             return BitConverter.ToUInt32(buff2, 0);
        }

        /// <summary>
        /// Defaults come first because each later field is taken only when the reply is long enough
        /// to hold it. Fields read from bytes 2-6 need no default, since a reply shorter than 6
        /// throws. Bytes 8 and 11 are not used. If command 49 then fails, the command 39 values are
        /// already stored.
        /// </summary>
        public void ReadInfoHardware()
        // leggo le dimensioni dell'hardware per conoscere le dimensioni e gli indirizzi degli oggetti 
        // È PASSABILE DI MODIFICA CON LE RELEASE SOFTWARE, quando è introdotta una nuova variabile bisogna aggiornare il comando 39
        // e Code.cs per  DimTestaFase, DimCheckPoint, MaxPuntiBordo
        {
            // setta valoriper sicurezza in caso  le release successive facciano sparire alcuni campi
            // il campo inizia sempre una posizione piu avanti  dal valore precedente
            DimNomeStrumento = 13;  // per forza 11 equivalenti a 13 compresa lunghezza 
            MaxNumJobCode = 13;     // per forza di 10   -> 13
            MaxNumInput = 10;
            MaxNumOutput = 8;
            DimDatiExtra=0;  // per elettrico
            NVRamSize = 0x07D300;  // default
            DimJobCode = 13 ;
            DimCheckPoint = 7;
            offsetCopiaCodicePezzo = 44;
            FieldBusMemorySize = 0;  // default
            MyBufferSize = 0;        // default
            MaxNumPhases = 4;        // default
            
            buffTX[0] = 1;
            buffTX[1] = cmd39;
            Invia();
            if (buffRX[0] < 6)
            {
                throw new System.Exception("Press Right reading hardware configuration command 39 fail");
            }
            // A zero byte keeps the default of 7.
            if (buffRX[1] > 0)
                DimCheckPoint = buffRX[1];  // ci potrà probabilmente essere in  futuro 
            DimTestaFase = buffRX[2];
            MaxPuntiBordo = buffRX[3];
            MaxNumCheckPoint = buffRX[4];
            DimTestaCurva = buffRX[5];
            PressaElettrica = ((buffRX[6] & 0x08)!=0);  // bit 3   
            if (buffRX[0] >= 7)
                DimDatiExtra = buffRX[7];   //
            if (buffRX[0] >= 10)
            {
                MaxNumInput = ( buffRX[9]);     // 
                MaxNumOutput = ( buffRX[10]);   // 
            }

            if (buffRX[0] >= 14)
                NVRamSize = ToUInt24(buffRX,12);   //

            if (buffRX[0] >= 15)
                DimJobCode = buffRX[15];

            if (buffRX[0] >= 16)
                offsetCopiaCodicePezzo = buffRX[16];

            if (buffRX[0] >= 18)
                FieldBusMemorySize= BitConverter.ToUInt16(buffRX, 17);

            if (buffRX[0] >= 20)
                MyBufferSize = BitConverter.ToUInt16(buffRX, 19);

            if (buffRX[0] >= 21)
                MaxNumPhases = buffRX[21];





            // comando cmd49 per sapere i numeri massimi
            buffTX[0] = 1;
            buffTX[1] = cmd49;
            Invia();
            if (buffRX[0] < 2)
            {
                throw new System.Exception("Press Right reading hardware configuration command 49 fail");
            }
            // Command 49 overwrites the defaults set above for these two.
            DimNomeStrumento = buffRX[1];     // overwrite sono aumentabili fino a 20
            MaxNumJobCode =buffRX[2];        // 

        }
  
 

        /// <summary>
        /// One round trip per byte.
        /// </summary>
        public void ReadFSRMemory(uint address, byte[] buffer, int count)
        // Read number of bytes from FSR (nonvolatile ram) size can be common 16 or 32 bit, array overflow is not checked. 
        {
            int i = 0;
            uint a = address;
            while (i < count)
            {
                buffer[i] = ReadFSRByte(a);
                i++;
                a++;
            }
        }


        /// <summary>
        /// Command 44 subcommand 1 carries only the low two address bytes, so addresses above
        /// 0xFFFF alias lower ones. The reply must be exactly one byte.
        /// </summary>
        public byte ReadFSRByte(uint address)
        // Read one memory location memoria FSR
        {
            byte[] buff = BitConverter.GetBytes(address);
            buffTX[0] = 4;
            buffTX[1] = cmd44;
            buffTX[2] = 1;
            buffTX[3] = buff[0];
            buffTX[4] = buff[1];
            Invia();
            if (buffRX[0] != 1)
            {
                throw new System.Exception("Press Right reading FSR fail");
            }
            return buffRX[1];
        }

        /// <summary>
        /// Subcommand 2. Success is a one-byte reply equal to 1.
        /// </summary>
        private void WriteFSRByte(uint address, byte value)
        // Write one memory location memoria FSR
        {
            byte[] buff = BitConverter.GetBytes(address);
            buffTX[0] = 8;
            buffTX[1] = cmd44;
            buffTX[2] = 2;
            buffTX[3] = buff[0];
            buffTX[4] = buff[1];
            buffTX[5] = 0x00; //overflow per future implementazioni
            buffTX[6] = 0x00;
            buffTX[7] = 0xA1;
            buffTX[8] = value;

            Invia();
            if ((buffRX[0] != 1) || (buffRX[1] != 1))
            {
                throw new System.Exception("Press Right writing FSR fail");
            }
        }



        /// <summary>
        /// Each command 41 request returns as many bytes as the unit chooses. Address and index
        /// advance by the full reply length, and bytes past count are dropped. Example: count 20
        /// with 16-byte replies takes two requests, and the second uses only 4 bytes. A zero-length
        /// reply throws instead of asking for the same address forever.
        /// </summary>
        public void ReadNonVolatileMemory(uint address, byte[] buffer, int count)
        // Read number of bytes from NVRAM (nonvolatile ram) size can be common 16 or 32 bit, array overflow is not checked. 
        {
            int itx = 0;
            uint a = address;
            while (itx < count)
            {
                byte[] buff = BitConverter.GetBytes(a);
                buffTX[0] = 4;
                buffTX[1] = cmd41;
                buffTX[2] = buff[0];
                buffTX[3] = buff[1];
                buffTX[4] = buff[2];
                Invia();
                if (buffRX[0] == 0)
                {
                    throw new System.Exception("Press-Right reading PRam (CMD41) fail");  
                }
                for  (int i=0;i<buffRX[0];i++) 
                {
                    if (itx + i >= count)
                    {
                        break;
                    }
                    buffer[itx + i] = buffRX[i + 1];
                }
                itx += buffRX[0];
                a += buffRX[0];

            }
        }     
    

        /// <summary>
        /// Little-endian 24-bit: bytes 0x10 0x27 0x00 give 10000.
        /// </summary>
        public uint ReadNonVolatileMemory3byte(uint address)
        // Read three bites from NVRAM
        {
            byte[] buff = new byte[4];
            ReadNonVolatileMemory(address, buff, 3);
            buff[3] = 0;
            return BitConverter.ToUInt32(buff,0);
        }

        /// <summary>
        /// Example: count 23 goes out as two command 40 frames (3 address bytes plus 10 data bytes
        /// each) and then three single-byte command 14 frames. Only the low three address bytes are
        /// sent. The reply content is never inspected; only echo or checksum errors throw.
        /// </summary>
        public void WriteNonVolatileMemory(uint address, byte[] buffer, int start, int count)
        // Write given number of consecutive bytes from the given start index  in the buffer array as long consecutively inside NVRAM increases address  and 
        // checking  array overflow  of buffer parameter is responsability of programmer that dimension must be checked.
        // It uses the 10 bytes command 40 if possible
        {
            int i = 0;
 
            uint addr = address;
            // manda 10 bytes per volta per velocizzare
            while (count - i >= 10)
            {
                 byte[] buff = BitConverter.GetBytes(addr);
                buffTX[0] = 14;
                buffTX[1] = cmd40;
                buffTX[2] = buff[0];
                buffTX[3] = buff[1];
                buffTX[4] = buff[2];
                for (int k = 0; k < 10; k++)
                {
                    buffTX[k + 5] = buffer[start + i + k];
                }
                Invia();
                i += 10;
                addr += 10;
            }

            // manda la roba rimasta 1 byte per volta
            while (i < count)
            {
                WriteNonVolatileMemory1byte(addr++, buffer[start + i]);
                i++;
            }
        }

        /// <summary>
        /// Command 14, the same value as cmd14, followed by a 24-bit little-endian address and the
        /// value.
        /// </summary>
        private void WriteNonVolatileMemory1byte(uint address, byte value)
        // Write one memory location memoria NvRam
        {
            byte[] buff = BitConverter.GetBytes(address);
            buffTX[0] = 5;
            buffTX[1] = cmd14;
            buffTX[2] = buff[0];
            buffTX[3] = buff[1];
            buffTX[4] = buff[2];
            buffTX[5] = value;
            Invia();
        }
        /// <summary>
        /// Low byte at address, high byte at address + 1.
        /// </summary>
        private void WriteNonVolatileMemoryUInt16(uint address, ushort value)
        {
            byte[] buff = System.BitConverter.GetBytes(value);
            WriteNonVolatileMemory1byte(address, buff[0]);
            WriteNonVolatileMemory1byte(address + 1, buff[1]);
        }

        /// <summary>
        /// Writes a length byte and at most lenmax encoded chars, len + 1 bytes in all. Any longer
        /// earlier value keeps its tail in memory. Example: "ADMIN" with lenmax 10 writes 6 bytes,
        /// 5 and then the five codes. A 15-char name is cut to 10.
        /// </summary>
        private void WriteNonVolatileMemoryString(uint address, string text, byte lenmax)
        // scrive la stringa con la lunghezza davanti
        {
            byte[] buff;
            buff = new byte[lenmax+1];
            byte[] strbuff = EncodeString(text);
            buff[0] = (byte)strbuff.Length;
            if (buff[0] > lenmax) buff[0] = lenmax;
            for (int i = 0; i < buff[0]; i++)
            {
                buff[i + 1] = strbuff[i];
            }        
            WriteNonVolatileMemory(address, buff, 0, buff[0]+1);
        }

        /// <summary>
        /// all = lentx + 4 and buffTX holds 32 bytes, so lentx above 26 does not fit. Phase one
        /// starts the transfer (command 43, mode 17) and must get back a single 1. Phase two polls
        /// up to 100 times with no delay between polls: bit 2 set throws, and bit 1 set means done.
        /// Subcommand 2 then fetches the answer, and bufferrx must hold lenrx bytes.
        /// </summary>
        public void CylChipCommand(
            byte[] buffertx, byte lentx,
            byte[] bufferrx, byte lenrx)
        {
            byte all = (byte)(lentx + 4);
            buffTX[0] = all;
            buffTX[1] = cmd43;     // Acces to the modbus
            buffTX[2] = 17;     // ulra fast
            buffTX[3] = lentx;
            buffTX[4] = lenrx;
            for (int i = 0; i < lentx; i++)
            {
                buffTX[i + 5] = buffertx[i];
            }
            Invia();
            if ((buffRX[0] != 1) || (buffRX[1] != 1))
            {
                throw new System.Exception("Press Right reading CylChip fail");
            }

            System.Threading.Thread.Sleep(1);
            for (int i = 0; i < 100; i++)
            {
                buffTX[0] = 2;
                buffTX[1] = cmd43;     // Acces to the modbus
                buffTX[2] = 0;
                Invia();
                if (buffRX[0] != 1)
                {
                    throw new System.Exception("Press Right reading CylChip fail");
                }
                if ((buffRX[1] & 0x04) != 0)
                {
                    throw new System.Exception("CylChip communication error");
                }
                if ((buffRX[1] & 0x02) != 0)
                {
                    // communication is over 
                    // legge le risposte
                    buffTX[0] = 2;
                    buffTX[1] = cmd43;    // Acces to the modbus
                    buffTX[2] = 2;
                    Invia();
                    // The answer data starts at payload byte 3, so lenrx + 2 bytes must be there.
                    if (buffRX[0] >= lenrx + 2)
                    {
                        for (int j = 0; j < lenrx; j++)
                        {
                            bufferrx[j] = buffRX[j + 3];
                        }
                        return;
                        // legge fino a quel numero di byte 
                    }
                    else
                    {
                        throw new System.Exception("Press Right reading Display Controller fail");
                    }
                }
            }
            throw new System.Exception("CylChip response time out");
        }


        /// <summary>
        /// Tells the Press-Right the current Users list
        /// </summary>
        /// <param name="AdminName"></param>
        /// <param name="Password"></param>
        public void InitUsersList(string AdminName, ushort Password)
        // i dati vengono inseriti in NvRam
        {

            // Layout at the list address: user count at +0, password as a little-endian UInt16 at
            // +1, name as a length byte plus up to 10 chars at +3..+13, then 0xFFFF at +14..+15.
            // Protocol is 0 until ReadProtocol succeeds, so without that call the pointer layout
            // below is used.
            if (Protocol >= 42)
            {

                // Indirizzo di NvRam da utilizzare  
                const uint UserListLocation = 1087;
                WriteNonVolatileMemory1byte(UserListLocation, 0x01);
                WriteNonVolatileMemoryUInt16(UserListLocation + 1, Password);
                WriteNonVolatileMemoryString(UserListLocation + 3, AdminName, 10);
                WriteNonVolatileMemoryUInt16(UserListLocation + 14, 0xFFFF);
            }
            else
            {
                // codifica precedente senza grant 
                uint UserListLocation = ReadNonVolatileMemory3byte(38); // Location Lista Utenti /Passwords
                // The list address is a 24-bit pointer read from NVRAM address 38.
                WriteNonVolatileMemory1byte(UserListLocation, 0x01);    // numero utenti
                WriteNonVolatileMemoryUInt16(UserListLocation + 1, Password);
                WriteNonVolatileMemoryString(UserListLocation + 3, AdminName, 10);
                WriteNonVolatileMemoryUInt16(UserListLocation + 14, 0xFFFF);
            }


        }

        /// <summary>
        /// Enable/disable testing render points with the touch screen diagnostic
        /// </summary>
        /// <param name="enable"></param>
        public void ChangeTestTouchScreen(bool enable)
        {
            // Read-modify-write: 0x40 sets bit 6 and 0xBF clears only bit 6, so the other seven
            // bits are written back as they were read.
            const uint location = 0x06CF;   // bit 6 diagnostic
            byte val = ReadFSRByte(location);
            if (enable)
                val |= 0x40;
            else
                val &= 0x0BF;
            WriteFSRByte(location, val);
        }


        /// <summary>
        /// Mode 9, or 41 with UlraFast, with the same 26-byte limit on lentx. With lenrx 0 it
        /// returns after the first exchange without polling. Otherwise it runs up to 10 rounds of
        /// status then read. A read is accepted only while bit 5 of buffRX[17] is clear, and after
        /// 10 rounds it throws.
        /// </summary>
        public void DisplayControllerComm(
            byte[] buffertx, byte lentx,
            byte[] bufferrx, byte lenrx, bool UlraFast = false)
        // Comunicazione col display controller del vecchio tipo C22 (ICOMMI/ ICOMMO)
        {
            byte all= (byte)(lentx + 4);
            buffTX[0] = all;
            buffTX[1] = cmd43;    // Acces to the modbus
            buffTX[2] = 9;  // Fast
            if (UlraFast ) buffTX[2] += 32;

            buffTX[3] = lentx;
            buffTX[4] = lenrx;
            for (int i = 0; i < lentx; i++)
            {
                buffTX[i+5] = buffertx[i];
            }
            Invia();
            if ((buffRX[0] != 1) || (buffRX[1] != 1))
            {
                throw new System.Exception("Press Right reading Display Controller fail");
            }
            if (lenrx> 0)
            {
                // aspetta un po e comincia a vedere se ha finito e legge le risposte
                System.Threading.Thread.Sleep(1);
                for (int i = 0; i < 10; i++)
                {
                    buffTX[0] = 2;
                    buffTX[1] = cmd43;    // Acces to the modbus
                    buffTX[2] = 0;
                    Invia();
                    if (buffRX[0] != 1)
                    {
                        throw new System.Exception("Press Right reading Display Controller fail");
                    }
                    if (buffRX[1] != 0)
                    {
                        buffRX[1] = 0x0C;
                    }

                    buffTX[0] = 2;
                    buffTX[1] = cmd43;    // Acces to the modbus
                    buffTX[2] = 2;
                    Invia();
                    if (buffRX[0] >= lenrx)
                    {
                        if ((0x20 & buffRX[17]) == 0x00) // bit measures message saved
                        {
                            for (int j = 0; j < lenrx; j++)
                            {
                                bufferrx[j] = buffRX[j + 1];
                            }
                            return;
                        }
                        // legge fino a quel numero di byte 
                    }
                    else
                    {
                        throw new System.Exception("Press Right reading Display Controller fail");
                    }
                }
                throw new System.Exception("Press Right reading Display Controller answer timeout");
            }
        }

/////////////////////////////
// Metodi privati
////////////////////////////
        private void Invia()
        // Send the message buffTX and get  response in buffRX
        // buffTX[0] is the lenght and must have the buffer ready , buffRX[0]=0 zero lenght
        {    // if mesagge is ok
            // aggiunta del check sum
            // buffTX[0] must have the length 
            buffTX[0]++;
            // The frame is the length byte, the payload and one checksum byte. The length byte has
            // just been raised by one so that it counts the checksum too. The checksum is the
            // 8-bit sum of every byte before it, length included, with 0 sent as 1. Example:
            // ReadProtocol's [1, 1] becomes [2, 1, 3], three bytes on the line.
            int check = 0;
            for (int i = 0; i < buffTX[0]; i = i + 1)
                check = (check + buffTX[i]) & 0x00FF;
            if (check == 0)
                check = 0x01;
            // The checksum goes to index buffTX[0] of a 32-byte array, so callers may set a length
            // of at most 30 before Invia raises it.
            buffTX[buffTX[0]] = (byte)(check);

            // Send bytes depending on mode fast or normal, wait answers, update fastTX 
            SendBytes(buffTX[0] + 1);

            // Get normal answer
            buffRX[0] = Comm1.ReadByte();  // can raise error

            byte[] ans;
            // The received length counts the checksum byte and buffRX has 32 slots, so a reply
            // carries at most 30 payload bytes.
            if (buffRX[0] >= buffRX.Count())   // protected against long lengthes
            {
                throw new System.Exception("Press Right communication response too long");
            }
            else
            {
                // Only the payload is copied into buffRX[1..]. The last received byte stays in ans
                // as the checksum and is compared below.
                ans = new byte[buffRX[0]];
                // get the answer (more efficient than getting byte durectly)
                Comm1.ReadBytes(ans, buffRX[0]);
                // transfer to the buffRX decrease buffRX by one
                for (int i = 0; i < buffRX[0] - 1; i = i + 1)
                    buffRX[(i + 1)] = ans[i];
            }

            // calculate response check from buffRX    answer length is buffRX[0]
            check = 0;
            // The reply sum follows the request rule: the length byte (still counting the
            // checksum) plus the payload, 8-bit, with 0 turned into 1.
            for (int i = 0; i < buffRX[0]; i = i + 1)
                check = (check + buffRX[i]) & 0x00FF;
            if (check == 0)
                check = 0x01;
            // From here on buffRX[0] is the payload length only, which is what every caller tests.
            buffRX[0]--;
            if (ans[buffRX[0]] != (byte)(check))
            {
                // Dropping pending input lets the next exchange start on a fresh length byte
                // instead of on the rest of this frame.
                Comm1.DiscardInBuffer(); // trova buffRX[0] corrotto tenta a vedere se va fuori comunicazione recuperando man forza
                throw new System.Exception("Press Right communication response check sum error");
            }
        }

        /// <summary>
        /// The unit echoes every byte it receives, and both modes throw on the first echo that
        /// differs. Fast mode writes the whole frame before reading the echoes; normal mode waits
        /// for each echo before sending the next byte. The echoes land in buffRX and are then
        /// overwritten by the reply.
        /// </summary>
        private void SendBytes(int count)
        // Send and receive count bytes from  buffTX in the normal or fast manner
        {
            if (fastTX)
            {
                Comm1.WriteBytes(buffTX, count);
                Comm1.ReadBytes(buffRX, count);
                for (int i = 0; i < count; i = i + 1)
                    if (buffTX[i] != buffRX[i])
                    {
                        Comm1.DiscardInBuffer();
                        throw new System.Exception("Press Right communication echo error");
                    }  
            }
            else
            {
                for (int i = 0; i < count; i = i + 1)
                {
                    Comm1.WriteByte(buffTX[i]);
                    buffRX[i] = Comm1.ReadByte();
                    if (buffTX[i] != buffRX[i])
                        throw new System.Exception("Press Right communication echo error");
                }
            }
        }

        /// <summary>
        /// The first loop maps every char from 0x20 to 0xFF to the same byte, and the branches then
        /// overwrite. In the Cyrillic branch, the 0x20-0x7E and 0xC0-0xFF loops repeat identities
        /// already set, so only 0x80-0xBF and four specials change. 'А'..'Я' (32 letters) go to
        /// 0x80-0x9F and 'а'..'я' to 0xA0-0xBF; for example, 'Б' becomes 0x81. Those bytes then
        /// decode to Cyrillic, while chars U+0080..U+00BF still encode to their own code. Entries
        /// are only ever overwritten, never removed.
        /// </summary>
        public void CreaMappaCaratteri(bool conCirillico)
        {
            // carattere da index 32 a 0xFF
            for (char c = ' '; c <= 0xFF; c++)
                AddMapping(c, c);

            // per fare cirillico codifico come Win1251  
            if (conCirillico)
            {
                // caratteri 0x20 - 0x7E
                for (char c = (char)0x20; c <= 0x7E; c++)
                    AddMapping(c, c);        // come ASCII a parte , ,< >  non usati in cirillo e strani
                // caratteri 0x80 - 0x9F
                for (char c = 'А'; c <= 'Я'; c++)
                    AddMapping(c, (c-'А' + 0x80));
                // caratteri 0xA0 - 0xBF
                for (char c = 'а'; c <= 'я'; c++)
                    AddMapping(c, (c-'а'+0xA0));
                // caratteri 0xC0 - 0xFF
                for (char c = (char)0xC0; c <= 0xFF; c++)
                    AddMapping(c, c);
                // These four share bytes with '[', ']', '{' and '}'. Those chars still encode to
                // 0x5B, 0x5D, 0x7B and 0x7D, but the bytes now decode to '°', 'µ', 'Ё' and 'ё'.
                // 'Ё' and 'ё' lie outside the А..Я and а..я ranges, so they need their own
                // entries.
                AddMapping('°', 0x5B);    // Gradi
                AddMapping('µ', 0x5D);    // Micro
                AddMapping('Ё', 0x7B);
                AddMapping('ё', 0x7D);
            }
            else
            {
                // mappa tutto come a scrittura  caratteri 0x20 - 0xFF
                for (char c = ' '; c <= 0xFF; c++)
                    AddMapping(c, c);

            }
   
        }

        /// <summary>
        /// Codes below 32 or above 255 throw ArgumentException. A later mapping overwrites an
        /// earlier one in each direction separately.
        /// </summary>
        private void AddMapping(char c, int b)
        // rule for a character  and a byte 
        {
            if (b < 32 || b > 255)
                throw new System.ArgumentException(string.Format("Code {0} for the character {1} is not allowed.", b, c));
            encodeMap[c] = (byte)b;
            decodeMap[(byte)b] = c;
        }



        /// <summary>
        /// One byte per UTF-16 char. The first unsupported char throws and nothing is returned.
        /// </summary>
        public byte[] EncodeString(string str)
        // Traduce una stringa di caratteri in byte 
        {
            byte[] ret = new byte[str.Length];
            for (int source = 0; source < str.Length; source++)
                ret[source] = EncodeCharacter(str[source]);
            
            return ret;
        }

        /// <summary>
        /// Tab and newline bypass the map; they are the only bytes below 0x20 this can produce. The
        /// map stays empty until CreaMappaCaratteri runs, and ReadRelease calls it. Before that,
        /// every other char throws, except '&lt;' and '&gt;' while Release is below 389.
        /// </summary>
        public byte EncodeCharacter(char c)
        // Traduce da carattere a byte
        {
            // I due caratteri di newline e tab passano anche se codificati a 8 bit

            if (c == '\t')
                return (byte)c;
            if (c == '\n')
                return (byte)c;

            // Workaround perche  '<'  '>'
            if (Release < 389) // le release precedenti si incartavano sui caratteri < >  ' ' '
            {   // '<'
                // Release is 0 until ReadRelease succeeds, so this substitution also applies
                // before the release is known. '<' and '>' then share 0x5B and 0x5D with '[' and
                // ']', or with '°' and 'µ' in the Cyrillic map.
                if (c == '<')
                    return 0x5B;   
                 // '>'  
                if (c == '>')
                    return 0x5D;
            }

            byte ret;
            if (encodeMap.TryGetValue(c, out ret))
            {
                return ret;
            }
            else
                throw new System.ArgumentException(
                    string.Format("Character {0} is not supported by the codec.", c));
        }

        /// <summary>
        /// buffer[start] is a length prefix, clamped to lenmax. The text is read as ASCII, not
        /// through decodeMap, so bytes above 0x7F come back as '?'. Example: 03 'A' 'B' 'C' with
        /// lenmax 10 gives "ABC".
        /// </summary>
        public string DecodeString(byte[] buffer, int start, int lenmax)
        // Analoga per stringhe  lenmax massima 
        {
            int len= buffer[start];  // poi spera che tutte le stringhe abbiano il carattere di fine campo ad byte 00 vedi gestione del Dato
            if (len > lenmax) len = lenmax;
            return Encoding.ASCII.GetString(buffer, start + 1, len);
            
        }

        /// <summary>
        /// Only bytes added through AddMapping decode, so 0x00-0x1F always throw, tab and newline
        /// included.
        /// </summary>
        public char DecodeCharacter(byte b)
        {
            char ret;
            if (decodeMap.TryGetValue(b, out ret))
            {
                return ret;
            }
            else
                throw new System.ArgumentException(
                    string.Format("Encoded byte {0} is not supported by the codec.", b));
        }


        /// <summary>
        /// One raw byte, with no frame or checksum; the single reply byte is the value listed at
        /// ReadBootloaderRelease. Read failures are not caught here.
        /// </summary>
        public byte ReadCpuBootloaderVersion()
        // Send to break mainprogram and jump to bootloader 
        {
            byte ret = 0;
            // Apre comunicazione
            Comm1.WriteByte(10);   // ReadHandShakeByte is short to use than ReadBootloaderVersion, it is ok
            System.Threading.Thread.Sleep(1);
            ret = Comm1.ReadByte();
            
            return ret;
        }

        /// <summary>
        /// Raw byte 12 with no reply read; true only means the write did not throw.
        /// </summary>
        public bool ResetCpuBootloader()
        // Reset the cpu in bootloader mode
        {

            try
            {
                Comm1.WriteByte(12);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool RiceviByte(out byte Valore)
        {
            // A seconda della porta usata per collegarsi all'apparecchiatura, può variare il Timeout con cui vine chiusa la comunicazione

            try
            {
                Valore = Comm1.ReadByte();
                return true;
            }
            catch (Exception)
            {
                Valore = 0;
                return false;
            }
        }

        /// <summary>
        /// Appends the address to what FirstByte started, sends the packet and expects a single
        /// byte 1. Pacchetto is emptied even when the send fails.
        /// </summary>
        public bool SendIndirizzo(int Indirizzo)
        // Send a three bytes address in the 8 bit protocol  Pacchetto result is the answer   WriteByte
        // to send after byte 0ecorecointrollo, no more used 
        {
            AddAddress(Indirizzo);
            if (!InviaPacchetto())
            {
                return false;
            }
           
            return RiceviOK();
        }

        private bool RiceviOK()
        {
            try
            {
                Byte Valore = Comm1.ReadByte();
                if (Valore != 1)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Bit 6 is flipped when (8 - Indice) has bit 1 clear, as for Indice 8, 7, 4 or 3. Adding
        /// 0xFF to an odd value before halving rotates the byte right by one, and bit 2 is then
        /// flipped. Example: 0x03 with Indice 8 gives 0x43, then 0x142, then 0xA1, then 0xA5.
        /// </summary>
        public void AddByteCodificato(byte Valore, int Indice)
        // Aggiunge al pacchetto un byte col bit di controllo come deve essere, no more used
        {
            short Valore1 = Valore;
            if (((8 - Indice) & 0x0002)==0)
            {
                Valore1 ^= 0x40;
            }
            if ((Valore1 & 0x01) != 0)
            {
                Valore1 += 0x0100;
                Valore1--;
            }
            Valore1 /= 2;
            Valore1 ^= 0x0004;
            AddByte((byte)Valore1);
        }




        /// <summary>
        /// Pacchetto has 256 slots; a 257th byte throws IndexOutOfRangeException.
        /// </summary>
        private void AddByte(byte NewByte)
        // Aggiunge un byte al pacchetto preparato per inviarlo
        {
            Pacchetto[dimPacchetto] = NewByte;
            dimPacchetto++;
        }

        /// <summary>
        /// Resets the size to 1, dropping anything not yet sent.
        /// </summary>
        public void FirstByte(byte first)
        // Funzione di servizio per iniziare pacchetto
        {
            Pacchetto[0] = first;
            dimPacchetto = 1;
        }

        public bool InviaPacchetto()
        // Invia pacchetto peviamente preparato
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

        /// <summary>
        /// Low three bytes, little-endian: 0x012345 goes out as 0x45 0x23 0x01.
        /// </summary>
        private void AddAddress(int Indirizzo)
        // usata nello scaricamento di un intel-Hex
        {
            byte[] Valori;

            Valori = BitConverter.GetBytes(Indirizzo);
            AddByte(Valori[0]);
            AddByte(Valori[1]);
            AddByte(Valori[2]);
        }


        /// <summary>
        /// Erase (command 0x0E) needs SendIndirizzo's 1 and then a second 1. Each CheckSize block
        /// is then checked with command 0x12. Its second reply byte must equal the low byte of
        /// CheckSize × 0xFF, the 8-bit sum of CheckSize bytes of 0xFF: 64 gives 0xC0 and 256 gives
        /// 0x00. CheckSize 0 throws DivideByZeroException, and any tail past a whole multiple of
        /// CheckSize goes unchecked.
        /// </summary>
        public bool EraseBanco(int Indirizzo, ushort EraseSize, ushort CheckSize)
        // Serve per cancellare una parte della Flash
        {
            byte Valore;
            int check = 0;

            FirstByte(0x0E);
            if (!SendIndirizzo(Indirizzo))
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

            for (int i = 0; i < EraseSize / CheckSize; i++)
            {
                check = (CheckSize * 0xFF) & 0x00FF;
                FirstByte(0x12);
                if (!SendIndirizzo(Indirizzo + (CheckSize * i)))
                {
                    return false;
                }

                if (RiceviByte(out Valore))
                {
                    if (Valore != check)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;        // tutto ok
        }


    }
}
