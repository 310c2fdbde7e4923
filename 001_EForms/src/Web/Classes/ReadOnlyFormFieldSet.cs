/*
 * Pairs an identifier with three name sets, which the constructor creates empty so callers can add
 * to them without null checks.
 */
using System.Collections.Generic;
using System.Web;

namespace E_Forms.Classes
{
    public class ReadOnlyFormFieldSet
    {
        public string UniqId { get; set; }
        /// <summary>
        /// Uses the default string comparer, so names are case-sensitive and adding a duplicate has
        /// no effect.
        /// </summary>
        public HashSet<string> Fields { get; set; }
        public HashSet<string> NonRepeatableFields { get; set; }
        public HashSet<string> RepeatableElementDefaultDataSet { get; set; }

        public ReadOnlyFormFieldSet()
        {
            Fields = new HashSet<string>();
            NonRepeatableFields = new HashSet<string>();
            RepeatableElementDefaultDataSet = new HashSet<string>();
        }
    }
}
