namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// One variable of a bulk update posted to VariableController.BulkPostUpdateVariable: the variable (member) id and
    /// its place in the instance summary, set on each of its data set rows.
    /// </summary>
    public class VariableComplex
    {
        public int variableIds { get; set; }

        public short? indexedOrderInSummary { get; set; }
    }
}
