namespace QuaraZo.EntityModels.QueryObjects
{
    public enum ProcessComponents : int
    {
        Steps,
        RoutingObjects,
        RoutingObjectsWithFormMapped,
        Forms,
        Attributes,
        SubProcesses
    }
}
