namespace QuaraZo.Routing
{
    /// <summary>Whether the paths of a process split or join at a gateway (its definition's "direction").</summary>
    public enum GatewayDirection
    {
        Unspecified,
        Splitting,
        Joining
    }
}
