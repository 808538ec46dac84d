/*
 * Holds one personal account's position data for COM clients, with dates kept as strings and two
 * flags derived from the VidDolgn text.
 */
using System;

namespace TelnoVik.KZ.User.LsData
{
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDispatch)]
    [System.Runtime.InteropServices.Guid("04536A6B-26EF-493E-B73A-A2A402A97903")]
    public class LsInfo
    {
        public int Tn { get; set; }
        public int PodrCode { get; set; }
        public int FLCode { get; set; }
        public int DolgCode { get; set; }
        public string DolgGuid { get; set; }
        public string F { get; set; }
        public string I { get; set; }
        public string O { get; set; }
        public string Snils { get; set; }
        public string VidDolgn { get; set; }
        public string DPriem { get; set; }
        public string DUvoln { get; set; }
        public string DolgName { get; set; }
        public double Stavka { get; set; }
        public int GraffikCode { get; set; }
        public string GraffikName { get; set; }
        /// <summary>
        /// IsMain and IsSovm compare VidDolgn with a fixed phrase, ignoring case under the
        /// invariant culture. A null VidDolgn or any other text makes both false, and at most one
        /// of them can be true.
        /// </summary>
        public bool IsMain { get { return String.Compare(VidDolgn, "Основное место работы", StringComparison.InvariantCultureIgnoreCase) == 0; } }
        public bool IsSovm { get { return String.Compare(VidDolgn, "Внутреннее совместительство", StringComparison.InvariantCultureIgnoreCase) == 0; } }
    }

}
