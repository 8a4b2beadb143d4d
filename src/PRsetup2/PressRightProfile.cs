/*
 * Holds one press setup as public fields and fills them from two choices: a cylinder model and a
 * machine preset. CambiaProfilo stores both choices and resets the history memory and time format.
 * It then calls ConfigInputsOutputs, which clears the 16 input slots and 16 output slots and gives
 * each slot a function. The layout is picked first by electric versus non-electric cylinder and
 * then by preset. CambiaProfilo next sets the in-position tolerances and, for electric cylinders,
 * loads per-model limits from a switch. The MOP, Meccanica and Lannodex properties read only
 * TipoMacchina, so other code can group presets without listing them.
 */
using static PressRight.Tools;

namespace PRsetup2
{
    /// <summary>
    /// Callers read and write every setting directly as a public field. CambiaProfilo is the one
    /// method here that sets many of them together from a cylinder and a preset. Fields it does not
    /// assign keep whatever value they already hold.
    /// </summary>
    public class PressRightProfile 
    {
        /// <summary>
        /// CambiaProfilo does not assign this, so it survives a profile change.
        /// </summary>
        public bool displayPiccolo = false;
        /// <summary>
        /// CambiaProfilo does not assign this, so it survives a profile change.
        /// </summary>
        public bool secondoGruppoLingue = false;
        /// <summary>
        /// NonElectric is the default. This value decides which of the two I/O layout groups
        /// ConfigInputsOutputs uses, and whether CambiaProfilo reaches its per-model switch.
        /// </summary>
        public CylinderType TipoElettroPressa = CylinderType.NonElectric;
        /// <summary>
        /// ConfigInputsOutputs reads this together with TipoElettroPressa. The MOP, Meccanica and
        /// Lannodex properties read only this field.
        /// </summary>
        public PresetType TipoMacchina = PresetType.SoloCatena;
        /// <summary>
        /// Lingua1 to Lingua4 are not assigned anywhere in this class.
        /// </summary>
        public EnumLang Lingua1;
        public EnumLang Lingua2;
        public EnumLang Lingua3;
        public EnumLang Lingua4;
        /// <summary>
        /// Each electric case sets this. The NonElectric path returns before the switch, so it
        /// keeps the previous profile's value.
        /// </summary>
        public bool SensoreTemperatura;

        /// <summary>
        /// The electric cases give values from 85 (the SA180 models) to 265 (PA5, PA2 and SHS).
        /// </summary>
        public float SpeedMaxMMSEC;  //in mm/sec
        /// <summary>
        /// Set per cylinder. Values run from 1 up to 125, which is the CALNORA25 value.
        /// </summary>
        public int GEARdenom5;
        /// <summary>
        /// Always written together with CoefConvEncoder. 189, 163, 91 and 32 pair with the member
        /// carrying the same number, while 0 and 160 both pair with EncoderDiv256su256.
        /// </summary>
        public int MoltEncoder;
        /// <summary>
        /// EncoderDiv256su256 is both the initial value and the value used where MoltEncoder is 0
        /// or 160.
        /// </summary>
        public CoefConversioneEncoder CoefConvEncoder = CoefConversioneEncoder.EncoderDiv256su256;
        /// <summary>
        /// True only for the SA300, SA200 and SA180 cases. Those are also the only cases with
        /// ForzaMassimaN of 180000 or more and CorrenteMotoreA of 100. NonElectric sets it false.
        /// </summary>
        public bool ForzaInChilonewton;
        /// <summary>
        /// Stored in newtons even when ForzaInChilonewton is true. The electric cases range from
        /// 2000 (PA2) to 300000 (SA300).
        /// </summary>
        public long ForzaMassimaN;
        /// <summary>
        /// 1 for the kilonewton cylinders and also for PA5, PA2 and SHS, even though those three
        /// have ForzaInChilonewton false. Every other case, NonElectric included, uses 0.
        /// </summary>
        public int decimaliForza;
        /// <summary>
        /// The per-model values range from 0.2 (the SA180 models) to 2.25 (PA5, PA2 and SHS).
        /// </summary>
        public double AccelerazioneMassima;
        /// <summary>
        /// Set separately from AccelerazioneMassima and not always equal to it. For example, SA300
        /// uses 0.8 up and 0.4 down, and PA5 uses 2.25 up and 2.5 down.
        /// </summary>
        public double DecelerazioneMassima;
        /// <summary>
        /// CambiaProfilo resets this to 0 for every profile, NonElectric included.
        /// </summary>
        public int FormatoOra;
        /// <summary>
        /// 500 for PA5, PA2 and SHS, and 5000 for every other electric case.
        /// </summary>
        public float BassaForzaN;
        /// <summary>
        /// The electric cases give values from 6 (PA2) to 100 (the SA300, SA200 and SA180 models).
        /// </summary>
        public int CorrenteMotoreA;
        /// <summary>
        /// CambiaProfilo sets HiPrecisionInPos to 8 and LowPrecisionInPos to 200 for every profile.
        /// It does this before the NonElectric return, so both paths get these values.
        /// </summary>
        public int HiPrecisionInPos;
        public int LowPrecisionInPos;
        /// <summary>
        /// For the models whose name carries a length, the value is that number plus one: SA300_600
        /// gets 601, SA100_265 gets 266 and SA40_435 gets 436. Models without a length in the name
        /// use 301 (SA25, SA15), 281 (PA5, PA2, CALNORA25) or 221 (SHS).
        /// </summary>
        public int CorsaUtile;
        /// <summary>
        /// NonElectric sets 500. Electric cases set 1000 for SA300/SA200/SA180, 500 for SA100 to
        /// SA40, 250 for SA25 to SA10 and CALNORA25, and 5 for PA5, PA2 and SHS.
        /// </summary>
        public int ForzaDiInizioN;  //Oltre questa forza non è più consentito aprire la porta. E' un limite solo su preset EP
        /// <summary>
        /// CambiaProfilo resets this to 0 on every call, whatever the cylinder.
        /// </summary>
        public long MemoriaStory;
        /// <summary>
        /// Per-model values are 0, 34, 48, 50, 100 or negative. A value of 0 here is a real setting
        /// for SA300, SA200, SA180 and SHS.
        /// </summary>
        public float QuotaIngrassaggio;
        /// <summary>
        /// Set only in the constructor. CambiaProfilo leaves it alone.
        /// </summary>
        public string NomeStrumento;

