using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;

namespace AndroidImportService
{
    /// <summary>
    /// Static helpers that take plain strings and answer with plain strings. A leading "exp_" marks
    /// an error message. Success answers are Base64 data, "OK_" plus a path, or fields joined by
    /// "&lt;@&gt;".
    /// </summary>
    static public class FuncoesTemp
    {
        /// <summary>
        /// Returns the APK for appName as a Base64 string. It reads the file from the TempApk cache
        /// folder under MainMod.settingsdir, downloading it there first when it is not cached. It
        /// returns an "exp_" message when the download throws, and an empty string when no file
        /// ends up on disk.
        /// </summary>
        static public string RequestDownload(string appName, string packageVersion)
        {
            string resultado = "";

            // Spaces are stripped so the name can serve both as a file-name prefix and as the last
            // URL segment.
            appName = appName.Replace(" ","");

            string elsifurl = MainMod.GetElsifURL();

            // Dropping one trailing slash keeps the URL built below from holding a double slash,
            // so "base/" becomes "base" and the download URL later reads "base/App.apk".
            if (elsifurl.EndsWith("/"))
            {
                elsifurl = elsifurl.Substring(0, elsifurl.Length - 1);
            }

            
            string dirdown = string.Format("{0}\\{1}", MainMod.settingsdir, "TempApk");
            DirectoryInfo dirinfodown = new DirectoryInfo(dirdown);

            // Refresh makes the DirectoryInfo see the folder just created, so GetFiles below works
            // on it.
            if (!dirinfodown.Exists)
            {
                Directory.CreateDirectory(dirdown);
                dirinfodown.Refresh();
            }


            // Cached files carry the version in their name, so appName "App" and version "2.1"
            // give "App_2.1.apk".
            string newfilename = string.Format("{0}_{1}.apk", appName, packageVersion);

           
            FileInfo fisTemp = null;
            // The wildcard picks every cached APK whose name starts with appName, whatever its
            // version.
            FileInfo[] fitemp = dirinfodown.GetFiles(string.Format("{0}*.apk", appName));

            foreach (FileInfo fi in fitemp)
            {
                // An exact case-insensitive name match is reused and ends the scan, so files not
                // yet visited stay untouched.
                if (fi.Name.ToLower().Equals(newfilename.ToLower()))
                {
                    fisTemp = fi;
                    break;
                }
                else
                {
                    // Files whose lowercase name sorts before the requested one are deleted, and
                    // delete errors are ignored. With "App_2.1.apk" requested, "App_2.0.apk" is
                    // removed and "App_2.2.apk" stays. The order is plain string order, not
                    // numeric version order.
                    if (fi.Name.ToLower().CompareTo(newfilename.ToLower()) < 0)
                    {
                        try
                        {
                            File.Delete(fi.FullName);
                        }
                        catch
                        {
                        }
                    }
                }

            }


            if (fisTemp == null)
            {
                WebClient client = new WebClient();
                try
                {


                    // The server URL carries no version. Whatever the server serves now is stored
                    // under the requested version's name and is reused on later calls for that
                    // version.
                    string apkUrl = string.Format("{0}/{1}.apk", elsifurl, appName);
                    string apkFile = string.Format(string.Format("{0}\\{1}", dirinfodown.FullName, newfilename), new object[0]);
                    client.DownloadFile(apkUrl, apkFile);
                    fisTemp = new FileInfo(apkFile);

                }
                catch (Exception ex)
                {
                    // The caller gets the exception text behind the "exp_" prefix and a fixed
                    // please-try-later message, and the method returns at once.
                    resultado = string.Format("exp_Não foi possível descarregar a actualização.\r\nPor favor tente mais tarde.\r\n{0}", ex.Message);
                    return resultado;
                }
            }


            if (fisTemp != null)
            {
                if (File.Exists(fisTemp.FullName))
                {
                    // The whole file is read into memory, and the Base64 text is about four thirds
                    // of the file size.
                    byte[] binArray = File.ReadAllBytes(fisTemp.FullName);
                    resultado = Convert.ToBase64String(binArray);
                }
            }




            return resultado;
        }

