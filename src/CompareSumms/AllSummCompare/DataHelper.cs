/*
 * Builds and post-processes the rows for a full comparison of sums. GetData walks every entry of
 * list.Full and, within each combine, every row of RowNUList. It turns the sum elements of the
 * system month into SummInfo rows, with Bz and Nrv computed by scripts. FillRefs builds code
 * lookups from the same entries. GroupData merges rows that share a Key by adding their amounts.
 * CalcBz, with GetOklad and IsNadbavka, rewrites Bz as a percentage of the salary row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TelnoVik.KZ.Common;
using TelnoVik.KZ.Core;
using TelnoVik.KZ.User.Helpers;
using TelnoVik.KZ.User.LsData;

namespace TelnoVik.KZ.User.CompareSumms.AllSummCompare
{
    public static class DataHelper
    {
        /// <summary>
        /// Reads every entry of list.Full in full. It returns one SummInfo per kept sum element,
        /// plus one zero-sum row for any row that has no sum elements but a Bz above 0.001. A row
        /// whose elements all fail the filter yields nothing, even when its Bz is positive.
        /// </summary>
        public static List<SummInfo> GetData(bool selectedLs, IKZ kzApp)
        {
            var options = kzApp.GetService<IOptions>();
            var list = kzApp.GetService<ILsList>();
            var monthForCompare = options.SystemMonth;

            var data = new List<SummInfo>();
            var scriptHelper = new ScriptHelper(kzApp.GetService<IScriptService>());

            using (
                var progress = new Progress((uint)list.Full.Count, "Получаем данные из ЛС")
                )
            {
                foreach (var LS in list.Full)
                {
                    // A true result from Increment ends the walk early, and the rows collected so
                    // far are still returned.
                    if (progress.Increment()) break;
                    if (LS.Tn == 524)
                        Thread.Sleep(1);
                    using (var lsData = list.ReadLS(LS.Id, LSReadFlags.Full))
                    {
                        // The FLCode of combine 0 is read once per entry and shared by all of that
                        // entry's combines.
                        var flCode = lsData.Kch(0).GetValue(options.KchNumFromPseudo("FLCode")).Value.ToInt();
                        foreach (var kvp in lsData.IspDoljnList)
                        {
                            var currCombine = kvp.Key;
                            var dolgCode = lsData.Kch(currCombine).GetValue(options.KchNumFromPseudo("DolgCode")).Value;
                            // Only the last code of a ';'-separated list is kept, e.g. "12;34"
                            // gives 34.
                            var dolgCodeOneValue = dolgCode.Split(';').LastOrDefault()?.ToInt() ?? 0;

                            // Only the rows of the current combine are taken.
                            var rowNus = lsData.RowNUList.FiltrCombine(currCombine);
                            foreach (var rowNu in rowNus)
                            {
                                // The script gets the row's IntCode as code and 0 as mes. Its
                                // double result v becomes Bz, which is rounded to two places when
                                // stored.
                                var bz =
                                    scriptHelper.Evaluate<double>(
                                        "double v;poiskbzm(code, mes, v, 1);return v;", "code", rowNu.IntCode, "mes", 0);
                                // With sum elements, each kept element becomes a row. With none, a
                                // single row with zero Summ and Frv, dated to the system month, is
                                // added only when Bz exceeds 0.001.
                                if (rowNu.SumVect.Count > 0)
                                    foreach (var sumElem in rowNu.SumVect)
                                    {
                                        // An element is skipped when its mv is not the system
                                        // month. It is also skipped when its Sum and rv are both
                                        // within 0.001 of zero and the row's BaseValue is below
                                        // 0.001. For example, mv equal to the system month with
                                        // Sum 0, rv 0 and BaseValue 5 is still kept.
                                        if (sumElem.mv != monthForCompare || 
                                            (Math.Abs(sumElem.Sum) < 0.001 && 
                                                Math.Abs(sumElem.rv) < 0.001&&
                                                rowNu.BaseValue<0.001) )                    
                                            continue;//nu not compare

                                        // Frv, Nrv and Bz are rounded to two places, and Summ is
                                        // stored as is. Nrv comes from the UserGetNrv script
                                        // function, called with the element's month m converted by
                                        // DateTimeHelpers and divided by 100.0, the combine, and
                                        // 2.
                                        data.Add(new SummInfo()
                                            {
                                                Tn = lsData.Tn,
                                                DepartmentCode = LS.IdPodr,
                                                CombineId = currCombine,
                                                FLCode = flCode,
                                                DolgCode = dolgCodeOneValue,
                                                Fio = lsData.Kch(0).GetFIO().TrimEnd(),
                                                IstCode = rowNu.Src,
                                                Snils = lsData.Kch(0).GetValue(KchNum._30).Value,
                                                Frv = Math.Round(sumElem.rv, 2),
                                                Nrv = Math.Round(scriptHelper.Call<double>("UserGetNrv",
                                                    DateTimeHelpers.ToInt(DateTimeHelpers.AbsMonthToDate(sumElem.m)) / 100.0, currCombine, 2),2),
                                                Bz = Math.Round(bz, 2),
                                                Summ = sumElem.Sum,
                                                MNach = sumElem.mv,
                                                MPrin = sumElem.m,
                                                NuCode = (int)rowNu.IntCode,
                                                ObjCode = rowNu.Subject,
                                            });
                                    }
                                else if (bz>0.001)
                                    data.Add(new SummInfo()
                                    {
                                        Tn = lsData.Tn,
                                        DepartmentCode = LS.IdPodr,
                                        CombineId = currCombine,
                                        FLCode = flCode,
                                        DolgCode = dolgCodeOneValue,
                                        Fio = lsData.Kch(0).GetFIO().TrimEnd(),
                                        IstCode = rowNu.Src,
                                        Snils = lsData.Kch(0).GetValue(KchNum._30).Value,
                                        Frv = 0, 
                                        Nrv = Math.Round(scriptHelper.Call<double>("UserGetNrv",
                                                    DateTimeHelpers.ToInt(DateTimeHelpers.AbsMonthToDate(options.SystemMonth)) / 100.0, currCombine, 2),2),
                                        Bz = Math.Round(bz, 2),
                                        Summ = 0,
                                        MNach = options.SystemMonth,
                                        MPrin = options.SystemMonth,
                                        NuCode = (int)rowNu.IntCode,
                                        ObjCode = rowNu.Subject,
                                    });
                            }
                        }
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Fills two maps keyed by each code found in the ';'-separated DolgCode values of every
        /// combine. dolgnNameDic gets the script-read name for the combine where the code is first
        /// met, and tnDic gets that entry's Tn. Both maps end with the same keys, and later
        /// occurrences of a code change neither map.
        /// </summary>
        public static void FillRefs(IKZ kzApp, out Dictionary<int, string> dolgnNameDic, out Dictionary<int, int> tnDic)
        {
            dolgnNameDic = new Dictionary<int, string>();
            tnDic = new Dictionary<int, int>();
            var options = kzApp.GetService<IOptions>();
            var list = kzApp.GetService<ILsList>();

            var scriptHelper = new ScriptHelper(kzApp.GetService<IScriptService>());
            foreach (var LS in list.Full)
            {
                using (var lsData = list.ReadLS(LS.Id, LSReadFlags.Full))
                {
                    foreach (var kvp in lsData.IspDoljnList)
                    {
                        var dolgCodesValue = lsData.Kch(kvp.Key).GetValue(options.KchNumFromPseudo("DolgCode")).Value;
                        foreach (var dolgCodeValueString in dolgCodesValue.Split(';'))
                        {
                            var dolgCode = dolgCodeValueString.ToInt();
                            if (!dolgnNameDic.ContainsKey(dolgCode))
                            {
                                // The name is looked up by combine, not by code, so every code of
                                // one combine receives the same trimmed name.
                                var dolgName = scriptHelper.Evaluate<string>(@"char s[256];GetKchDoljn(s, 256, KDateFromInt_LastDay(mtek), combine);return OemToAnsi(s);"
                                    , "combine", kvp.Key).TrimEnd();
                                dolgnNameDic.Add(dolgCode, dolgName);
                            }
                            if (!tnDic.ContainsKey(dolgCode))
                            tnDic.Add(dolgCode, lsData.Tn);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the caller's list with one row per distinct Key. Descriptive fields and Nrv
        /// come from the group's first row, while Summ, Frv and Bz are added up; e.g. two rows with
        /// Summ 100 and 50 become one row with 150. Groups keep the order in which their keys first
        /// appear.
        /// </summary>
        public static void GroupData(ref List<SummInfo> data)
        {
            var newData = new List<SummInfo>();
            foreach (var group in data.GroupBy(p => p.Key))
            {
                var first = group.First();
                newData.Add(new SummInfo
                {
                    DepartmentCode = first.DepartmentCode,
                    FLCode = first.FLCode,
                    DolgCode = first.DolgCode,
                    Tn = first.Tn,
                    Fio = first.Fio,
                    Snils = first.Snils,
                    IstCode = first.IstCode,
                    ObjCode = first.ObjCode,
                    MPrin = first.MPrin,
                    MNach = first.MNach,
                    NuCode = first.NuCode,
                    NuName = first.NuName,
                    Nrv = first.Nrv,
                    CombineId = first.CombineId,
                    Summ = group.Sum(p => p.Summ),
                    Frv = group.Sum(p => p.Frv),
                    Bz = group.Sum(p => p.Bz),
                });
            }
            data = newData.ToList();
        }

        /// <summary>
        /// For allowance rows Bz becomes a percentage of the salary row (code 196) of the same
        /// person's combine, e.g. 3000 allowance on 20000 salary gives 15. A salary sum of zero leaves Bz
        /// as it is, as a missing salary row does.
        /// </summary>
        public static void CalcBz(List<SummInfo> data_1C)
        {
            // Only the salary row's Summ is read, so rewriting the Bz of rows earlier in this loop
            // never changes later results.
            foreach (var result1C in data_1C)
            {
                double oklad;
                if (result1C.IsNadbavka() && data_1C.GetOklad(result1C.FLCode, result1C.CombineId, out oklad) && Math.Abs(oklad) > 0.001)
                    result1C.Bz = KMath.Round(100 * result1C.Summ / oklad, 2);
            }
        }

        /// <summary>
        /// Returns false and zero when no salary row exists for the person's combine; with several, the
        /// first in list order wins.
        /// </summary>
        public static bool GetOklad(this List<SummInfo> data, int flCode, int combineID, out double oklad)
        {
            oklad = 0;
            var oklad_1C = data.Find(p => p.FLCode == flCode && p.CombineId == combineID && p.NuCodeForCompare == 196);
            if (oklad_1C == null)
                return false;
            oklad = oklad_1C.Summ;
            return true;
        }

        /// <summary>
        /// The test uses NuCodeForCompare and matches eight values.
        /// </summary>
        public static bool IsNadbavka(this SummInfo data)
        {
            return data.NuCodeForCompare == 116 || data.NuCodeForCompare == 122 || data.NuCodeForCompare == 123
                   || data.NuCodeForCompare == 21 || data.NuCodeForCompare == 178 || data.NuCodeForCompare == 124
                   || data.NuCodeForCompare == 127 || data.NuCodeForCompare == 136;
        }
    }
}
