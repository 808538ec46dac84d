/*
 * Reads a whole dBASE table into a DataTable through the Jet 4.0 OLE DB provider, which takes the
 * directory as the data source and addresses a file in it as a table. The file name is quoted with
 * the provider's identifier quotes before it goes into the select, and the using block closes the
 * connection even if Fill throws.
 */
using System.Data;
using System.Data.OleDb;

namespace TelnoVik.KZ.User.Helpers
{
    class DbfHelper
    {
        public static DataTable GetDbfData(string dir, string fileName)
        {
            DataTable tblDbf = new DataTable();

            string strConn = "Provider = Microsoft.Jet.OLEDB.4.0; Data Source = " + dir + ";Extended Properties = dBASE IV";
            using (OleDbConnection dbConn = new OleDbConnection(strConn))
            {
                dbConn.Open();

                if (dbConn.State == ConnectionState.Open)
                {
                    string tableName = new OleDbCommandBuilder().QuoteIdentifier(fileName, dbConn);
                    string strCon = "select * from " + tableName;
                    OleDbCommand dbCmd = new OleDbCommand(strCon, dbConn);
                    OleDbDataAdapter dbDap = new OleDbDataAdapter(dbCmd);
                    dbDap.Fill(tblDbf);
                    dbConn.Close();
                }
            }
            
            // If the connection did not report Open, the returned table is empty and has no
            // columns.
            return tblDbf;
        }
    }
}
