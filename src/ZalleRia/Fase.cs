/*
 * Holds a named list of Controllo items and builds a copy whose list is filled by calling Clona on
 * each item in order.
 */
using System.Collections.Generic;

namespace ZalleRia
{
    public class Fase
    {
        public List<Controllo> Controlli = new List<Controllo>();

        public string Name { get; }

        public Fase(string name)
        {
            Name = name;
        }

        public Fase Clona()
        {
            // The copy starts with its own empty list, so adding to or removing from it leaves
            // this list unchanged.
            Fase copia = new Fase(Name);
            foreach (Controllo c in Controlli)
            {
                copia.Controlli.Add(c.Clona());
            }
            return copia;
        }
    }
}
