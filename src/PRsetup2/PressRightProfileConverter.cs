/*
 * Turns the settings of a PressRightProfile into the raw bytes, words and labels that the firmware
 * configuration uses. The constructor stores the protocol number, extension level and profile, and
 * each method then computes one value from them on demand, with no state changing between calls,
 * so they can be called in any order. The force methods share one scaling: newtons go to
 * kilonewtons or tenths of kilonewtons, shifted by the profile's force decimals. The option
 * methods build bit masks from fixed bits plus bits chosen by preset, cylinder type and flags.
 */
using PressRightLib;
using System;

namespace PRsetup2
{
    //converte le impostazioni pressright in valori per il firmware
    public class PressRightProfileConverter
    {
        PressRightCommV1 Strumento;
        /// <summary>
        /// Set only by the constructor; protocol is read by OpzioniFasiH and extensions by
        /// OpzioniConfigCilindro.
        /// </summary>
        int protocol, extensions;
        PressRightProfile Profilo;

        public PressRightProfileConverter(int protocol, int extensions, PressRightProfile Profilo)
        {
            this.protocol = protocol;
            this.extensions = extensions;
            this.Profilo = Profilo;
        }


        public byte CodiceInput(int input)
        {
            // input indexes Profilo.inputType, and the element's numeric value is narrowed to one
            // byte.
            return (byte)((int)Profilo.inputType[input]);
        }

        public byte CodiceOutput(int output)
        {
            return (byte)((int)Profilo.outputType[output]);
        }


        /// <summary>
        /// Scales ForzaMassimaN to firmware units: divide by 1000 when the profile works in
        /// kilonewtons, otherwise by 10, then multiply by 10 or 100 for one or two force decimals.
        /// For example, 5000 N not in kilonewtons gives 500, or 5000 with one decimal; in
        /// kilonewtons it gives 5, or 500 with two decimals.
        /// </summary>
        public ushort ForzaJog()
        {
            double f = Profilo.ForzaMassimaN;
            if (Profilo.ForzaInChilonewton)
                f = f / 1000.0;
            else
                f = f / (UInt32)10;
            if (Profilo.decimaliForza == 1)
                f = f * 10;
            if (Profilo.decimaliForza == 2)
                f = f * 100;

            // The cast drops any fraction, so 1234 N in kilonewtons with no decimals becomes 1.
            return (ushort)(f);
        }

        /// <summary>
        /// Same scaling as ForzaJog, applied to the start force instead of the maximum force.
        /// </summary>
        public ushort ForzaDiInizio()
        {
            double f = Profilo.ForzaDiInizioN;
            if (Profilo.ForzaInChilonewton)
                f = f / 1000.0;
            else
                f = f / (UInt32)10;
            if (Profilo.decimaliForza == 1)
                f = f * 10;
            if (Profilo.decimaliForza == 2)
                f = f * 100;

            return (ushort)(f);
        }

        public byte Accelerazione()
        {
            // The maximum acceleration is multiplied by 100 and narrowed to a byte, so 0.5 becomes
            // 50.
            return (byte)(Profilo.AccelerazioneMassima * 100);
        }

        public byte Decelerazione()
        {
            return (byte)(Profilo.DecelerazioneMassima * 100);
        }



        /// <summary>
        /// Uses one hundredth of the maximum force and then the shared scaling: 5000 N not in
        /// kilonewtons gives 50, then 5, returned as a byte.
        /// </summary>
        public byte ForzaDiscesaToccare()
        {
            double f = (Profilo.ForzaMassimaN / 100);
            if (Profilo.ForzaInChilonewton)
                f = f / 1000.0;
            else
                f = f / (UInt32)10;
            if (Profilo.decimaliForza == 1)
                f = f * 10;
            if (Profilo.decimaliForza == 2)
                f = f * 100;

            return (byte)(f);
        }

        public byte WaitReturn()
        {
            // Mechanical and Lannodex Schmidt presets get no return wait; every other preset gets
            // 20.
            if (Profilo.TipoMacchina == PressRightProfile.PresetType.Meccanica || Profilo.TipoMacchina == PressRightProfile.PresetType.LannodexSchmidt)
                return 0;
            else
                return 20;
        }

