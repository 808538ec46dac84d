/*
 * Builds a dBASE III table byte by byte. Field specs are parsed into name, type, length and
 * decimals. A 32-byte file header and one 32-byte descriptor per field are written, then each row
 * as a deletion flag followed by fixed-width text in the chosen code page.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace KZ.User.Tests
{
    /// <summary>Writes dBASE III tables to feed the plug-in: fields "NAME:C20", "NAME:N10.2", "NAME:D", "NAME:L".</summary>
    public static class Dbf
    {
        /// <summary>
        /// Defaults to code page 866.
        /// </summary>
        public static string Write(string path, string[] fields, params object[][] rows)
        {
            return Write(path, 866, fields, rows);
        }

        public static string Write(string path, int codePage, string[] fields, params object[][] rows)
        {
            // 'D' is always 8 wide and 'L' 1; other types take the number after the letter,
            // decimals follow a dot: "N6.2" gives length 6, decimals 2; "C40" gives 40, 0.
            var defs = fields.Select(f =>
            {
                var parts = f.Split(':');
                var type = parts[1][0];
                var size = parts[1].Substring(1).Split('.');
                var length = type == 'D' ? 8 : type == 'L' ? 1 : int.Parse(size[0]);
                var decimals = size.Length > 1 ? int.Parse(size[1]) : 0;
                return new { Name = parts[0], Type = type, Length = length, Decimals = decimals };
            }).ToArray();
            var encoding = Encoding.GetEncoding(codePage);
            // The extra byte is each record's leading deletion flag.
            var recordLength = 1 + defs.Sum(d => d.Length);
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write((byte)3);
                w.Write(new byte[] { 126, 11, 1 });
                w.Write(rows.Length);
                // Header length is 32 + 32 per field + the 0x0D terminator; 14 fields give 481.
                w.Write((short)(32 + 32 * defs.Length + 1));
                w.Write((short)recordLength);
                // Reserved bytes pad the file header to exactly 32 bytes.
                w.Write(new byte[17]);
                w.Write((byte)(codePage == 866 ? 0x26 : 0xC9));
                w.Write(new byte[2]);
                foreach (var d in defs)
                {
                    // Names are zero-padded to 11 bytes; a longer name makes CopyTo throw.
                    var name = new byte[11];
                    Encoding.ASCII.GetBytes(d.Name).CopyTo(name, 0);
                    w.Write(name);
                    w.Write((byte)d.Type);
                    w.Write(new byte[4]);
                    w.Write((byte)d.Length);
                    w.Write((byte)d.Decimals);
                    w.Write(new byte[14]);
                }
                w.Write((byte)0x0D);
                foreach (var row in rows)
                {
                    // A "*" placed after the last field value marks the record deleted and is not
                    // written as a field.
                    var deleted = row.Length > defs.Length && "*".Equals(row[defs.Length]);
                    w.Write((byte)(deleted ? '*' : ' '));
                    for (var i = 0; i < defs.Length; i++)
                    {
                        var d = defs[i];
                        var v = row[i];
                        // Nulls become blanks; numbers use invariant culture and the declared
                        // decimals, so 7.5 in N6.2 becomes "7.50".
                        string text = v == null ? ""
                            : v is DateTime ? ((DateTime)v).ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                            : v is bool ? ((bool)v ? "T" : "F")
                            : d.Type == 'N' ? Convert.ToDouble(v).ToString("F" + d.Decimals, CultureInfo.InvariantCulture)
                            : v.ToString();
                        // Numbers are right-aligned, all else left-aligned; Substring cuts longer
                        // text to the field width, keeping each single-byte record at recordLength
                        // bytes.
                        text = d.Type == 'N' ? text.PadLeft(d.Length) : text.PadRight(d.Length);
                        w.Write(encoding.GetBytes(text.Substring(0, d.Length)));
                    }
                }
                w.Write((byte)0x1A);
            }
            return path;
        }
    }
}
