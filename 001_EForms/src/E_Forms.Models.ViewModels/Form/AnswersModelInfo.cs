namespace E_Forms.Models.ViewModels.Form
{
    /// <summary>Whether a form page shows the answers (FAQ) panel of its business process, and where that panel reads from.</summary>
    public class AnswersModelInfo
    {
        public bool Visible { get; set; }
        public string BaseUri { get; set; }
        public int? GroupId { get; set; }
        public string GroupName { get; set; }
    }
}
