/*
 * Writes Excel reports comparing sums from two lists, 1С and КЗ, matched row by row on
 * SummInfo.Key. PrintHelper.PrintDifferenceWithSrc picks the report folder, then either splits the
 * data by department into one workbook each or writes one workbook for everything. The first
 * Print_Impl owns the workbook's lifecycle and the second fills one sheet. One OfficeService
 * instance is shared by every workbook of a run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelnoVik.KZ.OfficeInterop;
using TelnoVik.KZ.Core;
using TelnoVik.KZ.Common;
using System.IO;

namespace TelnoVik.KZ.User.CompareSumms.AllSummCompare
{
    public static class PrintHelper
    {
        /// <summary>
        /// Reports go under C:\Raschet\_Reports in a subfolder named by the year and two-digit
        /// month of options.SystemMonth. An existing workbook with the same name is overwritten.
        /// </summary>
        public static void PrintDifferenceWithSrc(List<SummInfo> data_1C, List<SummInfo> data_kz, IOptions options, IReferences refs,
            Dictionary<Int32, String> dolgnNameDic, Boolean byDepartment, Boolean hideSrcObjColumn)
        {
            OfficeService office = new OfficeService(); 
            office.PreferredOffice = options.PreferredOffice();

            //путь к файлу отчета
            var wbStatFolder = String.Format(@"C:\Raschet\_Reports\{0:yyyy_MM}", options.SystemMonth.AbsMonthToDate());
            if (!Directory.Exists(wbStatFolder))
                Directory.CreateDirectory(wbStatFolder);

            if (byDepartment)
            {
                #region Подразд
                Int32 curDepNum = 0; //для отображения прогресса
                // Each department present in either list appears once, including departments
                // missing from refs.Departments.
                var uniqueDeparts = data_1C.Select(p => p.DepartmentCode).Union(data_kz.Select(p => p.DepartmentCode));
                using (var progress = new Progress((UInt32)uniqueDeparts.Count(), "Печать подразделений"))
                {

                    foreach (var dep in uniqueDeparts)
                    {
                        // When Update or Increment returns true, the loop stops and the remaining
                        // departments get no workbook. Increment is not called when Update has
                        // already returned true.
                        if (progress.Update(String.Format("Печать подразделений ({0} из {1})", ++curDepNum, uniqueDeparts.Count())) || progress.Increment())
                            break;

                        IDepartment dep_ref;
                        // An unknown department leaves dep_ref null, so the file name falls back
                        // to the numeric code alone.
                        refs.Departments.TryGetValue(dep, out dep_ref);

                        // Characters that Windows does not allow in file names are replaced by
                        // spaces; slashes would be read as folder separators.
                        // TrimEnd removes the trailing space left when the name is null.
                        var wbName = string.Join(" ", ((dep_ref?.ExtKod ?? dep.ToString()) + " " + (dep_ref?.Name)).
                            Split('/', '\\', ':', '*', '?', '"', '<', '>', '|')).TrimEnd();
                        var wbPath = Path.Combine(wbStatFolder, wbName);

                        Print_Impl(
                            data_1C.Where(p => p.DepartmentCode == dep).ToList(),
                            data_kz.Where(p => p.DepartmentCode == dep).ToList(),
                            refs, dolgnNameDic, office, wbPath, hideSrcObjColumn);
                    }
                }
                #endregion
            }
            else
            {
                #region Все подразделения
                var wbPath = Path.Combine(wbStatFolder, "Все подразделения");

                Print_Impl(data_1C, data_kz, refs, dolgnNameDic, office, wbPath, hideSrcObjColumn);
                #endregion
            }
        }

        /// <summary>
        /// Creates a workbook, fills its active sheet, then saves it as wbPath plus ".xls".
        /// </summary>
        static void Print_Impl(List<SummInfo> data_1C, List<SummInfo> data_kz, IReferences refs, Dictionary<Int32, String> dolgnNameDic,
            OfficeService office, String wbPath, Boolean hideSrcObjColumn)
        {
            //создаем новую книгу
            using (var wb = office.CreateWorkbook())
            {
                // The save sits in finally, so a partly filled workbook is still written to disk
                // before any exception propagates. This covers a fill that threw and one stopped
                // through the progress.
                try
                {
                    Print_Impl(data_1C, data_kz, dolgnNameDic, refs, wb.ActiveWorksheet, hideSrcObjColumn);
                }
                finally
                {
                    wb.GetWorksheet(1).Activate();
                    wb.SaveAs(wbPath + ".xls", OverwriteMode.Overwrite);
                    wb.Close();
                    wb.Detach();
                }
            }
        }

        /// <summary>
        /// Writes one header row, then one row per distinct key in sorted order. Columns 6, 7 and
        /// 13 to 16 are addressed by number below, so adding or reordering headers means changing
        /// those numbers too.
        /// </summary>
        static void Print_Impl(List<SummInfo> data_1C, List<SummInfo> data_kz, Dictionary<Int32, String> dolgnNameDic, IReferences refs, IWorksheet wsh, Boolean hideSrcObjColumn)
        {
            // Union drops duplicate keys across the lists, so a key present on both sides gives a
            // single row. Sorting uses the default string comparison.
            String[] keys = data_1C.Select(p => p.Key).Union(data_kz.Select(p => p.Key)).ToArray();
            Array.Sort(keys);

            Int32 curRow = 1;
            Int32 curCol = 0;
            wsh.Cell(curRow, ++curCol).Value = "Ключ";
            wsh.Cell(curRow, ++curCol).Value = "ТН";
            wsh.Cell(curRow, ++curCol).Value = "ФИО";
            wsh.Cell(curRow, ++curCol).Value = "Код должности";
            // Column 4 is formatted as text so a CombineId:DolgCode value such as 2:30 stays text
            // instead of being read as a time.
            wsh.Column(curCol).NumberFormat  = "@";
            wsh.Cell(curRow, ++curCol).Value = "Название должности";
            wsh.Cell(curRow, ++curCol).Value = "Источник";
            wsh.Cell(curRow, ++curCol).Value = "Статья затрат";
            wsh.Cell(curRow, ++curCol).Value = "Код вида";
            wsh.Cell(curRow, ++curCol).Value = "Сумма 1С";
            wsh.Cell(curRow, ++curCol).Value = "Сумма КЗ";
            wsh.Cell(curRow, ++curCol).Value = "Разница";
            wsh.Cell(curRow, ++curCol).Value = "В пределах допустимой погрешности";
            wsh.Cell(curRow, ++curCol).Value = "Базовое значение 1C";
            wsh.Cell(curRow, ++curCol).Value = "Базовое значение КЗ";
            wsh.Cell(curRow, ++curCol).Value = "ФРВ КЗ";
            wsh.Cell(curRow, ++curCol).Value = "НРВ КЗ";

            using(var progress = new Progress((UInt32)keys.Length, "Печать различий в Excel"))
            {
                foreach (var key in keys)
                {
                    if (progress.Increment())
                        break;

                    curRow++;
                    curCol = 0;
                    wsh.Cell(curRow, ++curCol).Value = key;

                    // The lookup ignores case. SingleOrDefault throws if more than one entry in a
                    // list matches, so each key must occur at most once per list.
                    var elem_1C = data_1C.SingleOrDefault(p => String.Compare(p.Key, key, StringComparison.InvariantCultureIgnoreCase) == 0);
                    var elem_kz = data_kz.SingleOrDefault(p => String.Compare(p.Key, key, StringComparison.InvariantCultureIgnoreCase) == 0);

                    // Every key came from at least one list, so elem_kz is set whenever elem_1C is
                    // null. Descriptive fields prefer the 1С entry.
                    Int32 mDolgCode = elem_1C?.DolgCode ?? elem_kz.DolgCode;

                    wsh.Cell(curRow, ++curCol).Value = elem_1C?.Tn ?? elem_kz.Tn;
                    wsh.Cell(curRow, ++curCol).Value = elem_1C?.Fio ?? elem_kz.Fio;

                    String mDolgName;
                    // A position code without a name in dolgnNameDic shows the code itself.
                    if (!dolgnNameDic.TryGetValue(mDolgCode, out mDolgName))
                        mDolgName = mDolgCode.ToString();

                    Int32 mCombineId = elem_1C?.CombineId ?? elem_kz.CombineId;

                    wsh.Cell(curRow, ++curCol).Value = String.Format("{0}:{1}", mCombineId, mDolgCode);
                    wsh.Cell(curRow, ++curCol).Value = mDolgName;

                    Int32 mNuCode = elem_1C?.NuCodeForCompare ?? elem_kz.NuCodeForCompare;
                    Int32 mIstCode = elem_1C?.IstCode ?? elem_kz.IstCode;
                    ISrc mSrc;
                    refs.Sources.TryGetValue(mIstCode, out mSrc);
                    // Source and cost item print as external code plus name. A missing reference
                    // leaves a single space.
                    wsh.Cell(curRow, ++curCol).Value = (mSrc?.ExtKod) + " " + (mSrc?.Name);
                    Int32 mObjCode = elem_1C?.ObjCode ?? elem_kz.ObjCode;
                    ISubject mSubj;
                    refs.Subjects.TryGetValue(mObjCode, out mSubj);
                    wsh.Cell(curRow, ++curCol).Value = (mSubj?.ExtKod) + " " + (mSubj?.Name);
                    IVidInfo mVid;
                    // The type lookup uses NuCodeForCompare narrowed to UInt16, the same code that
                    // forms the key.
                    refs.Tvx.TryGetValue((UInt16)mNuCode, out mVid);
                    wsh.Cell(curRow, ++curCol).Value = String.Format("{0} {1}", mVid?.ExtCode, mVid?.LongName);
                    // A side missing the key counts as 0. For example, a row only in КЗ with Summ
                    // 250 shows 0, 250 and a difference of 250.
                    wsh.Cell(curRow, ++curCol).Value = elem_1C?.Summ ?? 0;
                    wsh.Cell(curRow, ++curCol).Value = elem_kz?.Summ ?? 0;
                    wsh.Cell(curRow, ++curCol).Value = Math.Abs((elem_1C?.Summ ?? 0) - (elem_kz?.Summ ?? 0));
                    // A difference under 0.01 counts as matching. For example, 100.004 against 100
                    // gives 0.004 and writes 1, while a difference of exactly 0.01 writes 0.
                    Int32 isCorrect = Math.Abs((elem_1C?.Summ ?? 0) - (elem_kz?.Summ ?? 0)) < 0.01 ? 1 : 0;
                    wsh.Cell(curRow, ++curCol).Value = isCorrect;

                    // Base-value columns stay empty for the side that lacks the key. ФРВ and НРВ
                    // come only from КЗ.
                    if (elem_1C != null)
                        wsh.Cell(curRow, 13).Value = elem_1C.Bz;

                    if (elem_kz != null)
                    {
                        wsh.Cell(curRow, 14).Value = elem_kz.Bz;
                        wsh.Cell(curRow, 15).Value = elem_kz.Frv;
                        wsh.Cell(curRow, 16).Value = elem_kz.Nrv;
                    }
                }
            }

            // Column 1, the key, keeps its default width.
            for (var i = 2; i <= 16; i++)
            {
                wsh.Column(i).AutoFitWidth();
            }

            wsh.Row(1).AutoFilter();
            if (hideSrcObjColumn)
            {
                // Zero width hides the source and cost-item columns while keeping their data in
                // the file.
                wsh.Column(6).ColumnWidth = 0;
                wsh.Column(7).ColumnWidth = 0;
            }
        }
    }
}
