/*
 * Holds one fieldbus table entry: a name and type fixed at construction, and an address that stays
 * writable so callers can remap it.
 */
namespace PressRight
{
    public class VirtualVariable
    {
        public enum VarType
        {
            VarInput,
            VarOutput,
            VarInputFix,
            VarOutputFix
        }

        public string Name { get; private set; }
        public ushort Address { get; set; }
        public VarType Type { get; private set; }

        public VirtualVariable(string name, ushort address, VarType type)
        {
            Name = name;
            Address = address;
            Type = type;
        }
    }
}
