using System;
using System.Data;
using System.Data.OleDb;
using System.Linq;

namespace TelnoVik.KZ.User
{
    internal class DbfHelper
    {
        public static DataTable GetDbfData(string dir, string fileName)
        {
            DataTable _dt = new DataTable();
            // The folder is the database and each file in it is a table.
            using (OleDbConnection _oleDbConnection = new OleDbConnection(string.Format("Provider = Microsoft.Jet.OLEDB.4.0; Data Source = {0};Extended Properties = dBASE IV", dir)))
            {
                _oleDbConnection.Open();
                if (_oleDbConnection.State == ConnectionState.Open)
                {
                    // Removing ']' keeps the name inside its brackets; a null name becomes empty.
                    OleDbDataAdapter _da = new OleDbDataAdapter(new OleDbCommand(string.Format("select * from [{0}]", (fileName ?? string.Empty).Replace("]", string.Empty)), _oleDbConnection));
                    _da.Fill(_dt);
                    _oleDbConnection.Close();
                }
            }
            return _dt;
        }
    }
}
