using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Runtime.CompilerServices;

namespace PRsetup
{
    /// <summary>
    /// Adds no members of its own and only inherits from PressRightVB.
    /// </summary>
    public class PressRightFormatVB : PressRightVB
    {
        public PressRightFormatVB()
        {
        }
    }
}
