/*
 * Writes the collected PersonData rows to the active sheet of a workbook. It puts a bold header
 * row first, then the rows grouped by source code and category, each group closed by a bold total
 * line, and finally fits every column to its content. The header array and the order of the cell
 * writes together fix each column's position.
 */
using System.Collections.Generic;
using System.Linq;
using TelnoVik.KZ.OfficeInterop;

namespace TelnoVik.KZ.User.Print.FotByIstCat
{
    class ExcelHelper
    {
        public static void PrintData(IWorkbook workbook, List<PersonData> reportData)
        {
            var wsh = workbook.ActiveWorksheet;
            var header = new[]
            {
                "Табельный номер", "ФИО сотрудника", "Внешний совместитель", "Должность", "Категория должности", "Код источника",
                "Код субьекта хоз. деятельности", "M", "Mv", "Код начисления", "Сумма выплаты", "Подлежащая обложению"
            };
            // Row 1 holds the header and data starts at row 2; columns are 1-based, so
            // header[column - 1] puts the first title in column 1.
            var rowNum = 1;
            wsh.Row(rowNum).Font.Bold = true;
            for (var column = 1; column <= header.Length; column++)
                wsh.Cell(rowNum, column).Value = header[column - 1];

            // Rows go by source, category and Tn, each source-and-category group followed by its total.
            var groups = reportData.OrderBy(p => p.SummInfo.IstCode).ThenBy(p => p.DolgnCat).ThenBy(p => p.Tn)
                                   .GroupBy(p => new { p.SummInfo.IstCode, p.DolgnCat });
            // GroupBy keeps groups in the order their keys first appear and keeps elements in
            // source order. Because the data is sorted first, groups come out by IstCode and then
            // DolgnCat, and each lists people by Tn. The anonymous key compares by value.
            foreach (var group in groups)
            {
                foreach (var p in group)
                {
                    rowNum++;
                    // column is pre-incremented, so the twelve writes fill columns 1 to 12 in the
                    // header's order; adding or moving a field means changing the header in step.
                    var column = 0;
                    wsh.Cell(rowNum, ++column).Value = p.Tn;
                    wsh.Cell(rowNum, ++column).Value = p.Fio;
                    wsh.Cell(rowNum, ++column).Value = p.IsExtSovm ? "Да" : "Нет";
                    wsh.Cell(rowNum, ++column).Value = p.DolgnName;
                    wsh.Cell(rowNum, ++column).Value = p.DolgnCat;
                    wsh.Cell(rowNum, ++column).Value = p.SummInfo.IstCode;
                    wsh.Cell(rowNum, ++column).Value = p.SummInfo.SubjCode;
                    wsh.Cell(rowNum, ++column).Value = p.SummInfo.M;
                    wsh.Cell(rowNum, ++column).Value = p.SummInfo.Mv;
                    wsh.Cell(rowNum, ++column).Value = p.SummInfo.NuCode;
                    wsh.Cell(rowNum, ++column).Value = p.SummInfo.Summ;
                    wsh.Cell(rowNum, ++column).Value = p.SummInfo.Rv;
                }
                // The total takes the row after the group's last person. With the header in row 1
                // and two people in the first group, they fill rows 2 and 3, the total goes to row
                // 4, and the next group starts at row 5.
                rowNum++;
                wsh.Row(rowNum).Font.Bold = true;
                wsh.Cell(rowNum, 1).Value = string.Format("Итого по источнику {0}, категории {1}", group.Key.IstCode, group.Key.DolgnCat);
                // Column 11 is the Сумма выплаты column, so the group's total of Summ lines up
                // under the sums; this number has to follow any change to the header order.
                wsh.Cell(rowNum, 11).Value = group.Sum(p => p.SummInfo.Summ);
            }

            // Widths are fitted only after every data and total row is written, so totals count
            // toward the width.
            for (var column = 1; column <= header.Length; column++)
                wsh.Column(column).AutoFitWidth();
        }
    }
}
