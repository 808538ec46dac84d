/*
 * Runs the report in two calls that must come in order: FillData collects rows into _reportData
 * through DataGetter, and Print writes them into a new workbook through ExcelHelper. Before
 * FillData runs, _reportData is null.
 */
using System.Collections.Generic;
using TelnoVik.KZ.Core.Reporting;
using TelnoVik.KZ.OfficeInterop;

namespace TelnoVik.KZ.User.Print.FotByIstCat
{
    public partial class ReportManager
    {
        private List<PersonData> _reportData;
        private readonly ManagersCommon _managersCommon;

        public ReportManager(ManagersCommon managersCommon)
        {
            this._managersCommon = managersCommon;
        }

        public void FillData()
        {
            _reportData = new List<PersonData>();
            DataGetter.CollectData(_reportData, _managersCommon);
        }

        public void Print()
        {
            // The finally block makes the workbook visible and detaches it even when writing
            // throws, so the user gets the partly filled workbook before the using block disposes
            // it.
            using (var workbook = this._managersCommon.OfficeService.CreateWorkbook(null))
            {
                try
                {
                    ExcelHelper.PrintData(workbook, _reportData);
                }
                finally
                {
                    workbook.Visible = true;
                    workbook.Detach();
                }
            }
        }
    }
}
