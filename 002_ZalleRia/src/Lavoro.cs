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
            Lavoro theNewOne = new Lavoro();

            // Only the phases are copied, each through Fase.Clona; the name and the five X
            // positions are left at their defaults in the copy.
            foreach (Fase f in Operazioni)
            {
                theNewOne.Operazioni.Add(f.Clona());
            }
            return theNewOne;

        }
    }
}
