/*
 * Builds a lookup table from numeric fieldbus command codes to a name and an Italian description,
 * held in a public dictionary. CreaLista must run first: until then the table is empty, and each
 * later call rebuilds it from scratch.
 */
using System.Collections.Generic;

namespace PressRight
{
    public class FieldBusCommands
    {
        /// <summary>
        /// Keyed by command code and filled only through Add, so it holds exactly the codes
        /// registered in CreaLista. Codes left out there, such as 5, 7 or 8, have no entry:
        /// indexing the dictionary with them throws KeyNotFoundException, while TryGetValue returns
        /// false.
        /// </summary>
        public readonly Dictionary<ushort, FieldBusCommandsInfo> List = new Dictionary<ushort, FieldBusCommandsInfo>();

        public void CreaLista(int protocol, int extension)
        {
            // Clearing first lets the method run more than once; otherwise Dictionary.Add below
            // would throw ArgumentException on the first code already present.
            List.Clear();
            // Codes run from 0 to 37 with gaps, and each name and description string is stored
            // exactly as given.
            Add(0, "Nessun comando", "Nessuna azione viene eseguita.");
            Add(1, "Fault reset", "Azzera la condizione di errore segnalata dal bit 3 del registro di stato.");
            Add(2, "Select job by code", "Seleziona il lavoro usando il codice nel buffer di testo all’indirizzo 45.");
            Add(3, "Select job by name", "Seleziona il lavoro usando il nome nel buffer di testo all’indirizzo 45.");
            Add(4, "Set part number", "Imposta il codice pezzo usando il testo nel buffer all’indirizzo 45.");
            Add(6, "Ask part number", "Annulla il codice pezzo inserito e riattiva la richiesta di inserimento.");
            Add(9, "Re-read registers", "Forza la rilettura dei parametri dal bus di campo.");
            Add(10, "Start", "Avvia il ciclo di lavoro; richiede che il bit Ready sia attivo.");
            Add(11, "Start to zero", "Riporta il cilindro alla posizione di zero fisico.");
            Add(12, "Start return", "Riporta il cilindro alla posizione di riposo.");
            Add(13, "Start to touch", "Avvia l’avanzamento lento fino al contatto con il pezzo.");
            Add(14, "Disable driver", "Disabilita il driver passando dallo stato RUN allo stato RDY.");
            Add(16, "Enable start", "Abilita lo strumento quando è richiesto il sistema di supervisione.");
            Add(17, "Disable start", "Disabilita lo strumento impedendo l’avvio di un ciclo.");
            Add(18, "Reset counters", "Azzera i contatori del lavoro agli indirizzi 97 e 99.");
            Add(19, "Halt", "Interrompe immediatamente il movimento in corso.");
            Add(20, "Stop / Abort", "Interrompe il ciclo e riporta il cilindro alla posizione di riposo.");
            Add(21, "Start simple movement", "Avvia un movimento usando posizione e velocità agli indirizzi 32 e 33.");
            Add(24, "Enable jog", "Abilita i comandi manuali di movimento.");
            Add(25, "Disable jog", "Disabilita i comandi manuali di movimento.");
            Add(26, "Stop jog movement", "Ferma il cilindro durante il movimento manuale.");
            Add(27, "Start jog forward", "Avvia il movimento manuale in avanti.");
            Add(28, "Start jog backward", "Avvia il movimento manuale indietro.");
            Add(29, "Set operator ID", "Imposta il codice operatore usando il testo nel buffer all’indirizzo 45.");
            Add(30, "Set order ID", "Imposta il numero d’ordine usando il testo nel buffer all’indirizzo 45.");
            Add(32, "Reset rejected", "Esegue il reset dopo uno scarto e permette la ripresa del ciclo.");
            Add(34, "Start without return", "Avvia il ciclo senza ritorno automatico; disponibile dalla versione 3.95.");
            Add(35, "Shift parameters", "Modifica le quote dei parametri usando la differenza all’indirizzo 1075; dalla versione 3.95.");
            Add(36, "Enable supervision system", "Attiva il controllo tramite sistema di supervisione; dalla versione 3.99.");
            Add(37, "Disable supervision system", "Disattiva il controllo tramite sistema di supervisione; dalla versione 3.99.");
        }

        /// <summary>
        /// Wraps the name and description in a FieldBusCommandsInfo and stores it under the code.
        /// Because this uses Dictionary.Add, registering the same code twice in one build throws
        /// ArgumentException instead of replacing the entry.
        /// </summary>
        private void Add(ushort comando, string nome, string descrizione)
        {
            List.Add(comando, new FieldBusCommandsInfo(nome, descrizione));
        }
    }
}
