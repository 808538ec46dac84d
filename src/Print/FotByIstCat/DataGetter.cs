using System.Collections.Generic;
using TelnoVik.KZ.Core.Reporting;

namespace TelnoVik.KZ.User.Print.FotByIstCat
{
    /// <summary>
    /// Fills the report list passed in, so the caller owns the list.
    /// </summary>
    class DataGetter
    {
        public static void CollectData(List<PersonData> reportData)
        {
             
        }
    }
}
