namespace QuaraZo.EntityModels
{
    /// <summary>A value handed to a query on an external database, in the order its markers (@param1, @param2 ...) stand.</summary>
    public class ParameterDB
    {
        public string value { get; set; }
    }
}
