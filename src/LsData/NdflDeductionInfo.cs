/*
 * Holds one dated NDFL deduction of a person for COM clients, with both the start date and the
 * value passed as strings.
 */
using System;

namespace TelnoVik.KZ.User.LsData
{
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDispatch)]
    [System.Runtime.InteropServices.Guid("72DB9863-8CD1-4BF7-ACA9-9224A40F1C64")]
    public class NdflDeductionInfo
    {
        public int FLCode { get; set; }

        public string Fio { get; set; }

        public string Snils { get; set; }

        public string DateBeg { get; set; }
        public string Value { get; set; }
    }
}
