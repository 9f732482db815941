using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace tests
{
    // One class: the host stand-in keeps the session in static state.
    public class CustomActionsTests
    {
        [Fact]
        public void OtherConnectionSkipsTheServerAndWritesTheLog()
        {
            // Deleting the log first means an older log cannot satisfy the comparison below.
            File.Delete("C:\\tm_install_log.txt");
            Dictionary<string, string> properties = Properties(5432, "secret", "1");
            // No server is started for this test. It expects no dialog and no DB_CONNECTED, only
            // the six log lines with the password masked.
            properties["DB_CONNECTION"] = "PostgreSQL";

            Assert.Empty(Run(properties));

            Assert.Equal(new string[] {
                "DB Connection: PostgreSQL", "DB Host: 127.0.0.1", "DB Username: sa", "DB Password: ********",
                "DB Port: 5432", "DB Create Fleet Gateway: 1"
            }, File.ReadAllLines("C:\\tm_install_log.txt"));
            Assert.False(properties.ContainsKey("DB_CONNECTED"));
        }

        [Fact]
        public void FreshServerGetsTheInstallationDatabaseAndTheFleetGateway()
        {
            // Port 0 lets the listener pick a free port, read back from Port, so each test gets
            // its own server and state.
            int port = new sqlserver.Server(0, "Sa;Pass=1").Port;
            Dictionary<string, string> properties = Properties(port, "Sa;Pass=1", "1");

            Assert.Empty(Run(properties));

            Assert.Equal("M1FleetV3", properties["DB_NAME"]);
            Assert.Equal("fleet_gateway", properties["DB_USERNAME"]);
            Assert.Equal("<FLEET_GATEWAY_PASSWORD>", properties["DB_PASSWORD"]);
            Assert.Equal("1", properties["DB_CONNECTED"]);

            // A second run finds the login there and still connects.
            properties = Properties(port, "Sa;Pass=1", "1");
            Assert.Empty(Run(properties));
            Assert.Equal("1", properties["DB_CONNECTED"]);
        }

        [Fact]
        public void ExistingM1FleetWinsOverM1FleetV3()
        {
            int port = new sqlserver.Server(0, "Sa_Pass1").Port;
            using (SqlConnection connection = new SqlConnection("Data Source=127.0.0.1," + port + ";Initial Catalog=master;User ID=sa;Password=Sa_Pass1"))
            {
                connection.Open();
                new SqlCommand("CREATE DATABASE M1Fleet COLLATE French_CI_AI;", connection).ExecuteNonQuery();
                new SqlCommand("CREATE DATABASE M1FleetV3 COLLATE French_CI_AI;", connection).ExecuteNonQuery();
            }
            // With DB_CREATE_FLEET_GATEWAY at "0", DB_USERNAME is expected to stay sa.
            Dictionary<string, string> properties = Properties(port, "Sa_Pass1", "0");

            Assert.Empty(Run(properties));

            Assert.Equal("M1Fleet", properties["DB_NAME"]);
            Assert.Equal("sa", properties["DB_USERNAME"]);
            Assert.Equal("1", properties["DB_CONNECTED"]);
        }

        [Fact]
        public void WrongPasswordShowsErrorsAndStillSucceeds()
        {
            Dictionary<string, string> properties = Properties(new sqlserver.Server(0, "Sa_Pass1").Port, "wrong", "1");

            List<string> captions = Run(properties);
            // The caption list is compared exactly, so it takes exactly two closed boxes, both
            // captioned Error.
            Assert.Equal(new string[] { "Error", "Error" }, captions);
            Assert.False(properties.ContainsKey("DB_CONNECTED"));
        }

        private static Dictionary<string, string> Properties(int port, string password, string createFleetGateway)
        {
            return new Dictionary<string, string>
            {
                { "DB_CONNECTION", "Microsoft SQL Server" }, { "DB_HOST", "127.0.0.1" }, { "DB_USERNAME", "sa" },
                { "DB_PASSWORD", password }, { "DB_PORT", port.ToString() }, { "DB_CREATE_FLEET_GATEWAY", createFleetGateway }
            };
        }

        // Runs TestDb through the host stand-in, asserts Success, and returns the captions of the message boxes closed.
        private static List<string> Run(Dictionary<string, string> properties)
        {
            List<string> captions = new List<string>();
            bool done = false;
            // OpenForms is copied with ToList before closing, because closing a form changes that
            // collection. Invoke runs Close on the form's own thread.
            Thread closer = new Thread(() =>
            {
                while (!done)
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        captions.Add(form.Text);
                        form.Invoke(new Action(form.Close));
                    }
                    Thread.Sleep(100);
                }
            });
            closer.Start();
            Assert.Equal(0, msiexec.Program.Run("tm_ca_api_db!tm_ca_api_db.CustomActions.TestDb", properties));
            // The closer sees done within one 100 ms sleep. Join waits for it, so captions is not
            // added to after it is returned.
            done = true;
            closer.Join();
            return captions;
        }
    }
}
