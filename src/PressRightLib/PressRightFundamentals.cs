/*
 * Static helpers shared by the library: length-prefixed string reading and writing through .NET
 * encodings, and mapping numeric unit ids to Unit values. Each id table falls back to a default
 * for unknown ids.
 */
using static BeldeBex.Fundamental;

namespace PressRightLib
{
    public static class PressRightFundamentals
    {

        /// <summary>
        /// Reads the length byte at start, caps it at lenmax and decodes the bytes after it as
        /// ASCII. Bytes above 127, such as the accented letters written by WriteStringToBuffer
        /// through code page 1252, come back as '?'. A length reaching past the buffer end makes
        /// GetString throw ArgumentOutOfRangeException.
        /// </summary>
        public static string DecodeStringFromBuffer(byte[] buffer, int start, int lenmax)
        {
            var len = buffer[start];
            if (len > lenmax) len = (byte)lenmax;
            return System.Text.Encoding.ASCII.GetString(buffer, start + 1, len);
        }

        public static void WriteStringToBuffer(string text, byte[] buffer, int start, int lenmax)
        {
            // Encodes with code page 1252, writes the byte count capped at lenmax at start, then
            // copies that many bytes after it. For example, "Pressa" with lenmax 4 writes 4 and
            // then "Pres", so the buffer must reach index start + 4.
            byte[] myBytes = System.Text.Encoding.GetEncoding(1252).GetBytes(text);
            int num = myBytes.Length;
            if (num > lenmax) num = lenmax;
            buffer[start] = (byte)num;

            for (int i = 0; i < num; ++i)
            {
                buffer[start + i + 1] = myBytes[i];
            }
        }


        /** Ritorna l'unità di misura usata per i record.
        * Questa misura è usata anche dall'applicazione di comunicazione
        * seriale.
        */
        public static Unit PositionUnitFromId(int id)
        {
            // Ids 0 and 1 select millimeters and micrometers; any other id also gives millimeters.
            switch(id)
            {
                case 0: return Unit.millimeters;
                case 1: return Unit.micrometers;
            }
            return Unit.millimeters;
        }

        public static Unit ForceUnitFromId(int id)
        {
            // Ids 0..4 are mapped; any other id gives decaNewton, the same as 0.
            switch(id)
            {
                case 0: return Unit.decaNewton;
                case 1: return Unit.chiloNewton;
                case 2: return Unit.Newton;
                case 3: return Unit.libbre;
                case 4: return Unit.chilogrammi;
            }

            return Unit.decaNewton;
        }

        /** Restituisce un codice per l'unità di misura
        * all'interno del VIO210M.
        * Questi valori sono utili per la stampa del Tag-Item.
        */
        public static Unit UnitFromId(int id)
        {
            // Ids 0..33 each map to one unit; negative or larger ids give Unit.none, the same as
            // 0.
            switch(id)
            {
                case 0: return Unit.none;
                case 1: return Unit.Newton;
                case 2: return Unit.decaNewton;
                case 3: return Unit.chiloNewton;
                case 4: return Unit.libbre;
                case 5: return Unit.meters;
                case 6: return Unit.millimeters;
                case 7: return Unit.micrometers;
                case 8: return Unit.inch;
                case 9: return Unit.celsius;
                case 10: return Unit.fahrenheit;
                case 11: return Unit.bar;
                case 12: return Unit.seconds;
                case 13: return Unit.watt;
                case 14: return Unit.volt;
                case 15: return Unit.millivolt;
                case 16: return Unit.ampere;
                case 17: return Unit.microampere;
                case 18: return Unit.milliampere;
                case 19: return Unit.ohm;
                case 20: return Unit.once;
                case 21: return Unit.chilogrammi;
                case 22: return Unit.tonns;
                case 23: return Unit.yd;
                case 24: return Unit.feet;
                case 25: return Unit.liters;
                case 26: return Unit.gal;
                case 27: return Unit.metrisec;
                case 28: return Unit.inchesPerSecond;
                case 29: return Unit.pa;

                // undocumented units
                case 30: return Unit.cv;
                case 31: return Unit.gradi;
                case 32: return Unit.rad;
                case 33: return Unit.percentuale;
            }

            return Unit.none;
        }

   }
}