        /// <summary>
        /// Runs the same cache-or-download steps as RequestDownload. On success it returns "OK_"
        /// followed by the full local path instead of the file bytes, so the caller reads the file
        /// itself.
        /// </summary>
        static public string RequestDownload_New(string appName, string packageVersion)
        {
            string resultado = "";

            appName = appName.Replace(" ", "");

            string elsifurl = MainMod.GetElsifURL();

            if (elsifurl.EndsWith("/"))
            {
                elsifurl = elsifurl.Substring(0, elsifurl.Length - 1);
            }


            string dirdown = string.Format("{0}\\{1}", MainMod.settingsdir, "TempApk");
            DirectoryInfo dirinfodown = new DirectoryInfo(dirdown);

            if (!dirinfodown.Exists)
            {
                Directory.CreateDirectory(dirdown);
                dirinfodown.Refresh();
            }


            string newfilename = string.Format("{0}_{1}.apk", appName, packageVersion);


            FileInfo fisTemp = null;
            FileInfo[] fitemp = dirinfodown.GetFiles(string.Format("{0}*.apk", appName));

            foreach (FileInfo fi in fitemp)
            {
                if (fi.Name.ToLower().Equals(newfilename.ToLower()))
                {
                    fisTemp = fi;
                    break;
                }
                else
                {
                    if (fi.Name.ToLower().CompareTo(newfilename.ToLower()) < 0)
                    {
                        try
                        {
                            File.Delete(fi.FullName);
                        }
                        catch
                        {
                        }
                    }
                }

            }


            if (fisTemp == null)
            {
                WebClient client = new WebClient();
                try
                {


                    string apkUrl = string.Format("{0}/{1}.apk", elsifurl, appName);
                    string apkFile = string.Format(string.Format("{0}\\{1}", dirinfodown.FullName, newfilename), new object[0]);
                    client.DownloadFile(apkUrl, apkFile);
                    fisTemp = new FileInfo(apkFile);

                }
                catch (Exception ex)
                {
                    resultado = string.Format("exp_Não foi possível descarregar a actualização.\r\nPor favor tente mais tarde.\r\n{0}", ex.Message);
                    return resultado;
                }
            }


            if (fisTemp != null)
            {
                if (File.Exists(fisTemp.FullName))
                {
                    // A cached "App_2.1.apk" yields "OK_" plus its full path. A missing file
                    // leaves the empty string.
                    resultado = string.Format("OK_{0}", fisTemp.FullName);
                }
            }




            return resultado;
        }

