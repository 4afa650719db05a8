// Stand-in for WMI (System.Management), which works on Windows only. It answers the one query that
// AnsurUserInfo asks, whether a SQL Server service is installed, by asking the SQL Browser on this
// machine whether the service's instance runs.
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private const int BrowserPort = 1434;
        private readonly string query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            // The scope is ignored, where WMI uses it to pick the namespace.
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            List<ManagementObject> found = new List<ManagementObject>();
            Match match = Regex.Match(query, @"\bfrom\s+SqlServiceAdvancedProperty\b.*\bServiceName\s*=\s*'((?:\\.|[^'\\])*)'", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                string serviceName = Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1");
                if (serviceName.StartsWith("MSSQL$", StringComparison.OrdinalIgnoreCase) && IsInstanceRunning(serviceName.Substring(6)))
                {
                    found.Add(new ManagementObject(new Dictionary<string, object> { { "ServiceName", serviceName } }));
                }
            }
            // Any other query gives an empty collection here, where WMI runs it or throws
            // ManagementException for one it can't parse.
            return new ManagementObjectCollection(found);
        }

        // The SQL Browser's instance look-up (SSRP CLNT_UCAST_INST); the Browser answers only for an instance it serves.
        private static bool IsInstanceRunning(string instance)
        {
            using (UdpClient udp = new UdpClient(AddressFamily.InterNetwork))
            {
                udp.Client.ReceiveTimeout = 1000;
                byte[] request = Encoding.ASCII.GetBytes("\u0004" + instance + "\0");
                try
                {
                    udp.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, BrowserPort));
                    IPEndPoint sender = null;
                    byte[] response = udp.Receive(ref sender);
                    string[] fields = Encoding.ASCII.GetString(response, 3, response.Length - 3).Split(';');
                    int index = Array.FindIndex(fields, field => field.Equals("InstanceName", StringComparison.OrdinalIgnoreCase));
                    return response[0] == 5 && index >= 0 && index + 1 < fields.Length && fields[index + 1].Equals(instance, StringComparison.OrdinalIgnoreCase);
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count => objects.Count;

        public IEnumerator<ManagementObject> GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        /// <summary>
        /// An unknown property throws KeyNotFoundException here, where WMI throws
        /// ManagementException.
        /// </summary>
        public object this[string propertyName] => properties[propertyName];
    }
}
