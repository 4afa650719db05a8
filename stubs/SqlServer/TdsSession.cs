// Part of the stand-in for SQL Server Express: one client connection, spoken in TDS 7.4 without
// encryption. It takes LOGIN7, SQL batches and sp_executesql calls, runs each statement in the
// database's SQLite file, and answers with result sets, row counts and errors as SQL Server does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    internal sealed class TdsSession
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, TabularResult = 0x04;
        private const byte IntN = 0x26, BitN = 0x68, DateTimeN = 0x6F, BigVarChar = 0xA7, NVarChar = 0xE7;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20, SelectCommand = 0xC1;
        private const ushort ExecuteSqlProcId = 10;
        // SQL_Latin1_General_CP1_CI_AS, SQL Server's default collation.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);

        private readonly SqlServer server;
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private int packetSize = 4096;
        private SqliteConnection database;

        public TdsSession(SqlServer server, TcpClient client)
        {
            this.server = server;
            this.client = client;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (ReadMessage(out byte type, out byte[] data))
                {
                    switch (type)
                    {
                        case PreLogin:
                            Send(PreLoginResponse());
                            break;
                        case Login7:
                            if (!Login(data))
                                return;
                            break;
                        case SqlBatch:
                            int headersLength = BitConverter.ToInt32(data, 0);
                            Execute(Encoding.Unicode.GetString(data, headersLength, data.Length - headersLength), new List<KeyValuePair<string, object>>());
                            break;
                        case Rpc:
                            ExecuteRpc(data);
                            break;
                        case Attention:
                            Send(Done(new BinaryWriter(new MemoryStream()), DoneAttention, 0, 0));
                            break;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Connection ended: " + e);
            }
            finally
            {
                database?.Dispose();
                client.Dispose();
            }
        }

        // A message may come in several packets; the last one has the end-of-message bit.
        private bool ReadMessage(out byte type, out byte[] data)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                {
                    data = null;
                    return false;
                }
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            }
            while ((header[1] & 1) == 0);
            data = message.ToArray();
            return true;
        }

        private void Send(BinaryWriter response)
        {
            byte[] payload = ((MemoryStream)response.BaseStream).ToArray();
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(packetSize - 8, payload.Length - offset);
                bool last = offset + length == payload.Length;
                // Each packet carries SPID 0, where SQL Server puts the session's id.
                stream.Write(new byte[] { TabularResult, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                stream.Write(payload, offset, length);
                offset += length;
            }
            while (offset < payload.Length);
        }

        private static BinaryWriter PreLoginResponse()
        {
            BinaryWriter w = new BinaryWriter(new MemoryStream());
            // Options VERSION, ENCRYPTION (not supported), INSTOPT and MARS, each with a big-endian offset and length.
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] tokens = { 0, 1, 2, 4 };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Write(new byte[] { tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (byte[] option in options)
                w.Write(option);
            return w;
        }

        private static string LoginString(byte[] data, int at) =>
            Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, at), BitConverter.ToUInt16(data, at + 2) * 2);

        // LOGIN7 succeeds for a database that this server hosts, and fails as SQL Server's does for any other.
        private bool Login(byte[] data)
        {
            BinaryWriter w = new BinaryWriter(new MemoryStream());
            // Only the database name is checked. The user name and password are never compared, so
            // any login to a hosted database succeeds, where SQL Server checks them and fails with
            // error 18456.
            string requested = LoginString(data, 68);
            string hosted = server.HostedName(requested);
            if (hosted == null)
            {
                Error(w, 4060, 11, "Cannot open database \"" + requested + "\" requested by the login. The login failed.");
                Error(w, 18456, 14, "Login failed for user '" + LoginString(data, 40) + "'.");
                Send(Done(w, DoneError, 0, 0));
                return false;
            }
            database = server.OpenDatabase(hosted);
            int requestedPacketSize = BitConverter.ToInt32(data, 8);
            EnvChange(w, 1, hosted, "master");
            Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)Collation.Length); t.Write(Collation); t.Write((byte)0); });
            Token(w, 0xAD, t =>
            {
                t.Write((byte)1);
                // The TDS version 7.4 and the server version 15.0.2000 in LOGINACK are fixed,
                // whatever the client asked for.
                t.Write(new byte[] { 0x74, 0, 0, 4 });
                BVarChar(t, "SQL Server stand-in");
                t.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            });
            EnvChange(w, 4, requestedPacketSize.ToString(CultureInfo.InvariantCulture), packetSize.ToString(CultureInfo.InvariantCulture));
            Send(Done(w, 0, 0, 0));
            packetSize = requestedPacketSize;
            return true;
        }

        // sp_executesql, called by its procedure id: the statement, the parameters' declarations, then the parameters by name.
        private void ExecuteRpc(byte[] data)
        {
            int at = BitConverter.ToInt32(data, 0);
            // A procedure called by name, or by any id but sp_executesql's, gets error 2812, where
            // SQL Server runs the procedure.
            if (BitConverter.ToUInt16(data, at) != 0xFFFF || BitConverter.ToUInt16(data, at + 2) != ExecuteSqlProcId)
            {
                BinaryWriter w = new BinaryWriter(new MemoryStream());
                Error(w, 2812, 16, "Only sp_executesql can be called here.");
                Send(Done(w, DoneError, 0, 0));
                return;
            }
            at += 6;
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            while (at < data.Length)
            {
                string name = Encoding.Unicode.GetString(data, at + 1, data[at] * 2);
                // The status byte of each parameter is skipped, so output parameters are treated
                // as input and no value is ever sent back for them.
                at += 1 + data[at] * 2 + 1;
                parameters.Add(new KeyValuePair<string, object>(name, ReadValue(data, ref at)));
            }
            // The declarations string is never parsed, so an undeclared parameter is still bound,
            // where SQL Server refuses a parameter that the declarations don't name.
            Execute((string)parameters[0].Value, parameters.Skip(2).ToList());
        }

        private static object ReadValue(byte[] data, ref int at)
        {
            byte type = data[at++];
            if (type == NVarChar || type == BigVarChar)
            {
                at += 2 + Collation.Length;
                int length = BitConverter.ToUInt16(data, at);
                at += 2;
                if (length == 0xFFFF)
                    return DBNull.Value;
                string text = (type == NVarChar ? Encoding.Unicode : CodePagesEncodingProvider.Instance.GetEncoding(1252)).GetString(data, at, length);
                at += length;
                return text;
            }
            // Only these four value types and varchar are read. SQL Server takes others such as
            // bigint or datetime2, which get an error here.
            if (type != IntN && type != BitN && type != DateTimeN)
                throw new NotSupportedException("Parameters of TDS type 0x" + type.ToString("X2") + " are not supported.");
            int size = data[at + 1];
            at += 2 + size;
            int value = at - size;
            if (size == 0)
                return DBNull.Value;
            if (type == BitN)
                return data[value] != 0;
            if (type == DateTimeN)
                return BaseDate.AddDays(BitConverter.ToInt32(data, value)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(data, value + 4) * 10 / 3.0));
            return BitConverter.ToInt32(data, value);
        }

        private void Execute(string sql, List<KeyValuePair<string, object>> parameters)
        {
            BinaryWriter w = new BinaryWriter(new MemoryStream());
            try
            {
                using (SqliteCommand command = database.CreateCommand())
                {
                    command.CommandText = SqlServer.Translate(sql);
                    foreach (KeyValuePair<string, object> parameter in parameters)
                    {
                        object value = parameter.Value is DateTime date ? date.ToString(SqlServer.DateFormat, CultureInfo.InvariantCulture) : parameter.Value;
                        command.Parameters.AddWithValue(parameter.Key.ToLowerInvariant(), value);
                    }
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                                ResultSet(w, reader);
                        }
                        while (reader.NextResult());
                        // The batch ends in one DONE carrying the reader's affected-row count,
                        // where SQL Server sends a DONE for each statement.
                        Done(w, reader.RecordsAffected >= 0 ? DoneCount : (ushort)0, 0, Math.Max(reader.RecordsAffected, 0));
                    }
                }
            }
            catch (Exception e)
            {
                w = new BinaryWriter(new MemoryStream());
                // Every failure, SQLite's included, reaches the client as error 50000 at severity
                // 16 with the exception's message, not under SQL Server's own error numbers.
                Error(w, 50000, 16, e.Message);
                Done(w, DoneError, 0, 0);
            }
            Send(w);
        }

        // COLMETADATA, then a ROW for each row, then a DONE with the row count.
        private static void ResultSet(BinaryWriter w, SqliteDataReader reader)
        {
            string[] declared = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            byte[] types = Enumerable.Range(0, reader.FieldCount).Select(i => ColumnType(declared[i], rows.Select(row => row[i]))).ToArray();
            w.Write((byte)0x81);
            w.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                w.Write(0u);
                w.Write((ushort)1);
                w.Write(types[i]);
                // Every text column goes out as nvarchar of 8000 bytes in the default collation,
                // whatever its declared type and length, where SQL Server sends a varchar column
                // as varchar.
                if (types[i] == NVarChar)
                {
                    w.Write((ushort)8000);
                    w.Write(Collation);
                }
                else
                    w.Write((byte)(types[i] == IntN ? 4 : types[i] == BitN ? 1 : 8));
                BVarChar(w, reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                    Value(w, types[i], row[i]);
            }
            Done(w, DoneMore | DoneCount, SelectCommand, rows.Count);
        }

        // The SQL Server type of a column: from its declared type, else (an expression) from its values,
        // where a date is text in the stored format.
        private static byte ColumnType(string declared, IEnumerable<object> values)
        {
            switch (declared.ToLowerInvariant())
            {
                case "int":
                    return IntN;
                case "bit":
                    return BitN;
                case "datetime":
                    return DateTimeN;
                case "varchar":
                    return NVarChar;
            }
            object first = values.FirstOrDefault(value => !(value is DBNull));
            if (first is long)
                return IntN;
            bool isDate = first is string text && DateTime.TryParseExact(text, SqlServer.DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
            return isDate ? DateTimeN : NVarChar;
        }

        private static void Value(BinaryWriter w, byte type, object value)
        {
            if (value is DBNull)
            {
                if (type == NVarChar)
                    w.Write((ushort)0xFFFF);
                else
                    w.Write((byte)0);
            }
            else if (type == IntN)
            {
                w.Write((byte)4);
                w.Write(Convert.ToInt32(value));
            }
            else if (type == BitN)
            {
                w.Write((byte)1);
                w.Write((byte)(Convert.ToInt64(value) != 0 ? 1 : 0));
            }
            else if (type == DateTimeN)
            {
                DateTime date = SqlServer.ParseDate((string)value);
                w.Write((byte)8);
                w.Write((date.Date - BaseDate).Days);
                w.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
            }
            else
            {
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                w.Write((ushort)text.Length);
                w.Write(text);
            }
        }

        private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            BinaryWriter content = new BinaryWriter(new MemoryStream());
            body(content);
            byte[] bytes = ((MemoryStream)content.BaseStream).ToArray();
            w.Write(token);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        private static void EnvChange(BinaryWriter w, byte type, string newValue, string oldValue) =>
            Token(w, 0xE3, t => { t.Write(type); BVarChar(t, newValue); BVarChar(t, oldValue); });

        private void Error(BinaryWriter w, int number, byte severity, string message) =>
            Token(w, 0xAA, t =>
            {
                t.Write(number);
                t.Write((byte)1);
                t.Write(severity);
                t.Write((ushort)message.Length);
                t.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(t, Environment.MachineName + "\\" + server.Instance);
                BVarChar(t, "");
                // The line number is always 1 and the procedure name empty, whichever statement
                // failed.
                t.Write(1);
            });

        private static BinaryWriter Done(BinaryWriter w, ushort status, ushort command, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(count);
            return w;
        }

        private static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
