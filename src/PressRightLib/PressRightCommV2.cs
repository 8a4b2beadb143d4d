/*
 * Drives a press controller over a framed request and reply byte protocol, carried by GenericComm
 * on the serial, USB or TCP link that OpenPort2 picks. Every framed command fills the shared
 * buffTX. Invia then fixes the length byte, appends the checksum, sends the frame through
 * SendBytes (which checks the unit's echo), and reads and validates the reply into the shared
 * buffRX, where each caller parses fields by position. The usual start-up order is OpenPort2,
 * ReadProtocol, ReadRelease, then ReadInfoHardware and ReadBaseConfig, because later commands
 * branch on Protocol, Extension and Release and use the sizes those reads fill in. Non-volatile
 * memory is addressed with 24-bit little-endian addresses, curves arrive as a raw point stream
 * with their own checksum, and display text is encoded through a character map built after the
 * release read.
 */
using System;
using System.Collections.Generic;
using CommLibrary;

namespace PressRightLib
{
	/// <summary>
	/// All framed commands write buffTX and read buffRX, so one instance must not run two commands
	/// at the same time.
	/// </summary>
	public class PressRightCommV2
	{
		///////////////////////////////////////////////////////////////////////
		//				COMANDI SUPPORTATI DAL PROTOCOLLO SERIALE
		///////////////////////////////////////////////////////////////////////
		const byte cmd01 = 0x01;	//  Read protocol
		const byte cmd04 = 0x04;	//  Read system configuration
		const byte cmd05 = 0x05;	//  Read part number
		const byte cmd06 = 0x06;	//  Request job access
		const byte cmd07 = 0x07;	//  Clear flag new curve
		const byte cmd08 = 0x08;	//  Clear flag new job
		const byte cmd09 = 0x09;	//  Status
		const byte cmd10 = 0x0a;	//  Acquire curve
		const byte cmd11 = 0x0b;	//	Write next curve address
		const byte cmd12 = 0x0c;	//	Read release
		const byte cmd14 = 0x0e;	//	Write bytes in PRam
		const byte cmd19 = 0x13;	//  Restart
		const byte cmd20 = 0x14;	//  Allow/prevent jobs changes
		const byte cmd21 = 0x15;	//  Notify job different from nvram to the display
		const byte cmd28 = 0x1c;	//  Send current date, time and day of week
		const byte cmd30 = 0x1e;	//  Read extended status informations
		const byte cmd31 = 0x1f;	//  Read base status informarions
		const byte cmd39 = 0x27;	//	Read nvram organization
		const byte cmd40 = 0x28;	//	Write bytes in PRam
		const byte cmd41 = 0x29;	//  Read bytes from PRam
		const byte cmd42 = 0x2a;	//  Select job
		const byte cmd43 = 0x2b;	//  Display controller communication
		const byte cmd48 = 0x30;	//  Change flag job saved in the display
		const byte cmd49 = 0x31;	//  Read extended system configuration
	    /// <summary>
	    /// Sub-codes of command 42, sent in the fifth frame byte after the 16-bit job number;
	    /// CambiaNumeroLavoroAttuale sends cmd42_selectJobByNum.
	    /// </summary>
	    const byte cmd42_renameJob = 0x01;
	    const byte cmd42_eliminaJob = 0x02;
	    const byte cmd42_selectJobByNum = 0x03;
	    const byte cmd42_saveJobBufferByNum = 0x04;
	    const byte cmd42_creaListaJobs = 0x05;
	    const byte cmd42_getNumInLista = 0x06;
	    const byte cmd42_getNomeInLista = 0x07;

		private int reciveTimeout;
		private bool ComUsb = false;
		private bool ComEth = false;
		private System.Net.IPEndPoint EndPoint;
		BeldeBex.UsbPort USB;

	    /// <summary>
	    /// Maps characters to display bytes and back; both are filled by CreaMappaCaratteri, which
	    /// ReadRelease calls. Until then EncodeCharacter can only return tab, newline and, while
	    /// Release is below 389, the '&lt;' and '&gt;' substitutions.
	    /// </summary>
	    private Dictionary<char, byte> encodeMap = new Dictionary<char, byte>();
	    private Dictionary<byte, char> decodeMap = new Dictionary<byte, char>();
        

		/// <summary>
		/// Outgoing frame: callers put the count of command plus parameter bytes in [0] and the
		/// command in [1]; Invia then adds one to [0] and stores the checksum at index [0].
		/// </summary>
		private byte[] buffTX = new byte[0x20];				// buffer per la trasmissione
		/// <summary>
		/// After Invia, [0] holds the number of reply data bytes and [1..] the data. The 32-byte
		/// size is why Invia rejects a reply length byte of 32 or more. SendBytes also writes the
		/// echo here before the reply overwrites it.
		/// </summary>
		private byte[] buffRX = new byte[0x20];				// buffer per la ricezione
		private byte[] buffPNT = new byte[0];				// buffer per la ricezione dei punti
		/// <summary>
		/// Chooses block writes with one echo read in SendBytes. OpenPort2 clears it and
		/// ReadProtocol sets it when Protocol is above 40.
		/// </summary>
		private bool fastTX = false;						// utilizza fast comunication

		/// <summary>
		/// The single link used by every method; OpenPort2 decides whether it is serial, USB or
		/// TCP.
		/// </summary>
		private GenericComm Comm1 = new GenericComm();
		private string ipAddress = "";
		private int portaTcp = 1001;
		private System.Net.Sockets.Socket socket = null;
        

        /// <summary>
        /// Protocol and Extension come from ReadProtocol; the other values are filled by
        /// ReadRelease, ReadInfoHardware, ReadBaseConfig and ReadPartNumber. Most later commands
        /// branch on Extension, so ReadProtocol has to run first.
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
        public int MemoryConfigurationCode { get; private set; }
        public uint AddressUtenti { get; private set; }
        public ushort AddressLavori { get; private set; }
        public uint AddressUtensili { get; private set; }
        public uint AddressLimiteLavori { get; private set; }
        public ushort AddressLavoroAttuale {get; private set;}
        public int DimTestaLavoro { get; private set; }
        public int DimTestaFase { get; private set; }
        public ushort DimConfigurazione { get; private set; }
        public int MaxPuntiBordo { get; private set; }
        public int MaxNumCheckPoint { get; private set; }
        public int MaxNumTools { get; private set; }
        public int DimCheckPoint { get; private set; }
        public int DimTestaCurva { get; private set; }	        
        public bool PressaElettrica { get; private set; }
        public bool LavoriSuSD { get; private set; }
        public int DimDatiExtra { get; private set; }
        public int MaxNumInput { get; private set; }
        public int MaxNumOutput { get; private set; }        
        public uint NVRamSize { get; private set; }
        public int DimNomeStrumento { get; private set; }	// 13 o 32 a seconda delle revisioni
        public int LenMaxCodicePezzo {get; private set;}	// 13 o 28 a seconda delle revisioni
        public int LenMaxLotto { get; private set; }
        public int LenMaxOperatore {get; private set;}
        public int MaxNumJobCode { get; private set; }    	// 1 o 3 a seconda delle revisioni
        public int NumeroMassimoCanaliOn { get; private set; }
        public int NumeroMassimoCelle { get; private set; }
        /// <summary>
        /// Bytes per streamed point, set by ReadBaseConfig as 2 plus 3 per active channel, e.g. 4
        /// channels give 14.
        /// </summary>
        public int DimPunto { get; private set; }
	    /// <summary>
	    /// Each table value equals 255 divided by DimPunto, rounded down, e.g. 3 channels give 255
	    /// / 11 = 23.
	    /// </summary>
	    public int PuntiCheckSum { get; private set; }
	    public int usecAcquisizione { get; private set; }
        public int DimJobName { get; private set; }
        public int DimJobCode { get; private set; }
        public int offsetCopiaCodicePezzo { get; private set; }
        public int FieldBusMemorySize { get; private set; }
        public int MyBufferSize { get; private set; }
        public int MaxNumPhases { get; private set; }
        /// <summary>
        /// Set only by ReadPartNumber, and only when the reply holds a complete length-prefixed
        /// string; otherwise it keeps its previous value, null at first.
        /// </summary>
        public string PartNumber { get; private set; }

