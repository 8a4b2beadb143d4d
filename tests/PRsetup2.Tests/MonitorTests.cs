/*
 * Runs the press monitor's worker against the instrument and watches its events: finished pieces,
 * downloaded curve points and connection changes. RunWorker sets the port, starts the worker on a
 * background thread, and in every case closes the monitor and joins the thread, so each test body
 * runs while the worker is live. A separate test checks that copying a job keeps its fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PressRightLib;
using Xunit;

namespace PRsetup2.Tests
{
    public class MonitorTests
    {
        /// <summary>
        /// Runs the monitor's worker on its own thread, as the monitor window does, and stops it at
        /// the end, so that a failed test leaves no worker behind.
        /// </summary>
        private static void RunWorker(PressRightAtWorkV1 monitor, string port, Action test)
        {
            monitor.SetupCommPort(port);
            var worker = new Thread(monitor.Worker) { IsBackground = true };
            worker.Start();
            try
            {
                test();
            }
            finally
            {
                monitor.Close();
                // After Close, the worker must return within 5 seconds.
                Assert.True(worker.Join(5000));
            }
        }

        [Fact]
        public void FollowsThePressUntilAPieceAndACurve()
        {
            using (var instrument = StandIn.Start(i => { i.PhaseMs = 150; i.PiecesPerJob = 1000; }))
            {
                var monitor = new PressRightAtWorkV1();
                int pieces = 0, received = 0;
                PressRightAtWorkV1.InfoCurva points = null, curve = null;
                monitor.PieceCompleted += () => pieces++;
                // Keeps only the latest batch of points; EndCurve copies that batch when a valid
                // curve ends.
                monitor.NewPoints += c => points = c;
                // The first whole curve, with the count as it ends: the next download resets it.
                monitor.EndCurve += valid => { if (valid && curve == null) { received = monitor.PointsRecived(); curve = points; } };
                RunWorker(monitor, "IP:" + StandIn.Ip, () =>
                {
                    // Waits up to 15 seconds for a finished piece and a valid whole curve.
                    Assert.True(StandIn.PumpUntil(() => pieces > 0 && curve != null, 15000));
                    Assert.Equal("STAND-IN JOB 1", monitor.Job.Name);
                    // Phase p has a target force of 100 × (p + 1) and a curve of 40 + 10p points.
                    // For phase 0 that means a target of 100 and 40 points, and the last point's Y
                    // equals the target.
                    Assert.Equal(100f * (curve.phase + 1), monitor.Job.Phases[curve.phase].TargetForce);
                    Assert.Equal(40 + 10 * curve.phase, curve.size);
                    Assert.Equal(10f, curve.contactPosition);
                    Assert.Equal(100f * (curve.phase + 1), curve.Y(curve.size - 1, 0));
                    Assert.Equal(curve.size, received);
                });
            }
        }

        /// <summary>
        /// A job's copy keeps its name and its X positions along with its phases.
        /// </summary>
        [Fact]
        public void ACopiedJobKeepsItsNameAndPositions()
        {
            var job = new ZalleRia.Lavoro { Nome = "JOB 1", LimiteMinX = 1, LimiteMaxX = 2, ValoreArrestoX = 3, FineRapidoX = 4, PreArrestoX = 5 };
            job.Operazioni.Add(new ZalleRia.Fase("Pressing"));
            var copy = job.Clona();
            // Assert.Equal compares the boxed elements with Equals, so the copied limits must be
            // doubles to match 1.0 through 5.0.
            Assert.Equal(new object[] { "JOB 1", 1.0, 2.0, 3.0, 4.0, 5.0, "Pressing" },
                new object[] { copy.Nome, copy.LimiteMinX, copy.LimiteMaxX, copy.ValoreArrestoX, copy.FineRapidoX, copy.PreArrestoX, copy.Operazioni.Single().Name });
        }

        [Theory]
        [InlineData("IP:" + StandIn.Ip)]
        [InlineData("USB:" + StandIn.Serial)]
        public void SaysTheLinkIsLostWhenTheInstrumentStopsDuringACurve(string port)
        {
            // The instrument is not in a using block, because the test disposes it mid-run.
            var instrument = StandIn.Start(i => i.PhaseMs = 150);
            var monitor = new PressRightAtWorkV1();
            var downloading = new ManualResetEventSlim();
            var stopped = new ManualResetEventSlim();
            var states = new List<bool>();
            // On the first download the handler signals the test and blocks the worker until the
            // instrument is gone, so the link drops during a curve.
            monitor.NewPoints += c => { if (!downloading.IsSet) { downloading.Set(); stopped.Wait(); } };
            // Status changes before the drop are ignored. Changes after it are recorded under a
            // lock, since they may arrive on the worker thread.
            monitor.ChangeConnectionStatus += () => { if (stopped.IsSet) lock (states) states.Add(monitor.Disconnected); };
            RunWorker(monitor, port, () =>
            {
                Assert.True(downloading.Wait(10000));
                instrument.Dispose();
                stopped.Set();

                Assert.True(StandIn.PumpUntil(() => { lock (states) return states.Count > 0; }, 5000));
                // The first change after the drop must report Disconnected.
                Assert.True(states[0]);
            });
        }
    }
}
