using System.Collections.Generic;
using System.Threading;
using PressRightLib;
using Xunit;

namespace PRsetup2.Tests
{
    public class MonitorTests
    {
        private static Thread StartWorker(PressRightAtWorkV1 monitor, string port)
        {
            monitor.SetupCommPort(port);
            var worker = new Thread(monitor.Worker) { IsBackground = true };
            worker.Start();
            return worker;
        }

        [Fact]
        public void FollowsThePressUntilAPieceAndACurve()
        {
            using (var instrument = StandIn.Start(i => i.PhaseMs = 150))
            {
                var monitor = new PressRightAtWorkV1();
                int pieces = 0;
                PressRightAtWorkV1.InfoCurva points = null, curve = null;
                monitor.PieceCompleted += () => pieces++;
                monitor.NewPoints += c => points = c;
                monitor.EndCurve += valid => { if (valid) curve = points; };
                Thread worker = StartWorker(monitor, "IP:" + StandIn.Ip);

                Assert.True(StandIn.PumpUntil(() => pieces > 0 && curve != null, 15000));
                Assert.Equal("STAND-IN JOB 1", monitor.Job.Name);
                Assert.Equal(100f * (curve.phase + 1), monitor.Job.Phases[curve.phase].TargetForce);
                Assert.Equal(40 + 10 * curve.phase, curve.size);
                Assert.Equal(10f, curve.contactPosition);
                Assert.Equal(100f * (curve.phase + 1), curve.Y(curve.size - 1, 0));
                Assert.Equal(curve.size, monitor.PointsRecived());
                monitor.Close();
                Assert.True(worker.Join(5000));
            }
        }

        [Fact]
        public void SaysTheLinkIsLostWhenTheInstrumentStops()
        {
            var instrument = StandIn.Start(i => i.PhaseMs = 60000);
            var monitor = new PressRightAtWorkV1();
            bool read = false;
            var states = new List<bool>();
            monitor.ReadingJobCompleted += () => read = true;
            monitor.ChangeConnectionStatus += () => { if (read) lock (states) states.Add(monitor.Disconnected); };
            Thread worker = StartWorker(monitor, "USB:" + StandIn.Serial);
            Assert.True(StandIn.PumpUntil(() => read, 10000));
            instrument.Dispose();

            Assert.True(StandIn.PumpUntil(() => { lock (states) return states.Count > 0; }, 5000));
            Assert.True(states[0]);
            monitor.Close();
            Assert.True(worker.Join(5000));
        }
    }
}
