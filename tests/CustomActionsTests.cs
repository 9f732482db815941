using System.Collections.Generic;
using System.IO;
using Xunit;

namespace tests
{
    // One class: the host stand-in keeps the session in static state.
    public class CustomActionsTests
    {
        private const string TestDb = "tm_ca_api_db!tm_ca_api_db.CustomActions.TestDb";

        [Fact]
        public void OtherConnectionSkipsTheServerAndWritesTheLog()
        {
            File.Delete("C:\\tm_install_log.txt");
            Dictionary<string, string> properties = new Dictionary<string, string>
            {
                { "DB_CONNECTION", "PostgreSQL" }, { "DB_HOST", "db01" }, { "DB_USERNAME", "admin" },
                { "DB_PASSWORD", "secret" }, { "DB_PORT", "5432" }, { "DB_CREATE_FLEET_GATEWAY", "1" }
            };

            Assert.Equal(0, msiexec.Program.Run(TestDb, properties));

            Assert.Equal(new string[] {
                "DB Connection: PostgreSQL", "DB Host: db01", "DB Username: admin",
                "DB Password: ********", "DB Port: 5432", "DB Create Fleet Gateway: 1"
            }, File.ReadAllLines("C:\\tm_install_log.txt"));
            Assert.False(properties.ContainsKey("DB_CONNECTED"));
        }
    }
}
