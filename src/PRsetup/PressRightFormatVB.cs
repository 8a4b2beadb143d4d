/*
 * Subclass of PressRightVB adding only a public parameterless constructor.
 */
namespace PRsetup
{
    public class PressRightFormatVB : PressRightVB
    {
        public PressRightFormatVB()
        {
        }
    }
}
