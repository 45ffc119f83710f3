/*
 * Builds SQL Server connection strings, either from explicit arguments or from shared static
 * server, login and timeout fields, and uses them for small setup tasks. Each string uses SSPI
 * integrated security when Windows authentication is chosen and otherwise embeds the login and
 * password. The shared fields must be set before get_connTempDB, get_connMaster or
 * get_connEuroUpdates is called, because those methods read them directly. CheckServerName_TCP_NP
 * probes a server name and falls back to its named-pipes form, and ActualizaDB creates a log table
 * and its columns while ignoring each failure.
 */
using System;
using System.Data.SqlClient;

namespace AndroidImportService
{
    /// <summary>
    /// All state lives in public static fields shared by every caller in the process.
    /// </summary>
    public static class ModTordaRexLic
    {
        /// <summary>
        /// Connect Timeout values, in seconds, for each kind of connection; each starts at 6.
        /// </summary>
        public static int m_connManual_Timeout = 6;
        public static int m_connTempDB_Timeout = 6;
        public static int m_connMaster_Timeout = 6;
        public static int m_connEuroUpdates_Timeout = 6;

        /// <summary>
        /// These start empty and are read by the parameterless builders below, so they must be
        /// filled in before those builders are used.
        /// </summary>
        public static string m_SQLServer = "";
        public static string m_SQLLogin = "";
        public static string m_SQLPassword = "";
        public static bool m_WindowsAuth = false;

        /// <summary>
        /// Takes the timeout explicitly, while the overload below uses m_connManual_Timeout. For
        /// example, ("Master", "srv", "u", "p", false, 2) gives Data Source=srv;Initial
        /// Catalog=Master; User ID=u;Password=p;Connect Timeout=2;.
        /// </summary>
        public static string get_connManual(string Database, string Server, string Login, string Pwd, bool WinAuth, int Timeout)
        {
            string connstr = "";
            if (WinAuth)
            {
                connstr = string.Format("Integrated Security=SSPI;Persist Security Info=False;Initial Catalog={0};Data Source={1};Connect Timeout={2};", Database, Server, Timeout);
            }
            else
            {
                connstr = string.Format("Data Source={0};Initial Catalog={1}; User ID={2};Password={3};Connect Timeout={4};", Server, Database, Login, Pwd, Timeout);
            }
            return connstr;
        }
        public static string get_connManual(string Database, string Server, string Login, string Pwd, bool WinAuth)
        {
            string connstr = "";
            if (WinAuth)
            {
                connstr = string.Format("Integrated Security=SSPI;Persist Security Info=False;Initial Catalog={0};Data Source={1};Connect Timeout={2};", Database, Server, m_connManual_Timeout);
            }
            else
            {
                connstr = string.Format("Data Source={0};Initial Catalog={1}; User ID={2};Password={3};Connect Timeout={4};", Server, Database, Login, Pwd, m_connManual_Timeout);
            }
            return connstr;
        }

        /// <summary>
        /// Catalog is fixed to tempdb; the server, login and authentication mode come from the
        /// shared fields.
        /// </summary>
        public static string get_connTempDB()
        {
            string connstr = "";

            if (m_WindowsAuth)
            {
                connstr = string.Format("Integrated Security=SSPI;Persist Security Info=False;Initial Catalog=tempdb;Data Source={0};Connect Timeout={1};", m_SQLServer, m_connTempDB_Timeout);
            }
            else
            {
                connstr = string.Format("Data Source={0};Initial Catalog=tempdb; User ID={1};Password={2};Connect Timeout={3};", m_SQLServer, m_SQLLogin, m_SQLPassword, m_connTempDB_Timeout);
            }
            return connstr;
        }

        /// <summary>
        /// Catalog is fixed to Master, with the same shared settings; CreateDatabase connects
        /// through this string.
        /// </summary>
        public static string get_connMaster()
        {
            string connstr = "";

            if (m_WindowsAuth)
            {
                connstr = string.Format("Integrated Security=SSPI;Persist Security Info=False;Initial Catalog=Master;Data Source={0};Connect Timeout={1};", m_SQLServer, m_connMaster_Timeout);
            }
            else
            {
                connstr = string.Format("Data Source={0};Initial Catalog=Master; User ID={1};Password={2};Connect Timeout={3};", m_SQLServer, m_SQLLogin, m_SQLPassword, m_connMaster_Timeout);
            }
            return connstr;
        }

        /// <summary>
        /// Catalog is fixed to EuroUpdates; ActualizaDB connects through this string.
        /// </summary>
        public static string get_connEuroUpdates()
        {
            string connstr = "";

            if (m_WindowsAuth)
            {
                connstr = string.Format("Integrated Security=SSPI;Persist Security Info=False;Initial Catalog=EuroUpdates;Data Source={0};Connect Timeout={1};", m_SQLServer, m_connEuroUpdates_Timeout);
            }
            else
            {
                connstr = string.Format("Data Source={0};Initial Catalog=EuroUpdates; User ID={1};Password={2};Connect Timeout={3};", m_SQLServer, m_SQLLogin, m_SQLPassword, m_connEuroUpdates_Timeout);
            }
            return connstr;
        }

