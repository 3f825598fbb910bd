// Stands in for SQL Server, which can't be had here. It listens on 127.0.0.1 and speaks as much
// TDS 7.4 as Mono's System.Data.SqlClient needs, and hands each statement with its parameters to
// SQLite (Mono.Data.Sqlite). Usage: mono SqlServer.exe <port> <database file>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string connectionString = "Data Source=" + args[1] + ";Default Timeout=30";
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                using (SqliteCommand command = new SqliteCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql")), connection))
                {
                    command.ExecuteNonQuery();
                }
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + ", database " + args[1]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, connectionString)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client, string connectionString)
        {
            using (client)
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                NetworkStream stream = client.GetStream();
                int type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter writer = new BinaryWriter(reply, Encoding.Unicode);
                    if (type == 0x12) // PRELOGIN: encryption not supported
                    {
                        writer.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                    }
                    else if (type == 0x10) // LOGIN7
                    {
                        // Any LOGIN7 gets the same fixed reply, whatever user and password it
                        // carries, unlike SQL Server, which checks the credentials and rejects bad
                        // ones.
                        writer.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 });
                        writer.Write(Collation);
                        writer.Write((byte)0);
                        string program = "SQL Server stand-in";
                        writer.Write((byte)0xAD);
                        writer.Write((short)(10 + 2 * program.Length));
                        writer.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
                        WriteBVarChar(writer, program);
                        writer.Write(new byte[] { 0x01, 0x00, 0x00, 0x00 });
                        WriteDone(writer, 0, 0, 0);
                    }
                    else if (type == 0x01 || type == 0x03) // SQL batch or RPC
                    {
                        int position = BitConverter.ToInt32(message, 0); // skip ALL_HEADERS
                        Dictionary<string, object> parameters = new Dictionary<string, object>();
                        string sql = type == 0x01
                            ? Encoding.Unicode.GetString(message, position, message.Length - position)
                            : ReadExecuteSql(message, position, parameters);
                        Execute(connection, sql, parameters, writer);
                    }
                    else
                    {
                        // Other message types get no reply here, while SQL Server answers them;
                        // for example, it answers an attention with a DONE token.
                        continue;
                    }
                    WritePackets(stream, reply.ToArray());
                }
            }
        }

        /// <summary>
        /// Reads one message, which may span several packets; null once the client has gone.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out int type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(stream, header))
                    return null;
                type = header[0];
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(stream, payload))
                    return null;
                message.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count;
                try
                {
                    count = stream.Read(buffer, read, buffer.Length - read);
                }
                catch (IOException)
                {
                    return false;
                }
                if (count == 0)
                    return false;
                read += count;
            }
            return true;
        }

        private static void WritePackets(Stream stream, byte[] reply)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int count = Math.Min(4096 - 8, reply.Length - offset);
                bool last = offset + count == reply.Length;
                int length = count + 8;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)(length >> 8), (byte)length, 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(reply, offset, count);
                offset += count;
            }
            while (offset < reply.Length);
        }

        /// <summary>
        /// Reads an RPC call of sp_executesql: the statement, its declarations, then the named
        /// parameters, INTN or NVARCHAR.
        /// </summary>
        private static string ReadExecuteSql(byte[] message, int position, Dictionary<string, object> parameters)
        {
            // Only sp_executesql is accepted, and only with INTN and NVARCHAR parameters, while
            // SQL Server runs any stored procedure with parameters of every type.
            if (BitConverter.ToUInt16(message, position) != 0xFFFF || BitConverter.ToUInt16(message, position + 2) != 10)
                throw new NotSupportedException("Only sp_executesql is supported.");
            position += 6; // ProcIDSwitch, ProcID, option flags
            List<object> values = new List<object>();
            List<string> names = new List<string>();
            while (position < message.Length)
            {
                int nameLength = message[position++];
                names.Add(Encoding.Unicode.GetString(message, position, 2 * nameLength));
                position += 2 * nameLength + 1; // name, status
                byte dataType = message[position++];
                if (dataType == 0x26) // INTN
                {
                    position++;
                    int length = message[position++];
                    values.Add(length == 0 ? (object)DBNull.Value : length == 1 ? message[position] : length == 2 ? BitConverter.ToInt16(message, position) : length == 4 ? BitConverter.ToInt32(message, position) : (object)BitConverter.ToInt64(message, position));
                    position += length;
                }
                else if (dataType == 0xE7) // NVARCHAR
                {
                    position += 2 + Collation.Length;
                    int length = BitConverter.ToUInt16(message, position);
                    position += 2;
                    if (length == 0xFFFF)
                    {
                        values.Add(DBNull.Value);
                    }
                    else
                    {
                        values.Add(Encoding.Unicode.GetString(message, position, length));
                        position += length;
                    }
                }
                else
                {
                    throw new NotSupportedException("Parameter type 0x" + dataType.ToString("X2") + " is not supported.");
                }
            }
            for (int i = 2; i < values.Count; i++)
                parameters[names[i]] = values[i];
            return (string)values[0];
        }

        /// <summary>
        /// Runs the statement in SQLite and writes its results, or an ERROR token when SQLite fails.
        /// </summary>
        private static void Execute(SqliteConnection connection, string sql, Dictionary<string, object> parameters, BinaryWriter writer)
        {
            // T-SQL's OUTPUT Inserted.* is SQLite's RETURNING *, which stands at the statement's end.
            string rewritten = Regex.Replace(sql, @"\s+OUTPUT\s+Inserted\.\*", "", RegexOptions.IgnoreCase);
            if (rewritten != sql)
                sql = rewritten.TrimEnd(' ', ';') + " RETURNING *";
            long start = writer.BaseStream.Position;
            try
            {
                using (SqliteCommand command = new SqliteCommand(sql, connection))
                {
                    foreach (KeyValuePair<string, object> parameter in parameters)
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount == 0)
                                continue;
                            writer.Write((byte)0x81);
                            writer.Write((short)reader.FieldCount);
                            // Every column is described with the same NVARCHAR type, and every
                            // value is sent as its invariant-culture text, whatever SQLite holds;
                            // SQL Server describes each column with its own type and sends values
                            // in that type's format.
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                writer.Write(0);
                                writer.Write((short)0x0009);
                                WriteNVarCharType(writer);
                                WriteBVarChar(writer, reader.GetName(i));
                            }
                            long rows = 0;
                            for (; reader.Read(); rows++)
                            {
                                writer.Write((byte)0xD1);
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    if (reader.IsDBNull(i))
                                    {
                                        writer.Write((ushort)0xFFFF);
                                        continue;
                                    }
                                    string value = Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                                    writer.Write((ushort)(2 * value.Length));
                                    writer.Write(Encoding.Unicode.GetBytes(value));
                                }
                            }
                            WriteDone(writer, 0x11, 0xC1, rows);
                        }
                        while (reader.NextResult());
                        WriteDone(writer, 0x10, 0, Math.Max(reader.RecordsAffected, 0));
                    }
                }
            }
            catch (Exception e)
            {
                writer.Flush();
                writer.BaseStream.SetLength(start);
                string server = "SqlServerStandIn";
                writer.Write((byte)0xAA);
                writer.Write((short)(4 + 1 + 1 + 2 + 2 * e.Message.Length + 1 + 2 * server.Length + 1 + 4));
                // Every failure goes out with one fixed error number, state and class, carrying
                // SQLite's message, while SQL Server reports the number and class of the actual
                // error.
                writer.Write(50000);
                writer.Write((byte)1);
                writer.Write((byte)16);
                writer.Write((short)e.Message.Length);
                writer.Write(Encoding.Unicode.GetBytes(e.Message));
                WriteBVarChar(writer, server);
                WriteBVarChar(writer, "");
                writer.Write(1);
                WriteDone(writer, 0x02, 0, 0);
            }
        }

        private static void WriteNVarCharType(BinaryWriter writer)
        {
            writer.Write((byte)0xE7);
            writer.Write((short)8000);
            writer.Write(Collation);
        }

        private static void WriteBVarChar(BinaryWriter writer, string value)
        {
            writer.Write((byte)value.Length);
            writer.Write(Encoding.Unicode.GetBytes(value));
        }

        private static void WriteDone(BinaryWriter writer, short status, short command, long rows)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write(command);
            writer.Write(rows);
        }
    }
}
