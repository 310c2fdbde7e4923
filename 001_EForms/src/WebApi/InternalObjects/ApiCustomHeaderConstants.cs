/*
 * Holds a single string constant used as a custom HTTP header name.
 */
using System.Web;

namespace E_Forms.WebApi.InternalObjects
{
    public class ApiCustomHeaderConstants
    {
        public const string TOTAL_RECORD_COUNT = "X-LFFORMS-QUERYTIME";
    }
}
