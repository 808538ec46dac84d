// Stand-in of the payroll host program's script machine and script objects (the real host is not
// to be had). It is no script language: it runs only the statement forms the plug-in's blocks use
// (declarations, calls that may write into a named variable, return), and its functions compute
// from the state: the host's own and those of the customer's scripts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TelnoVik.KZ.Classes;
using TelnoVik.KZ.Common;
using TelnoVik.KZ.Core;
using TelnoVik.KZ.Data;
using XMachineLib;

namespace TelnoVik.KZ.Core.MyFormulator
{
    public enum TCodePage
    {
        cp866,
        cp1251
    }

    public class ScriptService : IScriptService
    {
        readonly KzApp _kz;
        XMachine _xMachine;

        public ScriptService(KzApp kz)
        {
            _kz = kz;
        }

        public IXMachine GetXMachine()
        {
            return _xMachine ?? (_xMachine = new XMachine(_kz));
        }

        public T CreateScriptObject<T>()
        {
            if (typeof(T) == typeof(IAdres))
                return (T)(object)new Adres();
            if (typeof(T) == typeof(IPasport))
                return (T)(object)new Pasport(_kz.State);
            throw new NotSupportedException("Нет объекта скрипта " + typeof(T).Name);
        }

        /// <summary>Windows text as DOS text: each char carries one code page 866 byte read through 1251.</summary>
        public static string ToDos(string text)
        {
            return Encoding.GetEncoding(1251).GetString(Encoding.GetEncoding(866).GetBytes(text ?? ""));
        }

        public static string FromDos(string text)
        {
            return Encoding.GetEncoding(866).GetString(Encoding.GetEncoding(1251).GetBytes(text ?? ""));
        }
    }

    public class XMachine : IXMachine
    {
        readonly KzApp _kz;
        readonly Dictionary<string, Func<object[], object>> _functions;

        public XMachine(KzApp kz)
        {
            _kz = kz;
            _functions = new Dictionary<string, Func<object[], object>>
            {
                { "poiskbzm", PoiskBzm },
                { "GetKchDoljn", a => { a[0] = Cut(ScriptService.ToDos(Field(Current.Kch(Int(a[3])), "DolgName")), Int(a[1]) - 1); return 1.0; } },
                { "KDateFromInt_LastDay", a => Int(a[0]).AbsMonthToDate().ToLastDayInMonth() },
                { "OemToAnsi", a => ScriptService.FromDos((string)a[0]) },
                { "DefineKEmploy", a => Field(Current.Kch(Int(a[0])), "Stavka").Replace(',', '.').ToDouble() },
                { "DefineIstCode", a => Code(Items("source"), (string)a[0]) },
                { "DefineNuCode", a => Code(Items("vid"), (string)a[0]) },
                { "DefineObjCode", DefineObjCode },
                { "IsCodeNach", a => Items("vid").Any(e => KzState.Int(e, "code") == Int(a[0]) && new RefItem(e).IsNach) ? 1 : 0 },
                { "UserGetNrv", UserGetNrv },
                { "FillAdditionalData", FillAdditionalData }
            };
        }

        IEnumerable<System.Xml.Linq.XElement> Items(string name)
        {
            return _kz.State.Root.Elements(name);
        }

        Ls Current
        {
            get
            {
                if (_kz.State.CurrentLs == null)
                    throw new InvalidOperationException("Нет текущего лицевого счета");
                return _kz.State.CurrentLs;
            }
        }

