using System.Web;

namespace E_Forms.WebApi.InternalObjects
{
    public class ApiConstants
    {
        /// <summary>
        /// MEDIA Type Json, compatible with cors
        /// </summary>
        public const string MEDIA_TYPE_JSON = "application/json";
        public const string MEDIA_TYPE_XML = "application/xml";
        /// <summary>
        /// Value named in DefaultValue attributes on contract strings. The attribute does not set
        /// the property itself.
        /// </summary>
        public const string STRING_DEFAULT_VALUE = "__NA";
    }
}
