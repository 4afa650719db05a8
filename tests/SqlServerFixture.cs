using System;
using System.IO;
using System.Net;
using AnsurUserManagement;
using SqlServerStandIn;
using Xunit;

namespace AnsurUserManagement.Tests
{
    // Starts the SQL Server stand-in in this process, on a fresh data folder, for every test of the collection.
    public sealed class SqlServerFixture : IDisposable
    {
        public const string Instance = "SQLEXPRESS";
        public const string Database = "AnsurUsers";

        private readonly SqlServer server;

        public SqlServerFixture()
        {
            string dataFolder = Path.Combine(Path.GetTempPath(), "ansur-tests-" + Guid.NewGuid().ToString("N"));
            server = new SqlServer(Instance, dataFolder, Path.Combine(AppContext.BaseDirectory, "UserDetails.sql"), Database);
            server.Start();
        }

        // An AnsurUserInfo connected as a calling program connects it.
        public static AnsurUserInfo Connect(string database = Database, string instance = Instance, Flags expected = Flags.DB_AVAILABLE)
        {
            AnsurUserInfo users = new AnsurUserInfo();
            Assert.Equal(expected, users.CheckServer(Dns.GetHostName(), instance, database, "sa", "sa", 5));
            return users;
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(server.DataFolder, true);
        }
    }

    [CollectionDefinition("SQL Server")]
    public class SqlServerCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}