        /// <summary>
        /// Each index is one physical input slot, and its value is the function assigned to that
        /// slot. ConfigInputsOutputs expects exactly 16 entries.
        /// </summary>
        public InputType[] inputType;
        /// <summary>
        /// Each index is one physical output slot. It has the same 16-entry size that
        /// ConfigInputsOutputs loops over.
        /// </summary>
        public OutputType[] outputType;

        /// <summary>
        /// Does not call CambiaProfilo, so a new profile has every numeric setting at 0,
        /// TipoElettroPressa NonElectric and TipoMacchina SoloCatena until CambiaProfilo runs.
        /// </summary>
        public PressRightProfile()
        {
            NomeStrumento = "Press-Right"; //stringa con nome strumento

            // A new enum array holds 0 in every entry, which is INTYP_NOT_USED and
            // OUTTYP_NOT_USED. Both arrays must have at least 16 entries, or the loop in
            // ConfigInputsOutputs throws IndexOutOfRangeException.
            inputType = new InputType[16];
            outputType = new OutputType[16];
        }

        /// <summary>
        /// Builds the I/O map from the current TipoElettroPressa and TipoMacchina. Callers must set
        /// those two fields first, which CambiaProfilo does. Any slot that no branch assigns stays
        /// NOT_USED. In every layout, slots 11 to 15 end up unused.
        /// </summary>
        private void ConfigInputsOutputs()
        {
            // Clearing first keeps assignments from an earlier layout from surviving a change. For
            // example, output 10 stays OUTTYP_ACCESSO_VIETATO after switching from an electric
            // ConFotoelettriche profile unless it is reset here.
            for (int i = 0; i < 16; i++)
            {
                inputType[i] = InputType.INTYP_NOT_USED;
                outputType[i] = OutputType.OUTTYP_NOT_USED;
            }
            // Only NonElectric takes this group. Every electric model, from SA300 to SHS, takes
            // the other group, so the cylinder model never changes the layout.
            if (this.TipoElettroPressa == CylinderType.NonElectric)
            {
                // MOP fills inputs 0, 1 and 3 and outputs 0, 1, 2 and 4. Input 2 and output 3 stay
                // unused.
                if (TipoMacchina == PresetType.MOP)
                {
                    inputType[0] = InputType.INTYP_START;
                    inputType[1] = InputType.INTYP_DOOROPENED_TDC;
                    //Ho visto che non ho nesuna macchina MOP con gli altri input. i vari interruttori esterni oggi sono gestiti dalla macchina 
                    inputType[3] = InputType.INTYP_MAIN_SWITCH; //non coerente con macchina in811

                    outputType[0] = OutputType.OUTTYP_GOOD_LIGHT;
                    outputType[1] = OutputType.OUTTYP_RED_LIGHT_1;
                    outputType[2] = OutputType.OUTTYP_PRESS_WORKING;
                    outputType[4] = OutputType.OUTTYP_BUZZER; //non coerente con macchina in811
                }
                else if (TipoMacchina == PresetType.LannodexMOP)
                {
                    // LannodexMOP fills inputs 0 to 5 and 7, leaving input 6 unused, and fills
                    // every output from 0 to 7.
                    inputType[0] = InputType.INTYP_START;
                    inputType[1] = InputType.INTYP_DOOROPENED_TDC;
                    inputType[2] = InputType.INTYP_BASKET_1;
                    inputType[3] = InputType.INTYP_BASKET_2;
                    inputType[4] = InputType.INTYP_AUX_TEST_SIGNAL_1;
                    inputType[5] = InputType.INTYP_MANUTENZIONE;
                    inputType[7] = InputType.INTYP_ENABLE_3;


                    outputType[0] = OutputType.OUTTYP_GOOD_LIGHT;
                    outputType[1] = OutputType.OUTTYP_RED_LIGHT_1;
                    outputType[2] = OutputType.OUTTYP_PRESS_WORKING;
                    outputType[3] = OutputType.OUTTYP_PULS_ENABLED;
                    outputType[4] = OutputType.OUTTYP_BUZZER;
                    outputType[5] = OutputType.OUTTYP_RETURN_RDYLIGHT;
                    outputType[6] = OutputType.OUTTYP_TEST_OUTPUT;
                    outputType[7] = OutputType.OUTTYP_RED_LIGHT_2; //conflitto su 8idro vs manut
                }
                else if (TipoMacchina == PresetType.ConFotoelettriche)
                {
                    // Unlike the other non-electric layouts, this one uses INTYP_START_PULSE in
                    // slot 0. Input 4 stays unused, and outputs 0 to 4 are filled.
                    inputType[0] = InputType.INTYP_START_PULSE;
                    inputType[1] = InputType.INTYP_DOOROPENED_TDC;
                    inputType[2] = InputType.INTYP_RESET;
                    inputType[3] = InputType.INTYP_NO_ALLARM;
                    inputType[5] = InputType.INTYP_MAIN_SWITCH;
                    inputType[6] = InputType.INTYP_PRESENZA_ARIA;

                    outputType[0] = OutputType.OUTTYP_GOOD_LIGHT;
                    outputType[1] = OutputType.OUTTYP_RED_LIGHT_1;
                    outputType[2] = OutputType.OUTTYP_PRESS_WORKING;
                    outputType[3] = OutputType.OUTTYP_BUZZER;
                    outputType[4] = OutputType.OUTTYP_CONTACT;
                }
                else if (TipoMacchina == PresetType.ConSoloBimanuale)
                {
                    // Outputs match the non-electric ConFotoelettriche layout slot for slot.
                    // Inputs stop at slot 3, use INTYP_START, and leave out the main switch and
                    // air inputs.
                    inputType[0] = InputType.INTYP_START;
                    inputType[1] = InputType.INTYP_DOOROPENED_TDC;
                    inputType[2] = InputType.INTYP_RESET;
                    inputType[3] = InputType.INTYP_NO_ALLARM;

                    outputType[0] = OutputType.OUTTYP_GOOD_LIGHT;
                    outputType[1] = OutputType.OUTTYP_RED_LIGHT_1;
                    outputType[2] = OutputType.OUTTYP_PRESS_WORKING;
                    outputType[3] = OutputType.OUTTYP_BUZZER;
                    outputType[4] = OutputType.OUTTYP_CONTACT;
                }
                else
                {
                    // SoloCatena, ConBlocchiPiastra, Meccanica, LannodexMOPslide and
                    // LannodexSchmidt all land here and share this minimal layout. Giving one of
                    // them its own layout needs its own branch above.
                    inputType[0] = InputType.INTYP_START;
                    // Con_Porta_Mobile also reaches this branch when the cylinder is NonElectric,
                    // because its own layout exists only in the electric group. Outputs 0 and 1
                    // give OK/NOK results instead of lights, and output 3 stays unused.
                    inputType[1] = InputType.INTYP_DOOROPENED_TDC;

                    outputType[0] = OutputType.OUTTYP_RESULT_OK;
                    outputType[1] = OutputType.OUTTYP_RESULT_NOK_1;
                    outputType[2] = OutputType.OUTTYP_PRESS_WORKING;
                    outputType[4] = OutputType.OUTTYP_CONTACT;
                }
            }
            else
            {
                // Of the electric presets, only ConFotoelettriche and Con_Porta_Mobile have their
                // own layout. The other eight, MOP and the Lannodex presets included, share the
                // generic branch below.
                if (TipoMacchina == PresetType.ConFotoelettriche)
                {
                    // PRESS-RIGHT EP-3.2 GENERIC -20EP 
                    //Input Commands
                    inputType[0] = InputType.INTYP_START_PULSE;
                    // Slots 0 and 1 hold the same function, so a start pulse can come from either
                    // of two inputs.
                    inputType[1] = InputType.INTYP_START_PULSE; // Input H foto
                    inputType[2] = InputType.INTYP_RESET;
                    inputType[3] = InputType.INTYP_SAFETY_OK;
                    inputType[4] = InputType.INTYP_NO_ALLARM;
                    inputType[5] = InputType.INTYP_DOORCLOSED_FREEZE;
                    inputType[6] = InputType.INTYP_MAIN_SWITCH;
                    inputType[7] = InputType.INTYP_DRIVER_NOFAULT;

                    // Every electric layout puts the driver status inputs at slots 7, 8 and 9.
                    // Every electric layout also puts driver enable, reset and hi-res at outputs
                    // 5, 6 and 7.
                    inputType[8] = InputType.INTYP_DRIVER_ACTIVE;
                    inputType[9] = InputType.INTYP_DRIVER_IN_POS;

                    //Output Commands
                    outputType[0] = OutputType.OUTTYP_GOOD_LIGHT;
                    outputType[1] = OutputType.OUTTYP_RED_LIGHT_1;
                    outputType[2] = OutputType.OUTTYP_BUZZER;
                    outputType[3] = OutputType.OUTTYP_RESETSAFETY;
                    outputType[4] = OutputType.OUTTYP_RETURN_RDYLIGHT;
                    outputType[5] = OutputType.OUTTYP_DRIVER_ENABLE;
                    outputType[6] = OutputType.OUTTYP_DRIVER_RESET;
                    outputType[7] = OutputType.OUTTYP_DRIVER_HIRES;
                    // The electric layouts use OUTTYP_WORKING (34), while the non-electric ones
                    // use OUTTYP_PRESS_WORKING (5). A check for one value does not match the
                    // other.
                    outputType[8] = OutputType.OUTTYP_WORKING;
                    // Outputs 9 and 10 are the highest slots used in any layout.
                    outputType[9] = OutputType.OUTTYP_ACCESSO_OK;
                    outputType[10] = OutputType.OUTTYP_ACCESSO_VIETATO;

                }
                else if (TipoMacchina == PresetType.Con_Porta_Mobile)
                {
                    //INPUT
                    inputType[0] = InputType.INTYP_START_PULSE;
                    // Slot 1 carries the air-pressure input instead of a door input. SAFETY_OK
                    // moves to slot 5 and NO_ALLARM to slot 4, and input 3 stays unused.
                    inputType[1] = InputType.INTYP_PRESENZA_ARIA;
                    inputType[2] = InputType.INTYP_RESET;
                    inputType[4] = InputType.INTYP_NO_ALLARM;
                    inputType[5] = InputType.INTYP_SAFETY_OK;
                    inputType[6] = InputType.INTYP_MAIN_SWITCH;
                    inputType[7] = InputType.INTYP_DRIVER_NOFAULT;

                    inputType[8] = InputType.INTYP_DRIVER_ACTIVE;
                    inputType[9] = InputType.INTYP_DRIVER_IN_POS;

                    //OUTPUT
                    outputType[0] = OutputType.OUTTYP_GOOD_LIGHT;
                    outputType[1] = OutputType.OUTTYP_RED_LIGHT_1;
                    outputType[2] = OutputType.OUTTYP_BUZZER;
                    outputType[3] = OutputType.OUTTYP_RESETSAFETY;
                    outputType[4] = OutputType.OUTTYP_RETURN_RDYLIGHT;
                    outputType[5] = OutputType.OUTTYP_DRIVER_ENABLE;
                    outputType[6] = OutputType.OUTTYP_DRIVER_RESET;
                    outputType[7] = OutputType.OUTTYP_DRIVER_HIRES; 
                    outputType[8] = OutputType.OUTTYP_WORKING;
                    // Output 9 gets OUTTYP_CLOSE_DOOR where the ConFotoelettriche layout has
                    // OUTTYP_ACCESSO_OK, and output 10 stays unused.
                    outputType[9] = OutputType.OUTTYP_CLOSE_DOOR;

                }
                else
                {
                    // PRESS-RIGHT EP-3.2 GENERIC -20EP 
                    inputType[0] = InputType.INTYP_START_PULSE;
                    // Besides the start pulse in slot 0, only the driver inputs are set, so inputs
                    // 1 to 6 stay unused.
                    inputType[7] = InputType.INTYP_DRIVER_NOFAULT;
                    inputType[8] = InputType.INTYP_DRIVER_ACTIVE;
                    inputType[9] = InputType.INTYP_DRIVER_IN_POS;

                    // Outputs 3 and 4 stay unused. Output 2 reports OUTTYP_REST instead of a
                    // working signal.
                    outputType[0] = OutputType.OUTTYP_RESULT_OK;
                    outputType[1] = OutputType.OUTTYP_RESULT_NOK_1;
                    outputType[2] = OutputType.OUTTYP_REST;
                    outputType[5] = OutputType.OUTTYP_DRIVER_ENABLE;
                    outputType[6] = OutputType.OUTTYP_DRIVER_RESET;
                    outputType[7] = OutputType.OUTTYP_DRIVER_HIRES;

                }
            }
        }

