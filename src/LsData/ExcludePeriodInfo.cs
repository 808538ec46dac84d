/*
 * Carries one excluded period of a person's position to COM clients, with the period's dates kept
 * as text.
 */
using System;

namespace TelnoVik.KZ.User.LsData
{
    /// <summary>
    /// ComVisible with AutoDispatch exposes only a dispatch interface, so COM clients call members
    /// by name, and the Guid fixes the class identity they bind to.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDispatch)]
    [System.Runtime.InteropServices.Guid("E10B4732-B9F3-4C46-AA6F-949D0D76F45F")]
    public class ExcludePeriodInfo
    {
        public int FLCode { get; set; }

        public int DolgCode { get; set; }

        public string Fio { get; set; }

        public string Snils { get; set; }


        public string PeriodType { get; set; }
        public string PeriodName { get; set; }
        
        //дата в формате dd.mm.yyyy
        public string DateBegin { get; set; }
        //дата в формате dd.mm.yyyy
        public string DateEnd { get; set; }
    }
}
