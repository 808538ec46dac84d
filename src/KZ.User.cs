/*
 * Exposes a COM-visible facade that late-bound callers use to reach the host application's
 * services. It covers department lookups and edits, text recoding, file and message dialogs, one
 * database lookup, and loading of DBF files into ArrayList results. Each DBF loader splits the
 * path into a directory and a base name, reads the table through DbfHelper, converts the rows with
 * LsDataHelper and copies them into an ArrayList, often sorted by FLCode. Most loaders catch any
 * exception, show its message, log it and return null, so callers must test for null. The compare
 * methods reuse these loaders, group and total the parsed rows and the host-side rows, then print
 * the differences.
 */
using System.Windows;
using TelnoVik.KZ.Common;
using TelnoVik.KZ.Core;
using TelnoVik.KZ.Core.Reporting;
using TelnoVik.KZ.OfficeInterop;
using TelnoVik.KZ.Forms;
using TelnoVik.KZ.User.Helpers;
using TelnoVik.KZ.User.LsData;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Text;
using NLog;
using TelnoVik.KZ.User.Print.FotByIstCat;
using usefulLib;
using System.Windows.Forms;
using LsDataHelper = TelnoVik.KZ.User.Helpers.LsDataHelper;
using SummInfo = TelnoVik.KZ.User.LsData.SummInfo;

namespace TelnoVik.KZ.User
{
    /// <summary>
    /// The fixed Guid, AutoDispatch and ComVisible attributes let COM clients create and call this
    /// class through late binding. Its public methods return plain types and ArrayList so that such
    /// callers can read the results.
    /// </summary>
    [Guid("4E4846B3-57C4-4a31-8E51-F11122ED600D")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ComVisible(true)]
    public class UserClass
    {
        /// <summary>
        /// One named NLog logger, shared by every method here, records errors, the invalid rows of
        /// a summ file, and the duplicate lists built by CheckDubli.
        /// </summary>
        private Logger Logger = LogManager.GetLogger("KZ.USER.Logger");
        /// <summary>
        /// The service is looked up on KzApp each time this property is read, so every Department_*
        /// call works against the current IReferences instance.
        /// </summary>
        private IReferences Refs { get { return KzApp.GetService<IReferences>(); } }
        /// <summary>
        /// Each Department_* method builds a new DepartmentList over Refs and forwards one call to
        /// it, so no department state is kept between calls.
        /// </summary>
        public bool Department_Create(int code, string name)
        {
            return new DepartmentList(Refs).Create(code, name);
        }
        public bool Department_Exists(int code)
        {
            return new DepartmentList(Refs).Exists(code);
        }
        public string Department_GetName(int code)
        {
            return new DepartmentList(Refs).GetName(code);
        }
        public void Department_SetName(int code, string name)
        {
            new DepartmentList(Refs).SetName(code, name);
        }
        public void Department_SetExternCode(int code, string extCode)
        {
            new DepartmentList(Refs).SetExternCode(code, extCode);
        }


        /// <summary>
        /// Every service this class uses is resolved through this host object, which is set once by
        /// the constructor and cannot be changed from outside.
        /// </summary>
        public IKZ KzApp { get; private set; }
        public UserClass(IKZ kz)
        {
            KzApp = kz;
        }

        /// <summary>
        /// The INN comes from the enterprise whose id is the list's BaseId, read as the variable
        /// named "ИНН" with surrounding spaces trimmed.
        /// </summary>
        public string GetOrgInn()
        {
            var eList = KzApp.GetService<IEnterpriseList>();
            var enterprise = eList[eList.BaseId];
            return enterprise.Var("ИНН").Trim();
        }

        /// <summary>
        /// Opens TestForm modally with the given message and returns 1 whatever the user does in
        /// the form.
        /// </summary>
        public int TestNetUser(string message)
        {
            TestForm t = new TestForm(message);
            t.ShowDialog();
            return 1;
        }

