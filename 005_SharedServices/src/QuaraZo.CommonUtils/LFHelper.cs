using WebCommonCtrls;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// Helpers of the query services.
    /// </summary>
    public class LFHelper
    {
        /// <summary>
        /// Replaces each item of <paramref name="items"/> equal to <paramref name="oldValue"/> (e.g. "self" in a list of
        /// user SIDs) by <paramref name="newValue"/>, in place.
        /// </summary>
        public static void ReplaceInArray(string[] items, string oldValue, string newValue)
        {
            StringUtility.ReplaceInArray(items, oldValue, newValue);
        }
    }
}
