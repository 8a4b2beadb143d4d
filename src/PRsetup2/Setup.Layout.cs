namespace PRsetup2
{
    /// <summary>
    /// Layout of the resource image that PressRight.Tools builds in its 512 KiB buffer and of the
    /// configuration block it sends (Tools.cs reads these through using static).
    /// Every language area has the shape Tools.cs writes for L1, right after the configuration
    /// block: a byte 29, the text count (2 bytes, high first), records of 104 bytes from 3 bytes
    /// on, and its medium texts 3 + 2029 bytes after the start.
    /// </summary>
    public partial class Setup
    {
        // The checksum runs from Primary + 10 to Primary + 1535, the bytes before the units table
        // at 1536, and is stored just before them at Primary + 8; the header fields sit at fixed
        // addresses 11..28.
        public const uint Primary = 0;
        // In each language the records follow the marker and the count: the records at
        // ptr_Primary + PtrLowerLangN + 3 follow theirs at Primary + PtrLowerLangN.
        public const uint ptr_Primary = Primary;
        // L1 follows the configuration block (and its units table at 1536..1638), which the image
        // holds first and WriteConfigurazione reads back from the instrument over it.
        public const uint PtrLowerLang1 = SizeOfConfig;
        // L1's medium pointers point to its medium area, 3 + 2029 bytes after its start.
        public const uint MediumPtrStr = PtrLowerLang1 + 3 + 2029;
        // A medium text is cut to this many characters plus the end byte, as the instrument's name
        // field at NV 106 (length 20 + 1, Tools2.cs).
        public const int CharSize1 = 20;
        // Each language takes 2560 bytes (five times 512): the 2032 bytes of its marker, count and
        // records, then its medium area; so L2 starts 2560 bytes after L1.
        public const uint PtrLowerLang2 = PtrLowerLang1 + 2560;
        // The medium area of L2, 3 + 2029 bytes after its start, as L1's.
        public const uint PtrMediumLang2 = PtrLowerLang2 + 2032;
        // L3 follows L2 as L2 follows L1.
        public const uint PtrLowerLang3 = PtrLowerLang2 + 2560;
        // The medium area of L3, as L1's.
        public const uint PtrMediumLang3 = PtrLowerLang3 + 2032;
        // L4 follows L3.
        public const uint PtrLowerLang4 = PtrLowerLang3 + 2560;
        // The medium area of L4, as L1's.
        public const uint PtrMediumLang4 = PtrLowerLang4 + 2032;
        // The copy of the configuration (its length, then the block) follows the fourth language.
        public const uint ConfigPtr = PtrLowerLang4 + 2560;
        // The configuration block is NV 0..1791: 1024 + 768 bytes (Tools2.CreaPuntatori's
        // ConfigSize; PressRightUpdater formats NV 0..1791).
        public const uint SizeOfConfig = 1024 + 768;
        // NV 44 holds the size of the configuration data (Tools2.CreaPuntatori writes
        // InitData = ConfigSize there).
        public const uint PtrSizeStruct = 44;
        // The four client addresses, 4 bytes each, end where Tools.WriteConfigurazione writes the
        // slot byte (Primary + 0x246), in NV 512..767 that Tools2's configuration leaves free.
        public const uint PtrIpC1 = 0x246 - 16;
        // The second client address, after the first.
        public const uint PtrIpC2 = 0x246 - 12;
        // The third client address.
        public const uint PtrIpC3 = 0x246 - 8;
        // The fourth client address, just before the slot byte.
        public const uint PtrIpC4 = 0x246 - 4;
    }
}
