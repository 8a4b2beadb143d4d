using System.Xml.Linq;

namespace PRsetup2
{
    class FontListGenerator
    {
        /// <summary>
        /// Every Font_File_Resource gets the same fixed first and last character codes, and
        /// elements without these children are left as they are. Save overwrites fileCirillici if
        /// it already exists.
        /// </summary>
        public void CreaXmlPerCirillici(string fileLatini, string fileCirillici)
        {

            // Carica l'XML
            var doc = XDocument.Load(fileLatini);

            // Trova tutti gli elementi Font_File_Resource
            var fonts = doc.Descendants("Font_File_Resource");

            foreach (var font in fonts)
            {
                // Cambia il valore di first_character
                var firstCharacter = font.Element("first_character");
                if (firstCharacter != null)
                {
                    firstCharacter.Value = "1025";
                }

                // Cambia il valore di last_character
                var lastCharacter = font.Element("last_character");
                if (lastCharacter != null)
                {
                    lastCharacter.Value = "1105";
                }
            }

            // Salva il file modificato
            doc.Save(fileCirillici);
        }
    }
}
