/*
 * Builds a table of fieldbus register descriptions keyed by ushort address, then cuts filtered
 * views out of it. CreaLista records the forHms choice, empties FullList and, depending on the
 * extension number, feeds a fixed list of FieldBusRegisterInfo entries through AddRegister, which
 * decides entry by entry whether it belongs in the table for that mode. FilteredList then walks
 * FullList and copies into a new dictionary only the entries that fit a TypeValue, judged by
 * MoreInfo, Size and AccessMode. The forHms field and FullList are the shared state, so
 * FilteredList returns nothing until CreaLista has run, and each CreaLista call replaces the
 * previous contents.
 */
using System;
using System.Collections.Generic;

namespace PressRight
{
    /// <summary>
    /// Holds one register table at a time and rebuilds it in place. CreaLista clears and refills
    /// the same FullList dictionary instead of replacing it, so a caller holding a reference to
    /// FullList sees the new contents after every rebuild.
    /// </summary>
    public class FieldBusRegisterList
    {
        /// <summary>
        /// Mode stored by each CreaLista call and read by AddRegister while the table is being
        /// filled. FilteredList does not read it; it filters by the TypeValue passed to it, so a
        /// view can be taken from a table built in either mode.
        /// </summary>
        private bool forHms;

        /// <summary>
        /// Rebuilds FullList for the given mode and extension. An extension of 0, or of 79 and
        /// above, yields every entry; 66 to 78 yields all but Inputs and Outputs at 40 and 41; any
        /// other value, such as 65 or a negative number, leaves FullList empty after the Clear. For
        /// example extension 70 passes the outer test because 70 &gt;= 66 but fails the inner one
        /// because 70 &lt; 79, so addresses 40 and 41 stay absent.
        /// </summary>
        public void CreaLista(bool forHms, int protocol, int extension)
        {
            // Must be stored before the first AddRegister call, because AddRegister reads this
            // field to choose its filter; storing it after the adds would filter the whole table
            // with the previous call's mode.
            this.forHms = forHms;
            // Clearing first is what allows CreaLista to be called again: Dictionary.Add throws
            // ArgumentException on an existing key, so without this a second call would fail at
            // address 0.
            FullList.Clear();
            // Treats 0 like the newest extension, so 0 enables the full table instead of none of
            // it.
            if ((extension >= 66) || (extension == 0))
            {
                // Address 0 is size 2, NORMAL and READWRITE, so it is kept in both modes and shows
                // up in REGULAR, HMS_READING and HMS_WRITING views.
                AddRegister(0, new FieldBusRegisterInfo("Dummy", "Dummy register", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                // Status is NOT_FOR_HMS, yet in HMS mode AddRegister checks only Size, so this
                // size-2 entry still enters FullList when forHms is true; it is FilteredList, not
                // AddRegister, that keeps it out of the HMS_READING and HMS_WRITING views.
                AddRegister(1, new FieldBusRegisterInfo("Status", "Main status flags", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NOT_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                // The four values from here to address 9 each come as a size-4 NORMAL entry plus
                // two size-2 ONLY_FOR_HMS halves at the same address and the next one. The two
                // branches of AddRegister keep the shared address from being added twice: without
                // forHms only the size-4 entry passes, with forHms only the size-2 word A does.
                AddRegister(2, new FieldBusRegisterInfo("ActPosition", "Actual position of cylinder", 4, FieldBusRegisterInfo.ValType.SIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                // Word A reuses address 2; it survives only in HMS mode, where the size-4
                // ActPosition above has just been rejected, so the key is still free.
                AddRegister(2, new FieldBusRegisterInfo("ActPositionA", "Actual position of cylinder (word A)", 2, FieldBusRegisterInfo.ValType.SIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                // Word B takes the next address, 3, which nothing else claims, so in HMS mode the
                // position is exposed as addresses 2 and 3 while the regular table has a single
                // entry at 2 and nothing at 3.
                AddRegister(3, new FieldBusRegisterInfo("ActPositionB", "Actual position of cylinder (word B)", 2, FieldBusRegisterInfo.ValType.SIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                // ActProbe repeats the pattern at 4 and 5: in the regular table address 5 has no
                // entry, in HMS mode it holds ActProbeB.
                AddRegister(4, new FieldBusRegisterInfo("ActProbe", "Actual probe value", 4, FieldBusRegisterInfo.ValType.SIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(4, new FieldBusRegisterInfo("ActProbeA", "Actual probe value (word A)", 2, FieldBusRegisterInfo.ValType.SIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(5, new FieldBusRegisterInfo("ActProbeB", "Actual probe value (word B)", 2, FieldBusRegisterInfo.ValType.SIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                // Same split again: in the regular table address 6 holds the size-4 ActForce and 7
                // is empty; in HMS mode 6 and 7 hold ActForce1a and ActForce1b.
                AddRegister(6, new FieldBusRegisterInfo("ActForce", "Actual force 1 value", 4, FieldBusRegisterInfo.ValType.SIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(6, new FieldBusRegisterInfo("ActForce1a", "Actual force 1 value (word A)", 2, FieldBusRegisterInfo.ValType.SIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(7, new FieldBusRegisterInfo("ActForce1b", "Actual force 1 value (word B)", 2, FieldBusRegisterInfo.ValType.SIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                // ActForce2 completes the split block at 8 and 9. Every entry from 0 to 9 is
                // READONLY except Dummy, so address 0 is the only one from this block that can
                // reach an HMS_WRITING view.
                AddRegister(8, new FieldBusRegisterInfo("ActForce2", "Actual force 2 value", 4, FieldBusRegisterInfo.ValType.SIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(8, new FieldBusRegisterInfo("ActForce2a", "Actual force 2 value (word A)", 2, FieldBusRegisterInfo.ValType.SIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(9, new FieldBusRegisterInfo("ActForce2b", "Actual force 2 value (word B)", 2, FieldBusRegisterInfo.ValType.SIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                // ControlWord is the only WRITEONLY entry in the table, so it never appears in an
                // HMS_READING view; being size 2 and NORMAL, it is in FullList in both modes and
                // always reaches HMS_WRITING.
                AddRegister(24, new FieldBusRegisterInfo("ControlWord", "Control register to command the instrument", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.WRITEONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                // Size 1 fails the Size == 2 test, so FieldBusInfo is absent from FullList in HMS
                // mode and can only be seen in a table built without forHms.
                AddRegister(25, new FieldBusRegisterInfo("FieldBusInfo", "Field bus informations", 1, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                // DeviceType.PE is stored but neither AddRegister nor FilteredList reads
                // DeviceType, so PE-tagged registers such as these appear in the table and its
                // views for every device.
                AddRegister(32, new FieldBusRegisterInfo("TargetPosition", "Target position for direct moving", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.PE, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(33, new FieldBusRegisterInfo("Speed", "Speed for direct moving", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.PE, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                // Nested inside the outer test, so it can only add when extension is 0 or at least
                // 79; values from 66 to 78 skip just these two addresses and carry on with the
                // rest of the table.
                if ((extension >= 79) || (extension == 0))
                {
                    AddRegister(40, new FieldBusRegisterInfo("Inputs", "Status of digital inputs", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                    // Inputs is READONLY and Outputs READWRITE, so an HMS_READING view gets both
                    // 40 and 41 while HMS_WRITING gets only 41.
                    AddRegister(41, new FieldBusRegisterInfo("Outputs", "Status of digital outputs", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                }
                // The three tool IDs have size 1 and, like FieldBusInfo, are dropped by the size
                // test in HMS mode.
                AddRegister(42, new FieldBusRegisterInfo("ToolA", "ID of tool A", 1, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(43, new FieldBusRegisterInfo("ToolB", "ID of tool B", 1, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(44, new FieldBusRegisterInfo("ToolC", "ID of tool C", 1, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                // String is NOT_FOR_HMS with size 28, so HMS mode drops it on size and uses
                // String01 to String16 at 45 to 60 instead; the regular table holds only this one
                // entry at 45 and nothing from 46 to 60.
                AddRegister(45, new FieldBusRegisterInfo("String", "String buffer", 28, FieldBusRegisterInfo.ValType.TEXT, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NOT_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                // The HMS pieces take one address each from 45 upward; any new register placed
                // between 46 and 60 would collide with them in HMS mode and make Dictionary.Add
                // throw partway through CreaLista.
                AddRegister(45, new FieldBusRegisterInfo("String01", "Characters 1 and 2 of string buffer", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(46, new FieldBusRegisterInfo("String02", "Characters 3 and 4 of string buffer", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(47, new FieldBusRegisterInfo("String03", "Characters 5 and 6 of string buffer", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(48, new FieldBusRegisterInfo("String04", "Characters 7 and 8 of string buffer", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(49, new FieldBusRegisterInfo("String05", "Characters 9 and 10 of string buffer", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(50, new FieldBusRegisterInfo("String06", "Characters 11 and 12 of string buffer", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(51, new FieldBusRegisterInfo("String07", "Characters 13 and 14 of string buffer", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(52, new FieldBusRegisterInfo("String08", "Characters 15 and 16 of string buffer", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(53, new FieldBusRegisterInfo("String09", "Characters 17 and 18 of string buffer", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(54, new FieldBusRegisterInfo("String10", "Characters 19 and 20 of string buffer", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(55, new FieldBusRegisterInfo("String11", "Characters 21 and 22 of string buffer", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(56, new FieldBusRegisterInfo("String12", "Characters 23 and 24 of string buffer", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(57, new FieldBusRegisterInfo("String13", "Characters 25 and 26 of string buffer", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(58, new FieldBusRegisterInfo("String14", "Characters 27 and 28 of string buffer", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(59, new FieldBusRegisterInfo("String15", "Characters 29 and 30 of string buffer", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                // String16 ends the pieces at 60; like the whole string they are READWRITE, so in
                // HMS mode they appear in both HMS_READING and HMS_WRITING views.
                AddRegister(60, new FieldBusRegisterInfo("String16", "Characters 31 and 32 of string buffer", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                // Job and phase numbers are plain size-2 NORMAL entries, identical in both modes;
                // all three are READWRITE and so reach both HMS views.
                AddRegister(90, new FieldBusRegisterInfo("ActJob", "Actual job number", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(91, new FieldBusRegisterInfo("ActPhase", "Actual phase number", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(92, new FieldBusRegisterInfo("AccessPhase", "Phase number to reading and writing", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                // The counters at 95, 97 and 101 follow the size-4 split: the regular table holds
                // MainCounter at 95, HMS mode holds MainCounter1 at 95 and MainCounter2 at 96.
                // Being READONLY, the halves reach HMS_READING only.
                AddRegister(95, new FieldBusRegisterInfo("MainCounter", "Main counter", 4, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(95, new FieldBusRegisterInfo("MainCounter1", "Main counter (first word)", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(96, new FieldBusRegisterInfo("MainCounter2", "Main counter (second word)", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                AddRegister(97, new FieldBusRegisterInfo("OkCounter", "Good pieces counter of job", 4, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                // OkCounter splits the same way over 97 and 98, which is why the next counter
                // cannot start before 99.
                AddRegister(97, new FieldBusRegisterInfo("OkCounter1", "Good pieces counter of job (first word)", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(98, new FieldBusRegisterInfo("OkCounter2", "Good pieces counter of job (second word)", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                // NoOkCounter is size 2, so unlike its neighbours it is not split and sits at 99
                // in both modes; address 100 is not assigned by this table.
                AddRegister(99, new FieldBusRegisterInfo("NoOkCounter", "Rejected pieces counter of job", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                // MaxNumOk is READWRITE, so its two HMS halves at 101 and 102 appear in both
                // HMS_READING and HMS_WRITING views.
                AddRegister(101, new FieldBusRegisterInfo("MaxNumOk", "Maximum number of good pieces", 4, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(101, new FieldBusRegisterInfo("MaxNumOk1", "Maximum number of good pieces (first word)", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(102, new FieldBusRegisterInfo("MaxNumOk2", "Maximum number of good pieces (second word)", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                // PartNumber is TEXT of size 28 marked NORMAL with no size-2 pieces defined, so in
                // HMS mode the size test drops it and it has no HMS form at all.
                AddRegister(103, new FieldBusRegisterInfo("PartNumber", "Part number", 28, FieldBusRegisterInfo.ValType.TEXT, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                // Decimals and unit registers for force (Y), position (X) and probe (P) alternate
                // from 207 to 212; all are READONLY size 2, so they appear in the regular table
                // and the HMS_READING view but never in HMS_WRITING.
                AddRegister(207, new FieldBusRegisterInfo("DecimalsY", "Number of decimals digit of the force values", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(208, new FieldBusRegisterInfo("UnitY", "Unit of measurement of the force values", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(209, new FieldBusRegisterInfo("DecimalsX", "Number of decimals digit of the position values", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(210, new FieldBusRegisterInfo("UnitX", "Unit of measurement of the position values", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(211, new FieldBusRegisterInfo("DecimalsP", "Number of decimals digit of the probe values", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(212, new FieldBusRegisterInfo("UnitP", "Unit of measurement of the probe values", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                // Size 15 is neither 2 nor broken into pieces, so InstrumentName exists only in a
                // table built without forHms.
                AddRegister(213, new FieldBusRegisterInfo("InstrumentName", "Name of the instrument", 15, FieldBusRegisterInfo.ValType.TEXT, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                // READWRITE size-2 NORMAL entries like these two are the general case: present in
                // both modes and in every one of the three views.
                AddRegister(227, new FieldBusRegisterInfo("JogSpeed", "Jog speed", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(228, new FieldBusRegisterInfo("MaxStroke", "Max stroke", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                // JobName follows the same scheme as String: a size-24 NOT_FOR_HMS entry for the
                // regular table and twelve size-2 ONLY_FOR_HMS pieces at 1000 to 1011 for HMS
                // mode, each covering two characters, so 12 × 2 = 24.
                AddRegister(1000, new FieldBusRegisterInfo("JobName", "Name of current job", 24, FieldBusRegisterInfo.ValType.TEXT, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NOT_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1000, new FieldBusRegisterInfo("JobName01", "Characters 1 and 2 of job name", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1001, new FieldBusRegisterInfo("JobName02", "Characters 3 and 4 of job name", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1002, new FieldBusRegisterInfo("JobName03", "Characters 5 and 6 of job name", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1003, new FieldBusRegisterInfo("JobName04", "Characters 7 and 8 of job name", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1004, new FieldBusRegisterInfo("JobName05", "Characters 9 and 10 of job name", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1005, new FieldBusRegisterInfo("JobName06", "Characters 11 and 12 of job name", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1006, new FieldBusRegisterInfo("JobName07", "Characters 13 and 14 of job name", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1007, new FieldBusRegisterInfo("JobName08", "Characters 15 and 16 of job name", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1008, new FieldBusRegisterInfo("JobName09", "Characters 17 and 18 of job name", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1009, new FieldBusRegisterInfo("JobName10", "Characters 19 and 20 of job name", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1010, new FieldBusRegisterInfo("JobName11", "Characters 21 and 22 of job name", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1011, new FieldBusRegisterInfo("JobName12", "Characters 23 and 24 of job name", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                // The process settings from 1014 to 1025 are all READWRITE size 2; those tagged
                // PE, 1016 to 1023, differ from the rest only in DeviceType, which no filter here
                // reads.
                AddRegister(1014, new FieldBusRegisterInfo("StopPosition", "Stop position value", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1015, new FieldBusRegisterInfo("StopForce", "Stop force value", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1016, new FieldBusRegisterInfo("EndApproach", "End approach position", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.PE, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1017, new FieldBusRegisterInfo("RestPosition", "Rest position", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.PE, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1018, new FieldBusRegisterInfo("SpeedApproach", "Approaching speed", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.PE, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1019, new FieldBusRegisterInfo("SpeedTouch", "Touching speed", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.PE, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1020, new FieldBusRegisterInfo("SpeedWork", "Working speed", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.PE, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1021, new FieldBusRegisterInfo("SpeedReturn", "Return to rest speed", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.PE, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1022, new FieldBusRegisterInfo("PreStopPos", "Pre-stop position", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.PE, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1023, new FieldBusRegisterInfo("PreStopSpeed", "Pre-stop speed", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.PE, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                // StopDelay and ContactForce return to DeviceType.ALL after the PE run; address
                // 1026 is not assigned before the limit registers start.
                AddRegister(1024, new FieldBusRegisterInfo("StopDelay", "Return delay", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1025, new FieldBusRegisterInfo("ContactForce", "Force for contact detection", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                // Limits come as minimum then maximum on consecutive addresses: peak position at
                // 1027 and 1028, peak force at 1029 and 1030, contact position at 1031 and 1032.
                AddRegister(1027, new FieldBusRegisterInfo("LimPeakPosMin", "Peak position limit minimum", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1028, new FieldBusRegisterInfo("LimPeakPosMax", "Peak position limit maximum", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1029, new FieldBusRegisterInfo("LimPeakForceMin", "Peak force limit minimum", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1030, new FieldBusRegisterInfo("LimPeakForceMax", "Peak force limit maximum", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1031, new FieldBusRegisterInfo("LimInitPosMin", "Contact position limit minimum", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1032, new FieldBusRegisterInfo("LimInitPosMax", "Contact position limit maximum", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                // Five check points with five parameters each fill 1033 to 1057; parameter k of
                // check point n sits at 1033 + 5*(n-1) + (k-1), for example CP3par2 is 1033 + 10 +
                // 1 = 1044.
                AddRegister(1033, new FieldBusRegisterInfo("CP1par1", "First parameter of check point 1", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1034, new FieldBusRegisterInfo("CP1par2", "Second parameter of check point 1", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1035, new FieldBusRegisterInfo("CP1par3", "Third parameter of check point 1", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1036, new FieldBusRegisterInfo("CP1par4", "Fourth parameter of check point 1", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1037, new FieldBusRegisterInfo("CP1par5", "Fifth parameter of check point 1", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1038, new FieldBusRegisterInfo("CP2par1", "First parameter of check point 2", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1039, new FieldBusRegisterInfo("CP2par2", "Second parameter of check point 2", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1040, new FieldBusRegisterInfo("CP2par3", "Third parameter of check point 2", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1041, new FieldBusRegisterInfo("CP2par4", "Fourth parameter of check point 2", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1042, new FieldBusRegisterInfo("CP2par5", "Fifth parameter of check point 2", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1043, new FieldBusRegisterInfo("CP3par1", "First parameter of check point 3", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1044, new FieldBusRegisterInfo("CP3par2", "Second parameter of check point 3", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1045, new FieldBusRegisterInfo("CP3par3", "Third parameter of check point 3", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1046, new FieldBusRegisterInfo("CP3par4", "Fourth parameter of check point 3", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1047, new FieldBusRegisterInfo("CP3par5", "Fifth parameter of check point 3", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1048, new FieldBusRegisterInfo("CP4par1", "First parameter of check point 4", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1049, new FieldBusRegisterInfo("CP4par2", "Second parameter of check point 4", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1050, new FieldBusRegisterInfo("CP4par3", "Third parameter of check point 4", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1051, new FieldBusRegisterInfo("CP4par4", "Fourth parameter of check point 4", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1052, new FieldBusRegisterInfo("CP4par5", "Fifth parameter of check point 4", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1053, new FieldBusRegisterInfo("CP5par1", "First parameter of check point 5", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1054, new FieldBusRegisterInfo("CP5par2", "Second parameter of check point 5", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1055, new FieldBusRegisterInfo("CP5par3", "Third parameter of check point 5", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1056, new FieldBusRegisterInfo("CP5par4", "Fourth parameter of check point 5", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1057, new FieldBusRegisterInfo("CP5par5", "Fifth parameter of check point 5", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                // The probe stop value and its minimum and maximum limits occupy 1068 to 1070,
                // directly before the graph scale registers.
                AddRegister(1068, new FieldBusRegisterInfo("StopProbe", "Stop value of external probe", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1069, new FieldBusRegisterInfo("LimProbeMin", "Value minimum of external probe", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1070, new FieldBusRegisterInfo("LimProbeMax", "Value maximum of external probe", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                AddRegister(1071, new FieldBusRegisterInfo("GraphQMin", "Graph position origin", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                // GraphQMax is followed by GraphFMax at 1074, leaving 1073 unassigned by this
                // table.
                AddRegister(1072, new FieldBusRegisterInfo("GraphQMax", "Graph position full scale", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                AddRegister(1074, new FieldBusRegisterInfo("GraphFMax", "Graph force full scale", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                // ShiftPhase is the only SIGNED size-2 NORMAL register; the filters ignore
                // ValType, so it is kept and filtered exactly like its unsigned neighbours.
                AddRegister(1075, new FieldBusRegisterInfo("ShiftPhase", "Adjusts workpiece height parameters", 2, FieldBusRegisterInfo.ValType.SIGNED, FieldBusRegisterInfo.RegAccess.READWRITE, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                // The text registers from here on are size 24 NORMAL with no size-2 pieces, so
                // they appear only in a table built without forHms; HMS mode drops each of them on
                // size.
                AddRegister(1100, new FieldBusRegisterInfo("Phasename", "Name of current phase", 24, FieldBusRegisterInfo.ValType.TEXT, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                // Job codes start 14 addresses apart: JobCode n is at 1114 + 14*(n-1), so JobCode7
                // is at 1114 + 84 = 1198, and Order follows 14 later at 1212.
                AddRegister(1114, new FieldBusRegisterInfo("JobCode1", "First code of current job", 24, FieldBusRegisterInfo.ValType.TEXT, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1128, new FieldBusRegisterInfo("JobCode2", "Second code of current job", 24, FieldBusRegisterInfo.ValType.TEXT, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1142, new FieldBusRegisterInfo("JobCode3", "Third code of current job", 24, FieldBusRegisterInfo.ValType.TEXT, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1156, new FieldBusRegisterInfo("JobCode4", "Fourth code of current job", 24, FieldBusRegisterInfo.ValType.TEXT, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1170, new FieldBusRegisterInfo("JobCode5", "Fifth code of current job", 24, FieldBusRegisterInfo.ValType.TEXT, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1184, new FieldBusRegisterInfo("JobCode6", "Sixth code of current job", 24, FieldBusRegisterInfo.ValType.TEXT, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(1198, new FieldBusRegisterInfo("JobCode7", "Seventh code of current job", 24, FieldBusRegisterInfo.ValType.TEXT, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                AddRegister(1212, new FieldBusRegisterInfo("Order", "Order number", 24, FieldBusRegisterInfo.ValType.TEXT, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                // Operator starts 22 addresses after Order rather than 14, so the gap between them
                // is not a free range to fill without checking the sizes involved.
                AddRegister(1234, new FieldBusRegisterInfo("Operator", "Operator ID", 24, FieldBusRegisterInfo.ValType.TEXT, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

                // Every result register from 2000 onward is READONLY size 2 NORMAL, so all of them
                // fill the regular table and the HMS_READING view and none reaches HMS_WRITING.
                AddRegister(2000, new FieldBusRegisterInfo("CauseA", "Causes of the rejected piece (A bits)", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(2001, new FieldBusRegisterInfo("CauseB", "Causes of the rejected piece (B bits)", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(2002, new FieldBusRegisterInfo("CauseC", "Causes of the rejected piece (C bits)", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                // The peak and last-measured values are not contiguous with the cause registers:
                // 2003 to 2007 and 2009 to 2013 are not assigned by this table.
                AddRegister(2008, new FieldBusRegisterInfo("PeakForce", "Last peak value of force", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(2014, new FieldBusRegisterInfo("PeakPosition", "Last peak value of position", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(2015, new FieldBusRegisterInfo("ContactPos", "Last measured conctact position", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(2016, new FieldBusRegisterInfo("ProbeValue", "Last measured probe value", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                // Each check point reports values A and B on consecutive addresses: value A of
                // check point n is at 2017 + 2*(n-1) and B one above, for example check point 4
                // gives 2023 and 2024.
                AddRegister(2017, new FieldBusRegisterInfo("ChkPnt1ValA", "Last measured value A at check point 1", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(2018, new FieldBusRegisterInfo("ChkPnt1ValB", "Last measured value B at check point 1", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                // Only the address keys FullList and no filter reads the name string, so these
                // entries are found and filtered by address and flags alone.
                AddRegister(2019, new FieldBusRegisterInfo("ChkPnt1Va2A", "Last measured value A at check point 2", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(2020, new FieldBusRegisterInfo("ChkPnt1Va2B", "Last measured value B at check point 2", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(2021, new FieldBusRegisterInfo("ChkPnt1Va3A", "Last measured value A at check point 3", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(2022, new FieldBusRegisterInfo("ChkPnt1Va3B", "Last measured value B at check point 3", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(2023, new FieldBusRegisterInfo("ChkPnt1Va4A", "Last measured value A at check point 4", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(2024, new FieldBusRegisterInfo("ChkPnt1Va4B", "Last measured value B at check point 4", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(2025, new FieldBusRegisterInfo("ChkPnt1Va5A", "Last measured value A at check point 5", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(2026, new FieldBusRegisterInfo("ChkPnt1Va5B", "Last measured value B at check point 5", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                // The file time is spread over three size-2 registers, each carrying two of the
                // fields named in its description.
                AddRegister(2027, new FieldBusRegisterInfo("FileDataA", "Year and month", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(2028, new FieldBusRegisterInfo("FileDataB", "Day and hours", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));
                AddRegister(2029, new FieldBusRegisterInfo("FileDataC", "Minutes and seconds", 2, FieldBusRegisterInfo.ValType.UNSIGNED, FieldBusRegisterInfo.RegAccess.READONLY, FieldBusRegisterInfo.FieldbusType.NORMAL, FieldBusRegisterInfo.DeviceType.ALL, FieldBusRegisterInfo.PreferedFormat.DECIMAL));

            }
        }

        /// <summary>
        /// Admits one entry to FullList according to forHms. In HMS mode the only test is Size ==
        /// 2, so MoreInfo is not consulted; otherwise the only test is MoreInfo, so any size passes
        /// unless the entry is ONLY_FOR_HMS. Both branches use Dictionary.Add, so two admitted
        /// entries at one address throw ArgumentException and abort the rest of CreaLista, leaving
        /// FullList partly filled.
        /// </summary>
        private void AddRegister(ushort address, FieldBusRegisterInfo info)
        {
            // Example: ActPosition with size 4 is rejected here and ActPositionA with size 2 is
            // accepted, so address 2 ends up holding the word-A entry.
            if (forHms)
            {
                if (info.Size == 2)
                {
                    FullList.Add(address, info);
                }
            }
            else
            {
                // Example: ActPositionA at address 2 is ONLY_FOR_HMS and skipped, so the size-4
                // ActPosition added just before keeps the key.
                if (info.MoreInfo != FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS)
                {
                    FullList.Add(address, info);
                }
            }
        }

        /// <summary>
        /// Returns a new dictionary with the FullList entries that suit the requested view. REGULAR
        /// keeps everything except ONLY_FOR_HMS. Both HMS views first drop NOT_FOR_HMS and any Size
        /// other than 2, then keep readable entries (READONLY or READWRITE) for HMS_READING or
        /// writable ones (WRITEONLY or READWRITE) for HMS_WRITING, so READWRITE entries appear in
        /// both. A value outside the three named ones takes the HMS branch, matches neither access
        /// test and yields an empty dictionary.
        /// </summary>
        public Dictionary<ushort, FieldBusRegisterInfo> FilteredList(TypeValue tipo)
        {
            // Built fresh on each call, so the caller can add keys to or remove keys from the
            // result without touching FullList.
            Dictionary<ushort, FieldBusRegisterInfo> ret = new Dictionary<ushort, FieldBusRegisterInfo>();
            foreach (var elem in FullList)
            {
                // Starts false for every entry, so any path through the tests below that does not
                // set it leaves the entry out.
                bool copy = false;
                // On a table built without forHms, a REGULAR view equals FullList, since
                // AddRegister already removed every ONLY_FOR_HMS entry. On a table built with
                // forHms it drops the ONLY_FOR_HMS halves but keeps size-2 NORMAL and NOT_FOR_HMS
                // entries such as Status.
                if (TypeValue.REGULAR == tipo)
                {
                    if (elem.Value.MoreInfo != FieldBusRegisterInfo.FieldbusType.ONLY_FOR_HMS)
                    {
                        copy = true;
                    }
                }
                else
                {
                    // Needed even on a table built in HMS mode, because AddRegister lets size-2
                    // NOT_FOR_HMS entries such as Status at address 1 through on size alone.
                    if (elem.Value.MoreInfo != FieldBusRegisterInfo.FieldbusType.NOT_FOR_HMS)
                    {
                        // Repeats the size rule so that an HMS view of a table built without
                        // forHms still excludes size-4, size-1 and text entries; on such a table
                        // the HMS views hold only the size-2 NORMAL registers, since the
                        // ONLY_FOR_HMS pieces were never added.
                        if (elem.Value.Size == 2)
                        {
                            // Example: Status was already excluded above; ControlWord is WRITEONLY
                            // and fails here; Inputs, READONLY, and Outputs, READWRITE, both pass.
                            if (TypeValue.HMS_READING == tipo)
                            {
                                if (elem.Value.AccessMode == FieldBusRegisterInfo.RegAccess.READONLY ||
                                    elem.Value.AccessMode == FieldBusRegisterInfo.RegAccess.READWRITE)
                                {
                                    copy = true;
                                }
                            }
                            // A separate if rather than else if, but the two tipo tests cannot
                            // both hold, so each entry is judged by one access rule only. Example:
                            // Outputs passes as READWRITE, Inputs fails as READONLY.
                            if (TypeValue.HMS_WRITING == tipo)
                            {
                                if (elem.Value.AccessMode == FieldBusRegisterInfo.RegAccess.WRITEONLY ||
                                    elem.Value.AccessMode == FieldBusRegisterInfo.RegAccess.READWRITE)
                                {
                                    copy = true;
                                }
                            }
                        }
                    }
                }
                // Keys in FullList are unique, so this Add cannot collide in the new dictionary.
                if (copy)
                {
                    ret.Add(elem.Key, elem.Value);
                }
            }
            // Can be empty, for example when CreaLista has not run yet, ran with an extension
            // below 66 other than 0, or tipo is none of the three named values.
            return ret;
        }

        /// <summary>
        /// readonly fixes only the reference: callers can still add, remove or clear entries, and
        /// each CreaLista call empties and refills this same instance. The initializer runs at
        /// construction, so FullList exists and is empty before the first CreaLista call.
        /// </summary>
        public readonly Dictionary<ushort, FieldBusRegisterInfo> FullList = new Dictionary<ushort, FieldBusRegisterInfo>();

        /// <summary>
        /// Selects the view FilteredList builds; only REGULAR is tested by itself, and every other
        /// value, named or not, goes down the HMS branch.
        /// </summary>
        public enum TypeValue { REGULAR = 0, HMS_READING = 1, HMS_WRITING = 2 }
    }
}
