namespace QuaraZo.EntityModels
{
    /// <summary>
    /// How tasks can be approved by e-mail.
    /// </summary>
    public enum EmailApprovalSetting
    {
        Link = 0
    }
}
