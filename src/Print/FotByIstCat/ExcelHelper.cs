using System.Collections.Generic;
using TelnoVik.KZ.OfficeInterop;

namespace TelnoVik.KZ.User.Print.FotByIstCat
{
    class ExcelHelper
    {
        /// <summary>
        /// Writes the collected rows into the workbook created by ReportManager.Print.
        /// </summary>
        public static void PrintData(IWorkbook workbook, List<PersonData> reportData)
        {
        }
    }
}
