// Stand-in for SQL Server, which can't be had here: a small TDS 7.4 server on 127.0.0.1:1433 that runs each
// statement on PostgreSQL, in the database that the login names. It speaks only the part of TDS that the
// project's System.Data.SqlClient calls use: PRELOGIN (no TLS), LOGIN7, SQL batches and RPC sp_executesql with
// nvarchar parameters; every result column goes back as nvarchar. PostgreSQL's connection string comes from the
// setting SQLSERVER_STANDIN_PG. Temporary views give SQL Server's catalog names on each PostgreSQL session.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;

public class Program
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    // VERSION, ENCRYPTION (not supported), INSTOPT and MARS options, then their data
    static readonly byte[] PreLoginReply = { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
        15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00 };

    /// <summary>
    /// Only tables in PostgreSQL's public schema appear, and only a few type names are mapped to
    /// SQL Server's; other types keep PostgreSQL's names, unlike SQL Server's own catalog.
    /// </summary>
    const string CatalogViews = @"
CREATE OR REPLACE TEMP VIEW columns AS SELECT table_catalog::text, table_schema::text, table_name::text,
  column_name::text, CASE data_type WHEN 'integer' THEN 'int' WHEN 'character varying' THEN 'varchar'
  WHEN 'character' THEN 'char' WHEN 'numeric' THEN 'decimal' WHEN 'boolean' THEN 'bit'
  WHEN 'timestamp without time zone' THEN 'datetime' ELSE data_type::text END AS data_type,
  character_maximum_length::int, is_nullable::text, column_default::text
  FROM information_schema.columns WHERE table_schema = 'public';
CREATE OR REPLACE TEMP VIEW key_column_usage AS SELECT table_catalog::text, table_schema::text, table_name::text,
  column_name::text, constraint_name::text FROM information_schema.key_column_usage WHERE table_schema = 'public';
CREATE OR REPLACE TEMP VIEW table_constraints AS SELECT table_schema::text, table_name::text, constraint_name::text,
  constraint_type::text FROM information_schema.table_constraints WHERE table_schema = 'public';
CREATE OR REPLACE TEMP VIEW sysobjects AS SELECT table_name::text AS name, 'u'::text AS xtype
  FROM information_schema.tables WHERE table_schema = 'public' AND table_type = 'BASE TABLE';