        /// <summary>
        /// Uses one twenty-fifth of the maximum force: 5000 N gives 200, then 20 after dividing by
        /// 10, or 200 with one force decimal.
        /// </summary>
        public ushort ForzaCollisione()
        {
            double f = Profilo.ForzaMassimaN / 25;
            if (Profilo.ForzaInChilonewton)
                f = f / 1000.0;
            else
                f = f / (UInt32)10;
            if (Profilo.decimaliForza == 1)
                f = f * 10;
            if (Profilo.decimaliForza == 2)
                f = f * 100;
            return (ushort)(f);
        }

        public ushort ForzaMassima()
        {
            double f = Profilo.ForzaMassimaN;
            if (Profilo.ForzaInChilonewton)
                f = f / 1000.0;
            else
                f = f / (UInt32)10;
            if (Profilo.decimaliForza == 1)
                f = f * 10;
            if (Profilo.decimaliForza == 2)
                f = f * 100;

            return (ushort)(f);
        }

        public byte OpzioniConfigCilindro()
        {
            byte b = 0;

            // Bit 3 (value 8) is set when the profile has no temperature sensor.
            if (!Profilo.SensoreTemperatura)
                b |= 8;


            // From extension level 84 upward only the temperature bit is sent; below it the
            // encoder multiplier also adds bits.
            if (extensions >= 84)
            {
                //niente
            }
            else
            {

                // Only the multipliers 32, 91, 163 and 189 map to indexes 1 to 4; 0 and any other
                // value add no bit.
                int ii = 0xff;
                if (Profilo.MoltEncoder == 0)
                    ii = 0;
                if (Profilo.MoltEncoder == 32)
                    ii = 1;
                if (Profilo.MoltEncoder == 91)
                    ii = 2;
                if (Profilo.MoltEncoder == 163)
                    ii = 3;
                if (Profilo.MoltEncoder == 189)
                    ii = 4;

                if (ii == 1)
                    b |= 64;

                if (ii == 1) b |= 64;
                // Index 2 sets 16, index 3 sets 48 (bits 4 and 5), index 4 sets 32. For example,
                // multiplier 163 with no temperature sensor gives 8 | 48 = 56.
                if (ii == 2) b |= 16;
                if (ii == 3) b |= 48;
                if (ii == 4) b |= 32;

            }

            return b;
        }

        public byte VociConPasswordL()
        {
            byte b = 0;
            // The fixed bits 1, 2, 3 and 5 give 46; the two presets below raise it to 175.
            b |= (1 << 1);

            b |= (1 << 2);

            b |= (1 << 3);

            b |= (1 << 5);

            // The two Lannodex presets also put menu items 0 and 7 behind the password, on top of
            // the fixed bits 1, 2, 3 and 5.
            if (Profilo.TipoMacchina == PressRightProfile.PresetType.LannodexMOP || Profilo.TipoMacchina == PressRightProfile.PresetType.LannodexSchmidt)
            {
                b |= (1 << 0);
                b |= (1 << 7);

                return b;
            }
            else
                return b;


        }

        public byte VociConPasswordH()
        {
            byte b = 0;
            // Always 16: only bit 4 of the high byte.
            b |= (1 << 4);

            return b;
        }

        public byte OpzioniVociNascosteL()
        {
            // A constant mask of bits 1 and 3 to 7, which is 250.
            byte b = 0;
            b |= (1 << 1);
            b |= (1 << 3);
            b |= (1 << 4);
            b |= (1 << 5);
            b |= (1 << 6);
            b |= (1 << 7);

            return b;
        }

        public byte OpzioniVociNascosteH()
        {
            // Bits 0, 1, 4, 5 and 7 give 179; the preset then adds bit 3 for 187, or bits 2 and 3
            // for 191.
            byte b = 0;
            b |= (1 << 0);
            b |= (1 << 1);
            b |= (1 << 4);
            b |= (1 << 5);
            b |= (1 << 7);

            // The Lannodex presets leave bit 2 clear; every other preset sets both bits 2 and 3.
            if (Profilo.TipoMacchina == PressRightProfile.PresetType.LannodexMOP || Profilo.TipoMacchina == PressRightProfile.PresetType.LannodexSchmidt)
            {
                b |= (1 << 3);
                return b;
            }
            else
            {
                b |= (1 << 2);
                b |= (1 << 3);
                return b;
            }
        }

