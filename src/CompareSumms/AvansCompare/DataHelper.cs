/*
 * Collects, for each entry of list.Full, the total Sum of all sum elements whose mv equals the
 * system month, across every row whose Code.Vid equals kzNuCode. Each person yields at most one
 * SummAvansInfo, with FLCode, trimmed Fio and Snils read from combine 0.
 */
using System.Collections.Generic;
using System.Linq;
using TelnoVik.KZ.Common;
using TelnoVik.KZ.Core;

namespace TelnoVik.KZ.User.CompareSumms.AvansCompare
{
    internal class DataHelper
    {
        public static List<SummAvansInfo> GetKzData(int kzNuCode, IKZ kzApp)
        {
            var options = kzApp.GetService<IOptions>();
            var list = kzApp.GetService<ILsList>();
            var monthForCompare = options.SystemMonth;

            var kzData = new List<SummAvansInfo>();
            foreach (var LS in list.Full)
                using (var lsData = list.ReadLS(LS.Id, LSReadFlags.Full))
                {
                    // Rows are matched by Vid alone, across all combines.
                    var rowNus = lsData.RowNUList.Where(p => p.Code.Vid == kzNuCode);
                    var sumFromLs = 0D;

                    foreach (var rowNu in rowNus)
                        foreach (var sumElem in rowNu.SumVect)
                        {
                            if (sumElem.mv != monthForCompare)
                                continue;
                            sumFromLs += sumElem.Sum;
                        }

                    // A total below 0.001, including a negative one, drops the person from the
                    // result.
                    if (sumFromLs < 0.001)
                        continue;

                    kzData.Add(new SummAvansInfo
                               {
                                   FLCode = lsData.Kch(0).GetValue(options.KchNumFromPseudo("FLCode")).Value.ToInt(),
                                   Fio = lsData.Kch(0).GetFIO().TrimEnd(),
                                   Snils = lsData.Kch(0).GetValue(KchNum._30).Value,
                                   Summ = sumFromLs
                               });
                }
            return kzData;
        }
    }
}