        static int Int(object value)
        {
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        static string Cut(string text, int size)
        {
            return size >= 0 && text.Length > size ? text.Substring(0, size) : text;
        }

        string Field(IKch kch, string pseudo)
        {
            return kch.GetValue((KchNum)_kz.State.FieldNum(pseudo)).Value;
        }

        static int Code(IEnumerable<System.Xml.Linq.XElement> items, string name)
        {
            var item = items.Select(e => new RefItem(e)).FirstOrDefault(e => e.Name == name);
            return item == null ? -1 : item.Code;
        }

        /// <summary>poiskbzm(code, month, v, flag): v is the base value of the current account's row with that code valid in that month (0: the system month).</summary>
        object PoiskBzm(object[] a)
        {
            var code = Int(a[0]);
            var month = Int(a[1]) == 0 ? _kz.GetService<IOptions>().SystemMonth : Int(a[1]);
            var row = Current.RowNUList.FirstOrDefault(r => r.IntCode == code && r.DateEnd.IsValid() && r.DateEnd.ToAbsMonth() >= month
                                                            && (!r.DateBeg.IsValid() || r.DateBeg.ToAbsMonth() <= month));
            a[2] = row == null ? 0.0 : row.BaseValue;
            return row == null ? 0.0 : 1.0;
        }

        /// <summary>The account whose FLCode field is flCode, and its combine whose DolgCode field holds dolgCode.</summary>
        bool FindCombine(int flCode, int dolgCode, out Ls account, out int combine)
        {
            foreach (var ls in _kz.State.Accounts().Where(l => Field(l.Kch(0), "FLCode").ToInt() == flCode))
                foreach (var c in ls.IspDoljnList.Where(c => Field(c.Value, "DolgCode").Split(';').Any(d => d.ToInt() == dolgCode)))
                {
                    account = ls;
                    combine = c.Key;
                    return true;
                }
            account = null;
            combine = 0;
            return false;
        }

        /// <summary>DefineObjCode(istName, dolgCode, flCode): the subject of that person's row for that position and source, else -1.</summary>
        object DefineObjCode(object[] a)
        {
            Ls ls;
            int combine;
            var src = Code(Items("source"), (string)a[0]);
            if (!FindCombine(Int(a[2]), Int(a[1]), out ls, out combine))
                return -1;
            var row = ls.RowNUList.FirstOrDefault(r => r.IspDoljn == combine && r.Src == src);
            return row == null ? -1 : row.Subject;
        }

        /// <summary>UserGetNrv(yyyymm.dd, combine, kind): the working days, Monday to Friday, of that month.</summary>
        static object UserGetNrv(object[] a)
        {
            var yyyymm = (int)Math.Floor(Convert.ToDouble(a[0], CultureInfo.InvariantCulture));
            var first = new DateTime(yyyymm / 100, yyyymm % 100, 1);
            return (double)Enumerable.Range(0, first.CountDay()).Select(d => first.AddDays(d))
                .Count(d => d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday);
        }

        /// <summary>FillAdditionalData(row): sets the row's Tn, DepartmentCode and CombineId from the matching account.</summary>
        object FillAdditionalData(object[] a)
        {
            var row = a[0];
            var type = row.GetType();
            Ls ls;
            int combine;
            if (FindCombine(Int(type.GetProperty("FLCode").GetValue(row)), Int(type.GetProperty("DolgCode").GetValue(row)), out ls, out combine))
            {
                type.GetProperty("Tn").SetValue(row, ls.Tn);
                type.GetProperty("DepartmentCode").SetValue(row, ls.IdPodr);
                type.GetProperty("CombineId").SetValue(row, combine);
            }
            return null;
        }

        public object CreateBlock(string source)
        {
            return new Block(source);
        }

        /// <summary>Runs the block with the name/value pairs of args bound, and mtek bound to the system month.</summary>
        public object Evaluate(object source, params object[] args)
        {
            var block = source as Block ?? new Block((string)source);
            var vars = new Dictionary<string, object> { { "mtek", _kz.GetService<IOptions>().SystemMonth } };
            for (var i = 0; i + 1 < args.Length; i += 2)
                vars[(string)args[i]] = args[i + 1];
            foreach (var statement in block.Statements)
            {
                if (statement.StartsWith("double "))
                    vars[statement.Substring(7).Trim()] = 0.0;
                else if (statement.StartsWith("char "))
                    vars[statement.Substring(5).Split('[')[0].Trim()] = "";
                else if (statement.StartsWith("return "))
                    return Eval(statement.Substring(7), vars);
                else
                    Eval(statement, vars);
            }
            return null;
        }

        public object Call(string name, params object[] args)
        {
            Func<object[], object> function;
            if (!_functions.TryGetValue(name, out function))
                throw new MissingMethodException("XMachine", name);
            return function(args);
        }

        object Eval(string expr, Dictionary<string, object> vars)
        {
            expr = expr.Trim();
            double number;
            if (double.TryParse(expr, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return number;
            var open = expr.IndexOf('(');
            if (open < 0)
            {
                if (!vars.ContainsKey(expr))
                    throw new ArgumentException("Неизвестная переменная " + expr);
                return vars[expr];
            }
            var argTexts = Block.Split(expr.Substring(open + 1, expr.LastIndexOf(')') - open - 1), ',');
            var args = argTexts.Select(t => Eval(t, vars)).ToArray();
            var result = Call(expr.Substring(0, open).Trim(), args);
            for (var i = 0; i < args.Length; i++)
                if (vars.ContainsKey(argTexts[i].Trim()))
                    vars[argTexts[i].Trim()] = args[i];
            return result;
        }

        class Block
        {
            public Block(string source)
            {
                Statements = Split(source, ';').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            }

            public List<string> Statements { get; private set; }

            /// <summary>Splits at the separator outside parentheses.</summary>
            public static List<string> Split(string text, char separator)
            {
                var parts = new List<string>();
                var depth = 0;
                var start = 0;
                for (var i = 0; i < text.Length; i++)
                {
                    if (text[i] == '(') depth++;
                    else if (text[i] == ')') depth--;
                    else if (text[i] == separator && depth == 0)
                    {
                        parts.Add(text.Substring(start, i - start));
                        start = i + 1;
                    }
                }
                if (text.Substring(start).Trim().Length > 0)
                    parts.Add(text.Substring(start));
                return parts;
            }
        }
    }
}

namespace TelnoVik.KZ.Classes
{
    using TelnoVik.KZ.Core.MyFormulator;

    /// <summary>An address: index, region, district, city, locality, street, house, building, flat.</summary>
    public interface IAdres
    {
        TCodePage CodePage { get; set; }
        void Initial(string text, int flags);
        string GetAdres(string part, string format);
        void SetIndex(int index);
    }

    public interface IPasport
    {
        TCodePage CodePage { get; set; }
        void SetCodDoc(int code);
        void SetNumber(string number);
        void SetSeries(string series);
        void SetWhen(string date);
        void SetWho(string who);
        string GetPasport(string part);
    }

    public class Adres : IAdres
    {
        static readonly string[] Prefixes = { "", "", "", "", "", "", "д. ", "корп. ", "кв. " };
        string[] _parts = new string[9];

        public TCodePage CodePage { get; set; }

        string Out(string text)
        {
            return CodePage == TCodePage.cp866 ? ScriptService.ToDos(text) : text;
        }

        public void Initial(string text, int flags)
        {
            var parts = (text ?? "").Split(',').Select(p => p.Trim()).ToList();
            _parts = Enumerable.Range(0, 9).Select(i => i < parts.Count ? parts[i] : "").ToArray();
        }

        /// <summary>ИНДЕКС: the index; П_АДРЕС: the address without it; ПОЛН_АДРЕС: with it, unless it is 0.</summary>
        public string GetAdres(string part, string format)
        {
            if (part == "ИНДЕКС")
                return Out(_parts[0]);
            var from = part == "ПОЛН_АДРЕС" && _parts[0].ToInt() != 0 ? 0 : 1;
            if (part != "ПОЛН_АДРЕС" && part != "П_АДРЕС")
                throw new NotSupportedException(part);
            return Out(string.Join(", ", Enumerable.Range(from, 9 - from).Where(i => _parts[i].Length > 0).Select(i => Prefixes[i] + _parts[i])));
        }

        public void SetIndex(int index)
        {
            _parts[0] = index.ToString();
        }
    }

    public class Pasport : IPasport
    {
        readonly KzState _state;
        int _code;
        string _number = "", _series = "", _when = "", _who = "";

        public Pasport(KzState state)
        {
            _state = state;
        }

        public TCodePage CodePage { get; set; }
        public void SetCodDoc(int code) { _code = code; }
        public void SetNumber(string number) { _number = number; }
        public void SetSeries(string series) { _series = series; }
        public void SetWhen(string date) { _when = date; }
        public void SetWho(string who) { _who = who; }

        /// <summary>Д_НАЗВ: the document's name, series, number, date and issuer in one line.</summary>
        public string GetPasport(string part)
        {
            if (part != "Д_НАЗВ")
                throw new NotSupportedException(part);
            var doc = _state.Root.Elements("doc").FirstOrDefault(e => KzState.Int(e, "code") == _code);
            var text = string.Format("{0} серия {1} № {2} выдан {3} {4}", doc == null ? "" : (string)doc.Attribute("name"),
                _series, _number, _when, _who.Trim()).Trim();
            return CodePage == TCodePage.cp866 ? ScriptService.ToDos(text) : text;
        }
    }
}
