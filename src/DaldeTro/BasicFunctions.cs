using System.Text;

namespace DaldeTro
{
    /// <summary>
    /// Small text helpers shared by the tools (Tools.cs reads them through using static).
    /// </summary>
    public static class BasicFunctions
    {
        /// <summary>
        /// True when UTF-7 has to encode some character of text instead of writing it as it is;
        /// pos then holds the index of the first such character.
        /// </summary>
        public static bool toUTF7(string text, ref long pos)
        {
            for (int i = 0; i < text.Length; i++)
            {
                byte[] b = Encoding.UTF7.GetBytes(text.Substring(i, 1));
                if (b.Length != 1 || b[0] != text[i])
                {
                    pos = i;
                    return true;
                }
            }
            return false;
        }
    }
}
