// A plain stand-in for the instrument (a device, not rebuilt): its Modbus TCP server (as
// PRsetup2.ModbusTester / ModbusTcpTesterCore and JalriNo speak it) on TCP 502, unit 1,
// FC03/FC06/FC16, each reply in one write, over a register image that keeps what is written. Its
// own 32-bit values and texts follow the word and character order of option register 25. A command
// code written to register 24 changes the status bits of register 1 and enters the fieldbus command
// FIFO of the FSR memory (1392..1401).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace InstrumentStandIn
{
    public partial class Instrument
    {
        public const int ModbusPort = 502;

        /// <summary>
        /// Register 25: 0x80 a press controller, 0x20 set the low word first, 0x40 set the first
        /// character in the low byte.
        /// </summary>
        public int ModbusOptions = 0x80;

        public readonly ushort[] Registers = new ushort[65536];

        // Bits of the status register 1.
        private const int Ready = 1 << 0, Zero = 1 << 1, Rest = 1 << 2, Fault = 1 << 3, Running = 1 << 4, Working = 1 << 5,
            StartEnabled = 1 << 6, ResultOk = 1 << 9, ResultKo = 1 << 10, Busy = 1 << 11, Jog = 1 << 12, CmdError = 1 << 13, CmdDone = 1 << 14;

        /// <summary>
        /// The working cycle started by a start command; it ends one second later.
        /// </summary>
        private Timer cycle;

        private void StartModbus()
        {
            FillRegisters();
            var listener = new TcpListener(IPAddress.Any, ModbusPort);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Track(new Disposer(listener.Stop));
            Loop("modbus", () =>
            {
                TcpClient link = listener.AcceptTcpClient();
                link.NoDelay = true;
                Track(link);
                Loop("modbus-link", () => ServeModbus(link));
            });
        }

        /// <summary>
        /// The fieldbus map at NVRAM 132: 12 input then 12 output register addresses, 0 for a slot
        /// not used.
        /// </summary>
        private void FormatFieldBusMap()
        {
            ushort[] map = { 1, 2, 3, 6, 7, 40, 90, 97, 98, 99, 2015, 0, 24, 32, 33, 41, 1015, 1021, 0, 0, 0, 0, 0, 0 };
            for (int i = 0; i < map.Length; i++)
                BitConverter.GetBytes(map[i]).CopyTo(Nvram, 132 + 2 * i);
        }

        private void FillRegisters()
        {
            Registers[1] = Ready | Rest | StartEnabled;
            Registers[25] = (ushort)ModbusOptions;
            SetInt32(2, 1234);
            SetInt32(4, 500);
            SetInt32(6, 1520);
            SetInt32(8, 0);
            Registers[33] = 100;
            Registers[40] = 0x0005;
            new ushort[] { 1, 2, 3 }.CopyTo(Registers, 42);
            Registers[90] = 1;
            Registers[91] = 1;
            SetInt32(95, 1250);
            SetInt32(97, 1200);
            Registers[99] = 50;
            SetInt32(101, 10000);
            SetText(103, PartNumber, 28);
            // Decimals and units of force (N), position (mm) and probe (mm).
            new ushort[] { 0, 1, 2, 6, 3, 6 }.CopyTo(Registers, 207);
            SetText(213, DeviceName.Length > 15 ? DeviceName.Substring(0, 15) : DeviceName, 24);
            Registers[227] = 50;
            Registers[228] = 20000;
            SetText(1000, "JOB 1", 24);
            new ushort[] { 5000, 2000, 3000, 0, 500, 50, 100, 500, 4500, 20, 0, 100 }.CopyTo(Registers, 1014);
            SetText(1100, "PHASE 1", 24);
            Registers[2008] = 1520;
            Registers[2014] = 4980;
            Registers[2015] = 3120;
            Registers[2016] = 500;
        }

        private void SetInt32(int address, int value)
        {
            bool lowFirst = (ModbusOptions & 0x20) != 0;
            Registers[address] = (ushort)(lowFirst ? value : value >> 16);
            Registers[address + 1] = (ushort)(lowFirst ? value >> 16 : value);
        }

        private void SetText(int address, string text, int size)
        {
            byte[] b = new byte[size];
            Encoding.ASCII.GetBytes(text).CopyTo(b, 0);
            bool lowFirst = (ModbusOptions & 0x40) != 0;
            for (int i = 0; i < size / 2; i++)
                Registers[address + i] = (ushort)(lowFirst ? b[2 * i + 1] << 8 | b[2 * i] : b[2 * i] << 8 | b[2 * i + 1]);
        }

        /// <summary>
        /// Serves one client until it closes the connection.
        /// </summary>
        private void ServeModbus(TcpClient link)
        {
            try
            {
                NetworkStream stream = link.GetStream();
                var header = new byte[7];
                while (running && ReadFull(stream, header))
                {
                    var pdu = new byte[Math.Max((header[4] << 8 | header[5]) - 1, 0)];
                    if (!ReadFull(stream, pdu)) break;
                    byte[] answer;
                    lock (this) answer = ModbusAnswer(pdu);
                    // The same transaction id, protocol and unit, the new length.
                    var reply = new byte[7 + answer.Length];
                    Array.Copy(header, reply, 7);
                    reply[4] = (byte)((answer.Length + 1) >> 8);
                    reply[5] = (byte)(answer.Length + 1);
                    answer.CopyTo(reply, 7);
                    stream.Write(reply, 0, reply.Length);
                }
            }
            catch (IOException) { }
            finally { link.Close(); }
            throw new ObjectDisposedException("modbus-link");
        }

        private static bool ReadFull(NetworkStream stream, byte[] buffer)
        {
            for (int got = 0, n; got < buffer.Length; got += n)
                if ((n = stream.Read(buffer, got, buffer.Length - got)) == 0) return false;
            return true;
        }

        /// <summary>
        /// The reply PDU to one request PDU: function, address, count (or value), data.
        /// </summary>
        private byte[] ModbusAnswer(byte[] pdu)
        {
            if (pdu.Length < 5) return new byte[] { (byte)((pdu.Length > 0 ? pdu[0] : 0) | 0x80), 3 };
            byte function = pdu[0];
            int address = pdu[1] << 8 | pdu[2];
            int count = pdu[3] << 8 | pdu[4];
            switch (function)
            {
                case 0x03:
                    if (count < 1 || count > 125) return new byte[] { 0x83, 3 };
                    if (address + count > Registers.Length) return new byte[] { 0x83, 2 };
                    var data = new byte[2 + 2 * count];
                    data[0] = 0x03;
                    data[1] = (byte)(2 * count);
                    for (int i = 0; i < count; i++)
                    {
                        data[2 + 2 * i] = (byte)(Registers[address + i] >> 8);
                        data[3 + 2 * i] = (byte)Registers[address + i];
                    }
                    return data;
                case 0x06:
                    WriteRegister(address, (ushort)count);
                    return Slice(pdu, 0, 5);
                case 0x10:
                    if (count < 1 || count > 123 || pdu.Length < 6 + 2 * count) return new byte[] { 0x90, 3 };
                    if (address + count > Registers.Length) return new byte[] { 0x90, 2 };
                    for (int i = 0; i < count; i++)
                        WriteRegister(address + i, (ushort)(pdu[6 + 2 * i] << 8 | pdu[7 + 2 * i]));
                    return Slice(pdu, 0, 5);
            }
            return new byte[] { (byte)(function | 0x80), 1 };
        }

        private void WriteRegister(int address, ushort value)
        {
            Registers[address] = value;
            if (address == 24) Command(value);
        }

        /// <summary>
        /// Runs a fieldbus command code (PressRight.FieldBusCommands) at once; a start runs for one
        /// second.
        /// </summary>
        private void Command(ushort code)
        {
            // The FIFO: nine codes, the newest first, then a counter of the commands received.
            Array.Copy(Fsr, 1392, Fsr, 1393, 8);
            Fsr[1392] = (byte)code;
            Fsr[1401]++;

            int status = Registers[1] & ~(CmdDone | CmdError);
            int done = CmdDone;
            switch (code)
            {
                case 0: done = 0; break;
                case 1: status &= ~Fault; break;
                case 10:
                case 34:
                    if ((status & (Ready | StartEnabled)) != (Ready | StartEnabled)) { done = CmdError; break; }
                    status = (status | Busy | Running | Working) & ~(Rest | Zero | ResultOk | ResultKo);
                    done = 0;
                    cycle?.Dispose();
                    cycle = new Timer(_ => EndCycle(code == 10), null, 1000, Timeout.Infinite);
                    break;
                case 11: status = (status | Zero) & ~Rest; break;
                case 12: status = (status | Rest) & ~Zero; break;
                case 14: status &= ~Running; break;
                case 16: status |= StartEnabled; break;
                case 17: status &= ~StartEnabled; break;
                case 19:
                case 20:
                    cycle?.Dispose();
                    status &= ~(Busy | Working);
                    if (code == 20) status |= Rest;
                    break;
                case 24: status |= Jog; break;
                case 25: status &= ~Jog; break;
                case 32: status &= ~ResultKo; break;
                case 2: case 3: case 4: case 6: case 9: case 13: case 18: case 21: case 26: case 27:
                case 28: case 29: case 30: case 35: case 36: case 37:
                    break;
                default: done = CmdError; break;
            }
            Registers[1] = (ushort)(status | done);
        }

        private void EndCycle(bool toRest)
        {
            lock (this)
            {
                int status = Registers[1] & ~(Busy | Working);
                Registers[1] = (ushort)(status | ResultOk | CmdDone | (toRest ? Rest : 0));
            }
        }
    }
}