		/// <summary>
		/// Accepts "USB:name", "IP:address[:port]" or a name starting with "COM"; serial and USB
		/// links run at 115200 baud, 8 data bits, no parity, one stop bit. ComUsb or ComEth is set
		/// only after the open call returns, so a failing open leaves PortOpened false.
		/// </summary>
		public void OpenPort2(string Port)
		{
			fastTX=false;
			// Port must be at least four characters long, because this first test always takes
			// four.
			if(Port.Substring(0,4) == "USB:")
			{
				Comm1.OpenUSB(Port.Substring(4), 115200, 8, GenericComm.StopBits.One, GenericComm.Parity.None);   //9600 oppure 115200
				ComUsb = true;
			}
			else if(Port.Substring(0,3) == "IP:")
			{
				// Without a ":port" part, 1001 is used; a port that is not numeric makes
				// Int32.Parse throw.
				string[] parametri = Port.Substring(3).Split(':');
				int port=1001;
				if(parametri.Length >=2)
					port = Int32.Parse(parametri[1]);
				Comm1.ReadTimeout=500;
				Comm1.Connect(System.Net.IPAddress.Parse(parametri[0]), port);
				ComEth = true;
			}
			else if(Port.Substring(0,3) == "COM")
			{
				Comm1.ReadTimeout=500;
				Comm1.Open(Port, 115200, 8, GenericComm.StopBits.One, GenericComm.Parity.None);   //9600 oppure 115200
				ComUsb = true;		// linea seriale, come la USB
			}
			else
			{
				throw new Exception("Press-Right wrong comm port");
			}
		}

		/// <summary>
		/// Clears both link flags so PortOpened reports false afterwards.
		/// </summary>
		public void ClosePort()
		{
			Comm1.Close();
			ComUsb = ComEth = false;
		}

		/// <summary>
		/// These raw pass-throughs skip Invia's framing, echo check and checksum, so any protocol
		/// handling falls to the caller.
		/// </summary>
		public byte ReadByte()
		{
			return Comm1.ReadByte();
		}
		
		public void ReadBytes(byte[] buffer, int count)
		{
			Comm1.ReadBytes(buffer, count);
		}
		
		public void WriteByte(byte dato)
		{
			Comm1.WriteByte(dato);
		}

		public void DiscardInBuffer()
		{
			Comm1.DiscardInBuffer();
		}

		/// <summary>
		/// True from a successful OpenPort2 until ClosePort; it reflects the flags, not the state
		/// of the link itself.
		/// </summary>
		public bool PortOpened
		{
			get { return (ComUsb || ComEth); }
		}

        /// <summary>
        /// Builds the command 19 frame itself rather than using Invia: it reads neither the echo
        /// nor a reply, and it pauses 10 ms after each byte. Mode byte 0x80 asks for the panic
        /// variant and 0x01 for the normal one.
        /// </summary>
        public void RestartCPU(bool panicReset)
        {
           int i;
           int c;

           c = 0;

           buffTX[0x00]  = 2;
           buffTX[0x01]  = cmd19;
           if(panicReset)
              buffTX[0x02]  = 0x80;
           else
              buffTX[0x02]  = 0x01;

           // Does the same length adjustment as Invia: 2 becomes 3, which counts the command, the
           // mode byte and the checksum.
           buffTX[0] ++;

           // Sums the length byte, command and mode byte; e.g. 3 + 0x13 + 0x01 = 23 (0x17), or 3 +
           // 0x13 + 0x80 = 150 (0x96) for panic. A zero sum is sent as 1.
           for(i = 0; i < buffTX[0x00]; i++)
              {
              c = (c + buffTX[i]) & 0xFF;
              }
           if(c == 0)
              c = 1;

           WriteByte(buffTX[0x00]);
           System.Threading.Thread.Sleep(10);
           WriteByte(buffTX[0x01]);
           System.Threading.Thread.Sleep(10);
           WriteByte(buffTX[0x02]);
           System.Threading.Thread.Sleep(10);
           WriteByte((byte)(c));
           System.Threading.Thread.Sleep(10);
        }

		/// <summary>
		/// Sends command 19 through Invia, so unlike RestartCPU it needs a valid echo and reply.
		/// Mode 0x00 also covers the bridge and 0x01 leaves it out; the reply content is not
		/// inspected.
		/// </summary>
		public void ResetCPU(bool AlsoBridge)
		{
	           buffTX[0x00]  = 2;
	           buffTX[0x01]  = cmd19;
	           if(AlsoBridge == true)
	              buffTX[0x02] = 0x00;
	           else
	              buffTX[0x02] = 0x01;
	           
	           Invia();
		}
		

		public PressRightCommV2()
		{
			Protocol=0;
			Extension=0;
		}

		/// <summary>
		/// Closes the link when the object is collected, and swallows any exception from the close.
		/// </summary>
		~PressRightCommV2()
		{
			try{
				ClosePort();			
			}
			catch{}
		}

		public void ReadProtocol()
		{
			// Apro la comunicazione con il modulo
			// Invio il comando per reupero protocollo
			// Ho la risposta: confronto il protocollo con quelli che so maneggiare
			// Se non va bene, chiudo tutto e mostro un messaggio di errore

			buffTX[0x00]  = cmd01 ;
			// The length byte 1 (cmd01 has value 1) means only the command byte follows; the bare
			// queries below use the same pattern.
			buffTX[0x01]  = cmd01 ;

			Invia();

			// Exactly two data bytes are expected: Extension in [1], then Protocol in [2].
			if(buffRX[0]!=2)				// Controllo la risposta
			{
				throw new Exception("Press-Right reading protocol wrong rensponse (cmd01)");
			}

			Extension	=	buffRX[1];
			Protocol	=	buffRX[2];
		    // This is set before the version checks, so fastTX stays on even when the unit is then
		    // rejected.
		    if (Protocol > 40) fastTX = true;


		    // A unit is accepted only with Extension at least 62 and Protocol at least 42. Every
		    // later test such as Protocol >= 42 therefore holds once this method succeeds.
		    if (Extension < 62)
		    {
		        throw new Exception(String.Format("The Press-Right connected is no more supported, ask Lanvotro (comm mode: {0}.{1})", Protocol, Extension));
		    }

            if (Protocol < 42)
            {
		        throw new Exception(String.Format("The Press-Right connected is no more supported, ask Lanvotro (comm mode: {0}.{1})", Protocol, Extension));
            }
		}
		/// <summary>
		/// Zeroes all release fields first, so those the reply is too short to carry read as 0.
		/// Release is mandatory, and each optional field is taken only when the data count reaches
		/// its position.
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

            buffTX[0x00] = cmd01;
            buffTX[0x01] = cmd12;

            Invia();

            if (buffRX[0] < 2)              // Controllo la risposta
            {
                throw new Exception("Press-Right reading release wrong rensponse (cmd12)");
            }

            // Little-endian 16-bit value from data bytes 1 and 2, e.g. 0x85 0x01 gives 389.
            Release = BitConverter.ToUInt16(buffRX, 0x01);
            if (buffRX[0] >= 3) VioRelease = buffRX[3];
            if (buffRX[0] >= 4) DisplayRelease = buffRX[4];
            if (buffRX[0] >= 6) DisplayProtocol = BitConverter.ToUInt16(buffRX, 0x05);
            if (buffRX[0] >= 7) BridgeRelease = buffRX[7];
            if (buffRX[0] >= 8) BridgeProtocol = buffRX[8];
            if (buffRX[0] >= 9) CylChipRelease = buffRX[9];
            if (buffRX[0] >= 10) CylChipProtocol = buffRX[10];
            
