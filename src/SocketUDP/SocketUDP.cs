/*
 * Gives a serial-port-like byte interface over UDP. Connect stores one remote endpoint and creates
 * two channels. The raw Socket sends to that endpoint and feeds ReadByte and ReadBytes through
 * Receive. Receive waits up to ReadTimeout for each datagram and appends its bytes to the
 * BufferTemp queue, from which the reads take bytes one at a time. The UdpClient serves the
 * overloads that send to any endpoint and read whole datagrams without waiting.
 */
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Linq;

namespace SocketUDP
{
    public class SocketUdp
    {
        /// <summary>
        /// Carries the sends to the Connect endpoint and the timed reads; ReadByte and ReadBytes
        /// replace it after a timeout.
        /// </summary>
        Socket socket = null;
        /// <summary>
        /// Used only by the endpoint-taking Send and ReadBytes overloads.
        /// </summary>
        UdpClient noCoreSocket;

        IPEndPoint EndPoint;

        int _ReadTimeout = 1000;

        public int ReadTimeout
        {
            get => _ReadTimeout;
            set => _ReadTimeout = value;
        }

        byte[] ReciveBuffer = new byte[65536];

        /// <summary>
        /// Bytes of received datagrams not yet handed out, oldest first; they survive across reads
        /// until consumed or DiscardInBuffer.
        /// </summary>
        Queue<byte> BufferTemp = new Queue<byte>();

        /// <summary>
        /// Neither binds nor connects anything; it only records the endpoint and creates fresh
        /// sockets.
        /// </summary>
        public void Connect(IPAddress IP, int Port)
        {
            EndPoint = new IPEndPoint(IP, Port);
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.EnableBroadcast = true;
            noCoreSocket = new UdpClient();
            noCoreSocket.EnableBroadcast = true;
        }

        public void Send(byte[] buffer, int count)
        {
            ManualResetEvent WaitEvent = new ManualResetEvent(false);
            SocketAsyncEventArgs e = new SocketAsyncEventArgs();
            e.RemoteEndPoint = EndPoint;
            e.Completed += (s, args) => { WaitEvent.Set(); };
            e.SetBuffer(buffer, 0, count);
            // A send completed at once raises no Completed, so it signals the wait itself.
            if (!socket.SendToAsync(e)) WaitEvent.Set();
            // Waits at most 10 ms for the send to complete. The send may still be pending when
            // this returns, and then keeps its args and event.
            if (WaitEvent.WaitOne(10)) { e.Dispose(); WaitEvent.Dispose(); }
        }

        public void Send(byte[] buffer, int count, IPEndPoint EndPoint)
        {
            noCoreSocket.Send(buffer, count, EndPoint);
        }

        /// <summary>
        /// Each Receive may itself wait up to ReadTimeout, and the elapsed time is only checked
        /// afterwards. Without a socket it dequeues directly, which throws
        /// InvalidOperationException on an empty queue.
        /// </summary>
        public byte ReadByte()
        {
            Stopwatch sw = Stopwatch.StartNew();
            if (socket != null)
            {
                while (BufferTemp.Count == 0)
                {
                    Receive(ref EndPoint);

                    if (sw.ElapsedMilliseconds > _ReadTimeout)
                    {
                        // The socket is closed, which ends its pending receive, and replaced with a
                        // new one before the exception is thrown.
                        socket.Dispose();
                        socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { EnableBroadcast = true };
                        throw new System.TimeoutException("ReadByte timeout in SocketUDP Exception");
                    }
                }
            }
            return BufferTemp.Dequeue();
        }

        /// <summary>
        /// The timeout covers the whole call but is checked after each Receive. With a 1000 ms
        /// timeout, a datagram arriving at 900 ms followed by silence ends the call only near 1900
        /// ms.
        /// </summary>
        public void ReadBytes(byte[] Buffer, int Count)
        {
            Stopwatch sw = Stopwatch.StartNew();
            int i = 0;

            if (socket != null)
            {
                while (i < Count)
                {
                    if (BufferTemp.Count == 0) Receive(ref EndPoint);
                    if (BufferTemp.Count > 0) Buffer[i++] = BufferTemp.Dequeue();
                    if (sw.ElapsedMilliseconds > _ReadTimeout)
                    {
                        socket.Dispose();
                        socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { EnableBroadcast = true };
                        throw new System.TimeoutException("ReadByte in SocketUDP Exception");
                    }
                }
            }
        }

        /// <summary>
        /// Never waits. The buffer is replaced by one whole datagram or an empty array, and
        /// EndPoint receives the sender.
        /// </summary>
        public void ReadBytes(ref byte[] buffer, int Count, ref IPEndPoint EndPoint)
        {
            if (noCoreSocket.Available>0) buffer = noCoreSocket.Receive(ref EndPoint);
            else buffer = new byte[0];
        }


        /// <summary>
        /// Reads until any exception, normally a timeout, so it takes at least ReadTimeout after
        /// the last datagram and leaves a new socket in place.
        /// </summary>
        public void DiscardInBuffer()
        {
            while (true)
            {
                try { ReadByte(); }
                catch (Exception)
                {
                    break;
                }
            }
            BufferTemp.Clear();
        }

        public void Close()
        {
            if (socket != null)
            {
                socket.Dispose();

            }
            noCoreSocket?.Close();
            noCoreSocket = null;
            
        }

        public bool IsOpen => socket != null;

        /// <summary>
        /// Queues whatever bytes were transferred; a receive that did not finish within ReadTimeout
        /// adds nothing.
        /// </summary>
        void Receive(ref IPEndPoint EndPoint)
        {
            ManualResetEvent WaitEvent = new ManualResetEvent(false);
            SocketAsyncEventArgs AsyncArgs = new SocketAsyncEventArgs();
            AsyncArgs.RemoteEndPoint = EndPoint;
            // The buffer takes the largest UDP datagram whole.
            AsyncArgs.SetBuffer(ReciveBuffer, 0, ReciveBuffer.Length);
            AsyncArgs.Completed += (s, e) => { WaitEvent.Set(); };
            // A receive completed at once (a datagram was already queued) raises no Completed.
            if (!socket.ReceiveFromAsync(AsyncArgs)) WaitEvent.Set();

            bool completed = WaitEvent.WaitOne(_ReadTimeout);

            for (int i = 0; i < AsyncArgs.BytesTransferred; i++)
            {
                BufferTemp.Enqueue(AsyncArgs.Buffer.ElementAt(AsyncArgs.Offset + i));
            }
            // A receive still pending keeps its args and event until its socket is closed.
            if (completed) { AsyncArgs.Dispose(); WaitEvent.Dispose(); }
        }
    }
}
