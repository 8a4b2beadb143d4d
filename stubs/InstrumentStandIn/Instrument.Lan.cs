// A plain stand-in for the instrument (a device, not rebuilt): its LAN adapter on UDP 65535
// (discovery and network setup), as BeldeBex.LanInstrumentClient speaks it.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace InstrumentStandIn
{
    public partial class Instrument
    {
        public const int LanPort = 65535;

        // The LAN adapter's network setup (read with GIP/GNM/GGI, written with A<mac>//<ip> and S...).
        public string Ip = "192.0.2.1";
        public string Mask = "255.255.255.0";
        public string Gateway = "192.0.2.254";
        public int Delay = 20;

        // Set by W<mac> when the MAC is this adapter's, cleared by O.
        private bool lanSelected;

        private void StartLan()
        {
            UdpClient lan = OpenUdp(LanPort);
            Loop("lan", () =>
            {
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = lan.Receive(ref sender);
                string reply = AnswerLan(Encoding.ASCII.GetString(request));
                if (reply != null)
                {
                    byte[] data = Encoding.ASCII.GetBytes(reply);
                    lan.Send(data, data.Length, sender);
                }
            });
        }

        /// <summary>
        /// The reply to one command of the LAN adapter, or null for none. Only the adapter chosen
        /// by W&lt;mac&gt; answers the other commands; A&lt;mac&gt;//&lt;ip&gt; names its MAC itself.
        /// </summary>
        private string AnswerLan(string command)
        {
            lock (this)
            {
                switch (command)
                {
                    case "X": return "A" + Mac + "/0/0/0/" + Owner + "/" + DeviceCode;
                    case "Y": return "B" + Mac + "/0/" + LanFirmware + "/0/" + Owner + "/" + DeviceCode + "/" + LanBuild + "/" + LanHardware;
                }
                if (command.StartsWith("A" + Mac + "//"))
                {
                    Ip = command.Substring(Mac.Length + 3);
                    return "A";
                }
                if (command.StartsWith("W"))
                {
                    lanSelected = command.Substring(1) == Mac;
                    return lanSelected ? "A" : null;
                }
                if (!lanSelected) return null;
                if (command == "L") return "A";
                if (command == "O") { lanSelected = false; return "A"; }
                if (command == "GIP") return "A" + Ip;
                if (command == "GNM") return "A" + Mask;
                if (command == "GGI") return "A" + Gateway;
                if (command.StartsWith("SNM")) Mask = command.Substring(3);
                else if (command.StartsWith("SGI")) Gateway = command.Substring(3);
                else if (command.StartsWith("SON")) Owner = command.Substring(3);
                else if (command.StartsWith("SDN")) DeviceCode = command.Substring(3);
                else if (command.StartsWith("SDCA")) Delay = int.Parse(command.Substring(4));
                else return null;
                return "A";
            }
        }
    }
}
