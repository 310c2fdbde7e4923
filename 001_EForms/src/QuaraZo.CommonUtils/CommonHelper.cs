using System;
using System.Collections.Generic;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// Helpers for work whose failure must not stop the caller: item by item, or an optional step.
    /// </summary>
    public static class CommonHelper
    {
        /// <summary>
        /// Runs the action; an exception it throws is traced as a warning and ignored (an optional step, e.g. a second way to read a value).
        /// </summary>
        public static void IgnoreExceptions(Action action)
        {
            WebCommonCtrls.CommonUtility.IgnoreExceptions(action);
        }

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
