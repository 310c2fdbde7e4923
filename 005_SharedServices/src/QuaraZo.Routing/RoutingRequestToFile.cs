using System;
using System.Configuration;
using System.IO;
using System.Runtime.Serialization;
using QuaraZo.DataObjects;

namespace QuaraZo.Routing
{
    /// <summary>
    /// The routing requests kept on disk: the web application writes each submission's request before it hands it to
    /// the routing engine (a backup should routing fail), named by the submission's unique id, and deletes it when the
    /// submission is dealt with otherwise; the routing engine routes the requests left there (overflow submissions) and
    /// moves those it cannot read aside. The folder is the appSetting "RoutingRequestFolder", else the machine's
    /// application data folder's "Obnevio Forms/RoutingErrors"; the web application and the engine share it.
    /// </summary>
    public static class RoutingRequestToFile
    {
        private const string InvalidSubmissionsFolder = "Invalid";

        private static string Folder
        {
            get
            {
                string folder = ConfigurationManager.AppSettings["RoutingRequestFolder"];
                return string.IsNullOrEmpty(folder)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obnevio Forms", "RoutingErrors")
                    : folder;
            }
        }

        /// <summary>The file of the request of the submission <paramref name="uniqueId"/> (its folder made first when asked).</summary>
        public static string GetRoutingErrorFilePath(string uniqueId, bool ensureFolderExists)
        {
            string folder = Folder;
            if (ensureFolderExists)
            {
                Directory.CreateDirectory(folder);
            }
            return Path.Combine(folder, uniqueId + ".xml");
        }

        /// <summary>Writes the request to the file of its submission's unique id (replacing an older one).</summary>
        public static void WriteRoutingRequestToFile(RoutingRequestParameters request, bool ensureFolderExists)
        {
            string path = GetRoutingErrorFilePath(request.ProcessDataSet.HeaderData.SubmissionUniqueId, ensureFolderExists);
            using (FileStream file = File.Create(path))
            {
                new DataContractSerializer(typeof(RoutingRequestParameters)).WriteObject(file, request);
            }
        }

        /// <summary>Deletes the request file of the submission <paramref name="uniqueId"/>, if there is one.</summary>
        public static void DeleteFile(string uniqueId, bool ensureFolderExists)
        {
            string path = GetRoutingErrorFilePath(uniqueId, ensureFolderExists);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>Moves the request file of the submission <paramref name="uniqueId"/> to the folder of the requests that could not be routed.</summary>
        public static void MoveFileToInvalidSubmissions(string uniqueId)
        {
            string path = GetRoutingErrorFilePath(uniqueId, false);
            if (File.Exists(path))
            {
                string invalidFolder = Path.Combine(Folder, InvalidSubmissionsFolder);
                Directory.CreateDirectory(invalidFolder);
                string destination = Path.Combine(invalidFolder, Path.GetFileName(path));
                File.Delete(destination);
                File.Move(path, destination);
            }
        }
    }
}
