/*
 * Probes a device on one port and records what it found. After opening the port it tries the
 * protocol, release, hardware and memory reads, and if any of these throws it asks for the
 * bootloader release instead; the port is closed before returning.
 */
namespace PRsetup2
{
    public class DeviceExplorer : PressRightLib.PressRightCommV1
    {
        public delegate void NewStatusEventHandler(object sender, NewStatusEventArgs e);

        public event NewStatusEventHandler NewStatus;

        public bool CommunicationOk { get; private set; }

        public bool MemoryConfigurated { get; private set; }

        public bool CpuBootMode { get; private set; }

        public int CpuBootloaderRelease { get; private set; }

        public bool VgaCommOk { get; private set; }

        public bool BridgeCommOk { get; private set; }

        /// <summary>
        /// These flags are true once the base class reports the matching release above 0.
        /// </summary>
        public bool ResourcesLoaded => base.DisplayRelease > 0 && base.BridgeRelease > 0;

        public bool BridgeInformationReady => base.BridgeRelease > 0;

        public bool VgaformationReady => base.VioRelease > 0;


        /// <summary>
        /// Returns true when the normal reads succeed or the bootloader reports a nonzero release;
        /// MemoryConfigurated is not reset first, so a failed call keeps the earlier value.
        /// </summary>
        public bool LeggiTutteLeInfo(string portaComm)
        {
            bool oper_ok = false;

            CommunicationOk = false;
            CpuBootMode = false;
            CpuBootloaderRelease = 0;

            try
            {
                OpenPort(portaComm);
                CommunicationOk = true;
                oper_ok = true;
            }
            catch
            {
                oper_ok = false;
            }

            if (oper_ok)
            {
                try
                {
                    ReadProtocol();
                    ReadRelease();
                    ReadInfoHardware();
                    MemoryConfigurated = IsMemoryConfigured();
                    oper_ok = true;
                }
                catch
                {
                    oper_ok = false;
                }

                if (!oper_ok)
                {
                    // Bit 7 marks boot mode and the low 7 bits are the release, e.g. 0x83 gives
                    // boot mode with release 3; a reply of 0 counts as failure.
                    byte release = ReadBootloaderRelease();

                    CpuBootMode = (release & 0x80) == 0x80;
                    CpuBootloaderRelease = release & 0x7F;
                    oper_ok = release > 0;
                    CommunicationOk = oper_ok;
                }

            }

            ClosePort();

            return oper_ok;
        }
    }
}
