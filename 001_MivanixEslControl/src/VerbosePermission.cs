/*
 * Holds one named, grouped permission flag with display text, and converts implicitly to bool as
 * its On value, so an instance can be tested directly in conditions.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Mivanix.EslControl
{
    public class VerbosePermission
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Group { get; set; }
        public string SubGroup { get; set; }
        public string Description { get; set; }
        public bool On { get; set; }

        public static implicit operator bool(VerbosePermission p)
        {
            return p.On;
        }
    }
}