            // Below Extension 73, command 31 carries these sub-unit releases too and must return
            // at least 8 bytes. Its values override those just read.
            if (Extension<73)
            {
                buffTX[0x00] = cmd01;
                buffTX[0x01] = cmd31;

                Invia();

                if (buffRX[0] < 8)              // Controllo la risposta
                {
                    throw new Exception("Press-Right reading release wrong rensponse (cmd31)");
                }
                if (buffRX[0] >= 3) VioRelease = buffRX[3];
                if (buffRX[0] >= 4) DisplayRelease = buffRX[4];
                if (buffRX[0] >= 6) DisplayProtocol = BitConverter.ToUInt16(buffRX, 0x05);
                if (buffRX[0] >= 7) BridgeRelease = buffRX[7];
                if (buffRX[0] >= 8) BridgeProtocol = buffRX[8];            
            }

            // The character map depends on the display firmware: a display release above 19 gets
            // the Cyrillic layout.
            CreaMappaCaratteri(DisplayRelease > 19);
		}

		/// <summary>
		/// Reads three little-endian bytes with a zero top byte, e.g. 0x10 0x27 0x00 gives 10000.
		/// </summary>
		static private UInt32 ToUInt24(byte[] buff, int start)
		{
			byte[] buffer = new byte[4];

			buffer[0] = buff[start];
			buffer[1] = buff[start+1];
			buffer[2] = buff[start+2];
			buffer[3] = 0x00;

			return BitConverter.ToUInt32(buffer, 0);
		}
// * USA_INFO_HW_and_CONFIG (new)
        public void ReadMemoryOrganization_USA_INFO_HW_and_CONFIG()
        {
            // Runs the hardware read and then the base configuration read; both rely on
            // ReadProtocol having set Protocol and Extension.
            ReadInfoHardware();
            ReadBaseConfig();
        }

        /// <summary>
        /// Loads defaults first, then overwrites them from commands 30, 31, 39 and 49 as the
        /// firmware level allows. Any field a short reply cannot reach keeps its default.
        /// </summary>
        public void ReadInfoHardware()
        {
            // Valori di default
            DimNomeStrumento = 13;		// 13 o 29 a seconda delle revisioni
            LenMaxCodicePezzo = 28;		// 13 o 28 a seconda delle revisioni
            LenMaxLotto = 28;
            LenMaxOperatore = 28;
            MaxNumJobCode = 1;			// 1 o 3 a seconda delle revisioni
            MaxNumInput = 10;
            MaxNumOutput = 8;
            DimDatiExtra = 0;
            NVRamSize = 512768;

            DimJobCode = 13;
            DimCheckPoint = 7;
            offsetCopiaCodicePezzo = 44;
            FieldBusMemorySize = 0;
            MyBufferSize = 0;
            MaxNumPhases = 4;
            if (Extension >= 75)
                DimJobName = 24;
            else
                DimJobName = 13;



            // After a successful ReadProtocol this branch is always taken; the else branch reads
            // the pointers from non-volatile memory at addresses 44 and 38.
            if (Protocol >= 42)
            {

                buffTX[0x00] = cmd01;
                buffTX[0x01] = cmd30;
                Invia();

				if(Extension >= 79)
				{
	                // From Extension 79 the reply must be exactly 11 bytes and adds the
	                // current-job address in bytes 10 and 11. Older units return exactly 9 bytes,
	                // and both fields then fall back to AddressLavori.
	                if (buffRX[0] != 11)            // Controllo la risposta
	                {
	                    throw new Exception("Press-Right reading hardware configuration wrong rensponse (cmd30)");
	                }
				
	                AddressLavori = BitConverter.ToUInt16(buffRX, 0x01);
	                AddressUtenti = BitConverter.ToUInt16(buffRX, 0x03);
	                AddressUtensili = BitConverter.ToUInt16(buffRX, 0x05); 
	                // The 24-bit limit is reduced by 15000, e.g. a raw 500000 gives 485000.
	                AddressLimiteLavori = ToUInt24(buffRX, 0x07) - 15000;
	                AddressLavoroAttuale = BitConverter.ToUInt16(buffRX, 0x0a);
	                DimConfigurazione = AddressLavoroAttuale;

				}
				else
				{
	                if (buffRX[0] != 9)            // Controllo la risposta
	                {
	                    throw new Exception("Press-Right reading hardware configuration wrong rensponse (cmd30)");
	                }
				
	                AddressLavori = BitConverter.ToUInt16(buffRX, 0x01);
	                AddressUtenti = BitConverter.ToUInt16(buffRX, 0x03);
	                AddressUtensili = BitConverter.ToUInt16(buffRX, 0x05); 
	                AddressLimiteLavori = ToUInt24(buffRX, 0x07) - 15000;
	                AddressLavoroAttuale = AddressLavori;
	                DimConfigurazione = AddressLavori;
				}

            }
            else
            {
                AddressLavori = ReadNonVolatileMemory2byte(44);
				AddressUtenti = ReadNonVolatileMemory3byte(38);
				DimConfigurazione = AddressLavori;
            }

		    
            // From Extension 73, command 31 supplies the tool count in byte 1 and the job header
            // size as 16 bits in bytes 3 and 4. Older units take the header size from command 39
            // byte 1 instead.
            if(Extension >= 73)
            {
                

                buffTX[0x00] = cmd01;
                buffTX[0x01] = cmd31;
                Invia();

                if (buffRX[0] < 4)            // Controllo la risposta
                {
                    throw new Exception("Press-Right reading hardware configuration wrong rensponse (cmd31)");
                }
			    MaxNumTools = buffRX[1];
                DimTestaLavoro = BitConverter.ToUInt16(buffRX, 0x03);           
            }

            buffTX[0x00] = cmd01;
            buffTX[0x01] = cmd39;
            Invia();

			// Command 39 must return at least 6 bytes. From Extension 76, byte 1 is the checkpoint
			// size, and a zero keeps the default 7.
			if(buffRX[0]<6)            // Controllo la risposta
			{
				throw new Exception("Press-Right reading hardware configuration wrong rensponse (cmd39)");
			}

            if (Extension < 73) 
            {
			    DimTestaLavoro = buffRX[1];
            }

            if (Extension >= 76)
            {
                if(buffRX[1]>0)
				    DimCheckPoint = buffRX[1];
            }

			DimTestaFase = buffRX[2];
			MaxPuntiBordo = buffRX[3];
			MaxNumCheckPoint = buffRX[4];
			DimTestaCurva = buffRX[5];
			// Flag byte 6: bit 3 marks an electric press and bit 4 jobs stored on SD.
			PressaElettrica = ((buffRX[6] & 0x08) != 0);
			LavoriSuSD = ((buffRX[6] & 0x10) != 0);
			if(buffRX[0]>=7) DimDatiExtra	= buffRX[7];
			if(buffRX[0]>=10) MaxNumInput	= buffRX[9];
			if(buffRX[0]>=10)MaxNumOutput	= buffRX[10];
			// NVRam size is the 24-bit value in bytes 12 to 14, read only when at least 14 bytes
			// arrived.
			if(buffRX[0]>=14)NVRamSize		= ToUInt24(buffRX, 12);
            if (buffRX[0] >= 15)  DimJobCode = buffRX[15];
            if (buffRX[0] >= 16) offsetCopiaCodicePezzo = buffRX[16];
            if (buffRX[0] >= 18) FieldBusMemorySize = BitConverter.ToUInt16(buffRX, 17);
            if (buffRX[0] >= 20) MyBufferSize = BitConverter.ToUInt16(buffRX, 19);
            if (buffRX[0] >= 21) MaxNumPhases = buffRX[21];


            // From Extension 68, command 49 gives the tool-name size in byte 1 and, when present,
            // the number of job codes in byte 2.
            if (Extension >= 68)
            {

                buffTX[0x00] = cmd01;
                buffTX[0x01] = cmd49;
                Invia();

			    if(buffRX[0]<1)            // Controllo la risposta
			    {
				    throw new Exception("Press-Right reading hardware configuration wrong rensponse (cmd49)");
			    }

                DimNomeStrumento = buffRX[1];
                if (buffRX[0] >= 2) MaxNumJobCode = buffRX[2];
            }


            
        }

