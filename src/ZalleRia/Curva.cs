/*
 * Keeps a curve as an ordered list of immutable x,y points. Each point is added to the end of the
 * list, either as a ready Punto or built from two coordinates.
 */
using System.Collections.Generic;

namespace ZalleRia
{
    public class Punto
    {
        public Punto(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double Y { get; }
        public double X { get; }
    }
    public class Curva
    {
        private Fase Fase;

        public Curva()
        {
            Fase = new Fase("CIAO");
        }
        /// <summary>
        /// Both AggiungiPunto overloads append to whatever list this property holds, so a list
        /// assigned here receives every later point.
        /// </summary>
        public List<Punto> Punti { get => punti; set => punti = value; }

        private List<Punto> punti = new List<Punto>();

        public void AggiungiPunto(Punto p)
        {
            Punti.Add(p);
        }

        public void AggiungiPunto(double x, double y)
        {
            Punti.Add(new Punto(x, y));
        }
    }
}
