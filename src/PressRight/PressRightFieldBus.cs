/*
 * Exposes the press's fieldbus address table as a list of named variables, built on the inherited
 * port and memory commands. ApriComunicazione and ChiudiComunicazione turn exceptions into false
 * results, and an open failure records a communication error in Error. ReadFieldBusVirtualTable
 * loads 24 16-bit addresses from non-volatile memory at 132 into VirtualTable.
 * SetFieldBusVirtualAddress edits entries, and WriteFieldBusVirtualTable stores them all back at
 * the same place, so a read must come before any edit or write. Both table methods need Extension
 * to be at least 67.
 */
namespace PressRight
{
    using System;
    using System.Text;
    using System.Threading;
    using System.Collections.Generic;
    using System.Linq;
    using PressRightLib;

    public class PressRightFieldBus : PressRightComm
    {
        public enum ErrorType
        {
            NoError = 0,
            Communication,
            PreviousFirmware,
            FirmDisplayOlder,
            FirmDisplayNewer,
            CharNonAllowed
        }

        public event Action StartProgress;
        public event Action<float> Progress;
        public event Action<bool> StopProgress;

        /// <summary>
        /// Null until ReadFieldBusVirtualTable runs; the public view is read-only as a list, but
        /// each VirtualVariable's Address stays settable.
        /// </summary>
        private List<VirtualVariable> VirtualTable;
        public IList<VirtualVariable> VirtualFieldBusTable
        {
            get { return VirtualTable.AsReadOnly(); }
        }

        /// <summary>
        /// Set on failures and not cleared by later successful calls.
        /// </summary>
        public ErrorType Error { get; private set; }

        private Mutex mutex = null;

        public PressRightFieldBus()
        {

        }

        public bool ApriComunicazione(string Port, Mutex mutex = null)
        {
            this.mutex = mutex;
            try
            {
                OpenPort(Port);
                ReadProtocol();
            }
            catch (Exception)
            {
                Error = ErrorType.Communication;
                return false;
            }
            return true;
        }

        public bool ChiudiComunicazione()
        {
            try
            {
                ClosePort();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public bool ReadFieldBusVirtualTable()
        {
            VirtualTable = new List<VirtualVariable>();

            if (Extension >= 67)
            {
                // Twelve inputs, then twelve outputs, two bytes each, 48 bytes in all. Index 0 of
                // each half is the fixed status or control word and the rest are numbered from 1;
                // e.g. table index 13 becomes VAR1_OUT.
                int numInput = 12;
                int numOutput = 12;
                byte[] Buffer = new byte[numInput * 2 + numOutput * 2];
                ReadNonVolatileMemory(132, Buffer, Buffer.Count(), 0);
                for (int i = 0; i < Buffer.Count() / 2; i++)
                {
                    if (i < numInput)
                    {
                        switch (i)
                        {
                            case 0:
                                VirtualTable.Add(new VirtualVariable("STATUS_INPLC", BitConverter.ToUInt16(Buffer, (i * 2)), VirtualVariable.VarType.VarInputFix));
                                break;
                            default:
                                VirtualTable.Add(new VirtualVariable(String.Format("VAR{0}_IN", i), BitConverter.ToUInt16(Buffer, (i * 2)), VirtualVariable.VarType.VarInput));
                                break;
                        }
                    }
                    else
                    {
                        switch (i - numInput)
                        {
                            case 0:
                                VirtualTable.Add(new VirtualVariable("CONTROL_OUTPLC", BitConverter.ToUInt16(Buffer, (i * 2)), VirtualVariable.VarType.VarOutputFix));
                                break;
                            default:
                                VirtualTable.Add(new VirtualVariable(String.Format("VAR{0}_OUT", i - numInput), BitConverter.ToUInt16(Buffer, (i * 2)), VirtualVariable.VarType.VarOutput));
                                break;
                        }
                    }
                }

                return true;
            }
            else
            {
                Error = ErrorType.PreviousFirmware;
                return false;
            }
        }

        public bool WriteFieldBusVirtualTable()
        {
            if (Extension >= 67)
            {
                // Entries are written back in list order with BitConverter's byte order, matching
                // the ToUInt16 reads, so unchanged addresses round-trip.
                byte[] Buffer = new byte[VirtualTable.Count() * 2];
                for (int i = 0; i < VirtualTable.Count(); i++)
                {
                    byte[] Addr = BitConverter.GetBytes(VirtualTable[i].Address);
                    Buffer[i * 2] = Addr[0];
                    Buffer[i * 2 + 1] = Addr[1];
                }

                WriteNonVolatileMemory(132, Buffer, 0, Buffer.Count());

                return true;
            }
            else
            {
                Error = ErrorType.PreviousFirmware;
                return false;
            }
        }

        /// <summary>
        /// An index outside the table throws ArgumentOutOfRangeException; otherwise only the
        /// in-memory table changes until WriteFieldBusVirtualTable runs.
        /// </summary>
        public bool SetFieldBusVirtualAddress(int TableIndex, UInt16 Address)
        {
            VirtualTable[TableIndex].Address = Address;
            return true;
        }

    }
}
