namespace FormsModel.RoutingModels
{
    /// <summary>
    /// An error the validation of a process's routing found (RoutingSavingInfo.RoutingErrors). Its users only carry the
    /// list; what each error holds is written where a caller reads it.
    /// </summary>
    public class RoutingValidationError
    {
    }
}
