/*
 * Carries a status report for one update section, with a name and an Info object stored as given
 * to the constructor.
 */
namespace PRsetup2
{
    public class NewStatusEventArgs
    {
        public UpdateSections Section { get; internal set; }

        public string Name { get; internal set; }

        public Info Info { get; internal set; }

        public NewStatusEventArgs(UpdateSections caller, string name, Info info)
        {
            Section = caller;
            Name = name;
            Info = info;
        }
    }
}
