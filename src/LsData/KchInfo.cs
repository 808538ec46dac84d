using System;
using System.Windows.Forms;
using TelnoVik.KZ.Common;
using TelnoVik.KZ.Core;
using TelnoVik.KZ.Core.Reporting;
using OfficeComponents = TelnoVik.KZ.OfficeInterop;

namespace TelnoVik.KZ.User.LsData
{
    /// <summary>
    /// COM-visible person card for script access, with a fixed Guid that COM clients rely on.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDispatch)]
    [System.Runtime.InteropServices.Guid("E488AA3F-D71A-409A-940A-C60B15DDEAE0")]
    public class KchInfo
    {
        public int FLCode { get; set; }

        public string Fio { get; set; }

        public string Inn { get; set; }

        public string Snils { get; set; }
        public string DataRogd { get; set; }

        public string MestoRogd { get; set; }
        public string Pol { get; set; }
        public string AdresReg { get; set; }
        public string AdresFact { get; set; }
        public string PhoneMobile { get; set; }
        public string PhoneHome { get; set; }
        public string PhoneWork { get; set; }
        public int DocCode { get; set; }
        public string DocName { get; set; }
        public string DocSeria { get; set; }
        public string DocNumber { get; set; }
        public string DocDate { get; set; }
        public string DocKem { get; set; }
        public string DocPodrCode { get; set; }
        public string StagBl { get; set; }
        public string Pasport { get; set; }

        public string BankName { get; set; }
        public string BankCardNumber { get; set; }

        /// <summary>
        /// MestoRogd is read as a comma-separated list in which index 0 is skipped:
        /// "a,City,District,Region,Country" gives City, District, Region and Country. A missing
        /// part, or an unset MestoRogd, gives an empty string, and parts are not trimmed, so a space
        /// after a comma stays in the value.
        /// </summary>
        public string CityR { get { string[] arr = (MestoRogd ?? "").Split(new[] { ',' }); return arr.Length>1 ? arr[1] : ""; } }
        public string RajonR { get { string[] arr = (MestoRogd ?? "").Split(new[] { ',' }); return arr.Length > 2 ? arr[2] : ""; } }
        public string OblastR { get { string[] arr = (MestoRogd ?? "").Split(new[] { ',' }); return arr.Length > 3 ? arr[3] : ""; } }
        public string StranaR { get { string[] arr = (MestoRogd ?? "").Split(new[] { ',' }); return arr.Length > 4 ? arr[4] : ""; } }
    }
}
