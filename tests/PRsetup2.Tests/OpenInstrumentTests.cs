using System.Linq;
using System.Net;
using System.Threading;
using PressRight;
using SocketUDP;
using Xunit;

namespace PRsetup2.Tests
{
    public class OpenInstrumentTests
    {
        [Theory]
        [InlineData("IP:" + StandIn.Ip)]
        [InlineData("USB:" + StandIn.Serial)]
        public void OpensAndReadsTheName(string port)
        {
            using (var instrument = StandIn.Start(i => i.DeviceName = "PRESS 7"))
            {
                var tools = new PressRightTools();
                Assert.True(tools.ApriComunicazioneConNome(port));
                Assert.Equal("PRESS 7", tools.DeviceName);
                Assert.Equal(220, tools.FirmwareInfo.Release);
                Assert.True(tools.ChiudiComunicazione());
            }
        }

        /// <summary>
        /// The IP link's byte stream (SocketUDPnocore, behind GenericComm.Connect): two replies
        /// (echo + 01 reply) already queued as two datagrams come out in order.
        /// </summary>
        [Fact]
        public void TheUdpLinkReadsTwoQueuedRepliesInOrder()
        {
            using (StandIn.Start())
            {
                var udp = new SocketUDPnocore();
                udp.Connect(IPAddress.Parse(StandIn.Ip), 1001);
                udp.Send(new byte[] { 2, 1, 3 }, 3);
                udp.Send(new byte[] { 2, 1, 3 }, 3);
                Thread.Sleep(300);
                byte first = udp.ReadByte();
                byte[] rest = new byte[13];
                udp.ReadBytes(rest, 13);
                udp.Close();
                byte[] replies = new[] { first }.Concat(rest).ToArray();
                Assert.Equal(new byte[] { 2, 1, 3, 3 }, replies.Take(4));
                Assert.Equal(replies.Take(7), replies.Skip(7));
            }
        }
    }
}