        /// <summary>
        /// The argument comes in as object and is cast to IPrnTable, so any other type throws
        /// InvalidCastException. The "FIO" text at index 0 is recoded with DosToWin before it is
        /// shown.
        /// </summary>
        public void TestTable(object table)
        {
            IPrnTable prnTable = (IPrnTable)table;
            var fio = prnTable.TextS("FIO", 0);
            System.Windows.Forms.MessageBox.Show(DosToWin(fio));
        }

        /// <summary>
        /// The string is encoded to bytes with code page 1251, those bytes are read as code page
        /// 866 and converted to 1251, and the result is decoded as 1251. This turns text whose
        /// characters hold DOS (866) bytes into readable Windows text.
        /// </summary>
        public static string DosToWin(string dosStr)
        {
            var winencod = Encoding.GetEncoding(1251).GetBytes(dosStr);
            var dosBytes = Encoding.Convert(Encoding.GetEncoding(866), Encoding.GetEncoding(1251), winencod);
            return Encoding.GetEncoding(1251).GetString(dosBytes);
        }

        /// <summary>
        /// This is the reverse of DosToWin. The 1251 bytes of the string are converted to 866 and
        /// then decoded as 1251, so the returned characters carry the 866 byte values.
        /// </summary>
        public static string DOS(string str)
        {
            var winencod = Encoding.GetEncoding(1251).GetBytes(str);
            var dosBytes = Encoding.Convert(Encoding.GetEncoding(1251), Encoding.GetEncoding(866), winencod);
            return Encoding.GetEncoding(1251).GetString(dosBytes);
        }

        /// <summary>
        /// Any failure yields an empty string: a missing connection string, a failed query, an
        /// entId that does not parse, or no matching row. Callers cannot tell a failure apart from
        /// an empty AmbaKey.
        /// </summary>
        public string GetAmbaKeyFromKPOrder(string entId)
        {
            try
            {
                return GetAmbaKeyFromKPOrder_Impl(entId);
            }
            catch (Exception )
            {
                return "";
            }

        }

        /// <summary>
        /// The key is read from KPOrder for the EntId, converted to int through the ToInt
        /// extension, using the "KzDb" connection string from the application config.
        /// </summary>
        private string GetAmbaKeyFromKPOrder_Impl(string entId)
        {
            var sql  = "SELECT AmbaKey FROM [dbo].[KPOrder] WHERE EntId = @EntId";

            string connectionString = ConfigurationManager.ConnectionStrings["KzDb"].ConnectionString;
            using (var conn = new SqlConnection(connectionString))
            {
                var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@EntId", entId.ToInt());
                conn.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    // The result of Read is not checked. If no row matches, reading the column
                    // throws, and the public wrapper turns that into an empty string. With several
                    // matches, only the first row's value is returned.
                    reader.Read();
                    return reader["AmbaKey"].ToString();
                }
            }
        }

        /// <summary>
        /// The ext argument is used as the dialog's Filter string, so it must be in Filter syntax
        /// such as "DBF|*.dbf". If the user cancels, the method returns an empty string rather than
        /// null.
        /// </summary>
        public string GetFileName(string initDir, string ext)
        {
            var dialog = new OpenFileDialog();
            if (!string.IsNullOrEmpty(initDir))
                dialog.InitialDirectory = initDir;
            if (!string.IsNullOrEmpty(ext))
                dialog.Filter = ext;
            return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : "";
        }

        /// <summary>
        /// This method has no try/catch, so a read error or the missing-column exception from
        /// GetDepartmentsImpl reaches the caller. Each department becomes one "code;name" string,
        /// for example code 5 with name "Shop" gives "5;Shop".
        /// </summary>
        public ArrayList GetDepartments(string filePath)
        {
            var dataDir = Path.GetDirectoryName(filePath);
            var fileName = Path.GetFileNameWithoutExtension(filePath);

            var data = DbfHelper.GetDbfData(dataDir, fileName);
            var departmentData = GetDepartmentsImpl(data);
            // The list is sized in advance to the number of distinct codes.
            var res = new ArrayList(departmentData.Count);
            foreach (var p in departmentData)
            {
                res.Add(string.Format("{0};{1}", p.Key, p.Value));
            }
            return res;
        }

