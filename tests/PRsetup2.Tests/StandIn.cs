using System;
using System.Diagnostics;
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
        /// Until disposed, awaits and reports go to the window's thread, as on the program's UI
        /// thread. (Mono's WindowsFormsSynchronizationContext, which each new control installs,
        /// posts to the thread that first used it, and xunit runs tests on several threads.)
        /// </summary>
        public static IDisposable UiThread(Control window)
        {
            return new WindowContext(window);
        }

        private sealed class WindowContext : SynchronizationContext, IDisposable
        {
            private readonly Control window;
            private readonly SynchronizationContext previous = Current;

            public WindowContext(Control window)
            {
                this.window = window;
                WindowsFormsSynchronizationContext.AutoInstall = false;
                SetSynchronizationContext(this);
            }

            /// <summary>
            /// What comes after the window is gone is dropped.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                try { window.BeginInvoke(d, state); }
                catch (InvalidOperationException) { }
            }

            public void Dispose()
            {
                SetSynchronizationContext(previous);
                WindowsFormsSynchronizationContext.AutoInstall = true;
            }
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
    }
}
