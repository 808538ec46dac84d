/*
 * Writes small dBASE tables into the test's own folder and runs UserClass's import jobs on them.
 * Each test checks how account, position, accrual and source names become codes and formatted
 * fields, using the state that Host copied. Summ fills the layout of SummFields with a fixed name,
 * SNILS and month dates, so a row varies only in account, position, accrual name, source name and
 * amount.
 */
using System.Linq;
using TelnoVik.KZ.User.LsData;
using Xunit;

namespace KZ.User.Tests
{
    /// <summary>The dBASE jobs that ask the host's script machine and script objects.</summary>
    public class ScriptJobTests
    {
        /// <summary>
        /// Field specs are written as name:type, using the dBASE types C (character, with a width)
        /// and N (numeric, with a width and optional decimals).
        /// </summary>
        internal static readonly string[] SummFields =
            { "FLCode:N10", "DolgCode:N10", "Fio:C60", "SNILS:C14", "NUNAME:C60", "ISTNAME:C60", "SUMM:N12.2", "MNACH:C10", "MPRIN:C10" };

        static object[] Summ(int fl, int dolg, string nu, string ist, double summ)
        {
            // Month dates are dd.MM.yyyy text. For 01.11.2026 the test expects MPrin = 2026 × 12 +
            // 10, so months are counted from zero.
            return new object[] { fl, dolg, "Иванов", "111", nu, ist, summ, "01.11.2026", "01.11.2026" };
        }

        [Fact]
        public void KchDataFormatsAddressesPassportAndStag()
        {
            using (var h = new Host())
            {
                var fields = new[]
                {
                    "FLCode:N10", "FIO:C60", "INN:C12", "SNILS:C14", "DataRogd:C10", "MestRogd:C60", "Pol:C10", "AdresR:C120", "AdresF:C120",
                    "PhoneM:C20", "PhoneH:C20", "PhoneW:C20", "DocCode:N3", "DocName:C40", "DocSeria:C10", "DocNumber:C10", "DocDate:C10",
                    "DocKem:C60", "DocPodr:C10", "ZPPROJ:C30", "CARDNUM:C20", "Stag:C30"
                };
                var path = Dbf.Write(h.Path_("kch.dbf"), fields, new object[]
                {
                    501, "Иванов Иван Иванович", "770100000001", "111", "01.01.1980", ",Москва,,,Россия", "Мужской",
                    "РОССИЯ,0,Москва,,Москва,,Тверская,1,,3", "Москва,Ленина,5", "", "", "", 21, "Паспорт", "4500", "123456",
                    "01.02.2010", "ОВД Тверской", "770-001", "Банк", "4276", "01.03.2005;30;7"
                });
                // The job returns untyped items, so the first one is cast to KchInfo.
                var kch = (KchInfo)h.User.GetKchDataList(path)[0];
                // From AdresR the country and the 0 after it are expected to be dropped and empty
                // parts skipped, and the last two filled parts get д. and кв. The three-part
                // AdresF is expected to come out empty.
                Assert.Equal("Москва, Москва, Тверская, д. 1, кв. 3", kch.AdresReg);
                Assert.Equal("", kch.AdresFact);
                Assert.Equal("Паспорт гражданина РФ серия 4500 № 123456 выдан 01.02.2010 ОВД Тверской 770-001", kch.Pasport);
                // The middle 30 is expected to be split into 2 and 6, since 30 = 2 × 12 + 6.
                Assert.Equal("01.03.2005;2 6 7", kch.StagBl);
                Assert.Equal("М", kch.Pol);
            }
        }

