using System.Configuration;
using System.IO;
using WebCommonCtrls;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// What this installation of the web application is: the version of its build, the database schema
    /// upgrade and data migration steps that the build expects to find recorded in the database, and the
    /// folder for its temporary files.
    /// </summary>
    public static class InstallProperty
    {
        /// <summary>
        /// The last schema upgrade step of this build (the import handlers convert files of older steps up to it);
        /// a database upgraded further or less far does not match the application.
        /// </summary>
        public const int SchemaUpgradeStep = 659;

        /// <summary>The last data migration step of this build (none so far).</summary>
        public const int MigrateStep = 0;

        /// <summary>
        /// The version of the build: major, minor and build of the file version of the application's assembly
        /// (callers add the revision where they write a four-part version).
        /// </summary>
        public static string CurrentVersion
        {
            get
            {
                string[] parts = new AssemblyHelper(typeof(InstallProperty)).FileVersion.Split('.');
                return string.Join(".", parts, 0, System.Math.Min(3, parts.Length));
            }
        }

        /// <summary>
        /// The folder of the temporary files (screenshots, exports), ending with a separator: the setting
        /// <c>TempFileFolderPath</c>, else <c>Forms</c> in the system's temporary folder.
        /// </summary>
        public static string TempFileFolderPath
        {
            get
            {
                string path = ConfigurationManager.AppSettings["TempFileFolderPath"];
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Path.GetTempPath(), "Forms");
                }
                return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
            }
        }
    }
}