        public byte OpzioniVociNascosteU()
        {
            // A constant mask of bits 0 to 3, 6 and 7, which is 207.
            byte b = 0;
            b |= (1 << 0);
            b |= (1 << 1);
            b |= (1 << 2);
            b |= (1 << 3);
            b |= (1 << 6);
            b |= (1 << 7);

            return b;
        }

        public byte OpzioniStrumentoL()
        {
            byte b = 0;

            // Each condition below is tested on its own, so the bits add up. A SoloCatena preset
            // with MOP set gives 1 | 8 | 128 = 137.
            if (Profilo.TipoMacchina == PressRightProfile.PresetType.SoloCatena)
            {
                b |= (1 << 0);
                b |= (1 << 3);
            }

            if (Profilo.Lannodex && Profilo.MOP)
            {
                b |= (1 << 2);
            }

            if (Profilo.MOP)
            {
                b |= (1 << 7);
            }

            return b;
        }

        public byte OpzioniStrumentoH()
        {
            byte b = 0;

            if (Profilo.Meccanica)
            {
                b |= (1 << 0);
            }

            // Bit 2 here is set for every preset except SoloCatena, the one preset that sets bits
            // 0 and 3 in OpzioniStrumentoL.
            if (Profilo.TipoMacchina != PressRightProfile.PresetType.SoloCatena)
            {
                b |= (1 << 2);
            }

            return b;
        }

        public byte OpzioniStrumentoU()
        {
            byte b = 0;

            // Bit 5 (32) is set for every electric cylinder type except
            // PressaSA70_until_July2016_P32_P44.
            if (Profilo.TipoElettroPressa != PressRightProfile.CylinderType.NonElectric && Profilo.TipoElettroPressa != PressRightProfile.CylinderType.PressaSA70_until_July2016_P32_P44)
            {
                b |= (1 << 5);
            }

            return b;
        }

        public byte OpzioniStrumentoW()
        {
            byte b = 0;

            // Bit 6 (64) follows the profile's Lannodex flag alone.
            if (Profilo.Lannodex)
            {
                b |= (1 << 6);
            }
            return b;
        }

        public byte OpzioniFasiH()
        {
            byte b = 0;

            // Protocols below 42 get bits 0 and 1, and any electric cylinder adds bit 4. Protocol
            // 40 with an electric cylinder gives 19, and protocol 42 with one gives 16.
            if (protocol < 42)
            {
                b |= (1 << 0) | (1 << 1);
            }

            if (Profilo.TipoElettroPressa != PressRightProfile.CylinderType.NonElectric)
            {
                b |= (1 << 4);
            }

            return b;
        }




        public string NomeIngressoTest(int canale)
        {
            // On Lannodex machines test channel 1 is labelled METRO.
            if (Profilo.Lannodex && canale == 1)
            {
                return "METRO";
            }
            else
                return "TEST " + canale.ToString();
        }

        /// <summary>
        /// Non-electric cylinders rename some enable channels by preset: channels 2 and 3 with
        /// photocells, and channel 3 for the MOP presets. Any other case falls back to "ENABLE"
        /// plus the channel number.
        /// </summary>
        public string NomeIngressoEnable(int canale)
        {
            if (Profilo.TipoElettroPressa == PressRightProfile.CylinderType.NonElectric)
            {
                if (Profilo.TipoMacchina == PressRightProfile.PresetType.ConFotoelettriche)
                {
                    if (canale == 2)
                        return "main switch";
                    if (canale == 3)
                        return "air supply";
                }
                if (Profilo.TipoMacchina == PressRightProfile.PresetType.MOP || Profilo.TipoMacchina == PressRightProfile.PresetType.LannodexMOP)
                {
                    if (canale == 3)
                        return "main switch";
                }
            }
            return "ENABLE " + canale.ToString();
        }



    }
}
