/*
 * Collapses SummInfo rows into one SummAvansInfo per FLCode by adding their Summ. Fio (trimmed)
 * and Snils come from the group's first row, and groups keep first-appearance order.
 */
using System.Collections.Generic;
using System.Linq;
using TelnoVik.KZ.User.LsData;

namespace TelnoVik.KZ.User.CompareSumms.AvansCompare
{
    public static class CastHelper
    {
        public static List<SummAvansInfo> CastToSummAvansInfo(this List<SummInfo> list)
        {
            var result = new List<SummAvansInfo>();
            foreach (var group in list.GroupBy(p => p.FLCode))
            {
                var summ = group.Sum(elem => elem.Summ);
                result.Add(new SummAvansInfo
                {
                    Fio = group.First().Fio.TrimEnd(),
                    Snils = group.First().Snils,
                    FLCode = group.Key,
                    Summ = summ
                });
            }
            return result;
        }
    }
}
