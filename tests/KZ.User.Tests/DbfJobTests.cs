/*
 * Checks the h.User jobs that read dBASE exports into lists. Each test writes a small table with
 * Dbf.Write, runs the job and checks the returned items, their order and any message or log left
 * behind. LsFields and Ls give the personal-account layout shared by several tests.
 */
using System;
using System.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;
using TelnoVik.KZ.User.LsData;
using Xunit;

namespace KZ.User.Tests
{
    /// <summary>The jobs that read dBASE exports into lists.</summary>
    public class DbfJobTests
    {
        internal static readonly string[] LsFields =
        {
            "FLCode:N10", "PodrCode:N5", "DolgCode:N10", "DOLGGUID:C36", "F:C30", "I:C30", "O:C30", "SNILS:C14",
            "VidDolgn:C40", "DPriem:C10", "DUvoln:C10", "DolgName:C40", "Stavka:N6.2", "GrName:C20"
        };

        /// <summary>
        /// Builds a row in LsFields order: department 1, DOLGGUID "g" plus the position code, a
        /// blank dismissal date and rate 1; only FLCode, DolgCode, surname, kind of position and
        /// SNILS vary.
        /// </summary>
        internal static object[] Ls(int fl, int dolg, string f, string vid, string snils = "111-111-111 11")
        {
            return new object[] { fl, 1, dolg, "g" + dolg, f, "Иван", "Иванович", snils, vid, "01.02.2020", "  .  .    ", "Бухгалтер", 1, "5/2" };
        }

        [Fact]
        public void DepartmentsTakeTheFirstNameOfACode()
        {
            using (var h = new Host())
            {
                var path = Dbf.Write(h.Path_("podr.dbf"), new[] { "PodrCode:N5", "PodrName:C40" },
                    new object[] { 1, "Бухгалтерия" }, new object[] { 2, "Снабжение" }, new object[] { 1, "Другое" });
                // Code 1 appears twice; only its first name "Бухгалтерия" is kept, returned as
                // "code;name" text.
                Assert.Equal(new[] { "1;Бухгалтерия", "2;Снабжение" }, h.User.GetDepartments(path).Cast<string>());

                var bad = Dbf.Write(h.Path_("bad.dbf"), new[] { "PodrCode:N5" }, new object[] { 1 });
                // A table without PodrName throws; Assert.Throws requires exactly
                // System.Exception.
                Assert.Throws<Exception>(() => h.User.GetDepartments(bad));
            }
        }

        [Fact]
        public void LsDataTakesTheMainPositionCodeAsTn()
        {
            using (var h = new Host())
            {
                var path = Dbf.Write(h.Path_("ls.dbf"), LsFields,
                    Ls(502, 2001, "Петров", "Основное место работы", "222-222-222 22"),
                    Ls(501, 1002, "Иванов", "Внутреннее совместительство"),
                    Ls(501, 1001, "Иванов", "Основное место работы"));
                // Items come back ordered by FLCode and position, and 501's internal part-time
                // position 1002 takes Tn 1001 from its main position.
                var ls = h.User.GetLsDataArrayList(path).Cast<LsInfo>().ToList();
                Assert.Equal(new[] { "501:1001:1001", "501:1002:1001", "502:2001:2001" }, ls.Select(l => l.FLCode + ":" + l.DolgCode + ":" + l.Tn));
                // Stavka stored as "1.00" reads back as 1.0; DPriem stays text.
                Assert.Equal(1.0, ls[0].Stavka);
                Assert.Equal("01.02.2020", ls[0].DPriem);
            }
        }

        [Fact]
        public void LsDataWithoutAColumnIsRefused()
        {
            using (var h = new Host())
            {
                // Take(13) drops the last column, GrName, from both fields and row; the job
                // returns null and shows a message.
                var path = Dbf.Write(h.Path_("ls.dbf"), LsFields.Take(13).ToArray(), Ls(501, 1001, "Иванов", "Основное место работы").Take(13).ToArray());
                Assert.Null(h.User.GetLsDataArrayList(path));
                Assert.Contains("Не удалось найти данные о исп.должностях", h.Messages);
            }
        }

