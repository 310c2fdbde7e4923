namespace FormsDataObjects.SaveToObnevio
{
    /// <summary>
    /// Where a scheduled report's file is saved in the document repository (report_email_scheduling.repository_configuration_json):
    /// the repository profile, the folder, the file type and the document's name.
    /// </summary>
    public class STLConf
    {
        /// <summary>The repository profile (cf_bp_lfrepo_profiles) that names the repository and how to sign in.</summary>
        public int? LfProfileId { get; set; }

        /// <summary>The folder the document goes to, from the repository's root.</summary>
        public string FolderPath { get; set; }

        /// <summary>The file type saved (the description of an <see cref="FormsModel.SharedContracts.ExportFileType"/>).</summary>
        public string SaveFormat { get; set; }

        /// <summary>The document's name (set when it is saved).</summary>
        public string DocumentName { get; set; }
    }
}
