namespace QuaraZo.EntityModels
{
    /// <summary>
    /// Where a business process shows its answers (FAQ) group (cf_business_processes.faq_options): None (0) hides it;
    /// StartEvent shows it, with its answers count, on the start event's form.
    /// </summary>
    public enum faq_options
    {
        None = 0,
        StartEvent = 1
    }
}