        //VARIABILI SPECIFICHE PER CALCOLI CON QUOTE
        #region
        public enum CoefConversioneEncoder
        {
            /// <summary>
            /// Each member name carries the same number that CambiaProfilo writes into MoltEncoder,
            /// except EncoderDiv256su256, which pairs with 0 and with the SA180's 160.
            /// </summary>
            EncoderDiv256su256 = 0, EncoderDiv32su256 = 1, EncoderDiv91su256 = 2, EncoderDiv163su256 = 3, EncoderDiv189su256 = 4
        };

        //TIPI INPUT ED OUTPUT

        public enum InputType
        {
            /// <summary>
            /// Values are written out explicitly, so reordering the members does not change them. 0
            /// is also the value every fresh inputType entry holds.
            /// </summary>
            INTYP_NOT_USED = 0,
            INTYP_START = 1,
            INTYP_DOOROPENED_TDC = 2,
            INTYP_JOB_SELECTOR = 3,
            INTYP_PHASE_SELECTOR = 4,
            INTYP_BASKET_1 = 5,
            INTYP_BASKET_2 = 6,
            INTYP_BASKET_3 = 7,
            INTYP_RESET = 8,
            INTYP_DOORCLOSED_FREEZE = 9,
            INTYP_ENABLE_1 = 10,
            INTYP_ENABLE_2 = 11,
            INTYP_ENABLE_3 = 12,
            INTYP_AUX_TEST_SIGNAL_1 = 13,
            INTYP_AUX_TEST_SIGNAL_2 = 14,
            INTYP_AUX_TEST_SIGNAL_3 = 15,
            INTYP_MOLT_IND_GOREST = 16,
            INTYP_MOLT_AVA_GOTDC = 17,
            INTYP_MANUTENZIONE = 18,
            INTYP_SLIDEOK = 19,
            INTYP_START_PULSE = 20,
            INTYP_NO_ALLARM = 21,
            INTYP_SAFETY_OK = 22,
            INTYP_PRESET = 23,
            INTYP_FLIPFLOP_ENABLE = 24,
            INTYP_PEZZOFINITO = 25,
            INTYP_MODE_SELECTOR = 26,
            INTYP_FREE27 = 27,
            INTYP_EVENT_INPUT = 28,
            INTYP_DRIVER_ACTIVE = 29,
            INTYP_DRIVER_NOFAULT = 30,
            INTYP_DRIVER_IN_POS = 31,
            INTYP_PRESENZA_ARIA = 32, //Porta mobile: Sensore pressione pronta
            INTYP_FREE33 = 33,
            INTYP_FREE34 = 34,
            INTYP_FREE35 = 35,
            INTYP_FREE36 = 36,
            INTYP_FREE37 = 37,
            INTYP_FREE38 = 38,
            INTYP_FREE39 = 39,
            INTYP_FREE40 = 40,
            INTYP_PTL_INPUT = 41,
            INTYP_FREE42 = 42,
            INTYP_FREE43 = 43,
            INTYP_FREE44 = 44,
            INTYP_FREE45 = 45,
            INTYP_FREE46 = 46,
            INTYP_FREE47 = 47,
            INTYP_MAIN_SWITCH = 48,
            INTYP_FREE49 = 49,
            INTYP_FREE50 = 50,
            INTYP_FREE51 = 51,
            INTYP_FREE52 = 52,
            INTYP_FREE53 = 53,
            INTYP_FREE54 = 54,
            INTYP_FREE55 = 55
        };
        public enum OutputType
        {
            /// <summary>
            /// As with InputType, 0 is the value every fresh outputType entry holds, and it means
            /// the slot has no function.
            /// </summary>
            OUTTYP_NOT_USED = 0,
            OUTTYP_GOOD_LIGHT = 1,
            OUTTYP_RED_LIGHT_1 = 2,
            OUTTYP_RED_LIGHT_2 = 3,
            OUTTYP_RED_LIGHT_3 = 4,
            OUTTYP_PRESS_WORKING = 5,
            OUTTYP_CLOSE_DOOR = 6,
            OUTTYP_BUZZER = 7,
            OUTTYP_TEST_OUTPUT = 8,
            OUTTYP_CONTACT = 9,
            OUTTYP_SET_POINT_1 = 10,
            OUTTYP_SET_POINT_2 = 11,
            OUTTYP_SET_POINT_3 = 12,
            OUTTYP_PHASE_BIT = 13,
            OUTTYP_JOB_BIT = 14,
            OUTTYP_MANUAL = 15,
            OUTTYP_FRENO_COMPLETO = 16,
            OUTTYP_RETURN_RDYLIGHT = 17,
            OUTTYP_READY = 18,
            OUTTYP_OPEN_GOODBOX = 19,
            OUTTYP_LIGHT = 20,
            OUTTYP_SLIDELOCK = 21,
            OUTTYP_OPEN_DOOR = 22,
            OUTTYP_RESETSAFETY = 23,
            OUTTYP_HOLDER_SUP = 24,
            OUTTYP_HOLDER_INF = 25,
            OUTTYP_DRIVER_HIRES = 26,
            OUTTYP_FAULT = 27,
            OUTTYP_REST = 28,
            OUTTYP_FULLYRETRACTED = 29,
            OUTTYP_DRIVER_RESET = 30,
            OUTTYP_DRIVER_ENABLE = 31,
            OUTTYP_RESULT_OK = 32,
            OUTTYP_RESULT_NOK_1 = 33,
            OUTTYP_WORKING = 34,
            OUTTYP_FREE_35 = 35,
            OUTTYP_PULS_ENABLED = 36,

