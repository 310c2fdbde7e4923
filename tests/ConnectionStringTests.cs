using System.Configuration;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The forms database's connection string as LFFormsEntities reads it from the configuration.</summary>
    public class ConnectionStringTests
    {
        /// <summary>
        /// Captured once when the module loads. The test compares against this value because, by
        /// the time it runs, the configuration may no longer be App.config.
        /// </summary>
        private static string _Configured;

        /// <summary>
        /// The first LFFormsEntities reads its connection string when the tests load, while App.config is the
        /// configuration (a test that starts System.Web replaces it); it keeps the string for the later ones.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void OpenFirst()
        {
            _Configured = ConfigurationManager.ConnectionStrings["FormsEntities"].ConnectionString;
            new LFFormsEntities().Dispose();
        }

        [Fact]
        public void LFFormsEntitiesOpensTheConfiguredConnectionStringAsItIsWhenItIsNotMarkedEncrypted()
        {
            using (var entities = new LFFormsEntities())
            {
                // The configured value is a plain connection string. The next assertion shows the
                // context opens it unchanged.
                Assert.Equal("Data Source=Forms", _Configured);
                Assert.Equal(_Configured, entities.Database.Connection.ConnectionString);
            }
        }
    }
}
