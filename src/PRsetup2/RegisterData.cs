/*
 * Holds one value read from or written to a fieldbus register and renders it as decimal,
 * hexadecimal, binary or text. Each setter checks the register's Size and ValueType before storing
 * into its own typed property. The readers instead switch on the register's ModbusType, so which
 * stored property gets printed depends on that field, not on which setter was called. A property
 * that was never set keeps its default, 0 or null.
 */
using System;
using PressRight;

namespace PRsetup2
{
   public class RegisterData
    {
        public ushort valueUInt16 { get; private set; }
        public uint valueUInt32 { get; private set; }
        public short valueInt16 { get; private set; }
        public int valueInt32 { get; private set; }
        public string valueText { get; private set; }
        public FieldBusRegister register { get; private set; }
        /// <summary>
        /// The register is kept for the object's lifetime, since every setter and reader looks up
        /// register.Info.
        /// </summary>
        public RegisterData(FieldBusRegister register)
        {
            this.register = register;
        }
        /// <summary>
        /// Accepts any unsigned register of at most 2 bytes. For example, Size 1 or 2 passes, while
        /// Size 4 throws and points the caller to the UInt32 overload.
        /// </summary>
        public void SetValue(ushort value)
        {
            // A 1-byte register, such as a tool ID, takes a whole 16-bit register.
            if (register.Info.Size > 2 || register.Info.ValueType != FieldBusRegisterInfo.ValType.UNSIGNED)
                throw new ArgumentException("Invalid value type for UInt16");
            valueUInt16 = value;
        }
        public void SetValue(short value)
        {
            // Unlike the unsigned 16-bit overload, this one requires exactly 2 bytes, so a 1-byte
            // signed register is rejected.
            if (register.Info.Size != 2 || register.Info.ValueType != FieldBusRegisterInfo.ValType.SIGNED)
                throw new ArgumentException("Invalid value type for Int16");
            valueInt16 = value;
        }
        public void SetValue(UInt32 value)
        {
            if (register.Info.Size != 4 || register.Info.ValueType != FieldBusRegisterInfo.ValType.UNSIGNED)
                throw new ArgumentException("Invalid value type for UInt32");
            valueUInt32 = value;
        }
        public void SetValue(Int32 value)
        {
            if (register.Info.Size != 4 || register.Info.ValueType != FieldBusRegisterInfo.ValType.SIGNED)
                throw new ArgumentException("Invalid value type for Int32");
            valueInt32 = value;
        }
        public void SetValue(string value)
        {
            // Only the value type is checked, so a text register of any Size is accepted.
            if (register.Info.ValueType != FieldBusRegisterInfo.ValType.TEXT)
                throw new ArgumentException("Invalid value type for String");
            valueText = value;
        }
        public string ValueDecimal()
        {
            // A ModbusType whose property was never set prints its default of 0. Any type outside
            // the four numeric cases, TEXT included, yields "<error>".
            switch (register.Info.ModbusType)
            {
                case FieldBusRegisterInfo.ModbusRegisterType.UINT16:
                    return valueUInt16.ToString();
                case FieldBusRegisterInfo.ModbusRegisterType.INT16:
                    return valueInt16.ToString();
                case FieldBusRegisterInfo.ModbusRegisterType.UINT32:
                    return valueUInt32.ToString();
                case FieldBusRegisterInfo.ModbusRegisterType.INT32:
                    return valueInt32.ToString();
                default:
                    return "<error>";
            }
        }
        public string ValueHexadecimal()
        {
            switch (register.Info.ModbusType)
            {
                case FieldBusRegisterInfo.ModbusRegisterType.UINT16:
                    return valueUInt16.ToString("X4");
                case FieldBusRegisterInfo.ModbusRegisterType.INT16:
                    // A negative short prints as its 16-bit two's complement, so -1 gives "FFFF".
                    return valueInt16.ToString("X4");
                case FieldBusRegisterInfo.ModbusRegisterType.UINT32:
                    return valueUInt32.ToString("X8");
                case FieldBusRegisterInfo.ModbusRegisterType.INT32:
                    // A negative int prints as its 32-bit two's complement, so -1 gives
                    // "FFFFFFFF".
                    return valueInt32.ToString("X8");
                case FieldBusRegisterInfo.ModbusRegisterType.TEXT:
                default:
                    return "<error>";

            }
        }
        public string ValueBinary()
        {
            switch (register.Info.ModbusType)
            {
                case FieldBusRegisterInfo.ModbusRegisterType.UINT16:
                    return Convert.ToString(valueUInt16, 2).PadLeft(16, '0');
                case FieldBusRegisterInfo.ModbusRegisterType.INT16:
                    // A negative short already comes out as its full 16-bit two's complement, so
                    // -2 gives "1111111111111110". The padding only lengthens non-negative values,
                    // so 5 gives "0000000000000101".
                    return Convert.ToString(valueInt16, 2).PadLeft(16, '0');
                case FieldBusRegisterInfo.ModbusRegisterType.UINT32:
                    return Convert.ToString(valueUInt32, 2).PadLeft(32, '0');
                case FieldBusRegisterInfo.ModbusRegisterType.INT32:
                    return Convert.ToString(valueInt32, 2).PadLeft(32, '0');
                case FieldBusRegisterInfo.ModbusRegisterType.TEXT:
                default:
                    return "<error>";
            }
        }
        public string ValueText()
        {
            // Only a TEXT register yields valueText, which is null if SetValue(string) was never
            // called. Every numeric type yields "<error>".
            switch (register.Info.ModbusType)
            {
                case FieldBusRegisterInfo.ModbusRegisterType.UINT16:
                    return "<error>";
                case FieldBusRegisterInfo.ModbusRegisterType.INT16:
                    return "<error>";
                case FieldBusRegisterInfo.ModbusRegisterType.UINT32:
                    return "<error>";
                case FieldBusRegisterInfo.ModbusRegisterType.INT32:
                    return "<error>";
                case FieldBusRegisterInfo.ModbusRegisterType.TEXT:
                    return valueText;
                default:
                    return "<error>";
            }
        }
    }
}
