using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using DAL.Base45;
using VelmeDor;

namespace Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a free loopback port with a fresh data folder and creates the schema in it.
    /// </summary>
    public class DatabaseFixture
    {
        private readonly int port;

        public DatabaseFixture()
        {
            // A new GUID folder per fixture, so no run sees data left by another.
            var dataFolder = Path.Combine(Path.GetTempPath(), "velmedor-tests-" + Guid.NewGuid().ToString("N"));
            // Port 0 lets the OS choose a free port. The actual port is read back from the bound
            // endpoint.
            port = ((IPEndPoint)SqlServerStandIn.Server.Start(0, dataFolder).LocalEndpoint).Port;
            ConnectionString = ConnectionStringOf("VelmeDor");
            RunScript(ConnectionString, "VelmeDor.sql");
            // Seed rows the tests rely on: settings 1 and 2 for branch settings, API 0 as the
            // authentication URL, and modules 1 to 3 for module licences.
            DapperDataLayer.Execute(ConnectionString, "INSERT INTO AppSettings VALUES (1, 'Setting1'), (2, 'Setting2');" +
                "INSERT INTO APIs VALUES (0, 'Authentication'), (1, 'Payroll'); INSERT INTO AppModule VALUES (1), (2), (3);");
        }

        public string ConnectionString { get; }

        /// <summary>
        /// "host,port" is the SQL Server Data Source form for a host with an explicit port.
        /// </summary>
        public string ServerName => "127.0.0.1," + port;

        public string ConnectionStringOf(string databaseName)
        {
            return $"Data Source={ServerName};Initial Catalog={databaseName};User ID=test;Password=test";
        }

        /// <summary>
        /// A branch database with the daltato user, activeUsers active users, an inactive one, an active one
        /// without a security group, and two stores under a root store.
        /// </summary>
        public void CreateBranchDatabase(string databaseName, int activeUsers)
        {
            RunScript(ConnectionStringOf(databaseName), "BranchDatabase.sql");
            var users = Enumerable.Range(1, activeUsers).Select(i => $"(1, 'user{i}', 1)");
            // The inactive user, the NULL-group user and the root store (ParentId 0) are what the
            // licence counts must skip. The two child stores count as 2.
            DapperDataLayer.Execute(ConnectionStringOf(databaseName), "INSERT INTO SecurityUser (SecurityGroupCode, UserName, IsActive) VALUES " +
                "(1, 'daltato', 1), (2, 'retired', 0), (NULL, 'nogroup', 1), " + string.Join(", ", users) + ";" +
                "INSERT INTO INV.Store (StoreCode, ParentId) VALUES (1, 0), (2, 1), (3, 1);");
        }

        private static void RunScript(string connectionString, string fileName)
        {
            var script = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, fileName));
            var repository = new DatabaseConfigurationRepository(connectionString);
            // GO is a batch separator for tools, not T-SQL, so each batch is run on its own.
            // Multiline makes ^ and $ match at every line.
            foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline))
            {
                repository.UpdateDatabase(batch);
            }
        }
    }
}
