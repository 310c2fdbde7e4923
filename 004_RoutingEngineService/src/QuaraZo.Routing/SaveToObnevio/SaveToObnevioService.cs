using System;
using System.IO;
using FormsDataObjects.SaveToObnevio;
using Obnevio.RepositoryAccess;
using QuaraZo.EntityModels;
using QuaraZo.CommonUtils;

namespace QuaraZo.Routing
{
    /// <summary>
    /// Saves files to a folder of the document repository, signing in with a repository profile (cf_bp_lfrepo_profiles):
    /// the scheduled reports' files, and the documents of the process steps that save to the repository.
    /// </summary>
    public class SaveToObnevioService
    {
        /// <summary>The repository profile the service signs in with.</summary>
        public int STLRepositoryId { get; set; }

        /// <summary>
        /// Saves the file <paramref name="filePath"/> as the document <see cref="STLConf.DocumentName"/> in the folder
        /// <see cref="STLConf.FolderPath"/> of the repository that the configuration's profile names.
        /// </summary>
        public void SaveFileToObnevio(STLConf configuration, string filePath)
        {
            if (configuration.LfProfileId.HasValue)
            {
                STLRepositoryId = configuration.LfProfileId.Value;
            }
            cf_bp_lfrepo_profiles profile;
            using (var appContext = new EntityContext())
            {
                profile = cf_bp_lfrepo_profiles.GetById(STLRepositoryId, appContext);
            }
            if (profile == null)
            {
                throw new InvalidOperationException(string.Format("The repository profile {0} does not exist.", STLRepositoryId));
            }
            bool secure = profile.ssl;
            using (Session session = Session.Create(new RepositoryRegistration(profile.server, profile.repository), profile.username,
                LFEncryptionProvider.Decrypt(profile.password), secure))
            using (FileStream content = File.OpenRead(filePath))
            {
                var folder = (FolderInfo)Entry.GetEntryInfo(string.IsNullOrEmpty(configuration.FolderPath) ? "\\" : configuration.FolderPath, session);
                folder.ImportDocument(configuration.DocumentName, content);
            }
        }
    }
}
