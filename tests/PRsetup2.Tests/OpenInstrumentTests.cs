/*
 * Opens the instrument over IP and USB through several drivers and checks the raw UDP links
 * beneath them. SocketUDPnocore must deliver queued replies in order. SocketUdp must leave no
 * socket open after a timed-out read. PressRightCommV1 and V2 must report the port as open only
 * between opening and closing.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
                // Opens the link and reads the device name in one call; DeviceName and the
                // firmware release are both filled afterwards.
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
                // Connects to port 1001 at the instrument's IP.
                udp.Connect(IPAddress.Parse(StandIn.Ip), 1001);
                udp.Send(new byte[] { 2, 1, 3 }, 3);
                udp.Send(new byte[] { 2, 1, 3 }, 3);
                // The pause lets both replies arrive before any read, so they sit queued as two
                // datagrams.
                Thread.Sleep(300);
                byte first = udp.ReadByte();
                byte[] rest = new byte[13];
                // One byte plus 13 makes 14 bytes, two replies of 7 bytes each; the second half
                // must equal the first.
                udp.ReadBytes(rest, 13);
                udp.Close();
                byte[] replies = new[] { first }.Concat(rest).ToArray();
                // The first reply begins with the echoed 2, 1, 3.
                Assert.Equal(new byte[] { 2, 1, 3, 3 }, replies.Take(4));
                Assert.Equal(replies.Take(7), replies.Skip(7));
            }
        }

        /// <summary>
        /// SocketUdp towards the namespace's broadcast address (v0 is 192.0.2.1/24): a read that
        /// times out leaves no socket open behind it, and a broadcast still goes out after it.
        /// </summary>
        [Fact]
        public void SocketUdpAfterATimeoutLeavesNoSocketOpenAndStillBroadcasts()
        {
            // Binding to port 0 lets the system pick a free port for the peer, and that port is
            // then passed to Connect.
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                // Receive gives up after 2 seconds instead of hanging if no datagram comes.
                peer.Client.ReceiveTimeout = 2000;
                var udp = new SocketUdp { ReadTimeout = 300 };
                udp.Connect(IPAddress.Parse("192.0.2.255"), ((IPEndPoint)peer.Client.LocalEndPoint).Port);
                IPEndPoint host = null;
                udp.Send(new byte[] { 1 }, 1);
                Assert.Equal(1, peer.Receive(ref host)[0]);
                // Counts the process's open file descriptors through /proc, which exists only on
                // Linux.
                int open = Directory.GetFiles("/proc/self/fd").Length;
                Assert.Throws<TimeoutException>(() => udp.ReadByte());
                // The count must not grow, so the timed-out read left no socket open.
                Assert.True(Directory.GetFiles("/proc/self/fd").Length <= open);
                udp.Send(new byte[] { 2 }, 1);
                Assert.Equal(2, peer.Receive(ref host)[0]);
                udp.Close();
            }
        }

        [Theory]
        [InlineData("IP:" + StandIn.Ip)]
        [InlineData("USB:" + StandIn.Serial)]
        public void TheDriversSayThePortIsOpenUntilItIsClosed(string port)
        {
            using (StandIn.Start())
            {
                var v1 = new PressRightLib.PressRightCommV1();
                v1.OpenPort(port);
                Assert.True(v1.PortOpened);
                v1.ClosePort();
                Assert.False(v1.PortOpened);

                var v2 = new PressRightLib.PressRightCommV2();
                // V2 opens with OpenPort2, and both drivers close with ClosePort.
                v2.OpenPort2(port);
                Assert.True(v2.PortOpened);
                v2.ClosePort();
                Assert.False(v2.PortOpened);
            }
        }
    }
}