        [Fact]
        public void TabelSkipsABadDateAndSortsByFlCode()
        {
            using (var h = new Host())
            {
                var fields = new[] { "DolgCode:N10", "DOLGGUID:C36", "FLCode:N10", "Fio:C60", "Date:C10", "SNILS:C14", "Sim:C4", "Hours:N6.2", "FullName:C60" };
                // 31.02.2026 is not a real date, so Иванов's row is dropped with a message and the
                // rest come back ordered by FLCode.
                var path = Dbf.Write(h.Path_("tabel.dbf"), fields,
                    new object[] { 3001, "g", 503, "Сидорова", "02.11.2026", "", "Я", 8, "" },
                    new object[] { 1001, "g", 501, "Иванов", "31.02.2026", "", "Я", 8, "" },
                    new object[] { 2001, "g", 502, "Петров", "03.11.2026", "", "Я", 7.5, "" });
                var rows = h.User.GetTabelData(path).Cast<TabelInfo>().ToList();
                Assert.Equal(new[] { 502, 503 }, rows.Select(r => r.FLCode));
                Assert.Equal(7.5, rows[0].Hours);
                Assert.Contains("Для Иванов неверно передана дата: 31.02.2026", h.Messages);
            }
        }

        [Fact]
        public void NdflDeductionsFormAChainOfRecords()
        {
            using (var h = new Host())
            {
                var fields = new[] { "FLCode:N10", "Fio:C60", "SNILS:C14", "VICHCODE:C20", "VICHCNT:N3", "DB:C10", "DE:C10" };
                // VICHCODE "104/Вычет" counts as code 104; the third row starts after it ends and
                // adds nothing.
                var path = Dbf.Write(h.Path_("ndfl.dbf"), fields,
                    new object[] { 501, "Иванов", "1", "104/Вычет", 1, "01.01.2026", "31.03.2026" },
                    new object[] { 501, "Иванов", "1", "126", 2, "01.01.2026", "31.12.2026" },
                    new object[] { 501, "Иванов", "1", "126", 1, "01.06.2026", "01.05.2026" });
                var rows = h.User.GetNdflDeduction(path).Cast<NdflDeductionInfo>().Select(r => r.DateBeg + "=" + r.Value);
                // Records come latest first, each listing the deductions in force from DateBeg as
                // "count,code" pairs: both from 01.01.2026, only 126 from 01.04.2026 after 104
                // ends on 31.03, none from 01.01.2027 after 126 ends.
                Assert.Equal(new[] { "01.01.2027=", "01.04.2026=2,126", "01.01.2026=2,126;1,104" }, rows);
            }
        }

        [Fact]
        public void ExcludePeriodsSortAsText()
        {
            using (var h = new Host())
            {
                var fields = new[] { "FLCode:N10", "DolgCode:N10", "Fio:C60", "SNILS:C14", "PERIODTYPE:C10", "PERIODNAME:C40", "DATEB:C10", "DATEE:C10" };
                var path = Dbf.Write(h.Path_("excl.dbf"), fields,
                    new object[] { 9, 5, "Петров", "", "1", "Отпуск", "01.11.2026", "14.11.2026" },
                    new object[] { 10, 5, "Иванов", "", "2", "Болезнь", "02.11.2026", "05.11.2026" });
                var rows = h.User.GetExcludePeriodArrayList(path).Cast<ExcludePeriodInfo>().ToList();
                // FLCode 10 precedes 9 because the sort compares them as text.
                Assert.Equal(new[] { 10, 9 }, rows.Select(r => r.FLCode));
                Assert.Equal("Болезнь", rows[0].PeriodName);
            }
        }

        [Fact]
        public void CheckDubliLogsPositionsHeldByTwoPeople()
        {
            using (var h = new Host())
            {
                // A MemoryTarget takes every log level as bare messages; the global configuration
                // is set back to null afterwards so later tests don't log into it.
                var log = new MemoryTarget { Layout = "${message}" };
                var config = new LoggingConfiguration();
                config.AddRuleForAllLevels(log);
                LogManager.Configuration = config;
                var path = Dbf.Write(h.Path_("ls.dbf"), LsFields,
                    Ls(501, 1001, "Иванов", "Основное место работы"),
                    Ls(502, 1001, "Петров", "Основное место работы"),
                    Ls(503, 2001, "Сидоров", "Основное место работы"),
                    Ls(503, 2001, "Сидоров", "Основное место работы"));
                h.User.CheckDubli(path);
                LogManager.Configuration = null;
                // Only 1001 is held by two different people; 2001 repeats for the same FLCode 503
                // and is not reported. A count line is followed by each holder's full name.
                Assert.Equal(new[] { "DolgCode:1001 - количество дублей: 2", "Иванов Иван Иванович", "Петров Иван Иванович" }, log.Logs);
                Assert.Contains("количество должностей с дублями 1", h.Messages);
            }
        }
    }
}