            OUTTYP_MOTOR_FAN = 37,
            OUTTYP_FREE_38 = 38,
            OUTTYP_FREE_39 = 39,
            OUTTYP_ACCESSO_OK = 40,
            OUTTYP_ACCESSO_VIETATO = 41,
            OUTTYP_FREE_42 = 42,
            OUTTYP_FREE_43 = 43,
            OUTTYP_FREE_44 = 44,
            OUTTYP_FREE_45 = 45,
            OUTTYP_FREE_46 = 46,
            OUTTYP_FREE_47 = 47,
            OUTTYP_PTL_LIGHT = 48,
            OUTTYP_FREE_49 = 49,
            OUTTYP_FREE_50 = 50,
            OUTTYP_FREE_51 = 51,
            /// <summary>
            /// From here on the digits in each member name are one more than its value, so
            /// OUTTYP_FREE_53 is 52. The value is what gets stored in outputType.
            /// </summary>
            OUTTYP_FREE_53 = 52,
            OUTTYP_FREE_54 = 53,
            OUTTYP_FREE_55 = 54,
            OUTTYP_FREE_56 = 55
        };

        /// <summary>
        /// Only NonElectric (0) takes the non-electric path. PressaSA120, PressaSA22 and PressaPA1
        /// have no case in CambiaProfilo's switch.
        /// </summary>
        public enum CylinderType
        {
            NonElectric = 0,
            PressaSA300_420 = 1,
            PressaSA300_600 = 2,
            PressaSA200_420 = 3,
            PressaSA200_600 = 4,
            PressaSA180_250 = 5,
            PressaSA180_420 = 6,
            PressaSA180_600 = 7,
            PressaSA120 = 8,
            PressaSA100_denti_dritti_250 = 9,
            PressaSA100_250 = 10,
            PressaSA100_265 = 11,
            PressaSA100_420 = 12,
            PressaSA70_250_P30_P45 = 13,
            PressaSA70_420_P30_P45 = 14,
            PressaSA70_until_July2016_P32_P44 = 15,
            PressaSA50_250 = 16,
            PressaSA50_265 = 17,
            PressaSA50_420 = 18,
            PressaSA50_436 = 19,
            PressaSA40_435 = 20,
            PressaSA25 = 21,
            PressaSA22 = 22,
            PressaSA15 = 23,
            PressaSA10_300 = 24,
            PressaSA10_420 = 25,
            PressaPA5 = 26,
            PressaPA2 = 27,
            PressaPA1 = 28,
            PressaSA10_300_BMH140 = 29,
            PressaCALNORA25 = 30,
            PressaSHS = 31,
            

        }