        public bool LsExist(int tn)
        {
            // Both LsExist and CreateLs only forward to LsDataHelper with the host's ILsList
            // service or the host object itself.
            return LsDataHelper.LsExist(KzApp.GetService<ILsList>(), tn);
        }

        public bool CreateLs(int tn, int departmentCode)
        {
            return LsDataHelper.CreateLs(KzApp, tn, departmentCode);
        }

        /// <summary>
        /// Both the PodrCode and PodrName columns must exist, or the method throws before any row
        /// is read.
        /// </summary>
        private Dictionary<int, string> GetDepartmentsImpl(DataTable table)
        {
            var departmentData = new Dictionary<int, string>();
            if (!table.Columns.Contains("PodrCode") || !table.Columns.Contains("PodrName"))
                throw new Exception("Не удалось найти данные о подразделениях");
            foreach (DataRow r in table.Rows)
            {
                var code = r["PodrCode"].ToString().MyToInt();
                // When a code repeats, the first row's name wins and the later rows are skipped,
                // so the dictionary holds one entry per code.
                if (departmentData.ContainsKey(code)) continue;
                // Only trailing spaces are removed, as DBF character fields are padded on the
                // right.
                var name = r["PodrName"].ToString().TrimEnd();
                departmentData.Add(code, name);
            }
            return departmentData;
        }

        public ArrayList GetLsDataArrayList(string filePath)
        {
            try
            {
                var dataDir = Path.GetDirectoryName(filePath);
                var fileName = Path.GetFileNameWithoutExtension(filePath);

                var data = DbfHelper.GetDbfData(dataDir, fileName);
                var lsData = LsDataHelper.GetLsData(data);
                // A file where one DolgCode belongs to more than one person gives null here. The
                // duplicates are shown in a workbook by CheckUniqueDolgnCode, and nothing is added
                // to the list.
                if (!CheckUniqueDolgnCode(lsData)) return null;
                var res = new ArrayList(lsData.Count);
                foreach (var lsInfo in lsData)
                {
                    res.Add(lsInfo);
                }
                return res; 
            }
            catch (Exception ex)
            {
                MsgBox.ShowError(ex.Message);
                Logger.Error(ex);
                return null;
            }
        }
        /// <summary>
        /// Rows are grouped by DolgCode, and each group keeps the distinct people as "F I O
        /// (снилс:Snils)" strings. The result is true only when every code maps to exactly one
        /// person.
        /// </summary>
        private bool CheckUniqueDolgnCode(List<LsInfo> lsDataList)
        {
            var dubliDict = new Dictionary<int, List<string>>();
            // Ordering by DolgCode makes the codes appear in ascending order in the printed
            // report, since the dictionary keeps insertion order in practice.
            foreach (var r in lsDataList.OrderBy(p => p.DolgCode))
            {
                // SNILS is part of the key, so two people with the same name but different SNILS
                // count as two entries. The same person repeated in the file counts once.
                var fio = r.F + " " + r.I + " " + r.O + " (снилс:" + r.Snils + ")";
                if (!dubliDict.ContainsKey(r.DolgCode))
                    dubliDict.Add(r.DolgCode, new List<string> { fio });
                else
                {
                    List<string> dubliList;
                    dubliDict.TryGetValue(r.DolgCode, out dubliList);
                    //если в списке такой человек есть, то пропускаем его, значит в файле лежит продублированная строка и сотрудника с одним кодом не нужно заводить дважды, а достаточно один раз. Отсеиваем этих сотрудников
                    if (!dubliList.Contains(fio))
                        dubliList.Add(fio);
                }
            }

            // For example, rows (DolgCode 7, A), (7, A) and (7, B) give the list [A, B] for code
            // 7. That list has two entries, so code 7 is reported, while the repeated A alone
            // would not be.
            var dubli = dubliDict.Where(p => p.Value.Count > 1).ToList();
            if (dubli.Count < 1) return true;

            PrintDubli(dubli);

            MsgBox.ShowInfo(string.Format("количество должностей с дублями {0}", dubli.Count));

            return false;
        }