        /// <summary>
        /// Refuses to go on unless the non-volatile memory carries the "PRE1" marker. Command 4
        /// must return at least 5 bytes: byte 3 is the active channel count, byte 4 the acquisition
        /// period, byte 5 the cell count.
        /// </summary>
        public void ReadBaseConfig()
        {
			if(!IsMemoryConfigured())
			{
				throw new Exception("Press-Right memory corrupted");
			}

		    buffTX[0x00] = cmd01;
		    buffTX[0x01] = cmd04;
		    Invia();

		    if(buffRX[0]<5)            // Controllo la risposta
		    {
			    throw new Exception("Press-Right reading hardware configuration wrong rensponse (cmd04)");
		    }

		    NumeroMassimoCanaliOn = buffRX[3];
		    // The period is sent in units of 100 µs, e.g. 5 gives 500.
		    usecAcquisizione = 100 * buffRX[4];
	        NumeroMassimoCelle = buffRX[5];

            // Only 1 to 6 channels are accepted, and any other count throws. For example 3
            // channels give DimPunto 11 and PuntiCheckSum 23.
            DimPunto = 2 + 3 * NumeroMassimoCanaliOn;
		    if (NumeroMassimoCanaliOn == 1) PuntiCheckSum = 51;
			else if (NumeroMassimoCanaliOn == 2) PuntiCheckSum = 31;
			else if (NumeroMassimoCanaliOn == 3) PuntiCheckSum = 23;
			else if (NumeroMassimoCanaliOn == 4) PuntiCheckSum = 18;
			else if (NumeroMassimoCanaliOn == 5) PuntiCheckSum = 15;
			else if (NumeroMassimoCanaliOn == 6) PuntiCheckSum = 12;
		    else throw new Exception("Press-Right reading load cell inputs fail");
        }

		/// <summary>
		/// Reads 5 bytes from address 7: the first four must spell "PRE1", and the fifth is stored
		/// as MemoryConfigurationCode even when the marker does not match.
		/// </summary>
		public bool IsMemoryConfigured()
		{
			byte[] buf = new byte[5];

			ReadNonVolatileMemory(7, buf, buf.Length);

			MemoryConfigurationCode = buf[4];
			
			return ( (buf[0]=='P') && (buf[1]=='R') && (buf[2]=='E') && (buf[3]=='1') );
		}

		/// <summary>
		/// Writes a one-user list: a count byte of 1, the 16-bit password at +1, the name as a
		/// length-prefixed string of at most 10 bytes at +3 (filling up to +13), and 0xFFFF at +14.
		/// </summary>
		public void InitUsersList(string AdminName, ushort Password)
		{
			
            if (Protocol >= 42)
            {
                // With Protocol 42 or later the list starts at the fixed address 0x43F; the else
                // branch reads a 24-bit pointer stored at address 38.
                uint address = 0x43F;
                WriteNonVolatileMemory1byte(address, 1);			// N. of users
                WriteNonVolatileMemoryUInt16(address + 1, Password);
                WriteNonVolatileMemoryString(address + 3, AdminName, 10);
                WriteNonVolatileMemoryUInt16(address + 14, 0xFFFF);
            }
            else
            {
                uint address = ReadNonVolatileMemory3byte(38);
                WriteNonVolatileMemory1byte(address, 1);			// N. of users
                WriteNonVolatileMemoryUInt16(address + 1, Password);
                WriteNonVolatileMemoryString(address + 3, AdminName, 10);
                WriteNonVolatileMemoryUInt16(address + 14, 0xFFFF);
            }
		}

        /// <summary>
        /// Issues command 41 repeatedly with a 24-bit address. The unit returns as many bytes as it
        /// chooses, and both the output index and the address advance by that amount until count
        /// bytes are filled. Extra bytes in the last reply are dropped.
        /// </summary>
        public void ReadNonVolatileMemory(uint address, byte[] buffer, int count) 
        {
            int i = 0;
            uint indr = address;

            while (i < count)
            {

                // Only the three low bytes of the little-endian address are sent, so addresses are
                // limited to 24 bits.
                byte[] Ba = BitConverter.GetBytes(indr);

                buffTX[0] = 4;
                buffTX[1] = cmd41;
                buffTX[2] = Ba[0];
                buffTX[3] = Ba[1];
                buffTX[4] = Ba[2];

                Invia();

                // An empty reply throws; without this check the loop would never advance.
                if (buffRX[0] == 0)
                {
                    throw new Exception("Press-Right reading PRam (CMD41) fail");
                }

                for (int j = 0; j < buffRX[0]; j++)
                {
                    if ((i + j) >= count) break;		// ho letto quanto mi serviva
                    buffer[i + j] = buffRX[j + 1];
                }

                i += buffRX[0];
                indr += buffRX[0];
            }
        }

		public byte ReadNonVolatileMemory1byte(uint address)
		{
			byte[] buffer=new byte[1];

			ReadNonVolatileMemory(address, buffer, 1);

			return buffer[0];
		}

		public UInt16 ReadNonVolatileMemory2byte(uint address)
		{
			byte[] buffer=new byte[2];

			ReadNonVolatileMemory(address, buffer, 2);

			return BitConverter.ToUInt16(buffer, 0);
		}

		/// <summary>
		/// The fourth byte is cleared so the three bytes read form a 24-bit value, e.g. 0x3F 0x04
		/// 0x00 gives 0x43F.
		/// </summary>
		public UInt32 ReadNonVolatileMemory3byte(uint address)
		{
			byte[] buffer=new byte[4];

			ReadNonVolatileMemory(address, buffer, 3);
			buffer[3]=0;

			return BitConverter.ToUInt32(buffer, 0);
		}

		
		/// <summary>
		/// Sends full 10-byte blocks with command 40 and writes any remainder one byte at a time
		/// with command 14. For example, 23 bytes go out as two blocks followed by three
		/// single-byte writes.
		/// </summary>
		public void WriteNonVolatileMemory(uint address, byte[] buffer, int start, int count)
		{
			int i = 0;
            uint indr = address;

			while((count - i) >= 10)
			{

				byte[] Ba = BitConverter.GetBytes(indr);

				// A length of 14 counts the command, three address bytes and ten data bytes.
				buffTX[0x00]  = (byte)(4 + 10);
				buffTX[0x01]  = cmd40;
				
                buffTX[0x02]  = Ba[0];
                buffTX[0x03]  = Ba[1];
                buffTX[0x04]  = Ba[2];

                for(int j=0; j < 10; j++)
					buffTX[j+5]  = buffer[start + i + j];


				Invia();

				i += 10;
				indr += 10;
			}

			// Se ho ancora qualcosa da scrivere,...
			while(i < count )
			{
				WriteNonVolatileMemory1byte(indr++, buffer[start + i]);
                i++;
			}
		}
		
		/// <summary>
		/// Command 5 returns the part number as a length-prefixed string. With LenMaxCodicePezzo
		/// still 0 (before ReadInfoHardware) the decoded text is empty.
		/// </summary>
		public void ReadPartNumber()
		{
			buffTX[0x00]  = cmd01 ;
			buffTX[0x01]  = cmd05 ;

			Invia();
			
			// Decodes only when the length prefix is smaller than the data count, meaning the
			// whole string arrived.
			if(buffRX[0x01]<buffRX[0x00])    
			{
				PartNumber = DecodeStringFromBuffer(buffRX, 0x01, LenMaxCodicePezzo);
			}			
		}



		/// <summary>
		/// Command 14 frame: three little-endian address bytes followed by the value byte, length
		/// 5.
		/// </summary>
		private void WriteNonVolatileMemory1byte(uint address, byte value)
		{
			byte[] buffer=BitConverter.GetBytes(address);

			buffTX[0x00]  = 5;
			buffTX[0x01]  = cmd14 ;

			buffTX[0x02]  = buffer[0];
			buffTX[0x03]  = buffer[1];
			buffTX[0x04]  = buffer[2];
			buffTX[0x05]  = value;

			Invia();
		}

		/// <summary>
		/// Stores the value little-endian as two separate single-byte writes.
		/// </summary>
		private void WriteNonVolatileMemoryUInt16(uint address, ushort value)
		{
			byte[] buffer=BitConverter.GetBytes(value);

			WriteNonVolatileMemory1byte(address, buffer[0]);
			WriteNonVolatileMemory1byte(address+1, buffer[1]);
		}

