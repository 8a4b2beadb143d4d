// A plain stand-in for the instrument (a device, not rebuilt): the framed request/reply protocol of
// PressRight.PressRightBasic and PressRightLib.PressRightComm / PressRightCommV1, over UDP 1001
// (one reply datagram per request datagram) and over the loopback TCP port of the USB link. Every
// byte is echoed as it arrives; when a frame [L][cmd][params][CK] is complete and its checksum is
// right, the reply frame [R][data][CK] (and any trailing block, such as curve points) follows the
// echo.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace InstrumentStandIn
{
    public partial class Instrument
    {
        public const int FramedPort = 1001;

        /// <summary>
        /// A half-received frame older than this is dropped, so the link resynchronises.
        /// </summary>
        private const int FrameTimeoutMs = 300;

        /// <summary>
        /// One link's parser state: a UDP peer or a USB connection.
        /// </summary>
        private class Session
        {
            public readonly List<byte> Frame = new List<byte>();
            public readonly Stopwatch SinceLast = Stopwatch.StartNew();
        }

        private readonly Dictionary<string, Session> udpSessions = new Dictionary<string, Session>();

        private void StartFramed()
        {
            UdpClient udp = OpenUdp(FramedPort);
            Loop("udp1001", () =>
            {
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = udp.Receive(ref sender);
                Session session;
                lock (udpSessions)
                {
                    if (!udpSessions.TryGetValue(sender.ToString(), out session))
                        udpSessions[sender.ToString()] = session = new Session();
                }
                byte[] reply = Feed(session, request);
                if (reply.Length > 0) udp.Send(reply, reply.Length, sender);
            });

            var usb = new TcpListener(IPAddress.Loopback, UsbPort);
            usb.Start();
            Track(new Disposer(usb.Stop));
            Loop("usb", () =>
            {
                TcpClient link = usb.AcceptTcpClient();
                link.NoDelay = true;
                Track(link);
                Loop("usb-link", () => ServeUsb(link));
            });
        }

        /// <summary>
        /// Serves one USB connection until the host closes it.
        /// </summary>
        private void ServeUsb(TcpClient link)
        {
            var session = new Session();
            var buffer = new byte[4096];
            NetworkStream stream = link.GetStream();
            while (running)
            {
                int got = stream.Read(buffer, 0, buffer.Length);
                if (got == 0) break;
                byte[] data = new byte[got];
                Array.Copy(buffer, data, got);
                byte[] reply = Feed(session, data);
                if (reply.Length > 0) stream.Write(reply, 0, reply.Length);
            }
            link.Close();
            throw new ObjectDisposedException("usb-link");
        }

        /// <summary>
        /// Takes the bytes received on a link and gives back what the instrument sends: the echo
        /// and the replies of the frames completed.
        /// </summary>
        private byte[] Feed(Session session, byte[] data)
        {
            var output = new List<byte>();
            lock (this)
            {
                foreach (byte b in data)
                {
                    if (Boot8Mode) { output.AddRange(Boot8(session.Frame, b)); continue; }
                    if (session.Frame.Count > 0 && session.SinceLast.ElapsedMilliseconds > FrameTimeoutMs)
                        session.Frame.Clear();
                    session.SinceLast.Restart();

                    output.Add(b);
                    session.Frame.Add(b);
                    if (session.Frame.Count < session.Frame[0] + 1) continue;

                    byte[] frame = session.Frame.ToArray();
                    session.Frame.Clear();
                    // A lone 00 (the host's resync) is only echoed.
                    if (frame[0] == 0 || Checksum(frame, 0, frame.Length - 1) != frame[frame.Length - 1]) continue;

                    byte[] parameters = new byte[frame.Length - 3];
                    Array.Copy(frame, 2, parameters, 0, parameters.Length);
                    byte[] trailer = null;
                    byte[] reply = Dispatch(frame[1], parameters, ref trailer);
                    if (reply == null) continue;
                    output.AddRange(ReplyFrame(reply));
                    if (trailer != null) output.AddRange(trailer);
                }
            }
            return output.ToArray();
        }

        /// <summary>
        /// The protocol's checksum: the low byte of the sum, with 0 sent as 1.
        /// </summary>
        public static byte Checksum(byte[] data, int start, int count)
        {
            int sum = 0;
            for (int i = start; i < start + count; i++) sum += data[i];
            sum &= 0xFF;
            return (byte)(sum == 0 ? 1 : sum);
        }

        private static byte[] ReplyFrame(byte[] data)
        {
            byte[] frame = new byte[data.Length + 2];
            frame[0] = (byte)(data.Length + 1);
            Array.Copy(data, 0, frame, 1, data.Length);
            frame[frame.Length - 1] = Checksum(frame, 0, frame.Length - 1);
            return frame;
        }

        private sealed class Disposer : IDisposable
        {
            private readonly Action action;
            public Disposer(Action action) { this.action = action; }
            public void Dispose() { action(); }
        }
    }
}
