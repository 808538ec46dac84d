// Replacement of the Jet OLE DB provider for dBASE files, compiled into the plug-in off Windows
// only (Mono's System.Data.OleDb is not implemented). It has the members the plug-in calls: the
// connection's Data Source is the folder, the table is a .dbf file in it.
using System.Data;
using System.IO;
using System.Linq;

namespace System.Data.OleDb
{
    internal class OleDbConnection : IDisposable
    {
        public OleDbConnection(string connectionString)
        {
            var source = connectionString.Split(';').Select(p => p.Split(new[] { '=' }, 2))
                .FirstOrDefault(p => p.Length == 2 && p[0].Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase));
            // Only the Data Source pair is kept; every other pair of the connection string is
            // ignored here.
            DataSource = source == null ? "" : source[1].Trim();
        }

        public string DataSource { get; private set; }
        public ConnectionState State { get; private set; }

        public void Open()
        {
            // A missing folder throws DirectoryNotFoundException in this stub, where the library
            // reports provider errors as OleDbException.
            if (!Directory.Exists(DataSource))
                throw new DirectoryNotFoundException("Не найдена папка данных: " + DataSource);
            State = ConnectionState.Open;
        }

        public void Close()
        {
            State = ConnectionState.Closed;
        }

        public void Dispose()
        {
            Close();
        }
    }

    internal class OleDbCommand
    {
        public OleDbCommand(string sql, OleDbConnection connection)
        {
            CommandText = sql;
            Connection = connection;
        }

        public string CommandText { get; private set; }
        public OleDbConnection Connection { get; private set; }
    }

    internal class OleDbCommandBuilder
    {
        public string QuoteIdentifier(string name, OleDbConnection connection)
        {
            // Always uses brackets and leaves an inner ']' as it is; the library doubles an
            // embedded closing quote.
            return "[" + name + "]";
        }
    }

    internal class OleDbDataAdapter
    {
        readonly OleDbCommand _command;

        public OleDbDataAdapter(OleDbCommand command)
        {
            _command = command;
        }

        /// <summary>Runs "select * from [table]": reads Data Source/table.dbf, its name matched without regard to case.</summary>
        public int Fill(DataTable table)
        {
            var sql = _command.CommandText.Trim();
            const string select = "select * from ";
            // Only this statement form runs here, and the connection's State is never checked; the
            // library's Fill hands any command to the provider and opens a closed connection
            // itself.
            if (!sql.StartsWith(select, StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException(sql);
            var name = sql.Substring(select.Length).Trim().Trim('[', ']', '"', '`');
            var dir = _command.Connection.DataSource;
            var path = Directory.GetFiles(dir).FirstOrDefault(f =>
                string.Equals(Path.GetFileName(f), name + ".dbf", StringComparison.OrdinalIgnoreCase));
            if (path == null)
                throw new FileNotFoundException("Не найден файл " + Path.Combine(dir, name + ".dbf"), name + ".dbf");
            return DbfReader.Read(path, table);
        }
    }

    /// <summary>dBASE III/IV table reader.</summary>
    internal static class DbfReader
    {
        class Field
        {
            public string Name;
            public char Type;
            public int Length;
        }

        public static int Read(string path, DataTable table)
        {
            var data = File.ReadAllBytes(path);
            var records = BitConverter.ToInt32(data, 4);
            var headerLength = BitConverter.ToInt16(data, 8);
            var recordLength = BitConverter.ToInt16(data, 10);
            var encoding = Text.Encoding.GetEncoding(data[29] == 0x26 || data[29] == 0x65 ? 866 : 1251);

            var fields = new Collections.Generic.List<Field>();
            for (var pos = 32; pos + 32 <= headerLength && data[pos] != 0x0D; pos += 32)
            {
                fields.Add(new Field
                {
                    Name = Text.Encoding.ASCII.GetString(data, pos, 11).TrimEnd('\0', ' '),
                    Type = (char)data[pos + 11],
                    Length = data[pos + 16]
                });
            }
            foreach (var f in fields)
            {
                var type = f.Type == 'N' || f.Type == 'F' ? typeof(double)
                    : f.Type == 'D' ? typeof(DateTime)
                    : f.Type == 'L' ? typeof(bool)
                    : typeof(string);
                // Filling a table that already has these columns throws DuplicateNameException
                // here, unlike the adapter, which reuses existing columns.
                table.Columns.Add(f.Name, type);
            }

            var count = 0;
            for (var r = 0; r < records; r++)
            {
                var offset = headerLength + r * recordLength;
                if (offset + recordLength > data.Length || data[offset] == 0x1A) break;
                if (data[offset] == (byte)'*') continue;
                var row = table.NewRow();
                var pos = offset + 1;
                foreach (var f in fields)
                {
                    var text = encoding.GetString(data, pos, f.Length);
                    pos += f.Length;
                    row[f.Name] = Value(f.Type, text);
                }
                table.Rows.Add(row);
                count++;
            }
            return count;
        }

        static object Value(char type, string text)
        {
            var trimmed = text.Trim();
            switch (type)
            {
                case 'N':
                case 'F':
                    double number;
                    return double.TryParse(trimmed, Globalization.NumberStyles.Float, Globalization.CultureInfo.InvariantCulture, out number)
                        ? (object)number
                        : DBNull.Value;
                case 'D':
                    DateTime date;
                    return DateTime.TryParseExact(trimmed, "yyyyMMdd", Globalization.CultureInfo.InvariantCulture, Globalization.DateTimeStyles.None, out date)
                        ? (object)date
                        : DBNull.Value;
                case 'L':
                    return "YyTt".IndexOf(trimmed.Length > 0 ? trimmed[0] : ' ') >= 0;
                default:
                    return text;
            }
        }
    }
}
