// Stand-in of the payroll host program's object model (the real host is not to be had): the
// interfaces the plug-in calls, with only the members it calls. Their implementations are in
// State.cs and work on the state file.
using System;
using System.Collections.Generic;
using TelnoVik.KZ.Core.Base;
using TelnoVik.KZ.Core.Internal;
using TelnoVik.KZ.OfficeInterop;

namespace TelnoVik.KZ.Core
{
    public interface IKZ
    {
        T GetService<T>();
    }

    public interface IReferences
    {
        IReference<int, IDepartment> Departments { get; }
        IReference<int, ISrc> Sources { get; }
        IReference<int, ISubject> Subjects { get; }
        IReference<ushort, IVidInfo> Tvx { get; }
    }

    public interface IReference<TKey, TValue>
    {
        bool ContainsKey(TKey key);
        TValue this[TKey key] { get; }
        bool TryGetValue(TKey key, out TValue value);
        IReferenceEditor<TKey, TValue> TryGetEditor();
    }

    public interface IDepartment
    {
        string Name { get; set; }
        string ExtKod { get; set; }
    }

    public interface ISrc
    {
        string Name { get; }
        string ExtKod { get; }
    }

    public interface ISubject
    {
        string Name { get; }
        string ExtKod { get; }
    }

    public interface IVidInfo
    {
        string ExtCode { get; }
        string LongName { get; }
        /// <summary>True for an accrual kind, false for a deduction.</summary>
        bool IsNach { get; }
    }

    public interface IEnterprise
    {
        string Var(string name);
    }

    public interface IEnterpriseList
    {
        int BaseId { get; }
        IEnterprise this[int id] { get; }
    }

    public interface ILsItem
    {
        int Id { get; }
        int Tn { get; }
        int IdPodr { get; }
        bool GlobalSelected { get; }
    }

    [Flags]
    public enum LSReadFlags
    {
        Basic = 1,
        IspDoljnList = 2,
        Full = 0xFF
    }

    public interface ILsList
    {
        IList<ILsItem> Full { get; }
        IEnumerable<ILsItem> WithReadAccess();
        ILS CreateNewLS();
        ILS ReadLS(int id, LSReadFlags flags);
    }

    /// <summary>A personal account.</summary>
    public interface ILS : IDisposable
    {
        int Tn { get; }
        IKch Kch(int combine);
        IRowNUList RowNUList { get; }
        /// <summary>The account's combines (positions) by number, 0 being the main one.</summary>
        IDictionary<int, IKch> IspDoljnList { get; }
        void Save();
    }

    /// <summary>The card of one combine of an account: its fields by number.</summary>
    public interface IKch
    {
        KchValue GetValue(KchNum num);
        void SetValue(KchNum num, KchValue value, DateTime date, string reason);
        string GetFIO();
    }

    /// <summary>Card field numbers; any other field is reached by its number.</summary>
    public enum KchNum
    {
        TN = 1,
        PodrCode = 2,
        _30 = 30
    }

    public interface IOptions
    {
        int SystemMonth { get; }
        KchNum KchNumFromPseudo(string pseudo);
        OfficeType PreferredOffice();
        IDisposable SetInMem(string name, string value, string section);
    }

    public interface IScriptService
    {
        XMachineLib.IXMachine GetXMachine();
        T CreateScriptObject<T>();
    }

    /// <summary>The host's table manager; only passed on by the plug-in.</summary>
    public interface IKTableManager
    {
    }
}

namespace TelnoVik.KZ.Core.Base
{
    public enum LockStatus
    {
        Success,
        Locked
    }

    public interface IReferenceEditor<TKey, TValue> : IDisposable
    {
        LockStatus Status { get; }
        TValue AddNew(TKey key);
        TValue this[TKey key] { get; }
        void Save();
    }

    public class NuCode
    {
        public int Vid { get; set; }
    }

    /// <summary>One month's entry of a row: m the month it is paid in, mv the month it is for.</summary>
    public class SumElem
    {
        public int m;
        public int mv;
        public double Sum;
        public double rv;
    }

    /// <summary>A row of accruals and deductions of an account.</summary>
    public interface IRowNU
    {
        ushort IntCode { get; }
        NuCode Code { get; }
        int Src { get; }
        int Subject { get; }
        int IspDoljn { get; }
        double BaseValue { get; }
        DateTime DateBeg { get; }
        DateTime DateEnd { get; }
        IList<SumElem> SumVect { get; }
    }

    public interface IRowNUList : IEnumerable<IRowNU>
    {
    }
}

namespace TelnoVik.KZ.Core.Internal
{
    public class KchValue
    {
        public KchValue(string value)
        {
            Value = value ?? "";
        }

        public string Value { get; private set; }
    }

    public static class Consts
    {
        public static readonly DateTime EmptyDate = DateTime.MinValue;
    }
}

namespace TelnoVik.KZ.Forms
{
    /// <summary>The host's user interaction service; only passed on by the plug-in.</summary>
    public interface IUserInteraction
    {
    }
}

namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK = 0
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1
    }
}
