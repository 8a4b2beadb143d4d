using System;



namespace PRSetup2
{
    //classe                RegisterShowMode
    //namespace             PRSetup2
    //nome file             RegisterShowMode.cs
    //tipologia             Classe
    //data modifica:        18.03.2016
    //versione codice:      1.00
    //descrizione:          classe per gestire, nei parametri della classe RegisterItem
    //                      la gestione dei registri, inizializzazione ecc...

    /// <summary>
    /// Classe di gestione per la visualizzazione in schermo del valori dei parametri (Registri)
    /// </summary>
    public class RegisterShowMode
    {

        /// <summary>
        /// Classificazione del Tipo di presentazione optata nel modo di ulista
        /// </summary>
        public enum type
        {
            UNDEFINITED = 0,
            UINT16 = 1,          
            INT16 = 2,            
	        BIT16 = 3,            
            UINT32 = 4,            
            INT32 = 5,            
            STRING15L = 6,  
            STRING24L = 7,          
            STRING28L = 8            
        }

        /// <summary>
        /// Tipo di presentazione/input per il valore nel parametro optato
        /// </summary>
        public type Type
        {
            get;
            private set;
        }


        /// <summary>
        /// Costruttore della classe, visualizzazione in ingresso come tipo
        /// </summary>
        /// <param name="type">Tipo di presentazione a schermo di tipo RegisterShowMode.type</param>
        public RegisterShowMode(type type)
        {
            this.Type = type;
        }

        /// <summary>
        /// Costruttore della classe, visualizzazione in ingresso come tipo
        /// </summary>
        /// <param name="type">Tipo di presentazione a schermo di tipo int</param>
        public RegisterShowMode(int type)
        {
            // Casting an int to the enum does not range-check, so a value such as 99 is stored as
            // it is. Name then reports it as "undefined".
            try
            {
                this.Type = (RegisterShowMode.type)type;
            }
            catch (Exception)
            {
                this.Type = RegisterShowMode.type.UNDEFINITED;
            }
        }

        /// <summary>
        /// Costruttore della classe, visualizzazione in ingresso come tipo
        /// </summary>
        /// <param name="type">Tipo di presentazione a schermo di tipo string</param>
        public RegisterShowMode(string type)
        {
            RegisterShowMode.type t;
            // TryParse matches member names case-sensitively and also accepts numeric text, so "4"
            // gives UINT32. Null, empty or unknown text returns false.
            if (Enum.TryParse(type, out t))
            {
                this.Type = t;
            }
            else
            {
                // Text that cannot be parsed maps to UNDEFINITED (0), the same value the enum uses
                // for "no format".
                this.Type = RegisterShowMode.type.UNDEFINITED;
            }
        }

        /// <summary>
        /// ToString
        /// </summary>
        /// <returns>Nome del tipo di presentazione</returns>
        public override string ToString()
        {
            return RegisterShowMode.Name(this.Type);
        }

        /// <summary>
        /// Name
        /// </summary>
        /// <param name="type">Tipo di presentazione come int</param>
        /// <returns>Nome del tipo di presentazione come string</returns>
        /// <usage>RegisterShowMode.Name(1)</usage>
        static public string Name(int type)
        {
            // Out-of-range ints are not rejected here. They fall to the default case and read
            // "undefined".
            return Name((RegisterShowMode.type)type);
        }

        /// <summary>
        /// Name
        /// </summary>
        /// <param name="type">Tipo di presentazione come RegisterShowMode.type</param>
        /// <returns>Nome del tipo di presentazione come string</returns>
        /// <usage>RegisterShowMode.Name(RegisterShowMode.type.UINT16)</usage>
        static public string Name(RegisterShowMode.type type)
        {
            // Only these display texts are returned. UNDEFINITED and any unlisted number share
            // "undefined", so the text alone cannot tell them apart.
            switch (type)
            {
                case RegisterShowMode.type.UINT16:      return "UInt16"; 
                case RegisterShowMode.type.INT16:       return "Int16";
                case RegisterShowMode.type.BIT16:       return "Binary 16 bit";
                case RegisterShowMode.type.UINT32:      return "UInt32";
                case RegisterShowMode.type.INT32:       return "Int32";
                case RegisterShowMode.type.STRING15L:   return "String15";
                case RegisterShowMode.type.STRING24L:   return "String24";
                case RegisterShowMode.type.STRING28L:   return "String28";
                default:    return "undefined";
            }
        }

        /// <summary>
        /// Valore del tipo di visualizzazione
        /// </summary>
        /// <returns>int</returns>
        public int Value
        {
            // Returns the raw enum number, so a value stored from an out-of-range int comes back
            // unchanged.
            get { return (int)this.Type; }
        }

        /// <summary>
        /// Conta il numero di elementi di tipo RegisterShowMode
        /// </summary>
        public static int Count
        {
            // The count includes UNDEFINITED, so it is 9 with the members above. Because the
            // values run from 0 to 8 without gaps, the count minus one is the highest valid value.
            get { return Enum.GetValues(typeof(RegisterShowMode.type)).Length; }
        }
    };

    
}