        /// <summary>
        /// Builds the update answer for one package as eight "&lt;@&gt;"-separated fields: update
        /// flag ("1" or "0"), package name, package version, parent, parent version, the database
        /// version read from Actualiza, minimum service version, and srvversion as passed in.
        /// </summary>
        static public string GetListaActualizacoes(string sqlServer, string dbName, string uid, string pwd, string packagename, string packageversion, string srvversion)
        {
            string resultado = "";


            // The trimmed, lowercased name is what service rows are matched against below.
            packagename = packagename.Trim().ToLower();

            string packagenameOUT = "";
            string packageversionOUT = "";
            string parentOUT = "";
            string parentversionOUT = "";
            int updateOut = 0;
            string srvversionupdOut = "";
            string minsrvversionOUT= "";


            try
            {
                string elsifurl = MainMod.GetElsifURL();

                // With no web-service URL configured, the answer is flag "0" and seven empty
                // fields, and neither the service nor the database is contacted.
                if (elsifurl.Trim().Length == 0)
                {

                    resultado = string.Format("{0}<@>{1}<@>{2}<@>{3}<@>{4}<@>{5}<@>{6}<@>{7}", "0", "", "", "", "", "","", "");
                    return resultado;
                    
                }


                wsActualizacoes.ActualizacoesSoapClient wsAct = MainMod.BuildWsElsifActualizacoesClient();


                DataTable dtVersoes = wsAct.GetDVersions(142536, packagename);


                // A null table skips everything below, and the method returns the empty string.
                if (dtVersoes != null)
                {
                    foreach (DataRow dr in dtVersoes.Rows)
                    {
                        // Only the first row whose name matches after trimming and lowercasing is
                        // used.
                        if (dr["packagename"].ToString().ToLower().Trim().Equals(packagename))
                        {
                            packagenameOUT = dr["packagename"].ToString();
                            packageversionOUT = dr["packageversion"].ToString();
                            parentOUT = dr["parent"].ToString();
                            parentversionOUT = dr["ParentVersion"].ToString();
                            minsrvversionOUT = dr["MinSrvVersion"].ToString();
                            break;

                        }

                    }

                    // When no row matched and the service sent a single row with a non-empty Error
                    // column, that text comes back behind "exp_". If the column is missing, the
                    // access throws and ends in the outer catch.
                    if(packagenameOUT.Trim().Length == 0)
                    {
                        if (dtVersoes.Rows.Count == 1)
                        {
                            if (dtVersoes.Rows[0]["Error"].ToString().Trim().Length != 0)
                            {
                                return string.Format("exp_{0}", dtVersoes.Rows[0]["error"].ToString());
                            }
                                
                        }
                    }

                    // The update version of the client database comes from the first row of
                    // Actualiza.Versao, on a connection built from the caller's server, database
                    // and login.
                    SqlConnection SQLConn = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
                    try
                    {
                        SQLConn.Open();

                        SqlCommand cmd = new SqlCommand();

                        cmd.CommandText = "Select Versao from Actualiza";



                        cmd.Connection = SQLConn;
                        SqlDataReader reader = cmd.ExecuteReader();
                        if (reader.Read())
                        {
                            srvversionupdOut = reader["versao"].ToString();
                        }

                        reader.Close();
                        reader.Dispose();


                        // Versao is split into three four-character slices, each run through
                        // MainMod.drint and joined with dots; "000100020003" gives the slices
                        // "0001", "0002" and "0003". A value under twelve characters, or no row at
                        // all, makes Substring throw, and the catch below returns "exp_" with the
                        // message.
                        srvversionupdOut = string.Format("{0}.{1}.{2}", MainMod.drint(srvversionupdOut.Substring(0, 4)).ToString(), MainMod.drint(srvversionupdOut.Substring(4, 4)).ToString(), MainMod.drint(srvversionupdOut.Substring(8, 4)).ToString());

                        SQLConn.Close();
                        SQLConn.Dispose();


                    }
                    catch (Exception ex)
                    {

                        return string.Format("exp_{0}", ex.Message);
                    }


                    // The flag becomes 1 when the database version is at least the parent version,
                    // as with "1.2.3" against "1.2.0".
                    if (CompareVersao(srvversionupdOut, parentversionOUT) >= 0)
                    {
                        updateOut = 1;
                    }

                    // A caller whose srvversion is below MinSrvVersion gets 0 whatever the
                    // previous check set, as with "2.0.0" against "2.1.0".
                    if(CompareVersao(srvversion, minsrvversionOUT) < 0)
                    {
                        updateOut = 0;
                    
                    }

                    // Only the text after the first semicolon is kept, so "a;b;c" becomes "b;c".
                    if (parentOUT.Contains(";"))
                    {
                        parentOUT = parentOUT.Substring(parentOUT.IndexOf(";") + 1);

                        parentOUT = parentOUT.Replace(";",";");


                    }

                    resultado = string.Format("{0}<@>{1}<@>{2}<@>{3}<@>{4}<@>{5}<@>{6}<@>{7}", updateOut.ToString(), packagenameOUT, packageversionOUT, parentOUT, parentversionOUT, srvversionupdOut, minsrvversionOUT,srvversion);


                }
                

            }

            catch (Exception ex)
            {

                // Any other exception yields the same all-empty answer with flag "0" as a missing
                // URL, not an "exp_" message.
                resultado = string.Format("{0}<@>{1}<@>{2}<@>{3}<@>{4}<@>{5}<@>{6}<@>{7}", "0", "", "","","","", "","");
            }



            return resultado;
        }