        /// <summary>
        /// Writes the duplicate groups into a new workbook and hands it to the user. Errors while
        /// writing are shown and logged, but they are not passed to the caller.
        /// </summary>
        private void PrintDubli(List<KeyValuePair<int, List<string>>> dubli)
        {
            var officeService = new OfficeService { PreferredOffice = KzApp.GetService<IOptions>().PreferredOffice() };
            using (var book = officeService.CreateWorkbook(null))
            {
                try
                {
                    // The workbook is reduced to one worksheet, so only the report sheet is left
                    // when it is shown.
                    while (book.WorksheetsCount > 1)
                        book.DeleteWorksheet(1);
                    // Row 1 holds the red bold header. For each code, the next row holds the bold
                    // code line, and the row after it holds the label in column 1 and the first
                    // person in column 2. Each further person goes one row lower. With two codes
                    // of two people each, the rows are 2 and 5 for the codes and 3–4 and 6–7 for
                    // the people.
                    var rowNum = 1;
                    var sheet = book.ActiveWorksheet;
                    sheet.Row(rowNum).Font.Bold = true;
                    sheet.Row(rowNum).Font.Color = Color.Red.ToArgb();
                    sheet.Cell(rowNum++, 1).Value = "Код должности не уникален!";

                    using (var prgs = new Progress((uint)dubli.Count, "Формируется отчет..", ProgressFlags.Common))
                    {
                        foreach (var d in dubli)
                        {
                            sheet.Row(rowNum).Font.Bold = true;
                            sheet.Cell(rowNum++, 1).Value = string.Format("Код должности: {0}", d.Key);
                            // rowNum is not advanced here, so the first name shares this row,
                            // written in column 2.
                            sheet.Cell(rowNum, 1).Value = "Список сотрудников:";
                            foreach (var fio in d.Value)
                            {
                                sheet.Cell(rowNum++, 2).Value = fio;
                            }

                            // The progress object is sized to the number of duplicate groups and
                            // advanced once per group. When Increment returns true, the loop
                            // stops, and the sheet keeps only the groups written so far.
                            if (true == prgs.Increment()) break;
                        }
                    }
                    sheet.Column(1).AutoFitWidth();
                    sheet.Column(2).AutoFitWidth();
                }
                catch (Exception ex)
                {
                    MsgBox.ShowError(ex.Message);
                    Logger.Error(ex);
                }
                finally
                {
                    // This finally block runs on success and on error, so the workbook is always
                    // made visible and detached before the using block disposes it, and the user
                    // sees whatever was written.
                    book.GetWorksheet(1).Activate();
                    
                    book.Visible = true;
                    book.Detach();
                }
            }

        }

        /// <summary>
        /// Same flow as the other loaders, but the row conversion also receives the script service.
        /// The rows stay in the order LsDataHelper returns them.
        /// </summary>
        public ArrayList GetKchDataList(string filePath)
        {
            
            try
            {
                var dataDir = Path.GetDirectoryName(filePath);
                var fileName = Path.GetFileNameWithoutExtension(filePath);

                var data = DbfHelper.GetDbfData(dataDir, fileName);
                var kchData = LsDataHelper.GetKchData(data, KzApp.GetService<IScriptService>());
                var res = new ArrayList(kchData.Count);
                foreach (var kchInfo in kchData)
                {
                    res.Add(kchInfo);
                }
                return res;
            }
            catch (Exception ex)
            {
                MsgBox.ShowError(ex.Message);
                Logger.Error(ex);
                return null;
            }
            
        }

