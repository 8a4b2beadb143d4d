using System;
using System.Windows.Forms;

namespace PRsetup2
{
    static class Program
    {
        /// <summary>
        /// Punto di ingresso: apre la finestra principale.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Setup());
        }
    }
}
