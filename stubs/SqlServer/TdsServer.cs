// Replacement of SQL Server (not to be had here): speaks as much TDS as the SqlClient of Mono needs
// (pre-login without encryption, login, sp_executesql RPCs and plain batches) on 127.0.0.1 and runs
// "SELECT <columns> FROM <table> WHERE <column> = <parameter or literal>" against tables loaded from a
// data folder: one CSV file per table (dbo.KPOrder.csv), its first row the column names. Any other
// statement gets a SQL error.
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

namespace SqlServer
{
    public class TdsServer : IDisposable
    {
        const byte PacketResult = 0x04, PacketBatch = 0x01, PacketRpc = 0x03, PacketLogin = 0x10, PacketPreLogin = 0x12;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly Regex Select = new Regex(
            @"^\s*SELECT\s+(?<cols>.+?)\s+FROM\s+(?<table>\S+)(\s+WHERE\s+(?<col>\S+)\s*=\s*(?<value>.+?))?\s*;?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        readonly string _dataDir;
        readonly TcpListener _listener;

        public TdsServer(int port, string dataDir)
        {
            _dataDir = dataDir;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SqlServer PORT DATA_FOLDER");
                return 2;
            }
            using (new TdsServer(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("listening on 127.0.0.1:{0}", args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while (ReadMessage(stream, out type, out message))
                    {
                        var reply = new MemoryStream();
                        var w = new BinaryWriter(reply, Encoding.Unicode);
                        switch (type)
                        {
                            case PacketPreLogin: PreLogin(w); break;
                            case PacketLogin: Login(w); break;
                            case PacketBatch: Execute(w, Encoding.Unicode.GetString(message, HeadersLength(message), message.Length - HeadersLength(message)), new Dictionary<string, object>(), false); break;
                            case PacketRpc: Rpc(w, message); break;
                            default: Error(w, "Неизвестный пакет " + type, 0); break;
                        }
                        WriteMessage(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        static bool ReadMessage(Stream stream, out byte type, out byte[] message)
        {
            var data = new MemoryStream();
            type = 0;
            while (true)
            {
                var header = new byte[8];
                if (!ReadFull(stream, header)) { message = null; return false; }
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFull(stream, body)) { message = null; return false; }
                data.Write(body, 0, body.Length);
                if ((header[1] & 1) != 0) break;
            }
            message = data.ToArray();
            return true;
        }

        static bool ReadFull(Stream stream, byte[] buffer)
        {
            for (var read = 0; read < buffer.Length;)
            {
                var n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        /// <summary>Sends a tabular result in packets of at most 4096 bytes.</summary>
        static void WriteMessage(Stream stream, byte[] message)
        {
            byte packetId = 1;
            for (var offset = 0; offset < message.Length || offset == 0; offset += 4088)
            {
                var length = Math.Min(4088, message.Length - offset);
                var last = offset + length >= message.Length;
                var packet = new byte[length + 8];
                packet[0] = PacketResult;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Array.Copy(message, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                if (last) break;
            }
        }

        /// <summary>
        /// Always answers that encryption is not supported, whatever the client asks for, unlike
        /// SQL Server, which can negotiate an encrypted connection.
        /// </summary>
        static void PreLogin(BinaryWriter w)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, MARS; then the option data.
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] tokens = { 0, 1, 2, 4 };
            var offset = options.Length * 5 + 1;
            for (var i = 0; i < options.Length; i++)
            {
                w.Write(tokens[i]);
                w.Write((byte)(offset >> 8));
                w.Write((byte)offset);
                w.Write((byte)0);
                w.Write((byte)options[i].Length);
                offset += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (var o in options) w.Write(o);
        }

        /// <summary>
        /// Every login succeeds without any check of user name or password, and the reply always
        /// names database KZ. SQL Server, by contrast, authenticates each login and switches to the
        /// database the login asks for.
        /// </summary>
        static void Login(BinaryWriter w)
        {
            EnvChange(w, 1, BVarChar("KZ"), BVarChar("master"));
            EnvChange(w, 7, new[] { (byte)Collation.Length }.Concat(Collation).ToArray(), new byte[] { 0 });
            var name = "KzSqlServer";
            w.Write((byte)0xAD);
            w.Write((short)(1 + 4 + 1 + name.Length * 2 + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0, 0, 4 });
            w.Write(BVarChar(name));
            w.Write(new byte[] { 15, 0, 0, 0 });
            Done(w, 0xFD, 0, 0, 0);
        }

        static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((short)(1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        static byte[] BVarChar(string text)
        {
            return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }

        static void Done(BinaryWriter w, byte token, short status, short command, long rows)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
        }

        /// <summary>
        /// Every error goes out with number 50000, state 1 and severity 16, unlike SQL Server,
        /// which gives each kind of error its own number, such as an unknown table or column.
        /// </summary>
        static void Error(BinaryWriter w, string text, int line)
        {
            var server = BVarChar("KzSqlServer");
            w.Write((byte)0xAA);
            w.Write((short)(4 + 1 + 1 + 2 + text.Length * 2 + server.Length + 1 + 4));
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((short)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
            w.Write(server);
            w.Write((byte)0);
            w.Write(line);
        }

        static int HeadersLength(byte[] message)
        {
            return message.Length >= 4 ? BitConverter.ToInt32(message, 0) : 0;
        }

        /// <summary>An RPC: sp_executesql (statement, declarations, parameters).</summary>
        void Rpc(BinaryWriter w, byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            r.ReadBytes(HeadersLength(message));
            // Only sp_executesql, called by its procedure id, is run; a procedure called by name
            // or by any other id gets an error, unlike SQL Server, which runs any stored
            // procedure.
            var nameLength = r.ReadUInt16();
            if (nameLength != 0xFFFF || r.ReadUInt16() != 10)
            {
                Error(w, "Поддерживается только sp_executesql", 1);
                Done(w, 0xFD, 2, 0, 0);
                return;
            }
            r.ReadUInt16();
            var values = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
            }
            var parameters = values.Skip(2).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            Execute(w, (string)values[0].Value, parameters, true);
        }

        static object ReadValue(BinaryReader r)
        {
            var type = r.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x6D: // FLTN
                {
                    r.ReadByte();
                    var length = r.ReadByte();
                    var bytes = r.ReadBytes(length);
                    if (length == 0) return null;
                    if (type == 0x6D) return length == 4 ? BitConverter.ToSingle(bytes, 0) : BitConverter.ToDouble(bytes, 0);
                    return length == 1 ? bytes[0] : length == 2 ? BitConverter.ToInt16(bytes, 0)
                        : length == 4 ? BitConverter.ToInt32(bytes, 0) : (object)BitConverter.ToInt64(bytes, 0);
                }
                case 0xE7: // NVARCHAR
                case 0xA7: // VARCHAR
                {
                    var max = r.ReadUInt16();
                    r.ReadBytes(5);
                    byte[] bytes;
                    if (max == 0xFFFF)
                    {
                        if (r.ReadUInt64() == ulong.MaxValue) return null;
                        var data = new MemoryStream();
                        for (var chunk = r.ReadInt32(); chunk > 0; chunk = r.ReadInt32())
                            data.Write(r.ReadBytes(chunk), 0, chunk);
                        bytes = data.ToArray();
                    }
                    else
                    {
                        var length = r.ReadUInt16();
                        if (length == 0xFFFF) return null;
                        bytes = r.ReadBytes(length);
                    }
                    return type == 0xE7 ? Encoding.Unicode.GetString(bytes) : Encoding.GetEncoding(1252).GetString(bytes);
                }
                default:
                    throw new NotSupportedException("Тип параметра " + type);
            }
        }

        void Execute(BinaryWriter w, string sql, Dictionary<string, object> parameters, bool rpc)
        {
            List<string> columns;
            List<string[]> rows;
            string error;
            if (!Query(sql, parameters, out columns, out rows, out error))
            {
                Error(w, error, 1);
                Done(w, rpc ? (byte)0xFE : (byte)0xFD, 2, 0, 0);
                return;
            }
            w.Write((byte)0x81);
            w.Write((short)columns.Count);
            // Every result column is described as nvarchar(8000) and every cell is sent as text,
            // unlike SQL Server, which reports each column's real type.
            foreach (var c in columns)
            {
                w.Write(0);
                w.Write((short)1);
                w.Write((byte)0xE7);
                w.Write((short)8000);
                w.Write(Collation);
                w.Write(BVarChar(c));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                foreach (var value in row)
                {
                    var bytes = Encoding.Unicode.GetBytes(value);
                    w.Write((short)bytes.Length);
                    w.Write(bytes);
                }
            }
            if (rpc)
            {
                Done(w, 0xFF, 0x11, 0xC1, rows.Count);
                w.Write((byte)0x79);
                w.Write(0);
                Done(w, 0xFE, 0, 0xE0, 0);
            }
            else
                Done(w, 0xFD, 0x10, 0xC1, rows.Count);
        }

        /// <summary>SELECT columns FROM table [WHERE column = @parameter | literal] over the table's CSV file.</summary>
        bool Query(string sql, Dictionary<string, object> parameters, out List<string> columns, out List<string[]> rows, out string error)
        {
            columns = null;
            rows = null;
            error = null;
            var m = Select.Match(sql);
            if (!m.Success)
            {
                error = "Неподдерживаемый запрос: " + sql;
                return false;
            }
            var table = string.Join(".", m.Groups["table"].Value.Split('.').Select(Name));
            if (!table.Contains(".")) table = "dbo." + table;
            var path = Path.Combine(_dataDir, table + ".csv");
            if (!File.Exists(path))
            {
                error = "Недопустимое имя объекта \"" + table + "\".";
                return false;
            }
            var lines = File.ReadAllLines(path, Encoding.UTF8).Where(l => l.Trim().Length > 0).Select(l => l.Split(',')).ToList();
            var header = lines[0].Select(h => h.Trim()).ToList();
            var selected = m.Groups["cols"].Value.Trim() == "*" ? header : m.Groups["cols"].Value.Split(',').Select(Name).ToList();
            var missing = selected.Concat(m.Groups["col"].Success ? new[] { Name(m.Groups["col"].Value) } : new string[0])
                .FirstOrDefault(c => !header.Contains(c, StringComparer.OrdinalIgnoreCase));
            if (missing != null)
            {
                error = "Недопустимое имя столбца \"" + missing + "\".";
                return false;
            }
            Func<string, int> index = c => header.FindIndex(h => string.Equals(h, c, StringComparison.OrdinalIgnoreCase));
            var data = lines.Skip(1).Select(l => l.Select(v => v.Trim()).ToArray());
            if (m.Groups["col"].Success)
            {
                object value;
                var valueText = m.Groups["value"].Value.Trim();
                if (valueText.StartsWith("@"))
                {
                    if (!parameters.TryGetValue(valueText, out value))
                    {
                        error = "Необходимо объявить скалярную переменную \"" + valueText + "\".";
                        return false;
                    }
                }
                else
                    value = valueText.StartsWith("'") ? valueText.Trim('\'') : valueText;
                var where = index(Name(m.Groups["col"].Value));
                data = data.Where(row => Equal(row[where], value));
            }
            columns = selected.Select(c => header[index(c)]).ToList();
            rows = data.Select(row => selected.Select(c => row[index(c)]).ToArray()).ToList();
            return true;
        }

        static string Name(string name)
        {
            return name.Trim().Trim('[', ']');
        }

        static bool Equal(string cell, object value)
        {
            if (value == null) return false;
            double a, b;
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out a) &&
                double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out b))
                return a == b;
            return string.Equals(cell, text, StringComparison.OrdinalIgnoreCase);
        }
    }
}