		/// <summary>
		/// Encodes with code page 1252 and writes a length byte clipped to lenmax, then that many
		/// text bytes. For example, "Admin" with lenmax 10 writes 6 bytes: 5, 'A', 'd', 'm', 'i',
		/// 'n'.
		/// </summary>
		private void WriteNonVolatileMemoryString(uint address, string text, byte lenmax)
		{
			byte[] buffer=new byte[lenmax + 1];
			byte[] bufTEXT = System.Text.Encoding.GetEncoding(1252).GetBytes(text);

			buffer[0] = (byte)bufTEXT.Length;
			if(buffer[0]>lenmax)buffer[0]=lenmax;
			for(int i=0;i<buffer[0];i++)
				buffer[i+1] = bufTEXT[i];

			WriteNonVolatileMemory(address, buffer, 0, buffer[0] + 1);
		}

        /// <summary>
        /// Command 11 with a 24-bit address; the unit must reply with the single byte 1.
        /// </summary>
        public void WriteCurveAddress(uint address)
        {
			byte[] buffer=BitConverter.GetBytes(address);

			buffTX[0x00]  = 4;
			buffTX[0x01]  = cmd11;
			buffTX[0x02]  = buffer[0];
			buffTX[0x03]  = buffer[1];
			buffTX[0x04]  = buffer[2];
			
			Invia();

			if ((buffRX[0] != 1) || (buffRX[1] != 1))
			{
                throw new Exception("Press-Right start streaming fail, wrong answer from command 11");
			}
        }

        /// <summary>
        /// Public wrappers over the private reader below; the first one does not ask for the curve
        /// start position.
        /// </summary>
        public byte[] ReadPointsV0(UInt32 startAddress, int startPoint, int numPoints, int phase, int repetition, out bool finalNumberOfPoints, out bool valida)
        {
            bool startPositionValid;
            UInt16 startPosition;
            return ReadPointsV0(startAddress, startPoint, numPoints, false, phase, repetition, out finalNumberOfPoints, out startPositionValid, out startPosition, out valida);
        }
        public byte[] ReadPointsAndAskStartPositionV0(UInt32 startAddress, int startPoint, int numPoints, int phase, int repetition, out bool finalNumberOfPoints, out bool startPositionValid, out UInt16 startPosition, out bool valida)
        {
            return ReadPointsV0(startAddress, startPoint, numPoints, true, phase, repetition, out finalNumberOfPoints, out startPositionValid, out startPosition, out valida);
        }
        /// <summary>
        /// Starts the stream through command 10, then reads the point bytes and one checksum byte
        /// directly from the link, bypassing Invia's framing.
        /// </summary>
        private byte[] ReadPointsV0(UInt32 startAddress, int startPoint, int numPoints, bool askStartPosition, int phase, int repetition, out bool finalNumberOfPoints, out bool startPositionValid, out UInt16 startPosition, out bool valida)
        {
            byte[] points = new byte[0] ;
            UInt32 receivedPoints = 0 ;
            finalNumberOfPoints = false;
            startPositionValid = false;
            startPosition = 0;
            valida = false;

            // The requested count is startPoint + numPoints; the unit's answer gives how many
            // points it will actually send.
            valida = StartStreamV0(startAddress, (startPoint + numPoints), phase, repetition, askStartPosition, out finalNumberOfPoints, out receivedPoints, out startPositionValid, out startPosition);

            byte transmittedCheckSum = 0;
            // Reads (received - startPoint) points of DimPunto bytes each, e.g. 10 received,
            // startPoint 0 and 3 channels give 110 bytes.
            points = new byte[((receivedPoints - startPoint)) * DimPunto];
            Comm1.ReadBytes(points, points.Length);
            transmittedCheckSum = Comm1.ReadByte();

            // The stream checksum is the byte sum of the points, wrapping at 256, and a zero sum
            // is sent as 1, as in Invia.
            byte myCheckSum = 0;
            foreach (byte b in points)
                myCheckSum += b;

            if (myCheckSum == 0)
                myCheckSum = 0x01;

            if (transmittedCheckSum != myCheckSum)
            {
                throw new Exception("Press-Right reading points check sum error");
            }

            return points;
        }


        /// <summary>
        /// Sends command 10 with the 24-bit address, a phase byte and a 16-bit point count. When it
        /// returns, the result is true; replies of any other length throw.
        /// </summary>
        private bool StartStreamV0(UInt32 address, int puntiPerBlocco, int phase0, int ripet0, bool askStartPosition, out bool finalNumberOfPoints, out UInt32 numberOfPoints, out bool startPositionValid, out UInt16 startPosition)
        {
            bool valida = false;
            finalNumberOfPoints = false;
            numberOfPoints = 0;
            startPositionValid = false;
            startPosition = 0;

            byte[] Ba = BitConverter.GetBytes(address);
            byte[] Bi = BitConverter.GetBytes(puntiPerBlocco);
		    buffTX[0] = 7;
		    buffTX[1] = cmd10;
		    buffTX[2] = Ba[0];                                  // Address 3 byte
		    buffTX[3] = Ba[1];
		    buffTX[4] = Ba[2];
		    // The phase is sent 1-based with bit 0x40 set, plus 0x80 when the start position is
		    // wanted, e.g. phase0 1 with the request gives 0xC2.
		    buffTX[5] = (byte)(phase0 + 1);         // Fase
			buffTX[5] |= 0x40;						// modifico la curva strarting dal punto di inizio curva
			if(askStartPosition)
				buffTX[5] |= 0x80;					// richiedo la posizione di inizio curva
		    buffTX[6] = Bi[0];                      // LSB number of points for stream
		    buffTX[7] = Bi[1];                      // MSB number of points for stream
		    Invia();

		    // The reply must carry 3 data bytes: a 16-bit value, then a status byte.
		    if (buffRX[0] == 3)
		    {
		        // Status bit 0x02 means the 16-bit value is the start position. The command is
		        // then sent again without 0x80 to get the point count, and that call's result is
		        // returned.
		        if ((buffRX[3] & 0x02) != 0)
		        {
		            startPositionValid = true;
		            startPosition = BitConverter.ToUInt16(buffRX, 1);
		            bool startPositionValid2;
		            UInt16 startPosition2;
		            valida = StartStreamV0(address, puntiPerBlocco, phase0, ripet0, false, out finalNumberOfPoints, out numberOfPoints, out startPositionValid2, out startPosition2);
		        }
 		        else
		        {
		            numberOfPoints = BitConverter.ToUInt16(buffRX, 1);
		            // Status bit 0x01 marks the point count as final.
		            finalNumberOfPoints = ((buffRX[3] & 0x01) == 0x01);
		            valida = true;		            
		        }
		    }
		    else
		    {
			    throw new Exception("Press-Right start streaming fail, wrong answer from command 10");
		    }

		    return valida;
        }

        /// <summary>
        /// Reads a raw block straight from the link with no framing or checksum check.
        /// </summary>
        public byte[] ReadAnswerBlock(int blockSize)
        {
            byte[] bufferPoints = new byte[blockSize];
            Comm1.ReadBytes(bufferPoints, blockSize);
            return bufferPoints;
        }

		/// <summary>
		/// Command 7 takes no parameters; command 8 below sends two zero bytes. Both need the
		/// single reply byte 1.
		/// </summary>
		public void ResetFlagNewConfiguration()
		{
			buffTX[0]  = cmd01 ;
			buffTX[1]  = cmd07;

			Invia();
			
			if ((buffRX[0] != 1) || (buffRX[1] != 1))
			{
				throw new Exception("Press-Right clear flag new cofiguration fail");
			}
		}

		public void ResetFlagNewJob()
		{
			buffTX[0]  = 3;
			buffTX[1]  = cmd08;
			buffTX[2]  = 0;
			buffTX[3]  = 0;

			Invia();
			
			if ((buffRX[0] != 1) || (buffRX[1] != 1))
			{
				throw new Exception("Press-Right clear flag new job fail");
			}
		}