CREATE OR REPLACE TEMP VIEW sysdatabases AS SELECT datname::text AS name,
  CASE datname WHEN 'postgres' THEN 1 ELSE oid::int END AS dbid FROM pg_database;";

    public static void Main(string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, 1433);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:1433");
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        NpgsqlConnection db = null;
        int packetSize = 4096;
        try
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                byte type;
                byte[] message;
                while ((message = Read(stream, out type)) != null)
                {
                    var reply = new MemoryStream();
                    var w = new BinaryWriter(reply);
                    if (type == 0x12)
                    {
                        w.Write(PreLoginReply);
                    }
                    else if (type == 0x10)
                    {
                        db = Login(message, w, ref packetSize);
                    }
                    else if (type == 0x01)
                    {
                        int headers = BitConverter.ToInt32(message, 0);
                        Run(db, Encoding.Unicode.GetString(message, headers, message.Length - headers), new Dictionary<string, string>(), w, false);
                    }
                    else if (type == 0x03)
                    {
                        Rpc(db, message, w);
                    }
                    Send(stream, reply.ToArray(), packetSize);
                }
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            db?.Dispose();
        }
    }

    static byte[] Read(Stream stream, out byte type)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            type = 0;
            if (stream.ReadAtLeast(header, 8, false) < 8)
            {
                return null;
            }
            type = header[0];
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
        } while ((header[1] & 0x01) == 0);
        return message.ToArray();
    }

    static void Send(Stream stream, byte[] data, int packetSize)
    {
        int offset = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(packetSize - 8, data.Length - offset);
            byte status = (byte)(offset + n == data.Length ? 0x01 : 0x00);
            stream.Write(new byte[] { 0x04, status, (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 });
            stream.Write(data, offset, n);
            offset += n;
        } while (offset < data.Length);
    }

    static NpgsqlConnection Login(byte[] m, BinaryWriter w, ref int packetSize)
    {
        packetSize = BitConverter.ToInt32(m, 8);
        string database = Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, 68), BitConverter.ToUInt16(m, 70) * 2);
        // An empty database name falls back to postgres, where SQL Server would use the login's
        // default database; the login's user name and password are never checked here, while SQL
        // Server checks them.
        database = database == "" ? "postgres" : database;
        var builder = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_PG")
            ?? "Host=127.0.0.1;Username=postgres;Password=postgres") { Database = database };
        var db = new NpgsqlConnection(builder.ConnectionString);
        try
        {
            db.Open();
            new NpgsqlCommand(CatalogViews, db).ExecuteNonQuery();
        }
        catch (Exception e) when (e is NpgsqlException || e is InvalidOperationException)
        {
            Error(w, e.Message);
            Done(w, 0xFD, 0x02, 0);
            db.Dispose();
            return null;
        }
        Token(w, 0xAD, t =>
        {
            t.Write((byte)1);
            t.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(t, "SQL Server stand-in");
            t.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        });
        Token(w, 0xE3, t =>
        {
            t.Write((byte)1);
            BVarChar(t, database);
            BVarChar(t, "");
        });
        Token(w, 0xE3, t =>
        {
            t.Write((byte)7);
            t.Write((byte)Collation.Length);
            t.Write(Collation);
            t.Write((byte)0);
        });
        string size = packetSize.ToString(CultureInfo.InvariantCulture);
        Token(w, 0xE3, t =>
        {
            t.Write((byte)4);
            BVarChar(t, size);
            BVarChar(t, size);
        });
        Done(w, 0xFD, 0, 0);
        return db;
    }

    static void Rpc(NpgsqlConnection db, byte[] m, BinaryWriter w)
    {
        // The procedure name or id is skipped, so every RPC runs as sp_executesql with its first
        // parameter as the statement, whereas SQL Server runs the procedure it is asked for.
        int p = BitConverter.ToInt32(m, 0);
        int nameLength = BitConverter.ToUInt16(m, p);
        p += (nameLength == 0xFFFF ? 4 : 2 + nameLength * 2) + 2;
        var values = new List<KeyValuePair<string, string>>();
        while (p < m.Length)
        {
            string name = Encoding.Unicode.GetString(m, p + 1, m[p] * 2);
            // name, status flags, then nvarchar's type, maximum length and collation
            p += 1 + m[p] * 2 + 1 + 1 + 2 + Collation.Length;
            int length = BitConverter.ToUInt16(m, p);
            p += 2;
            values.Add(new KeyValuePair<string, string>(name, length == 0xFFFF ? null : Encoding.Unicode.GetString(m, p, length)));
            p += length == 0xFFFF ? 0 : length;
        }
        // sp_executesql: the statement, the parameters' declarations, then the parameters
        var parameters = new Dictionary<string, string>();
        for (int i = 2; i < values.Count; i++)
        {
            parameters[values[i].Key] = values[i].Value;
        }
        Run(db, values[0].Value, parameters, w, true);
    }

    static void Run(NpgsqlConnection db, string sql, Dictionary<string, string> parameters, BinaryWriter w, bool rpc)
    {
        // Statements are rewritten before PostgreSQL sees them: quoted aliases become
        // double-quoted and the INFORMATION_SCHEMA prefix is dropped, while SQL Server runs the
        // text as sent.
        sql = Regex.Replace(sql, @"\bAS\s+'([^']*)'", "AS \"$1\"", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"INFORMATION_SCHEMA\.", "", RegexOptions.IgnoreCase);
        int status = 0x10;
        long rows = 0;
        try
        {
            using (var cmd = new NpgsqlCommand(sql, db))
            {
                foreach (var parameter in parameters)
                {
                    cmd.Parameters.AddWithValue(parameter.Key, (object)parameter.Value ?? DBNull.Value);
                }
                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    rows = reader.RecordsAffected;
                    if (reader.FieldCount > 0)
                    {
                        rows = 0;
                        w.Write((byte)0x81);
                        w.Write((ushort)reader.FieldCount);
                        // Every column is declared nvarchar(4000) and every value is sent as
                        // invariant-culture text, whatever its PostgreSQL type; SQL Server sends
                        // each column with its own type.
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // user type, flags (nullable), nvarchar(4000) with the collation, the name
                            w.Write(0);
                            w.Write((ushort)0x01);
                            w.Write((byte)0xE7);
                            w.Write((ushort)8000);
                            w.Write(Collation);
                            BVarChar(w, reader.GetName(i));
                        }
                        while (reader.Read())
                        {
                            rows++;
                            w.Write((byte)0xD1);
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                if (reader.IsDBNull(i))
                                {
                                    w.Write((ushort)0xFFFF);
                                    continue;
                                }
                                byte[] value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                                w.Write((ushort)value.Length);
                                w.Write(value);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception e) when (e is NpgsqlException || e is InvalidOperationException)
        {
            Error(w, e.Message);
            status = 0x02;
            rows = 0;
        }
        if (rpc)
        {
            Done(w, 0xFF, status | 0x01, rows);
            w.Write((byte)0x79);
            w.Write(0);
            Done(w, 0xFE, status & 0x02, 0);
        }
        else
        {
            Done(w, 0xFD, status, rows);
        }
    }

    static void Error(BinaryWriter w, string message)
    {
        Token(w, 0xAA, t =>
        {
            // Every error goes out with number 50000, state 1 and class 16 whatever failed, where
            // SQL Server sends the engine's own number and severity.
            t.Write(50000);
            t.Write((byte)1);
            t.Write((byte)16);
            t.Write((ushort)message.Length);
            t.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(t, "SQL Server stand-in");
            BVarChar(t, "");
            t.Write(1);
        });
    }

    static void Done(BinaryWriter w, byte token, int status, long rows)
    {
        w.Write(token);
        w.Write((ushort)status);
        w.Write((ushort)0xC1);
        w.Write(rows);
    }

    static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
    {
        var content = new MemoryStream();
        body(new BinaryWriter(content));
        w.Write(token);
        w.Write((ushort)content.Length);
        w.Write(content.ToArray());
    }

    static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }
}
