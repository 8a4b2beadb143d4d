/*
 * Pairs a register address with its static description and derives display properties from it;
 * both are set once in the constructor.
 */
namespace PressRight
{
    public class FieldBusRegister
    {
        public ushort Address { get; private set; }

        public FieldBusRegisterInfo Info { get; private set; }
        
        public FieldBusRegister(ushort address, FieldBusRegisterInfo info)
        {
            Address = address;
            Info = info;
        }

        /// <summary>
        /// True for READONLY and READWRITE registers, false only for WRITEONLY.
        /// </summary>
        public bool Readable
        {
            get
            {
                return Info.AccessMode != FieldBusRegisterInfo.RegAccess.WRITEONLY;
            }
        }

        public FieldBusRegisterInfo.PreferedFormat DefaultShowMode
        {
            get
            {
                return FieldBusRegisterInfo.PreferedFormat.DECIMAL;
            }
        }
    }
}
