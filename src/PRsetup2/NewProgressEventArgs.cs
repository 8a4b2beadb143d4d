/*
 * Carries one progress step for an update section; the constructor takes the current count before
 * the total, e.g. (section, 3, 10) means 3 of 10.
 */
namespace PRsetup2
{
    public class NewProgressEventArgs
    {
        public UpdateSections Section { get; internal set; }

        public int Total { get; internal set; }

        public int Actual { get; internal set; }

        public NewProgressEventArgs(UpdateSections caller, int status, int total)
        {
            Section = caller;
            Actual = status;
            Total = total;
        }
    }
}
