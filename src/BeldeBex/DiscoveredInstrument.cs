/*
 * Holds one instrument found on the network, together with the local adapter it was seen through,
 * and turns its device code into a display name. All values are fixed by the constructor. The
 * optional strings are stored as empty strings instead of null. MacAddress and IpAddress are kept
 * exactly as passed, so Mac, MacAddressString and Address only work when those two are set and
 * well formed.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace BeldeBex
{

    public sealed class DiscoveredInstrument
    {
        public DiscoveredInstrument(PhysicalAddress macAddress, string ipAddress, bool isTibbo,
            string owner, string deviceCode, int firmwareVersion, int buildNumber, int hardwareVersion,
            string adapterName, string adapterDescription, string localAddress)
        {
            MacAddress = macAddress;
            IpAddress = ipAddress;
            IsTibbo = isTibbo;
            Owner = owner ?? string.Empty;
            DeviceCode = deviceCode ?? string.Empty;
            FirmwareVersion = firmwareVersion;
            BuildNumber = buildNumber;
            HardwareVersion = hardwareVersion;
            AdapterName = adapterName ?? string.Empty;
            AdapterDescription = adapterDescription ?? string.Empty;
            LocalAddress = localAddress ?? string.Empty;
        }

        public PhysicalAddress MacAddress { get; private set; }

        public string IpAddress { get; private set; }

        public bool IsTibbo { get; private set; }

        public string Owner { get; private set; }

        public string DeviceCode { get; private set; }

        public int FirmwareVersion { get; private set; }

        public int BuildNumber { get; private set; }

        public int HardwareVersion { get; private set; }

        public string AdapterName { get; private set; }

        public string AdapterDescription { get; private set; }

        public string LocalAddress { get; private set; }

        /// <summary>
        /// Formats the MAC as hyphen-separated uppercase hex pairs, so bytes 0, 36 and 171 give
        /// "00-24-AB". Reading it with a null MacAddress throws.
        /// </summary>
        public string MacAddressString
        {
            get { return BitConverter.ToString(MacAddress.GetAddressBytes()); }
        }

        public string Mac
        {
            get { return MacAddressString; }
        }

        public string Ip
        {
            get { return IpAddress; }
        }

        /// <summary>
        /// Parsed again on every read, so an IpAddress that is not a valid address throws here
        /// rather than in the constructor.
        /// </summary>
        public IPAddress Address
        {
            get { return IPAddress.Parse(IpAddress); }
        }

        public string Descrizione
        {
            get { return DescribeDevice(DeviceCode); }
        }

        public static string DescribeDevice(string deviceCode)
        {
            // The code is trimmed and upper-cased only for matching, so " pr2 " maps to the same
            // text as "PR". An unmatched code comes back as it was passed in, untrimmed. A null or
            // blank code gives the fixed unknown-instrument text.
            switch ((deviceCode ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "VP2":
                    return "Visual Point";
                case "TROA":
                    return "TRO AUTOMATION";
                case "TRO2":
                    return "TRO 2";
                case "CSQV":
                    return "CSQ-Visual";
                case "PR":
                case "PR2":
                    return "Press-Right";
                default:
                    return string.IsNullOrWhiteSpace(deviceCode) ? "Strumento sconosciuto" : deviceCode;
            }
        }
    }
}
