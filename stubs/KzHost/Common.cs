// Stand-in of the payroll host program's helpers (the real host is not to be had): dates, numbers,
// strings, progress and message boxes, with only the members the plug-in calls.
using System;
using System.Globalization;
using System.Linq;
using TelnoVik.KZ.Core.Internal;

namespace TelnoVik.KZ.Common
{
    public static class KMath
    {
        public static double Round(double value, int digits)
        {
            return Math.Round(value, digits, MidpointRounding.AwayFromZero);
        }
    }

    public static class StringExtensions
    {
        /// <summary>0 when the text is not a number.</summary>
        public static int ToInt(this string value)
        {
            int result;
            return int.TryParse((value ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        /// <summary>0 when the text is not a number.</summary>
        public static double ToDouble(this string value)
        {
            double result;
            return double.TryParse((value ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0;
        }
    }

    public enum ProgressFlags
    {
        None,
        Common
    }

    /// <summary>The host's progress window. There is no window here, so nothing is ever cancelled.</summary>
    public class Progress : IDisposable
    {
        public Progress(uint total, string text, ProgressFlags flags = ProgressFlags.Common, object owner = null)
        {
        }

        /// <summary>True when the user cancelled.</summary>
        public bool Increment()
        {
            return false;
        }

        public bool Update(uint position)
        {
            return false;
        }

        public bool Update(string text)
        {
            return false;
        }

        public void Dispose()
        {
        }
    }
}

namespace TelnoVik.KZ.Core
{
    /// <summary>
    /// Dates of the host. An absolute month is year * 12 + month - 1; the empty date is
    /// Consts.EmptyDate.
    /// </summary>
    public static class DateTimeHelpers
    {
        static readonly string[] KDateFormats = { "dd.MM.yyyy", "d.M.yyyy" };

        /// <summary>"dd.MM.yyyy", a time may follow; anything else gives the empty date.</summary>
        public static DateTime ToKDate(this string value)
        {
            var text = (value ?? "").Trim().Split(' ')[0];
            DateTime date;
            return DateTime.TryParseExact(text, KDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                ? date
                : Consts.EmptyDate;
        }

        public static bool IsValid(this DateTime date)
        {
            return date != Consts.EmptyDate;
        }

        public static string ToKDateString(this DateTime date)
        {
            return date.IsValid() ? date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : "";
        }

        /// <summary>yyyymmdd</summary>
        public static int ToInt(this DateTime date)
        {
            return date.Year * 10000 + date.Month * 100 + date.Day;
        }

        public static int ToAbsMonth(this DateTime date)
        {
            return date.Year * 12 + date.Month - 1;
        }

        public static DateTime AbsMonthToDate(this int month)
        {
            return new DateTime(month / 12, month % 12 + 1, 1);
        }

        public static int CountDays(DateTime date)
        {
            return DateTime.DaysInMonth(date.Year, date.Month);
        }

        public static int CountDay(this DateTime date)
        {
            return CountDays(date);
        }

        public static DateTime ToLastDayInMonth(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, date.CountDay());
        }
    }
}

namespace TelnoVik.KZ.COM.Bank.Common.Helpers
{
    public static class BankStringExtensions
    {
        public static string GetDigits(this string value)
        {
            return new string((value ?? "").Where(char.IsDigit).ToArray());
        }

        /// <summary>The number the text starts with; 0 when there is none.</summary>
        public static int Atoi(this string value)
        {
            var digits = new string((value ?? "").TrimStart().TakeWhile(char.IsDigit).ToArray());
            int result;
            return int.TryParse(digits, out result) ? result : 0;
        }
    }
}

namespace usefulLib
{
    /// <summary>The host's message boxes: here the text and its kind go to standard error.</summary>
    public static class MsgBox
    {
        public static System.Windows.MessageBoxResult ShowError(string text, string caption = null,
            System.Windows.MessageBoxButton button = System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxResult result = System.Windows.MessageBoxResult.None)
        {
            Console.Error.WriteLine("ERROR: " + text);
            return System.Windows.MessageBoxResult.OK;
        }

        public static void ShowInfo(string text)
        {
            Console.Error.WriteLine("INFO: " + text);
        }
    }
}

namespace TelnoVik.KZ.Core.Reporting
{
    using System.Collections.Generic;
    using TelnoVik.KZ.Core;
    using TelnoVik.KZ.Forms;
    using TelnoVik.KZ.OfficeInterop;
    using XMachineLib;

    /// <summary>A print table of the host's scripts: text cells by column name and row.</summary>
    public interface IPrnTable
    {
        string TextS(string column, int row);
    }

    public class PrnTable : IPrnTable
    {
        readonly Dictionary<string, List<string>> _columns = new Dictionary<string, List<string>>();

        public void Add(string column, string text)
        {
            if (!_columns.ContainsKey(column))
                _columns.Add(column, new List<string>());
            _columns[column].Add(text);
        }

        public string TextS(string column, int row)
        {
            List<string> cells;
            return _columns.TryGetValue(column, out cells) && row < cells.Count ? cells[row] : "";
        }
    }

    /// <summary>The host's services handed to a report together.</summary>
    public class ManagersCommon
    {
        public ManagersCommon(IOptions options, IReferences references, IEnterpriseList enterpriseList, ILsList lsList,
            IXMachine xMachine, IKTableManager tableManager, IUserInteraction userInteraction, OfficeService officeService,
            IScriptService scriptService)
        {
            Options = options;
            References = references;
            EnterpriseList = enterpriseList;
            LsList = lsList;
            XMachine = xMachine;
            TableManager = tableManager;
            UserInteraction = userInteraction;
            OfficeService = officeService;
            ScriptService = scriptService;
        }

        public IOptions Options { get; private set; }
        public IReferences References { get; private set; }
        public IEnterpriseList EnterpriseList { get; private set; }
        public ILsList LsList { get; private set; }
        public IXMachine XMachine { get; private set; }
        public IKTableManager TableManager { get; private set; }
        public IUserInteraction UserInteraction { get; private set; }
        public OfficeService OfficeService { get; private set; }
        public IScriptService ScriptService { get; private set; }
    }
}
