/*
 * Typed user settings kept by ApplicationSettingsBase: each property reads and writes the base
 * indexer under its own name, so the string key must match the property exactly. The shared
 * Default instance is the one the other files read, for example CommPort before every connection,
 * update and chip job.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace PRsetup2.Properties
{
    /// <summary>
    /// User settings of the program, saved between runs.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that reads and writes through Default are serialized
        /// across threads.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The chosen instrument: "IP:address[:port]", "USB:serial" or a serial port.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string CommPort
        {
            get { return (string)this["CommPort"]; }
            set { this["CommPort"] = value; }
        }

        [UserScopedSetting]
        public string ModbusTesterLocation
        {
            get { return (string)this["ModbusTesterLocation"]; }
            set { this["ModbusTesterLocation"] = value; }
        }

        [UserScopedSetting]
        public string ModbusTesterColumn
        {
            get { return (string)this["ModbusTesterColumn"]; }
            set { this["ModbusTesterColumn"] = value; }
        }

        /// <summary>
        /// Stored as text; the default "False" becomes the bool that the getter's cast expects.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ModbusTesterUseInstrumentRegisters
        {
            get { return (bool)this["ModbusTesterUseInstrumentRegisters"]; }
            set { this["ModbusTesterUseInstrumentRegisters"] = value; }
        }

        /// <summary>
        /// A collection setting with no default value, cast straight from the stored object.
        /// </summary>
        [UserScopedSetting]
        public StringCollection ModbusTesterRegisters
        {
            get { return (StringCollection)this["ModbusTesterRegisters"]; }
            set { this["ModbusTesterRegisters"] = value; }
        }
    }
}
