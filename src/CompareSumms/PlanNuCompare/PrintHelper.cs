/*
 * Writes a comparison of two PlanSummInfo lists into a new workbook, with one row per distinct
 * Key. Each row shows both amounts, their difference and a within-tolerance flag. Print_Impl fills
 * the sheet using the FillRefs maps for Tn, position name and rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelnoVik.KZ.Common;
using TelnoVik.KZ.Core;
using TelnoVik.KZ.OfficeInterop;
using TelnoVik.KZ.User.LsData;

namespace TelnoVik.KZ.User.CompareSumms.PlanNuCompare
{
    public class PrintHelper
    {
	    /// <summary>
	    /// The workbook is shown and detached, not closed, even when Print_Impl throws. The
	    /// exception still propagates.
	    /// </summary>
	    internal static void PrintDifference(List<PlanSummInfo> data_1c, List<PlanSummInfo> data_kz, IOptions options,
                                                    Dictionary<int, string> dolgnNameDic,
                                                    Dictionary<int, int> tnDic,
                                                    Dictionary<int, double> stavkaDic)
        {
            var officeService = new OfficeService {PreferredOffice = options.PreferredOffice()};
            using (var workbook = officeService.CreateWorkbook())
            {
                try
                {
                    Print_Impl(data_1c, data_kz, dolgnNameDic, tnDic, stavkaDic, workbook.ActiveWorksheet);
                }
                finally
                {
                    workbook.GetWorksheet(1).Activate();
                    workbook.Visible = true;
                    workbook.Detach();
                }
            }
        }

        private static void Print_Impl(List<PlanSummInfo> data_1C, List<PlanSummInfo> data_Kz, Dictionary<int, string> dolgnNameDic, Dictionary<int, int> tnDic, Dictionary<int, double> stavkaDic, IWorksheet wsh)
        {
            // Keys from both lists are deduplicated and sorted as strings, so "10_…" comes before
            // "2_…".
            var keys = data_1C
                .Select(p => p.Key())
                .Union(data_Kz.Select(p => p.Key()))
                .ToArray();

            Array.Sort(keys);

            var i = 1;
            wsh.Cell(i, "A").Value = "Ключ";
            wsh.Cell(i, "B").Value = "ТН";
            wsh.Cell(i, "C").Value = "ФИО";
            wsh.Cell(i, "D").Value = "Название должности";
            wsh.Cell(i, "E").Value = "Код вида";
            wsh.Cell(i, "F").Value = "Сумма 1С";
            wsh.Cell(i, "G").Value = "Сумма КЗ";
            wsh.Cell(i, "H").Value = "Разница";
            wsh.Cell(i, "I").Value = "Оклад с учетом ставки";
            wsh.Cell(i, "J").Value = "В пределах допустимой погрешности";

            using (var progress = new Progress((uint)keys.Length, "Печать различий в Excel"))
            {
                foreach (var key in keys)
                {
                    if (progress.Increment())
                        break;

                    i++;
                    wsh.Cell(i, "A").Value = key;
                    // SingleOrDefault throws if a key occurs twice in one list, so each list must
                    // hold one row per key. Every key comes from at least one list, so when row_1C
                    // is null, row_Kz is not.
                    var row_1C = data_1C.SingleOrDefault(p => p.Key() == key);
                    var row_Kz = data_Kz.SingleOrDefault(p => p.Key() == key);
                    var dolgCode = row_1C?.DolgCode ?? row_Kz.DolgCode;
                    int tn;
                    // A missing position code leaves Tn at 0, and a missing name falls back to the
                    // code itself.
                    tnDic.TryGetValue(dolgCode, out tn);

                    wsh.Cell(i, "B").Value = tn;

                    wsh.Cell(i, "C").Value = row_1C?.Fio ?? row_Kz.Fio;

                    string dolgName;
                    if (!dolgnNameDic.TryGetValue(dolgCode, out dolgName))
                        dolgName = dolgCode.ToString();

                    wsh.Cell(i, "D").Value = dolgName;
                    var nuCode = row_1C?.NuCode ?? row_Kz.NuForCompare();

                    wsh.Cell(i, "E").Value = nuCode;
                    wsh.Cell(i, "F").Value = row_1C?.Bz ?? 0;
                    wsh.Cell(i, "G").Value = row_Kz?.Summ ?? 0;
                    wsh.Cell(i, "H").Value = (row_1C?.Bz ?? 0) - (row_Kz?.Summ ?? 0);

                    // Code-196 rows match within a difference of 1000, all others within 1.01. For
                    // example, 1C Bz 25.5 against Summ 25 gives 1 in column J.
                    var compareAcc = nuCode == 196 ? 1000 : 1.01;
                    var isCorrect = Math.Abs((row_1C?.Bz ?? 0) - (row_Kz?.Summ ?? 0)) > compareAcc ? 0 : 1;

                    double stavka;
                    if (!stavkaDic.TryGetValue(dolgCode, out stavka))
                        stavka = 1;

                    if (stavka < 0.001)
                        stavka = 1;

                    wsh.Cell(i, "I").Value = row_Kz != null && row_Kz.IsOklad() ? row_Kz.Summ / stavka : 0.0;
                    wsh.Cell(i, "J").Value = isCorrect;
                }
            }

            for (var column = 2; column <= 9; ++column)
            {
                wsh.Column(column).AutoFitWidth();
            }

            wsh.Row(1).AutoFilter();
        }
    }
}
