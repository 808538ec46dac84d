/*
 * Drives the host's comparison reports end to end. Each test writes an input file, either a dBASE
 * export through Dbf.Write or an .xls plan built with NPOI. It calls a comparison on h.User inside
 * a disposable Host and then checks what was displayed (h.Shown, h.Messages) or the workbooks
 * written to disk (Host.ReadXls). The host-side sums are not in the input files, so they come from
 * the Host.
 */
using System;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using Xunit;

namespace KZ.User.Tests
{
    /// <summary>The comparisons of an accounting export with the host's accounts.</summary>
    public class CompareTests
    {
        /// <summary>
        /// Builds one positional row for ScriptJobTests.SummFields; Dbf.Write pairs values with
        /// fields by index, so this order must follow that list. The surname is always "Иванов",
        /// the last value is fixed, and month is overridden only to place a row in another month.
        /// </summary>
        static object[] Summ(int fl, int dolg, string snils, string nu, string ist, double summ, string month = "01.11.2026")
        {
            return new object[] { fl, dolg, "Иванов", snils, nu, ist, summ, month, "01.11.2026" };
        }

        [Fact]
        public void SummCompareSumsAKindPerSnils()
        {
            using (var h = new Host())
            {
                // A file GetSummData rejects: its error is shown and nothing is compared.
                h.User.SummCompare(Dbf.Write(h.Path_("bad.dbf"), ScriptJobTests.SummFields,
                    Summ(503, 3001, "345-678-901 22", "Аванс", "Неизвестный", 5000)), "Аванс", 301);
                Assert.Contains("В файле некорректные данные", h.Messages);
                // Only "Аванс" rows count: 123-456-789 00 gets 10000 + 5000 = 15000 and its
                // "Оклад" row is left out; the 503 row matches the rejected file's row except for
                // its source "Бюджет".
                var path = Dbf.Write(h.Path_("avans.dbf"), ScriptJobTests.SummFields,
                    Summ(501, 1001, "123-456-789 00", "Аванс", "Бюджет", 10000),
                    Summ(501, 1001, "123-456-789 00", "Аванс", "Бюджет", 5000),
                    Summ(501, 1001, "123-456-789 00", "Оклад", "Бюджет", 40000),
                    Summ(502, 2001, "234-567-890 11", "Аванс", "Платные услуги", 19000),
                    Summ(503, 3001, "345-678-901 22", "Аванс", "Бюджет", 5000));
                h.User.SummCompare(path, "Аванс", 301);
                var rows = h.Shown();
                Assert.Equal(new[] { "Ключ", "СНИЛС", "ФИО", "Сумма 1С", "Сумма КЗ", "Разница" }, rows[0]);
                Assert.Equal(new[] { "123-456-789 00", "123-456-789 00", "Иванов", "15000", "15000", "0" }, rows[1]);
                // Difference is the export sum minus the host sum, 19000 - 20000 = -1000; a SNILS
                // the host has nothing for shows 0 on that side.
                Assert.Equal(new[] { "234-567-890 11", "234-567-890 11", "Иванов", "19000", "20000", "-1000" }, rows[2]);
                Assert.Equal(new[] { "345-678-901 22", "345-678-901 22", "Иванов", "5000", "0", "5000" }, rows[3]);
                // The last row holds column totals with blank key columns: 15000 + 19000 + 5000 =
                // 39000, 15000 + 20000 + 0 = 35000, difference 4000.
                Assert.Equal(new[] { "", "", "", "39000", "35000", "4000" }, rows[4]);
            }
        }

        [Fact]
        public void PlanNuCompareMergesSalaryAndTurnsAllowancesIntoPercent()
        {
            using (var h = new Host())
            {
                var book = new HSSFWorkbook();
                var sheet = book.CreateSheet("План");
                // Writes sheet row r (1-based, hence r - 1): text in column A, position in column
                // P (index 15), amount in column Q (index 16); a null position or zero amount
                // leaves that cell uncreated.
                Action<int, string, string, double> put = (r, a, p, q) =>
                {
                    var row = sheet.CreateRow(r - 1);
                    row.CreateCell(0).SetCellValue(a);
                    if (p != null) row.CreateCell(15).SetCellValue(p);
                    if (q != 0) row.CreateCell(16).SetCellValue(q);
                };
                put(1, "Плановые начисления", null, 0);
                // An employee heading holds name, FLCode and DolgCode separated by commas, with
                // the position beside it; the item rows that follow are that employee's.
                put(14, "Иванов Иван Иванович,501,1001", "Бухгалтер", 0);
                put(15, "Оклад", null, 30000);
                put(16, "Доплата к окладу", null, 10000);
                put(17, "Надбавка за стаж", null, 6000);
                put(19, "Петров Петр Петрович,502,2001", "Инженер", 0);
                put(20, "Оклад", null, 48000);
                put(21, "Итого", null, 0);
                var path = h.Path_("plan.xls");
                using (var stream = File.Create(path))
                    book.Write(stream);

                h.User.PlanNuCompare(path, "196,195,116");
                var rows = h.Shown();
                Assert.Equal("В пределах допустимой погрешности", rows[0][9]);
                // The allowance becomes a percent of the merged salary, 6000 / (30000 + 10000) =
                // 15; the last column is 1 for a row within tolerance.
                Assert.Equal(new[] { "501_1001_116", "10", "Иванов Иван Иванович", "Бухгалтер", "116", "15", "15", "0", "0", "1" }, rows[1]);
                // "Оклад" and "Доплата к окладу" merge into one 196 line: 30000 + 10000 = 40000.
                Assert.Equal(new[] { "501_1001_196", "10", "Иванов Иван Иванович", "Бухгалтер", "196", "40000", "40000", "0", "40000", "1" }, rows[2]);
                // rows[3] is not checked; Петров's 48000 against 50000 gives -2000 and tolerance
                // flag 0.
                Assert.Equal(new[] { "502_2001_196", "20", "Петров Петр Петрович", "Инженер", "196", "48000", "50000", "-2000", "50000", "0" }, rows[4]);
            }
        }

