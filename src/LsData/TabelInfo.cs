/*
 * Holds one dated entry of a person's position for COM clients, with Date and Sim kept as text and
 * Hours as a number.
 */
using System;

namespace TelnoVik.KZ.User.LsData
{
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDispatch)]
    [System.Runtime.InteropServices.Guid("CA0909BE-4049-4BF8-9AA0-B6D1487C9538")]
    public class TabelInfo
    {
        public int FLCode { get; set; }

        public int DolgCode { get; set; }

        public string DolgGuid { get; set; }

        public string Fio { get; set; }

        public string Snils { get; set; }

        public string Date { get; set; }

        public string Sim { get; set; }

        public double Hours { get; set; }

        public string FullName { get; set; }
    }
}
