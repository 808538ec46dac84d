/*
 * Turns DataTables from an external source into typed lists for import, and can create a personal
 * account. The data covers positions, personnel details, timesheets, accrued sums, tax deductions,
 * planned accruals, vacation-average sums and excluded periods. Each public Get* method first
 * checks that every column it reads exists and throws a plain Exception if one is missing. It then
 * maps rows one by one, right-trimming text and turning codes into numbers through
 * StringHelper.MyToInt. Some values can only be worked out once all rows are read: the Tn of each
 * position record, and the main source or object for each person and position. These are filled in
 * a second pass over the finished list, with the script service translating names into codes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using NLog;
using TelnoVik.KZ.Classes;
using TelnoVik.KZ.Core;
using TelnoVik.KZ.Core.Internal;
using TelnoVik.KZ.Core.MyFormulator;
using TelnoVik.KZ.Forms;
using TelnoVik.KZ.Common;
using TelnoVik.KZ.User.LsData;
using usefulLib;
using NdflDeductInfo = TelnoVik.KZ.User.LsData.LsDataHelper.NdflDeductInfo;

namespace TelnoVik.KZ.User.Helpers
{
    public static class LsDataHelper
    {
        /// <summary>
        /// Builds one LsInfo per row with Tn set to -1, sorts the list, then replaces each Tn in
        /// FillTn. Sorting must come first, because CalcTn picks the first matching record and so
        /// depends on list order. The Stavka column must hold a double, or the cast throws. Invalid
        /// admission or dismissal dates are stored as a fixed placeholder of spaces and dots, not
        /// as the raw text.
        /// </summary>
        public static List<LsInfo> GetLsData(DataTable table)
        {
            var data = new List<LsInfo>();

            if (!table.Columns.Contains("FLCode") || !table.Columns.Contains("PodrCode")
                || !table.Columns.Contains("DolgCode") ||
                !table.Columns.Contains("DOLGGUID") ||
                !table.Columns.Contains("F") || !table.Columns.Contains("I") ||
                !table.Columns.Contains("O") ||
                !table.Columns.Contains("SNILS") || !table.Columns.Contains("VidDolgn") ||
                !table.Columns.Contains("DPriem") || !table.Columns.Contains("DUvoln") ||
                !table.Columns.Contains("DolgName")
                || !table.Columns.Contains("Stavka") || !table.Columns.Contains("GrName"))
            {
                throw new Exception("Не удалось найти данные о исп.должностях");
            }

            foreach (DataRow row in table.Rows)
            {
                var flcode = StringHelper.MyToInt(row["FLCode"].ToString());
                var podrCode = StringHelper.MyToInt(row["PodrCode"].ToString());
                var dolgCode = StringHelper.MyToInt(row["DolgCode"].ToString());
                var dolgGuid = row["DOLGGUID"].ToString().TrimEnd();
                var family = row["F"].ToString().TrimEnd();
                var name = row["I"].ToString().TrimEnd();
                var otchestvo = row["O"].ToString().TrimEnd();
                var snils = row["SNILS"].ToString().TrimEnd();
                var vidDolgn = row["VidDolgn"].ToString().TrimEnd();
                var dPriem =(row["DPriem"].ToString().ToKDate().IsValid())
                                 ? row["DPriem"].ToString()
                                 : "  .  .    ";
                var dUvoln = (row["DUvoln"].ToString().ToKDate().IsValid())
                                 ? row["DUvoln"].ToString()
                                 : "  .  .    ";
                var dolgName = row["DolgName"].ToString().TrimEnd();
                var stavka = (double)row["Stavka"];
                var grName = row["GrName"].ToString().TrimEnd();

                data.Add(new LsInfo{Tn = -1, PodrCode = podrCode, F = family, I = name, O = otchestvo, Snils = snils, DolgCode = dolgCode, DolgGuid = dolgGuid, DolgName = dolgName, VidDolgn = vidDolgn, DPriem = dPriem, DUvoln = dUvoln, FLCode = flcode, Stavka = stavka, GraffikName = grName});
            }

            // The sort key groups records by FLCode, then by dismissal date, then puts main
            // records before others and non-IsSovm before IsSovm records.
            data = data.OrderBy(GetOrderKey).ToList();
            FillTn(data);
            return data;
        }

        /// <summary>
        /// Gives every record the Tn that CalcTn picks for its FLCode, so all records of one person
        /// share the same Tn. Each call scans the whole list, so the pass is quadratic in the
        /// number of rows.
        /// </summary>
        private static void FillTn(List<LsInfo> data)
        {
            foreach (var dataElem in data)
            {
                dataElem.Tn = CalcTn(dataElem, data);
            }
        }

        /// <summary>
        /// FLCode is zero-padded to five digits so that string order matches numeric order for
        /// codes up to 99999. For example, FLCode 42 with a main, non-IsSovm record gives
        /// "00042_&lt;date as int&gt;_0_0", which sorts ahead of the same person's IsSovm records
        /// ending "_1_1".
        /// </summary>
        private static string GetOrderKey(LsInfo lsInfo)
        {
            return string.Format("{0:D5}_{1}_{2}_{3}", lsInfo.FLCode, lsInfo.DUvoln.ToKDate().ToInt(),
                                 lsInfo.IsMain ? "0" : "1", lsInfo.IsSovm ? "1" : "0");
        }

        /// <summary>
        /// Picks the DolgCode used as the person's Tn. A person with one record gets that record's
        /// DolgCode; otherwise the first record flagged IsMain wins. If no record is IsMain, the
        /// first non-IsSovm record in sorted order is used.
        /// </summary>
        private static int CalcTn(LsInfo lsInfo, IEnumerable<LsInfo> data)
        {
            var employees = data.Where(p => p.FLCode == lsInfo.FLCode).ToList();
            if (employees.Count == 1)
                return employees[0].DolgCode;
            var employee = employees.FirstOrDefault(p => p.IsMain);
            if (employee != null)
                return employee.DolgCode;
            // иначе выбираем первую запись вакансии, но не совместительства
            return employees.First(p => !p.IsSovm).DolgCode;
        }

        /// <summary>
        /// True when any account in the full account list already has this Tn.
        /// </summary>
        public static bool LsExist(ILsList lsList, int tn)
        {
            return lsList.Full.Any(ls => ls.Tn == tn);
        }

        /// <summary>
        /// Creates an account with the given Tn and department, and returns whether it was created.
        /// Non-positive arguments throw ArgumentException. It returns false, creating nothing, when
        /// the Tn is already taken or the department code is not in the department references.
        /// </summary>
        public static bool CreateLs(IKZ kzApp, int tn, int departmentCode)
        {
            if (tn < 1)
                throw new ArgumentException(string.Format("ТН сотрудника должен быть больше нуля: {0} ", tn), "tn");
            if (departmentCode < 1)
                throw new ArgumentException(string.Format("Код подразделения должен быть больше нуля: {0} ", departmentCode), "departmentCode");

            if (LsExist(kzApp.GetService<ILsList>(), tn))
                return false;
            if (!new DepartmentList(kzApp.GetService<IReferences>()).Exists(departmentCode))
                return false;

            using(var ls = kzApp.GetService<ILsList>().CreateNewLS())
            {
                // The option override lives only for this using block, so it covers both SetValue
                // calls and Save.
                using (kzApp.GetService<IOptions>().SetInMem("DnAskLSAcs", "2", "warnings"))
                {
                    // для того, чтобы не возникало вопросов. Ключ установиться в memOpt, записей в реестр не будет.
                    ls.Kch(0).SetValue(KchNum.TN, new KchValue(tn.ToString()), Consts.EmptyDate, null);
                    // Both values are written into Kch(0) at Consts.EmptyDate, and only after both
                    // are set is the account saved once.
                    ls.Kch(0).SetValue(KchNum.PodrCode, new KchValue(departmentCode.ToString()), Consts.EmptyDate, null);
                    ls.Save();
                }
            }
            
            return true;
        }

        /// <summary>
        /// Builds one KchInfo per row. For each row it also formats the length-of-service string
        /// and both addresses through a script IAdres object, and formats the document text through
        /// a script IPasport object. Unlike GetLsData, it keeps DataRogd and DocDate as trimmed
        /// strings without checking them.
        /// </summary>
        public static List<KchInfo> GetKchData(DataTable table, IScriptService scriptService)
        {
            if (!table.Columns.Contains("FLCode") || !table.Columns.Contains("FIO")
                || !table.Columns.Contains("INN") ||
                !table.Columns.Contains("SNILS") ||
                !table.Columns.Contains("DataRogd") || !table.Columns.Contains("MestRogd")
                || !table.Columns.Contains("Pol") || !table.Columns.Contains("AdresR") ||
                !table.Columns.Contains("AdresF") || !table.Columns.Contains("PhoneM") ||
                !table.Columns.Contains("PhoneH")
                || !table.Columns.Contains("PhoneW") || !table.Columns.Contains("DocCode") ||
                !table.Columns.Contains("DocName") || !table.Columns.Contains("DocSeria") ||
                !table.Columns.Contains("DocNumber") || !table.Columns.Contains("DocDate") ||
                !table.Columns.Contains("DocKem") || !table.Columns.Contains("DocPodr") ||
                !table.Columns.Contains("ZPPROJ") || !table.Columns.Contains("CARDNUM") ||
                !table.Columns.Contains("Stag"))
            {
                throw new Exception("Не удалось найти кадровые данные");
            }

            var data = new List<KchInfo>();

            foreach (DataRow row in table.Rows)
            {
                var flcode = StringHelper.MyToInt(row["FLCode"].ToString());
                var fullname = row["FIO"].ToString().TrimEnd();
                var inn = row["INN"].ToString().TrimEnd();
                var snils = row["SNILS"].ToString().TrimEnd();
                var dataRogd = row["DataRogd"].ToString().TrimEnd();
                var mestoRogd = row["MestRogd"].ToString().TrimEnd();
                // Keeps only the first character of Pol, or an empty string when the value is
                // empty.
                var pol = row["Pol"].ToString().Length < 1 ? "" : row["Pol"].ToString().Substring(0, 1);
                var phoneM = row["PhoneM"].ToString().TrimEnd();
                var phoneW = row["PhoneW"].ToString().TrimEnd();
                var phoneH = row["PhoneH"].ToString().TrimEnd();

                var docCode = row["DocCode"].ToString().TrimEnd().ToInt();
                var docName = row["DocName"].ToString().TrimEnd();
                var docSeria = row["DocSeria"].ToString().TrimEnd();
                var docNumber = row["DocNumber"].ToString().TrimEnd();
                var docDate = row["DocDate"].ToString().TrimEnd();
                var docKem = row["DocKem"].ToString().TrimEnd();
                var docPodr = row["DocPodr"].ToString().TrimEnd();
                var stagBl = "";
                // Stag is expected as "startDate;months;cardNum". For example, "<date>;27;5" gives
                // 27/12 = 2 years and 27%12 = 3 months, so the result is "<formatted date>;2 3 5".
                // If there are fewer than three parts or the start date is invalid, StagBl stays
                // empty.
                var stags = row["Stag"].ToString().TrimEnd().Split(';');
                if (stags.Length >= 3)
                {
                    var stagBegDate = stags[0].ToKDate();
                    if (stagBegDate.IsValid())
                    {
                        var periodInMonth = stags[1].ToInt();
                        var years = periodInMonth / 12;
                        var months = periodInMonth % 12;
                        var cardNum = stags[2].ToInt();
                        stagBl = string.Format("{0};{1} {2} {3}", stagBegDate.ToKDateString(), years, months, cardNum);
                    }
                }

                var bankName = row["ZPPROJ"].ToString().TrimEnd();
                var bankCardNumber = row["CARDNUM"].ToString().TrimEnd();

                // A new IAdres is created for each row and reused for both the actual and the
                // registration address. This works because GetAdres re-initialises it with each
                // value.
                var adres = scriptService.CreateScriptObject<IAdres>();
                adres.CodePage = TCodePage.cp1251;
                var adresFact = row["AdresF"].ToString().TrimEnd();
                if (adresFact.Length > 0)
                    adresFact = GetAdres(adres, adresFact);

                var adresReg = row["AdresR"].ToString().TrimEnd();
                if (adresReg.Length > 0)
                    adresReg = GetAdres(adres, adresReg);

                var pasport = scriptService.CreateScriptObject<IPasport>();
                // Здесь кодовая страница для документов та же что и для адресов
                pasport.CodePage = TCodePage.cp1251;

                pasport.SetCodDoc(docCode);
                pasport.SetNumber(docNumber);
                pasport.SetSeries(docSeria);
                pasport.SetWhen(docDate);
                // Issuer and subdivision are joined with a single space, so the space is there
                // even when one of them is empty.
                pasport.SetWho(docKem + " " + docPodr);
                var paspText = pasport.GetPasport("Д_НАЗВ");


                data.Add(new KchInfo
                             {
                                 FLCode = flcode,
                                 Fio = fullname,
                                 Inn = inn,
                                 BankName = bankName,
                                 BankCardNumber = bankCardNumber,
                                 Snils = snils,
                                 DataRogd = dataRogd,
                                 Pol = pol,
                                 AdresFact = adresFact,
                                 AdresReg = adresReg,
                                 PhoneHome = phoneH,
                                 PhoneMobile = phoneM,
                                 PhoneWork = phoneW,
                                 DocCode = docCode,
                                 DocName = docName,
                                 DocSeria = docSeria,
                                 DocNumber = docNumber,
                                 DocDate = docDate,
                                 DocKem = docKem,
                                 DocPodrCode = docPodr,
                                 Pasport = paspText,
                                 MestoRogd = mestoRogd,
                                 StagBl = stagBl
                             });
            }
            return data;
        }

        /// <summary>
        /// Returns an empty string when the comma-separated address has fewer than five parts. A
        /// leading country part equal to "РОССИЯ", matched in any case, is cut off before the rest
        /// is parsed. If the parsed postal index is not a positive number, the index is set to 0
        /// before the full address is read.
        /// </summary>
        private static string GetAdres(IAdres adres, string value)
        {
            var adresArray = value.Split(',');
            var len = adresArray.Length;
            if (len < 5)
                return "";
            if (string.Compare("РОССИЯ", adresArray[0], System.StringComparison.InvariantCultureIgnoreCase) == 0)
                value = value.Substring(value.IndexOf(",") + 1);
            adres.Initial(value, 0);
            var fullAdres = adres.GetAdres("ПОЛН_АДРЕС", "ПРОСТО");
            var padres = adres.GetAdres("П_АДРЕС", "ПРОСТО");
            if (adres.GetAdres("ИНДЕКС", "ПРОСТО").ToInt() == 0)
                adres.SetIndex(0);
            var res = adres.GetAdres("ПОЛН_АДРЕС", "ПРОСТО");
            return res;
        }

        /// <summary>
        /// Maps each timesheet row to a TabelInfo. A row with an invalid Date shows a modal error
        /// naming the person and is then skipped, so a file with many bad dates shows one dialog
        /// per row. Hours must be a double, or the cast throws.
        /// </summary>
        static public List<TabelInfo> GetTabelData(DataTable table)
        {
            if (!table.Columns.Contains("DolgCode") || !table.Columns.Contains("DOLGGUID")
                || !table.Columns.Contains("FLCode") || !table.Columns.Contains("Fio") ||
                !table.Columns.Contains("Date") || !table.Columns.Contains("SNILS")
                || !table.Columns.Contains("Sim") || !table.Columns.Contains("Hours") ||
                !table.Columns.Contains("FullName"))
            {
                throw new Exception("Не удалось найти данные о табеле");
            }

            var data = new List<TabelInfo>();

            foreach (DataRow row in table.Rows)
            {
                var dolgCode = StringHelper.MyToInt(row["DolgCode"].ToString());
                var dolgGuid = row["DOLGGUID"].ToString().TrimEnd();
                var flCode = StringHelper.MyToInt(row["FLCode"].ToString());

                var fio = row["Fio"].ToString().TrimEnd();
                var date = row["Date"].ToString().TrimEnd();

                if (date.ToKDate().IsValid() == false)
                {
                    MsgBox.ShowError("Для " + fio + " неверно передана дата: " + date, (string)null, MessageBoxButton.OK, MessageBoxResult.None);
                    continue;
                }
                var snils = row["SNILS"].ToString().TrimEnd();

                var sim = row["Sim"].ToString().TrimEnd();
                var hours = (double)row["Hours"];
                var fullname = row["FullName"].ToString().TrimEnd();

                data.Add(new TabelInfo
                {
                    FLCode = flCode,
                    DolgCode = dolgCode,
                    DolgGuid = dolgGuid,
                    Fio = fio,
                    Snils = snils,
                    Sim = sim,
                    Date = date,
                    Hours = hours,
                    FullName = fullname
                });
            }
            return data;
        }

        /// <summary>
        /// Reads accrued sums and resolves their codes through script functions. Once every row is
        /// read, it fills the main source and then the main object. Any exception is written to the
        /// console and rethrown with its original stack trace.
        /// </summary>
        public static List<SummInfo> GetSummData(DataTable table, IScriptService scriptService)
        {
            try
            {
                if (!table.Columns.Contains("FLCode") || !table.Columns.Contains("DolgCode")
                    || !table.Columns.Contains("Fio") || !table.Columns.Contains("SNILS") ||
                    !table.Columns.Contains("NUNAME") || !table.Columns.Contains("ISTNAME") ||
                    !table.Columns.Contains("SUMM")
                    || !table.Columns.Contains("MNACH") || !table.Columns.Contains("MPRIN"))
                {
                    throw new Exception("Не удалось найти данные о суммах");
                }

                var scriptHelper = new ScriptHelper(scriptService);
                var res = new List<SummInfo>();
                foreach (DataRow row in table.Rows)
                {
                    var nuName = row["NUNAME"].ToString().TrimEnd();
                    var summ = (double)row["SUMM"];
                    var istName = row["ISTNAME"].ToString().TrimEnd();
                    // Rows with a zero sum, or whose accrual or source name equals one of the two
                    // fixed names, are dropped before any script call is made.
                    if (nuName == "Перенос задолженности" || Math.Abs(summ) < double.Epsilon || istName == "Бюджетное финансирование")
                        continue;
                    var flCode = StringHelper.MyToInt(row["FLCode"].ToString());
                    var dolgCode = StringHelper.MyToInt(row["DolgCode"].ToString());
                    var fio = row["Fio"].ToString().TrimEnd();
                    var snils = row["SNILS"].ToString().TrimEnd();
                    // Month of accrual and payment month become absolute month numbers, or -1 when
                    // the date is invalid.
                    var mPrin = row["MPRIN"].ToString().ToKDate().IsValid()
                                    ? row["MPRIN"].ToString().ToKDate().ToAbsMonth()
                                    : -1;
                    var mNach = row["MNACH"].ToString().ToKDate().IsValid()
                                    ? row["MNACH"].ToString().ToKDate().ToAbsMonth()
                                    : -1;


                    // The script is called three times per row. The object lookup also takes the
                    // position and person codes, not just the source name.
                    var istCode = scriptHelper.Call<int>("DefineIstCode", istName);
                    var objCode = scriptHelper.Call<int>("DefineObjCode", istName, dolgCode, flCode);
                    var nuCode = scriptHelper.Call<int>("DefineNuCode", nuName);

                    res.Add(new SummInfo { FLCode = flCode, DolgCode = dolgCode, Fio = fio, Snils = snils, Summ = summ, IstCode = istCode, ObjCode = objCode, MPrin = mPrin, MNach = mNach, NuCode = nuCode, NuName = nuName });
                }
                FillMainSrc(res, scriptHelper);
                FillMainObj(res, scriptHelper);
                return res;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Sets DolgnMainObjCode for every record, computing each position's main object only once
        /// and caching it by DolgCode. If progress.Increment returns true, the loop stops, and any
        /// later records keep their default object code.
        /// </summary>
        private static void FillMainObj(List<SummInfo> res, ScriptHelper script)
        {
            var dolgnObjects = new Dictionary<int, int>();
            using (var progress = new Progress((uint)res.Count, "Вычисляем итоговый объект..", ProgressFlags.None, null))
            {
                foreach (var summInfo in res)
                {
                    if (progress.Increment())
                        break;
                    if (dolgnObjects.ContainsKey(summInfo.DolgCode) == false)
                    {
                        // The group always contains the current record, so CalcDolgnMainObj_Impl
                        // never receives an empty list. It adds the key, so the TryGetValue below
                        // finds it.
                        var dolgnData = res.Where(p => p.DolgCode == summInfo.DolgCode).ToList();
                        CalcDolgnMainObj_Impl(dolgnData, script, dolgnObjects);
                    }
                    int dolgnObj;
                    dolgnObjects.TryGetValue(summInfo.DolgCode, out dolgnObj);
                    summInfo.DolgnMainObjCode = dolgnObj;
                }
            }
        }

        /// <summary>
        /// Sets two values for every record. LsMainSrc is each person's main source, cached by
        /// FLCode, and DolgnMainSrcCode is each position's main source, cached by DolgCode. The
        /// ContainsKey checks keep the Impl methods from adding a key twice, which Dictionary.Add
        /// would reject.
        /// </summary>
        private static void FillMainSrc(List<SummInfo> res, ScriptHelper script)
        {
            var lsSources = new Dictionary<int, int>();
            var dolgnSources = new Dictionary<int, int>();

            using (var progress = new Progress((uint)res.Count, "Вычисляем итоговый источник..", ProgressFlags.None, null))
            {
                foreach (var summInfo in res)
                {
                    if (progress.Increment())
                        break;
                    if (lsSources.ContainsKey(summInfo.FLCode) == false)
                    {
                        var lsData = res.Where(p => p.FLCode == summInfo.FLCode).ToList();
                        CalcMainSrc_Impl(lsData, script, lsSources);
                    }
                    int lsSrc;
                    lsSources.TryGetValue(summInfo.FLCode, out lsSrc);
                    summInfo.LsMainSrc = lsSrc;
                    if (dolgnSources.ContainsKey(summInfo.DolgCode) == false)
                    {
                        var dolgnData = res.Where(p => p.DolgCode == summInfo.DolgCode).ToList();
                        CalcDolgnMainSrc_Impl(dolgnData, script, dolgnSources);
                    }
                    int dolgnSrc;
                    dolgnSources.TryGetValue(summInfo.DolgCode, out dolgnSrc);
                    summInfo.DolgnMainSrcCode = dolgnSrc;
                }
            }
        }

        /// <summary>
        /// With a single ObjCode group, that code is used whatever its sum. Otherwise the winner is
        /// the group with the largest total of records for which script IsCodeNach returns 1. For
        /// example, object 10 with 500 and object 20 with 800 gives 20. Ties keep the earlier
        /// group, and because summMax starts at -1, the result stays -1 if every total is -1 or
        /// less.
        /// </summary>
        private static void CalcDolgnMainObj_Impl(List<SummInfo> data, ScriptHelper script, Dictionary<int, int> dolgnMainObj)
        {
            var dolgnCode = data.First().DolgCode;
            int objMax = -1;
            // IsCodeNach is called once for every record of every group, so the cost grows with
            // the number of records per position.
            var objList = data.GroupBy(p => p.ObjCode).ToList();
            if (objList.Count == 1)
                objMax = objList.First().Key;
            else
            {
                double summMax = -1;
                foreach (var obj in objList)
                {
                    var summ = obj.Where(p =>
                        script.Call<int>("IsCodeNach", (double)p.NuCode) == 1).Sum(p => p.Summ);
                    if (summ <= summMax) continue;
                    objMax = obj.Key;
                    summMax = summ;
                }
            }
            dolgnMainObj.Add(dolgnCode, objMax);
        }

        /// <summary>
        /// Same selection rule as CalcDolgnMainObj_Impl, but grouped by IstCode, giving the main
        /// source of one position.
        /// </summary>
        private static void CalcDolgnMainSrc_Impl(List<SummInfo> data, ScriptHelper script, Dictionary<int, int> dolgnMainSrc)
        {
            var dolgnCode = data.First().DolgCode;
            int srcMax = -1;

            var srcList = data.GroupBy(p => p.IstCode).ToList();
            if (srcList.Count == 1)
            {
                srcMax = srcList.First().Key;
            }
            else
            {
                double summMax = -1;
                foreach (var src in srcList)
                {
                    var summ = src.Where(p =>
                        script.Call<int>("IsCodeNach", (double)p.NuCode) == 1).Sum(p => p.Summ);
                    if (summ <= summMax) continue;
                    srcMax = src.Key;
                    summMax = summ;
                }
            }
            dolgnMainSrc.Add(dolgnCode, srcMax);
        }

        /// <summary>
        /// Same selection rule, grouped by IstCode over all records of one person. The result is
        /// stored under FLCode.
        /// </summary>
        private static void CalcMainSrc_Impl(List<SummInfo> flData, ScriptHelper script, IDictionary<int, int> flMainSrc)
        {
            var flCode = flData.First().FLCode;
            int srcMax = -1;

            var srcList = flData.GroupBy(p => p.IstCode).ToList();
            if (srcList.Count == 1)
            {
                srcMax = srcList.First().Key;
            }
            else
            {
                double summMax = -1;
                foreach (var src in srcList)
                {
                    var summ = src.Where(p =>
                        script.Call<int>("IsCodeNach", (double)p.NuCode) == 1).Sum(p => p.Summ);
                    if (summ <= summMax) continue;
                    srcMax = src.Key;
                    summMax = summ;
                }
            }
            flMainSrc.Add(flCode, srcMax);
        }

        /// <summary>
        /// Converts deduction rows into dated records that each hold the full set of deductions in
        /// effect from that date. Invalid DB or DE values become Consts.EmptyDate, and rows whose
        /// begin date is after their end date are dropped. Only the part of VICHCODE before the
        /// first '/' is kept as the code.
        /// </summary>
        public static List<NdflDeductionInfo> GetNdflDeduction(DataTable table)
        {
            if (!table.Columns.Contains("FLCode") || !table.Columns.Contains("Fio")
                || !table.Columns.Contains("SNILS") || !table.Columns.Contains("VICHCODE") ||
                !table.Columns.Contains("VICHCNT") || !table.Columns.Contains("DB") ||
                !table.Columns.Contains("DE"))
            {
                throw new Exception("Не удалось найти данные о суммах");
            }
            var rawData = new List<NdflDeductInfo>();
            foreach (DataRow row in table.Rows)
            {
                var dateBeg = row["DB"].ToString().ToKDate().IsValid()
                                  ? row["DB"].ToString().ToKDate()
                                  : Consts.EmptyDate;
                var dateEnd = row["DE"].ToString().ToKDate().IsValid()
                                  ? row["DE"].ToString().ToKDate()
                                  : Consts.EmptyDate;
                if (dateBeg > dateEnd)
                {
                    continue;
                }
                
                rawData.Add(new NdflDeductInfo
                {
                    FLCode = StringHelper.MyToInt(row["FLCode"].ToString()),
                    Fio = row["Fio"].ToString().TrimEnd(),
                    Snils = row["SNILS"].ToString().TrimEnd(),
                    DeductionCode = row["VICHCODE"].ToString().Split('/')[0].ToInt(),
                    DeductionCount = row["VICHCNT"].ToString().ToInt(),
                    DateBeg = dateBeg,
                    DateEnd = dateEnd
                });
            }

            var res = new List<NdflDeductionInfo>();

            // Within each person and begin date, records are visited from latest to earliest end
            // date while value collects "count,code" pairs joined by ';'. Before a record's pair
            // is added, a record is emitted at its end boundary, which is the date built from
            // DateEnd's year, month and CountDay(), plus one day. That emitted record carries only
            // the pairs of later-ending deductions. Example: A(1,126) ends later than B(2,127).
            // This emits A's boundary with "", then B's boundary with "1,126", and finally the
            // begin date with "1,126;2,127".
            foreach (var d1 in rawData.GroupBy(p => p.FLCode))
            {
                foreach (var d2 in d1.GroupBy(p => p.DateBeg))
                {
                    string value = "";
                    bool isFirst = true;
                    var usedDates = new List<DateTime>();
                    foreach (var d3 in d2.OrderByDescending(p => p.DateEnd))
                    {
                        // usedDates makes sure each end boundary is emitted only once. A second
                        // record with the same end date still adds its pair to value, but creates
                        // no extra boundary. Invalid end dates create no boundary.
                        if (d3.DateEnd.IsValid() && usedDates.Contains(d3.DateEnd) == false)
                        {
                            usedDates.Add(d3.DateEnd);
                            res.Add(new NdflDeductionInfo
                                        {
                                            FLCode = d3.FLCode,
                                            Fio = d3.Fio,
                                            Snils = d3.Snils,
                                            DateBeg =
                                                new DateTime(d3.DateEnd.Year, d3.DateEnd.Month,
                                                             d3.DateEnd.CountDay()).AddDays(1).ToKDateString(),
                                            Value = value
                                        });
                        }
                        if (isFirst)
                            isFirst = false;else value += ";";
                        value += string.Format("{0},{1}", d3.DeductionCount, d3.DeductionCode);
                    }
                    // The record at the group's begin date carries every pair in the group. It
                    // takes Fio and Snils from the person's first raw record.
                    res.Add(new NdflDeductionInfo
                                {
                                    FLCode = d1.Key,
                                    Fio = d1.First().Fio,
                                    Snils = d1.First().Snils,
                                    DateBeg = d2.Key.ToKDateString(),
                                    Value = value
                                });
                }
            }
            return res;
        }

        /// <summary>
        /// Maps planned accruals one per row and resolves NuCode through the script for each row.
        /// Unlike GetSummData, rows with zero sums are kept. SUMM and Bz must hold doubles.
        /// </summary>
        public static List<PlanSummInfo> GetPlanSumm(DataTable table, IScriptService scriptService)
        {
            if (!table.Columns.Contains("FLCode") || !table.Columns.Contains("DolgCode")
                || !table.Columns.Contains("Fio") || !table.Columns.Contains("SNILS") ||
                !table.Columns.Contains("Bz") || !table.Columns.Contains("NuName") ||
                !table.Columns.Contains("SUMM"))
            {
                throw new Exception("Не удалось найти данные о плановых начислениях");
            }

            var scriptHelper = new ScriptHelper(scriptService);

            var res = new List<PlanSummInfo>();
            foreach (DataRow row in table.Rows)
            {
                var summ = (double)row["SUMM"];
                var flCode = StringHelper.MyToInt(row["FLCode"].ToString());
                var dolgCode = StringHelper.MyToInt(row["DolgCode"].ToString());
                var fio = row["Fio"].ToString().TrimEnd();
                var snils = row["SNILS"].ToString().TrimEnd();
                var nuName = row["NuName"].ToString().TrimEnd();
                var nuCode = scriptHelper.Call<int>("DefineNuCode", nuName);
                res.Add(new PlanSummInfo{FLCode = flCode, DolgCode = dolgCode, Fio = fio, NuName = nuName, NuCode = nuCode, Snils = snils, Summ = summ, Bz = (double)row["Bz"]});
            }
            return res;
        }

        /// <summary>
        /// Reads the sums used for the average-earnings calculation and skips rows whose SUMM is
        /// zero. Source and object codes are resolved through the script, as in GetSummData.
        /// </summary>
        public static List<SummSrednInfo> GetSummSredn(DataTable table, IScriptService scriptService)
        {
            if (!table.Columns.Contains("FLCode") || !table.Columns.Contains("DolgCode")
                || !table.Columns.Contains("Fio") || !table.Columns.Contains("SNILS") ||
                !table.Columns.Contains("ISTNAME") || !table.Columns.Contains("SUMM") ||
                !table.Columns.Contains("CNTDAY")
                || !table.Columns.Contains("MPRIN") || !table.Columns.Contains("NUNAME"))
            {
                throw new Exception("Не удалось найти данные для расчета среднего(отпуск)");
            }

            var scriptHelper = new ScriptHelper(scriptService);

            var res = new List<SummSrednInfo>();
            foreach (DataRow row in table.Rows)
            {
                var summ = (double)row["SUMM"];
                if (Math.Abs(summ) < double.Epsilon)
                    continue;
                var flCode = StringHelper.MyToInt(row["FLCode"].ToString());
                var dolgCode = StringHelper.MyToInt(row["DolgCode"].ToString());
                var fio = row["Fio"].ToString().TrimEnd();
                var snils = row["SNILS"].ToString().TrimEnd();
                
                var mPrin = row["MPRIN"].ToString().ToKDate().IsValid()
                                ? row["MPRIN"].ToString().ToKDate().ToAbsMonth()
                                : -1;
                var istName = row["ISTNAME"].ToString().TrimEnd();
                var istCode = scriptHelper.Call<int>("DefineIstCode", istName);
                var objCode = scriptHelper.Call<int>("DefineObjCode", istName, dolgCode, flCode);
                
                // Every record gets the fixed NuCode 86 whatever NUNAME says, while NUNAME itself
                // is kept as NuName. CNTDAY must be a double.
                res.Add(new SummSrednInfo{FLCode = flCode, DolgCode = dolgCode, Fio = fio, NuCode = 86, Snils = snils, Summ = summ, Days = (double)row["CNTDAY"], MPrin = mPrin, NuName = row["NUNAME"].ToString().TrimEnd(), IstCode = istCode, ObjCode = objCode});
            }
            return res;
        }

        /// <summary>
        /// Copies excluded periods row by row without filtering. DATEB and DATEE stay trimmed
        /// strings and are not validated.
        /// </summary>
        public static List<ExcludePeriodInfo> GetExcludePeriods(DataTable data)
        {
            if (!data.Columns.Contains("FLCode") || !data.Columns.Contains("DolgCode")
                || !data.Columns.Contains("Fio") || !data.Columns.Contains("SNILS")
                || !data.Columns.Contains("PERIODTYPE") || !data.Columns.Contains("PERIODNAME") ||
                !data.Columns.Contains("DATEB") || !data.Columns.Contains("DATEE"))
            {
                throw new Exception("Не удалось найти данные c исключаемыми периодами");
            }

            var res = new List<ExcludePeriodInfo>();
            foreach (DataRow row in data.Rows)
            {
                res.Add(new ExcludePeriodInfo{
                    FLCode = StringHelper.MyToInt(row["FLCode"].ToString()),  
                    DolgCode = StringHelper.MyToInt(row["DolgCode"].ToString()),  
                    Fio = row["Fio"].ToString().TrimEnd(),
                    Snils = row["SNILS"].ToString().TrimEnd(), 
                    PeriodType = row["PERIODTYPE"].ToString().TrimEnd(), 
                    PeriodName = row["PERIODNAME"].ToString().TrimEnd(), 
                    DateBegin = row["DATEB"].ToString().TrimEnd(), 
                    DateEnd = row["DATEE"].ToString().TrimEnd()});
            }
            return res;
        }
    }
}
