/*
 * Runs each test in a new temporary folder holding a copy of kz.xml from the test output folder.
 * KZ_SHOWN_DIR points at that folder's shown subfolder, Console.Error is captured into Messages,
 * and UserClass is built on a KzApp over the copy. Tests read the saved XML through SavedState,
 * rewrite it with Restart and read the written workbook with Shown. Dispose puts Console.Error
 * back and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using System.Xml.Linq;
using TelnoVik.KZ.Data;
using TelnoVik.KZ.User;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KZ.User.Tests
{
    /// <summary>The example's state in a folder of its own, the host stand-in on it and UserClass created as the host does.</summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Kept so that Dispose can give the process its error writer back.
        /// </summary>
        readonly TextWriter _stderr = Console.Error;
        readonly StringWriter _messages = new StringWriter();

        public Host()
        {
            Dir = Path.Combine(Path.GetTempPath(), "kzt_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            StatePath = Path.Combine(Dir, "kz.xml");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kz.xml"), StatePath);
            Environment.SetEnvironmentVariable("KZ_SHOWN_DIR", Path.Combine(Dir, "shown"));
            Console.SetError(_messages);
            User = new UserClass(new KzApp(StatePath));
        }

        public string Dir { get; private set; }
        public string StatePath { get; private set; }
        public UserClass User { get; private set; }

        /// <summary>What the host's message boxes showed.</summary>
        public string Messages { get { return _messages.ToString(); } }

        public XElement SavedState { get { return XDocument.Load(StatePath).Root; } }

        /// <summary>Changes the state file and starts the host and UserClass on it anew.</summary>
        public void Restart(Action<XElement> change)
        {
            var state = SavedState;
            change(state);
            // The change is saved before the new UserClass is built on StatePath.
            state.Document.Save(StatePath);
            User = new UserClass(new KzApp(StatePath));
        }

        public string Path_(string name)
        {
            return Path.Combine(Dir, name);
        }

        /// <summary>The cells of the one workbook shown (written into $KZ_SHOWN_DIR), a row an array.</summary>
        public List<string[]> Shown()
        {
            // Single throws unless the folder holds exactly one workbook, so a second job's output
            // needs the folder cleared first.
            return ReadXls(Directory.GetFiles(Path.Combine(Dir, "shown"), "*.xls").Single());
        }

        public static List<string[]> ReadXls(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var sheet = new HSSFWorkbook(stream).GetSheetAt(0);
                // LastRowNum is zero-based, hence the +1, and LastCellNum is -1 on a row with no
                // cells, hence Math.Max. A missing row becomes an empty array and a missing cell
                // an empty string. Numbers print in the invariant culture, so 40000.0 gives
                // "40000".
                return Enumerable.Range(0, sheet.LastRowNum + 1).Select(sheet.GetRow)
                    .Select(r => r == null ? new string[0] : Enumerable.Range(0, Math.Max((int)r.LastCellNum, 0)).Select(r.GetCell)
                        .Select(c => c == null ? "" : c.CellType == NPOI.SS.UserModel.CellType.Numeric
                            ? c.NumericCellValue.ToString(CultureInfo.InvariantCulture) : c.StringCellValue).ToArray())
                    .ToList();
            }
        }

        public void Dispose()
        {
            Console.SetError(_stderr);
            // A folder that is still in use is left behind rather than failing the test.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
