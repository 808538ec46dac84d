// Stand-in of the payroll host program (the real host is not to be had): its services over one XML
// state file (format in the README), loaded at start and written back by each Save().
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using TelnoVik.KZ.Common;
using TelnoVik.KZ.Core;
using TelnoVik.KZ.Core.Base;
using TelnoVik.KZ.Core.Internal;
using TelnoVik.KZ.Core.MyFormulator;
using TelnoVik.KZ.Forms;
using TelnoVik.KZ.OfficeInterop;

namespace TelnoVik.KZ.Data
{
    /// <summary>The host: hands out its services, as the real one does to the plug-in.</summary>
    public class KzApp : IKZ, IKTableManager, IUserInteraction
    {
        readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public KzApp(string statePath)
        {
            State = new KzState(statePath);
            var options = new Options(State);
            _services[typeof(IReferences)] = new References(State);
            _services[typeof(IEnterpriseList)] = new EnterpriseList(State);
            _services[typeof(ILsList)] = new LsList(State);
            _services[typeof(IOptions)] = options;
            _services[typeof(IScriptService)] = new ScriptService(this);
            _services[typeof(IKTableManager)] = this;
            _services[typeof(IUserInteraction)] = this;
        }

        public KzState State { get; private set; }

        public T GetService<T>()
        {
            return (T)_services[typeof(T)];
        }
    }

    public class KzState
    {
        readonly string _path;

        public KzState(string path)
        {
            _path = path;
            Root = XDocument.Load(path).Root;
        }

        public XElement Root { get; private set; }

        /// <summary>The account read last: the script machine's current account.</summary>
        public Ls CurrentLs { get; set; }

        public void Save()
        {
            Root.Document.Save(_path);
        }

        public static int Int(XElement e, string name)
        {
            return ((string)e.Attribute(name)).ToInt();
        }

        public static double Double(XElement e, string name)
        {
            return ((string)e.Attribute(name)).ToDouble();
        }

        /// <summary>A month written "MM.yyyy" as an absolute month.</summary>
        public static int Month(XElement e, string name)
        {
            return ("01." + (string)e.Attribute(name)).ToKDate().ToAbsMonth();
        }

        public int FieldNum(string pseudo)
        {
            var p = Root.Elements("pseudo").FirstOrDefault(e => (string)e.Attribute("name") == pseudo);
            if (p == null)
                throw new ArgumentException("Нет псевдонима поля: " + pseudo);
            return Int(p, "num");
        }

        public IEnumerable<Ls> Accounts()
        {
            return Root.Elements("ls").Select(e => new Ls(this, e));
        }
    }

    /// <summary>One entry of a reference: a department, source, subject or kind of accrual.</summary>
    public class RefItem : IDepartment, ISrc, ISubject, IVidInfo
    {
        public RefItem(XElement e)
        {
            E = e;
        }

        public XElement E { get; private set; }
        public int Code { get { return KzState.Int(E, "code"); } }
        public string Name { get { return (string)E.Attribute("name") ?? ""; } set { E.SetAttributeValue("name", value); } }
        public string ExtKod { get { return (string)E.Attribute("extKod") ?? ""; } set { E.SetAttributeValue("extKod", value); } }
        public string ExtCode { get { return ExtKod; } }
        public string LongName { get { return Name; } }
        public bool IsNach { get { return (string)E.Attribute("nach") == "1"; } }
    }

    public class Reference<TKey, TValue> : IReference<TKey, TValue>
    {
        readonly KzState _state;
        readonly string _name;
        bool _locked;

        public Reference(KzState state, string name)
        {
            _state = state;
            _name = name;
        }

        public IEnumerable<XElement> Items { get { return _state.Root.Elements(_name); } }

        XElement Find(IEnumerable<XElement> items, TKey key)
        {
            return items.FirstOrDefault(e => (string)e.Attribute("code") == key.ToString());
        }

        public bool ContainsKey(TKey key)
        {
            return Find(Items, key) != null;
        }

        public TValue this[TKey key]
        {
            get
            {
                TValue value;
                if (!TryGetValue(key, out value))
                    throw new KeyNotFoundException(_name + " " + key);
                return value;
            }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            var e = Find(Items, key);
            value = e == null ? default(TValue) : (TValue)(object)new RefItem(e);
            return e != null;
        }

        public IReferenceEditor<TKey, TValue> TryGetEditor()
        {
            return new Editor(this);
        }

