/*
 * Groups a machine's jobs under integer keys, with a name, file name, validity flag and date that
 * only this class or a subclass can set.
 */
using System;
using System.Collections.Generic;

namespace ZalleRia
{
    internal class LavoroMacchina
    {
        public readonly Dictionary<int, Lavoro> JobCollection;
        public string Name { get; protected set; }
        public string FileName { get; protected set; }
        public bool DataValid { get; protected set; }
        public DateTime Data { get; protected set; }

        public LavoroMacchina()
        {
            JobCollection = new Dictionary<int, Lavoro>();
        }
    }
}