        /// <summary>
        /// Compares two version strings numerically when both parse as System.Version, so "1.10.0"
        /// ranks above "1.9.0". Otherwise it falls back to string comparison, where "1.10" ranks
        /// below "1.9" and an empty string ranks first. A lone number such as "3" does not parse as
        /// a Version, so it always takes the string path.
        /// </summary>
        private static int CompareVersao(string a, string b)
        {
            Version va, vb;
            if (Version.TryParse(a, out va) && Version.TryParse(b, out vb))
            {
                return va.CompareTo(vb);
            }
            return a.CompareTo(b);
        }
    }


    /// <summary>
    /// Plain data holder whose next number starts at "00000001" and whose other text fields start
    /// empty.
    /// </summary>
    public class Recibos_Fecho_Ini
    {
        private string m_ProxNumTabTipoMov;
        private string m_Expedicao;
        private string m_DataServer;
        private string m_Cobrador;

        public Recibos_Fecho_Ini()
        {
            ProxNumTabTipoMov = "00000001";
            Expedicao = "";
            DataServer = "";
            Cobrador = "";
        }


        public string ProxNumTabTipoMov { get => m_ProxNumTabTipoMov; set => m_ProxNumTabTipoMov = value; }
        public string Expedicao { get => m_Expedicao; set => m_Expedicao = value; }
        public string DataServer { get => m_DataServer; set => m_DataServer = value; }
        public string Cobrador { get => m_Cobrador; set => m_Cobrador = value; }
    }
    /// <summary>
    /// Plain data holder whose text fields start empty and whose three decimal amounts start at
    /// zero.
    /// </summary>
    public class Recibos_Atribuicao
    {
        private string m_Tipo;
        private string m_Numero;
        private string m_Ano;
        private string m_Data;
        private string m_DataVenc;
        private string m_AfectaCli;
        private decimal m_Valor;
        private decimal m_DescPP;
        private decimal m_Saldo;

        public Recibos_Atribuicao()
        {
            Tipo = "";
            Numero = "";
            Ano = "";
            Data = "";
            DataVenc = "";
            AfectaCli = "";
            Valor = 0;
            DescPP = 0;
            Saldo = 0;
        }

        public string Tipo { get => m_Tipo; set => m_Tipo = value; }
        public string Numero { get => m_Numero; set => m_Numero = value; }
        public string Ano { get => m_Ano; set => m_Ano = value; }
        public string Data { get => m_Data; set => m_Data = value; }
        public string DataVenc { get => m_DataVenc; set => m_DataVenc = value; }
        public string AfectaCli { get => m_AfectaCli; set => m_AfectaCli = value; }
        public decimal Valor { get => m_Valor; set => m_Valor = value; }
        public decimal DescPP { get => m_DescPP; set => m_DescPP = value; }
        public decimal Saldo { get => m_Saldo; set => m_Saldo = value; }
    }
    /// <summary>
    /// Holds one server date string, empty by default.
    /// </summary>
    public class Recibos_Ini_Data
    {
        private string m_DataServer;

        public Recibos_Ini_Data()
        {
            DataServer = "";
        }

        public string DataServer { get => m_DataServer; set => m_DataServer = value; }
    }

    /// <summary>
    /// Holds a discount percentage and value, a document total and a message; the numbers start at
    /// zero and the message empty.
    /// </summary>
    public class Descontos_Fecho
    {

        private decimal m_DescFinPerc;
        private decimal m_DescFinVal;
        private decimal m_TotalDocumento;
        private string m_Mensagem;

        public Descontos_Fecho()
        {
            DescFinPerc = 0;
            DescFinVal = 0;
            TotalDocumento = 0;
            Mensagem = "";
        }




