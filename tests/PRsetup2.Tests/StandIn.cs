using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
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

        private static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();

        static StandIn()
        {
            Environment.SetEnvironmentVariable("FTDI_DEVICES", Serial + "=" + UsbPort);
            var ui = new Thread(() => { foreach (Action work in uiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        /// <summary>
        /// Runs a test body that makes windows on the one thread that makes them all, as the
        /// program does: under Mono, WinForms posts async continuations to the thread of the
        /// first window, so a window on another thread would never see them.
        /// </summary>
        public static void Ui(Action body)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                uiWork.Add(() =>
                {
                    try { body(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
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
    }
}
