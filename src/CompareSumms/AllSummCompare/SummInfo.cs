/*
 * Holds one sum row from either the 1С or the КЗ side and derives from it a folded type code and
 * the matching key. It is exposed to COM through dispatch only, under a fixed GUID.
 */
using System;
using System.Runtime.InteropServices;

namespace TelnoVik.KZ.User.CompareSumms.AllSummCompare
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [Guid("11022D49-5DD4-40EE-8B48-E350FA054D30")]
    public class SummInfo
    {
        public int DepartmentCode { get; set; }
        public int FLCode { get; set; }
        public int DolgCode { get; set; }
        public int CombineId { get; set; }
        public int Tn { get; set; }
        public String Fio { get; set; }
        public String Snils { get; set; }
        public int IstCode { get; set; }
        public int ObjCode { get; set; }


        public double Summ { get; set; }
        public double Frv { get; set; }
        public double Nrv { get; set; }
        public double Bz { get; set; }
        public int MPrin { get; set; }
        public int MNach { get; set; }

        public int NuCode { get; set; }
        /// <summary>
        /// Folds several NuCode values into one code so that entries with any of them share a key.
        /// For example, 194 and 195 both become 196, and unlisted codes pass through unchanged.
        /// </summary>
        public int NuCodeForCompare
        {
            get
            {
                if (NuCode == 194 || NuCode == 195)
                    return 196;
                else if (NuCode == 411)
                    return 241;
                else if (NuCode == 454)
                    return 254;
                else if (NuCode == 408)
                    return 238;
                else if (NuCode == 409)
                    return 239;
                else if (NuCode == 405)
                    return 205;
                else
                    return NuCode;
            }
        }
        public String NuName { get; set; }

        public String Key
        {
            get
            {
                // Joins FLCode, CombineId and the folded code with underscores. For example,
                // FLCode 15, CombineId 2 and NuCode 195 give "15_2_196", so rows differing only by
                // codes folded together collide.
                return String.Format("{0}_{1}_{2}", FLCode, CombineId, NuCodeForCompare);
            }
        }

     
    }
}
