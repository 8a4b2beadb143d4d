/*
 * Translates a RegisterShowMode type into the register type, size and value kind used by
 * FieldBusRegisterInfo. It also queues register writes so they can be sent later over a Modbus
 * connection. The three static mappings cover the same seven cases and fall back to the 16-bit
 * unsigned choice for any other type. The internal Write methods queue commands, and
 * WriteRegisters sends one per call in the order they were queued.
 */
using JalriNo;
using PressRight;
using PRSetup2;
using System;
using System.Collections;
using System.Collections.Generic;
using static System.Net.Mime.MediaTypeNames;

namespace PRsetup2
{
    public class ModbusTester
    {

        /// <summary>
        /// Any type without a case maps to UINT16. This matches the defaults of Size and ValType,
        /// so an unknown type is treated as a 16-bit unsigned register throughout.
        /// </summary>
        public static FieldBusRegisterInfo.xRegType baseType(RegisterShowMode tipo)
        {
            switch (tipo.Type)
            {
                case RegisterShowMode.type.UINT16:
                    return FieldBusRegisterInfo.xRegType.UINT16;

                case RegisterShowMode.type.INT16:
                    return FieldBusRegisterInfo.xRegType.INT16;

                case RegisterShowMode.type.UINT32:
                    return FieldBusRegisterInfo.xRegType.UINT32;

                case RegisterShowMode.type.INT32:
                    return FieldBusRegisterInfo.xRegType.INT32;


                case RegisterShowMode.type.STRING15L:
                    return FieldBusRegisterInfo.xRegType.STRING15L;

                case RegisterShowMode.type.STRING24L:
                    return FieldBusRegisterInfo.xRegType.STRING24L;

                case RegisterShowMode.type.STRING28L:
                    return FieldBusRegisterInfo.xRegType.STRING28L;
                default:
                    return FieldBusRegisterInfo.xRegType.UINT16;
            }
        }

        /// <summary>
        /// Gives 2 for the 16-bit kinds, 4 for the 32-bit kinds and the number in the name for the
        /// string kinds, so STRING24L gives 24; unknown types give 2.
        /// </summary>
        public static int Size(RegisterShowMode tipo)
        {
            switch (tipo.Type)
            {
                case RegisterShowMode.type.UINT16:
                    return 2;

                case RegisterShowMode.type.INT16:
                    return 2;

                case RegisterShowMode.type.UINT32:
                    return 4;

                case RegisterShowMode.type.INT32:
                    return 4;


                case RegisterShowMode.type.STRING15L:
                    return 15;

                case RegisterShowMode.type.STRING24L:
                    return 24;

                case RegisterShowMode.type.STRING28L:
                    return 28;
                default:
                    return 2;
            }
        }

        /// <summary>
        /// Signedness follows the numeric kind, and all three string kinds map to TEXT.
        /// </summary>
        public static FieldBusRegisterInfo.ValType ValType(RegisterShowMode tipo)
        {
            switch (tipo.Type)
            {

                case RegisterShowMode.type.UINT16:
                    return FieldBusRegisterInfo.ValType.UNSIGNED;

                case RegisterShowMode.type.INT16:
                    return FieldBusRegisterInfo.ValType.SIGNED;

                case RegisterShowMode.type.UINT32:
                    return FieldBusRegisterInfo.ValType.UNSIGNED;

                case RegisterShowMode.type.INT32:
                    return FieldBusRegisterInfo.ValType.SIGNED;


                case RegisterShowMode.type.STRING15L:
                    return FieldBusRegisterInfo.ValType.TEXT;

                case RegisterShowMode.type.STRING24L:
                    return FieldBusRegisterInfo.ValType.TEXT;

                case RegisterShowMode.type.STRING28L:
                    return FieldBusRegisterInfo.ValType.TEXT;
                default:
                    return FieldBusRegisterInfo.ValType.UNSIGNED;

            }
        }



        /// <summary>
        /// One queued write: comando chooses which of the value fields WriteRegisters reads, and
        /// the other fields are left at their defaults.
        /// </summary>
        internal class datiScrittura
        {
            public enum cmd {
                scriviUInt16,
                scriviInt16,
                scriviUInt32,
                scriviInt32,
                scriviStringa,
                scriviBuffer
            }

            public cmd comando;
            public ushort indirizzo;
            /// <summary>
            /// Also carries the maximum length for scriviStringa commands.
            /// </summary>
            public ushort vUInt16;
            public short vInt16;
            public UInt32 vUInt32;
            public ushort[] buffer;
            public string text;
        }
        /// <summary>
        /// Filled by the Write methods and drained by WriteRegisters in first-in, first-out order.
        /// </summary>
        Queue<datiScrittura> codaComandi = new Queue<datiScrittura>();

        internal void WriteUInt16(ushort address, ushort value)
        {
            datiScrittura comando = new datiScrittura()
            {
                comando = datiScrittura.cmd.scriviUInt16,
                indirizzo = address,
                vUInt16 = value
            };

            codaComandi.Enqueue(comando);
        }

        internal void WriteUInt32(ushort address, uint value)
        {
            datiScrittura comando = new datiScrittura()
            {
                comando = datiScrittura.cmd.scriviUInt32,
                indirizzo = address,
                vUInt32 = value
            };

            codaComandi.Enqueue(comando);
        }

        /// <summary>
        /// The length limit is stored in vUInt16, which WriteRegisters passes as the third argument
        /// of the connection's WriteString.
        /// </summary>
        internal void WriteString(ushort address, string text, ushort maxLenght)
        {
            datiScrittura comando = new datiScrittura()
            {
                comando = datiScrittura.cmd.scriviStringa,
                indirizzo = address,
                text = text,
                vUInt16 = maxLenght
            };

            codaComandi.Enqueue(comando);
        }

        /// <summary>
        /// Sends at most one queued command per call, so the caller must call it repeatedly to
        /// drain the queue. An empty queue makes it return without touching the connection.
        /// </summary>
        public void WriteRegisters(ModbusTcpPrimitive modbus)
        {
            if (codaComandi.Count > 0)
            {
                // The command leaves the queue before the write, so a write that throws is not
                // retried on the next call.
                datiScrittura comando = codaComandi.Dequeue();

                switch (comando.comando)
                {
                    case datiScrittura.cmd.scriviUInt16:
                        modbus.WriteUInt16(comando.indirizzo, comando.vUInt16);
                        break;
                    case datiScrittura.cmd.scriviInt16:
                        break;
                    case datiScrittura.cmd.scriviUInt32:
                        modbus.WriteUInt32(comando.indirizzo, comando.vUInt32);
                        break;
                    case datiScrittura.cmd.scriviInt32:
                        break;
                    case datiScrittura.cmd.scriviStringa:
                        modbus.WriteString(comando.indirizzo, comando.text, comando.vUInt16);
                        break;
                    case datiScrittura.cmd.scriviBuffer:
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