        /// <summary>
        /// From Extension 64 the flag is set with command 48 and mode 0x80. Units at Extension 62
        /// or 63 take the other branch.
        /// </summary>
        public void SetFlagCurveSaved()
        {

            if (Extension >= 64)
            {

                buffTX[0] = 2;
                buffTX[1] = cmd48;
                buffTX[2] = 0x80;

                Invia();

                if ((buffRX[0] != 1) || (buffRX[1] != 1))
                {
                    throw new Exception("Press-Right set saved curve flag fail");
                }


            }
            else
            {
                byte status = ReadNonVolatileMemory1byte(104);
                // Keeps only bits 7, 5 and 4 of status byte 104 and writes it back, e.g. 0xFF
                // becomes 0xB0.
                status &= 0xb0;
                WriteNonVolatileMemory1byte(104, status);
            }
        }    
		
        /// <summary>
        /// Command 20 with 1 blocks job changes and with 0 allows them; the reply must be the
        /// single byte 1.
        /// </summary>
        public void PreventJobChanges()
		{	
			buffTX[0] = 2;
			buffTX[1] = cmd20;
			buffTX[2] = 0x01;

			Invia();
			
			if ((buffRX[0] != 1) || (buffRX[1] != 1))
			{
				throw new Exception("Press-Right prevent job access fail");
			}
		}

		public void AllowJobChanges()
		{	
			buffTX[0] = 2;
			buffTX[1] = cmd20;
			buffTX[2] = 0x00;

			Invia();
			
			if ((buffRX[0] != 1) || (buffRX[1] != 1))
			{
				throw new Exception("Press-Right prevent job access fail");
			}
		}

        /// <summary>
        /// Command 6 with 1 requests job access and with 0 cancels it.
        /// </summary>
        public void RequestJobAccess()
		{
			buffTX[0] = 2;
			buffTX[1] = cmd06;
			buffTX[2] = 0x01;

			Invia();
			
			if ((buffRX[0] != 1) || (buffRX[1] != 1))
			{
				throw new Exception("Press-Right request job access fail");
			}
		}

		public void CancelJobAccess()
		{
			buffTX[0] = 2;
			buffTX[1] = cmd06;
			buffTX[2] = 0x00;

			Invia();
			
			if ((buffRX[0] != 1) || (buffRX[1] != 1))
			{
				throw new Exception("Press-Right cancel job access fail");
			}
		}

		/// <summary>
		/// Command 21 with 1 sets and with 0 clears the flag reported to the display.
		/// </summary>
		public void SetFlagRemoteChanges()
		{
			buffTX[0] = 2;
			buffTX[1] = cmd21;
			buffTX[2] = 0x01;

			Invia();
			
			if ((buffRX[0] != 1) || (buffRX[1] != 1))
			{
				throw new Exception("Press Right setting falg job different fail");
			}
		}

		public void ClearFlagRemoteChanges()
		{
			buffTX[0] = 2;
			buffTX[1] = cmd21;
			buffTX[2] = 0x00;

			Invia();
			
			if ((buffRX[0] != 1) || (buffRX[1] != 1))
			{
				throw new Exception("Press Right setting falg job different fail");
			}
		}

		/// <summary>
		/// Reads a length byte at start and returns that many ASCII bytes after it, clipped to
		/// lenmax.
		/// </summary>
		public string DecodeStringFromBuffer(byte[] buffer, int start, int lenmax)
		{
			int lenstring=buffer[start];
			if(lenstring>lenmax)lenstring=lenmax;
			
			return System.Text.Encoding.ASCII.GetString(buffer, (start+1), lenstring);
		}


		/// <summary>
		/// Sends the payload through command 43 with control 0x11, then polls status up to 100
		/// times. Bit 0x04 means an error and bit 0x02 a ready answer, which is fetched with
		/// control 0x02. Answer bytes are copied from data byte 3 onward.
		/// </summary>
		public void CylChipCommand(byte[] buffertx, byte lentx, byte[] bufferrx, byte lenrx)
		{
			buffTX[0]  = (byte)(lentx+4);
			buffTX[1]  = cmd43;
			buffTX[2]  = 0x11;		// register x & ack
			buffTX[3]  = lentx;
			buffTX[4]  = lenrx;

			for(int i=0; i < lentx; i++)
				buffTX[i+5] = buffertx[i];

			Invia();

			if ((buffRX[0] != 1) || (buffRX[1] != 1))
			{
				throw new Exception("Press-Right reading CylChip fail");
			}

			System.Threading.Thread.Sleep(1);

			// There is no pause between polls, so how long the 100 rounds take depends only on the
			// link's round-trip time.
			for(int t = 0; t < 100; t++)
			{

				buffTX[0]  = 2;
				buffTX[1]  = cmd43;
				buffTX[2]  = 0x00;		// status
				Invia();

				if ((buffRX[0] != 1))
				{
					throw new Exception("Press-Right reading CylChip fail");
				}

				if((buffRX[1] & 0x04) != 0)
				{
					throw new Exception("CylChip communication error");
				}
				else if((buffRX[1] & 0x02) != 0)
				{
					buffTX[0]  = 2;
					buffTX[1]  = cmd43;
					buffTX[2]  = 0x02;		// rispondi

					Invia();

					// The answer must hold at least lenrx + 2 data bytes before lenrx of them are
					// copied.
					if ((buffRX[0] >= lenrx + 2))
					{

						for(int i=0; i < lenrx; i++)
						{
							bufferrx[i] = buffRX[i+3];
						}	

						return;
					}
					else
					{
						throw new Exception("Press-Right reading Display Controller fail");
					}
				}
				
			}

			throw new Exception("CylChip response time out");			
		}



		/// <summary>
		/// Writes the same one-user list as InitUsersList, but always at the address read from the
		/// pointer at 38, whatever the protocol.
		/// </summary>
		public void EliminaUtenti(string AdminName, ushort Password)
		{
            uint address = ReadNonVolatileMemory3byte(38);
			WriteNonVolatileMemory1byte(address, 1);			// N. of users
			WriteNonVolatileMemoryUInt16(address+1, Password);
			WriteNonVolatileMemoryString(address + 3, AdminName, 10);
			WriteNonVolatileMemoryUInt16(address+14, 0xFFFF);
		}

		/// <summary>
		/// Sends the select command, then polls the status until the reported job equals nJob. It
		/// returns false if that takes longer than 5000 ms, and any command failure throws.
		/// </summary>
		public bool CambiaNumeroLavoroAttuale(int nJob)
		{
			byte[] buffer = BitConverter.GetBytes(nJob);
            // From Extension 79 the job number goes out as 16 bits little-endian with sub-code 3.
            // Older units get only the low byte, e.g. job 300 is sent as 44.
            if (Extension >= 79)
            {
                buffTX[0] = 4;
                buffTX[1] = cmd42;
                buffTX[2] = buffer[0];
                buffTX[3] = buffer[1];
                buffTX[4] = cmd42_selectJobByNum;

                Invia();

                if ((buffRX[0] != 1))
                {
                    throw new Exception("Press-Right selecting job fail");
                }
            }
            else
            {
                buffTX[0] = 4;
                buffTX[1] = cmd42;
                buffTX[2] = buffer[0];
                buffTX[3] = 0x00;
                buffTX[4] = 0x00;


                Invia();

                if ((buffRX[0] != 1))
                {
                    throw new Exception("Press-Right selecting job fail");
                }
            }

            System.Diagnostics.Stopwatch timeout = new System.Diagnostics.Stopwatch();
            timeout.Start();

			// The status is polled back to back with no delay until the match or the timeout.
			while(true)
			{
				int nJobAttuale = LeggiNumeroLavoroAttuale();

                if (nJob == nJobAttuale)
                {
                    break;
                }

                
                if (timeout.ElapsedMilliseconds > 5000)
                {
                    return false;
                }
			}

            return true;
		}


		public int LeggiNumeroLavoroAttuale()
		{
			int num_lavoro;
			byte flag1;
			byte flag2;
			byte nfase;
			byte ripet;

			ReadStatus(out flag1, out flag2, out num_lavoro, out nfase, out ripet);

			return num_lavoro;
		}
		
