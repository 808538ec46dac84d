/*
 * Writes a side-by-side comparison of two SummAvansInfo lists into a new worksheet: one row per
 * Key found in either list, then a totals row. PrintDifference owns the workbook. In its finally
 * block it activates the first sheet and makes the workbook visible, so the user sees it even if
 * Print_Impl throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelnoVik.KZ.Common;
using TelnoVik.KZ.Core;
using TelnoVik.KZ.OfficeInterop;

namespace TelnoVik.KZ.User.CompareSumms.AvansCompare
{
    internal class PrintHelper
    {
        public static void PrintDifference(IEnumerable<SummAvansInfo> data_1C, List<SummAvansInfo> dataKz, IOptions options)
        {
            var officeService = new OfficeService { PreferredOffice = options.PreferredOffice() };
            using (var workbook = officeService.CreateWorkbook())
            {
                try
                {
                    Print_Impl(data_1C, dataKz, workbook.ActiveWorksheet);
                }
                finally
                {
                    workbook.GetWorksheet(1).Activate();
                    workbook.Visible = true;
                    workbook.Detach();
                }
            }
        }

        private static void Print_Impl(IEnumerable<SummAvansInfo> data1C, List<SummAvansInfo> dataKz, IWorksheet wsh)
        {
            var _data1C = data1C as SummAvansInfo[] ?? data1C.ToArray();
            // Union drops duplicate keys, and Array.Sort orders them with the default string
            // comparison, so rows are laid out by Snils.
            var allKeys = _data1C.Select(p => p.Key).Union(dataKz.Select(p => p.Key)).ToArray();
            Array.Sort(allKeys);
            var row = 1;
            wsh.Cell(row, "A").Value = "Ключ";
            wsh.Cell(row, "B").Value = "СНИЛС";
            wsh.Cell(row, "C").Value = "ФИО";
            wsh.Cell(row, "D").Value = "Сумма 1С";
            wsh.Cell(row, "E").Value = "Сумма КЗ";
            wsh.Cell(row, "F").Value = "Разница";

            using (
                var progress = new Progress((uint)allKeys.Length, "Печать различий в Excel")
                )
            {
                foreach (var key in allKeys)
                {
                    progress.Increment();

                    row++;
                    wsh.Cell(row, "A").Value = key;
                    var info1C = _data1C.SingleOrDefault(p => p.Key.Contains(key));
                    var infoKz = dataKz.SingleOrDefault(p => p.Key.Contains(key));
                    // Each key comes from at least one list, so when the 1C entry is absent, the
                    // KZ entry supplies Snils and Fio.
                    wsh.Cell(row, "B").Value = info1C?.Snils ?? infoKz.Snils;
                    wsh.Cell(row, "C").Value = info1C?.Fio ?? infoKz.Fio;
                    wsh.Cell(row, "D").Value = info1C?.Summ ?? 0;
                    wsh.Cell(row, "E").Value = infoKz?.Summ ?? 0;
                    // A missing side counts as 0, and the difference is 1C minus KZ; e.g. 5000 and
                    // 4500 give 500.
                    wsh.Cell(row, "F").Value = (info1C?.Summ ?? 0) - (infoKz?.Summ ?? 0);
                }
            }
            var summ1C = data1C.Sum(p => p.Summ);
            var summKZ = dataKz.Sum(p => p.Summ);
            // The totals row sits directly below the last key row and sums every entry of each
            // list.
            row++;
            wsh.Cell(row, "D").Value = summ1C;
            wsh.Cell(row, "E").Value = summKZ;
            wsh.Cell(row, "F").Value = summ1C - summKZ;
        }
    }
}
