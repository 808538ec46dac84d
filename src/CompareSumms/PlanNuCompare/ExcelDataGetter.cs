/*
 * Reads plan amounts from the active sheet of an Excel workbook into PlanSummInfo items. A row
 * whose column A splits into exactly three comma parts starts a template with Fio, FLCode,
 * DolgCode and position name. Each later row that passes FindNuRow clones the template, adds the
 * NU name, a code from the script function DefineNuCode and the amount from column 17, and is
 * appended. LoadData owns the workbook and reports any failure as false.
 */
using System;
using System.Collections.Generic;
using TelnoVik.KZ.Common;
using TelnoVik.KZ.Core;
using TelnoVik.KZ.OfficeInterop;
using TelnoVik.KZ.User.Helpers;
using TelnoVik.KZ.User.LsData;

namespace TelnoVik.KZ.User.CompareSumms.PlanNuCompare
{
    class ExcelDataGetter
    {
        private readonly IKZ _kzApp;

        public ExcelDataGetter(IKZ kzApp)
        {
            _kzApp = kzApp;
        }

        /// <summary>
        /// Any exception turns into false, and items added before the failure stay in data. The
        /// finally block closes and detaches the workbook before either return completes.
        /// </summary>
        public bool LoadData(string filePath, out List<PlanSummInfo> data)
        {
            data = new List<PlanSummInfo>();

            var officeService = new OfficeService
            {
                PreferredOffice = _kzApp.GetService<IOptions>().PreferredOffice()
            };

            using (var workbook = officeService.OpenWorkbook(filePath))
            {
                var wsh = workbook.ActiveWorksheet;

                try
                {
                    LoadDataImpl(wsh, data);
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    workbook.Visible = false;
                    workbook.Close();
                    workbook.Detach();
                }

                return true;
            }
        }

        private void LoadDataImpl(IWorksheet wsh, List<PlanSummInfo> data)
        {
            // Scanning starts at sheet row 14 and continues while line is below the used row
            // count.
            var line = 14;
            var maxLines = wsh.UsedRange().RowsCount;
            PlanSummInfo itemTemplate = null;
            var scriptHelper = new ScriptHelper(_kzApp.GetService<IScriptService>());
            using (var progress = new Progress((uint)maxLines, "Обрабатываем данные Excel..."))
            {
                while (line < maxLines)
                {
                    if (FindDolgnRow(wsh, line))
                    {
                        itemTemplate = new PlanSummInfo
                        {
                            FLCode = DefineFlCode(wsh, line),
                            DolgCode = DefineDolgCode(wsh, line),
                            DolgName = DefineDolgName(wsh, line),
                            Fio = DefineFio(wsh, line)
                        };
                    }

                    if (FindNuRow(wsh, line))
                    {
                        // Cloning keeps each added item separate while later NU rows still inherit
                        // the person fields. A NU row before any position row leaves the template
                        // null, so Clone throws and LoadData returns false.
                        itemTemplate = (PlanSummInfo)itemTemplate.Clone();
                        itemTemplate.NuName = DefineNuName(wsh, line);
                        itemTemplate.NuCode = scriptHelper.Call<int>("DefineNuCode", itemTemplate.NuName);
                        itemTemplate.Summ = DefineNuSumm(wsh, line);
                        data.Add(itemTemplate);
                    }

                    line++;
                    if (progress.Update((uint)line))
                        break;
                }
            }
        }

        private double DefineNuSumm(IWorksheet wsh, int row)
        {
            // Commas become dots before parsing, so "1234,5" is read as 1234.5.
            return wsh.Cell(row, 17).Value.ToString().Replace(',', '.').ToDouble();
        }

        private string DefineNuName(IWorksheet wsh, int row)
        {
            return wsh.Cell(row, 1).Value.ToString().TrimEnd();
        }

        /// <summary>
        /// A NU row has more than one character in column 1, a blank column 16 and a column 17
        /// value above 0.001. An empty column 17 makes the comparison false.
        /// </summary>
        private bool FindNuRow(IWorksheet wsh, int row)
        {
            var nuName = wsh.Cell(row, 1).Value?.ToString().TrimEnd();
            var dolgName = DefineDolgName(wsh, row);
            var summ = wsh.Cell(row, 17).Value?.ToString().ToDouble();

            return nuName != null
                   && string.IsNullOrWhiteSpace(dolgName)
                   && nuName.Length > 1
                   && summ > 0.001;
        }

        private string DefineDolgName(IWorksheet wsh, int row)
        {
            return wsh.Cell(row, 16).Value?.ToString();
        }

        private string DefineFio(IWorksheet wsh, int row)
        {
            // Column A of a position row reads "Fio,FLCode,DolgCode". The next two methods parse
            // parts 2 and 1 with MyToInt.
            return wsh.Cell(row, "A").Value.ToString().Split(',')[0];
        }

        private int DefineDolgCode(IWorksheet wsh, int row)
        {
            return wsh.Cell(row, "A").Value.ToString().Split(',')[2].MyToInt();
        }

        private int DefineFlCode(IWorksheet wsh, int row)
        {
            return wsh.Cell(row, "A").Value.ToString().Split(',')[1].MyToInt();
        }

        private bool FindDolgnRow(IWorksheet wsh, int row)
        {
            var numbers = wsh.Cell(row, "A").Value?.ToString().Split(',');
            return numbers?.Length == 3;
        }
    }
}
