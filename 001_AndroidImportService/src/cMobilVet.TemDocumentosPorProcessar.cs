/*
 * Counts a user's client movement rows that are not yet marked integrated, over a SQL Server
 * connection built from the server, database, user and password arguments. It also declares a
 * private holder for the arguments of a database creation step.
 */
using System.Linq;
using System.Web;
using System.ServiceModel;
using System.Data;
using System.Data.SqlClient;
using System.IO.Compression;
using Ionic.Zip;
using System.Data.SQLite;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;


namespace AndroidImportService
{
    public partial class cMobilVet
    {
        public int TemDocumentosPorProcessar(string Utilizador, string s, string db, string u, string p)
        {
            SqlConnection sqlConn;
            SqlCommand cmdSQL;
            int intRetVal;

            sqlConn = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            sqlConn.Open();

            cmdSQL = new SqlCommand();
            cmdSQL.Connection = sqlConn;
            // Under SQL's comparison rules, a row whose integrado is NULL fails <>'S' and is not
            // counted.
            cmdSQL.CommandText = "Select count(*) from Vet_MovCliente with(nolock) Where utilizador=@utilizador and integrado<>'S' ";
            // With size 2, a longer Utilizador is cut to two characters before it is compared.
            cmdSQL.Parameters.Add("@utilizador", SqlDbType.NVarChar, 2).Value = Utilizador;

            // count(*) always yields one int row, so the cast holds and no matches give 0.
            intRetVal = (int)cmdSQL.ExecuteScalar();


            cmdSQL.Dispose();
            sqlConn.Close();
            sqlConn.Dispose();

            return intRetVal;
        }

        /// <summary>
        /// The string fields not set in their declarations start as null.
        /// </summary>
        private class bgwArgs_MobVet_CriaDB
        {
            public string s;
            public string db;
            public string u;
            public string p;
            public string db_filename;
            public string vendedor = "";
            public string connstrLite = "";
            public string licsrv = "";
            public string licuid = "";
            public string licpwd = "";
        }
    }
}
