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
                    Assert.True(book.GetSheetAt(0).GetRow(0).GetCell(0).CellStyle.GetFont(book).IsBold);
                }
                Assert.Contains("количество должностей с дублями 1", h.Messages);
            }
        }
    }
}
