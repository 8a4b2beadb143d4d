using System;

namespace PRsetup2
{
    /// <summary>
    /// Helper globale per il calcolo da parte del software di bordo PressRight 
    /// del tempo tra due cicli di lubrificazione.
    /// </summary>
    public static class LubricationHelper
    {
        /// <summary>
        /// Only diameters 10 to 90 in steps of 10 are accepted; any other value throws. For
        /// example, diameter 50 at 1000 rpm gives 43000 × 1000^-0.6 ≈ 681.5. An rpm of 0 gives
        /// infinity and a negative rpm gives NaN.
        /// </summary>
        public static double CalcolaOreLubrificazione(double rpm, int diametro)
        {
            double k;

            switch (diametro)
            {
                case 10: k = 108000; break;
                case 20: k = 86000; break;
                case 30: k = 65000; break;
                case 40: k = 54000; break;
                case 50: k = 43000; break;
                case 60: k = 34000; break;
                case 70: k = 28500; break;
                case 80: k = 22000; break;
                case 90: k = 19000; break;
                default: throw new ArgumentException("Diametro non gestito in questa funzione.");
            }

            return k * Math.Pow(rpm, -0.6);
        }
    }
}
