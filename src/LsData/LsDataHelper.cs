/*
 * Declares NdflDeductInfo, a plain data holder with no logic: a person's FLCode, Fio and Snils
 * plus one deduction's code, count and date range from DateBeg to DateEnd.
 */
using System;
using TelnoVik.KZ.Core;
using TelnoVik.KZ.Data;
using XMachineLib;
using TelnoVik.KZ.Common;

namespace TelnoVik.KZ.User.LsData
{
    public static class LsDataHelper
    {
        public class NdflDeductInfo
        {
            public Int32 FLCode { get; set; }
            public String Fio { get; set; }
            public String Snils { get; set; }

            public Int32 DeductionCode { get; set; }
            public Int32 DeductionCount { get; set; }
            public DateTime DateBeg { get; set; }
            public DateTime DateEnd { get; set; }
        }
    }
}
