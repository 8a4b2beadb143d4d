using System;

namespace PRsetup2
{
    public partial class Setup
    {
        /// <summary>
        /// Opens the fieldbus tester (Modbus TCP) beside the main window. The instrument it
        /// connects to becomes the current port.
        /// </summary>
        private void ApriTesterFieldBus(object sender, EventArgs e)
        {
            FModbusTcpTester tester = new FModbusTcpTester(this, false);
            tester.FormClosed += (s, a) => MostraPorta();
            tester.Show();
        }
    }
}
