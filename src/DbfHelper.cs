/*
 * Reads every row of one dBASE IV table into a DataTable through the Jet OLE DB provider, with the
 * folder as the data source and the file as the table; each call opens and disposes its own
 * connection.
 */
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
            DataTable table = new DataTable();
            using (OleDbConnection connection = new OleDbConnection(string.Format("Provider = Microsoft.Jet.OLEDB.4.0; Data Source = {0};Extended Properties = dBASE IV", dir)))
            {
                connection.Open();
                if (connection.State == ConnectionState.Open)
                {
                    // Brackets quote the table name, so any ] is stripped to keep it from ending
                    // the quote early; a null name becomes empty.
                    OleDbDataAdapter adapter = new OleDbDataAdapter(new OleDbCommand(string.Format("select * from [{0}]", (fileName ?? string.Empty).Replace("]", string.Empty)), connection));
                    adapter.Fill(table);
                    connection.Close();
                }
            }
            return table;
        }
    }
}
