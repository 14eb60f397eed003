// Local stand-in for SQL Server: speaks TDS 7.4 on 127.0.0.1:1433 without TLS, turns each batch's
// T-SQL into PostgreSQL by rules and runs it on the machine's PostgreSQL 15 (database erp).
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace StandIn;

static partial class Program
{
    const string Postgres = "Host=127.0.0.1;Username=erp;Password=erp;Database=erp";

    static void Session(TcpClient client)
    {
        using var stream = client.GetStream();
        try
        {
            while (true)
            {
                var (type, message) = Receive(stream);
                if (type == 0x12) // PRELOGIN: VERSION, then ENCRYPTION 0x02 (not supported)
                    Send(stream, new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 0x02 });
                else if (type == 0x10) // LOGIN7
                {
                    var reply = new BinaryWriter(new MemoryStream());
                    var name = Encoding.Unicode.GetBytes("StandIn");
                    reply.Write((byte)0xAD);
                    reply.Write((ushort)(10 + name.Length));
                    reply.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
                    reply.Write(name);
                    reply.Write(new byte[] { 15, 0, 7, 0xD0 });
                    Done(reply, 0, 0);
                    Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                }
                else if (type == 0x01) // SQL batch: ALL_HEADERS, then the text
                    Send(stream, Batch(Encoding.Unicode.GetString(message[BitConverter.ToInt32(message)..])));
            }
        }
        catch (IOException) { } // the client closed the connection
    }

    static (byte, byte[]) Receive(NetworkStream stream)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        byte type;
        do
        {
            stream.ReadExactly(header);
            type = header[0];
            var data = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(data);
            message.Write(data);
        } while ((header[1] & 0x01) == 0);
        return (type, message.ToArray());
    }

    static void Send(NetworkStream stream, byte[] data)
    {
        byte packet = 1;
        for (int at = 0; at == 0 || at < data.Length; at += 4088)
        {
            int size = Math.Min(4088, data.Length - at);
            stream.Write(new byte[] { 0x04, (byte)(at + size == data.Length ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packet++, 0 });
            stream.Write(data, at, size);
        }
    }

    static void Done(BinaryWriter reply, ushort status, long rows)
    {
        reply.Write((byte)0xFD);
        reply.Write(status);
        reply.Write((ushort)0xC1);
        reply.Write(rows);
    }

    static byte[] Batch(string sql)
    {
        var reply = new BinaryWriter(new MemoryStream());
        try
        {
            using var connection = new NpgsqlConnection(Postgres);
            connection.Open();
            using var reader = new NpgsqlCommand(Translate(sql), connection).ExecuteReader();
            do
            {
                if (reader.FieldCount == 0) continue;
                var rows = new List<object[]>();
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                var schema = reader.GetColumnSchema();
                reply.Write((byte)0x81);
                reply.Write((ushort)reader.FieldCount);
                var scales = new int[reader.FieldCount];
                var types = Enumerable.Range(0, reader.FieldCount).Select(reader.GetFieldType).ToArray();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    reply.Write(0);
                    reply.Write((ushort)1); // nullable
                    var type = types[i];
                    if (type == typeof(long)) reply.Write(new byte[] { 0x26, 8 });
                    else if (type == typeof(int) || type == typeof(short)) reply.Write(new byte[] { 0x26, 4 });
                    else if (type == typeof(DateTime)) reply.Write(new byte[] { 0x6F, 8 });
                    else if (type == typeof(decimal))
                    {
                        // A numeric with no declared scale takes the largest scale among its values.
                        scales[i] = schema[i].NumericScale ?? rows.Select(r => r[i] is decimal d ? (int)d.Scale : 0).DefaultIfEmpty(0).Max();
                        reply.Write(new byte[] { 0x6C, 9, (byte)Math.Min(schema[i].NumericPrecision ?? 18, 19), (byte)scales[i] });
                    }
                    else reply.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                    var name = reader.GetName(i);
                    reply.Write((byte)name.Length);
                    reply.Write(Encoding.Unicode.GetBytes(name));
                }
                foreach (var row in rows)
                {
                    reply.Write((byte)0xD1);
                    for (int i = 0; i < row.Length; i++) WriteValue(reply, types[i], row[i], scales[i]);
                }
                Done(reply, 0x11, rows.Count);
            } while (reader.NextResult());
            Done(reply, 0, 0);
        }
        catch (Exception e)
        {
            var text = Encoding.Unicode.GetBytes(e.Message);
            reply.Write((byte)0xAA);
            reply.Write((ushort)(14 + text.Length));
            reply.Write(50000);
            reply.Write(new byte[] { 1, 16 });
            reply.Write((ushort)(text.Length / 2));
            reply.Write(text);
            reply.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
            Done(reply, 0x02, 0);
        }
        return ((MemoryStream)reply.BaseStream).ToArray();
    }

    static void WriteValue(BinaryWriter reply, Type type, object value, int scale)
    {
        if (type == typeof(long) || type == typeof(int) || type == typeof(short))
        {
            if (value is DBNull) reply.Write((byte)0);
            else if (type == typeof(long)) { reply.Write((byte)8); reply.Write((long)value); }
            else { reply.Write((byte)4); reply.Write(Convert.ToInt32(value)); }
        }
        else if (type == typeof(DateTime))
        {
            if (value is DBNull) { reply.Write((byte)0); return; }
            var time = (DateTime)value;
            reply.Write((byte)8);
            reply.Write((time.Date - new DateTime(1900, 1, 1)).Days);
            reply.Write((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
        }
        else if (type == typeof(decimal))
        {
            if (value is DBNull) { reply.Write((byte)0); return; }
            var number = Math.Round((decimal)value, scale);
            reply.Write(new byte[] { 9, (byte)(number < 0 ? 0 : 1) });
            reply.Write((long)(Math.Abs(number) * (decimal)Math.Pow(10, scale)));
        }
        else if (value is DBNull) reply.Write((ushort)0xFFFF);
        else
        {
            var text = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            reply.Write((ushort)text.Length);
            reply.Write(text);
        }
    }

    // The T-SQL that the report uses, as PostgreSQL: SET DATEFORMAT, ISNULL and CONVERT(type, expr).
    static string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"\bset\s+dateformat\s+(\w+)", "SET DateStyle = 'ISO, $1';", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bisnull\s*\(", "coalesce(", RegexOptions.IgnoreCase);
        // The last CONVERT holds no other, so each is turned into CAST from the end backwards.
        for (Match m; (m = Regex.Match(sql, @"\bconvert\s*\(", RegexOptions.IgnoreCase | RegexOptions.RightToLeft)).Success;)
        {
            int start = m.Index + m.Length, comma = -1, depth = 0, end = start;
            for (; depth >= 0; end++)
            {
                if (sql[end] == '(') depth++;
                else if (sql[end] == ')') depth--;
                else if (sql[end] == ',' && depth == 0 && comma < 0) comma = end;
            }
            sql = sql[..m.Index] + "cast(" + sql[(comma + 1)..(end - 1)] + " as " + sql[start..comma] + ")" + sql[end..];
        }
        return sql;
    }
}