        /// <summary>
        /// Tries a 2-second connection to Master with server as given. If that fails and the name
        /// does not already start with np:, it retries with np: in front. The prefixed name is
        /// returned only when the first try fails and the np: form connects; in every other case
        /// the original name is returned, whether or not it connected.
        /// </summary>
        public static string CheckServerName_TCP_NP(string server,string uid,string pwd,bool winauth)
        {
            string res = server;

            string connstrt = get_connManual("Master", server, uid, pwd, winauth, 2);
            SqlConnection conntest = new SqlConnection(connstrt);

            try
            {
                conntest.Open();
                conntest.Close();

            }
            catch (Exception e)
            {
                if (!server.ToLower().StartsWith("np:"))
                {
                    string prestr = string.Format("np:{0}",server);
                    connstrt = get_connManual("Master", prestr, uid, pwd, winauth, 2);
                    conntest = new SqlConnection(connstrt);
                    try
                    {
                        conntest.Open();
                        conntest.Close();
                        res = prestr;
                    }
                    catch (Exception e2)
                    {

                    }
                    conntest.Dispose();
                }
            }
            conntest.Dispose();
            conntest = null;
            return res;

        }

        /// <summary>
        /// Runs CREATE DATABASE on the Master connection with the name inserted unquoted. It
        /// returns false on any failure and discards the exception.
        /// </summary>
        public static bool CreateDatabase(string DatabaseName)
        {
            SqlConnection connMaster;
            try
            {
                connMaster = new SqlConnection();
                connMaster.ConnectionString = get_connMaster();
                string sqlstr = string.Format("Create Database {0}", DatabaseName);
                SqlCommand sqlm = new SqlCommand(sqlstr, connMaster);
                connMaster.Open();
                sqlm.ExecuteNonQuery();
                connMaster.Close();
                connMaster.Dispose();
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }


        /// <summary>
        /// Creates a table whose only column is the identity NumRegisto, then adds the primary key
        /// PK_&lt;TableName&gt; on it. If the table already exists, the first statement fails, the
        /// key step never runs, and false is returned.
        /// </summary>
        public static bool CreateTable(SqlConnection conn, string TableName, bool Quiet)
        {
            try
            {
                SqlCommand cmd = new SqlCommand(string.Format(" create table {0} ( NumRegisto numeric(18,0) identity (1,1) not null )", TableName), conn);
                cmd.ExecuteNonQuery();

                cmd.CommandText = string.Format("ALTER TABLE [{0}]  ADD  CONSTRAINT [PK_{0}] PRIMARY KEY  ( [NumRegisto] )  ",TableName);
                cmd.ExecuteNonQuery();

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }
        /// <summary>
        /// An empty Types defaults to nchar(10). Any failure, such as a column that already exists,
        /// returns false instead of throwing.
        /// </summary>
        public static bool AddField(SqlConnection conn, String TableName, String Field, String Types, bool Quiet)
        {
            try
            {
                SqlCommand cmd = new SqlCommand();
                if (Types.Length == 0)
                    Types = " nchar(10) ";
                cmd.Connection = conn;
                cmd.CommandText = " ALTER TABLE " + TableName + " ADD " + Field + " " + Types;
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets up LogAcesso in EuroUpdates. CreateTable and AddField report failure only by
        /// returning false, and those results are ignored here, so on an existing table only the
        /// missing columns are added. An exception while opening the connection is caught and
        /// dropped, so the caller gets no sign of it.
        /// </summary>
        public static void ActualizaDB()
        {
            try
            {
                SqlConnection conn = new SqlConnection();
                conn.ConnectionString = get_connEuroUpdates();
                conn.Open();

                CreateTable(conn,"LogAcesso",true);
                AddField(conn,"LogAcesso","ID","varchar (50) null",true);
                AddField(conn,"LogAcesso","LicID","varchar (50) null",true);
                AddField(conn,"LogAcesso","Data","varchar (10) null",true);
                AddField(conn,"LogAcesso","Hora","varchar (8) null",true);
                AddField(conn,"LogAcesso","Aplicativo","varchar (50) null",true);
                AddField(conn,"LogAcesso","AplicativoVersao","varchar (20) null",true);
                AddField(conn,"LogAcesso","Equipamento","varchar (50) null",true);
                AddField(conn,"LogAcesso","EquipamentoVersao","text null",true);
                AddField(conn,"LogAcesso","EquipamentoUtilizador","varchar(128) null",true);
                AddField(conn,"LogAcesso","EmpresaCodigo","varchar(20) null",true);
                AddField(conn,"LogAcesso","EmpresaContribuinte","varchar(20) null",true);
                AddField(conn,"LogAcesso","EmpresaUtilizador","varchar(128) null",true);
                AddField(conn,"LogAcesso","Outros","text null",true);

                conn.Close();
                conn.Dispose();

            }
            catch (Exception e)
            {

            }
        }
    }
}
