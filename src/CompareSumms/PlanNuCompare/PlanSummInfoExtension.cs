/*
 * Key joins FLCode, DolgCode and the comparison code with underscores, for example "12_5_196".
 * NuForCompare maps codes 194, 195 and 196 to 196, so these three share one key.
 */
using TelnoVik.KZ.User.LsData;

namespace TelnoVik.KZ.User.CompareSumms.PlanNuCompare
{
    public static class PlanSummInfoExtension
    {
        public static string Key(this PlanSummInfo summInfo)
        {
            return string.Format("{0}_{1}_{2}", summInfo.FLCode, summInfo.DolgCode, summInfo.NuForCompare());
        }

        public static int NuForCompare(this PlanSummInfo summInfo)
        {
            return summInfo.IsOklad() ? 196 : summInfo.NuCode;
        }

        public static bool IsOklad(this PlanSummInfo summInfo)
        {
            return summInfo.NuCode == 194 || summInfo.NuCode == 195 || summInfo.NuCode == 196;
        }
    }
}
