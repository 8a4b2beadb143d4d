/*
 * Gives the same byte-reading interface on a UdpClient connected to one peer, by polling rather
 * than by asynchronous receives. Connect must run before any other call. Received datagrams are
 * split into bytes held in the BufferTemp queue, and ReadByte, ReadBytes and DiscardInBuffer share
 * that queue and the timeout.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SocketUDP
{
    public class SocketUDPnocore
    {
        /// <summary>
        /// Connected, so Send needs no endpoint and Receive takes datagrams only from that peer.
        /// </summary>
        UdpClient _socket;
        private IPEndPoint EP;

        private Queue<byte> BufferTemp = new Queue<byte>();

        private int _ReadTimeout = 1000;
        public int ReadTimeout
        {
            get => _ReadTimeout;
            set => _ReadTimeout = value;
        }

        /// <summary>
        /// Backs IsOpen; set by Connect and cleared by Close.
        /// </summary>
        private bool _EthernetOpen = false;

        public void Connect(IPAddress IP, int Port)
        {
            EP = new IPEndPoint(IP, Port);
            _socket = new UdpClient();
            _socket.Connect(EP);
            _EthernetOpen = true;
        }

        public void Close()
        {
            _socket.Close();
            _EthernetOpen = false;
        }

        /// <summary>
        /// Spins on Available without sleeping. A queued byte is returned before the timer is
        /// checked, so it never times out while bytes are queued.
        /// </summary>
        public byte ReadByte()
        {
            Stopwatch sw = Stopwatch.StartNew();
            byte value;

            while (true)
            {
                if (BufferTemp.Count > 0)
                {
                    value = BufferTemp.Dequeue();
                    break;
                }
                if (sw.ElapsedMilliseconds > _ReadTimeout)
                {
                    throw new System.TimeoutException("ReadByte in SocketUDP Exception");
                }
                if (_socket.Available > 0)
                {
                    var rx = _socket.Receive(ref EP);
                    foreach (var r in rx)
                    {
                        BufferTemp.Enqueue(r);
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Copies a new datagram straight into Buffer and queues the rest. With Count 4, an empty
        /// queue and a 6-byte datagram, four bytes are filled and two wait for the next read.
        /// </summary>
        public void ReadBytes(byte[] Buffer, int Count)
        {
            Stopwatch sw = Stopwatch.StartNew();
            int i = 0;

            while (i < Count)
            {
                if (BufferTemp.Count > 0)
                {
                    Buffer[i] = BufferTemp.Dequeue();
                    i++;
                }
                if (sw.ElapsedMilliseconds > _ReadTimeout)
                {
                    throw new System.TimeoutException("ReadByte in SocketUDP Exception");
                }
                // A new datagram is taken only once the queued bytes are used up, so bytes keep
                // their order.
                if (BufferTemp.Count == 0 && _socket.Available > 0)
                {
                    var rx = _socket.Receive(ref EP);
                    foreach (var r in rx)
                    {
                        if (i < Count)
                        {
                            Buffer[i] = r;
                            i++;
                        }
                        else BufferTemp.Enqueue(r);
                    }
                }
            }
        }

        public void Send(byte[] Buffer, int Bytes)
        {
            _socket.Send(Buffer, Bytes);
        }

        /// <summary>
        /// Restarts the timer on every datagram, so it returns only after ReadTimeout ms with
        /// nothing arriving. Traffic every 500 ms against a 1000 ms timeout keeps it running.
        /// </summary>
        public void DiscardInBuffer()
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (true)
            {
                if (_socket.Available > 0)
                {
                    var rx = _socket.Receive(ref EP);
                    sw.Restart();
                }
                if (sw.ElapsedMilliseconds > _ReadTimeout) break;
            }
            BufferTemp.Clear();
        }

        public bool IsOpen => _EthernetOpen;
    }
}