        #endregion

        //VARIABILI SPECIFICHE DEI PROFILI
        #region
        public enum PresetType
        {
            /// <summary>
            /// SoloCatena is 0 and is the field default. The Lannodex members are 7 to 9 and are
            /// grouped by the MOP, Meccanica and Lannodex properties below.
            /// </summary>
            SoloCatena = 0, ConFotoelettriche = 1, Con_Porta_Mobile = 2, ConSoloBimanuale = 3, ConBlocchiPiastra = 4, MOP = 5,
            /// <summary>
            /// The Lannodex members are tested by equality, not as a range, so a new member
            /// numbered 10 would not be counted by the Lannodex property.
            /// </summary>
            Meccanica = 6, LannodexMOP = 7, LannodexMOPslide = 8, LannodexSchmidt = 9
        }
        #endregion

        //Funzioni per profili
        #region
        public void CambiaProfilo(CylinderType Cilindro, PresetType Macchina)
        {
            // Order matters here. The two choices are stored first, history and time format are
            // reset, the I/O map is rebuilt, the tolerances are set, and only then are the
            // per-model limits loaded. Calling it again with the same arguments produces the same
            // result for every field it writes.
            TipoElettroPressa = Cilindro;
            TipoMacchina = Macchina;
            // Both resets happen for any cylinder, before the NonElectric return.
            MemoriaStory = 0;
            FormatoOra = 0;
            
            // Must come after the two assignments above, because ConfigInputsOutputs reads them.
            // Moved earlier, it would build the layout of the previous profile.
            this.ConfigInputsOutputs();

            HiPrecisionInPos = 8;
            LowPrecisionInPos = 200;

            // NonElectric returns after three fields. The switch fields keep the previous
            // profile's values. For example, going from PressaSA100_250 to NonElectric leaves
            // CorsaUtile at 251 and ForzaMassimaN at 100000.
            if (TipoElettroPressa == CylinderType.NonElectric)
            {
                ForzaDiInizioN = 500;
                ForzaInChilonewton = false;
                decimaliForza = 0;
                return;
            }

            // Each case assigns the same 15 fields, from SensoreTemperatura to QuotaIngrassaggio.
            // There is no default branch, so a model without a case leaves all 15 unchanged.
            switch (TipoElettroPressa)
            {
                // The two SA300 models differ only in CorsaUtile, 601 for SA300_600 and 421 for
                // SA300_420.
                case CylinderType.PressaSA300_600:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 100;
                    GEARdenom5 = 4;
                    MoltEncoder = 189;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv189su256;
                    ForzaInChilonewton = true;
                    ForzaMassimaN = 300000;
                    decimaliForza = 1;
                    AccelerazioneMassima = 0.8;
                    DecelerazioneMassima = 0.4;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 100;
                    CorsaUtile = 601;
                    ForzaDiInizioN = 1000;
                    QuotaIngrassaggio = 0;
                    break;
                case CylinderType.PressaSA300_420:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 100;
                    GEARdenom5 = 4;
                    MoltEncoder = 189;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv189su256;
                    ForzaInChilonewton = true;
                    ForzaMassimaN = 300000;
                    decimaliForza = 1;
                    AccelerazioneMassima = 0.8;
                    DecelerazioneMassima = 0.4;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 100;
                    CorsaUtile = 421;
                    ForzaDiInizioN = 1000;
                    QuotaIngrassaggio = 0;
                    break;
                // The two SA200 models differ only in CorsaUtile. MoltEncoder 0 pairs with
                // EncoderDiv256su256.
                case CylinderType.PressaSA200_600:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 150;
                    GEARdenom5 = 6;
                    MoltEncoder = 0;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv256su256;
                    ForzaInChilonewton = true;
                    ForzaMassimaN = 200000;
                    decimaliForza = 1;
                    AccelerazioneMassima = 0.6;
                    DecelerazioneMassima = 0.6;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 100;
                    CorsaUtile = 601;
                    ForzaDiInizioN = 1000;
                    QuotaIngrassaggio = 0;
                    break;
                case CylinderType.PressaSA200_420:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 150;
                    GEARdenom5 = 6;
                    MoltEncoder = 0;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv256su256;
                    ForzaInChilonewton = true;
                    ForzaMassimaN = 200000;
                    decimaliForza = 1;
                    AccelerazioneMassima = 0.6;
                    DecelerazioneMassima = 0.6;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 100;
                    CorsaUtile = 421;
                    ForzaDiInizioN = 1000;
                    QuotaIngrassaggio = 0;
                    break;
                case CylinderType.PressaSA180_420:
                    // 160 has no CoefConversioneEncoder member, and the converter sends it with no
                    // encoder bits, as it sends 0: the SA180 cases take EncoderDiv256su256, the
                    // value a new profile holds.
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 85;
                    GEARdenom5 = 45;
                    MoltEncoder = 160;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv256su256;
                    ForzaInChilonewton = true;
                    ForzaMassimaN = 180000;
                    decimaliForza = 1;
                    AccelerazioneMassima = 0.2;
                    DecelerazioneMassima = 0.2;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 100;
                    CorsaUtile = 421;
                    ForzaDiInizioN = 1000;
                    QuotaIngrassaggio = 0;
                    break;
                case CylinderType.PressaSA180_600:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 85;
                    GEARdenom5 = 45;
                    MoltEncoder = 160;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv256su256;
                    ForzaInChilonewton = true;
                    ForzaMassimaN = 180000;
                    decimaliForza = 1;
                    AccelerazioneMassima = 0.2;
                    DecelerazioneMassima = 0.2;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 100;
                    CorsaUtile = 601;
                    ForzaDiInizioN = 1000;
                    QuotaIngrassaggio = 0;
                    break;
                // The three SA180 models share every value except CorsaUtile, which is 421, 601 or
                // 251.
                case CylinderType.PressaSA180_250:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 85;
                    GEARdenom5 = 45;
                    MoltEncoder = 160;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv256su256;
                    ForzaInChilonewton = true;
                    ForzaMassimaN = 180000;
                    decimaliForza = 1;
                    AccelerazioneMassima = 0.2;
                    DecelerazioneMassima = 0.2;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 100;
                    CorsaUtile = 251;
                    ForzaDiInizioN = 1000;
                    QuotaIngrassaggio = 0;
                    break;
                // SA100_250 and SA100_420 differ only in CorsaUtile. SA100_265 also changes
                // QuotaIngrassaggio to 48.
                case CylinderType.PressaSA100_250:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 100;
                    GEARdenom5 = 20;
                    MoltEncoder = 91;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv91su256;
                    ForzaInChilonewton = false;
                    ForzaMassimaN = 100000;
                    decimaliForza = 0;
                    AccelerazioneMassima = 0.9;
                    DecelerazioneMassima = 1;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 56;
                    CorsaUtile = 251;
                    ForzaDiInizioN = 500;
                    QuotaIngrassaggio = 34;
                    break;
                case CylinderType.PressaSA100_265:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 100;
                    GEARdenom5 = 20;
                    MoltEncoder = 91;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv91su256;
                    ForzaInChilonewton = false;
                    ForzaMassimaN = 100000;
                    decimaliForza = 0;
                    AccelerazioneMassima = 0.9;
                    DecelerazioneMassima = 1;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 56;
                    CorsaUtile = 266;
                    ForzaDiInizioN = 500;
                    QuotaIngrassaggio = 48;
                    break;
                case CylinderType.PressaSA100_420:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 100;
                    GEARdenom5 = 20;
                    MoltEncoder = 91;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv91su256;
                    ForzaInChilonewton = false;
                    ForzaMassimaN = 100000;
                    decimaliForza = 0;
                    AccelerazioneMassima = 0.9;
                    DecelerazioneMassima = 1;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 56;
                    CorsaUtile = 421;
                    ForzaDiInizioN = 500;
                    QuotaIngrassaggio = 34;
                    break;
                // Matches SA100_250 except for GEARdenom5 22 and MoltEncoder 163 with
                // EncoderDiv163su256.
                case CylinderType.PressaSA100_denti_dritti_250:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 100;
                    GEARdenom5 = 22;
                    MoltEncoder = 163;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv163su256;
                    ForzaInChilonewton = false;
                    ForzaMassimaN = 100000;
                    decimaliForza = 0;
                    AccelerazioneMassima = 0.9;
                    DecelerazioneMassima = 1;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 56;
                    CorsaUtile = 251;
                    ForzaDiInizioN = 500;
                    QuotaIngrassaggio = 34;
                    break;
                case CylinderType.PressaSA70_250_P30_P45:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 170;
                    GEARdenom5 = 3;
                    MoltEncoder = 189;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv189su256;
                    ForzaInChilonewton = false;
                    ForzaMassimaN = 70000;
                    decimaliForza = 0;
                    AccelerazioneMassima = 0.5;
                    DecelerazioneMassima = 0.6;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 56;
                    CorsaUtile = 251;
                    ForzaDiInizioN = 500;
                    QuotaIngrassaggio = 34;
                    break;
                case CylinderType.PressaSA70_420_P30_P45:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 170;
                    GEARdenom5 = 3;
                    MoltEncoder = 189;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv189su256;
                    ForzaInChilonewton = false;
                    ForzaMassimaN = 70000;
                    decimaliForza = 0;
                    AccelerazioneMassima = 0.5;
                    DecelerazioneMassima = 0.6;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 56;
                    CorsaUtile = 421;
                    ForzaDiInizioN = 500;
                    QuotaIngrassaggio = 34;
                    break;
                // Compared with the SA70 P30_P45 models, this one uses GEARdenom5 32 instead of 3,
                // SpeedMaxMMSEC 200 instead of 170, and higher acceleration and deceleration.
                case CylinderType.PressaSA70_until_July2016_P32_P44:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 200;
                    GEARdenom5 = 32;
                    MoltEncoder = 189;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv189su256;
                    ForzaInChilonewton = false;
                    ForzaMassimaN = 70000;
                    decimaliForza = 0;
                    AccelerazioneMassima = 0.8;
                    DecelerazioneMassima = 0.9;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 56;
                    CorsaUtile = 251;
                    ForzaDiInizioN = 500;
                    QuotaIngrassaggio = 34;
                    break;
                // SA50_250 uses DecelerazioneMassima 0.6, while the other three SA50 models use
                // 0.8.
                case CylinderType.PressaSA50_250:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 250;
                    GEARdenom5 = 1;
                    MoltEncoder = 0;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv256su256;
                    ForzaInChilonewton = false;
                    ForzaMassimaN = 50000;
                    decimaliForza = 0;
                    AccelerazioneMassima = 0.7;
                    DecelerazioneMassima = 0.6;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 56;
                    CorsaUtile = 251;
                    ForzaDiInizioN = 500;
                    QuotaIngrassaggio = 34;
                    break;
                case CylinderType.PressaSA50_265:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 250;
                    GEARdenom5 = 1;
                    MoltEncoder = 0;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv256su256;
                    ForzaInChilonewton = false;
                    ForzaMassimaN = 50000;
                    decimaliForza = 0;
                    AccelerazioneMassima = 0.7;
                    DecelerazioneMassima = 0.8;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 56;
                    CorsaUtile = 266;
                    ForzaDiInizioN = 500;
                    QuotaIngrassaggio = 48;
                    break;
                case CylinderType.PressaSA50_420:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 250;
                    GEARdenom5 = 1;
                    MoltEncoder = 0;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv256su256;
                    ForzaInChilonewton = false;
                    ForzaMassimaN = 50000;
                    decimaliForza = 0;
                    AccelerazioneMassima = 0.7;
                    DecelerazioneMassima = 0.8;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 56;
                    CorsaUtile = 421;
                    ForzaDiInizioN = 500;
                    QuotaIngrassaggio = 34;
                    break;
                // SA50_436 is the only case with QuotaIngrassaggio 50.
                case CylinderType.PressaSA50_436:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 250;
                    GEARdenom5 = 1;
                    MoltEncoder = 0;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv256su256;
                    ForzaInChilonewton = false;
                    ForzaMassimaN = 50000;
                    decimaliForza = 0;
                    AccelerazioneMassima = 0.7;
                    DecelerazioneMassima = 0.8;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 56;
                    CorsaUtile = 437;
                    ForzaDiInizioN = 500;
                    QuotaIngrassaggio = 50;
                    break;
                // Matches the SA50 models except for ForzaMassimaN 40000, CorsaUtile 436 and
                // QuotaIngrassaggio 48.
                case CylinderType.PressaSA40_435:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 250;
                    GEARdenom5 = 1;
                    MoltEncoder = 0;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv256su256;
                    ForzaInChilonewton = false;
                    ForzaMassimaN = 40000;
                    decimaliForza = 0;
                    AccelerazioneMassima = 0.7;
                    DecelerazioneMassima = 0.8;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 56;
                    CorsaUtile = 436;
                    ForzaDiInizioN = 500;
                    QuotaIngrassaggio = 48;
                    break;
                // SA25 and SA15 share force-independent values such as CorsaUtile 301 and
                // QuotaIngrassaggio 100, but differ in speed (130 vs 220) and GEARdenom5 (18 vs
                // 26).
                case CylinderType.PressaSA25:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 130;
                    GEARdenom5 = 18;
                    MoltEncoder = 0;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv256su256;
                    ForzaInChilonewton = false;
                    ForzaMassimaN = 25000;
                    decimaliForza = 0;
                    AccelerazioneMassima = 1.5;
                    DecelerazioneMassima = 1.5;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 12;
                    CorsaUtile = 301;
                    ForzaDiInizioN = 250;
                    QuotaIngrassaggio = 100;
                    break;
                case CylinderType.PressaSA15:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 220;
                    GEARdenom5 = 26;
                    MoltEncoder = 0;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv256su256;
                    ForzaInChilonewton = false;
                    ForzaMassimaN = 15000;
                    decimaliForza = 0;
                    AccelerazioneMassima = 1.5;
                    DecelerazioneMassima = 1.5;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 12;
                    CorsaUtile = 301;
                    ForzaDiInizioN = 250;
                    QuotaIngrassaggio = 100;
                    break;
                // Matches SA10_300 except for SpeedMaxMMSEC, which is 185 here instead of 250.
                case CylinderType.PressaSA10_300_BMH140:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 185;
                    GEARdenom5 = 1;
                    MoltEncoder = 0;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv256su256;
                    ForzaInChilonewton = false;
                    ForzaMassimaN = 10000;
                    decimaliForza = 0;
                    AccelerazioneMassima = 1.5;
                    DecelerazioneMassima = 1.5;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 12;
                    CorsaUtile = 301;
                    ForzaDiInizioN = 250;
                    QuotaIngrassaggio = 100;
                    break;
                case CylinderType.PressaSA10_300:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 250;
                    GEARdenom5 = 1;
                    MoltEncoder = 0;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv256su256;
                    ForzaInChilonewton = false;
                    ForzaMassimaN = 10000;
                    decimaliForza = 0;
                    AccelerazioneMassima = 1.5;
                    DecelerazioneMassima = 1.5;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 12;
                    CorsaUtile = 301;
                    ForzaDiInizioN = 250;
                    QuotaIngrassaggio = 100;
                    break;
                case CylinderType.PressaSA10_420:
                    SensoreTemperatura = true;
                    SpeedMaxMMSEC = 250;
                    GEARdenom5 = 1;
                    MoltEncoder = 0;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv256su256;
                    ForzaInChilonewton = false;
                    ForzaMassimaN = 10000;
                    decimaliForza = 0;
                    AccelerazioneMassima = 1.5;
                    DecelerazioneMassima = 1.5;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 12;
                    CorsaUtile = 421;
                    ForzaDiInizioN = 250;
                    QuotaIngrassaggio = 100;
                    break;
                case CylinderType.PressaPA5:
                    // SensoreTemperatura is false only for PA5, PA2, SHS and CALNORA25. Every
                    // other electric case sets it true.
                    SensoreTemperatura = false;
                    SpeedMaxMMSEC = 265;
                    GEARdenom5 = 1;
                    MoltEncoder = 0;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv256su256;
                    ForzaInChilonewton = false;
                    ForzaMassimaN = 5000;
                    // The force stays in newtons (ForzaInChilonewton false) but with one decimal
                    // place.
                    decimaliForza = 1;
                    AccelerazioneMassima = 2.25;
                    DecelerazioneMassima = 2.5;
                    // PA5, PA2 and SHS all use BassaForzaN 500 and ForzaDiInizioN 5.
                    BassaForzaN = 500;
                    CorrenteMotoreA = 15;
                    CorsaUtile = 281;
                    ForzaDiInizioN = 5;
                    // QuotaIngrassaggio can be negative. PA5 and PA2 use -10 and CALNORA25 uses
                    // -7, so code reading it must not treat a negative value as unset.
                    QuotaIngrassaggio = -10;
                    break;
                case CylinderType.PressaPA2:
                    SensoreTemperatura = false;
                    SpeedMaxMMSEC = 265;
                    GEARdenom5 = 1;
                    MoltEncoder = 0;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv256su256;
                    ForzaInChilonewton = false;
                    ForzaMassimaN = 2000;
                    decimaliForza = 1;
                    AccelerazioneMassima = 2.25;
                    DecelerazioneMassima = 2.5;
                    BassaForzaN = 500;
                    CorrenteMotoreA = 6;
                    CorsaUtile = 281;
                    ForzaDiInizioN = 5;
                    QuotaIngrassaggio = -10;
                    break;
                // Shares the PA5/PA2 motion values, but has CorsaUtile 221 and QuotaIngrassaggio
                // 0.
                case CylinderType.PressaSHS:
                    SensoreTemperatura = false;
                    SpeedMaxMMSEC = 265;
                    GEARdenom5 = 1;
                    MoltEncoder = 0;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv256su256;
                    ForzaInChilonewton = false;
                    ForzaMassimaN = 3000;
                    decimaliForza = 1;
                    AccelerazioneMassima = 2.25;
                    DecelerazioneMassima = 2.5;
                    BassaForzaN = 500;
                    CorrenteMotoreA = 7;
                    CorsaUtile = 221;
                    ForzaDiInizioN = 5;
                    QuotaIngrassaggio = 0;
                    break;
                case CylinderType.PressaCALNORA25:
                    SensoreTemperatura = false;
                    SpeedMaxMMSEC = 160;
                    // CALNORA25 is the only model using EncoderDiv32su256, and it has the largest
                    // GEARdenom5 in the table.
                    GEARdenom5 = 125;
                    MoltEncoder = 32;
                    CoefConvEncoder = CoefConversioneEncoder.EncoderDiv32su256;
                    ForzaInChilonewton = false;
                    ForzaMassimaN = 22000;
                    decimaliForza = 0;
                    AccelerazioneMassima = 1.5;
                    DecelerazioneMassima = 1.5;
                    BassaForzaN = 5000;
                    CorrenteMotoreA = 12;
                    CorsaUtile = 281;
                    ForzaDiInizioN = 250;
                    // CALNORA25 gives 22000 N as its maximum force, and not a figure taken from
                    // its name.
                    QuotaIngrassaggio = -7;
                    break;
            }


        }

        //Queste Funzioni di utilità possono tornare comode nel codice, per capire al volo il tipo di macchina
        public bool MOP
        {
            get
            {
                // LannodexMOP counts as MOP and also as Lannodex, while LannodexMOPslide is
                // Lannodex but not MOP. These checks overlap, so testing one does not rule out
                // another.
                return (this.TipoMacchina == PresetType.MOP || this.TipoMacchina == PresetType.LannodexMOP);
            }
        }

        public bool Meccanica
        {
            get
            {
                // LannodexSchmidt is both Meccanica and Lannodex. Code testing Meccanica before
                // Lannodex catches it in the first test.
                return (this.TipoMacchina == PresetType.Meccanica || this.TipoMacchina == PresetType.LannodexSchmidt);
            }
        }

        public bool Lannodex
        {
            get
            {
                // True for LannodexMOP, LannodexMOPslide and LannodexSchmidt.
                return (this.TipoMacchina == PresetType.LannodexMOP || this.TipoMacchina == PresetType.LannodexMOPslide || this.TipoMacchina == PresetType.LannodexSchmidt);
            }
        }
        #endregion
    }


}
