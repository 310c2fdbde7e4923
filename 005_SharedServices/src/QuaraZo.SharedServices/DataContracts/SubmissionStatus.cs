namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// The state of a form submission, as its status column holds it: saved as a draft, or submitted
    /// (the instance queries match submitters on status 2).
    /// </summary>
    public enum SubmissionStatus
    {
        DRAFT = 1,
        SUBMITTED = 2
    }
}
