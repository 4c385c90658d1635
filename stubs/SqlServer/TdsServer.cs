// Stand-in for SQL Server 2000's network side: serves the catalog <instance>.xml from SMO_SERVERS
// over TDS 7.2 on 127.0.0.1:1433, enough for System.Data.SqlClient to log in and call sp_helprotect.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    static class TdsServer
    {
        // SQL_Latin1_General_CP1_CI_AS.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        static void Main(string[] args)
        {
            new Server(new ServerConnection { ServerInstance = args[0] }).Initialize();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            Console.WriteLine("Serving " + args[0] + " on 127.0.0.1:1433");
            // Clients are served one at a time, each until it closes its connection, whereas SQL
            // Server serves many at once.
            while (true)
            {
                using TcpClient client = listener.AcceptTcpClient();
                try
                {
                    Serve(client.GetStream(), args[0]);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }

        // Answers one client's messages until it closes the connection.
        private static void Serve(Stream stream, string instance)
        {
            Database database = null;
            for (byte[] m; (m = Receive(stream, out byte type)) != null; )
            {
                MemoryStream reply = new MemoryStream();
                BinaryWriter w = new BinaryWriter(reply);
                // A message of any other type, such as a SQL batch, gets an empty reply here,
                // where SQL Server would run it.
                if (type == 0x12)
                {
                    // PRELOGIN: VERSION 8.0.2039 and ENCRYPTION not supported.
                    w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 8, 0, 0x07, 0xF7, 0, 0, 2 });
                }
                else if (type == 0x10)
                {
                    // LOGIN7: the password's bytes are XOR 0xA5 with their nibbles swapped.
                    int at = BitConverter.ToUInt16(m, 44), end = at + BitConverter.ToUInt16(m, 46) * 2;
                    for (int i = at; i < end; i++)
                        m[i] = (byte)(((m[i] ^ 0xA5) << 4 | (m[i] ^ 0xA5) >> 4) & 0xFF);
                    string Field(int offset) => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, offset), BitConverter.ToUInt16(m, offset + 2) * 2);
                    // The database must match one in the catalog. An empty name in LOGIN7 does not
                    // fall back to the login's default database as it would in SQL Server.
                    ServerConnection connection = new ServerConnection
                    {
                        ServerInstance = instance, LoginSecure = false,
                        Login = Field(40), Password = Field(44), DatabaseName = Field(68)
                    };
                    Server server = new Server(connection);
                    try
                    {
                        server.Initialize();
                        database = server.Databases[connection.DatabaseName];
                    }
                    catch (Exception e)
                    {
                        Error(w, 18456, e.Message);
                        Send(stream, reply);
                        continue;
                    }
                    w.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
                    w.Write(Collation);
                    w.Write((byte)0);
                    const string program = "Microsoft SQL Server";
                    w.Write((byte)0xAD);
                    w.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
                    w.Write(new byte[] { 1, 0x72, 0x09, 0x00, 0x02 });
                    VarChar(w, program);
                    w.Write(new byte[] { 8, 0, 0x07, 0xF7 });
                    Done(w, 0xFD, 0, 0);
                }
                else if (type == 0x03)
                {
                    // RPC: ALL_HEADERS, the procedure's name, option flags, then NVARCHAR parameters.
                    int at = BitConverter.ToInt32(m, 0);
                    string procedure = Encoding.Unicode.GetString(m, at + 2, BitConverter.ToUInt16(m, at) * 2);
                    at += 2 + procedure.Length * 2 + 2;
                    Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    while (at < m.Length)
                    {
                        string name = Encoding.Unicode.GetString(m, at + 1, m[at] * 2);
                        at += 1 + name.Length * 2 + 1 + 1 + 2 + 5;
                        parameters[name] = Encoding.Unicode.GetString(m, at + 2, BitConverter.ToUInt16(m, at));
                        at += 2 + BitConverter.ToUInt16(m, at);
                    }
                    if (procedure.Equals("sp_helprotect", StringComparison.OrdinalIgnoreCase))
                        HelpProtect(w, database, parameters["@name"], parameters["@grantorname"]);
                    else
                        Error(w, 2812, "Could not find stored procedure '" + procedure + "'.");
                }
                Send(stream, reply);
            }
        }

        // One row for each permission on the table name ("owner.table" or "[owner].[table]"; a bare
        // name is dbo's, as for a login that owns nothing) that grantor granted.
        private static void HelpProtect(BinaryWriter w, Database database, string name, string grantor)
        {
            string[] parts = name.Trim('[', ']').Split(name.StartsWith("[") ? "].[" : ".", 2);
            string owner = parts.Length == 2 ? parts[0] : "dbo";
            string[] columns = { "Owner", "Object", "Grantee", "Grantor", "ProtectType", "Action", "Column" };
            w.Write((byte)0x81);
            w.Write((ushort)columns.Length);
            foreach (string column in columns)
            {
                w.Write(0);
                w.Write((ushort)1);
                w.Write((byte)0xE7);
                w.Write((ushort)256);
                w.Write(Collation);
                VarChar(w, column);
            }
            List<string[]> rows = (from t in new[] { database.Tables[parts[^1], owner] }
                                   where t != null
                                   from p in t.Element.Elements("permission")
                                   where p.Attribute("grantor").Value.Equals(grantor, StringComparison.OrdinalIgnoreCase)
                                   let action = p.Attribute("action").Value
                                   select new[]
                                   {
                                       t.Schema, t.Name, p.Attribute("grantee").Value,
                                       p.Attribute("grantor").Value, p.Attribute("type").Value.PadRight(10), action,
                                       (string)p.Attribute("column") ?? (action is "Select" or "Update" or "References" ? "(All+New)" : ".")
                                   }).ToList();
            foreach (string[] row in rows)
            {
                w.Write((byte)0xD1);
                foreach (string value in row)
                {
                    w.Write((ushort)(value.Length * 2));
                    w.Write(Encoding.Unicode.GetBytes(value));
                }
            }
            Done(w, 0xFE, 0x10, rows.Count);
        }

        private static void Error(BinaryWriter w, int number, string message)
        {
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
            w.Write(number);
            w.Write(new byte[] { 1, 14 });
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            w.Write(new byte[] { 0, 0 });
            w.Write(0);
            Done(w, 0xFD, 2, 0);
        }

        private static void Done(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        // A string after its length in characters, in one byte.
        private static void VarChar(BinaryWriter w, string value)
        {
            w.Write((byte)value.Length);
            w.Write(Encoding.Unicode.GetBytes(value));
        }

        // One message, put together from its packets; null when the client has closed.
        private static byte[] Receive(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                {
                    type = 0;
                    return null;
                }
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        // The reply as one tabular-result packet, marked end of message.
        private static void Send(Stream stream, MemoryStream payload)
        {
            // The whole reply goes out as one packet whatever its size, whereas SQL Server splits
            // replies at the negotiated packet size.
            int length = (int)payload.Length + 8;
            stream.Write(new byte[] { 4, 1, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 });
            payload.WriteTo(stream);
        }
    }
}
