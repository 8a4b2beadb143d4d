using PressRight;
using Xunit;

namespace PRsetup2.Tests
{
    public class OpenInstrumentTests
    {
        [Theory]
        [InlineData("IP:" + StandIn.Ip)]
        [InlineData("USB:" + StandIn.Serial)]
        public void OpensAndReadsTheName(string port)
        {
            using (var instrument = StandIn.Start(i => i.DeviceName = "PRESS 7"))
            {
                var tools = new PressRightTools();
                Assert.True(tools.ApriComunicazioneConNome(port));
                Assert.Equal("PRESS 7", tools.DeviceName);
                Assert.Equal(220, tools.FirmwareInfo.Release);
                Assert.True(tools.ChiudiComunicazione());
            }
        }

        [Theory]
        [InlineData("IP:" + StandIn.Ip)]
        [InlineData("USB:" + StandIn.Serial)]
        public void TheDriversSayThePortIsOpenUntilItIsClosed(string port)
        {
            using (StandIn.Start())
            {
                var v1 = new PressRightLib.PressRightCommV1();
                v1.OpenPort(port);
                Assert.True(v1.PortOpened);
                v1.ClosePort();
                Assert.False(v1.PortOpened);

                var v2 = new PressRightLib.PressRightCommV2();
                v2.OpenPort2(port);
                Assert.True(v2.PortOpened);
                v2.ClosePort();
                Assert.False(v2.PortOpened);
            }
        }
    }
}
