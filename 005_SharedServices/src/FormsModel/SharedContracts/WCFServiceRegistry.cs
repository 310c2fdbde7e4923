namespace FormsModel.SharedContracts
{
    /// <summary>
    /// Where each job of the routing engine service records its state on this server instance, so that a
    /// service call can verify which jobs run here.
    /// </summary>
    public static class WCFServiceRegistry
    {
        public static WCFServiceStatus AggregatedEmailNotification { get; set; }
        public static WCFServiceStatus AttachmentMigration { get; set; }
        public static WCFServiceStatus Caching { get; set; }
        public static WCFServiceStatus DataRetention { get; set; }
        public static WCFServiceStatus EmailApproval { get; set; }
        public static WCFServiceStatus EmailScheduledReports { get; set; }
        public static WCFServiceStatus EmailScheduledReportsTrigger { get; set; }
        public static WCFServiceStatus LFDSParticipantsSyncer { get; set; }
        public static WCFServiceStatus OverflowSubmission { get; set; }
        public static WCFServiceStatus Prediction { get; set; }
        public static WCFServiceStatus RATracing { get; set; }
        public static WCFServiceStatus RoutingAutoRetry { get; set; }
        public static WCFServiceStatus RoutingEngineThrottler { get; set; }
        public static WCFServiceStatus Timer { get; set; }
    }
}
