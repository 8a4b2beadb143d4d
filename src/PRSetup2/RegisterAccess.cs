using System;



namespace PRSetup2
{

    //classe                RegisterAccess
    //namespace             PRSetup2
    //nome file             RegisterAccess.cs
    //tipologia             Classe
    //data modifica:        18.03.2016
    //versione codice:      1.00
    //descrizione:          classe per gestire, nei parametri della classe RegisterItem
    //                      la gestione dei registri, inizializzazione ecc...

    
    /// <summary>
    /// Classificazione dell'accesso al valore
    /// </summary>
    public class RegisterAccess
    {
        
        /// <summary>
        /// accesso definito
        /// </summary>
        private RegisterAccess.type accesso;

        /// <summary>
        /// Get del valore dell'enumerazione
        /// </summary>
        public int Value
        {
            // Returns the raw enum number, so an out-of-range int given to the int constructor
            // comes back unchanged.
            get { return (int)this.accesso; }
        }

        /// <summary>
        /// Get del Tipo di accesso ad un valore
        /// </summary>
        public RegisterAccess.type Type
        {
            get { return accesso; }
        }

        /// <summary>
        /// Enumerazione del tipo di accesso
        /// </summary>
        public enum type : int
        {
            READONLY = 0,
            WRITEONLY = 1,
            READWRITE = 2
        }

        /// <summary>
        /// Conta il numero di elementi enumerati
        /// </summary>
        public static int Count
        {
            // The count is 3 because the values run 0, 1, 2 without gaps, so a valid int lies in
            // the range 0 to Count - 1.
            get { return Enum.GetValues(typeof(RegisterAccess.type)).Length; }
        }

        /// <summary>
        /// Costruttore di RegisterAccess
        /// </summary>
        /// <param name="type">tipologia di accesso come RegisterAccess.type</param>
        public RegisterAccess(type type)
        {
            this.accesso = type;
        }

        /// <summary>
        /// Costruttore di RegisterAccess
        /// </summary>
        /// <param name="type">tipologia di accesso come int</param>
        public RegisterAccess(int type)
        {
            // No range check is made. A value such as 5 is stored and later named "?".
            this.accesso = (RegisterAccess.type)type;
        }
        
        /// <summary>
        /// Costruttore di RegisterAccess
        /// </summary>
        /// <param name="type">tipologia di accesso come string</param>
        public RegisterAccess(string type)
        {
            RegisterAccess.type t;
            // TryParse matches member names case-sensitively and also accepts numeric text, so "2"
            // gives READWRITE. Numeric text outside 0 to 2 still succeeds and is stored as it is.
            if (Enum.TryParse(type, out t))
            {
                this.accesso = t;
            }
            else
            {
                // Unparsable or null text falls back to READONLY, the most restrictive access. The
                // static GetRegisterAccess uses the same rule.
                this.accesso = RegisterAccess.type.READONLY;
            }
        }
        
        /// <summary>
        /// Restituisce il tipo di accesso come enumerato RegisterAccess.type impostato
        /// </summary>
        /// <param name="type">tipologia di accesso come string</param>
        /// <returns>tipo di accesso (READONLY se non riconosciuto)</returns>
        public static RegisterAccess.type GetRegisterAccess(string type)
        {
            RegisterAccess.type t;
            // This follows the same parsing and READONLY fallback as the string constructor, so
            // both give the same result for the same text.
            if (Enum.TryParse(type, out t))
            {
                return t;
            }
            else
            {
                return RegisterAccess.type.READONLY;
            }
        }
        
        /// <summary>
        /// Stampa la stringa del nome dell'accesso
        /// </summary>
        /// <returns>string del tipo di accesso</returns>
        public override string ToString()
        {
            return RegisterAccess.Name(this.accesso);
        }

        /// <summary>
        /// Restituisce il nome/string del tipo di accesso scelto
        /// </summary>
        /// <param name="accessType">Tipo di accesso come int</param>
        /// <usage>RegisterAccess.Name(1)</usage>
        /// <returns>string del tipo di accesso (se non esiste restituisce '?')</returns>
        static public string Name(int accessType)
        {
            // Out-of-range ints pass straight through and end in the default "?" case.
            return RegisterAccess.Name((RegisterAccess.type)accessType);
        }

        /// <summary>
        /// Restituisce il nome/string del tipo di accesso scelto
        /// </summary>
        /// <param name="type">Tipo di accesso come enumeratore di RegisterAccess.type</param>
        /// <usage>RegisterAccess.Name(RegisterAccess.type.READONLY)</usage>
        /// <returns>string del tipo di accesso (se non esiste restituisce '?')</returns>
        static public string Name(RegisterAccess.type type)
        {
            switch (type)
            {
                case RegisterAccess.type.READONLY:  return "Read only";
                case RegisterAccess.type.WRITEONLY: return "Write only";
                case RegisterAccess.type.READWRITE: return "Read/write";
                default:                            return "?";
            }
        }
    }
}
