/*
 * Persists the settings object as XML at a fixed path under the user's roaming application data
 * folder. Load returns defaults when the file is missing, and Save creates the folder first;
 * Devices is written through its array-of-pairs mirror DevicesXml.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace PRsetup2
{
    public class Config
    {
        private static string GetConfigFilePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanvotro", "ImpostazioniComuni", "config.xml");
        }

        public static Config Load()
        {
            string configFilePath = GetConfigFilePath();
            if (File.Exists(configFilePath))
            {
                using (StreamReader reader = new StreamReader(configFilePath))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(Config));
                    // Deserialization errors are not caught here and reach the caller.
                    return (Config)serializer.Deserialize(reader) ?? new Config();
                }
            }
            else
                return new Config();
        }

        public void Save()
        {
            string configFilePath = GetConfigFilePath();
            // Creates the folder chain first so the StreamWriter can open the file on a first
            // save.
            Directory.CreateDirectory(Path.GetDirectoryName(configFilePath));

            using (StreamWriter writer = new StreamWriter(configFilePath))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Config));
                serializer.Serialize(writer, this);
            }
        }

        public List<string> RecentFiles { get; set; } = new List<string>();

        /// <summary>
        /// Saved only through DevicesXml, whose setter rebuilds this dictionary from each pair's
        /// first and second element; a repeated key makes ToDictionary throw.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, string> Devices { get; set; } = new Dictionary<string, string>();

        // XmlSerializer can't write a Dictionary: Devices is saved as (key, value) pairs.
        [XmlArray("Devices"), XmlArrayItem("Device")]
        public string[][] DevicesXml { get { return Devices.Select(d => new[] { d.Key, d.Value }).ToArray(); } set { Devices = value.ToDictionary(d => d[0], d => d[1]); } }
    }
}
