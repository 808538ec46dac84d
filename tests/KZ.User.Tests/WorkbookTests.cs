/*
 * Runs the UserClass jobs that report through an .xls workbook and reads the single file written
 * into the shown folder. The account table job refuses a file whose position code is shared by two
 * people and lists those people. The FOT report groups the accounts selected in kz.xml by source
 * and category, adding a total row per group, and with nothing selected it only warns.
 */
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using Xunit;

namespace KZ.User.Tests
{
    /// <summary>The jobs whose result is a workbook.</summary>
    public class WorkbookTests
    {
        [Fact]
        public void PositionCodeOfTwoPeopleIsReportedInAWorkbook()
        {
            using (var h = new Host())
            {
                var path = Dbf.Write(h.Path_("ls.dbf"), DbfJobTests.LsFields,
                    DbfJobTests.Ls(501, 1001, "Иванов", "Основное место работы"),
                    DbfJobTests.Ls(502, 1001, "Петров", "Основное место работы", "222-222-222 22"),
                    DbfJobTests.Ls(503, 2001, "Сидоров", "Основное место работы"));
                // Position 1001, held by two people, makes the whole import return null and the
                // duplicates go to a workbook instead. Position 2001, held once, is not listed.
                Assert.Null(h.User.GetLsDataArrayList(path));
                var rows = h.Shown();
                Assert.Equal(new[] { "Код должности не уникален!" }, rows[0]);
                Assert.Equal(new[] { "Код должности: 1001" }, rows[1]);
                Assert.Equal(new[] { "Список сотрудников:", "Иванов Иван Иванович (снилс:111-111-111 11)" }, rows[2]);
                Assert.Equal(new[] { "", "Петров Иван Иванович (снилс:222-222-222 22)" }, rows[3]);
                Assert.Equal(4, rows.Count);
                using (var stream = File.OpenRead(Directory.GetFiles(h.Path_("shown")).Single()))
                {
                    var book = new HSSFWorkbook(stream);
                    // Boldness is read from the workbook itself, because ReadXls keeps only the
                    // cell text.
                    Assert.True(book.GetSheetAt(0).GetRow(0).GetCell(0).CellStyle.GetFont(book).IsBold);
                }
                Assert.Contains("количество должностей с дублями 1", h.Messages);
            }
        }

        [Fact]
        public void FotByIstCatGroupsSelectedAccountsBySourceAndCategory()
        {
            using (var h = new Host())
            {
                h.User.PrintFotByIstCat();
                var rows = h.Shown();
                Assert.Equal(new[] { "Табельный номер", "ФИО сотрудника", "Внешний совместитель", "Должность", "Категория должности", "Код источника",
                    "Код субьекта хоз. деятельности", "M", "Mv", "Код начисления", "Сумма выплаты", "Подлежащая обложению" }, rows[0]);
                // 24322 is 2026 × 12 + 10, the same zero-based month count that MPrin gives for
                // November 2026.
                Assert.Equal(new[] { "10", "Иванов Иван Иванович", "Нет", "Бухгалтер", "Специалисты", "1", "1", "24322", "24322", "196", "40000", "20" }, rows[1]);
                // Each row from index 2 on is paired as first cell and accrual code. Detail rows
                // start with the account number, and the rows at indexes 4, 7 and 9 are the group
                // totals.
                Assert.Equal(new[] { "10:116", "10:301", "Итого по источнику 1, категории Специалисты:", "20:196", "20:301",
                    "Итого по источнику 2, категории Руководители:", "10:196", "Итого по источнику 2, категории Служащие:" },
                    rows.Skip(2).Select(r => r[0] + ":" + (r.Length > 9 ? r[9] : "")));
                // 61000 sums the first group: 40000 plus 21000 over its 116 and 301 rows. Account
                // 10 appears again under Служащие as Кассир.
                Assert.Equal(new[] { "61000", "70000", "10000" }, new[] { rows[4], rows[7], rows[9] }.Select(r => r[10]));
                Assert.Equal("Кассир", rows[8][3]);
            }
        }

        [Fact]
        public void FotByIstCatMarksExternalPartTimersAndNeedsASelection()
        {
            using (var h = new Host())
            {
                // Removing the attribute from every other account leaves only id 3 selected.
                h.Restart(s => s.Elements("ls").ToList().ForEach(ls => ls.SetAttributeValue("selected", (string)ls.Attribute("id") == "3" ? "1" : null)));
                h.User.PrintFotByIstCat();
                // The external part-timer is expected to show Да, source 1 and entity code 2.
                Assert.Equal(new[] { "30", "Сидорова Анна Сергеевна", "Да", "Экономист", "Специалисты", "1", "2" }, h.Shown()[1].Take(7));

                // Shown expects exactly one workbook, so the first run's output is removed before
                // the second run.
                Directory.Delete(h.Path_("shown"), true);
                h.Restart(s => s.Elements("ls").ToList().ForEach(ls => ls.SetAttributeValue("selected", null)));
                h.User.PrintFotByIstCat();
                Assert.Contains("Не выбраны ЛС для отчета", h.Messages);
                // With nothing selected the job only warns and writes no workbook, not even the
                // shown folder.
                Assert.False(Directory.Exists(h.Path_("shown")));
            }
        }
    }
}