        [Fact]
        public void AllSummCompareWritesOneWorkbookOrOnePerDepartment()
        {
            using (var h = new Host())
            {
                // Quotes are not allowed in a Windows file name.
                h.Restart(s => s.Elements("department").Single(d => (string)d.Attribute("code") == "2").SetAttributeValue("name", "Отдел \"Снабжение\""));
                var path = Dbf.Write(h.Path_("all.dbf"), ScriptJobTests.SummFields,
                    Summ(501, 1001, "1", "Оклад", "Бюджет", 40000),
                    Summ(501, 1001, "1", "Надбавка за стаж", "Бюджет", 6000),
                    Summ(501, 1001, "1", "Оклад", "Бюджет", 700, "01.10.2026"),
                    Summ(501, 1002, "1", "Оклад", "Платные услуги", 9000),
                    Summ(502, 2001, "2", "Оклад", "Платные услуги", 50000),
                    Summ(502, 2001, "2", "Аванс", "Платные услуги", 20000),
                    Summ(503, 3001, "3", "Оклад", "Бюджет", 30000),
                    Summ(503, 3001, "3", "Надбавка за стаж", "Бюджет", 3000));
                // Switching to h.Dir keeps anything the calls write to a relative path inside the
                // test folder; finally restores the directory even if a call throws.
                var cwd = Environment.CurrentDirectory;
                Environment.CurrentDirectory = h.Dir;
                try
                {
                    h.User.AllSummCompare(path, "196,116", "", 0);
                    // The two calls differ only in the last argument; together they leave one
                    // all-departments workbook and one per department.
                    h.User.AllSummCompare(path, "196,116", "", 1);
                }
                finally
                {
                    Environment.CurrentDirectory = cwd;
                }
                // Where the backslash path is not rooted, Path.Combine keeps it as a name under
                // h.Dir; where it is rooted, Combine returns it unchanged.
                var folder = Path.Combine(h.Dir, @"C:\Raschet\_Reports\2026_11");
                // The quotes in department 2's name are gone from its file name, which keeps two
                // spaces; codes are zero-padded to two digits.
                Assert.Equal(new[] { "01 Бухгалтерия.xls", "02 Отдел  Снабжение.xls", "Все подразделения.xls" },
                    Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
                var rows = Host.ReadXls(Path.Combine(folder, "Все подразделения.xls"));
                // Keys sort as text, so 501_0_116 comes first; 6000 is 15 percent of 501's 40000
                // salary.
                Assert.Equal(new[] { "501_0_116", "10", "Иванов", "0:1001", "Бухгалтер", "01 Бюджет", "211 Заработная плата", "116 Надбавка за стаж",
                    "6000", "6000", "0", "1", "15", "15", "20", "21" }, rows[1]);
                // 501's second position 1002 gets its own key 501_1_196; 502's "Аванс" has no code
                // in "196,116" and yields no row.
                Assert.Equal(new[] { "501_0_196", "501_1_196", "502_0_196", "503_0_116", "503_0_196" }, rows.Skip(2).Select(r => r[0]));
                // 40000 and not 40700: the October row of 700 is not added.
                Assert.Equal(new[] { "40000", "40000", "0", "1" }, rows[2].Skip(8).Take(4));
                // Here difference is host minus export, 10000 - 9000 = 1000, with flag 0.
                Assert.Equal(new[] { "9000", "10000", "1000", "0" }, rows[3].Skip(8).Take(4));
                // 503's 3000 allowance has no host sum, so difference is 3000; against 30000
                // salary it is 10 percent.
                Assert.Equal(new[] { "3000", "0", "3000", "0", "10" }, rows[5].Skip(8).Take(5));
                Assert.Equal(new[] { "30000", "30000", "0", "1" }, rows[6].Skip(8).Take(4));
                Assert.Equal(new[] { "502_0_196" }, Host.ReadXls(Path.Combine(folder, "02 Отдел  Снабжение.xls")).Skip(1).Select(r => r[0]));
            }
        }
    }
}