        /// <summary>
        /// Command 9: a 6-byte reply carries a 16-bit job number, while the 4-byte form packs phase
        /// and repetition into one byte. Repetitions come back 1-based in both forms.
        /// </summary>
        public void ReadStatus(out byte flag1, out byte flag2, 
                                out int nJob, out byte nPhase, out byte nRipet)
        {
            buffTX[0x00] = cmd01;
            buffTX[0x01] = cmd09;
            Invia();

            if (buffRX[0] == 6)            // Control answer
            {
                flag1    = buffRX[1];
                flag2    = buffRX[2];
                nJob     = BitConverter.ToUInt16(buffRX, 3);
                nPhase   = buffRX[5];
                nRipet   = (byte)(buffRX[6] +1);
            }
            else if (buffRX[0] == 4)            // Control answer
            {
                // Supporto per comando cmd09
                // retro-compatibile

                flag1   = buffRX[1];
                flag2   = buffRX[2];
                nJob    = buffRX[3];
                // Low nibble is the phase and high nibble the repetition minus one, e.g. 0x21
                // gives phase 1, repetition 3.
                nPhase  = (byte)(buffRX[4] & 0x0F);
                nRipet  = (byte)(((buffRX[4] & 0xF0) >> 4) + 1);
            }
            else
            {
                throw new Exception("Press-Right reading status wrong rensponse (cmd09)");
            }
        }

		public void SynchronizeTime()
		{
			// Ho 7 bytes da riempire: anno, mese, giorno, giorno settimana, ore min e sec
			// Ordine Decrescente da Sec a anno (poi l'asta non ha bisogno di rispondere)
			// Seguire i commenti, tengono conto dell'ordine invertito di questi dati
			
			System.DateTime now = DateTime.Now;
			
			int anno = now.Year % 100;				// Ho solo 2 cifre sull'asta, uso modulo
			int mese = now.Month;
			int giorno = now.Day;
			// DayOfWeek is sent as a plain number from 0 for Sunday to 6 for Saturday, not in BCD.
			int settimana = Convert.ToInt16(now.DayOfWeek);
			int ore = now.Hour;
			int min = now.Minute;
			int sec = now.Second;

			// Conversione 2 cifre in modo esadecimale (come vuole il vecchio orologio del PLC)
			int bcdSec = (sec/10 << 4) + sec%10;	// fetta e modulo 10 e tutto per 16 
			// Tens go in the high nibble and units in the low one, e.g. 45 becomes (4 << 4) + 5 =
			// 0x45.
			int bcdMin = (min/10 << 4) + min%10;
			int bcdOre = (ore/10 << 4) + ore%10;
			int bcdGiorno = (giorno/10 << 4) + giorno%10;
			int bcdMese = (mese/10 << 4) + mese%10;
			int bcdAnno = (anno/10 << 4) + anno%10;

			buffTX[0x00] = 8;					// Lunghezza comand + 2
			buffTX[0x01] = cmd28;				// Comando vero e proprio
			buffTX[0x02] = (byte)bcdSec;
			buffTX[0x03] = (byte)bcdMin;
			buffTX[0x04] = (byte)bcdOre;
			buffTX[0x05] = (byte)bcdGiorno;
			buffTX[0x06] = (byte)settimana;
			buffTX[0x07] = (byte)bcdMese;
			buffTX[0x08] = (byte)bcdAnno;

			Invia();
			
			// Controllo la risposta: potrebbe non arrivare, la 28 non impone di rispondere
			if ((buffRX[0] != 1) || (buffRX[1] != 1))
			{
				throw new Exception("Press Right synchronize time fail");
			}
		}

		/// <summary>
		/// Forwards a payload to the display controller through command 43. When lenrx is 0 it
		/// returns right after the first acknowledgment; otherwise it runs up to 10 rounds of
		/// status and answer requests.
		/// </summary>
		public void DisplayControllerComm(byte[] buffertx, byte lentx, byte[] bufferrx, byte lenrx, bool UlraFast = false)
		{
			buffTX[0x00]  = (byte)(lentx+4);
			buffTX[0x01]  = cmd43;
			// 0x09 | 0x08 is 0x09, and the fast option makes it 0x29.
			buffTX[0x02]  = 0x09 | 0x8;		// register x & ack

            if (UlraFast)
                buffTX[0x02] += 0x20;

			buffTX[0x03]  = lentx;
			buffTX[0x04]  = lenrx;

			for(int i=0; i < lentx; i++)
				buffTX[i+5] = buffertx[i];


			Invia();

			if ((buffRX[0] != 1) || (buffRX[1] != 1))
			{
				throw new Exception("Press Right reading Display Controller fail");
			}



			if (lenrx > 0)
			{
				System.Threading.Thread.Sleep(1);

				// Attendo la risposta
				const int NUM_TEST = 10;
				for(int t = 0; t < NUM_TEST; t++)
				{
					buffTX[0x00]  = 2;
					buffTX[0x01]  = cmd43;
					buffTX[0x02]  = 0x00;		// status
					// Attendi risposta
					Invia();

					if ((buffRX[0] != 1))
					{
						throw new Exception("Press-Right reading Display Controller fail");
					}

					// The status value is overwritten but not read again; each round goes straight
					// on to request the answer.
					if(buffRX[1] != 0)
					{
						buffRX[1] = 12;
					}


					buffTX[0x00]  = 2;
					buffTX[0x01]  = cmd43;
					buffTX[0x02]  = 0x02;		// rispondi

					Invia();

					// The answer needs at least lenrx data bytes. It counts as complete when bit
					// 0x20 of data byte 17 is clear, and then lenrx bytes are copied from byte 1.
					// With the bit set, another round follows.
					if ((buffRX[0] >= lenrx))
					{

						if((buffRX[17] & 0x20) == 0)				// se ack è alto ho finito
						{
							for(int i=0; i < lenrx; i++)
							{
								bufferrx[i] = buffRX[i+1];
							}	

							return;
						}
					}
					else
					{
						throw new Exception("Press-Right reading Display Controller fail");
					}
				}

				throw new Exception("Press-Right reading Display Controller answer timeout");

			}
		}

		/// <summary>
		/// Frames buffTX, sends it with echo checking, then reads a length byte and that many bytes
		/// and rebuilds buffRX. For example, the reply 3, a, b, cs leaves buffRX as 2, a, b, where
		/// cs must equal (3 + a + b) mod 256, or 1 if that is 0.
		/// </summary>
		private void Invia()
		{
		    int i;
		    // After this, [0] counts the command, parameters and checksum, so the whole frame is
		    // [0] + 1 bytes.
		    buffTX[0]++;                            // Devono conteggiarci anche il comando
			int checksum = 0;

			// The checksum covers the length byte and all data bytes; a zero sum is replaced by 1.
			for(i = 0; i < buffTX[0]; i++)
				{
				checksum = ( checksum + buffTX[i] ) & 0xFF;
				}

			if (checksum == 0)
			    checksum = 0x01;

			buffTX[buffTX[0]] = (byte)checksum;

            SendBytes(buffTX[0]+1);

		    // Replies of 32 or more would overrun buffRX, so they are refused before reading.
		    buffRX[0] = Comm1.ReadByte();
			if(buffRX[0]>=buffRX.Length)
			{
				throw new Exception("Press-Right communication response too long");
			}
            
			byte[] buffer = new byte[buffRX[0]];
		    Comm1.ReadBytes(buffer, buffRX[0]);

		    // The last received byte is the checksum and is left in buffer, not copied.
		    for( i = 0; i < buffRX[0]-1; i++)
				{
		        buffRX[i+1]  = buffer[i];
				}

		    checksum = 0;
		    for( i = 0; i < buffRX[0]; i++)
				{
				checksum = ( checksum + buffRX[i] ) & 0xFF;
				}

		    if (checksum == 0)
		        checksum = 0x01;

		    // From here [0] is the data count that every caller tests.
		    buffRX[0]--;

		    // On a mismatch the input is discarded so the next command starts clean.
		    if(buffer[buffRX[0]] != (checksum & 0xFF))
		    {
				Comm1.DiscardInBuffer();
		        throw new Exception("Press-Right communication response check sum error");
		    }
		}