        [Fact]
        public void SummDataTakesCodesFromScriptsAndMainSourceFromAccruals()
        {
            using (var h = new Host())
            {
                var path = Dbf.Write(h.Path_("summ.dbf"), SummFields,
                    Summ(501, 1001, "Оклад", "Бюджет", 40000),
                    Summ(501, 1002, "Оклад", "Платные услуги", 10000),
                    Summ(501, 1002, "Аванс", "Платные услуги", 90000),
                    Summ(501, 1001, "Перенос задолженности", "Бюджет", 5),
                    Summ(501, 1001, "Оклад", "Бюджетное финансирование", 5),
                    Summ(501, 1001, "Оклад", "Бюджет", 0));
                var rows = h.User.GetSummData(path).Cast<SummInfo>().ToList();
                // Six rows are expected to yield three, so the last three rows are dropped or
                // folded in. Бюджет maps to source and object 1, Платные услуги to 2, Оклад to 196
                // and Аванс to 301.
                Assert.Equal(new[] { "1001:1:1:196", "1002:2:2:196", "1002:2:2:301" },
                    rows.Select(r => r.DolgCode + ":" + r.IstCode + ":" + r.ObjCode + ":" + r.NuCode));
                // The account's main source is expected to be 1, even though its Платные услуги
                // rows sum to 100000 against 40000 on Бюджет.
                Assert.All(rows, r => Assert.Equal(1, r.LsMainSrc));
                // Each position's own main source and object follow its rows: 1 for position 1001
                // and 2 for position 1002.
                Assert.Equal(new[] { 1, 2, 2 }, rows.Select(r => r.DolgnMainSrcCode));
                Assert.Equal(new[] { 1, 2, 2 }, rows.Select(r => r.DolgnMainObjCode));
                Assert.Equal(2026 * 12 + 10, rows[0].MPrin);
            }
        }

        [Fact]
        public void SummDataWithAnUnknownSourceIsRefused()
        {
            using (var h = new Host())
            {
                var path = Dbf.Write(h.Path_("summ.dbf"), SummFields,
                    Summ(501, 1001, "Оклад", "Бюджет", 40000),
                    Summ(502, 2001, "Оклад", "Неизвестный", 50000));
                // A single row with a source name the state doesn't know rejects the whole file.
                // The job returns null rather than the valid rows, and the message reaches
                // Console.Error, which Host captures.
                Assert.Null(h.User.GetSummData(path));
                Assert.Contains("В файле некорректные данные", h.Messages);
            }
        }

        [Fact]
        public void PlanSummNamesTheKindByItsName()
        {
            using (var h = new Host())
            {
                var path = Dbf.Write(h.Path_("plan.dbf"), new[] { "FLCode:N10", "DolgCode:N10", "Fio:C60", "SNILS:C14", "Bz:N12.2", "NuName:C60", "SUMM:N12.2" },
                    new object[] { 502, 2001, "Петров", "222", 1, "Премия", 100 },
                    new object[] { 501, 1001, "Иванов", "111", 15, "Надбавка за стаж", 6000 });
                var rows = h.User.GetPlanSumm(path).Cast<PlanSummInfo>().ToList();
                // Rows are expected in account order, with 501 before 502 although 501 was written
                // second. Надбавка за стаж resolves to 116, and the unknown Премия gives -1
                // instead of refusing the file.
                Assert.Equal(new[] { "501:116:15", "502:-1:1" }, rows.Select(r => r.FLCode + ":" + r.NuCode + ":" + r.Bz));
            }
        }

        [Fact]
        public void SummSrednScalesVacationDaysToTheMonth()
        {
            using (var h = new Host())
            {
                var path = Dbf.Write(h.Path_("sredn.dbf"),
                    new[] { "FLCode:N10", "DolgCode:N10", "Fio:C60", "SNILS:C14", "ISTNAME:C60", "SUMM:N12.2", "CNTDAY:N6.2", "MPRIN:C10", "NUNAME:C60" },
                    new object[] { 501, 1001, "Иванов", "111", "Бюджет", 20000, 15, "01.11.2026", "Для расчета отпуска" },
                    new object[] { 501, 1002, "Иванов", "111", "Платные услуги", 3000, 10, "01.11.2026", "Для расчета БЛ" },
                    new object[] { 502, 2001, "Петров", "222", "Бюджет", 0, 5, "01.11.2026", "Для расчета отпуска" });
                var rows = h.User.GetSummSrednInfo(path).Cast<SummSrednInfo>().ToList();
                // The 15 vacation days are expected to become 14.65, the 10 БЛ days stay as they
                // are, and the zero-amount row yields nothing.
                Assert.Equal(new[] { 14.65, 10 }, rows.Select(r => r.DaysForCalc));
                Assert.Equal(new[] { "1:1", "2:2" }, rows.Select(r => r.IstCode + ":" + r.ObjCode));
            }
        }
    }
}
