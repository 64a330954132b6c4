// Stand-in for SQL Server, which can't be had here: a small TDS server on 127.0.0.1 that answers
// System.Data.SqlClient (prelogin, login and SQL batches) and hands the T-SQL to one in-memory SQLite database.
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    /// <summary>
    /// Listens for SQL Server clients and runs their batches on SQLite, one batch at a time
    /// </summary>
    public static class TdsServer
    {
        private const byte IntType = 0x26;
        private const byte BitType = 0x68;
        private const byte FloatType = 0x6D;
        private const byte DateTimeType = 0x6F;
        private const byte NVarCharType = 0xE7;

        private static readonly string[] DateFormats = new string[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" };

        private static SqliteConnection database;

        /// <summary>
        /// Arguments: the port, then the .sql files to run at start
        /// </summary>
        public static void Main(string[] args)
        {
            string[] sqlFiles = new string[args.Length - 1];
            Array.Copy(args, 1, sqlFiles, 0, sqlFiles.Length);
            int port = Start(int.Parse(args[0]), sqlFiles);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Runs the .sql files on a new database and listens on the port (0: a free one); returns the port
        /// </summary>
        public static int Start(int port, string[] sqlFiles)
        {
            // All clients share this one in-memory database. The login's database name is never
            // read, so every Initial Catalog reaches the same data, which lasts only as long as
            // the process.
            database = new SqliteConnection("Data Source=:memory:");
            database.Open();
            // Unlike SQL Server's getdate, which returns a datetime with fractions of a second,
            // this returns local time as text cut to whole seconds.
            database.CreateFunction("getdate", () => DateTime.Now.ToString(DateFormats[0], CultureInfo.InvariantCulture));
            database.CreateFunction("year", (string date) => date == null ? null : (object)ParseDate(date).Year);
            foreach (string sqlFile in sqlFiles)
            {
                using (SqliteCommand command = new SqliteCommand(ToSqlite(File.ReadAllText(sqlFile)), database))
                {
                    command.ExecuteNonQuery();
                }
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread acceptor = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            });
            acceptor.IsBackground = true;
            acceptor.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Rewrites what SQLite reads otherwise than SQL Server: SET DATEFORMAT, CONVERT(date, x),
        /// and a column compared with a whole number, which SQL Server converts to a number first
        /// </summary>
        private static string ToSqlite(string sql)
        {
            // Dropping SET DATEFORMAT means the setting has no effect here: dates are read only as
            // yyyy-MM-dd HH:mm:ss or yyyy-MM-dd, whereas SQL Server reads them by the format set.
            sql = Regex.Replace(sql, @"SET\s+DATEFORMAT\s+\w+", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"CONVERT\s*\(\s*date\s*,", "date(", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\b(WHERE|AND|OR)\s+([\w.]+)\s*=\s*(\d+)\b(?!\.)", "$1 CAST($2 AS NUMERIC) = $3", RegexOptions.IgnoreCase);
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                int packetSize = 4096;
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter writer = new BinaryWriter(reply);
                    if (type == 0x12)
                    {
                        // PRELOGIN: VERSION 16.0, ENCRYPTION not supported
                        writer.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
                    }
                    else if (type == 0x10)
                    {
                        // Only the packet size is taken from the login. User name, password and
                        // database are neither checked nor used, so every login succeeds, unlike
                        // on SQL Server.
                        packetSize = BitConverter.ToInt32(message, 8);
                        byte[] program = Encoding.Unicode.GetBytes("SQL Server stand-in");
                        writer.Write((byte)0xAD);
                        writer.Write((ushort)(10 + program.Length));
                        writer.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(program.Length / 2) });
                        writer.Write(program);
                        writer.Write(new byte[] { 16, 0, 0, 0 });
                        WriteDone(writer, 0, 0, 0);
                    }
                    else if (type == 0x01)
                    {
                        int headersLength = BitConverter.ToInt32(message, 0);
                        // Batches from all connections run one at a time on the shared database,
                        // whereas SQL Server runs them side by side.
                        lock (database)
                        {
                            RunBatch(Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength), writer);
                        }
                    }
                    else
                    {
                        // Any other message type, such as an RPC request or an attention, gets no
                        // reply at all, whereas SQL Server answers it.
                        continue;
                    }
                    Send(stream, reply.ToArray(), packetSize);
                }
            }
        }

        /// <summary>
        /// Reads the packets of one message up to the one marked last; null when the client has gone
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                try
                {
                    if (stream.ReadAtLeast(header, 8, false) < 8)
                    {
                        type = 0;
                        return null;
                    }
                    byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                    stream.ReadExactly(body);
                    message.Write(body);
                }
                catch (IOException)
                {
                    type = 0;
                    return null;
                }
            }
            while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        private static void Send(Stream stream, byte[] data, int packetSize)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(packetSize - 8, data.Length - offset);
                byte status = (byte)(offset + length == data.Length ? 0x01 : 0x00);
                stream.Write(new byte[] { 0x04, status, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                stream.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
        }

        private static void RunBatch(string sql, BinaryWriter writer)
        {
            try
            {
                using (SqliteCommand command = new SqliteCommand(ToSqlite(sql), database))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                        {
                            WriteResult(reader, writer);
                        }
                    }
                    while (reader.NextResult());
                    WriteDone(writer, (ushort)(reader.RecordsAffected >= 0 ? 0x10 : 0x00), 0xC3, Math.Max(reader.RecordsAffected, 0));
                }
            }
            catch (SqliteException exception)
            {
                // Every SQLite failure comes back as one error token with a fixed number, state 1
                // and class 16, carrying SQLite's own message. SQL Server sends its own error
                // number and text instead.
                byte[] text = Encoding.Unicode.GetBytes(exception.Message);
                writer.Write((byte)0xAA);
                writer.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
                writer.Write(50000);
                writer.Write(new byte[] { 1, 16 });
                writer.Write((ushort)(text.Length / 2));
                writer.Write(text);
                writer.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
                WriteDone(writer, 0x02, 0, 0);
            }
        }

        /// <summary>
        /// Writes one result set; its column types come from the declared types, else from the values
        /// </summary>
        private static void WriteResult(SqliteDataReader reader, BinaryWriter writer)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            DataTable schema = reader.GetSchemaTable();
            byte[] types = new byte[reader.FieldCount];
            writer.Write((byte)0x81);
            writer.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                string typeName = (bool)schema.Rows[i]["IsExpression"] ? TypeOfValues(rows, i) : reader.GetDataTypeName(i).ToLowerInvariant();
                // Columns reach the client only as int, bit, float, datetime or nvarchar. SQL
                // Server sends each column's own type from a far wider set.
                types[i] = typeName.StartsWith("bit") ? BitType
                    : typeName.StartsWith("date") ? DateTimeType
                    : typeName.Contains("int") ? IntType
                    : typeName == "float" || typeName == "real" ? FloatType
                    : NVarCharType;
                writer.Write(0);
                writer.Write((ushort)0x0001);
                writer.Write(types[i]);
                if (types[i] == NVarCharType)
                {
                    writer.Write(new byte[] { 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                }
                else
                {
                    writer.Write((byte)(types[i] == BitType ? 1 : types[i] == IntType ? 4 : 8));
                }
                byte[] name = Encoding.Unicode.GetBytes(reader.GetName(i));
                writer.Write((byte)(name.Length / 2));
                writer.Write(name);
            }
            foreach (object[] row in rows)
            {
                writer.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    WriteValue(writer, types[i], row[i]);
                }
            }
            WriteDone(writer, 0x11, 0xC1, rows.Count);
        }

        /// <summary>
        /// The type of a computed column: int, float, datetime for dates written as text, else nvarchar
        /// </summary>
        private static string TypeOfValues(List<object[]> rows, int column)
        {
            string typeName = null;
            foreach (object[] row in rows)
            {
                object value = row[column];
                string valueType = value is DBNull ? typeName
                    : value is long ? "int"
                    : value is double ? "float"
                    : value is string && DateTime.TryParseExact((string)value, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) ? "datetime"
                    : "nvarchar";
                typeName = typeName == null || typeName == valueType ? valueType : "nvarchar";
            }
            return typeName ?? "nvarchar";
        }

        private static void WriteValue(BinaryWriter writer, byte type, object value)
        {
            if (value is DBNull)
            {
                writer.Write(type == NVarCharType ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
            }
            else if (type == IntType)
            {
                writer.Write((byte)4);
                writer.Write(Convert.ToInt32(value));
            }
            else if (type == BitType)
            {
                writer.Write((byte)1);
                writer.Write(Convert.ToBoolean(value));
            }
            else if (type == FloatType)
            {
                writer.Write((byte)8);
                writer.Write(Convert.ToDouble(value));
            }
            else if (type == DateTimeType)
            {
                DateTime date = ParseDate((string)value);
                writer.Write((byte)8);
                writer.Write((date.Date - new DateTime(1900, 1, 1)).Days);
                writer.Write((int)(date.TimeOfDay.Ticks * 3 / 100000));
            }
            else
            {
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                writer.Write((ushort)text.Length);
                writer.Write(text);
            }
        }

        private static void WriteDone(BinaryWriter writer, ushort status, ushort command, long rowCount)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write(command);
            writer.Write(rowCount);
        }

        private static DateTime ParseDate(string date)
        {
            return DateTime.ParseExact(date, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }
    }
}
