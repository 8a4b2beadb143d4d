/*
 * Checks that the main setup window shows the port stored in the settings.
 */
using PRsetup2;
using Xunit;

namespace PRsetup2.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void ShowsTheChosenPort()
        {
            StandIn.Ui(() =>
            {
                // The setting is stored before the window is built, because the label is checked
                // straight after construction.
                PRsetup2.Properties.Settings.Default.CommPort = "IP:192.0.2.1";
                using (var window = new Setup())
                {
                    Assert.Contains("IP:192.0.2.1", window.Controls["lblPorta"].Text);
                }
            });
        }
    }
}
