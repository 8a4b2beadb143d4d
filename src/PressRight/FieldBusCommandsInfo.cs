/*
 * Pairs a name with a description, both set only by the constructor and read-only elsewhere.
 */
using PressRight;
using System.ComponentModel;
using System.Windows.Forms;

namespace PressRight
{
    public class FieldBusCommandsInfo
    {
        public string Name { get; private set; }
        public string Description { get; private set; }

        /// <summary>
        /// Arguments are stored unchecked, so null or empty values pass through.
        /// </summary>
        public FieldBusCommandsInfo(string name, string descr)
        {
            this.Name = name;
            this.Description = descr;
        }
    }
}
