// Stand-in for SQL Server Express and its SQL Browser, for machines that can't run them. It answers the
// Browser's instance look-up on UDP 1434 and speaks TDS on a TCP port of 127.0.0.1, and really runs every
// statement that it gets in SQLite: one file per hosted database, created from a T-SQL script when missing.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class SqlServer : IDisposable
    {
        public const int BrowserPort = 1434;
        internal const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        private readonly string scriptPath;
        private TcpListener listener;
        private UdpClient browser;

        public SqlServer(string instance, string dataFolder, string scriptPath, params string[] databases)
        {
            Instance = instance;
            DataFolder = dataFolder;
            this.scriptPath = scriptPath;
            Databases = databases;
        }

        public string Instance { get; }
        public string DataFolder { get; }
        public string[] Databases { get; }
        public int Port { get; private set; }

        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: SqlServer <instance> <data folder> <T-SQL script> <database>...");
                return 2;
            }
            using (SqlServer server = new SqlServer(args[0], args[1], args[2], args.Skip(3).ToArray()))
            {
                server.Start();
                Console.WriteLine("SQL Server stand-in: instance {0} on 127.0.0.1:{1}, SQL Browser on UDP {2}, databases {3} in {4}",
                    server.Instance, server.Port, BrowserPort, string.Join(", ", server.Databases), Path.GetFullPath(server.DataFolder));
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        public void Start()
        {
            Directory.CreateDirectory(DataFolder);
            foreach (string database in Databases.Where(name => !File.Exists(DatabasePath(name))))
            {
                using (SqliteConnection connection = OpenDatabase(database))
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = Translate(File.ReadAllText(scriptPath));
                    command.ExecuteNonQuery();
                }
            }
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The Browser port is bound on loopback only, so unlike SQL Browser this answers no
            // look-ups from other machines.
            browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, BrowserPort));
            Task.Run(AcceptLoop);
            Task.Run(BrowserLoop);
        }

        public void Dispose()
        {
            listener?.Stop();
            browser?.Dispose();
        }

        internal string HostedName(string database) =>
            Databases.FirstOrDefault(name => string.Equals(name, database, StringComparison.OrdinalIgnoreCase));

        private string DatabasePath(string database) => Path.Combine(DataFolder, database + ".db");

        // A connection to one hosted database, with what T-SQL has and SQLite lacks.
        internal SqliteConnection OpenDatabase(string database)
        {
            SqliteConnection connection = new SqliteConnection("Data Source=" + DatabasePath(database) + ";Pooling=False");
            connection.Open();
            // Here getdate gives local time as text in DateFormat, where SQL Server's gives a
            // datetime value.
            connection.CreateFunction("getdate", () => DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture));
            // SQL Server's dateadd and datediff take any datepart and give null for a null
            // argument. These take only months and days respectively, and throw otherwise.
            connection.CreateFunction("dateadd", (string part, long? number, string date) =>
                part.Equals("mm", StringComparison.OrdinalIgnoreCase) && number.HasValue && date != null
                    ? ParseDate(date).AddMonths((int)number).ToString(DateFormat, CultureInfo.InvariantCulture)
                    : throw new NotSupportedException("dateadd(" + part + ") with a null value or another part than mm"));
            connection.CreateFunction("datediff", (string part, string start, string end) =>
                part.Equals("dd", StringComparison.OrdinalIgnoreCase) && start != null && end != null
                    ? (ParseDate(end).Date - ParseDate(start).Date).Days
                    : throw new NotSupportedException("datediff(" + part + ") with a null value or another part than dd"));
            using (SqliteCommand command = connection.CreateCommand())
            {
                // Only a temporary table with a name column and the hosted databases stands in for
                // SQL Server's sysdatabases.
                command.CommandText = "CREATE TEMP TABLE sysdatabases (name varchar(128) COLLATE NOCASE)";
                command.ExecuteNonQuery();
                command.CommandText = "INSERT INTO sysdatabases (name) VALUES (@name)";
                SqliteParameter name = command.Parameters.Add("@name", SqliteType.Text);
                foreach (string hosted in Databases)
                {
                    name.Value = hosted;
                    command.ExecuteNonQuery();
                }
            }
            return connection;
        }

        internal static DateTime ParseDate(string text) =>
            DateTime.ParseExact(text, DateFormat, CultureInfo.InvariantCulture);

        // T-SQL that the library sends, in SQLite's words. Text compares without case, as under SQL Server's
        // default collation, except where a statement asks for a case-sensitive (_CS_) one.
        internal static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"^\s*USE\s+\[?\w+\]?\s*", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"^\s*DELETE\s+(?!FROM\b)", "DELETE FROM ", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"^\s*TRUNCATE\s+TABLE\b", "DELETE FROM", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bCOLLATE\s+(\w+)", match =>
                match.Groups[1].Value.IndexOf("_CS_", StringComparison.OrdinalIgnoreCase) >= 0 ? "COLLATE BINARY" : "COLLATE NOCASE", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\b(varchar\s*\(\s*\d+\s*\))", "$1 COLLATE NOCASE", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\b(dateadd|datediff)\s*\(\s*(\w+)\s*,", "$1('$2',", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"@\w+", match => match.Value.ToLowerInvariant());
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    return;
                }
                _ = Task.Run(() => new TdsSession(this, client).Run());
            }
        }

        // SSRP: a CLNT_UCAST_INST request for this instance gets SVR_RESP with the TCP port; others get no answer.
        private async Task BrowserLoop()
        {
            while (true)
            {
                UdpReceiveResult request;
                try
                {
                    request = await browser.ReceiveAsync();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }
                byte[] buffer = request.Buffer;
                // Only the single-instance request (type 4) is answered, whereas SQL Browser also
                // answers broadcast and all-instance requests.
                if (buffer.Length > 1 && buffer[0] == 4
                    && Encoding.ASCII.GetString(buffer, 1, buffer.Length - 1).TrimEnd('\0').Equals(Instance, StringComparison.OrdinalIgnoreCase))
                {
                    byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;" + Instance
                        + ";IsClustered;No;Version;15.0.2000.5;tcp;" + Port + ";;");
                    byte[] response = new byte[] { 5, (byte)text.Length, (byte)(text.Length >> 8) }.Concat(text).ToArray();
                    await browser.SendAsync(response, response.Length, request.RemoteEndPoint);
                }
            }
        }
    }
}
