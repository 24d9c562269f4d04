// Stand-in for SQL Server: a TDS listener that answers SqlClient's PRELOGIN (no encryption) and
// LOGIN7, and runs each sp_executesql RPC against a SQLite file, answering the count of rows changed.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Stubs
{
    public class SqlServer
    {
        readonly string connectionString;

        public SqlServer(string dbFile, int port)
        {
            connectionString = new SqliteConnectionStringBuilder { DataSource = dbFile }.ToString();
            using (var db = new SqliteConnection(connectionString))
            {
                db.Open();
                var command = db.CreateCommand();
                command.CommandText = "SELECT count(*) FROM sqlite_master WHERE name = 'DailyConsumptionLogs'";
                if ((long)command.ExecuteScalar() == 0)
                {
                    command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "DailyConsumptionLogs.sql"));
                    command.ExecuteNonQuery();
                }
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _ = Accept(listener);
        }

        async Task Accept(TcpListener listener)
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    try { await Serve(client); }
                    catch (IOException) { }
                });
            }
        }

        async Task Serve(TcpClient client)
        {
            using var stream = client.GetStream();
            using var db = new SqliteConnection(connectionString);
            db.Open();
            var header = new byte[8];
            while (true)
            {
                // A message is read packet by packet, until the packet whose status has the end bit.
                var message = new MemoryStream();
                do
                {
                    await stream.ReadExactlyAsync(header);
                    var data = new byte[(header[2] << 8 | header[3]) - 8];
                    await stream.ReadExactlyAsync(data);
                    message.Write(data);
                } while ((header[1] & 1) == 0);

                var answer = new MemoryStream();
                var w = new BinaryWriter(answer);
                if (header[0] == 0x12)
                    // PRELOGIN: VERSION 15.0, ENCRYPTION not supported.
                    w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
                else if (header[0] == 0x10)
                {
                    // LOGIN7: collation ENVCHANGE, LOGINACK for TDS 7.4, DONE.
                    w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
                    // Any login is accepted: the LOGIN7 message is never read, unlike SQL Server,
                    // which checks the user and password.
                    var name = Encoding.Unicode.GetBytes("stubs");
                    w.Write((byte)0xAD);
                    w.Write((ushort)(10 + name.Length));
                    w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
                    w.Write(name);
                    w.Write(new byte[] { 15, 0, 0, 0 });
                    Done(w, 0xFD, 0, 0);
                }
                else if (header[0] == 0x03)
                    Execute(message.ToArray(), db, w);
                var packet = answer.ToArray();
                await stream.WriteAsync(new byte[] { 4, 1, (byte)((packet.Length + 8) >> 8), (byte)(packet.Length + 8), 0, 0, 1, 0 });
                await stream.WriteAsync(packet);
            }
        }

        // RPC sp_executesql: the statement, the declarations, then one parameter for each @name.
        static void Execute(byte[] message, SqliteConnection db, BinaryWriter w)
        {
            try
            {
                var r = new BinaryReader(new MemoryStream(message));
                r.ReadBytes(r.ReadInt32() - 4 + 6); // ALL_HEADERS, procedure id, option flags
                using var command = db.CreateCommand();
                // The declarations parameter (i == 1) is skipped, and the statement runs through
                // ExecuteNonQuery, so no result set is ever sent back, even for a SELECT, unlike
                // SQL Server.
                for (var i = 0; r.BaseStream.Position < message.Length; i++)
                {
                    var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                    r.ReadByte(); // status
                    var value = Value(r);
                    if (i == 0)
                        command.CommandText = (string)value;
                    else if (i > 1)
                        command.Parameters.AddWithValue(name, value);
                }
                Done(w, 0xFE, 0x10, command.ExecuteNonQuery());
            }
            catch (Exception e)
            {
                var text = Encoding.Unicode.GetBytes(e.Message);
                w.Write((byte)0xAA);
                w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
                // Every failure is reported as error 50000, class 16, carrying the exception's
                // message, whereas SQL Server gives each error its own number.
                w.Write(50000);
                w.Write(new byte[] { 1, 16 }); // state, class
                w.Write((ushort)(text.Length / 2));
                w.Write(text);
                w.Write(new byte[] { 0, 0 }); // server and procedure names
                w.Write(1); // line
                Done(w, 0xFE, 2, 0);
            }
        }

        static object Value(BinaryReader r)
        {
            switch (r.ReadByte())
            {
                case 0xE7: // nvarchar: max length, collation, length (0xFFFF is NULL)
                    r.ReadBytes(7);
                    int length = r.ReadUInt16();
                    return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
                case 0x6F: // datetime: days since 1900-01-01, then 1/300 seconds
                    r.ReadByte();
                    if (r.ReadByte() == 0)
                        return DBNull.Value;
                    return new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddTicks(r.ReadUInt32() * 100000L / 3);
                case 0x6D: // float
                    r.ReadByte();
                    return r.ReadByte() == 0 ? DBNull.Value : r.ReadDouble();
                // Only nvarchar, datetime and float parameters are read; any other type fails the
                // whole statement here, while SQL Server accepts them.
                case var type:
                    throw new NotSupportedException($"parameter type 0x{type:X2}");
            }
        }

        static void Done(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }
    }
}
