using PressRight;
using System;
using System.Windows.Forms;

namespace PRsetup2
{
    public partial class FModbusTcpTester
    {
        /// <summary>
        /// Riempie il tester con i registri della configurazione bus di campo dello strumento: la
        /// tabella virtuale (12 ingressi e 12 uscite) letta dalla memoria dello strumento sulla
        /// porta scelta, ogni indirizzo cercato fra i registri a 16 bit del gateway. Gli slot a 0
        /// (il registro Dummy) non sono usati e restano fuori.
        /// </summary>
        private void CaricaElencoRegistriDaStrumento()
        {
            modbusTester.ClearRegistersList();
            dataGridView1.Rows.Clear();

            PressRightFieldBus strumento = new PressRightFieldBus();
            try
            {
                if (!strumento.ApriComunicazione(Properties.Settings.Default.CommPort) || !strumento.ReadFieldBusVirtualTable())
                {
                    MessageBox.Show(this, "Configurazione bus di campo non letta: " + strumento.Error, Text);
                    return;
                }

                FieldBusRegisterList registriGateway = new FieldBusRegisterList();
                registriGateway.CreaLista(true, strumento.Protocol, strumento.Extension);
                foreach (VirtualVariable variabile in strumento.VirtualFieldBusTable)
                {
                    if (variabile.Address != 0 && registriGateway.FullList.TryGetValue(variabile.Address, out FieldBusRegisterInfo info))
                    {
                        FieldBusRegister registro = new FieldBusRegister(variabile.Address, info);
                        modbusTester.AddRegisterToList(new FieldBusRegisterTester(registro, FieldBusRegisterTester.showMode.DECIMAL));
                    }
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(this, "Configurazione bus di campo non letta: " + exc.Message, Text);
            }
            finally
            {
                strumento.ChiudiComunicazione();
            }
        }
    }
}
