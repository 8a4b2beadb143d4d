/*
 * Event argument types describing a change to the monitored register list: the added item, the
 * removed index, the two indices of a move, or nothing when the list was cleared.
 */
using System;
using PressRight;
using PRSetup2;

namespace PRsetup2
{
    public class ElementoAggiuntoEventArgs : EventArgs
    {
        public FieldBusRegisterTester Elemento { get; }

        public ElementoAggiuntoEventArgs(FieldBusRegisterTester elemento) => Elemento = elemento;
    }

    public class ElementoRimossoEventArgs : EventArgs
    {
        public int Indice { get; }

        public ElementoRimossoEventArgs(int indice) => Indice = indice;
    }

    public class ElementoSpostatoEventArgs : EventArgs
    {
        /// <summary>
        /// Indice1 is where the item was taken from and Indice2 is where it was reinserted, as
        /// SwapRegisters raises it.
        /// </summary>
        public int Indice1 { get; }
        public int Indice2 { get; }

        public ElementoSpostatoEventArgs(int indice1, int indice2)
        {
            Indice1 = indice1;
            Indice2 = indice2;
        }
    }

    public class ElementiEliminatiEventArgs : EventArgs
    {
        public ElementiEliminatiEventArgs()
        {

        }
    }
}
