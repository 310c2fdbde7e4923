using System.Configuration;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The forms database's connection string as LFFormsEntities reads it from the configuration.</summary>
    public class ConnectionStringTests
    {
        [Fact]
        public void LFFormsEntitiesOpensTheConfiguredConnectionStringAsItIsWhenItIsNotMarkedEncrypted()
        {
            using (var entities = new LFFormsEntities())
            {
                Assert.Equal(ConfigurationManager.ConnectionStrings["FormsEntities"].ConnectionString,
                             entities.Database.Connection.ConnectionString);
            }
        }
    }
}
