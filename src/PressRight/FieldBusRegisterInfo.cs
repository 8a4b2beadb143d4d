/*
 * Describes one fieldbus register independently of the device configuration: name, description,
 * byte size, value kind, access mode and applicability, all fixed at construction. ModbusType
 * combines the value kind and size into a Modbus register type. The static helpers turn strings,
 * integers or boxed values into the enums and turn the enums back into English labels, falling
 * back to a default or to "<error>" when the input does not match.
 */
using System;

namespace PressRight
{
    /// <summary>
    /// Costruisce le informazioni per un registro di ethernet.
    /// Queste informazioni non variano con la configurazione dello strumento.
    /// </summary>
    public class FieldBusRegisterInfo
    {
        public string Name { get; private set;  }

        public string Description { get; private set; }

        /// <summary>
        /// Restituisce il numero di byte del registro
        /// </summary>
        public int Size { get; private set; }

        public enum xRegType
        {
            UINT16,
            INT16,
            UINT32,
            INT32,
            STRING15L,
            STRING24L,
            STRING28L,
        };

        public enum ModbusRegisterType
        {
            UINT16,
            INT16,
            UINT32,
            INT32,
            TEXT,
        };

        public enum ValType
        {
            SIGNED,
            UNSIGNED,
            TEXT
        }

        public ValType ValueType { get; private set; }

        public enum RegAccess
        {
            READONLY,
            WRITEONLY,
            READWRITE,
        }

        public RegAccess AccessMode { get; private set; }


        public enum FieldbusType
        {
            NORMAL,
            ONLY_FOR_HMS,
            NOT_FOR_HMS,
        }

        public FieldbusType MoreInfo { get; private set; }

        public enum DeviceType
        {
            ALL,
            OP,
            PE
        }

        public DeviceType PressType { get; private set; }

        public enum PreferedFormat
        {
            DECIMAL,
            HEX,
            BINARY,
        }

        public FieldBusRegisterInfo(
            string name,
            string description,
            int numberOfByte,
            ValType type,
            RegAccess access,
            FieldbusType fbType,
            DeviceType pressType = DeviceType.ALL,
            PreferedFormat valFormat = PreferedFormat.DECIMAL)
        {
            Name = name;
            Description = description;
            Size = numberOfByte;
            ValueType = type;
            AccessMode = access;
            MoreInfo = fbType;
            PressType = pressType;
        }

        public override string ToString()
        {
            return Description;
        }

        /// <summary>
        /// Size is compared against 3, so 1 or 2 bytes give a 16-bit type and anything larger gives
        /// a 32-bit type. For example, SIGNED with Size 4 gives INT32, UNSIGNED with Size 2 gives
        /// UINT16, and TEXT gives TEXT whatever the size. The final UINT16 return is reached only
        /// for a ValueType outside the three named members, which a cast from an integer can
        /// produce.
        /// </summary>
        public ModbusRegisterType ModbusType
        {
            get
            {
                switch(ValueType)
                {
                    case ValType.SIGNED: 
                        if (Size < 3)
                            return ModbusRegisterType.INT16;
                        else
                            return ModbusRegisterType.INT32;

                    case ValType.UNSIGNED: 
                        if (Size < 3)
                            return ModbusRegisterType.UINT16;
                        else
                            return ModbusRegisterType.UINT32;

                    case ValType.TEXT: return ModbusRegisterType.TEXT;
                }
                return ModbusRegisterType.UINT16;
            }
        }

        /// <summary>
        /// Enum.TryParse matches member names case-sensitively and also accepts a numeric string,
        /// so "1" yields WRITEONLY. Any other text, including null, falls back to READONLY.
        /// </summary>
        public static RegAccess GetAccessMode(string type)
        {
            RegAccess value;
            if (Enum.TryParse(type, out value))
            {
                return value;
            }
            return RegAccess.READONLY;
        }

        /// <summary>
        /// Follows the same rules as GetAccessMode, but an unrecognised string gives UNSIGNED.
        /// </summary>
        public static ValType GetValueType(string type)
        {
            ValType value;
            if (Enum.TryParse(type, out value))
            {
                return value;
            }
            return ValType.UNSIGNED;
        }

        /// <summary>
        /// The integer is cast without range checking, so values other than 0, 1 and 2 come back as
        /// "&lt;error&gt;" from the overload below.
        /// </summary>
        public static string AccessName(int access)
        {
            return AccessName((RegAccess)access);
        }

        public static string AccessName(RegAccess access)
        {
            switch (access)
            {
                case RegAccess.READONLY: return "Read only";
                case RegAccess.WRITEONLY: return "Write only";
                case RegAccess.READWRITE: return "Read/write";
            }
            return "<error>";
        }

        /// <summary>
        /// Unboxing succeeds for a boxed RegAccess or a boxed int. Null, or any other boxed type,
        /// throws inside the try and yields READONLY.
        /// </summary>
        public static RegAccess ParseAccess(object type)
        {
            try
            {
                return (RegAccess)type;
            }
            catch     (Exception)
            {
                return RegAccess.READONLY;
            }
        }

        /// <summary>
        /// The cast keeps any integer as it is. For example, 5 becomes a RegAccess with no named
        /// member, which AccessName reports as "&lt;error&gt;".
        /// </summary>
        public static RegAccess ParseAccess(int type)
        {
            try
            {
                return (RegAccess)type;
            }
            catch (Exception)
            {
                return RegAccess.READONLY;
            }
        }

        /// <summary>
        /// Like ParseAccess(int): the integer becomes a ValType without range checking, and
        /// ValueTypeName shows unnamed values as "&lt;error&gt;".
        /// </summary>
        public static ValType ParseValType(int type)
        {
            try
            {
                return (ValType)type;
            }
            catch (Exception)
            {
                return ValType.UNSIGNED;
            }
        }

        public static string ValueTypeName(int type)
        {
            return ValueTypeName((ValType)type);
        }

        public static string ValueTypeName(ValType type)
        {
            switch (type)
            {
                case ValType.SIGNED: return "Signed";
                case ValType.UNSIGNED: return "Unsigned";
                case ValType.TEXT: return "Text";
            }
            return "<error>";
        }
    }
}
