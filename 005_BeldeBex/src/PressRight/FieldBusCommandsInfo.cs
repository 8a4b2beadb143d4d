using Alfamatic.Common;
using Alfamatic.Common.Communication;
using Alfamatic.Common.Communication.Protocols;
using Alfamatic.Common.Communication.Protocols.MarcoPressRightV1Protocol;
using Alfamatic.Common.Lib;
using Alfamatic.Common.Lib.ActivityLogger;
using Alfamatic.Common.Lib.Async;
using Alfamatic.Common.Planning;
using PressRight;
using System.ComponentModel;
using System.Windows.Forms;

namespace PressRight
{
    /// <summary>
    /// Name and description are set only here at construction, so callers cannot change them
    /// afterwards.
    /// </summary>
    public class FieldBusCommandsInfo
    {
        public string Name { get; private set; }
        public string Description { get; private set; }

        /// <summary>
        /// Both strings are stored as given, with no check for null or empty values.
        /// </summary>
        public FieldBusCommandsInfo(string name, string descr)
        {
            this.Name = name;
            this.Description = descr;
        }
    }
}