	    /// <summary>
	    /// The unit echoes every byte. The fast path writes the whole frame and then compares the
	    /// echo, while the slow path writes and checks one byte at a time. The first mismatch
	    /// throws.
	    /// </summary>
	    private void SendBytes(int count)
	    {
	        if (fastTX)
	        {
	            Comm1.WriteBytes(buffTX, count);
	            Comm1.ReadBytes(buffRX, count);

	            for (int i = 0; i < count; i++)
	            {
	                if (buffTX[i] != buffRX[i])
	                {
						Comm1.DiscardInBuffer();
	                    throw new Exception("Press-Right communication echo error");
	                }
	            }
	        }
	        else
	        {
	            for(int i = 0; i < count; i++)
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

		public void WriteBytes(byte[] buffer, int count)
		{
			Comm1.WriteBytes(buffer, count);
		}

		public void ReadBytesX(byte[] buffer, int count)
		{
			Comm1.ReadBytes(buffer, count);			
		}

		/// <summary>
		/// Reports any read exception, such as a timeout, as false instead of throwing.
		/// </summary>
		public bool ReadByte(out byte value)
		{
			value = 0;

			try
			{
				value = Comm1.ReadByte();
			}
			catch
			{
				return false;
			}

			return true;
		}

		// *****************************************************

		public byte ReadBootloaderRelease()
		{
		    // Tries up to five times to send the raw byte 0x0A and read one byte back after 2 ms,
		    // discarding input after each failure. If all five fail it returns 0.
		    byte timeout = 1;
		    byte data;

		    while(timeout <= 5)
		    {
		        try
		        {
		            Comm1.WriteByte(10);        // 0x0A
		            System.Threading.Thread.Sleep(2);
		            data = Comm1.ReadByte();
		            return data;
		        }
		        catch
		        {
		        }

		        try
		        {
		        Comm1.DiscardInBuffer();
		        }
		        catch{}
		        timeout++;
		    }

		    data = 0;

		    return data;
		}

		/// <summary>
		/// Starts with identity codes 32 to 255. The Cyrillic layout then moves upper-case Cyrillic
		/// to 128 onward, e.g. 'А' (0x0410) to 128 and 'Б' to 129. Later mappings overwrite earlier
		/// entries in both maps.
		/// </summary>
		public void CreaMappaCaratteri(bool conCirillico)
		{
		    // Mappa standard
		    for (char i = (char)32; i <= 255; i++)
		        AddMapping(i, i);
			
		    // Cirillico
		    if (conCirillico)
		    {
		        // Mappature Identiche
		        for (char i = (char)32; i <= 126; i++)
		            AddMapping(i, i);

		        // Mappature di shift da UNICODE ai caratteri di Display
		        for (char i = (char)0x0410; i <= 0x042F; i++)
		            AddMapping(i, (char)(i - 0x0410 + 128));

		        // Lower-case Cyrillic follows from 160, e.g. 'а' (0x0430) gives 160. The two
		        // ranges together occupy codes 128 to 191, and 0xC0–0xFF stay identity.
		        for (char i = (char)0x0430; i <= 0x044F; i++)
		            AddMapping(i, (char)(i - 0x0430 + 160));

		        for (char i = (char)0x00c0; i <= 0x00ff; i++)
		            AddMapping(i, i);

		        // These replace the display codes 0x5B and 0x5D in decodeMap, and '°' and 'µ' now
		        // encode to them; 'Ё' and 'ё' likewise take 0x7B and 0x7D.
		        AddMapping('°', (char)0x5b);
		        AddMapping('µ', (char)0x5d);

		        AddMapping('Ё', (char)0x7b);
		        AddMapping('ё', (char)0x7d);
		    }
		    else
		    {
		    // Mappature Identiche
		        for (char i = (char)32; i <= 255; i++)
		            AddMapping(i, i);
		    }
		}

        /// <summary>
        /// Codes outside 32 to 255 throw. A repeated character or code replaces the previous entry.
        /// </summary>
        private void AddMapping(char c, int b)
        {
            if (b < 32 || b > 255)
            {
                throw new ArgumentException(string.Format("Code {0} for the character {1} is not allowed.", b, c));
            }
            encodeMap[c] = (byte)b;
            decodeMap[(byte)b] = c;
        }

        /// <summary>
        /// Produces one byte per UTF-16 character and throws on the first one that cannot be
        /// encoded.
        /// </summary>
        public byte[] EncodeString(string str)
        {
            byte[] encoded = new byte[str.Length];
            for (int i = 0; i < str.Length; i++)
            {
                encoded[i] = EncodeCharacter(str[i]);
            }
        
            return encoded;
           }

        /// <summary>
        /// Tab and newline pass through unchanged. Below release 389, '&lt;' and '&gt;' become 0x5B
        /// and 0x5D; everything else goes through encodeMap or throws.
        /// </summary>
        public byte EncodeCharacter(char c)
        {
			if(c == '\t')
                return (byte)c;
			else if(c == '\n')
                return (byte)c;

			if(Release < 389)
			{
				if(c == '<')
					return 0x5B;		// ° 91
				else if(c == '>')
					return 0x5D;		// µ 93
            }

            byte b;
            if (encodeMap.TryGetValue(c, out b))
            {
                return b;
            }
            else
                throw new ArgumentException(string.Format("Character {0} is not supported by the codec.", c));
        }


		// 0 : 12010 heads ....................... NVRam code 28
		// 1 : 12010 presse electriche ........... NVRam code 29
		// 2 : 12010 heads 90kg .................. NVRam code 28
		// 3 : 12010 presse eletriche 90 kg ...... NVRam code 29
		// 4 : elaborazione in asta .............. NVRam code 30
		// 5 : elaborazione in asta e in esterno . NVRam code 31
		// 6 : con ethernet/usb, eteso .......... NVRam code 32
		// 7 : con ethernet/usb, eteso presse elet NVRam code 33
		public byte FormatoNVRAM
		{
            // Because ReadProtocol rejects Protocol below 42, codes 28 and 29 only come back
            // before a successful ReadProtocol, while Protocol is still 0.
            get
		    {
				if(Protocol >= 42)
				{
					if(Extension >= 79)
					{
						if(PressaElettrica)
							return 33;
						else
							return 32;					
					}
					else
					{
						if(PressaElettrica)
							return 31;
						else
							return 30;
					}
				}
				else
				{
					if(PressaElettrica)
					{
						return 29;
					}
					else
					{
						return 28;
					}
				}
		    }
		}


		/// <summary>
		/// Sends '#' to the display controller and expects 10 bytes back. Any failure of the
		/// exchange, or a wrong frame, returns false with all four values at 0.
		/// </summary>
		public bool ReadTouchCalibrationValue(out UInt16 xmin, out UInt16 xmax, out UInt16 ymin, out UInt16 ymax)
		{
			byte[] buffertx = new byte[10];
			byte[] bufferrx = new byte[10];

			xmin = 0;
			xmax = 0;
			ymin = 0;
			ymax = 0;

			buffertx[0] = (byte)'#';

			try
			{
				DisplayControllerComm(buffertx, 1, bufferrx, 10);
			}
			catch(Exception){return false;}

			// The answer must start with 0xA5 and end with 0x5A.
			if(bufferrx[0]==0xA5 && bufferrx[9]==0x5A)
			{
				// Each value arrives high byte first, so the bytes are swapped before the
				// little-endian conversion, e.g. 0x01 0x2C gives 300.
				byte[] buf = new byte[2];
				buf[0] = bufferrx[2];
				buf[1] = bufferrx[1];
				xmin = BitConverter.ToUInt16(buf, 0);
				buf[0] = bufferrx[4];
				buf[1] = bufferrx[3];
				xmax = BitConverter.ToUInt16(buf, 0);

				buf[0] = bufferrx[6];
				buf[1] = bufferrx[5];
				ymin = BitConverter.ToUInt16(buf, 0);
				buf[0] = bufferrx[8];
				buf[1] = bufferrx[7];
				ymax = BitConverter.ToUInt16(buf, 0);
				return true;
			}

	        else
	            return false;

		}

	}
}