        public decimal DescFinPerc { get => m_DescFinPerc; set => m_DescFinPerc = value; }
        public decimal DescFinVal { get => m_DescFinVal; set => m_DescFinVal = value; }
        public decimal TotalDocumento { get => m_TotalDocumento; set => m_TotalDocumento = value; }
        public string Mensagem { get => m_Mensagem; set => m_Mensagem = value; }
    }
    /// <summary>
    /// A named lock held by an open SQL Server connection. Lock_Create makes a table named after
    /// the key and keeps the connection, plus an optional transaction for regular keys, in SQLConn
    /// and SQLTrans. Lock_Delete finds the holder in MainMod.dic_locks by chave and ends it. Keys
    /// starting with "#" are local temporary tables, which live only while the creating session
    /// stays open.
    /// </summary>
    public class CLock
    {
        /// <summary>
        /// Text of the last Lock_Create failure: "exp_" for a key already in use, "ex1_" for a
        /// license result.
        /// </summary>
        public string m_msg_init_lic_login = "";

        private string m_Codigo_Empresa;
        private string m_Nome_Utilizador;
        private string m_Device_ID;
        private string m_AppVersion;
        private string m_AndroidVersion;
        private string m_Utilizador;
        private string m_SQLServer;
        private string m_SQLDatabase;
        private string m_SQLLogin;
        private string m_SQLPassword;
        private string m_chave;
        private int m_timeout;
        private int m_SQLCommandTimeout;
        private DateTime m_ultimo_Checkin;
        private SqlConnection m_SQLConn;
        private SqlTransaction m_SQLTrans;
        private string m_LIC_DataFim;
        private FenraTroLic m_LIC;
        private string m_SQLServerLIC;
        private string m_SQLLoginLIC;
        private string m_SQLPasswordLIC;
        private string m_ServiceVersion;

        /// <summary>
        /// Stores connection details for the data server (s, db, l, p) and for the license server
        /// (s_l, l_l, p_l), plus device and user information. No connection is opened here.
        /// </summary>
        public CLock(string s, string db, string l, string p, string utilizador, string s_l, string l_l, string p_l,
            string service_version, string device_id, string appversion, string androidversion, string nome_utilizador, string codigo_empresa)
        {
            Utilizador = utilizador;
            SQLServer = s;
            SQLLogin = l;
            SQLPassword = p;
            SQLDatabase = db;


            SQLServerLIC = s_l;
            SQLLoginLIC = l_l;
            SQLPasswordLIC = p_l;


            chave = "";
            timeout = 4000;
            // Used as SqlCommand.CommandTimeout in Lock_Create, so the value is in seconds.
            SQLCommandTimeout = 6;
            ultimo_Checkin = DateTime.Now;
            SQLConn = null;
            SQLTrans = null;
            LIC = null;

            ServiceVersion = service_version;
            Device_ID = device_id;
            AndroidVersion = androidversion;
            AppVersion = appversion;
            Nome_Utilizador = nome_utilizador;
            Codigo_Empresa = codigo_empresa;


            LIC_DataFim = "";


        }

        public string Codigo_Empresa { get => m_Codigo_Empresa; set => m_Codigo_Empresa = value; }
        public string Nome_Utilizador { get => m_Nome_Utilizador; set => m_Nome_Utilizador = value; }
        public string Device_ID { get => m_Device_ID; set => m_Device_ID = value; }
        public string AppVersion { get => m_AppVersion; set => m_AppVersion = value; }
        public string AndroidVersion { get => m_AndroidVersion; set => m_AndroidVersion = value; }
        public string Utilizador { get => m_Utilizador; set => m_Utilizador = value; }
        public string SQLServer { get => m_SQLServer; set => m_SQLServer = value; }
        public string SQLDatabase { get => m_SQLDatabase; set => m_SQLDatabase = value; }
        private string SQLLogin { get => m_SQLLogin; set => m_SQLLogin = value; }
        private string SQLPassword { get => m_SQLPassword; set => m_SQLPassword = value; }
        public string chave { get => m_chave; set => m_chave = value; }
        public int timeout { get => m_timeout; set => m_timeout = value; }
        public int SQLCommandTimeout { get => m_SQLCommandTimeout; set => m_SQLCommandTimeout = value; }
        public DateTime ultimo_Checkin { get => m_ultimo_Checkin; set => m_ultimo_Checkin = value; }
        public SqlConnection SQLConn { get => m_SQLConn; set => m_SQLConn = value; }
        public SqlTransaction SQLTrans { get => m_SQLTrans; set => m_SQLTrans = value; }
        public string LIC_DataFim { get => m_LIC_DataFim; set => m_LIC_DataFim = value; }
        public FenraTroLic LIC { get => m_LIC; set => m_LIC = value; }
        private string SQLServerLIC { get => m_SQLServerLIC; set => m_SQLServerLIC = value; }
        private string SQLLoginLIC { get => m_SQLLoginLIC; set => m_SQLLoginLIC = value; }
        private string SQLPasswordLIC { get => m_SQLPasswordLIC; set => m_SQLPasswordLIC = value; }
        private string ServiceVersion { get => m_ServiceVersion; set => m_ServiceVersion = value; }

