/*
 * Implements a Windows Installer custom action that checks the database settings held in the
 * session's DB_* properties, prepares a SQL Server database and records the result. For "Microsoft
 * SQL Server", CheckMssqlDb finds a catalog it can log into. CreateMssqlDb then picks or creates
 * the installation database, can set up a fleet_gateway login and user, and proves the final
 * credentials by reconnecting. It writes DB_NAME, DB_USERNAME, DB_PASSWORD and DB_CONNECTED back
 * to the session. TestDb then writes a summary of the settings to a text file, and any exception
 * along the way is shown in a message box rather than failing the install.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
using System.Windows.Forms;
using System.Data.SqlClient;

namespace tm_ca_api_db
{
    public class CustomActions
    {
        [CustomAction]
        public static ActionResult TestDb(Session session)
        {
            session.Log("Begin TestDb");

            string dbConnection = session["DB_CONNECTION"];

            try
            {
                switch (dbConnection)
                {
                    case "Microsoft SQL Server":
                        CheckMssqlDb(session);
                        break;
                }

                // Runs after the check, so the logged username may already be the forced
                // fleet_gateway one. If the check throws, control jumps to the catch and no log is
                // written.
                LogProperties(session);
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// A non-empty password is written as asterisks, and a null or empty password is written as
        /// a blank value.
        /// </summary>
        private static void LogProperties(Session session)
        {
            string dbConnection = session["DB_CONNECTION"];
            string dbHost = session["DB_HOST"];
            string dbUsername = session["DB_USERNAME"];
            string dbPassword = session["DB_PASSWORD"];
            string dbPort = session["DB_PORT"];
            string dbCreateFleetGateway = session["DB_CREATE_FLEET_GATEWAY"];

            string[] lines = {
                "DB Connection: " + dbConnection,
                "DB Host: " + dbHost,
                "DB Username: " + dbUsername,
                "DB Password: " + (string.IsNullOrEmpty(dbPassword) ? "" : "********"),
                "DB Port: " + dbPort,
                "DB Create Fleet Gateway: " + dbCreateFleetGateway
            };

            // WriteAllLines replaces any earlier contents. An IO error propagates to TestDb's
            // message box.
            File.WriteAllLines("C:\\tm_install_log.txt", lines);
        }

        private static void CheckMssqlDb(Session session)
        {
            string dbHost = session["DB_HOST"];
            string dbUsername = session["DB_USERNAME"];
            string dbPassword = session["DB_PASSWORD"];
            string dbPort = session["DB_PORT"];

            // Candidates are tried in this order, so master is used whenever it accepts the
            // credentials.
            string[] PossibleDbNames = { "master", "M1FleetV3", "M1Fleet" };
            string detectedDbName = "";
            int PossibleDbNamesCount = 0;
            SqlConnection sqlconnection = null;
            bool connected = false;

            // SQL Server takes a port as "host,port". For example, host "db01" and port "1433"
            // give "db01,1433", while an empty port gives just "db01".
            string dataSource = string.IsNullOrEmpty(dbPort) ? dbHost : string.Format("{0},{1}", dbHost, dbPort);

            // Loop over possible databases to see if we can connect
            string dbConnectionString = "";
            // Stops at the first catalog that opens. If all three fail, detectedDbName stays
            // empty, the string from the last attempt is kept, and execution still goes on to
            // CreateMssqlDb.
            foreach (string possibleDbName in PossibleDbNames)
            {
                try
                {
                    dbConnectionString = new SqlConnectionStringBuilder { DataSource = dataSource, InitialCatalog = possibleDbName, UserID = dbUsername, Password = dbPassword }.ConnectionString;
                    // Counted before Open, so in the catch the count equals the attempt number.
                    // The error box appears only on the third failure.
                    PossibleDbNamesCount++;
                    sqlconnection = new SqlConnection(dbConnectionString);

                    sqlconnection.Open();
                    detectedDbName = possibleDbName;
                    connected = true;
                }
                catch (Exception exception)
                {
                    connected = false;

                    if (PossibleDbNamesCount == PossibleDbNames.Length)
                    {
                        MessageBox.Show(exception.Message, "Error");
                    }
                }

                if (connected)
                {
                    break;
                }
            }

            // The connection opened in the loop stays open while CreateMssqlDb works on its own
            // connection. DB_CONNECTED is set only if CreateMssqlDb returns without throwing.
            try
            {
                CreateMssqlDb(session, dbConnectionString, detectedDbName);
                session["DB_CONNECTED"] = "1";
            }
            finally
            {
                sqlconnection.Close();
            }
        }

        private static void CreateMssqlDb(Session session, string dbConnectionString, string detectedDbName)
        {
            string dbHost = session["DB_HOST"];
            string dbUsername = session["DB_USERNAME"];
            string dbPassword = session["DB_PASSWORD"];
            string dbPort = session["DB_PORT"];
            // Only the exact value "1" enables the fleet gateway setup.
            bool createFleetGateway = (session["DB_CREATE_FLEET_GATEWAY"] == "1");

            string detectedInstallationDbName;
            string dbName = "M1FleetV3";
            string dataSource = string.IsNullOrEmpty(dbPort) ? dbHost : string.Format("{0},{1}", dbHost, dbPort);

            SqlConnection sqlconnection = new SqlConnection(dbConnectionString);
            sqlconnection.Open();

            // {0} fills both places, so a catalog name is matched whether or not it is stored in
            // brackets.
            string countDatabaseSqlTemplate = "SELECT count(*) as count_db FROM master.sys.databases WHERE ('[' + name + ']' = '{0}' OR name = '{0}')";
            string sqlM1FleetV3Count = string.Format(countDatabaseSqlTemplate, "M1FleetV3");
            string sqlM1fleetCount = string.Format(countDatabaseSqlTemplate, "M1Fleet");
            detectedInstallationDbName = detectedDbName;

            SqlCommand checkDbCmd_M1FleetV3 = new SqlCommand(sqlM1FleetV3Count, sqlconnection);
            SqlCommand checkDbCmd_m1fleet = new SqlCommand(sqlM1fleetCount, sqlconnection);

            bool dbExists_M1FleetV3 = Convert.ToInt32(checkDbCmd_M1FleetV3.ExecuteScalar()) > 0;
            bool dbExists_m1fleet = Convert.ToInt32(checkDbCmd_m1fleet.ExecuteScalar()) > 0;

            bool dbExists = (dbExists_M1FleetV3 || dbExists_m1fleet);

            // Every branch overwrites the name passed in. If neither database exists, the default
            // is used. If both exist, the assignment below M1FleetV3 runs last, so M1Fleet wins.
            if (!dbExists_M1FleetV3 && !dbExists_m1fleet)
            {
                detectedInstallationDbName = dbName;
            }
            else
            {
                detectedInstallationDbName = dbExists_M1FleetV3 ? "M1FleetV3" : detectedInstallationDbName;
                detectedInstallationDbName = dbExists_m1fleet ? "M1Fleet" : detectedInstallationDbName;
            }

            // French_CI_AI makes comparisons insensitive to case and accents. The ALTER statements
            // run only after CREATE, in the order listed.
            string createDatabaseSql = "CREATE DATABASE " + detectedInstallationDbName + " COLLATE French_CI_AI;";
            string alterAnsiNullDefaultSql = "ALTER DATABASE [" + detectedInstallationDbName + "] SET ANSI_NULL_DEFAULT OFF";
            string alterAnsiNullsSql = "ALTER DATABASE [" + detectedInstallationDbName + "] SET ANSI_NULLS OFF";
            string alterAnsiPaddingSql = "ALTER DATABASE [" + detectedInstallationDbName + "] SET ANSI_PADDING OFF";
            string alterAnsiWarningsSql = "ALTER DATABASE [" + detectedInstallationDbName + "] SET ANSI_WARNINGS OFF";
            string alterRecoverySimpleSql = "ALTER DATABASE [" + detectedInstallationDbName + "] SET RECOVERY SIMPLE";

            // An existing database keeps its current options, and only a newly created one is
            // altered.
            if (!dbExists)
            {
                new SqlCommand(createDatabaseSql, sqlconnection).ExecuteNonQuery();

                new SqlCommand(alterAnsiNullDefaultSql, sqlconnection).ExecuteNonQuery();
                new SqlCommand(alterAnsiNullsSql, sqlconnection).ExecuteNonQuery();
                new SqlCommand(alterAnsiPaddingSql, sqlconnection).ExecuteNonQuery();
                new SqlCommand(alterAnsiWarningsSql, sqlconnection).ExecuteNonQuery();
                new SqlCommand(alterRecoverySimpleSql, sqlconnection).ExecuteNonQuery();
            }

            string defaultFleetGatewayPassword = "<FLEET_GATEWAY_PASSWORD>";
            // Type 'S' selects SQL logins. The user check uses a three-part name, so it works
            // without switching the connection's database.
            string checkFleetGatewayLoginSql = "SELECT count(*) as fleet_gateway_count FROM master.[sys].server_principals WHERE [type] = N'S' AND [name] = N'fleet_gateway'";
            string checkFleetGatewayUserSql = "SELECT count(*) as fleet_gateway_count FROM [" + detectedInstallationDbName + "].[sys].database_principals WHERE [type] = N'S' AND [name] = N'fleet_gateway'";
            string createFleetGatewayLoginSql = "CREATE LOGIN fleet_gateway WITH PASSWORD = '" + defaultFleetGatewayPassword + "'";
            string createFleetGatewayUserSql = "CREATE USER [fleet_gateway] FOR LOGIN [fleet_gateway] WITH DEFAULT_SCHEMA=[dbo]";
            string setDefaultLanguageEnglishSql = "ALTER LOGIN fleet_gateway WITH DEFAULT_LANGUAGE=English";
            string useInstallationDatabaseSql = "USE [" + detectedInstallationDbName + "]";
            string addFleetGatewayAsDbOwnerSql = "EXEC sp_addrolemember 'db_owner', [fleet_gateway]";

            // Both counts are read before anything is created, so they show the state at entry.
            bool fleetGatewayLoginExists = Convert.ToInt32(new SqlCommand(checkFleetGatewayLoginSql, sqlconnection).ExecuteScalar()) > 0;
            bool fleetGatewayUserExists = Convert.ToInt32(new SqlCommand(checkFleetGatewayUserSql, sqlconnection).ExecuteScalar()) > 0;

            if (createFleetGateway)
            {
                // Force fleet gateway db username and password
                dbUsername = "fleet_gateway";
                dbPassword = defaultFleetGatewayPassword;

                // Create fleet gateway login
                if (!fleetGatewayLoginExists)
                {
                    new SqlCommand(createFleetGatewayLoginSql, sqlconnection).ExecuteNonQuery();
                }

                // Runs even when the login already existed, so its default language is reset each
                // time.
                new SqlCommand(setDefaultLanguageEnglishSql, sqlconnection).ExecuteNonQuery();

                if (!fleetGatewayUserExists)
                {
                    // USE changes this connection's context, so CREATE USER and sp_addrolemember
                    // act in the installation database and not in the catalog the connection
                    // opened.
                    new SqlCommand(useInstallationDatabaseSql, sqlconnection).ExecuteNonQuery();
                    new SqlCommand(createFleetGatewayUserSql, sqlconnection).ExecuteNonQuery();
                    new SqlCommand(addFleetGatewayAsDbOwnerSql, sqlconnection).ExecuteNonQuery();
                }
            }

            // Closing drops the USE context before the fresh test connection is opened.
            sqlconnection.Close();

            // Reconnect to check if user can connect
            sqlconnection = new SqlConnection(new SqlConnectionStringBuilder { DataSource = dataSource, InitialCatalog = detectedInstallationDbName, UserID = dbUsername, Password = dbPassword }.ConnectionString);
            sqlconnection.Open();
            sqlconnection.Close();

            // DB_PASSWORD receives the fleet gateway password when the flag was set, and the
            // entered one otherwise.
            session["DB_NAME"] = detectedInstallationDbName;
            session["DB_USERNAME"] = dbUsername;
            session["DB_PASSWORD"] = dbPassword;
        }
    }
}
