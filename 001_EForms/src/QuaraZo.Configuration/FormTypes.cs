namespace QuaraZo.Configuration
{
    /// <summary>
    /// What a form is to its process (column cf_forms.is_triggerform): a trigger form is the one whose submission
    /// starts the process through a message start event.
    /// </summary>
    public enum FormTypes
    {
        Trigger = 1
    }
}
