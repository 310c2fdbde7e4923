namespace E_Forms.WebApi.Version1.DataContracts
{
    /// <summary>
    /// What BusinessProcessServices reads of a business process for one user; a BusinessProcessDC is made from it and
    /// adds the instance counts. Its members are BusinessProcessDC's, so one field selection serves both.
    /// </summary>
    public class BusinessProcessDCBase : BusinessProcessDC
    {
    }
}
