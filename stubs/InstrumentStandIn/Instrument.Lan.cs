// A plain stand-in for the instrument (a device, not rebuilt): its LAN adapter on UDP 65535.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace InstrumentStandIn
{
    public partial class Instrument
    {
        public const int LanPort = 65535;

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
        /// The reply to one command of the LAN adapter, or null for none.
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
                return null;
            }
        }
    }
}
