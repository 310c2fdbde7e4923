using System;
using System.Collections.Generic;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// Helpers for work done item by item, where one item's failure must not stop the others.
    /// </summary>
    public static class CommonHelper
    {
        /// <summary>
        /// Runs the task; an exception it throws is added to <paramref name="exceptionsOccurred"/> instead of thrown,
        /// so the caller can go on with the next item and report every failure at the end.
        /// </summary>
        public static void ExecuteTaskCollectingException(Action task, List<Exception> exceptionsOccurred)
        {
            try
            {
                task();
            }
            catch (Exception e)
            {
                exceptionsOccurred.Add(e);
            }
        }
    }
}