        /// <summary>
        /// Brackets a name for use in DDL and doubles any closing bracket, so "a]b" becomes
        /// "[a]]b]". Table names cannot be passed as parameters, so the key is spliced in this way.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Tells whether a table whose name begins with key exists. It uses its own short-lived
        /// connection rather than SQLConn, and any error counts as not existing.
        /// </summary>
        private bool Lock_Exists(string key)
        {
            bool res = false;

            SqlConnection SQLConn = null;

            try
            {


                SQLConn = new SqlConnection();
                // Local temporary tables are registered in tempdb under the key padded with a
                // generated suffix. A prefix match is therefore needed, and it also sees tables
                // made by other sessions.
                if (key.StartsWith("#"))
                {
                    SQLConn.ConnectionString = MainMod.ConnStrManual(SQLServer, "tempdb", SQLLogin, SQLPassword);
                    SQLConn.Open();

                    SqlCommand cmm = new SqlCommand();
                    cmm.Connection = SQLConn;
                    // The key is passed as a parameter but used as a LIKE pattern, so any % or _
                    // in it also acts as a wildcard.
                    cmm.CommandText = "Select MConta=IsNull(count(*),0) from SysObjects With (NoLock)  Where name like @key + '%'";
                    cmm.Parameters.AddWithValue("@key", key);
                    int contaTables = (int)cmm.ExecuteScalar();
                    if (contaTables > 0)
                    {
                        res = true;
                    }

                }
                else
                {
                    SQLConn.ConnectionString = MainMod.ConnStrManual(SQLServer, SQLDatabase, SQLLogin, SQLPassword);
                    SQLConn.Open();

                    SqlCommand cmm = new SqlCommand();
                    cmm.Connection = SQLConn;
                    cmm.CommandText = "Select MConta=IsNull(count(*),0) from SysObjects With (NoLock)  Where name like @key + '%'";
                    cmm.Parameters.AddWithValue("@key", key);
                    int contaTables = (int)cmm.ExecuteScalar();
                    if (contaTables > 0)
                    {
                        res = true;
                    }


                }

            }



            catch (Exception ex)
            {
            }
            finally
            {
                if (SQLConn != null)
                {
                    SQLConn.Close();
                    SQLConn.Dispose();
                }
            }
            
            

            return res;
        }

