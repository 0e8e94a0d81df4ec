// Stand-in for SQL Server, which cannot be had where the agent is built and tested. It speaks just enough of
// SQL Server's wire protocol (TDS 7.4, TCP on loopback, no encryption) for System.Data.SqlClient to run the
// agent's statements, and runs each statement on SQLite: the Initial Catalog named at login is the file
// <data folder>/<name>.db. Any login is accepted. It understands only what the agent sends: sp_executesql with
// nvarchar and int parameters, and transaction begin, commit and rollback; it answers with result sets of int
// and nvarchar(max) columns, rows affected, or the SQLite error as an SQL error. Its only T-SQL translation is
// CONVERT(type, expr) to CAST(expr AS type) and + outside string literals to ||.
// Start: dotnet run --project stubs/SqlServer -- [port] [data folder]   (1433 and "data" by default)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class TdsServer : IDisposable
    {
        const string ServerName = "SqlServerStandIn";
        static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly byte[] preloginReply = { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x10, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02 };

        readonly TcpListener listener;
        readonly string dataFolder;

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public TdsServer(int port, string dataFolder)
        {
            this.dataFolder = dataFolder;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
        }

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            string folder = args.Length > 1 ? args[1] : "data";
            Directory.CreateDirectory(folder);
            using (TdsServer server = new TdsServer(port, folder))
            {
                Console.WriteLine("SQL Server stand-in on port " + server.Port + ", databases in " + Path.GetFullPath(folder));
                Thread.Sleep(Timeout.Infinite);
            }
        }

        void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                //the listener was stopped
            }
        }

        void Serve(TcpClient client)
        {
            SqliteConnection db = null;
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    while (true)
                    {
                        byte type;
                        byte[] body = ReadMessage(stream, out type);
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(reply);
                        try
                        {
                            if (type == 0x12)
                            {
                                writer.Write(preloginReply);
                            }
                            else if (type == 0x10)
                            {
                                string database = Encoding.Unicode.GetString(body, BitConverter.ToUInt16(body, 68), BitConverter.ToUInt16(body, 70) * 2);
                                // A catalog with no .db file gets a new empty one here, because
                                // SQLite opens files for read, write and create by default; SQL
                                // Server refuses a login to a database that does not exist.
                                db = new SqliteConnection("Data Source=" + Path.Combine(dataFolder, database + ".db"));
                                db.Open();
                                WriteLoginAck(writer);
                            }
                            else if (type == 0x03)
                            {
                                ExecuteRpc(db, body, writer);
                            }
                            else
                            {
                                ExecuteTransactionRequest(db, body, writer);
                            }
                        }
                        catch (SqliteException ex)
                        {
                            WriteError(writer, ex.Message);
                        }
                        WriteMessage(stream, reply.ToArray());
                    }
                }
            }
            catch (IOException)
            {
                //the client closed the connection
            }
            finally
            {
                if (db != null)
                {
                    db.Dispose();
                }
            }
        }

        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                message.Write(data, 0, data.Length);
            }
            while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        static void WriteMessage(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(4088, data.Length - offset);
                byte[] packet = new byte[8 + length];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + length == data.Length ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < data.Length);
        }

        static void WriteLoginAck(BinaryWriter writer)
        {
            writer.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 });
            writer.Write(collation);
            writer.Write((byte)0x00);

            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + ServerName.Length * 2 + 4));
            writer.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(writer, ServerName);
            writer.Write(new byte[] { 0x10, 0x00, 0x07, 0xD0 });
            WriteDone(writer, 0x00, 0);
        }

        static void ExecuteRpc(SqliteConnection db, byte[] body, BinaryWriter writer)
        {
            //ALL_HEADERS, then FFFF and the procedure's id (sp_executesql), then the option flags
            int pos = BitConverter.ToInt32(body, 0) + 6;
            var parameters = new List<KeyValuePair<string, object>>();
            while (pos < body.Length)
            {
                string name = Encoding.Unicode.GetString(body, pos + 1, body[pos] * 2);
                pos += 1 + body[pos] * 2 + 1;
                byte type = body[pos++];
                object value = DBNull.Value;
                if (type == 0x26)
                {
                    int length = body[pos + 1];
                    if (length == 4)
                    {
                        value = BitConverter.ToInt32(body, pos + 2);
                    }
                    pos += 2 + length;
                }
                else if (type == 0xE7 && BitConverter.ToUInt16(body, pos) == 0xFFFF)
                {
                    pos += 2 + 5;
                    bool isNull = BitConverter.ToInt64(body, pos) == -1;
                    pos += 8;
                    StringBuilder text = new StringBuilder();
                    for (int length; !isNull && (length = BitConverter.ToInt32(body, pos)) > 0; pos += 4 + length)
                    {
                        text.Append(Encoding.Unicode.GetString(body, pos + 4, length));
                    }
                    pos += isNull ? 0 : 4;
                    value = isNull ? (object)DBNull.Value : text.ToString();
                }
                else if (type == 0xE7)
                {
                    int length = BitConverter.ToUInt16(body, pos + 2 + 5);
                    if (length != 0xFFFF)
                    {
                        value = Encoding.Unicode.GetString(body, pos + 2 + 5 + 2, length);
                    }
                    pos += 2 + 5 + 2 + (length == 0xFFFF ? 0 : length);
                }
                else
                {
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2"));
                }
                parameters.Add(new KeyValuePair<string, object>(name, value));
            }

            using (SqliteCommand cmd = db.CreateCommand())
            {
                cmd.CommandText = Translate((string)parameters[0].Value);
                // Skips the statement text and the parameter declaration list, so declared types
                // are ignored and each value is bound as sent, where SQL Server converts each
                // parameter to its declared type.
                foreach (var parameter in parameters.Skip(2))
                {
                    cmd.Parameters.AddWithValue(parameter.Key, parameter.Value);
                }

                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        WriteDone(writer, 0x10, reader.RecordsAffected);
                        return;
                    }

                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        rows.Add(values);
                    }
                    WriteResultSet(writer, reader, rows);
                }
            }
        }

        static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"CONVERT\s*\(\s*(\w+)\s*,\s*([^()]+?)\s*\)", "CAST($2 AS $1)", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"'[^']*'|\+", m => m.Value == "+" ? "||" : m.Value);
        }

        /// <summary>
        /// Column types come from the returned values, not from the query: an empty result set or
        /// an all-null column is sent as nvarchar(max), where SQL Server reports each column's
        /// declared type.
        /// </summary>
        static void WriteResultSet(BinaryWriter writer, SqliteDataReader reader, List<object[]> rows)
        {
            //a column is int when all its values are whole numbers, else nvarchar(max)
            bool[] isInt = Enumerable.Range(0, reader.FieldCount)
                                     .Select(i => rows.Any(r => r[i] is long) && rows.All(r => r[i] is long || r[i] is DBNull))
                                     .ToArray();

            writer.Write((byte)0x81);
            writer.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                writer.Write(0);
                writer.Write((ushort)0x0001);
                if (isInt[i])
                {
                    writer.Write(new byte[] { 0x26, 0x04 });
                }
                else
                {
                    writer.Write(new byte[] { 0xE7, 0xFF, 0xFF });
                    writer.Write(collation);
                }
                WriteBVarChar(writer, reader.GetName(i));
            }

            foreach (object[] row in rows)
            {
                writer.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    if (isInt[i] && row[i] is DBNull)
                    {
                        writer.Write((byte)0x00);
                    }
                    else if (isInt[i])
                    {
                        writer.Write((byte)0x04);
                        writer.Write((int)(long)row[i]);
                    }
                    else if (row[i] is DBNull)
                    {
                        writer.Write(-1L);
                    }
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i]));
                        writer.Write((long)text.Length);
                        if (text.Length > 0)
                        {
                            writer.Write(text.Length);
                            writer.Write(text);
                        }
                        writer.Write(0);
                    }
                }
            }
            WriteDone(writer, 0x10, rows.Count);
        }

        static void ExecuteTransactionRequest(SqliteConnection db, byte[] body, BinaryWriter writer)
        {
            int request = BitConverter.ToUInt16(body, BitConverter.ToInt32(body, 0));
            using (SqliteCommand cmd = db.CreateCommand())
            {
                // Every request other than begin (5) and commit (7) runs as a rollback, and the
                // isolation level a begin request carries is not read, where SQL Server applies
                // it.
                cmd.CommandText = request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK";
                cmd.ExecuteNonQuery();
            }

            writer.Write((byte)0xE3);
            writer.Write((ushort)11);
            if (request == 5)
            {
                writer.Write(new byte[] { 0x08, 0x08 });
                // Every transaction gets descriptor 1, where SQL Server hands out a distinct
                // descriptor for each transaction.
                writer.Write(1L);
                writer.Write((byte)0x00);
            }
            else
            {
                writer.Write(new byte[] { (byte)(request == 7 ? 0x09 : 0x0A), 0x00, 0x08 });
                writer.Write(1L);
            }
            WriteDone(writer, 0x00, 0);
        }

        static void WriteError(BinaryWriter writer, string message)
        {
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + ServerName.Length * 2 + 1 + 4));
            // Every SQLite error is reported as number 50000, state 1, class 16, where SQL Server
            // reports the error's own number.
            writer.Write(50000);
            writer.Write((byte)1);
            writer.Write((byte)16);
            writer.Write((ushort)message.Length);
            writer.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(writer, ServerName);
            WriteBVarChar(writer, "");
            writer.Write(1);
            WriteDone(writer, 0x02, 0);
        }

        static void WriteBVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        static void WriteDone(BinaryWriter writer, ushort status, long count)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(count);
        }
    }
}