        /// <summary>Edits a copy of the reference; Save writes it into the reference and the state file.</summary>
        class Editor : IReferenceEditor<TKey, TValue>
        {
            readonly Reference<TKey, TValue> _ref;
            readonly List<XElement> _items;

            public Editor(Reference<TKey, TValue> reference)
            {
                _ref = reference;
                Status = reference._locked ? LockStatus.Locked : LockStatus.Success;
                reference._locked = true;
                _items = reference.Items.Select(e => new XElement(e)).ToList();
            }

            public LockStatus Status { get; private set; }

            public TValue AddNew(TKey key)
            {
                var e = new XElement(_ref._name, new XAttribute("code", key));
                _items.Add(e);
                return (TValue)(object)new RefItem(e);
            }

            public TValue this[TKey key]
            {
                get
                {
                    var e = _ref.Find(_items, key);
                    if (e == null)
                        throw new KeyNotFoundException(_ref._name + " " + key);
                    return (TValue)(object)new RefItem(e);
                }
            }

            public void Save()
            {
                if (Status != LockStatus.Success)
                    throw new InvalidOperationException("Справочник заблокирован");
                _ref.Items.ToList().ForEach(e => e.Remove());
                _ref._state.Root.Add(_items.Select(e => new XElement(e)));
                _ref._state.Save();
            }

            public void Dispose()
            {
                if (Status == LockStatus.Success)
                    _ref._locked = false;
            }
        }
    }

    public class References : IReferences
    {
        public References(KzState state)
        {
            Departments = new Reference<int, IDepartment>(state, "department");
            Sources = new Reference<int, ISrc>(state, "source");
            Subjects = new Reference<int, ISubject>(state, "subject");
            Tvx = new Reference<ushort, IVidInfo>(state, "vid");
        }

        public IReference<int, IDepartment> Departments { get; private set; }
        public IReference<int, ISrc> Sources { get; private set; }
        public IReference<int, ISubject> Subjects { get; private set; }
        public IReference<ushort, IVidInfo> Tvx { get; private set; }
    }

    public class EnterpriseList : IEnterpriseList
    {
        readonly KzState _state;

        public EnterpriseList(KzState state)
        {
            _state = state;
        }

        public int BaseId { get { return KzState.Int(_state.Root, "baseId"); } }

        public IEnterprise this[int id]
        {
            get { return new Enterprise(_state.Root.Elements("enterprise").First(e => KzState.Int(e, "id") == id)); }
        }

        class Enterprise : IEnterprise
        {
            readonly XElement _e;

            public Enterprise(XElement e)
            {
                _e = e;
            }

            public string Var(string name)
            {
                return (string)_e.Elements("var").FirstOrDefault(v => (string)v.Attribute("name") == name) ?? "";
            }
        }
    }

    public class Options : IOptions
    {
        readonly KzState _state;
        readonly Dictionary<string, string> _mem = new Dictionary<string, string>();

        public Options(KzState state)
        {
            _state = state;
        }

        public int SystemMonth { get { return KzState.Month(_state.Root, "month"); } }

        public KchNum KchNumFromPseudo(string pseudo)
        {
            return (KchNum)_state.FieldNum(pseudo);
        }

        public OfficeType PreferredOffice()
        {
            return OfficeType.Excel;
        }

        /// <summary>Sets an option in memory; disposing the result restores the old value.</summary>
        public IDisposable SetInMem(string name, string value, string section)
        {
            var key = section + "\\" + name;
            string old;
            var had = _mem.TryGetValue(key, out old);
            _mem[key] = value;
            return new Restore(() =>
            {
                if (had) _mem[key] = old;
                else _mem.Remove(key);
            });
        }

        class Restore : IDisposable
        {
            readonly Action _action;

            public Restore(Action action)
            {
                _action = action;
            }

            public void Dispose()
            {
                _action();
            }
        }
    }

    public class LsList : ILsList
    {
        readonly KzState _state;

        public LsList(KzState state)
        {
            _state = state;
        }

        public IList<ILsItem> Full { get { return _state.Accounts().Cast<ILsItem>().ToList(); } }

        public IEnumerable<ILsItem> WithReadAccess()
        {
            return Full;
        }

        /// <summary>A new account; Save() adds it to the state with the Tn and department set on its card.</summary>
        public ILS CreateNewLS()
        {
            return new Ls(_state, new XElement("ls"));
        }