        /// <summary>
        /// Releases the lock registered under chave. It returns false when no entry exists or when
        /// any step throws, and in that case the entry stays in MainMod.dic_locks.
        /// </summary>
        public bool Lock_Delete()
        {
            bool res = false;

            string m_KeyLocal = chave;

            if (MainMod.dic_locks.ContainsKey(m_KeyLocal))
            {
                try
                {


                    CLock lk = MainMod.dic_locks[m_KeyLocal];
                    SqlCommand cmm;


                    // Drop errors and rollback errors are both ignored, so the release carries on
                    // to the license and connection steps.
                    if (SQLTrans != null)
                    {
                        if (!lk.chave.StartsWith("#"))
                        {
                            cmm = new SqlCommand();
                            cmm.CommandText = string.Format("Drop Table {0}", QuoteIdentifier(lk.chave));
                            cmm.Connection = lk.SQLConn;
                            cmm.Transaction = lk.SQLTrans;
                            try
                            {
                                cmm.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                            }
                        }

                        try { SQLTrans.Rollback(); }
                        catch (Exception ex) { }
                    }


                    // For "#" keys that hold a license, an exit entry is logged on the lock's own
                    // connection. The license is then released through KillReg and Disconnect.
                    if (lk.LIC != null)
                    {
                        if (lk.chave.StartsWith("#"))
                        {


                            cmm = new SqlCommand();
                            cmm.Connection = lk.SQLConn;
                            cmm.Transaction = lk.SQLTrans;
                            FenraTroGest weGest = new FenraTroGest();
                            weGest.Init(lk.SQLServer, lk.SQLDatabase, lk.SQLLogin, lk.SQLPassword, lk.Utilizador, MainMod.assembly);
                            weGest.LancLogGeral(lk.SQLConn, cmm, "MN", "M", "", "", "", "", "",
                                string.Format("Menu do WeFatLine ({0})", lk.Device_ID),
                                "Saida do WeFatLine",
                                0, "");
                        }



                        lk.LIC.KillReg();
                        lk.LIC.Disconnect();

                        lk.LIC = null;
                    }


                    // Closing the lock's connection ends its session, which is what removes a "#"
                    // temporary table. The dictionary entry is removed afterwards.
                    lk.SQLConn.Close();
                    lk.SQLConn.Dispose();
                    lk.SQLConn = null;
                    lk.SQLTrans = null;
                    MainMod.dic_locks.Remove(m_KeyLocal);

                    res = true;
                }
                catch (Exception ex)
                {
                    res = false;
                }

            }




            return res;
        }

