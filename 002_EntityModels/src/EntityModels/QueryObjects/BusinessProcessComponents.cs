namespace QuaraZo.EntityModels.QueryObjects
{
    public enum BusinessProcessComponents : int
    {
        Processes,
    }
}
