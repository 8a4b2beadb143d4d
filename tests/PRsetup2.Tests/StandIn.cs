using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using InstrumentStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PRsetup2.Tests
{
    /// <summary>
    /// The instrument stand-in, run in the test process. Tests run inside the project's network
    /// namespace, where the stand-in's LAN address is 192.0.2.1.
    /// </summary>
    public static class StandIn
    {
        public const string Ip = "192.0.2.1";
        public const string Serial = "MR6000001";
        public const int UsbPort = 47001;

        static StandIn()
        {
            Environment.SetEnvironmentVariable("FTDI_DEVICES", Serial + "=" + UsbPort);
        }

        public static Instrument Start(Action<Instrument> setup = null)
        {
            var instrument = new Instrument { Serial = Serial, UsbPort = UsbPort };
            setup?.Invoke(instrument);
            instrument.Start();
            return instrument;
        }

        /// <summary>
        /// Runs the window message loop until the condition holds or the time is over.
        /// </summary>
        public static bool PumpUntil(Func<bool> condition, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > timeoutMs) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// What Windows Forms posts (awaits, progress reports) runs on this thread, in PumpUntil:
        /// Mono's WindowsFormsSynchronizationContext posts to one control, made on whichever thread
        /// first used Windows Forms, and xunit runs the tests on more than one thread.
        /// </summary>
        public static void PostsToThisThread()
        {
            var control = new Control();
            control.CreateControl();
            typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, control);
        }
    }
}
