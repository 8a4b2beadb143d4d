/*
 * Holds instrument network settings in two forms: one read back from an instrument, and one
 * describing a setup to send to it. The constructors fix every value except DelayMicroseconds,
 * which stays writable. InstrumentSetupRequest adds Owner and DeviceCode to the addressing fields,
 * and Validate is the only check on any of them before use.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace BeldeBex
{

    public sealed class InstrumentNetworkConfiguration
    {
        public InstrumentNetworkConfiguration(PhysicalAddress macAddress, string ipAddress, string subnetMask, string gateway)
        {
            MacAddress = macAddress;
            IpAddress = ipAddress;
            SubnetMask = subnetMask;
            Gateway = gateway;
        }

        public PhysicalAddress MacAddress { get; private set; }

        public string IpAddress { get; private set; }

        public string SubnetMask { get; private set; }

        public string Gateway { get; private set; }

        /// <summary>
        /// IndirizzoIP and Mask are read-only aliases of IpAddress and SubnetMask, so both names
        /// always return the same value.
        /// </summary>
        public string IndirizzoIP
        {
            get { return IpAddress; }
        }

        public string Mask
        {
            get { return SubnetMask; }
        }
    }

    public sealed class InstrumentSetupRequest
    {
        public InstrumentSetupRequest(PhysicalAddress macAddress, string ipAddress, string subnetMask, string gateway,
            string owner, string deviceCode)
        {
            MacAddress = macAddress;
            IpAddress = ipAddress;
            SubnetMask = subnetMask;
            Gateway = gateway;
            Owner = owner;
            DeviceCode = deviceCode;
            // Defaults to 20. Callers may overwrite it, and Validate accepts any value from 0
            // upward.
            DelayMicroseconds = 20;
        }

        public PhysicalAddress MacAddress { get; private set; }

        public string IpAddress { get; private set; }

        public string SubnetMask { get; private set; }

        public string Gateway { get; private set; }

        public string Owner { get; private set; }

        public string DeviceCode { get; private set; }

        public int DelayMicroseconds { get; set; }

        /// <summary>
        /// Checks the fields in order and throws on the first failure, naming the offending
        /// property. Each of the three address strings only has to parse as some IPAddress, IPv6
        /// forms included. Nothing checks that the mask and gateway fit the address. Owner and
        /// DeviceCode must each contain at least one non-whitespace character.
        /// </summary>
        public void Validate()
        {
            if (MacAddress == null)
                throw new ArgumentNullException("MacAddress");

            IPAddress address;
            if (!IPAddress.TryParse(IpAddress, out address))
                throw new ArgumentException("Indirizzo IP non valido.", "IpAddress");
            if (!IPAddress.TryParse(SubnetMask, out address))
                throw new ArgumentException("Subnet mask non valida.", "SubnetMask");
            if (!IPAddress.TryParse(Gateway, out address))
                throw new ArgumentException("Gateway non valido.", "Gateway");
            if (string.IsNullOrWhiteSpace(Owner))
                throw new ArgumentException("Owner obbligatorio.", "Owner");
            if (string.IsNullOrWhiteSpace(DeviceCode))
                throw new ArgumentException("DeviceCode obbligatorio.", "DeviceCode");
            if (DelayMicroseconds < 0)
                throw new ArgumentOutOfRangeException("DelayMicroseconds");
        }
    }
}
