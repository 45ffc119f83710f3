/*
 * Answers two requests of the import service: listing the available servers and producing a
 * customer database. The MainMod.iFTPConnectionType setting decides the path. In WebService mode,
 * servers come from MainMod.GetWelraNorServers and the data from SQLToVerba; otherwise, ListDBs
 * asks SQL Server and ProcessaSQL does nothing. Both methods return 0 or -1 and pass their text
 * through the ref result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Drawing.Printing;


namespace AndroidImportService
{
    class clsFTP
    {
        public clsFTP()
        {
        }

        /// <summary>
        /// Returns 0 with result filled, or -1 with an exp_ message when the server cannot be
        /// reached or the query fails.
        /// </summary>
        public int ListDBs(ref String result)
        {
            int retVal = -1;
            if (String.Compare(MainMod.iFTPConnectionType, "WebService", true) == 0)
            {
                System.Collections.Generic.Dictionary<String, WelraNorServer> welraNorServers = MainMod.GetWelraNorServers();
                if (welraNorServers.Count > 0)
                {
                    StringBuilder returnServers = new StringBuilder();
                    foreach (KeyValuePair<string, WelraNorServer> server in welraNorServers)
                    {
                        // Each entry is the server key followed by a new GUID encrypted with
                        // itself as the key, ending in ;. The plain GUID is kept in
                        // MainMod.keysRefers under the server key.
                        string keyReference = System.Guid.NewGuid().ToString();

                        returnServers.AppendFormat("{0}{1};", server.Key, MainMod.EncryptData(keyReference, keyReference));
                        MainMod.keysRefers.Add(server.Key, keyReference);
                    }
                    result = returnServers.ToString();
                }
                else
                {
                    result = string.Empty;
                }
                retVal = 0;
            }
            else
            {
                SqlConnection conn = new SqlConnection(MainMod.ConnStrIndiv);
                try
                {
                    conn.Open();
                }
                catch
                {
                    conn.Dispose();
                    MainMod.FTPLog("processamento", "Não é possivel aceder ao Servidor.", 20);
                    result = "exp_Não é possivel aceder ao Servidor.";
                    return retVal;
                }

                try
                {
                    SqlCommand cmdListDBs = new SqlCommand();
                    cmdListDBs.Connection = conn;
                    // The procedure name runs as a text command. Each row adds Codigo and
                    // Designacao joined with no separator and followed by ;.
                    cmdListDBs.CommandText = "EuroWCL_ListServers";

                    SqlDataReader dr = cmdListDBs.ExecuteReader();
                    StringBuilder servers = new StringBuilder();

                    while (dr.Read())
                    {
                        servers.AppendFormat("{0}{1};", dr["Codigo"].ToString(), dr["Designacao"].ToString());
                    }
                    dr.Close();
                    result = servers.ToString();
                    retVal = 0;

                    dr.Dispose();
                    conn.Close();
                    conn.Dispose();
                }
                catch (Exception ex)
                {
                    MainMod.FTPLog("exp_ERRO", ex.Message, 20);
                    result = "exp_ERRO: " + ex.Message;
                    conn.Close();
                    conn.Dispose();
                }
            }

            return retVal;
        }


        /// <summary>
        /// Calls SQLToVerba only in WebService mode and then returns 0 even if result holds an exp_
        /// message. In any other mode, result is left untouched and -1 is returned.
        /// </summary>
        public int ProcessaSQL(string pp, string ContCli, string SupplierID, ref string result)
        {
            int retVal = -1;
            cWEncoMovel wEncoMovel = new cWEncoMovel();
            if (String.Compare(MainMod.iFTPConnectionType, "WebService", true) == 0)
            {
                result = wEncoMovel.SQLToVerba(pp, ContCli, SupplierID);
                retVal = 0;
            }

            return retVal;
        }
    }
}
