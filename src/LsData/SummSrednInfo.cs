/*
 * Holds one item's sum and day count for COM clients. From NuName it derives whether the item is
 * the IsItemOtpusk or the IsItemBl one, and DaysForCalc rescales the days only for the first kind.
 */
using System;
using TelnoVik.KZ.Common;
using TelnoVik.KZ.Core;
using TelnoVik.KZ.Core.Base;

namespace TelnoVik.KZ.User.LsData
{
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDispatch)]
    [System.Runtime.InteropServices.Guid("21589E44-64C3-45CB-AA84-328D61C5E58A")]
    public class SummSrednInfo
    {
        public int FLCode { get; set; }

        public int DolgCode { get; set; }

        public string Fio { get; set; }

        public string Snils { get; set; }

        public int IstCode { get; set; }
        public int ObjCode { get; set; }

        public int MPrin { get; set; }

        public int NuCode { get; set; }
        public string NuName { get; set; }
        public double Summ { get; set; }

        public double Days { get; set; }

        /// <summary>
        /// Количество дней для расчета среднего
        /// </summary>
        public double DaysForCalc
        {
            get
            {
                // Only IsItemOtpusk items are rescaled: Days times 29.3, divided by what CountDays
                // gives for the date of month MPrin, and rounded to two places. With Days 15 and
                // CountDays 30 this gives 439.5 / 30 = 14.65. Every other item returns Days
                // unchanged.
                return IsItemOtpusk
                           ? KMath.Round(29.3*Days/DateTimeHelpers.CountDays(DateTimeHelpers.AbsMonthToDate(MPrin)), 2)
                           : Days;
            }
        }

        public bool IsItemOtpusk
        {
            // Both flags compare NuName with a fixed phrase under the invariant culture, ignoring
            // case; a null NuName makes them false.
            get { return String.Compare(NuName, "Для расчета отпуска", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.CompareOptions.IgnoreCase) == 0; }
        }
        public bool IsItemBl
        {
            get { return String.Compare(NuName, "Для расчета БЛ", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.CompareOptions.IgnoreCase) == 0; }
        }
    }
}
