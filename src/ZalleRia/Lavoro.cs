using System.Collections.Generic;

namespace ZalleRia
{
    public class Lavoro
    {
        /// <summary>
        /// Phases run in list order, so insertion order matters.
        /// </summary>
        public List<Fase> Operazioni = new List<Fase>();

        // limite minimo di intervento en.66
        public double LimiteMinX;

        // limite massimo di intervento en.67
        public double LimiteMaxX;

        // valore di arresto en.87
        public double ValoreArrestoX;

        // valore di fine rapido en.68
        public double FineRapidoX;

        //valore di pre arresto en.88
        public double PreArrestoX;

        private string nome;

        public string Nome { get => nome; set => nome = value; }

        public Lavoro Clona()
        {
            // The copy takes the name and the five X positions as they are, and a list of its own
            // with a copy of each phase through Fase.Clona.
            Lavoro theNewOne = (Lavoro)MemberwiseClone();
            theNewOne.Operazioni = new List<Fase>();

            foreach (Fase f in Operazioni)
            {
                theNewOne.Operazioni.Add(f.Clona());
            }
            return theNewOne;

        }
    }
}
