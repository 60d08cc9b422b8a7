// SQL Server stand-in, not SQL Server: a small TDS server on 127.0.0.1 that hands storage and SQL to
// SQLite, so the program's System.Data.SqlClient calls run on a machine without SQL Server. It speaks
// only what those calls send (login without encryption, batches, sp_executesql, transactions,
// SqlBulkCopy) and translates the little T-SQL that SQLite lacks. Every login and catalog shares one
// SQLite file. Start: mono SqlServerStandIn.exe PORT SQLITE_FILE
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        static readonly Regex FmtOnly = new Regex(@"SET FMTONLY ON select \* from (.+?) SET FMTONLY OFF", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex InsertBulk = new Regex(@"^\s*insert bulk (.+?) \(", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex IfExists = new Regex(@"^\s*IF\s+EXISTS\s*\((.+)\)\s*([A-Za-z].*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex SelectMax = new Regex(@"^\s*SELECT\s+MAX\((.+)\)\s+FROM\s+(\S+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        const byte Reply = 0x04;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;

        readonly Stream stream;
        readonly SqliteConnection db;
        bool inTransaction;
        string bulkTable;

        TdsServer(Stream stream, SqliteConnection db)
        {
            this.stream = stream;
            this.db = db;
        }

        public static void Main(string[] args)
        {
            int port = Start(int.Parse(args[0]), args[1]);
            Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{port}, storing into {args[1]}");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1 (port 0 picks a free one) and serves each client on its own thread;
        /// returns the port.
        /// </summary>
        public static int Start(int port, string sqliteFile)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client, sqliteFile)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static void Serve(TcpClient client, string sqliteFile)
        {
            using (client)
            using (var db = new SqliteConnection($"Data Source={sqliteFile};Default Timeout=30"))
            {
                db.Open();
                try
                {
                    new TdsServer(client.GetStream(), db).Run();
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        /// <summary>
        /// The connection loop: one request message in, one reply message out.
        /// </summary>
        void Run()
        {
            byte type, status;
            byte[] request;
            while ((request = ReadMessage(out type, out status)) != null)
            {
                // Status 0x08 asks for a connection reset. SQL Server then resets the whole
                // session, including SET options and temporary tables, but this stub only rolls
                // back a transaction left open.
                if ((status & 0x08) != 0 && inTransaction)
                {
                    // a reused pooled connection: roll back what the last user left open
                    Execute("ROLLBACK");
                    inTransaction = false;
                }
                var reader = new BinaryReader(new MemoryStream(request), Encoding.Unicode);
                var reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                try
                {
                    switch (type)
                    {
                        case 0x12:
                            // PRELOGIN: ENCRYPTION 0x02, encryption not supported
                            reply.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                            break;
                        case 0x10:
                            Login(reply);
                            break;
                        case 0x01:
                            SkipAllHeaders(reader);
                            Batch(reply, Encoding.Unicode.GetString(reader.ReadBytes(request.Length)), new List<SqliteParameter>());
                            break;
                        case 0x03:
                            Rpc(reader, reply);
                            break;
                        case 0x0E:
                            Transaction(reader, reply);
                            break;
                        case 0x07:
                            BulkLoad(reader, reply);
                            break;
                        case 0x06:
                            Done(reply, DoneAttention, 0);
                            break;
                    }
                }
                catch (Exception ex) when (!(ex is IOException))
                {
                    reply.BaseStream.SetLength(0);
                    reply.BaseStream.Position = 0;
                    Error(reply, ex.Message);
                }
                Send(((MemoryStream)reply.BaseStream).ToArray());
            }
        }

        byte[] ReadMessage(out byte type, out byte status)
        {
            var message = new MemoryStream();
            type = status = 0;
            for (bool first = true; ; first = false)
            {
                byte[] header = ReadExactly(8);
                if (header == null)
                    return null;
                if (first)
                {
                    type = header[0];
                    status = header[1];
                }
                byte[] body = ReadExactly((header[2] << 8 | header[3]) - 8);
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    return null;
            }
            return buffer;
        }

        void Send(byte[] message)
        {
            byte packetId = 1;
            for (int offset = 0; ; packetId++)
            {
                int size = Math.Min(4088, message.Length - offset);
                bool last = offset + size == message.Length;
                stream.Write(new byte[] { Reply, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packetId, 0 }, 0, 8);
                stream.Write(message, offset, size);
                offset += size;
                if (last)
                    return;
            }
        }

        static void SkipAllHeaders(BinaryReader reader)
        {
            reader.ReadBytes(reader.ReadInt32() - 4);
        }

        /// <summary>
        /// Any login is accepted without checking the user or password, unlike SQL Server, which
        /// refuses a login whose credentials do not match.
        /// </summary>
        void Login(BinaryWriter reply)
        {
            // ENVCHANGE: the collation, which the client needs for nvarchar parameters
            reply.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 });
            reply.Write(TdsType.Collation);
            reply.Write((byte)0);
            var ack = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            ack.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(ack, "SqlServerStandIn");
            ack.Write(new byte[] { 16, 0, 0, 0 });
            byte[] body = ((MemoryStream)ack.BaseStream).ToArray();
            reply.Write((byte)0xAD);
            reply.Write((ushort)body.Length);
            reply.Write(body);
            Done(reply, 0, 0);
        }

        /// <summary>
        /// sp_executesql: the statement, the parameter definitions, then the named parameters.
        /// </summary>
        void Rpc(BinaryReader reader, BinaryWriter reply)
        {
            SkipAllHeaders(reader);
            reader.ReadBytes(4); // FF FF 0A 00: sp_executesql by its id
            reader.ReadUInt16(); // option flags
            var values = new List<KeyValuePair<string, object>>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte(); // status
                values.Add(new KeyValuePair<string, object>(name, TdsType.Read(reader).ReadValue(reader)));
            }
            Batch(reply, (string)values[0].Value, values.Skip(2).Select(v => new SqliteParameter(v.Key, v.Value)).ToList());
        }

        /// <summary>
        /// Transaction manager requests 5 begin, 7 commit and 8 rollback, each answered by the
        /// ENVCHANGE of the same name (8, 9 and 10) with the transaction descriptor new or old.
        /// </summary>
        void Transaction(BinaryReader reader, BinaryWriter reply)
        {
            SkipAllHeaders(reader);
            ushort request = reader.ReadUInt16();
            // Only 5 begins and 7 commits. Any other request code, such as a save point, runs
            // ROLLBACK here, where SQL Server would handle the request by its own meaning.
            inTransaction = request == 5;
            Execute(inTransaction ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK");
            reply.Write(new byte[] { 0xE3, 0x0B, 0x00, (byte)(request + 3) });
            if (!inTransaction)
                reply.Write((byte)0);
            reply.Write((byte)8);
            // Every transaction gets descriptor 1, whereas SQL Server gives each transaction its
            // own descriptor.
            reply.Write(1L);
            if (inTransaction)
                reply.Write((byte)0);
            Done(reply, 0, 0);
        }

        /// <summary>
        /// Runs a batch or an sp_executesql statement; the SqlBulkCopy batches are answered here too.
        /// </summary>
        void Batch(BinaryWriter reply, string sql, List<SqliteParameter> parameters)
        {
            Match match;
            if ((match = FmtOnly.Match(sql)).Success)
            {
                // select @@trancount; the table's columns with no rows; sp_tablecollations_100
                WriteResult(reply, new[] { "" }, new[] { TdsType.FromDeclared("int") }, new[] { new object[] { inTransaction ? 1 : 0 } });
                string[] names = Query(reply, $"SELECT * FROM {match.Groups[1].Value} LIMIT 0", parameters);
                var collation = new[] { "int", "nvarchar", "binary (5)", "nvarchar" }.Select(TdsType.FromDeclared).ToArray();
                WriteResult(reply, new[] { "colid", "name", "tds_collation_100", "collation_name" }, collation,
                    names.Select((name, i) => new object[] { i + 1, name, null, null }).ToList());
            }
            else if ((match = InsertBulk.Match(sql)).Success)
            {
                bulkTable = Translate(match.Groups[1].Value);
            }
            else if ((match = IfExists.Match(sql)).Success)
            {
                bool exists;
                using (var command = new SqliteCommand(Translate(match.Groups[1].Value), db))
                using (var rows = command.ExecuteReader())
                    exists = rows.Read();
                if (exists)
                    Query(reply, match.Groups[2].Value, parameters);
            }
            else
            {
                Query(reply, sql, parameters);
            }
            Done(reply, 0, 0);
        }

        /// <summary>
        /// Runs one statement in SQLite and writes its result set, or its row count; returns the
        /// column names.
        /// </summary>
        string[] Query(BinaryWriter reply, string sql, List<SqliteParameter> parameters)
        {
            using (var command = new SqliteCommand(Translate(sql), db))
            {
                command.Parameters.AddRange(parameters.ToArray());
                using (var reader = command.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        Done(reply, DoneMore | DoneCount, Math.Max(reader.RecordsAffected, 0));
                        return new string[0];
                    }
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        rows.Add(values);
                    }
                    var names = new string[reader.FieldCount];
                    var types = new TdsType[reader.FieldCount];
                    Match max = SelectMax.Match(sql);
                    for (int i = 0; i < names.Length; i++)
                    {
                        names[i] = reader.GetName(i);
                        string declared = reader.GetDataTypeName(i);
                        if (declared == "" && max.Success)
                            declared = DeclaredType(max.Groups[2].Value, max.Groups[1].Value);
                        types[i] = declared == "" ? TdsType.FromValue(rows.Select(r => r[i]).FirstOrDefault(v => !(v is DBNull))) : TdsType.FromDeclared(declared);
                    }
                    WriteResult(reply, names, types, rows);
                    return names;
                }
            }
        }

        /// <summary>
        /// The declared type of a column, as PRAGMA table_info gives it.
        /// </summary>
        string DeclaredType(string table, string column)
        {
            using (var command = new SqliteCommand($"PRAGMA table_info({Translate(table)})", db))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    if (string.Equals(reader["name"].ToString(), column.Trim().Trim('[', ']'), StringComparison.OrdinalIgnoreCase))
                        return reader["type"].ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// The rows of one SqlBulkCopy batch: the client's column metadata, ROW tokens, then DONE.
        /// </summary>
        void BulkLoad(BinaryReader reader, BinaryWriter reply)
        {
            reader.ReadByte(); // COLMETADATA
            var names = new string[reader.ReadUInt16()];
            var types = new TdsType[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                reader.ReadBytes(6); // user type and flags
                types[i] = TdsType.Read(reader);
                names[i] = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
            }
            int count = 0;
            string insert = $"INSERT INTO {bulkTable} ([{string.Join("],[", names)}]) VALUES ({string.Join(",", names.Select((n, i) => "@p" + i))})";
            using (var command = new SqliteCommand(insert, db))
            {
                for (; reader.ReadByte() == 0xD1; count++)
                {
                    command.Parameters.Clear();
                    for (int i = 0; i < types.Length; i++)
                        command.Parameters.Add(new SqliteParameter("@p" + i, types[i].ReadValue(reader)));
                    command.ExecuteNonQuery();
                }
            }
            Done(reply, DoneCount, count);
        }

        /// <summary>
        /// The T-SQL that SQLite lacks: the (Max) length, the dbo. qualifier and
        /// INFORMATION_SCHEMA.TABLES, whose names match without regard to case.
        /// </summary>
        static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bdbo\.", "", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.TABLES\b",
                "(SELECT 'dbo' AS TABLE_SCHEMA, name COLLATE NOCASE AS TABLE_NAME FROM sqlite_master WHERE type = 'table')", RegexOptions.IgnoreCase);
        }

        void Execute(string sql)
        {
            using (var command = new SqliteCommand(sql, db))
                command.ExecuteNonQuery();
        }

        static void WriteResult(BinaryWriter reply, string[] names, TdsType[] types, IList<object[]> rows)
        {
            reply.Write((byte)0x81);
            reply.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                reply.Write(0u);
                reply.Write((ushort)0x0009);
                types[i].WriteInfo(reply);
                WriteBVarChar(reply, names[i]);
            }
            foreach (object[] row in rows)
            {
                reply.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                    types[i].WriteValue(reply, row[i]);
            }
            Done(reply, DoneMore | DoneCount, rows.Count);
        }

        static void Error(BinaryWriter reply, string message)
        {
            var error = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            // Every failure goes out as number 50000, state 1 and severity 16, carrying SQLite's
            // message text. SQL Server sends the actual error's own number, severity and message
            // instead.
            error.Write(50000);
            error.Write((byte)1);
            error.Write((byte)16);
            error.Write((ushort)message.Length);
            error.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(error, "SqlServerStandIn");
            WriteBVarChar(error, "");
            error.Write(1);
            byte[] body = ((MemoryStream)error.BaseStream).ToArray();
            reply.Write((byte)0xAA);
            reply.Write((ushort)body.Length);
            reply.Write(body);
            Done(reply, DoneError, 0);
        }

        static void WriteBVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        static void Done(BinaryWriter reply, ushort status, long rows)
        {
            reply.Write((byte)0xFD);
            reply.Write(status);
            reply.Write((ushort)0);
            reply.Write(rows);
        }
    }
}