        /// <summary>
        /// Takes the lock named key, optionally checking the license first. It returns true only
        /// when any requested license step succeeded and the table was created and a row inserted.
        /// The connection then stays open and chave is set.
        /// </summary>
        public bool Lock_Create(string key, bool trans, bool init_LIC=false)
        {
            bool res = false;



            // An instance holds at most one lock, and a live SQLConn means one is already held.
            if (SQLConn != null)
            {

                return res;
            }

            // If Lock_Exists finds a "#" key in tempdb, another session holds it, so creation
            // stops and the in-use message stays set.
            if (key.StartsWith("#"))
            {
                m_msg_init_lic_login = "exp_Utilizador em Uso!";
                if (Lock_Exists(key))
                {
                    return res;
                }
            }



            try
            {


                // ic stays 1 when no license check is asked for, so only the database steps decide
                // the result.
                int ic = 1;

                if (init_LIC)
                {
                    
                    m_msg_init_lic_login = "";
                    LIC = new FenraTroLic();
                    string contribuinte_util = string.Format("UTIL_{0}", Utilizador);
                    // The result codes are mapped to messages below. A code not listed leaves the
                    // message empty but still fails.
                    ic = LIC.Init_ConfigManual("", "WelraNor", CWeFatLine.APP_ID, 0, SQLServer, SQLLogin, SQLPassword, SQLServerLIC, SQLLoginLIC, SQLPasswordLIC, contribuinte_util);

                    if (ic == 1)
                    {
                        LIC_DataFim = LIC.getDataExpiraContrato();
                        res = true;
                    }
                    else if (ic == 0)
                    {
                        m_msg_init_lic_login = "ex1_Não foi possível ler a licença!";
                    }
                    else if (ic == -1)
                    {
                        m_msg_init_lic_login = "ex1_Licença inválida!";
                    }
                    else if (ic == -2)
                    {
                        m_msg_init_lic_login = "ex1_Não tem licença para esta aplicação!";
                    }
                    else if (ic == -3)
                    {
                        m_msg_init_lic_login = "ex1_Excedeu o número máximo de postos!";
                    }
                    else if (ic == -4)
                    {
                        m_msg_init_lic_login = "ex1_Erro interno!";
                    }
                    else if (ic == -8)
                    {
                        m_msg_init_lic_login = "ex1_Licença já instalada noutro Servidor !";
                    }


                    if (res)
                    {


                        if (LIC.LogAcessoAtivo() == 1)
                        {

                            // The logged version joins the app and service versions, so "3.1" and
                            // "2.0" give "3.1 (S:2.0)".
                            string appversion = string.Format("{0} (S:{1})", AppVersion, ServiceVersion);

                            LIC.LogAcesso(SQLServerLIC, SQLLoginLIC, SQLPasswordLIC,
                                LIC.getLicID(), CWeFatLine.APP_ID,
                                appversion,
                                Device_ID,
                                AndroidVersion,
                                Utilizador,
                                Codigo_Empresa,
                                LIC.getContribuinte(),
                                Nome_Utilizador,
            ""
                                );
                        }
                    }
                    else
                    {
                        return res;
                    }

                }






                // The lock connection is opened only after any requested license step has
                // succeeded.
                SQLConn = new SqlConnection();
                SQLConn.ConnectionString = MainMod.ConnStrManual(SQLServer, SQLDatabase, SQLLogin, SQLPassword,2);
                SQLConn.Open();

                SqlCommand cmm = new SqlCommand();
                // Bounds how long each DDL or insert command below may wait before it throws.
                cmm.CommandTimeout = SQLCommandTimeout;




                // Only regular-table keys get a transaction; "#" keys never do.
                if (trans)
                {
                    if (!key.StartsWith("#"))
                    {
                        SQLTrans = SQLConn.BeginTransaction();
                        cmm.Transaction = SQLTrans;
                    }
                }




                // A leftover regular table with this name is dropped first. If the drop fails, the
                // transaction is rolled back, the connection is closed and cleared, and the method
                // returns false.
                if (!key.StartsWith("#"))
                {
                    cmm.Connection = SQLConn;
                    cmm.CommandText = string.Format("DROP TABLE {0}", QuoteIdentifier(key));





                    if (Lock_Exists(key))
                    {
                        try
                        {
                            cmm.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            if (SQLTrans != null)
                            {
                                try { SQLTrans.Rollback(); }
                                catch { }
                            }
                            SQLConn.Close();
                            SQLConn.Dispose();
                            SQLConn = null;
                            SQLTrans = null;
                            res = false;
                            return res;
                        }
                    }






                }
                try
                {
                    cmm.Connection = SQLConn;
                    cmm.CommandText = string.Format("CREATE TABLE {0} ([NumRegisto] [numeric](18, 0) NOT NULL, [Codigo] [nvarchar](10) NULL )", QuoteIdentifier(key));
                    cmm.ExecuteNonQuery();
                }
                catch (Exception  exp)
                {
                    // A failed CREATE ends the method with false for regular keys. For "#" keys
                    // the failure is passed over and the insert still runs.
                    if (!key.StartsWith("#"))
                    {
                        res = false;
                        return res;
                    }
                    
                }



                // A failure of this insert goes to the outer catch, which rolls back and closes
                // the connection.
                cmm.CommandText = string.Format("INSERT INTO {0} (NumRegisto,Codigo) VALUES (1,'1') ", QuoteIdentifier(key));
                cmm.ExecuteNonQuery();





                // On success the key is stored in chave and this instance is passed to
                // MainMod.Regista_Lock. The connection is left open so the lock persists.
                if (ic == 1)
                {
                    res = true;
                    chave = key;
                    MainMod.Regista_Lock(this);
                }
                else
                {
                    res = false;
                }



            }
            catch (Exception ex)
            {
                // On any exception, a regular key's transaction is rolled back, and the connection
                // is closed and cleared so a later Lock_Create can start fresh.
                if (SQLConn != null)
                {
                    if (!key.StartsWith("#") && SQLTrans != null)
                    {
                        SQLTrans.Rollback();
                    }

                    SQLConn.Close();
                    SQLConn.Dispose();
                    SQLConn = null;
                    SQLTrans = null;
                }

                res = false;

            }
            finally
            {

            }

            return res;

        }

    }
}
