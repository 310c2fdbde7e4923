/*
 * Holds one attachment attribute's id, name and type, with its file names grouped as sequences of
 * strings.
 */
using System.Collections.Generic;

namespace QuaraZo.EntityModels
{
    public class AttributeData_Attachment
    {
        public int attribute_id { get; set; }
        public string attribute_name { get; set; }
        public IEnumerable<IEnumerable<string>> file_name { get; set; }
        public string attribute_type { get; set; }
    }
}
