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
    }
}
