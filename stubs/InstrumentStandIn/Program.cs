// A plain stand-in for the instrument (a device, not rebuilt): the program that runs it.
// Usage: InstrumentStandIn [settings file]. It answers until it is stopped.
using System;
using System.Threading;

namespace InstrumentStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var instrument = args.Length > 0 ? Instrument.FromFile(args[0]) : new Instrument();
            instrument.Start();
            Console.WriteLine("Instrument stand-in ready: " + instrument.Serial + ", USB on 127.0.0.1:" + instrument.UsbPort);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
