/*
 * Builds and reshapes lists of PlanSummInfo for a plan comparison. GetKzPlanSumm collects rows
 * from every entry of lsList.Full for the system month, and GetPlanSumm loads the other side from
 * Excel through ExcelDataGetter. FillRefs builds lookup maps keyed by position code. CalcBz
 * rescales amounts against each FLCode's code-196 row found by GetOklad, and GroupData merges rows
 * sharing a Key so that each key appears once. Each method that uses ScriptHelper creates its own
 * instance, which resets the script cache that all instances share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelnoVik.KZ.Common;
using TelnoVik.KZ.Core;
using TelnoVik.KZ.User.Helpers;
using TelnoVik.KZ.User.LsData;

namespace TelnoVik.KZ.User.CompareSumms.PlanNuCompare
{
    public static class DataHelper
    {
        /// <summary>
        /// Produces one item per qualifying NU row of each combination in IspDoljnList. FLCode
        /// comes from combination 0, Bz from the row's BaseValue and Summ from a script lookup.
        /// </summary>
        public static List<PlanSummInfo> GetKzPlanSumm(IKZ kzApp)
        {
            var kzOptions = kzApp.GetService<IOptions>();
            var lsList = kzApp.GetService<ILsList>();

            var monthAbs = kzOptions.SystemMonth;
            var monthLastDate = DateTimeHelpers.AbsMonthToDate(monthAbs).ToLastDayInMonth();
            var scriptHelper = new ScriptHelper(kzApp.GetService<IScriptService>());
            var resultList = new List<PlanSummInfo>();

            using (var progress = new Progress((uint)lsList.Full.Count, "Получаем данные из ЛС"))
                foreach (var elem in lsList.Full)
                {
                    // When Progress.Increment returns true the scan ends, and the rows already
                    // added are returned.
                    if (progress.Increment())
                        break;

                    using (var ls = lsList.ReadLS(elem.Id, LSReadFlags.Basic | LSReadFlags.IspDoljnList))
                    {
                        var flCode = ls.Kch(0).GetValue(kzOptions.KchNumFromPseudo("FLCode")).Value.ToInt();

                        foreach (var iDolgn in ls.IspDoljnList)
                        {
                            var combine = iDolgn.Key;
                            var fl_dolgCodes = ls.Kch(combine).GetValue(kzOptions.KchNumFromPseudo("DolgCode")).Value;
                            // DolgCode may hold several codes separated by ';'. Only the last one
                            // is used, so "12;34" gives 34.
                            var dolgCode = fl_dolgCodes.Split(';').LastOrDefault()?.ToInt() ?? 0;

                            // Keeps rows that are valid on the month's last day, belong to this
                            // combination and have a positive BaseValue. Rows with a zero base
                            // produce no item.
                            var filterData = ls.RowNUList
                                .ValidOn(monthLastDate)
                                .FiltrCombine(combine)
                                .Where(row => row.BaseValue > double.Epsilon);
                            foreach (var row in filterData)
                            {
                                // The script fills v through poiskbzm for the row's code and the
                                // absolute month, and v becomes Summ.
                                var summ = scriptHelper.Evaluate<double>("double v;" +
                                                                         "poiskbzm(code, mes, v, 1);" +
                                                                         "return v;", "code", row.IntCode, "mes", monthAbs);

                                resultList.Add(new PlanSummInfo
                                    {
                                        FLCode = flCode,
                                        Fio = ls.Kch(0).GetFIO(),
                                        DolgCode = dolgCode,
                                        NuCode = (int)row.IntCode,
                                        Summ = summ,
                                        Bz = row.BaseValue
                                    });
                            }
                        }
                    }
                }

            return resultList;
        }

        /// <summary>
        /// Rewrites Bz in place. Code-196 rows keep their Summ. Other rows get Summ as a percentage
        /// of the same FLCode's code-196 Summ, rounded to two decimals: Summ 5000 against 20000
        /// gives 25. If there is no 196 row, Bz falls back to Summ.
        /// </summary>
        public static void CalcBz(List<PlanSummInfo> data_1C)
        {
            foreach (var row in data_1C)
            {
                if (row.NuCode == 196)
                {
                    row.Bz = row.Summ;
                    continue;
                }

                double oklad;
                if (data_1C.GetOklad(row.FLCode, out oklad))
                    row.Bz = KMath.Round(100 * row.Summ / oklad, 2);
                else
                    row.Bz = row.Summ;
            }
        }

        /// <summary>
        /// Returns the Summ of the first row with this FLCode and NuCode exactly 196. When there is
        /// none, it returns false and oklad stays 0.
        /// </summary>
        public static bool GetOklad(this List<PlanSummInfo> data, int flCode, out double oklad)
        {
            oklad = 0;
            var okladRow = data.Find(p => p.FLCode == flCode && p.NuCode == 196);
            if (okladRow == null)
                return false;

            oklad = okladRow.Summ;
            return true;
        }

        /// <summary>
        /// Fills maps of name, Tn and DefineKEmploy value, keyed by position code. Unlike
        /// GetKzPlanSumm, every code in DolgCode is used, not only the last. The first combination
        /// seen for a code fills each map, and later ones leave it unchanged.
        /// </summary>
        public static void FillRefs(IKZ kzApp, out Dictionary<int, string> dolgnNameDic, out Dictionary<int, int> tnDic, out Dictionary<int, double> stavkaDic)
        {
            dolgnNameDic = new Dictionary<int, string>();
            tnDic = new Dictionary<int, int>();
            stavkaDic = new Dictionary<int, double>();

            var options = kzApp.GetService<IOptions>();
            var lsList = kzApp.GetService<ILsList>();
            var scriptHelper = new ScriptHelper(kzApp.GetService<IScriptService>());

            foreach (var elem in lsList.Full)
            {
                using (var ls = lsList.ReadLS(elem.Id, LSReadFlags.Basic | LSReadFlags.IspDoljnList))
                {
                    foreach (var iDolgn in ls.IspDoljnList)
                    {
                        var vDolgn = ls.Kch(iDolgn.Key).GetValue(options.KchNumFromPseudo("DolgCode")).Value;
                        foreach (var sDolgn in vDolgn.Split(';'))
                        {
                            var combine = iDolgn.Key;
                            var dolgnCode = sDolgn.ToInt();
                            if (!dolgnNameDic.ContainsKey(dolgnCode))
                            {
                                // Name and rate are evaluated for the combination at the last day
                                // of the script's current month mtek. The name loses its trailing
                                // spaces.
                                var dolgn = scriptHelper.Evaluate<string>("char s[256];" +
                                                                          "GetKchDoljn(s, 256, KDateFromInt_LastDay(mtek), combine);" +
                                                                          "return OemToAnsi(s);", "combine", combine).TrimEnd();
                                dolgnNameDic.Add(dolgnCode, dolgn);
                            }
                            if (!tnDic.ContainsKey(dolgnCode))
                                tnDic.Add(dolgnCode, ls.Tn);
                            if (!stavkaDic.ContainsKey(dolgnCode))
                            {
                                var stavka = scriptHelper.Evaluate<double>("return DefineKEmploy(combine,KDateFromInt_LastDay(mtek));", "combine", combine);
                                stavkaDic.Add(dolgnCode, stavka);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Merges rows with equal Key into one row. Bz and Summ are summed, and the other fields
        /// come from the group's first row. NuCode becomes NuForCompare, so codes 194, 195 and 196
        /// for one person and position collapse into a single 196 row: Summ 100 and 200 give 300.
        /// The caller's list reference is replaced.
        /// </summary>
        public static void GroupData(ref List<PlanSummInfo> data_1C)
        {
            var data = new List<PlanSummInfo>();

            foreach (var group in data_1C.GroupBy(p => p.Key()))
            {
                var first = group.First();
                data.Add(new PlanSummInfo
                {
                    FLCode = first.FLCode,
                    DolgCode = first.DolgCode,
                    DolgName = first.DolgName,
                    NuCode = first.NuForCompare(),
                    NuName = first.NuName,
                    Fio = first.Fio,
                    Snils = first.Snils,
                    Bz = group.Sum(p => p.Bz),
                    Summ = group.Sum(p => p.Summ)
                });
            }
            data_1C = data.ToList();
        }

        /// <summary>
        /// Returns null when loading fails, so callers must check for null.
        /// </summary>
        public static List<PlanSummInfo> GetPlanSumm(string fileName, IKZ kzApp)
        {
            List<PlanSummInfo> list;
            var flag = new ExcelDataGetter(kzApp).LoadData(fileName, out list);

            return flag ? list : null;
        }
    }
}
