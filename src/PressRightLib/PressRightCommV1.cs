/*
 * Talks to a Press Right controller over a USB serial link or a TCP connection through a
 * GenericComm channel, with one method per protocol command. Nearly every command goes through
 * Invia. Invia frames the bytes in buffTX with a length byte and an additive checksum, sends them
 * through SendBytes with an echo check, then reads the length-prefixed reply into buffRX and
 * verifies its checksum, and callers read their fields from buffRX. All commands share the two
 * 32-byte buffers, so calls must be made one at a time. The expected order is OpenPort, then
 * ReadProtocol, which sets Protocol, Extension and the fast-send mode that later commands branch
 * on, then ReadRelease, which builds the character map used by EncodeCharacter; the hardware and
 * configuration readers then fill the size and address properties used to lay out memory and curve
 * data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO.Ports;
using System.Threading;
using CommLibrary;


namespace PressRightLib
{	
	// gestione comunicazione prima versione Press Right
	// protocollo 33 - release 61 ecc...
	///////////////////////////////////////////////////////////////
	//         cmd01 - lettura protocollo comunicazione          //
	//         cmd04 - lettura configurazione                    //
	//         cmd05 - lettura codice pezzo                      //
	//         cmd06 - scrittura di blocco area condivisa        //
	//         cmd07 - resetta flag nuova configurazione         //
	//         cmd08 - resetta flag cambio programma di lavoro   //
	//         cmd09 - lettura stato rip Z                       //
	//         cmd10 - legge bytes curva                         //
	//         cmd11 - indica la curva che si vuole leggere      //
	//         cmd12 - lettura release software P.R.             //
	//         cmd14 - cancellazione memoria non volatile        //
	//         cmd19 - restart implicito della CPU               //
	//         cmd20 - prevenzione accessi lavori                //
	//         cmd21 - imposta flag différent code               //
	//         cmd48 - set flag curva salvata                    //
	/////////////////////////////////////////////////////////////// 
	public class PressRightCommV1
	{
		/// <summary>
		/// Set by ReadProtocol from reply byte 2 of cmd01; ReadInfoHardware, InitUsersList and
		/// FormatoNVRAM choose their paths on it.
		/// </summary>
		public int Protocol {get; private set;}
		
		/// <summary>
		/// Set by ReadProtocol from reply byte 1 of cmd01; most version-dependent branches (reply
		/// lengths, which commands exist) compare against it.
		/// </summary>
		public int Extension {get; private set;}

		/// <summary>
		/// Little-endian 16-bit value from reply bytes 1–2 of cmd12; EncodeCharacter uses the old
		/// bracket mapping while it is below 389, which includes its initial 0.
		/// </summary>
		public int Release {get; private set;}
		
		public int BridgeRelease {get; private set;}
		
		public int VioRelease {get; private set;}
		
		public int CylChipRelease {get; private set;}
		
		public int CylChipProtocol {get; private set;}
		
		public int DisplayRelease {get; private set;}
		
		public int DisplayProtocol {get; private set;}
		
		public int BridgeProtocol {get; private set;}
		
		/// <summary>
		/// Fifth byte of the five-byte block at non-volatile address 7, stored by
		/// IsMemoryConfigured whether or not the signature matches.
		/// </summary>
		public int MemoryConfigurationCode {get; private set;}

		/// <summary>
		/// Command codes placed in buffTX[1]; the reply layout each one expects is fixed by the
		/// method that sends it.
		/// </summary>
		private const byte cmd01=1;
		private const byte cmd04=4;
		private const byte cmd05=5;
		private const byte cmd06=6;
		private const byte cmd07=7;
		private const byte cmd08=8;
		private const byte cmd09=9;
		private const byte cmd10=10;
		private const byte cmd11=11;
		private const byte cmd12=12;
		private const byte cmd14=14;
		private const byte cmd19=19;
		private const byte cmd20=20;
		private const byte cmd21=21;
		private const byte cmd28=28;
		private const byte cmd30=30;
		private const byte cmd31=31;
		private const byte cmd39=39;
		private const byte cmd40=40;
		private const byte cmd41=41;
		private const byte cmd42=42;
		private const byte cmd43=43;
		private const byte cmd48=48;
		private const byte cmd49=49;
		
		/// <summary>
		/// Sub-operation codes for cmd42, sent in byte 4 of the frame; only selectJobByNum is sent
		/// by this class.
		/// </summary>
		private const byte cmd42_renameJob = 1;
		private const byte cmd42_eliminaJob = 2;
		private const byte cmd42_selectJobByNum = 3;
		private const byte cmd42_saveJobBufferByNum = 4;
		private const byte cmd42_creaListaJobs = 5;
		private const byte cmd42_getNumInLista = 6;
		private const byte cmd42_getNomeInLista = 7;
		
		private int reciveTimeout;
		private IPEndPoint EndPoint;
		private BeldeBex.UsbPort USB;
		
		/// <summary>
		/// AddressUtenti, AddressLavori, AddressUtensili, AddressLimiteLavori and
		/// AddressLavoroAttuale are filled by ReadInfoHardware, either from the cmd30 reply or from
		/// non-volatile memory on older protocols.
		/// </summary>
		public uint AddressUtenti {get; private set;}
		
		public ushort AddressLavori {get; private set;}
		
		public uint AddressUtensili {get; private set;}		
		
		public uint AddressLimiteLavori {get; private set;}
		
		public ushort AddressLavoroAttuale {get; private set;}
		
		
		/// <summary>
		/// DimTestaLavoro comes from cmd31 when Extension is 73 or more, otherwise from byte 1 of
		/// the cmd39 reply.
		/// </summary>
		public int DimTestaLavoro {get; private set;}
		
		public int DimTestaFase {get; private set;}
		
		public ushort DimConfigurazione {get; private set;}
		
		public int MaxPuntiBordo {get; private set;}
		
		public int MaxNumCheckPoint {get; private set;}
		
		public int MaxNumTools {get; private set;}
		
		public int DimCheckPoint {get; private set;}
		
		public int DimTestaCurva {get; private set;}
		
		public bool PressaElettrica {get; private set;}
		
		public bool LavoriSuSD {get; private set;}
		
		public int DimDatiExtra {get; private set;}
				
		public int MaxNumInput {get; private set;}
		
		public int MaxNumOutput {get; private set;}
		
		public uint NVRamSize {get; private set;}
		
		public int DimNomeStrumento {get; private set;}
		
		public int LenMaxCodicePezzo {get; private set;}
		
		public int LenMaxLotto {get; private set;}
		
		public int LenMaxOperatore {get; private set; }
		
		public int MaxNumJobCode {get; private set; }

		public int NumeroMassimoCanaliOn {get; private set;}
		
		public int NumeroMassimoCelle {get; private set;}
		
		/// <summary>
		/// Bytes per acquired point, set by ReadBaseConfig as 2 + 3 × channels; ReadPointsV0
		/// multiplies it by the point count to size its read.
		/// </summary>
		public int DimPunto {get; private set;}
		
		/// <summary>
		/// Chosen by ReadBaseConfig from a fixed table keyed on the channel count (1 → 51 down to 6
		/// → 12).
		/// </summary>
		public int PuntiCheckSum {get; private set;}
		
		/// <summary>
		/// Acquisition period: the cmd04 byte times 100, so a byte of 5 gives 500.
		/// </summary>
		public int usecAcquisizione {get; private set;}
		
		public int DimJobName {get; private set;}
		
		public int DimJobCode {get; private set;}
		
		public int offsetCopiaCodicePezzo {get; private set;}
		
		public int FieldBusMemorySize {get; private set;}
		
		public int MyBufferSize {get; private set;}
		
		public int MaxNumPhases {get; private set;}
				
		/// <summary>
		/// Set by ReadPartNumber; it stays null until a valid cmd05 reply is received.
		/// </summary>
		public string PartNumber {get; private set;}
		
		//--------------- comunicazione -------------------
		private bool ComUsb = false;
		/// <summary>
		/// PortOpened reports whether either transport was opened by OpenPort; ClosePort clears
		/// both.
		/// </summary>
		private bool ComEth = false;
		
		/// <summary>
		/// Accepts "USB:&lt;port&gt;" at 115200 8N1, or "IP:&lt;host&gt;[:&lt;port&gt;]" with TCP
		/// port 1001 when none is given; any other prefix throws. fastTX is reset here, so
		/// ReadProtocol must run again after every open before block sends are used.
		/// </summary>
		public void OpenPort(string Port)
		{
			fastTX = false;
			if(Port.Substring(0,4)=="USB:")
			{
			   Comm1.OpenUSB(Port.Substring(4), 115200, 8, GenericComm.StopBits.One, GenericComm.Parity.None);
			   ComUsb = true;
			}
			else if(Port.Substring(0,3)=="IP:")
			{
				string[] pp = Port.Substring(3).Split(':');
				int porta=1001;
				if(pp.Length>=2) porta = int.Parse(pp[1]);
				Comm1.ReadTimeout = 500;			// enable ethernet comm timeout
				Comm1.Connect(IPAddress.Parse(pp[0]), porta);
				ComEth = true;
			}
			else
			{
				throw new Exception("Press-Right wrong comm port");
			}
		}
		
		/// <summary>
		/// Same as OpenPort, but on TCP it first sends a single 0 byte, and on both transports it
		/// then drops any pending input so the first command reads a fresh reply.
		/// </summary>
		public void OpenPort4(string Port)
		{
			OpenPort(Port);
			if(Port.Substring(0,3)=="IP:")
			{
				Comm1.WriteByte(0);
			}
			Comm1.DiscardInBuffer();
		}
		
		public void ClosePort()
		{
			Comm1.Close();
			ComUsb = ComEth = false;
		}
		
		/// <summary>
		/// True while either transport flag is set, regardless of whether the remote side still
		/// answers.
		/// </summary>
		public bool PortOpened
		{
			get { return ComUsb || ComEth; }
		}
		
		/// <summary>
		/// Floods 255 zero bytes to push the controller out of any partly received frame, waits 500
		/// ms, drops whatever came back, then sends one more 0. The controller is expected to echo
		/// that last byte, so a returned 0 means the link is back in sync.
		/// </summary>
		public bool AbortComm()
		{
            for (int t = 1; t <= 255; t++) Comm1.WriteByte(0);
            Thread.Sleep(500);
            Comm1.DiscardInBuffer();
            Comm1.WriteByte(0);
            return Comm1.ReadByte() == 0;
		}
		
		/// <summary>
		/// Sends the bare byte cmd10 with no framing and returns the single byte read about 10 ms
		/// later.
		/// </summary>
		public byte ReadCpuBootloaderVersion()
		{
            byte bx = 0;
            Comm1.WriteByte(cmd10);
			Thread.Sleep(10);
            bx = Comm1.ReadByte();
			return bx;
		}
		
		/// <summary>
		/// Builds the cmd19 frame by hand instead of using Invia, and reads no reply, so it still
		/// works when the CPU restarts before answering. Each byte is spaced 10 ms apart. With
		/// panicReset the argument is 0x80, otherwise 0x01.
		/// </summary>
		public void RestartCPU(bool panicReset)
		{
			int cs=0;
			buffTX[0]=2; //LenTX
			buffTX[1]=cmd19;
			if(panicReset) buffTX[2]=0x80;	// reset singolo CPU
			else buffTX[2]=0x01;	// reset singolo CPU
			// The length becomes 3 so that it counts the checksum byte, the same as Invia does.
			buffTX[0]++;
			//----- calcolo check sum -----
			for (int t=0;t < buffTX[0];t++)
			{
				// Addition binds tighter than &, so this is a running sum modulo 256: for [3, 19,
				// 0x01] the result is 23.
				cs= cs+buffTX[t] & 0xFF;
			}
			// A zero checksum is sent as 1; Invia and the point and reply checks use the same
			// rule.
			if (cs==0) cs=1;
			//----- invio commnado -----
			Comm1.WriteByte(buffTX[0]);
			Thread.Sleep(10);
			Comm1.WriteByte(buffTX[1]);
			Thread.Sleep(10);
			Comm1.WriteByte(buffTX[2]);
			Thread.Sleep(10);
			Comm1.WriteByte((byte)cs);
			Thread.Sleep(10);
		}
		
		/// <summary>
		/// Sends cmd19 through Invia, so unlike RestartCPU it waits for and checksums a reply;
		/// argument 0x00 when AlsoBridge, otherwise 0x01.
		/// </summary>
		public void ResetCPU(bool AlsoBridge)
		{
			//----- compilazione messaggio -------------
			buffTX[0]=2; //LenTX
			buffTX[1]=cmd19;
			if(AlsoBridge) buffTX[2]=0x00;	// reset singolo scheda
			else buffTX[2]=0x01;	// reset singolo scheda
			Invia();
		}
		
//---------------------- Inizializazione flags lettura -----------------------
		public PressRightCommV1()
		{
			Protocol=0;
			Extension=0;
		}
		
		/// <summary>
		/// Finalizer closes the port and ignores any exception, since the channel may already be
		/// closed or never opened.
		/// </summary>
		~PressRightCommV1()
		{
			try {ClosePort();} catch {}
		}
		
		/// <summary>
		/// cmd01 must answer with exactly two payload bytes: extension then protocol. A protocol
		/// above 40 switches SendBytes to block sends. The method throws when Extension is below 62
		/// or Protocol is below 42, after both values have been stored.
		/// </summary>
		public void ReadProtocol()
		{
			buffTX[0]=1; 	//LenTX
			buffTX[1]=cmd01;
			Invia();
			if(buffRX[0]!=2) 
			{
				throw new Exception("Press-Right reading protocol wrong rensponse (cmd01)");
			}
			Extension=buffRX[1];
			Protocol=buffRX[2];
			if(Protocol>40) fastTX = true;
			if(Extension<62)
			{
				throw new Exception(string.Format("The Press-Right connected is no more supported, ask Lanvotro (comm mode: {0}.{1})", Protocol, Extension));
			}
			if(Protocol<42)
			{
				throw new Exception(string.Format("The Press-Right connected is no more supported, ask Lanvotro (comm mode: {0}.{1})", Protocol, Extension));
			}			
		}
		
		/// <summary>
		/// Zeroes all release fields first, so any field the reply is too short to carry ends at 0.
		/// Each optional field is read only when the payload length reaches its byte. For Extension
		/// below 73 the module releases are read again from cmd31, which then must be at least 8
		/// bytes. The display release then picks the character map: 20 or more includes Cyrillic.
		/// </summary>
		public void ReadRelease()
		{
			Release=0;
			VioRelease=0;
			DisplayRelease=0;
			DisplayProtocol=0;
			CylChipRelease=0;
			CylChipProtocol=0;
			BridgeRelease=0;
			BridgeProtocol=0;
            buffTX[0]=1; 	//LenTX
			buffTX[1]=cmd12;
			Invia();
			if(buffRX[0] < 2) 
			{
				throw new Exception("Press-Right reading release wrong rensponse (cmd12)");
			}
			// Bytes 1–2 hold a little-endian 16-bit release, so a payload of [0x85, 0x01] gives
			// 389.
			Release     = BitConverter.ToUInt16(buffRX, 1);
			if(buffRX[0] >= 3) VioRelease = buffRX[3];
			if(buffRX[0] >= 4) DisplayRelease = buffRX[4];
			if(buffRX[0] >= 6) DisplayProtocol = BitConverter.ToUInt16(buffRX, 5);
			if(buffRX[0] >= 7) BridgeRelease = buffRX[7];
			if(buffRX[0] >= 8) BridgeProtocol = buffRX[8];
			if(buffRX[0] >= 9) CylChipRelease = buffRX[9];
			if(buffRX[0] >= 10) CylChipProtocol = buffRX[10];
			if(Extension<73)
			{
	            buffTX[0]=1; 	//LenTX
				buffTX[1]=cmd31;
				Invia();
				if(buffRX[0] < 8) 
				{
					throw new Exception("Press-Right reading release wrong rensponse (cmd31)");
				}
				if(buffRX[0] >= 3) VioRelease = buffRX[3];
				if(buffRX[0] >= 4) DisplayRelease = buffRX[4];
				if(buffRX[0] >= 6) DisplayProtocol = BitConverter.ToUInt16(buffRX, 5);
				if(buffRX[0] >= 7) BridgeRelease = buffRX[7];
				if(buffRX[0] >= 8) BridgeProtocol = buffRX[8];
			}
			CreaMappaCaratteri(DisplayRelease>=20);
		}
		
		//----- estrazione uint a 3 bytes pensanto LittleEndian
		private static uint ToUInt24(byte[] buff, int start)
		{
			byte[] tmp=new byte[4];
			tmp[0] = buff[start];
			tmp[1] = buff[start+1];
			tmp[2] = buff[start+2];
			tmp[3] = 0;
			return BitConverter.ToUInt32(tmp, 0);
		}

		
			
		/// <summary>
		/// Both reads are required, in this order: ReadBaseConfig is independent of it, but callers
		/// expect the hardware sizes to be in place first.
		/// </summary>
		public void ReadMemoryOrganization_USA_INFO_HW_and_CONFIG()
		{			
			ReadInfoHardware();
			ReadBaseConfig();
		}
		
		/// <summary>
		/// Loads defaults first, then overrides them from the controller replies, so each property
		/// keeps its default when a reply is too short to carry that field. It needs Protocol and
		/// Extension from ReadProtocol, because they select which commands are sent and how long
		/// their replies must be.
		/// </summary>
		public void ReadInfoHardware()
		{
			DimNomeStrumento = 13;
			LenMaxCodicePezzo = 28;
			LenMaxLotto = 28;
			LenMaxOperatore = 28;
			MaxNumJobCode = 1;
			MaxNumInput = 10;
			MaxNumOutput = 8;
			DimDatiExtra=0;
			NVRamSize = 512768;
			DimJobCode = 13;
			DimCheckPoint=7;
			offsetCopiaCodicePezzo=44;
			FieldBusMemorySize = 0;
			MyBufferSize = 0;
			MaxNumPhases = 4;
			if(Extension>=75) DimJobName = 24; else DimJobName = DimJobCode;
			
			if(Protocol >= 42)
			{
				buffTX[0]=1; 	//LenTX
			    buffTX[1]=cmd30;
				Invia();
				// Extension 79 and above adds a two-byte current-job address, so the reply must be
				// exactly 11 bytes instead of 9.
				if(Extension>=79)
				{
					if(buffRX[0] != 11) 
					{
						throw new Exception("Press-Right reading hardware configuration wrong rensponse (cmd30)");
					}
					AddressLavori = BitConverter.ToUInt16(buffRX, 1);
					AddressUtenti = BitConverter.ToUInt16(buffRX, 3);
					AddressUtensili = BitConverter.ToUInt16(buffRX, 5);
					// The 24-bit limit read from bytes 7–9 is reduced by a fixed 15000 before it
					// is stored.
					AddressLimiteLavori = ToUInt24(buffRX, 7)-15000;
					AddressLavoroAttuale = BitConverter.ToUInt16(buffRX, 10);
					DimConfigurazione = AddressLavoroAttuale;
				}
				else
				{
					if(buffRX[0] != 9) 
					{
						throw new Exception("Press-Right reading hardware configuration wrong rensponse (cmd30)");
					}
					AddressLavori = BitConverter.ToUInt16(buffRX, 1);
					AddressUtenti = BitConverter.ToUInt16(buffRX, 3);
					AddressUtensili = BitConverter.ToUInt16(buffRX, 5);
					AddressLimiteLavori = ToUInt24(buffRX, 7)-15000;
					// Older firmware does not report the current-job address, so the job area
					// start is used for it.
					AddressLavoroAttuale = AddressLavori; //leggere dal metodo come fanno android e H1
					DimConfigurazione = AddressLavori;
				}
			}
			else
			{
				// Branch for protocols below 42: the job and user addresses are read from fixed
				// non-volatile locations 44 (two bytes) and 38 (three bytes).
				AddressLavori = ReadNonVolatileMemory2byte(44);
				AddressUtenti = ReadNonVolatileMemory3byte(38);
				DimConfigurazione = AddressLavori;
			}
			// leggo cmd31 maxutensili
			if(Extension>=73)
			{
				buffTX[0]=1; 	//LenTX
			    buffTX[1]=cmd31;
				Invia();
				if(buffRX[0] < 4) 
				{
					throw new Exception("Press-Right reading hardware configuration wrong rensponse (cmd31)");
				}
				MaxNumTools = buffRX[1];
				DimTestaLavoro = BitConverter.ToUInt16(buffRX, 3);
			}
			// leggo cmd39
            buffTX[0]=1; 	//LenTX
			buffTX[1]=cmd39;
			Invia();
			if(buffRX[0] < 6) 
			{
				throw new Exception("Press-Right reading hardware configuration wrong rensponse (cmd39)");
			}
			
			if(Extension<73)
			{
				DimTestaLavoro = buffRX[1];
			}
			
			// A zero byte leaves the default checkpoint size of 7, even on newer firmware.
			if(Extension>=76) if(buffRX[1]>0)
			{
				DimCheckPoint=buffRX[1];			
			}
			
			DimTestaFase = buffRX[2];
			MaxPuntiBordo = buffRX[3];
            MaxNumCheckPoint = buffRX[4];
			DimTestaCurva =  buffRX[5];
			// Byte 6 is a flag byte: bit 0x08 marks an electric press and bit 0x10 marks jobs kept
			// on SD.
			PressaElettrica =  (buffRX[6] & 0x08) != 0;
			LavoriSuSD =       (buffRX[6] & 0x10) != 0;
			if(buffRX[0] >= 7) DimDatiExtra=buffRX[7];	// confort_nc
			
			if(buffRX[0] >= 10) MaxNumInput = buffRX[9];	// temp
			if(buffRX[0] >= 10) MaxNumOutput = buffRX[10];	// temp
			
			// Bytes 12–14 form a 24-bit little-endian size through ToUInt24.
			if(buffRX[0] >= 14) NVRamSize = ToUInt24(buffRX,12); // temp
			if(buffRX[0] >= 15) DimJobCode = buffRX[15];
						
			if(buffRX[0] >= 16) offsetCopiaCodicePezzo = buffRX[16];
			
		    if(buffRX[0] >= 18) FieldBusMemorySize = BitConverter.ToUInt16(buffRX, 17);
		    
		    if(buffRX[0] >= 20) MyBufferSize = BitConverter.ToUInt16(buffRX, 19);
		    
		    if(buffRX[0] >= 21) MaxNumPhases = buffRX[21];
			

		    // leggo nome strumento e max job code via lan
			if(Extension>=68)
			{
				buffTX[0]=1; 	//LenTX
				buffTX[1]=cmd49;
				Invia();
				if(buffRX[0] < 1) 
				{
					throw new Exception("Press-Right reading hardware configuration wrong rensponse (cmd49)");
				}
				DimNomeStrumento = buffRX[1];
				if(buffRX[0] >= 2) MaxNumJobCode = buffRX[2];
			}
		}

		/// <summary>
		/// Throws first if the non-volatile signature is missing. It then reads cmd04, which must
		/// return at least 5 bytes: byte 3 is the channel count, byte 4 the acquisition period in
		/// units of 100, and byte 5 the cell count.
		/// </summary>
		public void ReadBaseConfig()
		{
 			//  LETTURA CONFIGURAZIONE
  			if(!IsMemoryConfigured())
 			{
 				throw new Exception("Press-Right memory corrupted");
 			}
 			//----- compilazione messaggio -------------
 			buffTX[0]=1; 	//LenTX
 			buffTX[1]=cmd04;
 			Invia();
 			if(buffRX[0] < 5) 
 			{
 				throw new Exception("Press-Right reading hardware configuration wrong rensponse (cmd04)");
 			}
 			NumeroMassimoCanaliOn = buffRX[3];
 			usecAcquisizione = buffRX[4] * 100;
 			NumeroMassimoCelle = buffRX[5];
 			//-------------------------------------------------
 			DimPunto = 2+3*NumeroMassimoCanaliOn;
 			if(NumeroMassimoCanaliOn==1) PuntiCheckSum = 51;
 			if(NumeroMassimoCanaliOn==2) PuntiCheckSum = 31;
 			if(NumeroMassimoCanaliOn==3) PuntiCheckSum = 23;
 			if(NumeroMassimoCanaliOn==4) PuntiCheckSum = 18;
 			if(NumeroMassimoCanaliOn==5) PuntiCheckSum = 15;
 			if(NumeroMassimoCanaliOn==6) PuntiCheckSum = 12;
 			// The channel check comes after DimPunto is set, so an out-of-range count still leaves
 			// DimPunto computed before the throw.
 			if(NumeroMassimoCanaliOn<1 || NumeroMassimoCanaliOn>6)
 			{
 				throw new Exception("Press-Right reading load cell inputs fail");
 			}
		}

		//---------------------------------------------------

		public bool IsMemoryConfigured()
		{
			byte[] buff = new byte[5];
			ReadNonVolatileMemory(7, buff, buff.Length);
			MemoryConfigurationCode = buff[4];
			if(buff[0]=='P' && buff[1]=='R' && buff[2]=='E' && buff[3]=='1') return true;
			return false;
		}
		
		/// <summary>
		/// Writes a one-user list. The layout is a count byte of 1, a two-byte password, the admin
		/// name as a length byte plus up to 10 characters, then a two-byte flag word of 0xFFFF. The
		/// list starts at fixed address 1087 on protocol 42 and above; otherwise it starts at the
		/// address stored in three bytes at location 38.
		/// </summary>
		public void InitUsersList(string AdminName, ushort Password)
		{
			if(Protocol>=42)
			{
				uint address = 1087;
				WriteNonVolatileMemory1byte(address++, 1);	// n. di utenti
				WriteNonVolatileMemoryUInt16(address, Password);
				address+=2;
				WriteNonVolatileMemoryString(address, AdminName, 10);
				// The name field always takes 11 bytes (length byte plus 10), however short the
				// name, so the flags land at a fixed offset.
				address+=10+1;
				WriteNonVolatileMemoryUInt16(address, 0xFFFF);	// stato flags
			}	
			else
			{	
				uint address = ReadNonVolatileMemory3byte(38);
				WriteNonVolatileMemory1byte(address++, 1);	// n. di utenti
				WriteNonVolatileMemoryUInt16(address, Password);
				address+=2;
				WriteNonVolatileMemoryString(address, AdminName, 10);
				address+=10+1;
				WriteNonVolatileMemoryUInt16(address, 0xFFFF);	// stato flags
			}
		}
		
		/// <summary>
		/// Repeats cmd41 with a 24-bit address until count bytes have arrived. Each reply supplies
		/// however many bytes the controller chooses, and the address moves forward by that amount.
		/// Bytes past count are dropped. An empty reply throws, so a read can't loop forever on
		/// zero-length answers.
		/// </summary>
		public void ReadNonVolatileMemory(uint address, byte[] buffer, int count)
		{
			int nbyte = 0;
			uint addx = address;
			while(nbyte < count)
			{
				byte[] tmp = BitConverter.GetBytes(addx);
				//----- compilazione messaggio -------------
				buffTX[0]=4; 	//LenTX
				buffTX[1]=cmd41;
				buffTX[2]=tmp[0];
				buffTX[3]=tmp[1];
				buffTX[4]=tmp[2];
				Invia();
				if(buffRX[0] == 0) 
				{
					throw new Exception("Press-Right reading PRam (CMD41) fail");
				}
				for(int t=0; t<buffRX[0]; t++)
				{
					if(nbyte + t >= count)
					{
						break;
					}
					buffer[nbyte+t] = buffRX[t+1];
				}
				// Both counters advance by the full reply length even when part of it was dropped,
				// which only happens on the last pass.
				nbyte+=buffRX[0];
				addx+=buffRX[0];
			}
		}
			
		public byte ReadNonVolatileMemory1byte(uint address)
		{
			byte[] buffer = new byte[1];
			ReadNonVolatileMemory(address, buffer, 1);
			return buffer[0];
		}
		
		public UInt16 ReadNonVolatileMemory2byte(uint address)
		{
			byte[] buffer = new byte[2];
			ReadNonVolatileMemory(address, buffer, 2);
			return BitConverter.ToUInt16(buffer, 0);
		}
		
		/// <summary>
		/// Reads three bytes into a four-byte buffer so BitConverter can return them as a 32-bit
		/// value with a zero top byte.
		/// </summary>
		public uint ReadNonVolatileMemory3byte(uint address)
		{
			byte[] buffer = new byte[4];
			ReadNonVolatileMemory(address, buffer, 3);
			buffer[3]=0;
			return BitConverter.ToUInt32(buffer, 0);
		}
		
		/// <summary>
		/// Writes ten bytes per cmd40 frame while at least ten remain, then writes any remainder
		/// one byte at a time with cmd14. For 23 bytes that is two block frames and three single
		/// writes.
		/// </summary>
		public void WriteNonVolatileMemory(uint address, byte[] buffer, int start, int count)
		{
			int nbyte=0;
			uint addx = address;
			while(count - nbyte >=10)
			{
				byte[] tmp = BitConverter.GetBytes(addx);

				//----- compilazione messaggio -------------
				buffTX[0]=14; 	//LenTX
				buffTX[1]=cmd40;
				buffTX[2]=tmp[0];
				buffTX[3]=tmp[1];
				buffTX[4]=tmp[2];
				for(int t=0; t<10; t++)
				{
					buffTX[t+5]=buffer[start+nbyte+t];
				}
				Invia();
				nbyte+=10;
				addx+=10;
			}
			while(nbyte<count)
			{
				WriteNonVolatileMemory1byte(addx++, buffer[start+nbyte]);
				nbyte++;
			}
		}

		/// <summary>
		/// Reply byte 1 is the string length. PartNumber keeps its previous value when the data
		/// received (that byte and the string) can't hold that length.
		/// </summary>
		public void ReadPartNumber()
		{
            buffTX[0] = 1; 	//LenTX
			buffTX[1] = cmd05;
			Invia();
			if(buffRX[1]<buffRX[0])
			{
				PartNumber = DecodeStringFromBuffer(buffRX, 1, LenMaxCodicePezzo);
			}
		}
		
		
		
	

		//--------------- Nascondo alcuni metodi
		private void WriteNonVolatileMemory1byte(uint address, byte value)
		{
			byte[] tmp = BitConverter.GetBytes(address);
			//----- compilazione messaggio -------------
			buffTX[0] = 5; //LenTX
			buffTX[1] = cmd14;
			buffTX[2] = tmp[0];
			buffTX[3] = tmp[1];
			buffTX[4] = tmp[2];
			buffTX[5] = value;
			Invia();
		}
		/// <summary>
		/// Writes the value low byte first, as two separate single-byte writes.
		/// </summary>
		private void WriteNonVolatileMemoryUInt16(uint address, ushort value)
		{
			byte[] tmp = BitConverter.GetBytes(value);
			WriteNonVolatileMemory1byte(address, tmp[0]);
			WriteNonVolatileMemory1byte(address+1, tmp[1]);
		}
		
		//----------------------------------
		//! Scrittura della stringa e del lenght in memoria non volatile
		/// \param address inidrizzo di memoria
		/// \param text testo da inviare
		/// \param lenmax lunghezza massima stringa
		private void WriteNonVolatileMemoryString(uint address, string text, byte lenmax)
		{
			byte[] buffer = new byte[lenmax+1]; // compreso il len
			byte[] str = Encoding.GetEncoding("Windows-1252").GetBytes(text);
			buffer[0] = (byte)str.Length;
			if(buffer[0]>lenmax) buffer[0]=lenmax;
			for(int t=0; t<buffer[0]; t++)
			{
				buffer[t+1] = str[t];
			}
			WriteNonVolatileMemory(address, buffer, 0, buffer[0]+1);		
		}
		

		
		/// <summary>
		/// Sends cmd11 with a 24-bit address and requires the one-byte reply 1; anything else
		/// throws.
		/// </summary>
		public void WriteCurveAddress(uint address)
		{
			byte[] tmp = BitConverter.GetBytes(address);
			//----- compilazione messaggio -------------
            buffTX[0]=4;
 			buffTX[1]=cmd11;
 			buffTX[2]=tmp[0];
		   	buffTX[3]=tmp[1];
 			buffTX[4]=tmp[2];
 			Invia();
 			if(buffRX[0] != 1 || buffRX[1] !=1)
 			{
 				throw new Exception("Press-Right start streaming fail, wrong answer from command 11");
 			}
		}
		
		/// <summary>
		/// Reads points without asking for the start position.
		/// </summary>
		public byte[] ReadPointsV0(uint startAddress, int startPoint, int numPoints, int phase, int repetition, out bool finalNumberOfPoints, out bool valida)
		{
			bool startPositionValid;
			ushort startPosition;
			return ReadPointsV0(startAddress, startPoint, numPoints, 
			                    false, phase, repetition,
			                    out finalNumberOfPoints, out startPositionValid, out startPosition, out valida);
		}
		
		public byte[] ReadPointsAndAskStartPositionV0(uint startAddress, int startPoint, int numPoints, int phase, int repetition, 
			                                          out bool finalNumberOfPoints, out bool startPositionValid, out ushort startPosition, out bool valida)
		{
			return ReadPointsV0(startAddress, startPoint, numPoints, true, phase, repetition,
			                    out finalNumberOfPoints, out startPositionValid, out startPosition, out valida);
		}
		
		/// <summary>
		/// Starts the stream for startPoint + numPoints points. It then reads the points the
		/// controller reports after startPoint, each DimPunto bytes, directly from the channel,
		/// followed by one checksum byte. The checksum is the byte sum of the points modulo 256,
		/// with 0 sent as 1; a mismatch throws.
		/// </summary>
		private byte[] ReadPointsV0(uint startAddress, int startPoint, int numPoints, bool askStartPosition, int phase, int repetition,
			                        out bool finalNumberOfPoints, out bool startPositionValid, out ushort startPosition, out bool valida)
		{
			byte[] buff=new byte[0];
			uint numberOfPoints=0;
            
			finalNumberOfPoints=false;
			startPositionValid=false;
			startPosition = 0;
			valida = false;
			valida=StartStreamV0(startAddress, startPoint+numPoints, phase, repetition, askStartPosition, out finalNumberOfPoints, 
			                     out numberOfPoints, out startPositionValid, out startPosition);
			byte csrx=0;
			// With 120 points reported, startPoint 100 and DimPunto 8, this reads 160 bytes.
			buff=new byte[(numberOfPoints-startPoint)*DimPunto];
			Comm1.ReadBytes(buff, buff.Length);
			csrx=Comm1.ReadByte();
			byte chs=0;
			foreach(byte b in buff) chs += b;
			if(chs==0) chs=1;
			if(csrx!=chs)
			{
				throw new Exception("Press-Right reading points check sum error");
			}
			return buff;
		}
		
		/// <summary>
		/// Frame byte 5 carries phase + 1 with bit 0x40 always set and bit 0x80 when the start
		/// position is wanted, so phase 0 with the request gives 0xC1. The reply must be three
		/// bytes, otherwise the method throws. When reply bit 0x02 is set, bytes 1–2 are the start
		/// position, and the command is sent again without the request to get the point count.
		/// Otherwise bytes 1–2 are the count and bit 0x01 marks it as final.
		/// </summary>
		private bool StartStreamV0(uint address, int puntiPerBlocco, int phase0, int ripet0, bool askStartPosition, 
		                           out bool finalNumberOfPoints, out uint numberOfPoints, out bool startPositionValid, out ushort startPosition)
		{
			bool valida=false;
			
			finalNumberOfPoints = false;
			numberOfPoints = 0;
			startPositionValid = false;
			startPosition = 0;
			
			byte[] tmpAddr = BitConverter.GetBytes(address);
			// Only the low two bytes of the block size are sent, so counts above 65535 are cut.
			byte[] tmpNum = BitConverter.GetBytes(puntiPerBlocco);
			//----------------------------------
			buffTX[0]=7; //LenTX
			buffTX[1]=cmd10;
			buffTX[2]=tmpAddr[0];
			buffTX[3]=tmpAddr[1];
			buffTX[4]=tmpAddr[2];
			buffTX[5]=(byte)(phase0+1);
            buffTX[5] |= 0x40;
            if(askStartPosition) buffTX[5] |= 0x80;
			buffTX[6]=tmpNum[0];
			buffTX[7]=tmpNum[1];
			Invia();
			if(buffRX[0]==3)
			{
				if((buffRX[3] & 2) != 0)	// start position
				{
					startPositionValid=true;
					startPosition = BitConverter.ToUInt16(buffRX, 1);
					bool spv;
					ushort sp;
					valida=StartStreamV0(address, puntiPerBlocco, phase0, ripet0, false, out finalNumberOfPoints, out numberOfPoints, out spv, out sp);
				}
				else
				{					
					numberOfPoints = BitConverter.ToUInt16(buffRX, 1);
					finalNumberOfPoints = (buffRX[3] & 1) == 1;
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
		/// Reads a raw block of the given size straight from the channel, with no framing or
		/// checksum check.
		/// </summary>
		public byte[] ReadAnswerBlock(int blockSize)
		{
			byte[] buffer = new byte[blockSize];
			Comm1.ReadBytes(buffer, blockSize);
			return buffer;
		}
		
		public void ResetFlagNewConfiguration()
		{
			//------------ reset flag nuova configurazione
           	buffTX[0]=1; //LenTX
			buffTX[1]=cmd07;
			Invia();
 			if(buffRX[0] != 1 || buffRX[1] !=1)
 			{
 				throw new Exception("Press-Right clear flag new cofiguration fail");
 			}

		}
	
		/// <summary>
		/// cmd08 carries two zero argument bytes; the reply must be the single byte 1.
		/// </summary>
		public void ResetFlagNewJob()
		{
           	buffTX[0]=3; //LenTX
			buffTX[1]=cmd08;
			buffTX[2]=0;
			buffTX[3]=0;
			Invia();
 			if(buffRX[0] != 1 || buffRX[1] !=1)
 			{
 				throw new Exception("Press-Right clear flag new job fail");
 			}
		}
		
	
		/// <summary>
		/// From extension 64, cmd48 with 0x80 sets the flag directly. Older firmware reads the byte
		/// at non-volatile address 104 and writes it back with only the bits in 0xB0 kept.
		/// </summary>
		public void SetFlagCurveSaved()   // forza upload curve ultima release
		{
			if(Extension>=64)
			{
	            buffTX[0]=2; //LenTX
				buffTX[1]=cmd48;
				buffTX[2]=0x80;
				Invia();
	 			if(buffRX[0] != 1 || buffRX[1] !=1)
	 			{
	 				throw new Exception("Press-Right set saved curve flag fail");
	 			}
			}
			else
			{
				byte tmp = ReadNonVolatileMemory1byte(16+88);
				tmp &= 0xB0;
				WriteNonVolatileMemory1byte(16+88, tmp);
			}
		}
		
		/// <summary>
		/// PreventJobChanges and AllowJobChanges send cmd20 with 1 and 0, and RequestJobAccess and
		/// CancelJobAccess send cmd06 with 1 and 0. Each requires the one-byte reply 1.
		/// </summary>
		public void PreventJobChanges()
		{
           	buffTX[0]=2; //LenTX
			buffTX[1]=cmd20;
			buffTX[2]=1;
			Invia();
 			if(buffRX[0] != 1 || buffRX[1] !=1)
 			{
 				throw new Exception("Press-Right prevent job access fail");
 			}
		}
		
		public void AllowJobChanges()
		{
           	buffTX[0]=2; //LenTX
			buffTX[1]=cmd20;
			buffTX[2]=0;
			Invia();
 			if(buffRX[0] != 1 || buffRX[1] !=1)
 			{
 				throw new Exception("Press-Right prevent job access fail");
 			}
		}
	
		public void RequestJobAccess()
		{
           	buffTX[0]=2; //LenTX
			buffTX[1]=cmd06;
			buffTX[2]=1;
			Invia();
 			if(buffRX[0] != 1 || buffRX[1] !=1)
 			{
 				throw new Exception("Press-Right request job access fail");
 			}
		}
		
		public void CancelJobAccess()
		{
           	buffTX[0]=2; //LenTX
			buffTX[1]=cmd06;
			buffTX[2]=0;
			Invia();
 			if(buffRX[0] != 1 || buffRX[1] !=1)
 			{
 				throw new Exception("Press-Right cancel job access fail");
 			}
		}

		/// <summary>
		/// cmd21 with 1 sets the flag and with 0 clears it; both expect the reply 1.
		/// </summary>
		public void SetFlagRemoteChanges()
		{
           	buffTX[0]=2; //LenTX
			buffTX[1]=cmd21;
			buffTX[2]=1;
			Invia();
 			if(buffRX[0] != 1 || buffRX[1] !=1)
 			{
 				throw new Exception("Press Right setting falg job different fail");
 			}
		}
		
		public void ClearFlagRemoteChanges()
		{
           	buffTX[0]=2; //LenTX
			buffTX[1]=cmd21;
			buffTX[2]=0;
			Invia();
 			if(buffRX[0] != 1 || buffRX[1] !=1)
 			{
 				throw new Exception("Press Right setting falg job different fail");
 			}
		}
		
		/// <summary>
		/// Reads a length-prefixed ASCII string at start, with the length capped at lenmax; any
		/// byte above 127 decodes as '?'.
		/// </summary>
		public string DecodeStringFromBuffer(byte[] buffer, int start, int lenmax)
		{
			int len = buffer[start];
			if(len>lenmax) len=lenmax;
			return Encoding.ASCII.GetString(buffer, start+1, len);
		}
		

		/// <summary>
		/// Sends a request to the cylinder chip through cmd43 with selector 0x11, followed by the
		/// tx and expected rx lengths. It then polls status (selector 0x00) up to 100 times: bit
		/// 0x04 throws, and bit 0x02 triggers a read (selector 0x02). lenrx bytes are copied from
		/// reply offset 3. If 100 polls pass without the ready bit, the method throws a timeout.
		/// </summary>
		public void CylChipCommand(byte[] buffertx, byte lentx, byte[] bufferrx, byte lenrx)
		{
			// The request payload (selector, two lengths, data) adds 4 to lentx, and lentx must
			// leave room in the 32-byte frame.
			buffTX[0] = (byte)(lentx + 4);
			buffTX[1] = cmd43;
			buffTX[2] = 0x11;
			buffTX[3] = lentx;
			buffTX[4] = lenrx;
			for(int t=0; t<lentx; t++)
			{
				buffTX[t+5] = buffertx[t];
			}
			Invia();
		
			if(buffRX[0] != 1 || buffRX[1] !=1)
			{
				throw new Exception("Press-Right reading CylChip fail");
			}
			Thread.Sleep(1);
			for(int t=0; t<100; t++)		// ad ogni comunicazione script possono passare 100ms per dare la possibilit&agrave; al display di rispondere in tempo
			{
				buffTX[0] = 2; //LenTX
				buffTX[1] = cmd43;
				buffTX[2] = 0x00;
				Invia();
				if(buffRX[0] != 1)
				{
					throw new Exception("Press-Right reading CylChip fail");
				}	
				if((buffRX[1] & 0x04) != 0)
				{
					throw new Exception("CylChip communication error");
				}
				
				if((buffRX[1] & 0x02) != 0)
				{
					buffTX[0] = 2; //LenTX
					buffTX[1] = cmd43;
					buffTX[2] = 0x02;
					Invia();
					if(buffRX[0] >= lenrx + 2)		
					{
						for(int k=0; k<lenrx; k++)
						{
							bufferrx[k] = buffRX[k+3];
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
		/// Writes the same one-user layout as InitUsersList, but always at the address read from
		/// location 38, whatever the protocol.
		/// </summary>
		public void EliminaUtenti(string AdminName, ushort Password)
		{
				uint address = ReadNonVolatileMemory3byte(38);
				WriteNonVolatileMemory1byte(address++, 1);	// n. di utenti
				WriteNonVolatileMemoryUInt16(address, Password);
				address+=2;
				WriteNonVolatileMemoryString(address, AdminName, 10);
				address+=10+1;
				WriteNonVolatileMemoryUInt16(address, 0xFFFF);	// stato flags
		}
		
		/// <summary>
		/// Selects a job with cmd42, then polls the current job number until it matches. It returns
		/// false after 5 seconds without a match. From extension 79 the job number is two bytes
		/// plus the select sub-code; older firmware gets only the low byte.
		/// </summary>
		public bool CambiaNumeroLavoroAttuale(int nJob)
		{
			byte[] val=BitConverter.GetBytes(nJob);
			if(Extension>=79)	// quella che uso io in android
			{
				buffTX[0]=4; //LenTX
				buffTX[1] = cmd42;
				buffTX[2]=val[0];
				buffTX[3]=val[1];
				buffTX[4]=cmd42_selectJobByNum;	// in stato 4 mi seleziona solo nel caso sia libero, se invece purghe mi dà errore
				Invia();
				if(buffRX[0] != 1)
				{
					throw new Exception("Press-Right selecting job fail");
				}
			}
			else
			{
				buffTX[0]=4; //LenTX
				buffTX[1] = cmd42;
				buffTX[2]=val[0];
				buffTX[3]=0;
				buffTX[4]=0;
				Invia();
				if(buffRX[0] != 1)
				{
					throw new Exception("Press-Right selecting job fail");
				}
			}
			Stopwatch timeout = new Stopwatch();
			timeout.Start();
			// Polls back to back with no delay; each pass is a full cmd09 round trip.
			while(true)
			{
				int w = LeggiNumeroLavoroAttuale();
				if(nJob==w)
				{
					break;
				}
				if(timeout.ElapsedMilliseconds>5000)
				{
					return false;
				}
			}
			return true;
		}
		
		public int LeggiNumeroLavoroAttuale()
		{
			int nj;
			byte b1, b2, b3, b4;
			ReadStatusRipZ(out b1, out b2, out nj, out b3, out b4);
			return nj;
		}
		
		
		/// <summary>
		/// cmd09 has two reply layouts. With 6 bytes the job number is 16 bits at bytes 3–4,
		/// followed by separate phase and repetition bytes. With 4 bytes byte 4 packs both: 0x32
		/// gives phase 2 and repetition 3. Any other length throws.
		/// </summary>
		public void ReadStatusRipZ(out byte flag1, out byte flag2, out int nJob, out byte nPhase, out byte nRipet)
		{
            buffTX[0]=1; //LenTX
			buffTX[1]=cmd09;
			Invia();
			if(buffRX[0]==6)	// cmd09 nuovo, ma su macchine vecchie non ritorna la nuova press pack fase
			{
				flag1  = buffRX[1];
				flag2  = buffRX[2];
				nJob   = BitConverter.ToUInt16(buffRX, 3);
				nPhase = buffRX[5];
				nRipet = buffRX[6];
			}
			else if(buffRX[0]==4)	// cmd09 vecchio
			{
				flag1 = buffRX[1];
				flag2 = buffRX[2];
				nJob  = buffRX[3];
				nPhase = (byte)(buffRX[4] & 0x0F);
				nRipet = (byte)((buffRX[4] & 0xF0) >> 4);
			}
			else
			{
				throw new Exception("Press-Right reading status wrong rensponse (cmd09)");
			}
		}
		
		/// <summary>
		/// Sends the local time as BCD with cmd28, in the order seconds, minutes, hours, day,
		/// weekday (0 = Sunday), month, two-digit year.
		/// </summary>
		public void SynchronizeTime()
		{
			DateTime dt = DateTime.Now;
			int anno = dt.Year % 100;
			int mese = dt.Month;
			int giorno = dt.Day;
			int giorno_setti= Convert.ToInt16(dt.DayOfWeek);
			int ore = dt.Hour;
			int minuti = dt.Minute;
			int secondi = dt.Second;
			// Each value is packed as two decimal digits in two nibbles: 47 → (4 << 4) + 7 = 0x47.
			int anno_bin  = ((anno/10)<<4) + anno%10;
			int mese_bin = ((mese/10)<<4) + mese%10;
			int giorno_bin = ((giorno/10)<<4) + giorno%10;
			int ore_bin = ((ore/10)<<4) + ore%10;
			int minuti_bin = ((minuti/10)<<4) + minuti%10;
			int secondi_bin = ((secondi/10)<<4) + secondi%10;
			//----- compilazione messaggio -------------
			buffTX[0]=8; //LenTX
			buffTX[1]=cmd28;
			buffTX[2]=(byte)secondi_bin;
			buffTX[3]=(byte)minuti_bin;
			buffTX[4]=(byte)ore_bin;
			buffTX[5]=(byte)giorno_bin;
			buffTX[6]=(byte)giorno_setti;
			buffTX[7]=(byte)mese_bin;
			buffTX[8]=(byte)anno_bin;
			Invia();
			if(buffRX[0] != 1 || buffRX[1] !=1)
			{
				throw new Exception("Press Right synchronize time fail");
			}
		}
				
		/// <summary>
		/// Forwards a command to the display controller through cmd43 with selector 0x09, plus 0x20
		/// in ultra-fast mode. When a reply is expected, it polls status and then reads with
		/// selector 0x02 up to 10 times. lenrx bytes are copied from reply offset 1 once bit 0x20
		/// of byte 17 is clear.
		/// </summary>
		public void DisplayControllerComm(byte[] buffertx, byte lentx, byte[] bufferrx, byte lenrx, bool UlraFast = false)
		{
			buffTX[0] = (byte)(lentx + 4);
			buffTX[1] = cmd43;
			buffTX[2] = 0x09;
			if(UlraFast) buffTX[2] += 0x20; // se comando speciale XFast, verrò letto in meno di 8ms invece di aspettare 30ms come default
			buffTX[3] = lentx;
			buffTX[4] = lenrx;
			for(int t=0; t<lentx; t++)
			{
				buffTX[t+5] = buffertx[t];
			}
			Invia();
			if(buffRX[0] != 1 || buffRX[1] !=1)
			{
				throw new Exception("Press Right reading Display Controller fail");
			}
			if(lenrx>0)
			{
				Thread.Sleep(1);
				for(int t=0; t<10; t++)		// ad ogni comunicazione script possono bastano 10ms per leggere su bridge 128, su protocolli >= 56,
				{
					buffTX[0]=2; //LenTX
					buffTX[1]=cmd43;
					buffTX[2]=0x00;
					Invia();
					if(buffRX[0]!=1)
					{
						throw new Exception("Press-Right reading Display Controller fail");
					}
					if(buffRX[1] != 0)		// comunicazione CPU-Bridge128 con display con errore di comunicazione. Aspetto la fase di recupero
					{
						buffRX[1] = 12;
					}
					buffTX[0]=2; //LenTX
					buffTX[1]=cmd43;
					buffTX[2]=0x02;
					Invia();
					// A read reply shorter than lenrx throws at once instead of retrying.
					if(buffRX[0]>=lenrx)
					{
						if((buffRX[17] & 0x20) == 0)
						{
							for(int k=0; k<lenrx; k++)
							{
								bufferrx[k] = buffRX[k+1];
							}
							return;
						}	// sennò aspetto necessario data update in corso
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
		/// Frame layout: buffTX[0] holds the count of bytes after it, here raised by one for the
		/// checksum. The checksum is the sum of bytes 0 to count − 1 modulo 256, with 0 sent as 1,
		/// and it is stored at index count. For cmd01, [1, 1] becomes [2, 1, 3]. The reply is read
		/// the same way, and on return buffRX[0] holds the payload length, without the checksum
		/// byte.
		/// </summary>
		private void Invia()
		{
			buffTX[0]++;
			int cs=0;
			for (int t=0;t<buffTX[0];t++)
			{
				cs= cs+buffTX[t] & 0xFF;
			}
			if (cs==0) cs=1;
			buffTX[buffTX[0]]=(byte)cs;
			
			SendBytes(buffTX[0]+1);
			
			buffRX[0] = Comm1.ReadByte();
			// The reply length must leave room in the 32-byte buffer; a longer length throws
			// before anything else is read.
			if(buffRX[0] >= buffRX.Length)
			{
				throw new Exception("Press-Right communication response too long");
			}
			byte[] buffer = new byte[buffRX[0]];
			Comm1.ReadBytes(buffer, buffRX[0]);
			// Only the payload is copied into buffRX; the last byte read is the checksum and stays
			// in the local buffer.
			for(int t=0; t<buffRX[0]-1; t++)
			{
				buffRX[t+1] = buffer[t];
			}
			cs=0;
			for(int t=0; t<buffRX[0]; t++)
			{
				cs= cs+buffRX[t] & 0xFF;
			}
			if (cs==0)cs=1;
			// The decrement makes buffRX[0] the payload count and also points at the checksum's
			// index in the local buffer.
			buffRX[0]--;
			if(buffer[buffRX[0]] != (byte)(cs & 0xFF))
			{
				Comm1.DiscardInBuffer();
				throw new Exception("Press-Right communication response check sum error");
			}
		}
		
		/// <summary>
		/// Shared frame buffers: buffTX is built by each command and sent by Invia; buffRX receives
		/// both the echo in SendBytes and the reply, in that order.
		/// </summary>
		byte[] buffTX = new byte[32];
		byte[] buffRX = new byte[32];
		byte[] buffPNT = new byte[0];
		
		/// <summary>
		/// Set by ReadProtocol when Protocol is above 40 and cleared by OpenPort.
		/// </summary>
		private bool fastTX = false;
		
		/// <summary>
		/// The controller echoes each byte sent. In fast mode the whole frame is written and then
		/// all echoes are read; otherwise each byte waits for its echo before the next is sent. A
		/// mismatched echo throws in either mode, and only fast mode also flushes the input.
		/// </summary>
		private void SendBytes(int count)
		{
			if(fastTX)
			{
				Comm1.WriteBytes(buffTX, count);
				Comm1.ReadBytes(buffRX, count);
				for(int t=0; t<count; t++)
				{
					if(buffTX[t] != buffRX[t])
					{
						Comm1.DiscardInBuffer();
						throw new Exception("Press-Right communication echo error");
					}
				}
			}
			else
			{
				for(int t=0; t<count; t++)
				{
					Comm1.WriteByte(buffTX[t]);
					buffRX[t] = Comm1.ReadByte();
					if(buffTX[t] != buffRX[t])
					{
						throw new Exception("Press-Right communication echo error");
					}
				}
			}
		}
		
		
		//-------------- funzioni diagnostica cpu
		
		public void WriteBytes(byte[] buffer, int count)
		{
			Comm1.WriteBytes(buffer, count);
		}
		
		public void ReadBytes(byte[] buffer, int count)
		{
			Comm1.ReadBytes(buffer, count);
		}
		
		/// <summary>
		/// Returns false instead of throwing when the read fails, for example on a timeout.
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
		
		/// <summary>
		/// Sends the raw byte 10 and returns the byte received, retrying up to 5 times while the
		/// exchange throws. It returns 0 when every attempt fails.
		/// </summary>
		public byte ReadBootloaderRelease()
		{
			byte result=1;
			byte rx;
			while(result<=5)
			{
				try
				{
					Comm1.WriteByte(10);
					Thread.Sleep(2);
					rx = Comm1.ReadByte();
				}
				catch
				{
					try { Comm1.DiscardInBuffer(); } catch {}
					result++;
					continue;
				}
				return rx;
			}
			return 0;
		}
		
		GenericComm Comm1 = new GenericComm();
		string ipAddress = "";
		int portaTcp = 1001;
		Socket socket = null;
		/// <summary>
		/// encodeMap turns characters into display bytes and decodeMap does the reverse; both are
		/// filled by CreaMappaCaratteri, so encoding before ReadRelease finds no entries.
		/// </summary>
		Dictionary<char, byte> encodeMap = new Dictionary<char, byte>();
		Dictionary<byte, char> decodeMap = new Dictionary<byte, char>();
		

		/// <summary>
		/// Maps space through character 255 to themselves. With Cyrillic, upper-case А–Я are mapped
		/// to 128–159 and lower-case а–я to 160–191. Because these are added later, they replace
		/// the decode entries for those bytes. Four further symbols are given codes below 128.
		/// </summary>
		public void CreaMappaCaratteri(bool conCirillico)
		{
			for(char t=' '; t<=255; t++) AddMapping(t,t);
			if(conCirillico)
			{
				for(char t=' '; t<='~'; t++) AddMapping(t,t);
				// 'Б' is one past 'А', so it maps to 129.
				for(char t='А'; t<='Я'; t++) AddMapping(t, t-'А'+128);
				for(char t='а'; t<='я'; t++) AddMapping(t, t-'а'+160);
				for(char t='À'; t<=255; t++) AddMapping(t, t);
				AddMapping('°', 91);// 176
				AddMapping('µ', 93);// 181
				AddMapping('Ё', 123);// 1036
				AddMapping('ё', 125);// 1105
			}
			else
			{
				for(char t=' '; t<=255; t++) AddMapping(t,t);
			}
		}
		
		/// <summary>
		/// Rejects codes outside 32–255. A later mapping to the same character or byte replaces the
		/// earlier one in the matching dictionary.
		/// </summary>
		private void AddMapping(char c, int b)
		{
			if(b < 32 || b > 255)
			{
				throw new ArgumentException(String.Format("Code {0} for the character {1} is not allowed.", b, c));
			}
			encodeMap[c] = (byte)b;
			decodeMap[(byte)b] = c;
		}
		
		public byte[] EncodeString(string str)
		{
			byte[] buffer = new byte[str.Length];
			for(int t=0; t<str.Length; t++)
			{
				buffer[t] = EncodeCharacter(str[t]);
			}
			return buffer;
		}
		
		/// <summary>
		/// Tab and newline pass through unchanged. Below release 389, '&lt;' and '&gt;' are sent as
		/// 91 and 93. Any other character must be in encodeMap, or the method throws.
		/// </summary>
		public byte EncodeCharacter(char c)
		{
			if(c=='\t') return (byte)c;
			if(c=='\n') return (byte)c;
			if(Release<389)	// old map incompatibile with new one
			{
				if(c=='<') return 91;  
				if(c=='>') return 93; 
			}
			byte result;
			if (encodeMap.TryGetValue(c, out result))
			{
				return result;
			}

			throw new ArgumentException(string.Format("Character {0} is not supported by the codec.", c));
		
		}
				
		/// <summary>
		/// Format number chosen from Protocol, Extension and the press type: 32 or 33 from
		/// extension 79, 30 or 31 below it on protocol 42 and above, and 28 or 29 on older
		/// protocols, with the higher value for an electric press.
		/// </summary>
		public byte FormatoNVRAM
		{
			get
			{
				if(Protocol >= 42)
				{
					if(Extension>=79)
					{
						if(PressaElettrica) return 33; else return 32;  // sostituisco data test con dataorasecondi in formato Unix (bytes in più tempo, ma 
					}                                                   // mantenimento inalterato sgroessa)
					else
					{
						if(PressaElettrica) return 31; else return 30;
					}
				}
				else
				{
					if(PressaElettrica) // lavoro speciali 950 kN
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
		/// Sends display command 0x23 and expects a 10-byte reply framed by 0xA5 and 0x5A. Any
		/// communication failure or wrong framing returns false with all four values left at 0.
		/// </summary>
		public bool ReadTouchCalibrationValue(out ushort xmin, out ushort xmax, out ushort ymin, out ushort ymax)
        {
        	byte[] txBuffer = new byte[10];
			byte[] rxBuffer = new byte[10];
			xmin=0;
			xmax=0;
			ymin=0;
			ymax=0;
			txBuffer[0] = 0x23;
			try
			{
				DisplayControllerComm(txBuffer, 1, rxBuffer, 10);
			}
			catch(Exception)
			{
				return false;
			}
			if(rxBuffer[0]==0xA5 && rxBuffer[9]==0x5A)
			{
				byte[] tmp = new byte[2];
				// The display sends each value high byte first, so the pair is swapped before
				// conversion: bytes 0x01, 0x2C give 300.
				tmp[0]=rxBuffer[2];
	       	   	tmp[1]=rxBuffer[1];
	       	   	xmin = BitConverter.ToUInt16(tmp, 0);
	       	   	tmp[0]=rxBuffer[4];
	       	   	tmp[1]=rxBuffer[3];
	       	   	xmax = BitConverter.ToUInt16(tmp, 0);
	       	   	tmp[0]=rxBuffer[6];
	       	   	tmp[1]=rxBuffer[5];
	       	   	ymin = BitConverter.ToUInt16(tmp, 0);
	       	   	tmp[0]=rxBuffer[8];
	       	   	tmp[1]=rxBuffer[7];
	       	   	ymax = BitConverter.ToUInt16(tmp, 0);
	       	   	return true;
			}
			else return false;
        }
	}
}