        /// <summary>
        /// The rows are returned sorted by FLCode. Any exception is shown and logged, and the
        /// method returns null.
        /// </summary>
        public ArrayList GetTabelData(string filePath)
        {
            try
            {
                var dataDir = Path.GetDirectoryName(filePath);
                var fileName = Path.GetFileNameWithoutExtension(filePath);

                var data = DbfHelper.GetDbfData(dataDir, fileName);
                var tabelData = LsDataHelper.GetTabelData(data);
                var res = new ArrayList(tabelData.Count);
                foreach (var tabelInfo in tabelData.OrderBy(p => p.FLCode))
                {
                    res.Add(tabelInfo);
                }
                return res;
            }
            catch (Exception ex)
            {
                MsgBox.ShowError(ex.Message);
                Logger.Error(ex);
                return null;
            }
            
        }

        public ArrayList GetSummData(string filePath)
        {
            try
            {
                var dataDir = Path.GetDirectoryName(filePath);
                var fileName = Path.GetFileNameWithoutExtension(filePath);

                var data = DbfHelper.GetDbfData(dataDir, fileName);
                var summData = LsDataHelper.GetSummData(data, KzApp.GetService<IScriptService>());
                // A row is invalid when any of IstCode, ObjCode, NuCode, MNach or MPrin equals -1.
                // For example, a row with NuCode -1 and all other fields set rejects the whole
                // file.
                if (summData.Any(p => !(p.IstCode != -1 && p.ObjCode != -1 && p.NuCode != -1 && p.MNach != -1) ||
                                      p.MPrin == -1))
                {
                    MsgBox.ShowError("В файле некорректные данные");
                    // The same condition is applied again to select only the invalid rows, so only
                    // they are written to the log.
                    var dataList = from p in summData
                                   where !(p.IstCode != -1 && p.ObjCode != -1 && p.NuCode != -1 && p.MNach != -1) || p.MPrin == -1
                                   select p;
                    BadDataToLog(dataList);
                    // null means either invalid data or an exception, and the message has already
                    // been shown in both cases. SummCompare and AllSummCompare depend on this.
                    return null;
                }

                var res = new ArrayList(summData.Count);
                foreach (var summInfo in summData.OrderBy(p => p.FLCode))
                {
                    res.Add(summInfo);
                }
                return res;
            }
            catch (Exception ex)
            {
                MsgBox.ShowError(ex.Message);
                Logger.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Each invalid row is written at Warn level with all of its key fields, so the log shows
        /// the offending values that the message box does not.
        /// </summary>
        private void BadDataToLog(IEnumerable<SummInfo> dataList)
        {
            foreach (var dataInfo in dataList)
            {
                Logger.Warn("FLCode:{0} DolgCode:{1} Fio:{2} IstCode:{3} ObjCode:{4} NuCode:{5} MNach:{6} MPrin:{7}  Summ:{8}",
                            dataInfo.FLCode, dataInfo.DolgCode, dataInfo.Fio, dataInfo.IstCode, dataInfo.ObjCode, dataInfo.NuCode,
                            dataInfo.MNach, dataInfo.MPrin, dataInfo.Summ);
            }
        }

        /// <summary>
        /// The plan rows are loaded through the script service and sorted by FLCode. On error, the
        /// method shows the message, logs it and returns null.
        /// </summary>
        public ArrayList GetPlanSumm(string filePath)
        {
            try
            {
                var dataDir = Path.GetDirectoryName(filePath);
                var fileName = Path.GetFileNameWithoutExtension(filePath);

                var data = DbfHelper.GetDbfData(dataDir, fileName);
                var planSummData = LsDataHelper.GetPlanSumm(data, KzApp.GetService<IScriptService>());
                var res = new ArrayList(planSummData.Count);
                foreach (var planSumm in planSummData.OrderBy(p => p.FLCode))
                {
                    res.Add(planSumm);
                }
                return res;
            }
            catch (Exception ex)
            {
                MsgBox.ShowError(ex.Message);
                Logger.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Same as GetPlanSumm but for the rows from GetSummSredn, returned sorted by FLCode.
        /// </summary>
        public ArrayList GetSummSrednInfo(string filePath)
        {
            try
            {
                var dataDir = Path.GetDirectoryName(filePath);
                var fileName = Path.GetFileNameWithoutExtension(filePath);

                var data = DbfHelper.GetDbfData(dataDir, fileName);
                var summSrednInfo = LsDataHelper.GetSummSredn(data, KzApp.GetService<IScriptService>());
                var res = new ArrayList(summSrednInfo.Count);
                foreach (var summSredn in summSrednInfo.OrderBy(p => p.FLCode))
                {
                    res.Add(summSredn);
                }
                return res;
            }
            catch (Exception ex)
            {
                MsgBox.ShowError(ex.Message);
                Logger.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// These rows are converted without the script service and returned sorted by FLCode.
        /// </summary>
        public ArrayList GetNdflDeduction(string filePath)
        {
            try
            {
                var dataDir = Path.GetDirectoryName(filePath);
                var fileName = Path.GetFileNameWithoutExtension(filePath);

                var data = DbfHelper.GetDbfData(dataDir, fileName);
                var ndflDeductionInfo = LsDataHelper.GetNdflDeduction(data);
                var res = new ArrayList(ndflDeductionInfo.Count);
                foreach (var ndflDeduction in ndflDeductionInfo.OrderBy(p => p.FLCode))
                {
                    res.Add(ndflDeduction);
                }
                return res;
            }
            catch (Exception ex)
            {
                MsgBox.ShowError(ex.Message);
                Logger.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Does the same grouping as CheckUniqueDolgnCode, but the key is the name alone, without
        /// SNILS. Results go to the debug log instead of a workbook. File errors are not caught
        /// here.
        /// </summary>
        public void CheckDubli(string filePath)
        {
            var dataDir = Path.GetDirectoryName(filePath);
            var fileName = Path.GetFileNameWithoutExtension(filePath);

            var data = DbfHelper.GetDbfData(dataDir, fileName);
            var lsData = LsDataHelper.GetLsData(data);

            var dubliDict = new Dictionary<int, List<string>>();
            foreach (var r in lsData.OrderBy(p => p.DolgCode))
            {
                // Without SNILS, two different people with the same name under one DolgCode count
                // as one entry, so this check can report fewer codes than CheckUniqueDolgnCode.
                var fio = r.F + " " + r.I + " " + r.O;
                if (!dubliDict.ContainsKey(r.DolgCode))
                    dubliDict.Add(r.DolgCode, new List<string> { fio });
                else
                {
                    List<string> dubliList;
                    dubliDict.TryGetValue(r.DolgCode, out dubliList);
                    if (!dubliList.Contains(fio))
                        dubliList.Add(fio);
                }
            }

            var dubliCount = 0;
            // For each code with more than one person, the count and every name are logged. The
            // count in the final message is the number of such codes, not the number of people.
            foreach (var d in dubliDict.Where(p => p.Value.Count > 1))
            {
                Logger.Debug(string.Format("DolgCode:{0} - количество дублей: {1}", d.Key, d.Value.Count));
                foreach (var fio in d.Value)
                {
                    Logger.Debug(fio);
                }
                dubliCount++;
            }
            MsgBox.ShowInfo(string.Format("количество должностей с дублями {0}", dubliCount));
        }

        public ArrayList GetExcludePeriodArrayList(string filePath)
        {
            try
            {
                var dataDir = Path.GetDirectoryName(filePath);
                var fileName = Path.GetFileNameWithoutExtension(filePath);

                var data = DbfHelper.GetDbfData(dataDir, fileName);

                // The sort key is the string "FLCode_DolgCode", so it compares text, not numbers.
                // For example, "10_1" sorts before "9_1" because '1' comes before '9'.
                var excludePeriodData = LsDataHelper.GetExcludePeriods(data).OrderBy(p => string.Format("{0}_{1}", p.FLCode, p.DolgCode)).ToList();
                var res = new ArrayList(excludePeriodData.Count);
                foreach (var excludePeriod in excludePeriodData)
                {
                    res.Add(excludePeriod);
                }
                return res;
            }
            catch (Exception ex)
            {
                MsgBox.ShowError(ex.Message);
                Logger.Error(ex);
                return null;
            }
        }

        public void SummCompare(string fileName, string nuName_1c, int KzNuCode)
        {
            // GetSummData returns null on bad data or errors, after it has shown the error.
            var parsedSummData = GetSummData(fileName);
            if (parsedSummData == null)
                return;
            // Only rows whose NuName contains the given text are converted to avans rows. The
            // match is an ordinal substring test, so it is case-sensitive.
            var parsedData = parsedSummData.Cast<SummInfo>().ToList();
            var parsedAvansData = TelnoVik.KZ.User.CompareSumms.AvansCompare.CastHelper.CastToSummAvansInfo(parsedData
                                                              .Where(p => p.NuName.Contains(nuName_1c)).ToList());

            // The host-side rows are fetched for the one KzNuCode given, so nuName_1c and KzNuCode
            // must name the same item for the comparison to make sense.
            var kzAvansData = TelnoVik.KZ.User.CompareSumms.AvansCompare.DataHelper.GetKzData(KzNuCode, KzApp);

            TelnoVik.KZ.User.CompareSumms.AvansCompare.PrintHelper.PrintDifference(parsedAvansData, kzAvansData, KzApp.GetService<IOptions>());
        }

        /// <summary>
        /// The codes to compare come as a comma-separated list, for example "101,205" gives [101,
        /// 205]. Both the parsed rows and the host rows are filtered by that list.
        /// </summary>
        public void PlanNuCompare(string fileName, string nuListForCompare)
        {
            var compareNuList = nuListForCompare.Split(',').Select(nuCode => nuCode.ToInt()).ToList();
            var parsedPlanData = TelnoVik.KZ.User.CompareSumms.PlanNuCompare.DataHelper.GetPlanSumm(fileName, KzApp).Where(p => compareNuList.Contains(p.NuCode)).ToList();
            // GroupData takes the list by ref and may replace it, so the later steps must use the
            // variable after this call. CalcBz runs only on the grouped parsed rows, not on the
            // host rows.
            TelnoVik.KZ.User.CompareSumms.PlanNuCompare.DataHelper.GroupData(ref parsedPlanData);
            TelnoVik.KZ.User.CompareSumms.PlanNuCompare.DataHelper.CalcBz(parsedPlanData);

            Dictionary<int, string> dolgnNameDic;
            Dictionary<int, int> tnDic;
            Dictionary<int, double> stavkaDic;
            // The three lookup tables are filled by the helper and passed to the report so it can
            // show names and other per-code details.
            TelnoVik.KZ.User.CompareSumms.PlanNuCompare.DataHelper.FillRefs(KzApp, out dolgnNameDic, out tnDic, out stavkaDic);

            var kzPlanSumms = TelnoVik.KZ.User.CompareSumms.PlanNuCompare.DataHelper.GetKzPlanSumm(KzApp).Where(p => compareNuList.Contains(p.NuCode)).ToList();
            TelnoVik.KZ.User.CompareSumms.PlanNuCompare.DataHelper.GroupData(ref kzPlanSumms);

            TelnoVik.KZ.User.CompareSumms.PlanNuCompare.PrintHelper.PrintDifference(parsedPlanData, kzPlanSumms, KzApp.GetService<IOptions>(), dolgnNameDic, tnDic, stavkaDic);
        }
        /// <summary>
        /// Compares parsed summ rows with the host's accounting rows for the listed codes. Parsed
        /// rows are kept only when MNach equals MPrin and their DolgCode is not in the exclusion
        /// list. Each parsed row is passed to the "FillAdditionalData" script before grouping and
        /// CalcBz. A nonzero printByPodr asks the report to print by department.
        /// </summary>
        public void AllSummCompare(string fileName, string nuListForCompare, string excludeDolgnCode, int printByPodr)
        {
            // Both arguments are comma-separated lists, for example "1,2" and "300" give [1, 2]
            // and [300].
            var compareNuList = nuListForCompare.Split(',').Select(nuCode => nuCode.ToInt()).ToList();
            var excludeDolgnCodeList = excludeDolgnCode.Split(',').Select(dolgnCode => dolgnCode.ToInt()).ToList();
            
            var parsedSummData = GetSummData(fileName);
            // Each SummInfo is cast to the compare-side SummInfo type, and the code filter uses
            // NuCodeForCompare, not NuCode.
            var parsedData = parsedSummData == null
                                 ? null
                                 : parsedSummData.Cast<SummInfo>().Select(p => (TelnoVik.KZ.User.CompareSumms.AllSummCompare.SummInfo)p)
                                 .Where(p => compareNuList.Contains(p.NuCodeForCompare))
                                 .Where(p => p.MNach == p.MPrin && !excludeDolgnCodeList.Contains(p.DolgCode))
                                 .ToList();
            // GetSummData has already reported the error, so nothing more is shown here.
            if (parsedData == null)
                return;

            var scrHelper = new ScriptHelper(KzApp.GetService<IScriptService>());
            foreach (var p in parsedData)
                scrHelper.Call<object>("FillAdditionalData", p);
            TelnoVik.KZ.User.CompareSumms.AllSummCompare.DataHelper.GroupData(ref parsedData);

            TelnoVik.KZ.User.CompareSumms.AllSummCompare.DataHelper.CalcBz(parsedData);

            // The host rows are filtered by the same code list and the MNach == MPrin rule, then
            // grouped like the parsed rows, so that both sides are compared at the same level.
            List<TelnoVik.KZ.User.CompareSumms.AllSummCompare.SummInfo> kzAccounting = TelnoVik.KZ.User.CompareSumms.AllSummCompare.DataHelper.GetData(true, KzApp).Where(p => compareNuList.Contains(p.NuCodeForCompare)).Where(p => p.MNach == p.MPrin).ToList();
            TelnoVik.KZ.User.CompareSumms.AllSummCompare.DataHelper.GroupData(ref kzAccounting);

            Dictionary<int, string> dolgnNameDic;
            Dictionary<int, int> tnDic;
            TelnoVik.KZ.User.CompareSumms.AllSummCompare.DataHelper.FillRefs(KzApp, out dolgnNameDic, out tnDic);

            // dolgnNameDic is passed to the report. tnDic is filled but not passed on.
            TelnoVik.KZ.User.CompareSumms.AllSummCompare.PrintHelper.PrintDifferenceWithSrc(parsedData.ToList(), kzAccounting.ToList(), KzApp.GetService<IOptions>(), KzApp.GetService<IReferences>(), dolgnNameDic, printByPodr != 0, true);
        }

        /// <summary>
        /// Stops with a message unless at least one readable personal account has GlobalSelected
        /// set. Otherwise it builds ManagersCommon from the host services and a new OfficeService.
        /// FillData must run before Print, because Print outputs what FillData has loaded.
        /// </summary>
        public void PrintFotByIstCat()
        {
            if (!KzApp.GetService<ILsList>().WithReadAccess().Any(p => p.GlobalSelected))
            {
                MsgBox.ShowInfo("Не выбраны ЛС для отчета");
                return;
            }

            var report = new ManagersCommon(KzApp.GetService<IOptions>(), KzApp.GetService<IReferences>(),
                KzApp.GetService<IEnterpriseList>(), KzApp.GetService<ILsList>(), KzApp.GetService<IScriptService>().GetXMachine(),
                KzApp.GetService<IKTableManager>(), KzApp.GetService<IUserInteraction>(),
                new OfficeService { PreferredOffice = KzApp.GetService<IOptions>().PreferredOffice() },
                KzApp.GetService<IScriptService>());

            var man = new ReportManager(report);

            man.FillData();
            man.Print();
        }
    }
}
