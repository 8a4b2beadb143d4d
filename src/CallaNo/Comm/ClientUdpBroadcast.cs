/*
 * Finds a usable IPv4 interface address, binds a broadcast-enabled UDP socket to it, and runs a
 * step-by-step discovery of devices on the local network. CollegaPrimaInterfacciaDiRete and
 * CollegaProssimaInterfacciaDiRete walk every interface and each of its unicast addresses with two
 * cursors kept in fields, so repeated calls resume where the last one stopped, and Connect
 * replaces the socket for the chosen address. GestioneScansione is driven by repeated calls once a
 * socket exists: each call either handles one pending reply, adding new devices to Devices through
 * AddNewDevice, or, while running is set, sends one probe. Send and ReadBytes need Connect to have
 * run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Diagnostics;


namespace CallaNo.Comm
{
   public class ClientUdpBroadcast
   {
      // questi sono i campi per inizializzare il socket

      private NetworkInterface[] elencoSchedeDiRete;

      /// <summary>
      /// Unicast addresses of the interface selected by schedaDiRete; reloaded only when
      /// portaSchedaDiRete is 0, that is when the walk moves to a new interface.
      /// </summary>
      private UnicastIPAddressInformationCollection elencoUnicastIp;

      /// <summary>
      /// Socket bound by Connect; null until the first Connect, and ReadBytes and Send use it
      /// directly.
      /// </summary>
      private UdpClient noCoreSocket;

      /// <summary>
      /// Number of entries of Devices already sent a direct probe by GestioneScansione; advanced by
      /// one per probe.
      /// </summary>
      private int Indirizzati;

      /// <summary>
      /// Count of broadcast X probes sent so far; GestioneScansione stops sending them at 4.
      /// </summary>
      private int Xinviate;

      /// <summary>
      /// Count of broadcast Y probes sent so far; GestioneScansione stops sending them at 4.
      /// </summary>
      private int Yinviate;


      /// <summary>
      /// Restarts the walk from the first interface by zeroing both cursors, then takes the first
      /// usable address.
      /// </summary>
      public bool CollegaPrimaInterfacciaDiRete()
      {
         schedaDiRete = 0;
         portaSchedaDiRete = 0;

         return CollegaProssimaInterfacciaDiRete();
      }


      /// <summary>
      /// Returns true after binding to the next usable address, leaving the cursors on it so the
      /// following call continues from the next one; returns false once all interfaces are used up.
      /// Example: with interfaces [eth, wifi] where only eth's second address is usable, the first
      /// call ends with schedaDiRete=1, portaSchedaDiRete=2; the next call finds
      /// portaSchedaDiRete=3 past the end, resets it to 0 and moves to wifi.
      /// </summary>
      public bool CollegaProssimaInterfacciaDiRete()
      {

         bool risposta = false;

         while (true) {
            try {

               // Zero means a fresh walk, so the interface list is re-read from the system.
               if (schedaDiRete == 0) {
                  // prima volta
                  elencoSchedeDiRete = NetworkInterface.GetAllNetworkInterfaces();
               }

               // incrementa se passo precedente completato
               if (portaSchedaDiRete == 0) schedaDiRete++;

               // escy se non ho piu' schede 
               if (elencoSchedeDiRete.Length < schedaDiRete) {
                  // Resetting here makes the next call start a new walk from the first interface.
                  schedaDiRete = 0;
                  break;
               }
               // Both cursors are 1-based, hence the -1.
               var schedaInUso = elencoSchedeDiRete[schedaDiRete - 1];


               // se nuova scheda leggo la sua lista 
               if (portaSchedaDiRete == 0) {
                  elencoUnicastIp = schedaInUso.GetIPProperties().UnicastAddresses;
                  Debug.Print("Scheda di rete " + schedaInUso.Name + " " + schedaInUso.Description);
               }


               // incrementa porta scheda
               portaSchedaDiRete++;

               // esco se non ho più porte
               if (elencoUnicastIp.Count() < portaSchedaDiRete) {
                  // Zero tells the next pass of the loop to advance to the next interface.
                  portaSchedaDiRete = 0;
                  continue;
               }

               var porta = elencoUnicastIp[portaSchedaDiRete - 1];


               // Can we use broadcasts?
               if (TestBroadcast(schedaInUso, porta)) {
                  // Create UdpClient object
                  Connect(porta);
                  // Breaking without resetting the cursors keeps the position for the next call.
                  risposta = true;
                  break;
               }
            } catch (Exception) {
               // A failure on one candidate only clears the result; the loop carries on from the
               // cursors' current position.
               risposta = false;
            }
         }  // worst case failed!!!

         return risposta;
      }

      public void Connect(UnicastIPAddressInformation uip)
      {
         // create socket endpoint
         IPEndPoint ipEp = new IPEndPoint(uip.Address, 0);

         // close the socket bound to the previous address
         noCoreSocket?.Close();

         // open socket
         noCoreSocket = new UdpClient(ipEp);

         // arm socket
         noCoreSocket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);

         // don't route packets
         noCoreSocket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);

      }

      /// <summary>
      /// Accepts the address only if the interface is up, reports multicast support, has IPv4
      /// properties, is not the loopback interface, and the address itself is IPv4; any failed
      /// check returns false.
      /// </summary>
      public static bool TestBroadcast(NetworkInterface Interface, UnicastIPAddressInformation UnicastIP)
      {

         if (Interface.OperationalStatus == OperationalStatus.Up) {
            if (Interface.SupportsMulticast) {
               if (Interface.GetIPProperties().GetIPv4Properties() != null) {
                  var index = Interface.GetIPProperties().GetIPv4Properties().Index;

                  // not loopback interface
                  if (NetworkInterface.LoopbackInterfaceIndex != index) {
                     // Can only broadcast from an IPv4 address    
                     if (UnicastIP.Address.AddressFamily == AddressFamily.InterNetwork) {
                        return true;
                     }
                  }
               }
            }
         }
         return false;
      }




      public int ReadTimeout
      {
         get { return _ReadTimeout; }
         set { _ReadTimeout = value; }
      }



      /// <summary>
      /// Polls without blocking: when data is waiting, buffer is replaced by one whole received
      /// datagram and endPoint by its sender; otherwise buffer becomes an empty array.
      /// </summary>
      public void ReadBytes(ref Byte[] buffer, int Count, ref IPEndPoint endPoint)
      {
         if (noCoreSocket.Available > 0)
            buffer = (noCoreSocket.Receive(ref endPoint));
         else
            buffer = new Byte[0];
      }

      public void Send(Byte[] buffer, int count, IPEndPoint endPoint)
      {
         noCoreSocket.Send(buffer, count, endPoint);
      }


      /// <summary>
      /// 1-based index of the current interface in elencoSchedeDiRete; 0 means no walk is in
      /// progress.
      /// </summary>
      private int schedaDiRete = 0;

      /// <summary>
      /// 1-based index of the current address in elencoUnicastIp; 0 means the current interface is
      /// finished or not yet started.
      /// </summary>
      private int portaSchedaDiRete = 0;
      private int _ReadTimeout = 10;

      /// <summary>
      /// Gates the sending half of GestioneScansione; replies are still read while it is false.
      /// </summary>
      bool running = false;


      /// <summary>
      /// Devices found during the scan, one per MAC address, in order of first reply.
      /// </summary>
      public List<DeviceInfo> Devices { get; private set; }





      public class DeviceInfo
      {
         /// Public Fields

         /// <summary>mac address</summary>
         public PhysicalAddress MAC;
         /// <summary>ip address</summary>
         public string IP;
         /// <summary>Device Owner</summary>
         public string Type;
         /// <summary>Device Owner</summary>
         public string Owner;
         /// <summary>subtype device</summary>
         public string Device;

         public int verFirm;

         public int numBuild;
         public int Hardware;


         public bool isTibbo;
         public bool XYdiretto;
         public bool Alive;

         public DeviceInfo(PhysicalAddress mac, string IP, bool TibboType, string Owner, string Device, int verFirm, int verBuild, int Hardware)
         {
            this.MAC = mac;
            this.IP = IP;
            this.isTibbo = TibboType;
            this.Owner = Owner;
            this.Device = Device;
            this.verFirm = verFirm;
            this.numBuild = verBuild;
            this.Hardware = Hardware;
            XYdiretto = false;

            Alive = true;
         }

         /// <summary>
         /// Hyphen-separated uppercase hex bytes, e.g. MAC bytes 0, 26, 255 give "00-1A-FF".
         /// </summary>
         public string MACstring
         {
            get { return BitConverter.ToString(MAC.GetAddressBytes()); }
         }


      }



      /// <summary>
      /// One step of the scan; returns true only when every listed device has been probed directly
      /// and four Y then four X broadcasts have gone out. A pending reply is handled instead of
      /// sending, so one call never both reads and sends.
      /// </summary>
      private bool GestioneScansione()
      {
         bool concluso = false;

         // Placeholder sender; Receive overwrites it with the address the reply came from.
         var mittente = new IPEndPoint(IPAddress.Any, 65535);

         byte[] buffer = new byte[0];

         try {
            // Read errors are swallowed and leave buffer empty, so the call falls through to the
            // sending branch.
            this.ReadBytes(ref buffer, 1, ref mittente);
         }
         catch (Exception) {
            // niente
         }

         if (buffer.Count() > 0) {
            Debug.Print("Ricevuta: " + Encoding.ASCII.GetString(buffer));

            // A non-numeric field raises FormatException and a value too large for its type, such
            // as "300" as a MAC byte, raises OverflowException; both drop the reply silently.
            try {
               // se il messagggio ricevuto e' di tipo scansione A
               if (buffer[0] == Convert.ToByte('A')) {
                  // decodifico i contenuti
                  var rx = Encoding.ASCII.GetString(buffer, 1, buffer.Length - 1);
                  // spacchetto in stringe usando / come demilitatore
                  var split = rx.Split('/');

                  // Fields after the tag: MAC as dot-separated decimal bytes in field 0, owner and
                  // device in fields 4 and 5. Example: "A1.2.3.4.5.6/p/q/r/own/dev" gives MAC
                  // 01-02-03-04-05-06, owner "own", device "dev", marked Tibbo.
                  if (split.Length > 5) {    // devo avere quattro stringhe definite 
                     var macparse = Array.ConvertAll(split[0].Split('.'), byte.Parse);

                     AddNewDevice(new PhysicalAddress(macparse), mittente.Address.ToString(), true, split[4], split[5], 0, 0, 0);
                  }
               }

               // se il messagggio ricevuto e' di tipo scansione B
               if (buffer[0] == Convert.ToByte('B')) {
                  // decodifico i contenuti
                  var rx = Encoding.ASCII.GetString(buffer, 1, buffer.Length - 1);
                  // spacchetto in stringe usando / come demilitatore
                  var split = rx.Split('/');

                  // Reply B carries firmware in field 2, build in field 6 and hardware in field 7;
                  // with eight or more fields all three are parsed, with six or seven only
                  // firmware is and the others are 0.
                  if (split.Length > 7) {    // devo avere quattro stringhe definite 
                     var macparse = Array.ConvertAll(split[0].Split('.'), byte.Parse);
                     AddNewDevice(new PhysicalAddress(macparse), mittente.Address.ToString(), false, split[4], split[5], Convert.ToInt16(split[2]), Convert.ToInt16(split[6]), Convert.ToInt16(split[7]));
                  }
                  else if (split.Length > 5) {    // devo avere quattro stringhe definite 
                     var macparse = Array.ConvertAll(split[0].Split('.'), byte.Parse);
                     AddNewDevice(new PhysicalAddress(macparse), mittente.Address.ToString(), false, split[4], split[5], Convert.ToInt16(split[2]), 0, 0);
                  }

               }
            }
            catch (FormatException) {
               // messaggio non valido, ignorato
            }
            catch (OverflowException) {
               // messaggio non valido, ignorato
            }


         }

         else if (running) {
            byte[] txBuffer = new byte[0];
            // Default target for the broadcast probes below: the limited broadcast address on port
            // 65535.
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Broadcast, 65535);
            // se ho ancora dei dispositivi cui inviare messaggi

            if (Devices.Count() > Indirizzati) {

               // invia comando dipendente da tipo dispositivo sulla base della sua lista di appartenenza
               if (Devices[Indirizzati].isTibbo) {
                  // Devices reported through reply A get probe X, others probe Y, sent directly to
                  // the device's own IP.
                  txBuffer = Encoding.ASCII.GetBytes("X");
               }
               else {
                  txBuffer = Encoding.ASCII.GetBytes("Y");

               }

               endPoint = new IPEndPoint(IPAddress.Parse(Devices[Indirizzati].IP), 65535);

               // vp alzato per prossimo device
               Indirizzati++;
            }

            else if (Yinviate < 4) {
               // altrimenti se non ho già inviato Y
               txBuffer = Encoding.ASCII.GetBytes("Y");
               // Broadcasts start only after every listed device has been addressed, one probe per
               // call; devices found meanwhile are probed directly first, since that check comes
               // first.
               Yinviate++;

            }


            else if (Xinviate < 4) {
               // altrimenti se non ho già inviato X
               txBuffer = Encoding.ASCII.GetBytes("X");
               Xinviate++;
            }
            else {
               // Nothing left to send, so the scan reports completion.
               concluso = true;
            }

            if (!concluso) {
               // se ho un buffer
               if (running) {
                  // Send errors are ignored; the counters have already advanced, so that probe is
                  // not retried.
                  try {
                     this.Send(txBuffer, txBuffer.Count(), endPoint);

                     Debug.Print("Inviato " + Encoding.ASCII.GetString(txBuffer));

                  }
                  catch (Exception) {

                  }
               }
            }

         }


         return concluso;
      }




      /// <summary>
      /// Skips the device if one with the same MAC is already listed; PhysicalAddress equality
      /// compares the bytes, so a repeated reply, even from a new IP, keeps the first entry
      /// unchanged.
      /// </summary>
      private void AddNewDevice(PhysicalAddress MAC, string IP, bool Tibbo, string Owner, string Device, int verFirm, int verBuild, int Hardware)
      {
         bool gia_esiste = false;

         try {
            foreach (var x in Devices) {
               if (object.Equals(x.MAC, MAC)) gia_esiste = true;
            }

         }
         catch (Exception) {
            throw;
         }


         if (!gia_esiste) {
            Devices.Add(new DeviceInfo(MAC, IP, Tibbo, Owner, Device, verFirm, verBuild, Hardware));
         }

      }






   }
}