        public ILS ReadLS(int id, LSReadFlags flags)
        {
            var ls = _state.Accounts().First(a => a.Id == id);
            _state.CurrentLs = ls;
            return ls;
        }
    }

    public class Ls : ILS, ILsItem
    {
        readonly KzState _state;

        public Ls(KzState state, XElement e)
        {
            _state = state;
            E = e;
        }

        public XElement E { get; private set; }
        public int Id { get { return KzState.Int(E, "id"); } }
        public int Tn { get { return Kch(0).GetValue(KchNum.TN).Value.ToInt(); } }
        public int IdPodr { get { return Kch(0).GetValue(KchNum.PodrCode).Value.ToInt(); } }
        public bool GlobalSelected { get { return (string)E.Attribute("selected") == "1"; } }

        public IKch Kch(int combine)
        {
            return new Kch(_state, E, combine);
        }

        public IRowNUList RowNUList
        {
            get { return new RowNUList(E.Elements("row").Select(r => (IRowNU)new RowNU(r))); }
        }

        public IDictionary<int, IKch> IspDoljnList
        {
            get
            {
                var list = new SortedDictionary<int, IKch>();
                foreach (var n in E.Elements("kch").Select(k => KzState.Int(k, "n")).Distinct())
                    list.Add(n, Kch(n));
                return list;
            }
        }

        public void Save()
        {
            if (E.Parent == null)
            {
                E.SetAttributeValue("id", _state.Accounts().Select(a => a.Id).DefaultIfEmpty(0).Max() + 1);
                _state.Root.Add(E);
            }
            _state.Save();
        }

        public void Dispose()
        {
        }
    }

    public class Kch : IKch
    {
        readonly KzState _state;
        readonly XElement _ls;
        readonly int _combine;

        public Kch(KzState state, XElement ls, int combine)
        {
            _state = state;
            _ls = ls;
            _combine = combine;
        }

        XElement Card(bool create)
        {
            var card = _ls.Elements("kch").FirstOrDefault(k => KzState.Int(k, "n") == _combine);
            if (card == null && create)
            {
                card = new XElement("kch", new XAttribute("n", _combine));
                _ls.Add(card);
            }
            return card;
        }

        XElement Field(KchNum num, bool create)
        {
            var card = Card(create);
            var field = card == null ? null : card.Elements("f").FirstOrDefault(f => KzState.Int(f, "n") == (int)num);
            if (field == null && create)
            {
                field = new XElement("f", new XAttribute("n", (int)num));
                card.Add(field);
            }
            return field;
        }

        /// <summary>The field's value, "" when unset.</summary>
        public KchValue GetValue(KchNum num)
        {
            return new KchValue((string)Field(num, false));
        }

        public void SetValue(KchNum num, KchValue value, DateTime date, string reason)
        {
            Field(num, true).Value = value.Value;
        }

        public string GetFIO()
        {
            return GetValue((KchNum)_state.FieldNum("FIO")).Value;
        }
    }

    public class RowNUList : List<IRowNU>, IRowNUList
    {
        public RowNUList(IEnumerable<IRowNU> rows) : base(rows)
        {
        }
    }

    public class RowNU : IRowNU
    {
        public RowNU(XElement e)
        {
            IntCode = (ushort)KzState.Int(e, "code");
            Code = new NuCode { Vid = IntCode };
            Src = KzState.Int(e, "src");
            Subject = KzState.Int(e, "subject");
            IspDoljn = KzState.Int(e, "combine");
            BaseValue = KzState.Double(e, "base");
            DateBeg = ((string)e.Attribute("beg")).ToKDate();
            DateEnd = ((string)e.Attribute("end")).ToKDate();
            SumVect = e.Elements("sum").Select(s => new SumElem
            {
                m = KzState.Month(s, "m"),
                mv = KzState.Month(s, "mv"),
                Sum = KzState.Double(s, "sum"),
                rv = KzState.Double(s, "rv")
            }).ToList();
        }

        public ushort IntCode { get; private set; }
        public NuCode Code { get; private set; }
        public int Src { get; private set; }
        public int Subject { get; private set; }
        public int IspDoljn { get; private set; }
        public double BaseValue { get; private set; }
        public DateTime DateBeg { get; private set; }
        public DateTime DateEnd { get; private set; }
        public IList<SumElem> SumVect { get; private set; }
    }
}
