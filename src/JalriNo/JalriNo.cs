/*
 * Talks Modbus TCP to a device: ModbusTcpPrimitive frames read-holding-registers (0x03),
 * write-single-register (0x06) and write-multiple-registers (0x10) requests, sends each through
 * one exchange routine and checks the function code in the reply. The typed reads and writes for
 * 16-bit, 32-bit, byte-array and ASCII-string values are built on those three requests, with two
 * flags choosing word and byte order. PRModbusPrimitive adds a device layer on top: its Connect
 * reads those order flags and the decimal and unit settings from the device, then its methods read
 * and write fixed register addresses and scale the values. Connect must run before any read or
 * write, and a shared Mutex, if given, serializes each request-reply exchange.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Diagnostics;
using System.Runtime.Remoting.Messaging;

namespace JalriNo
{
    /// <summary>
    /// Keeps one TcpClient and a transaction counter; every request uses unit id 1, and each header
    /// field is taken from BitConverter's bytes in reverse order, which gives big-endian on a
    /// little-endian host.
    /// </summary>
    public class ModbusTcpPrimitive
    {

        private TcpClient client;
        public readonly string ip = null; // l'ip è fisso una volta istanziata la classe

        /// <summary>
        /// Transaction id placed in each header; it is incremented before every request and wraps
        /// from 65535 to 0 in the default unchecked context.
        /// </summary>
        private ushort idPacchetto;

        /// <summary>
        /// When true, 32-bit values take their low word from the second register instead of the
        /// first.
        /// </summary>
        private bool wordOrder = false;
        /// <summary>
        /// When true, each pair of string bytes is swapped, so a register's high byte comes first
        /// rather than its low byte.
        /// </summary>
        private bool charOrder = false;
        /// <summary>
        /// Held for the whole write-and-read in Comunicate, so instances given the same Mutex never
        /// interleave their exchanges; null means no locking.
        /// </summary>
        private readonly Mutex mutex;

        /// <summary>
        /// Only stores settings; no connection is opened until Connect.
        /// </summary>
        public ModbusTcpPrimitive(string ipAddress, Mutex mutex = null)
        {
            this.mutex = mutex;
            wordOrder = false;
            charOrder = false;
            idPacchetto = 0;
            ip = ipAddress;
            client = null;
        }

        public bool ReverseOrderOfWords
        {
            get { return wordOrder; }
            set { wordOrder = value; }

        }

        public bool ReverseOrderOfChars
        {
            get { return charOrder; }
            set { charOrder = value; }

        }

        /// <summary>
        /// TcpClient.Connected reflects the socket state as of the last I/O, so a dropped link can
        /// still read true until the next exchange fails.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (client == null)
                    return false;
                else
                    return client.Connected;
            }
        }

        public void Disconnect()
        {
            client?.Close();
        }

        /// <summary>
        /// Reconnects only when IsConnected is false: the old client is closed and a new one
        /// connects to port 502, the standard Modbus TCP port.
        /// </summary>
        public void Connect()
        {
            if (!IsConnected)
            {
                client?.Close();
                client = new TcpClient();
                client.Connect(ip, 502);
            }
        }

        public ushort ReadUInt16(ushort address)
        {
            return ReadRegistersArray(address, 1)[0];
        }

        public short ReadInt16(ushort address)
        {
            return (short)ReadUInt16(address);
        }

        public uint ReadUInt32(ushort address)
        {
            // Bytes 0-1 are the first register and 2-3 the second, each low byte first; with
            // registers 0x0001, 0x0002 the result is 0x00020001 (131073) normally, or 0x00010002
            // (65538) when ReverseOrderOfWords is set.
            byte[] v = ReadByteArray(address, 4);
            byte[] v2 = new byte[4];
            if (!wordOrder)
            {
                v2[0] = v[0];
                v2[1] = v[1];
                v2[2] = v[2];
                v2[3] = v[3];
            }
            else
            {
                v2[0] = v[2];
                v2[1] = v[3];
                v2[2] = v[0];
                v2[3] = v[1];
            }
            return BitConverter.ToUInt32(v2, 0);
        }

        public int ReadInt32(ushort address)
        {
            return (int)ReadUInt32(address);
        }

        public string ReadString(ushort address, int length)
        {
            // An odd length, such as a 15-character name, still takes whole registers; the
            // spare byte of the last one is dropped.
            byte[] v = ReadByteArray(address, (length + 1) & ~1);
            
            // Swaps each byte pair so the register's high byte becomes the first character.
            if (charOrder)
            {
                for(int i=0; i < length; i += 2)
                {
                    byte temp = v[i];
                    v[i] = v[i + 1];
                    v[i + 1] = temp;
                }                    
            }
            // The text ends at the first zero byte, which WriteString uses as padding; with no
            // zero, the first length bytes are taken.
            int index = Array.IndexOf<byte>(v, 0);
            if (index < 0)
                index = length;
            return Encoding.ASCII.GetString(v, 0, index);

        }

        /// <summary>
        /// Length must be even because whole registers are read; each register is unpacked low byte
        /// first, e.g. 0x4142 becomes 0x42, 0x41, the inverse of WriteByteArray so bytes
        /// round-trip.
        /// </summary>
        public byte[] ReadByteArray(ushort address, int length)
        {
            if ((length & 1) != 0)
            {
                throw new Exception("Modbus Wrong requested length of response");
            }

            ushort[] v = ReadRegistersArray(address, length/2);

            byte[] b = new byte[v.Length*2];
            for(int i=0; i < v.Length; i++)
            {
                byte[] bt = BitConverter.GetBytes(v[i]);
                b[i * 2] = bt[0];
                b[i * 2 + 1] = bt[1];
            }

            return b;

        }

        public ushort[] ReadRegistersArray(ushort address, int length)
        {
            idPacchetto++;
            byte functionCode = 0x03;
            byte[] addr = BitConverter.GetBytes(address);
            byte[] lengthByte = BitConverter.GetBytes((ushort)6);
            byte[] id = BitConverter.GetBytes(idPacchetto);
            byte[] len = BitConverter.GetBytes(length);

            // Header: transaction id, protocol 0, remaining length 6 (unit, function, address,
            // quantity), unit id 1, then the start address and register count, all big-endian.
            byte[] data = new byte[]{ id[1], id[0], 0, 0, lengthByte[1], lengthByte[0], 1, functionCode, addr[1], addr[0], len[1], len[0]};

            byte[] v;

            v= Comunicate(data);
                
            // The reply's function code is at byte 7; masking off the high bit first catches a
            // reply to some other function, then a set high bit marks an exception reply whose
            // code at byte 8 goes to ModbusException, which always throws.
            if ((v[7] & 0x7F) != functionCode)
            {
                throw new Exception("Modbus wrong response");
            }

            if ((v[7] & 0x80) != 0x00)
            {
                ModbusException(v[8]);
            }

            ushort[] n = new ushort[length];
            for(int i=0; i < length; i++)
            {
                // Register data starts at byte 9, after the byte count at byte 8; each register is
                // big-endian, e.g. bytes 0x12, 0x34 give 0x1234.
                byte[] t = new byte[] { v[9 + i * 2 +1] , v[9 + i * 2]};
                n[i] = BitConverter.ToUInt16(t,0);
            }

            return n;
        }

        /// <summary>
        /// Function 0x06 carries the value where a read carries the count, so the header length is
        /// again 6 and the reply is checked the same way.
        /// </summary>
        public void WriteUInt16 (ushort address, ushort value)
        {
            idPacchetto++;
            byte functionCode = 0x06;
            byte[] addr = BitConverter.GetBytes(address);
            byte[] lengthByte = BitConverter.GetBytes((ushort)6);
            byte[] id = BitConverter.GetBytes(idPacchetto);
            byte[] cont = BitConverter.GetBytes(value);
            byte[] data = new byte[] { id[1], id[0], 0, 0, lengthByte[1], lengthByte[0], 1, functionCode, addr[1], addr[0], cont[1], cont[0] };

                byte[] v;
                
                v = Comunicate(data);

                if ((v[7] & 0x7F) != functionCode)
                {
                    throw new Exception("Modbus wrong response");
                }

                if ((v[7] & 0x80) != 0x00)
                    ModbusException(v[8]);

        }

        /// <summary>
        /// Splits the value the way ReadUInt32 joins it, e.g. 0x00020001 goes out as 0x0001,
        /// 0x0002, or in reversed order when ReverseOrderOfWords is set.
        /// </summary>
        public void WriteUInt32 (ushort address, uint value)
        {
            byte[] v = BitConverter.GetBytes(value);
            ushort[] v2 = new ushort[2];
            if (!wordOrder)
            {
                v2[0] = BitConverter.ToUInt16(v, 0);
                v2[1] = BitConverter.ToUInt16(v, 2);
            }
            else
            {
                v2[0] = BitConverter.ToUInt16(v, 2);
                v2[1] = BitConverter.ToUInt16(v, 0);
            }

            WriteRegistersArray(address, v2);

        }

        /// <summary>
        /// Writes exactly maxLenght bytes: longer text is truncated and shorter text is
        /// zero-padded, so ReadString stops at the padding; characters outside ASCII become '?'
        /// through Encoding.ASCII.
        /// </summary>
        public void WriteString(ushort address, string value, int maxLenght)
        {
            byte[] b = new byte[maxLenght];
            byte[] b1 = Encoding.ASCII.GetBytes(value);
            for (int i = 0; i < b.Length; i++)
                if (i < b1.Length)
                    b[i] = b1[i];
                else
                    b[i] = 0;
             if (charOrder)
             {
                    for (int i = 0; i < b.Length; i += 2)
                    {
                        byte temp = b[i];
                        b[i] = b[i + 1];
                        b[i + 1] = temp;
                    }               
             }
            WriteByteArray(address, b, b.Length);
        }

        /// <summary>
        /// Only the first length bytes of buffer are used; each pair becomes one register with the
        /// first byte as its low byte, the inverse of ReadByteArray.
        /// </summary>
        public void WriteByteArray(ushort address, byte[] buffer, int length)
        {
            if ((length & 1) != 0)
            {
                throw new Exception("Modbus Wrong requested length of message");
            }
            ushort[] v = new ushort[length/2];
            for (int i=0; i<v.Length; i++)
            {
                v[i] = BitConverter.ToUInt16(buffer, i * 2);
            }
            WriteRegistersArray(address, v);
        }

        public void WriteRegistersArray(ushort address, ushort[] buffer)
        {

            idPacchetto++;
            byte functionCode = 0x10;
            byte[] addr = BitConverter.GetBytes(address);
            // Remaining length counts unit id, function, address, quantity and byte count (7
            // bytes) plus the data: 3 registers give 13, and the whole frame is 13 + 6 = 19 bytes.
            byte[] lengthByte = BitConverter.GetBytes(7 + buffer.Length * 2);
            byte[] id = BitConverter.GetBytes(idPacchetto);
            byte[] numeroRegistriByte = BitConverter.GetBytes(buffer.Length);
            byte numeroBytesInMessaggio = (byte)(buffer.Length * 2);
            byte[] messageData = new byte[13+numeroBytesInMessaggio];
                 
            messageData[0]=id[1];
            messageData[1]=id[0];
            messageData[2] = 0;
            messageData[3] = 0;
            messageData[4] = lengthByte[1];
            messageData[5] = lengthByte[0];
            messageData[6] = 1;
            messageData[7] = functionCode;
            messageData[8] = addr[1];
            messageData[9] = addr[0];
            messageData[10]= numeroRegistriByte[1];
            messageData[11]= numeroRegistriByte[0];
            messageData[12] = numeroBytesInMessaggio; // numero di bytes da scrivere

            // Register values follow the byte count, each high byte first.
            for (int i=0; i < buffer.Length; i++)
            {
                byte[] valoreByte = BitConverter.GetBytes(buffer[i]);
                messageData[i * 2 + 13] = valoreByte[1];
                messageData[i * 2 + 14] = valoreByte[0];
            }


            byte[] v;

            v = Comunicate(messageData);

            if ((v[7] & 0x7F) != functionCode)
            {
                throw new Exception("Modbus wrong response");
            }

            if ((v[7] & 0x80) != 0x00)
                ModbusException(v[8]);

        }



        /// <summary>
        /// Requires Connect first, as client is null until then. Returns the whole 1024-byte buffer
        /// rather than just the reply, and callers read fixed offsets from it. The mutex is
        /// released in finally even when the write, a read or the 10-second read timeout throws.
        /// </summary>
        private byte[] Comunicate(byte[] toSend)
        {
            byte[] reciveBuffer= new byte[1024];
            try
            {
                mutex?.WaitOne();

                NetworkStream stream = client.GetStream();
                stream.Write(toSend, 0, toSend.Length);
                stream.ReadTimeout = 10000;
                // A reply may come in several TCP segments: reading goes on until the 6-byte
                // header and the count of bytes after it, in header bytes 4-5, are all in.
                int rlen = 0;
                do
                {
                    int letti = stream.Read(reciveBuffer, rlen, reciveBuffer.Length - rlen);
                    if (letti == 0) throw new Exception("Modbus connection closed");
                    rlen += letti;
                }
                while (rlen < 6 || rlen < 6 + (reciveBuffer[4] << 8 | reciveBuffer[5]));
            }

            catch
            {
                throw;
            }
            finally
            {
                mutex?.ReleaseMutex();
            }

            return reciveBuffer;

        }

        /// <summary>
        /// Always throws: standard Modbus exception codes get named messages, and any other code,
        /// such as 0x09 or anything above 0x0B, gets a generic message with the number.
        /// </summary>
        private static void ModbusException (byte code)
        {
            switch (code)
            {
                case 0x01:
                    throw new Exception("Modbus Illegal Function");

                case 0x02:
                    throw new Exception("Modbus Illegal Data Address");

                case 0x03:
                    throw new Exception("Modbus Illegal Data Value");

                case 0x04:
                    throw new Exception("Modbus Slave Device Failure");

                case 0x05:
                    throw new Exception("Modbus Acknowledge");

                case 0x06:
                    throw new Exception("Modbus Slave Device Busy");

                case 0x07:
                    throw new Exception("Modbus Negative Acknowledge");

                case 0x08:
                    throw new Exception("Modbus Memory Parity Error");

                case 0x0A:
                    throw new Exception("Modbus Gateway Path Unavailable");

                case 0x0B:
                    throw new Exception("Modbus Gateway Target Device Failed to Respond");

                default:
                    throw new Exception("Modbus Error code: " + code.ToString());
            }
        }
    }

    /// <summary>
    /// Device layer using fixed register addresses; its Connect hides rather than overrides the
    /// base method, so it runs only when called through this type, and only it loads order flags,
    /// decimals and units.
    /// </summary>
    public class PRModbusPrimitive : ModbusTcpPrimitive
    {
        /// <summary>
        /// Decodes the status register bit by bit; e.g. 0x0211 sets bits 0, 4 and 9, giving Ready,
        /// Running and ResultOK.
        /// </summary>
        public class Status
        {
            public bool Ready { get; private set; }
            public bool Running { get; private set; }
            public bool Execute { get; private set; }
            public bool Working { get; private set; }
            public bool ResultOK { get; private set; }
            public bool ResultKO { get; private set; }
            public Status(ushort registro)
            {
                Ready = (registro & (1 << 0)) != 0;
                Running = (registro & (1 << 4)) != 0;
                Working = (registro & (1 << 5)) != 0;
                Execute = (registro & (1 << 15)) != 0;
                ResultOK = (registro & (1 << 9)) != 0;
                ResultKO = (registro & (1 << 10)) != 0;
            }
        }

        /// <summary>
        /// Unit codes are read in Connect and turned into text by umText; forzaUscite is this
        /// instance's copy of the forced-output mask, starting at 0 and never read back from the
        /// device.
        /// </summary>
        private ushort umEnc, umCella, umAna, forzaUscite;
        /// <summary>
        /// Last value from ReadStatus; it is null until ReadStatus is first called, so
        /// WorkingStatus and ExecuteStatus throw before that.
        /// </summary>
        private Status statusBits;

        public PRModbusPrimitive (string ipAddress, Mutex mutex = null) : base(ipAddress, mutex)
        {
        }

        /// <summary>
        /// Decimal counts reported by the device; these defaults hold only until Connect overwrites
        /// them.
        /// </summary>
        private ushort decPosition = 2;
        private ushort decForce = 0;
        private ushort decAnalog = 2;

        public int decimalsEncoder { get { return decPosition; } }
        public int decimalsForce { get { return decForce; } }
        public int decimalsAnalog { get { return decAnalog; } }
        public string umEncoder { get { return PRModbusPrimitive.umText(umEnc); } }
        public string umForce { get { return PRModbusPrimitive.umText(umCella); } }
        public string umAnalog { get { return PRModbusPrimitive.umText(umAna); } }


        /// <summary>
        /// Options register 25 sets the byte layout: bit 0x20 clear means reversed words and bit
        /// 0x40 clear means reversed chars. These flags are set before any 32-bit or string read
        /// can rely on them.
        /// </summary>
        new public void Connect()
        {
            base.Connect();
            ushort opt = ReadUInt16(25);
            if ((opt & 0x0020) == 0)
            {
                ReverseOrderOfWords = true;
            }
            else
            {
                ReverseOrderOfWords = false;
            }

            if ((opt & 0x0040) == 0)
            {
                ReverseOrderOfChars = true;
            }
            else
            {
                ReverseOrderOfChars = false;
            }

            // Decimals and unit codes for force, position and analog sit in consecutive registers
            // 207 to 212.
            decForce = ReadUInt16(207);
            umCella = ReadUInt16(208);
            decPosition = ReadUInt16(209);
            umEnc = ReadUInt16(210);
            decAnalog = ReadUInt16(211);
            umAna = ReadUInt16(212);
        }

        /// <summary>
        /// Commands are values written to register 24; each call replaces whatever command was
        /// there.
        /// </summary>
        public void ClearResult()
        {
            WriteUInt16(24, 16);
        }

        public void ResetRejected()
        {
            WriteUInt16(24, 32);
        }

        public void ClearCommands()
        {
            WriteUInt16(24, 0);
        }

        public void ReturnToZero()
        {
            WriteUInt16(24, 11);
        }

        public void StartPhase()
        {
            WriteUInt16(24, 10);
        }

        public void StopPhase()
        {
            WriteUInt16(24, 20);
        }

        public Status ReadStatus()
        {
            statusBits = new Status(ReadUInt16(0x0001));
            return statusBits;
        }

        public bool WorkingStatus { get { return statusBits.Working; } }
        public bool ExecuteStatus { get { return statusBits.Execute; } }

        /// <summary>
        /// Signed 32-bit value from registers 4 and 5 in thousandths, e.g. 1250 gives 1.25; a value
        /// above 1333 only writes a debug line and is still returned.
        /// </summary>
        public float ReadAnalog()
        {
            int analog = ReadInt32(4);
            if (analog > 1333)
            {
                System.Diagnostics.Debug.WriteLine("ERRORE " + analog.ToString());
            }
            return analog / 1000f;
        }

        /// <summary>
        /// Rounded to a whole number, e.g. 12.6 is written as 13.
        /// </summary>
        public void WriteStopForce(float value)
        {
            WriteUInt16(1015, (ushort)Math.Round(value));
        }

        /// <summary>
        /// Tenths: 12.5 is written as 125, which ReadReturnSpeed divides back to 12.5.
        /// </summary>
        public void WriteReturnSpeed(float value)
        {
            WriteUInt16(1021, (ushort)Math.Round(value*10f));
        }

        /// <summary>
        /// Unsigned hundredths: raw 1234 gives 12.34.
        /// </summary>
        public float ReadContactPosition()
        {
            return ReadUInt16(2015)/100f;
        }

        public float ReadReturnSpeed()
        {
            return ReadUInt16(1021) / 10f;
        }

        /// <summary>
        /// Signed 32-bit value from registers 2 and 3 in hundredths, with a fixed divisor of 100.
        /// </summary>
        public float ReadPosition()
        {
            return ReadInt32(2) / 100f;
        }

        /// <summary>
        /// Target position goes in hundredths (10.5 becomes 1050) to 0x20 and speed in tenths to
        /// 0x21 before command 0x15 is written to 0x18, which is register 24, so the target is in
        /// place when the command arrives.
        /// </summary>
        public void MoveAbsolute (float absolutePosition, float speed)
        {
            WriteUInt16(0x0020, (ushort)Math.Round(absolutePosition * 100f));
            WriteUInt16(0x0021, (ushort)Math.Round(speed*10.0f));
            WriteUInt16(0x0018, 0x0015);
        }

        /// <summary>
        /// Sets one bit in the mask and writes the whole mask to 0x29, e.g. bit 3 on an empty mask
        /// writes 0x0008; ClearOutputForced clears a bit the same way.
        /// </summary>
        public void WriteOutputForced (int bit)
        {
             forzaUscite |= (ushort)(1 << bit);
            WriteUInt16(0x0029, forzaUscite);
        }

        public void ClearOutputForced(int bit)
        {
            forzaUscite &= (ushort)~(1 << bit);
            WriteUInt16(0x0029, forzaUscite);
        }

        /// <summary>
        /// Maps the device's unit codes 1 to 33 to text; code 0 and any unknown code give an empty
        /// string.
        /// </summary>
        private static string umText(int um)
        {
            switch (um)
            {
                case 0:
                    return "";

                case 1:
                    return "N";

                case 2:
                    return "daN";

                case 3:
                    return "kN";

                case 4:
                    return "lb";

                case 5:
                    return "m";

                case 6:
                    return "mm";

                case 7:
                    return "µm";

                case 8:
                    return "in";

                case 9:
                    return "°C";

                case 10:
                    return "°F";

                case 11:
                    return "Bar";

                case 12:
                    return "sec";

                case 13:
                    return "W";

                case 14:
                    return "V";

                case 15:
                    return "mV";

                case 16:
                    return "A";

                case 17:
                    return "µA";

                case 18:
                    return "mA";

                case 19:
                    return "ohm";

                case 20:
                    return "oz";

                case 21:
                    return "kg";

                case 22:
                    return "t";

                case 23:
                    return "Yd";

                case 24:
                    return "ft";

                case 25:
                    return "l";

                case 26:
                    return "gal";

                case 27:
                    return "m/s";

                case 28:
                    return "ips";

                case 29:
                    return "Pa";

                case 30:
                    return "CV";

                case 31:
                    return "°";

                case 32:
                    return "rad";

                case 33:
                    return "%";

                default:
                    return "";
            }
        }
    }
}
