/*
 * Creates, reads and renames department records in the Departments reference of the IReferences
 * passed to the constructor, and sets their ExtKod. Reads query the reference directly by code.
 * Each write first checks whether the code exists, then takes an editor from TryGetEditor, changes
 * the record only when the editor's Status is LockStatus.Success, and calls Save before the using
 * block disposes the editor.
 */
using System.Windows.Forms;
using TelnoVik.KZ.Common;
using TelnoVik.KZ.Core;
using TelnoVik.KZ.Core.Reporting;
using TelnoVik.KZ.Core.Base;
using TelnoVik.KZ.OfficeInterop;
using OfficeComponents = TelnoVik.KZ.OfficeInterop;

namespace TelnoVik.KZ.User
{
    internal class DepartmentList
    {
        readonly IReferences _refs;
        public DepartmentList(IReferences refs)
        {
            this._refs = refs;
        }

        public bool Create(int code, string name)
        {
            // Create returns false for an existing code without requesting an editor, so it does
            // not change an existing department.
            if (this.Exists(code)) return false;

            using (var r = this._refs.Departments.TryGetEditor())
            {
                // If the editor is not granted, nothing is added and Create returns false; true
                // means Save has run.
                if (r.Status != LockStatus.Success)
                {
                    return false;
                }

                r.AddNew(code);
                r[code].Name = name;
                r.Save();
            }

            return true;
        }

        public bool Exists(int code)
        {
            return this._refs.Departments.ContainsKey(code);
        }

        public string GetName(int code)
        {
            // An unknown code returns an empty string instead of reading through the indexer.
            if (!this.Exists(code))
                return "";
            IReference<int, IDepartment> refer = this._refs.Departments;
            return refer[code].Name;
        }

        public void SetName(int code, string name)
        {
            // SetName and SetExternCode return without any change when the code is unknown or the
            // editor's Status is not Success; neither reports which of the two happened.
            if (!this.Exists(code))
                return;
            using (var n = this._refs.Departments.TryGetEditor())
            {
                if (n.Status != LockStatus.Success)
                {
                    return;
                }
                n[code].Name = name;
                n.Save();
            }
        }

        public void SetExternCode(int code, string extCode)
        {
            if (!this.Exists(code))
                return;
            using (IReferenceEditor<int, IDepartment> dp = this._refs.Departments.TryGetEditor())
            {
                if (dp.Status != LockStatus.Success)
                {
                    return;
                }
                dp[code].ExtKod = extCode;
                dp.Save();
            }
        }
    }
}
