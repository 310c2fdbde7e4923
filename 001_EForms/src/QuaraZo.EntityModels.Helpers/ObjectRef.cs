using System;
using System.Collections.Generic;

namespace QuaraZo.EntityModels.Helpers
{
    /// <summary>
    /// A value kept as a session variable (serialized with the session's variables): its entries by number, as text.
    /// </summary>
    [Serializable]
    public class ObjectRef
    {
        public Dictionary<long, string> dic_long_s { get; set; }
    }
}
