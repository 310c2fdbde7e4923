namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The kind of an e-mail template (column cf_templates.templates_type).
    /// </summary>
    public enum EmailTemplateType
    {
        ParticipantEmail = 0,
        ValidationNotificationEmail = 1,
        AutomatedDigest = 2,
        TerminalNotification = 3,
        SuspendNotification = 4
    }
}
