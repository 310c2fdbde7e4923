using System;
using E_Forms.Infrastructure;
using QuaraZo.EntityModels;

namespace E_Forms.Controllers
{
    /// <summary>
    /// The state of the forms database that every page checks before it runs: whether its server is a supported
    /// version, and the schema upgrade and data migration steps recorded in it.
    /// </summary>
    public abstract partial class _MasterController
    {
        /// <summary>The oldest database server major version this release runs on (SQL Server 2008).</summary>
        private const int MinSupportedDBMajorVersion = 10;

        private static bool? _isSupportedDBVersion;

        /// <summary>
        /// Whether the database server is a version this release supports; null while the database cannot be reached
        /// (asked again on the next call).
        /// </summary>
        public static bool? IsSupportedDBVersion
        {
            get
            {
                if (_isSupportedDBVersion == null)
                {
                    try
                    {
                        var connection = FormsAppContext.Current.GetPersistenceContext().Database.Connection;
                        bool wasClosed = connection.State != System.Data.ConnectionState.Open;
                        if (wasClosed)
                        {
                            connection.Open();
                        }
                        try
                        {
                            Version version;
                            _isSupportedDBVersion = Version.TryParse(connection.ServerVersion, out version) && version.Major >= MinSupportedDBMajorVersion;
                        }
                        finally
                        {
                            if (wasClosed)
                            {
                                connection.Close();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
                return _isSupportedDBVersion;
            }
        }

        /// <summary>The schema upgrade step recorded in the database (0 when none is).</summary>
        public static int DbUpgStepVer
        {
            get { return StepOption(OptionKeys.FORMS_UPGRADE_STEP); }
        }

        /// <summary>The data migration step recorded in the database (0 when none is).</summary>
        public static int DbMigStepVer
        {
            get { return StepOption(OptionKeys.FORMS_MIGRATE_STEP); }
        }

        private static int StepOption(OptionKeys option)
        {
            int step;
            return Int32.TryParse(FormsAppContext.Current.OptionRepository.GetFormsOptionsMemoize(option), out step) ? step : 0;
        }
    }
}
