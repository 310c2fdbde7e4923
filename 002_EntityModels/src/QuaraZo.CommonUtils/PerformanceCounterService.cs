using System;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace QuaraZo.CommonUtils
{
    /// <summary>The performance counters the web application and the routing engine service count into.</summary>
    public enum FormsPerformanceCounterType
    {
        /// <summary>Requests of the API to start a process.</summary>
        NumWorkflowRequest,
        /// <summary>Routing requests the web application handed to the routing engine and got answered.</summary>
        FormsRoutingRequestProcessed,
        /// <summary>Process instances the routing engine queued to start.</summary>
        WorkflowsStartedQueue,
        /// <summary>Tasks saved as a draft.</summary>
        SavedTaskSubmitted,
        /// <summary>Tasks submitted or saved.</summary>
        CompletedOrSavedTaskSubmitted
    }

    /// <summary>
    /// Counts into the Windows performance counters of the category <see cref="CategoryName"/> (a counter per
    /// <see cref="FormsPerformanceCounterType"/>, named as it), which the installer creates. Where the category is not
    /// installed (or the platform has no performance counters) nothing is counted.
    /// </summary>
    public class PerformanceCounterService
    {
        public const string CategoryName = "QuaraZo Forms";

        private static readonly PerformanceCounterService _Current = new PerformanceCounterService();
        private readonly ConcurrentDictionary<FormsPerformanceCounterType, PerformanceCounter> _Counters = new ConcurrentDictionary<FormsPerformanceCounterType, PerformanceCounter>();
        private readonly Lazy<bool> _Installed = new Lazy<bool>(() =>
        {
            try
            {
                return PerformanceCounterCategory.Exists(CategoryName);
            }
            catch (Exception e) when (e is InvalidOperationException || e is UnauthorizedAccessException || e is PlatformNotSupportedException || e is NotImplementedException)
            {
                return false;
            }
        });

        public static PerformanceCounterService Current
        {
            get { return _Current; }
        }

        /// <summary>Adds <paramref name="by"/> to the counter.</summary>
        public void Increment(FormsPerformanceCounterType counter, long by = 1)
        {
            if (!_Installed.Value)
            {
                return;
            }
            try
            {
                _Counters.GetOrAdd(counter, c => new PerformanceCounter(CategoryName, c.ToString(), false)).IncrementBy(by);
            }
            catch (InvalidOperationException e)
            {
                FormsLoggingService.Current.LogInfo("Performance counter " + counter + ": " + e.Message, "PerformanceCounterService");
            }
        }
    }
}
