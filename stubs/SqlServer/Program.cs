// Stand-in for SQL Server: a small TDS 7.4 server on 127.0.0.1 whose SQL is done by SQLite (Microsoft.Data.Sqlite).
// It answers what the filter's SqlClient calls need and no more: PRELOGIN, LOGIN7, RPC sp_executesql with NVARCHAR
// parameters and SQL batches; results go back as COLMETADATA / ROW / DONE with every column as NVARCHAR, and a
// statement that fails as an ERROR token. Text compares without regard to case, as in SQL Server's default collation.
// Usage: dotnet run --project stubs/SqlServer -- <port> <database file> <sql files...>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public static class Program
    {
        // SQL_Latin1_General_CP1_CI_AS
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static SqliteConnection database;

        public static void Main(string[] args)
        {
            database = new SqliteConnection("Data Source=" + args[1]);
            database.Open();
            foreach (var file in args.Skip(2))
            {
                using (var command = Command(File.ReadAllText(file), new Dictionary<string, string>()))
                    command.ExecuteNonQuery();
            }
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static SqliteCommand Command(string sql, IEnumerable<KeyValuePair<string, string>> parameters)
        {
            sql = Regex.Replace(sql, @"nvarchar\s*\(\s*\d+\s*\)", "$0 COLLATE NOCASE", RegexOptions.IgnoreCase);
            // SQL Server ignores a qualifier in an INSERT column list: insert into T (e.Column, ...)
            sql = Regex.Replace(sql, @"(insert\s+into\s+\w+\s*\()([^)]*)", m => m.Groups[1].Value + Regex.Replace(m.Groups[2].Value, @"\w+\.", ""), RegexOptions.IgnoreCase);
            var command = database.CreateCommand();
            command.CommandText = sql;
            foreach (var parameter in parameters)
                command.Parameters.AddWithValue(parameter.Key, (object)parameter.Value ?? DBNull.Value);
            return command;
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte type;
                        var request = ReadMessage(stream, out type);
                        var answer = new BinaryWriter(new MemoryStream());
                        if (type == 0x12)
                            PreLogin(answer);
                        else if (type == 0x10)
                            Login(answer);
                        else if (type == 0x03)
                            Rpc(new BinaryReader(new MemoryStream(request)), answer);
                        else if (type == 0x01)
                            Batch(request, answer);
                        Send(stream, ((MemoryStream)answer.BaseStream).ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        // A message is one or more packets; the last has the EOM bit (status 0x01, or 0x09 with reset connection).
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        // Answer packets (type 0x04) of at most 4096 bytes, EOM on the last.
        private static void Send(Stream stream, byte[] payload)
        {
            var offset = 0;
            do
            {
                var length = Math.Min(4088, payload.Length - offset);
                var last = offset + length == payload.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
                stream.Write(payload, offset, length);
                offset += length;
            } while (offset < payload.Length);
        }

        private static void PreLogin(BinaryWriter answer)
        {
            answer.Write(new byte[]
            {
                0x00, 0x00, 0x0B, 0x00, 0x06, // VERSION: offset 11, length 6
                0x01, 0x00, 0x11, 0x00, 0x01, // ENCRYPTION: offset 17, length 1
                0xFF,
                0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00,
                0x02 // encryption not supported: the login is not wrapped in TLS
            });
        }

        /// <summary>
        /// Sends the login acknowledgement without reading the LOGIN7 packet, so any user name and
        /// password are accepted, unlike SQL Server, which checks the login and answers a failed
        /// one with an error.
        /// </summary>
        private static void Login(BinaryWriter answer)
        {
            Token(answer, 0xE3, env => { env.Write((byte)7); env.Write((byte)Collation.Length); env.Write(Collation); env.Write((byte)0); });
            Token(answer, 0xAD, ack =>
            {
                ack.Write((byte)1);
                ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4, big-endian
                BVarchar(ack, "SQL Server stand-in");
                ack.Write(new byte[] { 15, 0, 0, 0 });
            });
            Token(answer, 0xE3, env => { env.Write((byte)4); BVarchar(env, "4096"); BVarchar(env, "4096"); });
            Done(answer, 0x00, 0);
        }

        // RPC sp_executesql: ALL_HEADERS, the procedure, then the statement, its declaration and each parameter, all NVARCHAR.
        private static void Rpc(BinaryReader request, BinaryWriter answer)
        {
            // Whatever procedure the RPC names is skipped unread, the first parameter is run as
            // SQL, and the declaration (the second parameter) is ignored; SQL Server runs the
            // named procedure and checks the values against the declaration.
            request.BaseStream.Position = request.ReadInt32();
            var nameLength = request.ReadUInt16();
            request.ReadBytes(nameLength == 0xFFFF ? 2 : nameLength * 2);
            request.ReadUInt16();
            var values = new List<KeyValuePair<string, string>>();
            while (request.BaseStream.Position < request.BaseStream.Length)
            {
                var name = Encoding.Unicode.GetString(request.ReadBytes(request.ReadByte() * 2));
                request.ReadBytes(2); // status, type
                var maxLength = request.ReadUInt16();
                request.ReadBytes(Collation.Length);
                values.Add(new KeyValuePair<string, string>(name, maxLength == 0xFFFF ? ReadPlp(request) : ReadUsVarchar(request)));
            }
            Execute(values[0].Value, values.Skip(2), answer);
        }

        private static void Batch(byte[] request, BinaryWriter answer)
        {
            var headersLength = BitConverter.ToInt32(request, 0);
            Execute(Encoding.Unicode.GetString(request, headersLength, request.Length - headersLength), new Dictionary<string, string>(), answer);
        }

        private static string ReadUsVarchar(BinaryReader request)
        {
            var length = request.ReadUInt16();
            return length == 0xFFFF ? null : Encoding.Unicode.GetString(request.ReadBytes(length));
        }

        private static string ReadPlp(BinaryReader request)
        {
            if (request.ReadUInt64() == ulong.MaxValue)
                return null;
            var value = new MemoryStream();
            for (var length = request.ReadUInt32(); length != 0; length = request.ReadUInt32())
                value.Write(request.ReadBytes((int)length));
            return Encoding.Unicode.GetString(value.ToArray());
        }

        private static void Execute(string sql, IEnumerable<KeyValuePair<string, string>> parameters, BinaryWriter answer)
        {
            lock (database)
            {
                try
                {
                    using (var command = Command(sql, parameters))
                    using (var reader = command.ExecuteReader())
                    {
                        long rows = 0;
                        if (reader.FieldCount > 0)
                        {
                            answer.Write((byte)0x81);
                            answer.Write((ushort)reader.FieldCount);
                            for (var i = 0; i < reader.FieldCount; i++)
                            {
                                answer.Write(0u);
                                answer.Write((ushort)0x0001); // nullable
                                answer.Write((byte)0xE7);
                                answer.Write((ushort)8000);
                                answer.Write(Collation);
                                BVarchar(answer, reader.GetName(i));
                            }
                            for (; reader.Read(); rows++)
                            {
                                answer.Write((byte)0xD1);
                                for (var i = 0; i < reader.FieldCount; i++)
                                {
                                    if (reader.IsDBNull(i))
                                    {
                                        answer.Write((ushort)0xFFFF);
                                        continue;
                                    }
                                    var value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                                    answer.Write((ushort)value.Length);
                                    answer.Write(value);
                                }
                            }
                        }
                        Done(answer, 0x10, reader.FieldCount > 0 ? rows : reader.RecordsAffected);
                    }
                }
                catch (SqliteException e)
                {
                    // Every failure is reported as error number 50000, state 1, class 16 with
                    // SQLite's message, whereas SQL Server reports each error under its own number
                    // and severity.
                    Token(answer, 0xAA, error =>
                    {
                        error.Write(50000);
                        error.Write((byte)1);
                        error.Write((byte)16);
                        var message = Encoding.Unicode.GetBytes(e.Message);
                        error.Write((ushort)(message.Length / 2));
                        error.Write(message);
                        BVarchar(error, "SQL Server stand-in");
                        BVarchar(error, "");
                        error.Write(1);
                    });
                    Done(answer, 0x02, 0);
                }
            }
        }

        private static void Token(BinaryWriter answer, byte token, Action<BinaryWriter> write)
        {
            var body = new MemoryStream();
            write(new BinaryWriter(body));
            answer.Write(token);
            answer.Write((ushort)body.Length);
            answer.Write(body.ToArray());
        }

        private static void Done(BinaryWriter answer, ushort status, long rows)
        {
            answer.Write((byte)0xFD);
            answer.Write(status);
            answer.Write((ushort)0);
            answer.Write(rows);
        }

        private static void BVarchar(BinaryWriter writer, string value)
        {
            writer.Write((byte)value.Length);
            writer.Write(Encoding.Unicode.GetBytes(value));
        }
    }
}
