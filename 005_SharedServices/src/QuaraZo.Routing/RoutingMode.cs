namespace QuaraZo.Routing
{
    /// <summary>How a routing request reaches the routing engine.</summary>
    public enum RoutingMode
    {
        /// <summary>A submission of a form (a process started or a task submitted).</summary>
        Standard,
        /// <summary>An action on an instance from the administration pages (retry, skip, interrupt, cancel).</summary>
        Instance,
        /// <summary>A request the engine carries out in the background without the caller waiting.</summary>
        Asynchronous,
        /// <summary>The callback of an outside workflow that a step waited on.</summary>
        FROM_CALLBACK,
        /// <summary>A submission kept while the engine was throttled, sent again.</summary>
        OverflowRouting
    }
}
