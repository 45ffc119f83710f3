/*
 * Decides whether an application may run under its licence. It reads an encoded licence from a SQL
 * Server table and registers each running seat as a temporary table. It also asks a licence web
 * service, once enough minutes have passed, whether a newer licence should be installed. Init
 * stores the application and server settings, then checks the licence connection and the
 * ControloLic control row. It reads the licence, opens two connections that must stay open, and
 * then calls RegistaPosto. Verifica repeats the checks later, KillReg drops the registration
 * tables, and Disconnect closes the sessions. Seats are counted as '#WELIC' temp tables in tempdb,
 * a licence is bound to one server through '#WSLIC' temp tables on the application server, and
 * several methods overwrite the shared static connection fields of ModTordaRexLic, so the order of
 * calls decides what those fields hold.
 */
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System;
using EncDec;
using LicencasMan;
using AndroidImportService;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using AndroidImportService.JALRIDORWebService;
using System.Linq;

namespace AndroidImportService
{
    /// <summary>
    /// Each instance serves one application (m_AppID) and one seat. The state set by Init is what
    /// Verifica, RegistaPosto, KillReg, Disconnect and the getters rely on, so Init must run first.
    /// </summary>
    public class FenraTroLic
    {
        /// <summary>
        /// Used instead of the machine name in the seat table name when m_AppID equals the one
        /// specific application ID tested in RegistaPosto.
        /// </summary>
        private string m_terminalid = "";

        /// <summary>
        /// Opened by Init through get_connMaster. The seat's '#WELIC' local temp table is created
        /// on this session and exists only while it stays open, so closing it in Disconnect frees
        /// the seat.
        /// </summary>
        private System.Data.SqlClient.SqlConnection m_connTemp;
        /// <summary>
        /// Connection to the master database of the application's SQL Server. It holds the '#WSLIC'
        /// table that binds the licence to a server and, like m_connTemp, must stay open for that
        /// table to exist.
        /// </summary>
        private System.Data.SqlClient.SqlConnection m_connAPP;

        /// <summary>
        /// Parsed licence. It stays null until ReadLicenca reaches its LoadBuffer step, so every
        /// member that reads it without an m_cl or try guard throws before that.
        /// </summary>
        protected LicencasMan.Licenca_File m_Licenca;

        /// <summary>
        /// Copy of Licenca.PropoeActLic (0 when null), refreshed on every ReadLicenca.
        /// CheckActualizaLic_AndroidImport enters its offline contract-end check only when it is 1.
        /// </summary>
        private int mPropoeActLic = 0;

        /// <summary>
        /// Application server settings given to Init. LoadConfigura copies them into
        /// ModTordaRexLic, while PassaLic2Srv and Init build connections from them directly.
        /// </summary>
        protected string m_APPSQLServer = "";
        protected string m_APPSQLLogin = "";
        protected string m_APPSQLPassword = "";
        private string m_APPExeName = "";
        /// <summary>
        /// Passed to get_connManual for the application connections. LoadConfigura still sets
        /// ModTordaRexLic.m_WindowsAuth to false regardless of this value.
        /// </summary>
        private bool m_APPSQLWinAuth = false;

        /// <summary>
        /// Application ID looked up in the licence. Padded with '_' to at least six characters, it
        /// forms the seat prefix, so "ABC" gives "#WELICABC___".
        /// </summary>
        protected string m_AppID = "";
        /// <summary>
        /// Version number supplied by the application. Verifica returns -5 when it is greater than
        /// the licensed Versao for m_AppID.
        /// </summary>
        private int m_mvNum = 0;

        /// <summary>
        /// Timer whose interval and elapsed handler are set in the constructor.
        /// </summary>
        private System.Timers.Timer tmrLicAlive;

        /// <summary>
        /// Set true by Init after a successful licence read, or in control mode. RegistaPosto,
        /// Verifica and UpdateLic return an error while it is false.
        /// </summary>
        private bool m_lic_OK = false;

        /// <summary>
        /// Name of this instance's seat table, without the '#'. It is kept so a repeated
        /// RegistaPosto can find the existing table and KillReg can drop it.
        /// </summary>
        private string m_nomeregistoapptempdb = "";
        /// <summary>
        /// Name of the '#WSLIC' table made by RegistaLicSrvApp, kept for KillReg.
        /// </summary>
        private string m_nomeregistoappDBApp = "";

        /// <summary>
        /// Key passed to Init and used by CheckControloLic to decode the newest ControloLic row.
        /// </summary>
        private string m_ControloLic = "";

        /// <summary>
        /// True when the control row matched this server. In that mode Init succeeds without
        /// reading a licence, ContaAppLogged reports 1, and most getters return fixed defaults
        /// instead of reading m_Licenca.
        /// </summary>
        private bool m_cl = false;
        public int PropoeActLic { get { return mPropoeActLic; } set { mPropoeActLic = value; } }

        /// <summary>
        /// LastCheckUpdate as last read by ReadLicenca. InstalaLicenca reuses it when it must
        /// insert the licence row, so a new install keeps the previous check time.
        /// </summary>
        private DateTime mLastCheckUpdateReadLicenca = DateTime.MinValue;

        /// <summary>
        /// Only prepares the timer, with a 30000 ms interval and tmrLicAlive_Elapsed attached.
        /// Connections and the licence are set up later by Init.
        /// </summary>
        public FenraTroLic()
        {
            tmrLicAlive = new System.Timers.Timer();
            tmrLicAlive.Elapsed += new System.Timers.ElapsedEventHandler(tmrLicAlive_Elapsed);
            tmrLicAlive.Interval = 30000;
        }

        // Database that holds the Licenca and LogAcesso tables, and the connection to it: EuroUpdates on the
        // licence server here; CVerbaLic reads the Verba database instead.
        protected virtual string LicencaDB()
        {
            return "EuroUpdates";
        }

        /// <summary>
        /// Used by CheckLicenseConnection, CheckControloLic and ReadLicenca only. ActLista,
        /// InstalaLicenca, GetHAspIDFromSQL, ActualizaDB and CheckActualizaLic_AndroidImport call
        /// get_connEuroUpdates directly, so overriding this does not redirect them.
        /// </summary>
        protected virtual string LicencaConnStr()
        {
            return ModTordaRexLic.get_connEuroUpdates();
        }

        public int Versao()
        {
            return 2;
        }

        /// <summary>
        /// Reports m_cl, so callers can tell the getters are returning control-mode defaults.
        /// </summary>
        public bool IsControloLics()
        {
            return m_cl;
        }

        /// <summary>
        /// Returns m_APPSQLServer, not a value looked up by exe name: LoadConfigura first copies it
        /// into ModTordaRexLic.m_SQLServer. Calling this therefore replaces any licence-server
        /// settings that Init_ConfigManual put in those fields.
        /// </summary>
        public string getLicServer(string AppExeNAme)
        {
            string resp = "";
            m_APPExeName = AppExeNAme;
            if (LoadConfigura())
            {
                resp = ModTordaRexLic.m_SQLServer;
            }
            return resp;
        }

        /// <summary>
        /// Returns -1 when no licence is loaded, because reading through a null m_Licenca throws
        /// and the exception is caught. Otherwise it returns the licence flag, where 1 makes
        /// PassaContribLic accept any contribuinte.
        /// </summary>
        public int getAutorizaTodosContribuintes()
        {
            int resp = -1;
            try
            {
                resp = m_Licenca.Lic.AutorizaTodosContribuintes;
            }
            catch (Exception ex)
            {
            }
            return resp;
        }

        /// <summary>
        /// Same pattern as getLicServer: copies the application settings into ModTordaRexLic and
        /// returns the login.
        /// </summary>
        public string getLicLogin(string AppExeNAme)
        {
            string resp = "";
            m_APPExeName = AppExeNAme;
            if (LoadConfigura())
            {
                resp = ModTordaRexLic.m_SQLLogin;
            }
            return resp;
        }

        /// <summary>
        /// The shared fields are overwritten for every p. The password is returned only when p
        /// equals the constant tested below, and any other value gives "".
        /// </summary>
        public string getLicPass(string AppExeNAme, int p)
        {
            string resp = "";
            m_APPExeName = AppExeNAme;
            if (LoadConfigura())
            {
                if (p == 69)
                {
                    resp = ModTordaRexLic.m_SQLPassword;
                }
            }
            return resp;
        }

        /// <summary>
        /// Joins each licensed contribuinte with a trailing ';', so two entries A and B give "A;B;"
        /// and an empty list gives "". It needs a loaded licence.
        /// </summary>
        public string GetListaContribLic()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (Contribuinte c in m_Licenca.Lic.Contribuintes)
            {
                sb.Append(c.Contrib);
                sb.Append(";");
            }
            return sb.ToString();
        }

        public void LicAlive()
        {
            if (m_cl) return;
        }

        private void tmrLicAlive_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens and closes a connection to test reachability. If the licence database fails and
        /// estanomaster is false, it tries the master connection; when master opens, it retries the
        /// licence connection once and returns that result.
        /// </summary>
        private bool CheckLicenseConnection(bool estanomaster)
        {
            bool resp = true;
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = LicencaConnStr();
            try
            {
                conn.Open();
                conn.Close();
            }
            catch (Exception ex)
            {
                resp = false;
                // The recursive call passes true, so the fallback happens at most once and the
                // recursion cannot continue.
                if (!estanomaster)
                {
                    conn = new SqlConnection();
                    conn.ConnectionString = ModTordaRexLic.get_connMaster();
                    try
                    {
                        conn.Open();
                        conn.Close();
                        // Master is reachable, so the licence connection is tested again. If
                        // master also fails, resp stays false.
                        resp = CheckLicenseConnection(true);
                    }
                    catch (Exception ex2)
                    {
                    }
                }
            }
            conn.Dispose();
            return resp;
        }

        /// <summary>
        /// Returns false only when the newest ControloLic row decodes to the expected value for
        /// this server, which makes Init and Verifica skip the licence checks. A missing row, a
        /// different value or any exception gives true.
        /// </summary>
        private bool CheckControloLic()
        {
            bool resp = true;
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = LicencaConnStr();
            try
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                // The server name is appended to the expected value below, so a control row
                // matches only on the server it was made for.
                cmd.CommandText = "select @@servername ";
                string serv = cmd.ExecuteScalar().ToString();
                // Only the row with the highest numregisto is considered.
                cmd.CommandText = "Select top 1 * from ControloLic with (nolock) order by numregisto desc";
                SqlDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    clsEncripta Stncrp = new clsEncripta();
                    // Decodes the row's data with the key from Init and the numeric argument as
                    // given.
                    string descodificado = Stncrp.Desencripta(TipoEnc.Base64, m_ControloLic, dr["data"].ToString(), 475869);
                    if (descodificado == "ELSIFLDA512042020" + serv)
                    {
                        resp = false;
                    }
                }
                dr.Close();
                dr.Dispose();
                conn.Close();
            }
            catch (Exception ex)
            {
            }
            conn.Dispose();
            return resp;
        }

        /// <summary>
        /// Sets the shared ModTordaRexLic fields to the licence server before Init. A later
        /// LoadConfigura call writes the application settings over the same fields, and Windows
        /// authentication is forced off here.
        /// </summary>
        public int Init_ConfigManual(string ControloLic, string appExeName, string appID, int mvnum, string appSqlServer, string appSqlUid, string appSqlPwd, string SqlServerLic, string SqlUidLic, string SqlPwdLic, string terminalid)
        {
            ModTordaRexLic.m_SQLServer = SqlServerLic;
            ModTordaRexLic.m_SQLLogin = SqlUidLic;
            ModTordaRexLic.m_WindowsAuth = false;
            ModTordaRexLic.m_SQLPassword = SqlPwdLic;
            return Init(ControloLic, appExeName, appID, mvnum, appSqlServer, appSqlUid, appSqlPwd, false, terminalid);
        }

        /// <summary>
        /// Return codes: 1 when the seat is registered or control mode applies, 0 when the licence
        /// connection or licence read fails, -6 or -7 when a kept connection cannot open. Otherwise
        /// it passes on RegistaPosto's negative code. Exceptions raised while creating the temp
        /// tables are not caught here.
        /// </summary>
        public int Init(string ControloLic, string appExeName, string appID, int mvnum, string appSqlServer, string appSqlUid, string appSqlPwd, bool appWinAuth, string terminalid)
        {
            int resp = 0;

            int grc = 0;
            m_terminalid = terminalid;

            m_ControloLic = ControloLic;

            m_mvNum = mvnum;
            m_AppID = appID;

            m_APPExeName = appExeName;
            m_APPSQLServer = appSqlServer;
            m_APPSQLLogin = appSqlUid;
            m_APPSQLPassword = appSqlPwd;
            m_APPSQLWinAuth = appWinAuth;

            // This covers both the direct attempt and the single retry after the master fallback.
            if (!CheckLicenseConnection(false))
            {
                return 0;
            }

            // True means no matching control row, so the normal licence path runs.
            if (CheckControloLic())
            {
                m_cl = false;
                // If the licence cannot be read, execution falls through to return grc, which is
                // still 0.
                if (ReadLicenca())
                {
                    m_lic_OK = true;

                    // This connection must stay open after Init returns, because the seat table
                    // created on it lives only as long as this session.
                    m_connTemp = new SqlConnection();
                    m_connTemp.ConnectionString = ModTordaRexLic.get_connMaster();
                    try
                    {
                        m_connTemp.Open();
                    }
                    catch (Exception ex)
                    {
                        return -6;
                    }

                    m_connAPP = new SqlConnection();
                    // Points at the master database of the application server with Init's
                    // credentials.
                    m_connAPP.ConnectionString = ModTordaRexLic.get_connManual("Master", m_APPSQLServer, m_APPSQLLogin, m_APPSQLPassword, m_APPSQLWinAuth);
                    try
                    {
                        m_connAPP.Open();
                    }
                    catch (Exception ex)
                    {
                        return -7;
                    }

                    // Codes from RegistaPosto: 1 registered, -1 licence not read, -2 app not
                    // licensed, -8 licence bound to another server, -3 no free seat, -4 blocked,
                    // -9 expired. Only 1 returns from the switch; every other code reaches the
                    // final return unchanged.
                    grc = RegistaPosto();

                    switch (grc)
                    {
                        case 1:
                            return 1;
                        case 0:
                            break;
                        case -1:
                            break;
                        case -2:
                            break;
                        case -3:
                            break;
                        case -4:
                            break;
                        case -5:
                            break;
                        case -8:
                            break;
                        case -9:
                            break;
                    }
                }
            }
            else
            {
                // Control mode: no licence is read, no connections are opened and no seat is
                // registered.
                m_lic_OK = true;
                m_cl = true;
                return 1;
            }
            return grc;
        }

        /// <summary>
        /// Counts the seats of m_AppID on the tempdb server. It returns 1 in control mode, and 0 or
        /// the value read so far on any error.
        /// </summary>
        private int ContaAppLogged()
        {
            int qt = 0;
            if (m_cl)
                return 1;

            try
            {
                System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection();

                conn.ConnectionString = ModTordaRexLic.get_connTempDB();
                conn.Open();

                // Local temp tables appear in tempdb's sysobjects under their own name plus
                // padding. Comparing the first 12 characters therefore counts every seat of this
                // application from all sessions on that server.
                string cmdQT = " select isnull(count(name) ,0) as conta from sysobjects with (nolock) where substring(name,1,12)=@prefixo";

                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = cmdQT;
                // Example: m_AppID "ABC" gives the 12-character prefix "#WELICABC___". An ID
                // longer than six characters is not cut here, so only its first six characters
                // reach the compare.
                cmd.Parameters.Add("@prefixo", SqlDbType.NVarChar, 128).Value = "#WELIC" + m_AppID.PadRight(6, '_');
                cmd.Connection = conn;
                SqlDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    qt = MainMod.drint(dr["conta"]);
                }
                dr.Close();
                dr.Dispose();
                cmd.Dispose();
                conn.Close();
                conn.Dispose();

            }
            catch (Exception)
            {
            }

            return qt;
        }

        /// <summary>
        /// Recheck after Init. It returns 1 in control mode or when all checks pass, 0 if the
        /// licence cannot be reread, and the same negative codes as RegistaPosto plus -5 for a
        /// version above the licence. It rereads the licence on every call.
        /// </summary>
        public int Verifica()
        {
            int grc = 0;

            if (!CheckControloLic())
            {
                return 1;
            }

            if (ReadLicenca())
            {
                grc = 1;
            }
            else
            {
                return 0;
            }

            // m_lic_OK is set only by Init, UpdateLic's caller or control mode, so Verifica before
            // Init returns -1.
            if (!m_lic_OK)
            {
                return -1;
            }

            Aplicacao appTest = m_Licenca.Lic.GetAplicacao(m_AppID);
            if (appTest == null)
            {
                return -2;
            }

            string dataExp = m_Licenca.Lic.GetAplicacao(m_AppID).Expiracao;
            if (!PassaDataEx(dataExp))
            {
                return -9;
            }

            // Uses '>' because this instance's own seat is already counted. With 3 seats licensed
            // and 3 tables present Verifica passes; a fourth table gives -3.
            if (ContaAppLogged() > m_Licenca.Lic.GetAplicacao(m_AppID).Postos)
            {
                return -3;
            }

            if (m_Licenca.Lic.Bloqueado == 1)
            {
                return -4;
            }

            // Example: mvnum 5 against a licensed Versao of 4 gives -5, while an equal version
            // passes.
            if (m_mvNum > MainMod.drint(m_Licenca.Lic.GetAplicacao(m_AppID).Versao))
            {
                return -5;
            }

            return grc;
        }

        /// <summary>
        /// Registers one seat for m_AppID. It checks, in order: licence read, app present, server
        /// binding, free seat, not blocked and not expired. It then creates the '#WELIC' table on
        /// m_connTemp and the '#WSLIC' binding table on m_connAPP.
        /// </summary>
        private int RegistaPosto()
        {

            if (!m_lic_OK)
                return -1;

            Aplicacao appTest = m_Licenca.Lic.GetAplicacao(m_AppID);
            if (appTest == null)
                return -2;

            // Fails when a '#WSLIC' table for the same licence ID names a different server.
            if (!PassaLic2Srv())
            {
                // Este server é dfiferent do SQL Server que está na Licença.
                return -8;
            }

            // Checked before this seat's table exists, so a free place is needed: with Postos 3
            // and 3 tables already present it returns -3.
            if (!(ContaAppLogged() < m_Licenca.Lic.GetAplicacao(m_AppID).Postos))
                return -3;

            if (m_Licenca.Lic.Bloqueado == 1)
                return -4;

            string dataExp = m_Licenca.Lic.GetAplicacao(m_AppID).Expiracao;
            if (!PassaDataEx(dataExp))
            {
                return -9;
            }
            int existe;
            // On a repeated call, if the table from the previous registration still exists, that
            // seat is reused and nothing new is created.
            if (m_nomeregistoapptempdb.Length > 0)
            {
                existe = CheckRegistoAppTempDB();
                if (existe > 0)
                {
                    return 1;
                }
            }

            string HostName = System.Environment.MachineName;

            // For this one application ID the terminal ID from Init replaces the machine name, so
            // seats from different terminals on the same host get distinct names.
            if (m_AppID.Equals("WEF963"))
                HostName = m_terminalid;

            DateTime dataHora = System.DateTime.Now;
            // Builds yyyyMMddHHmmss by padding each part to two digits, so 9:05:07 becomes
            // "090507".
            string dataStrN = String.Format("{0}{1}{2}{3}{4}{5}", dataHora.Year, dataHora.Month.ToString().PadLeft(2, '0'), dataHora.Day.ToString().PadLeft(2, '0'), dataHora.Hour.ToString().PadLeft(2, '0'), dataHora.Minute.ToString().PadLeft(2, '0'), dataHora.Second.ToString().PadLeft(2, '0'));

            // Example: app "ABC" on host "PC1" gives "WELICABC___" followed by the 14 timestamp
            // digits and then "PC1".
            string appRegistoDB = String.Format("WELIC{0}{1}{2}", m_AppID.PadRight(6, '_'), dataStrN, HostName);

            m_nomeregistoapptempdb = appRegistoDB;

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = m_connTemp;
            // ']' is doubled so the name stays inside the bracket quoting. The '#' makes it a
            // local temp table owned by the m_connTemp session. Errors here are not caught.
            cmd.CommandText = String.Format("CREATE TABLE [#{0}] (  [NumRegisto] [numeric](18, 0) NOT NULL )", appRegistoDB.Replace("]", "]]"));
            cmd.ExecuteNonQuery();
            cmd.Dispose();

            //Log no postos
            RegistaLicSrvApp();

            return 1;
        }

        /// <summary>
        /// Returns false only when the expiry date sorts before today's date on the master server.
        /// A blank expiry or any error gives true.
        /// </summary>
        private bool PassaDataEx(string lData)
        {
            bool resp = true;

            if (lData.Trim().Length == 0)
                return resp;

            try
            {
                System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection();

                conn.ConnectionString = ModTordaRexLic.get_connMaster();
                conn.Open();

                string cmdQT = string.Format(" select getdate() as data ");

                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = cmdQT;
                cmd.Connection = conn;
                SqlDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    // Takes the first ten characters of the server date's string form and parses
                    // them back. This drops the time, and the result depends on the process
                    // culture's date format.
                    string dataatual = dr["data"].ToString().Substring(0, 10);
                    DateTime dtActual = Convert.ToDateTime(dataatual);

                    // Today's date is formatted as yyyy-MM-dd and compared with lData as a string,
                    // so lData is expected in that form. An expiry equal to today passes; the day
                    // before fails.
                    int comp = String.Compare(lData, dtActual.ToString("yyyy-MM-dd"));
                    if (comp < 0)
                    {
                        resp = false;
                    }
                }
                dr.Close();
                dr.Dispose();
                cmd.Dispose();
                conn.Close();
                conn.Dispose();

            }
            catch (Exception ex)
            {

            }

            return resp;
        }

        private string EuroUpdatesServerName()
        {
            string resp = "";
            System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection();
            conn.ConnectionString = ModTordaRexLic.get_connMaster();
            conn.Open();
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select @@servername";
            resp = cmd.ExecuteScalar().ToString();
            conn.Close();
            conn.Dispose();
            return resp;
        }

        /// <summary>
        /// Creates the server-binding table on the application server, named "WSLIC", the server
        /// name, "£@£", the licence ID and "£@£". It always returns 0, and exceptions reach
        /// RegistaPosto's caller.
        /// </summary>
        private int RegistaLicSrvApp()
        {
            int grc = 0;
            string compName = System.Environment.MachineName;

            DateTime dataHora = System.DateTime.Now;
            // The separators let PassaLic2Srv split the name back into server and licence ID. The
            // trailing separator keeps tempdb's name padding out of the licence ID.
            string appRegistoDB = String.Format("WSLIC{0}£@£{1}£@£", EuroUpdatesServerName(), m_Licenca.Lic.HaspId);

            m_nomeregistoappDBApp = appRegistoDB;

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = m_connAPP;
            cmd.CommandText = String.Format("CREATE TABLE [#{0}] (  [NumRegisto] [numeric](18, 0) NOT NULL )", appRegistoDB.Replace("]", "]]"));
            cmd.ExecuteNonQuery();
            cmd.Dispose();

            return grc;
        }

        private bool PassaLic2Srv()
        {

            /**  Uma licença não pode ser usada em servidor difrentes */

            bool resp = true;

            try
            {
                System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection();

                // Reads TempDB on the application server, where RegistaLicSrvApp's tables live.
                conn.ConnectionString = ModTordaRexLic.get_connManual("TempDB", m_APPSQLServer, m_APPSQLLogin, m_APPSQLPassword, m_APPSQLWinAuth);
                conn.Open();

                string cmdQT = string.Format("Select name from SysObjects with (nolock) where name like '#WSLIC%'");

                SqlDataAdapter da = new SqlDataAdapter(new SqlCommand() { Connection = conn, CommandText = cmdQT });
                DataTable dt = new DataTable();
                da.Fill(dt);

                string SQLResterAtivo = EuroUpdatesServerName();

                string rec;
                string[] parts;
                string SQLServer;
                string HaspIDlic;
                foreach (DataRow dr in dt.Rows)
                {
                    rec = dr["name"].ToString();
                    // Example: "#WSLICSRV1£@£H1£@£" followed by padding splits into "#WSLICSRV1",
                    // "H1" and the padding.
                    parts = rec.Split(new string[] { "£@£" }, StringSplitOptions.RemoveEmptyEntries);
                    // Substring(6) removes the "#WSLIC" prefix from the first part, leaving the
                    // server name.
                    SQLServer = parts[0].Substring(6);
                    HaspIDlic = parts[1];
                    // Tables for other licence IDs are ignored. The first table with this licence
                    // ID and a different server name stops the scan with false.
                    if (HaspIDlic == m_Licenca.Lic.HaspId)
                    {
                        if (SQLServer != SQLResterAtivo)
                        {
                            resp = false;
                            break;
                        }
                    }
                }
                da.Dispose();
                dt.Dispose();
                conn.Close();
                conn.Dispose();

            }
            catch (Exception ex)
            {
                // Any error, including a name without two parts, counts as passing.
                resp = true;
            }

            return resp;
        }

        /// <summary>
        /// Drops the seat table and the binding table through the sessions that created them. Each
        /// drop is tried on its own and failures are ignored, such as when a table is already gone
        /// or Init never created it. The connections stay open.
        /// </summary>
        public void KillReg()
        {
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = m_connTemp;
                cmd.CommandText = String.Format("DROP TABLE [#{0}] ", m_nomeregistoapptempdb.Replace("]", "]]"));
                cmd.ExecuteNonQuery();
                cmd.Dispose();
            }
            catch (Exception ex)
            {
            }

            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = m_connAPP;
                cmd.CommandText = String.Format("DROP TABLE [#{0}] ", m_nomeregistoappDBApp.Replace("]", "]]"));
                cmd.ExecuteNonQuery();
                cmd.Dispose();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// m_connTemp is closed without a guard, so Init must have created it; the application
        /// connection is closed inside a try. Ending these sessions also removes any temp tables
        /// they still held, then a garbage collection is forced.
        /// </summary>
        public void Disconnect()
        {
            m_connTemp.Close();
            m_connTemp.Dispose();

            try
            {
                m_connAPP.Close();
                m_connAPP.Dispose();
            }
            catch (Exception ex)
            {

            }
            GC.Collect();
        }

        /// <summary>
        /// Returns true when the licence text loads. It also refreshes mPropoeActLic and
        /// mLastCheckUpdateReadLicenca, and any exception leaves the result as it was when it was
        /// thrown.
        /// </summary>
        private bool ReadLicenca()
        {
            bool resp = false;
            try
            {
                SqlConnection conn = new SqlConnection(LicencaConnStr());
                conn.Open();
                SqlCommand cmd = new SqlCommand("Select Licenca from Licenca with (nolock) ", conn);

                // ExecuteScalar returns the Licenca text of the first row.
                string buffer = (string)cmd.ExecuteScalar();

                cmd.Dispose();
                // m_Licenca is replaced before LoadBuffer runs, so a failed load does not keep the
                // previous licence.
                m_Licenca = new Licenca_File();
                if (m_Licenca.LoadBuffer(buffer, ModTordaRexLic.get_connTempDB()))
                {
                    resp = true;
                }
                // Reset first, so these fields hold defaults if the second query fails.
                mLastCheckUpdateReadLicenca = DateTime.MinValue;
                mPropoeActLic = 0;
                // Nulls become 0 and a fixed early date, which InstalaLicenca can later write back
                // on insert.
                cmd = new SqlCommand("Select IsNull(PropoeActLic,0) as PropoeActLic, IsNull(LastCheckUpdate, convert(datetime, '1990-01-01T00:00:00')) as LastCheckUpdate from Licenca", conn);
                SqlDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    mPropoeActLic = MainMod.drint(dr["PropoeActLic"]);
                    mLastCheckUpdateReadLicenca = MainMod.drDateTime(dr["LastCheckUpdate"]);
                }
                dr.Close();
                conn.Close();
                conn.Dispose();

            }
            catch (Exception ex)
            {
            }
            return resp;
        }

        /// <summary>
        /// Stores each icon from the first table of lista in AplicacoesIcons: a row is inserted
        /// when no row exists for its appid, otherwise every matching row is updated. Any error
        /// stops the loop and is ignored.
        /// </summary>
        private void ActLista(DataSet lista)
        {
            try
            {
                SqlConnection conn = new SqlConnection(ModTordaRexLic.get_connEuroUpdates());
                conn.Open();

                SqlCommand cmdU = new SqlCommand();
                cmdU.Connection = conn;
                string appid;
                int recCon;
                foreach (DataRow lin in lista.Tables[0].Rows)
                {
                    appid = lin["appid"].ToString();
                    // Cleared on every row so the previous row's @icon is not added a second time.
                    cmdU.Parameters.Clear();
                    cmdU.CommandText = "Select count(numregisto) from AplicacoesIcons with (nolock) Where appid=@appid";
                    cmdU.Parameters.Add("@appid", SqlDbType.NChar, 6).Value = lin["appid"];
                    // count() returns int, so the cast holds.
                    recCon = (int)cmdU.ExecuteScalar();
                    if (recCon == 0)
                    {
                        cmdU.CommandText = "insert into AplicacoesIcons (appid,icon) values (@appid,@icon)";
                        cmdU.Parameters.Add("@icon", SqlDbType.Image).Value = lin["icon"];
                    }
                    else
                    {
                        cmdU.CommandText = "Update AplicacoesIcons set icon=@icon Where appid=@appid ";
                        cmdU.Parameters.Add("@icon", SqlDbType.Image).Value = lin["icon"];
                    }
                    cmdU.ExecuteNonQuery();
                }
                conn.Close();
                conn.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns how many tempdb objects start with "#" plus m_nomeregistoapptempdb. Nothing here
        /// catches exceptions, so failures reach RegistaPosto.
        /// </summary>
        private int CheckRegistoAppTempDB()
        {
            int qt = 0;
            System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection();

            conn.ConnectionString = ModTordaRexLic.get_connTempDB();
            conn.Open();

            // The length plus one covers the leading '#'. For a 30-character name, the first 31
            // characters of each object name are compared, which ignores tempdb's padding.
            string cmdQT = string.Format(" select isnull(count(name) ,0) as conta from sysobjects with (nolock) where substring(name,1,{0})=@nome", m_nomeregistoapptempdb.Length + 1);

            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = cmdQT;
            cmd.Parameters.Add("@nome", SqlDbType.NVarChar, 256).Value = "#" + m_nomeregistoapptempdb;
            cmd.Connection = conn;
            SqlDataReader dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                qt = MainMod.drint(dr["conta"]);
            }
            dr.Close();
            dr.Dispose();
            cmd.Dispose();
            conn.Close();
            conn.Dispose();

            return qt;
        }

        /// <summary>
        /// This and the following getters return "" or a fixed number in control mode. Otherwise
        /// they read m_Licenca, which must have been loaded.
        /// </summary>
        public string getNome()
        {
            if (m_cl) return "";
            return m_Licenca.Lic.NomeCabecalho;
        }

        public string getContribuinte()
        {
            if (m_cl) return "";
            return m_Licenca.Lic.Contribuinte;
        }

        public string getObservacoes()
        {
            if (m_cl) return "";
            return m_Licenca.Lic.Observacoes;
        }

        public string getLicID()
        {
            if (m_cl) return "";
            return m_Licenca.Lic.HaspId;
        }

        /// <summary>
        /// Returns 1 in control mode, 0 when m_AppID is not in the licence, and otherwise Contrato
        /// converted by MainMod.drint.
        /// </summary>
        public int getContrato()
        {
            if (m_cl) return 1;
            Aplicacao appTest = m_Licenca.Lic.GetAplicacao(m_AppID);
            if (appTest == null)
            {
                return 0;
            }
            else
                return MainMod.drint(m_Licenca.Lic.GetAplicacao(m_AppID).Contrato);
        }

        /// <summary>
        /// Returns 0 in control mode or for an unlicensed app.
        /// </summary>
        public int getMaxEmpresas()
        {
            if (m_cl) return 0;
            Aplicacao appTest = m_Licenca.Lic.GetAplicacao(m_AppID);
            if (appTest == null)
            {
                return 0;
            }
            else
                return m_Licenca.Lic.GetAplicacao(m_AppID).MaxEmpresas;
        }

        public string getDataIniContrato()
        {
            if (m_cl) return "";
            Aplicacao appTest = m_Licenca.Lic.GetAplicacao(m_AppID);
            if (appTest == null)
            {
                return "";
            }
            else
                return m_Licenca.Lic.GetAplicacao(m_AppID).DataIniContrato;
        }

        public string getDataExpiraContrato()
        {
            if (m_cl) return "";
            Aplicacao appTest = m_Licenca.Lic.GetAplicacao(m_AppID);
            if (appTest == null)
            {
                return "";
            }
            else
                return m_Licenca.Lic.GetAplicacao(m_AppID).DataFimContrato;
        }

        public string getDataExpiraGeral()
        {
            if (m_cl) return "";
            Aplicacao appTest = m_Licenca.Lic.GetAplicacao(m_AppID);
            if (appTest == null)
            {
                return "";
            }
            else
                return m_Licenca.Lic.GetAplicacao(m_AppID).Expiracao;
        }

        /// <summary>
        /// Licensed seat count for m_AppID, the limit RegistaPosto and Verifica compare against.
        /// </summary>
        public int getTotalPostos()
        {
            if (m_cl) return 0;
            Aplicacao appTest = m_Licenca.Lic.GetAplicacao(m_AppID);
            if (appTest == null)
            {
                return 0;
            }
            else
                return m_Licenca.Lic.GetAplicacao(m_AppID).Postos;
        }

        /// <summary>
        /// ActualizaContagem runs first so PostosOnline is read after the licence refreshes its
        /// count.
        /// </summary>
        public int getTotalPostosOnline()
        {
            if (m_cl) return 0;
            m_Licenca.Lic.ActualizaContagem();
            Aplicacao appTest = m_Licenca.Lic.GetAplicacao(m_AppID);
            if (appTest == null)
            {
                return 0;
            }
            else
                return appTest.PostosOnline;
        }

        /// <summary>
        /// Returns true in control mode without consulting a licence.
        /// </summary>
        public bool ExisteAppIDLic(string appID)
        {
            if (m_cl) return true;
            Aplicacao appTest = m_Licenca.Lic.GetAplicacao(appID);
            if (appTest == null)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        // Configura a Class com string de Conexão do "APP"
        private bool LoadConfigura()
        {

            bool resp = true;
            try
            {
                // These lines replace any licence-server values set by Init_ConfigManual, and
                // m_WindowsAuth is forced to false even if Init received appWinAuth true.
                ModTordaRexLic.m_SQLServer = m_APPSQLServer;
                ModTordaRexLic.m_SQLLogin = m_APPSQLLogin;
                ModTordaRexLic.m_WindowsAuth = false;
                ModTordaRexLic.m_SQLPassword = m_APPSQLPassword;
            }
            catch (Exception ex)
            {
                resp = false;
            }

            return resp;
        }

        /// <summary>
        /// Authorises when the licence allows all contribuintes or the main contribuinte matches
        /// (trimmed, case-insensitive). Otherwise it looks for a licensed contribuinte entry whose
        /// date for key chave is on or after datactrl. Any error gives false.
        /// </summary>
        public bool PassaContribLic(string contribuinte, string datactrl, string chave)
        {

            bool autorizado = false;


            if (m_Licenca.Lic.AutorizaTodosContribuintes == 1)
            {
                return true;
            }


            if (contribuinte.ToLower().Trim() == m_Licenca.Lic.Contribuinte.ToLower().Trim())
            {
                return true;
            }

            try
            {
                string data;
                string[] partes;
                foreach (Contribuinte c in m_Licenca.Lic.Contribuintes)
                {

                    if (c.Contrib.ToLower().Trim() == contribuinte.ToLower().Trim())
                    {
                        data = c.Data;

                        // Data holds ';'-separated parts; only the first part starting with chave
                        // in each matching entry is used when its date is valid.
                        partes = data.Split(new char[] { ';' });
                        foreach (string p in partes)
                        {
                            if (p.ToLower().Trim().StartsWith(chave.ToLower().Trim()))
                            {
                                // The first five characters of the part are dropped, so a part of
                                // 15 characters leaves a 10-character date. A part shorter than
                                // five characters throws and the result becomes false.
                                string dataChave = p.Substring(5);
                                if (dataChave.Length == 10)
                                {
                                    // Dates are compared as strings, so the licensed date must be
                                    // in the same form as datactrl. An equal date authorises.
                                    int comp = String.Compare(dataChave, datactrl);
                                    if (comp >= 0)
                                        autorizado = true;
                                    // Leaves only the inner loop, so another entry with the same
                                    // contribuinte can still set autorizado.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                autorizado = false;
            }

            return autorizado;
        }

        /// <summary>
        /// Returns the 10-character date stored for chave in the contribuinte's entry. It gives ""
        /// when all contribuintes are allowed, when nothing matches or on error, and the main
        /// contribuinte is not checked here.
        /// </summary>
        public string GetDataContratoContribLic(string contribuinte, string chave)
        {

            string res = "";


            if (m_Licenca.Lic.AutorizaTodosContribuintes == 1)
            {
                return res;
            }

            try
            {
                string data;
                string[] partes;
                foreach (Contribuinte c in m_Licenca.Lic.Contribuintes)
                {

                    if (c.Contrib.ToLower().Trim() == contribuinte.ToLower().Trim())
                    {
                        data = c.Data;

                        partes = data.Split(new char[] { ';' });
                        foreach (string p in partes)
                        {
                            // When several entries share the contribuinte, the last one with a
                            // valid date for chave wins.
                            if (p.ToLower().Trim().StartsWith(chave.ToLower().Trim()))
                            {
                                string dataChave = p.Substring(5);
                                if (dataChave.Length == 10)
                                {
                                    res = dataChave;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                res = "";
            }

            return res;
        }

        /// <summary>
        /// Returns the licence ID from Licenca.licID, or from InfoVer.HID when that is blank or the
        /// first query fails. It returns "" if both fail.
        /// </summary>
        private string GetHAspIDFromSQL()
        {
            string sql = "";
            try
            {
                var cs = new SqlConnection();
                cs.ConnectionString = ModTordaRexLic.get_connEuroUpdates();
                cs.Open();
                var cmd = new SqlCommand();
                cmd.Connection = cs;
                cmd.CommandText = "Select top 1 licID from Licenca with (nolock) ";
                try
                {
                    var dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        sql = dr["LicID"].ToString();
                    }
                    dr.Close();
                }
                catch (Exception ex)
                {
                }
                if (sql.Trim().Length == 0)
                {
                    cmd.CommandText = "Select top 1 HID from InfoVer with (nolock) ";
                    var dr2 = cmd.ExecuteReader();
                    if (dr2.Read())
                    {
                        sql = dr2["HID"].ToString();
                    }
                    dr2.Close();
                    dr2.Dispose();
                }
                cs.Close();
                cs.Dispose();
            }
            catch (Exception ex)
            {
            }
            return sql;
        }

        /// <summary>
        /// Loads the licence from the EuroUpdates database on any given server without touching
        /// this instance's state. It returns null unless p equals the constant below or the licence
        /// fails to load, and connection errors are not caught.
        /// </summary>
        public LicencasMan.Licenca_File LicInfo(int p, string sqlServer, string sqlLogin, string sqlPassword)
        {
            if (p != 154826)
                return null;

            bool resp = false;
            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(sqlServer, "EuroUpdates", sqlLogin, sqlPassword));
            conn.Open();

            SqlCommand cmd = new SqlCommand("Select Licenca from Licenca", conn);

            string buffer = (string)cmd.ExecuteScalar();

            cmd.Dispose();
            LicencasMan.Licenca_File lic = new LicencasMan.Licenca_File();

            if (lic.LoadBuffer(buffer, MainMod.ConnStrManual(sqlServer, "TempDB", sqlLogin, sqlPassword)))
            {
                resp = true;
            }

            conn.Close();
            conn.Dispose();

            if (resp)
            {
                return lic;
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// Runs "cmd.exe /c ver" and returns its output with CR and LF removed, or "" if the
        /// process cannot start.
        /// </summary>
        private string getOSVer()
        {
            string output = "";
            try
            {
                System.Diagnostics.Process pProcess = new System.Diagnostics.Process();
                pProcess.StartInfo.FileName = "cmd.exe";
                pProcess.StartInfo.Arguments = "/c ver";
                pProcess.StartInfo.UseShellExecute = false;
                pProcess.StartInfo.RedirectStandardOutput = true;
                pProcess.Start();
                output = pProcess.StandardOutput.ReadToEnd();
                pProcess.WaitForExit();
            }
            catch (Exception)
            {
                output = "";
            }
            return output.Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// Reads the licence directly, ignoring m_cl, so it needs a loaded licence.
        /// </summary>
        public int LogAcessoAtivo()
        {
            return m_Licenca.Lic.LogAcessoAtivo;
        }

        /// <summary>
        /// Returns 1 in control mode without reading the licence.
        /// </summary>
        public int getServicos()
        {
            if (m_cl) return 1;
            return m_Licenca.Lic.Servicos;
        }

        /// <summary>
        /// Inserts one LogAcesso row on serverL in the LicencaDB() database with a new GUID as ID.
        /// The date and time come from the database server. Errors are ignored, and LoadConfigura
        /// runs first, overwriting the shared connection fields.
        /// </summary>
        public void LogAcesso(string serverL, string loginL, string passwordL, string HaspID, string AppID, string AppVersao, string Equipamento, string EquipamentoVersao, string EquipamentoUtilizador, string EmpresaCodigo, string EmpresaContribuinte, string EmpresaUtilizador, string Outros)
        {
            if (!LoadConfigura())
                return;
            if (EquipamentoVersao.Trim().Length == 0)
            {
                // A blank device version is filled with the local OS version string.
                EquipamentoVersao = getOSVer();
            }

            SqlConnection conn = new SqlConnection();
            SqlCommand cmd = new SqlCommand();
            try
            {
                conn.ConnectionString = ModTordaRexLic.get_connManual(LicencaDB(), serverL, loginL, passwordL, false);
                conn.Open();
                SqlCommand cmdLAI = new SqlCommand();
                cmdLAI.Connection = conn;
                cmdLAI.Parameters.Add("@ID", SqlDbType.VarChar, 50).Value = System.Guid.NewGuid().ToString();
                cmdLAI.Parameters.Add("@LicID", SqlDbType.VarChar, 50).Value = HaspID;
                cmdLAI.Parameters.Add("@Aplicativo", SqlDbType.VarChar, 50).Value = AppID;
                cmdLAI.Parameters.Add("@AplicativoVersao", SqlDbType.VarChar, 20).Value = AppVersao;
                cmdLAI.Parameters.Add("@Equipamento", SqlDbType.VarChar, 50).Value = Equipamento;
                cmdLAI.Parameters.Add("@EquipamentoVersao", SqlDbType.Text).Value = EquipamentoVersao;
                cmdLAI.Parameters.Add("@EquipamentoUtilizador", SqlDbType.VarChar, 128).Value = EquipamentoUtilizador;
                cmdLAI.Parameters.Add("@EmpresaCodigo", SqlDbType.VarChar, 4).Value = EmpresaCodigo;
                cmdLAI.Parameters.Add("@EmpresaContribuinte", SqlDbType.VarChar, 20).Value = EmpresaContribuinte;
                cmdLAI.Parameters.Add("@EmpresaUtilizador", SqlDbType.VarChar, 128).Value = EmpresaUtilizador;
                cmdLAI.Parameters.Add("@Outros", SqlDbType.Text).Value = Outros;
                // Style 23 gives yyyy-mm-dd (fitting Data varchar(10)) and style 8 gives hh:mi:ss
                // (fitting Hora varchar(8)).
                cmdLAI.CommandText = "INSERT INTO LogAcesso (ID, LicID, Data, Hora, Aplicativo, AplicativoVersao, Equipamento, EquipamentoVersao, EquipamentoUtilizador, EmpresaCodigo, EmpresaContribuinte, EmpresaUtilizador, Outros) VALUES ( @ID, @LicID, CONVERT(varchar(10), getdate(), 23),CONVERT(varchar, getdate(), 8), @Aplicativo, @AplicativoVersao, @Equipamento, @EquipamentoVersao, @EquipamentoUtilizador, @EmpresaCodigo, @EmpresaContribuinte, @EmpresaUtilizador, @Outros)";
                cmdLAI.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
            }
            finally
            {
                cmd.Dispose();
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Dispose();
            }
        }

        // EuroUpdates

        public static void ActualizaDB(bool CriaDB)
        {
            // Builds or extends the EuroUpdates schema. It creates the database when asked, then
            // creates or adds the licence, icon, control, version and access-log tables and
            // columns, and it can run repeatedly. Any exception ends the work early and is
            // ignored.
            try
            {
                /* Cria o DB */
                if (CriaDB)
                {
                    ModTordaRexLic.CreateDatabase("EuroUpdates");
                }
                SqlConnection conn = new SqlConnection();
                conn.ConnectionString = ModTordaRexLic.get_connEuroUpdates();
                conn.Open();

                SqlCommand cmd = new SqlCommand();
                try
                {
                    // Fails when Licenca already exists; the catch lets the column additions below
                    // run either way.
                    cmd = new SqlCommand(string.Format(" create table Licenca ( NumRegisto numeric(18,0) identity (1,1) not null )"), conn);
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = string.Format("ALTER TABLE [Licenca]  ADD  CONSTRAINT [PK_NumRegisto] PRIMARY KEY  ( [NumRegisto] )  ");
                    cmd.ExecuteNonQuery();
                }
                catch { }

                // Columns are added one by one so an older Licenca table gains the fields that
                // ReadLicenca and CheckActualizaLic_AndroidImport read.
                ModTordaRexLic.AddField(conn, "Licenca", "Licenca", "text null", true);
                ModTordaRexLic.AddField(conn, "Licenca", "LicID", "varchar(50) null", true);
                ModTordaRexLic.AddField(conn, "Licenca", "LastCheckUpdate", "datetime null", true);
                ModTordaRexLic.AddField(conn, "Licenca", "MinUpdCheck", "int null", true);
                ModTordaRexLic.AddField(conn, "Licenca", "PropoeActLic", "smallint null", true);

                ModTordaRexLic.CreateTable(conn, "AplicacoesIcons", true);
                ModTordaRexLic.AddField(conn, "AplicacoesIcons", "appid", "varchar(6) null", true);
                ModTordaRexLic.AddField(conn, "AplicacoesIcons", "Icon", "image null", true);

                ModTordaRexLic.CreateTable(conn, "ControloLic", true);
                ModTordaRexLic.AddField(conn, "ControloLic", "data", "text null", true);

                ModTordaRexLic.CreateTable(conn, "INFOVER", true);
                ModTordaRexLic.AddField(conn, "INFOVER", "appid", "varchar(128) null", true);
                ModTordaRexLic.AddField(conn, "INFOVER", "ver", "varchar(128) null", true);

                ModTordaRexLic.CreateTable(conn, "AppVer", true);
                ModTordaRexLic.AddField(conn, "AppVer", "AppID", "varchar (10) null", true);
                ModTordaRexLic.AddField(conn, "AppVer", "Versao", "varchar (50) null", true);
                ModTordaRexLic.AddField(conn, "AppVer", "DataExe", "varchar (10) null", true);

                /* Inadmissivel - pode dar erro no SELECT TOP 1 ... WHERE */

                try
                {
                    // cmd was bound to conn in the Licenca step above, so it can be reused here.
                    // Creating the index fails once it exists or while duplicate AppIDs remain,
                    // and the catch continues.
                    cmd.CommandText = "Create Unique Index IX_AppID on AppVer (AppID)";
                    cmd.ExecuteNonQuery();
                }
                catch { }

                //// Log de Acesso (Postos )

                ModTordaRexLic.CreateTable(conn, "LogAcesso", true);
                // Column sizes match the parameters in LogAcesso, except EmpresaCodigo, which is
                // wider here than its varchar(4) parameter.
                ModTordaRexLic.AddField(conn, "LogAcesso", "ID", "varchar (50) null", true);
                ModTordaRexLic.AddField(conn, "LogAcesso", "LicID", "varchar (50) null", true);
                ModTordaRexLic.AddField(conn, "LogAcesso", "Data", "varchar (10) null", true);
                ModTordaRexLic.AddField(conn, "LogAcesso", "Hora", "varchar (8) null", true);
                ModTordaRexLic.AddField(conn, "LogAcesso", "Aplicativo", "varchar (50) null", true);
                ModTordaRexLic.AddField(conn, "LogAcesso", "AplicativoVersao", "varchar (20) null", true);
                ModTordaRexLic.AddField(conn, "LogAcesso", "Equipamento", "varchar (50) null", true);
                ModTordaRexLic.AddField(conn, "LogAcesso", "EquipamentoVersao", "text null", true);
                ModTordaRexLic.AddField(conn, "LogAcesso", "EquipamentoUtilizador", "varchar(128) null", true);
                ModTordaRexLic.AddField(conn, "LogAcesso", "EmpresaCodigo", "varchar(20) null", true);
                ModTordaRexLic.AddField(conn, "LogAcesso", "EmpresaContribuinte", "varchar(20) null", true);
                ModTordaRexLic.AddField(conn, "LogAcesso", "EmpresaUtilizador", "varchar(128) null", true);
                ModTordaRexLic.AddField(conn, "LogAcesso", "Outros", "text null", true);

                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Update check for the import service. It records this assembly's version, asks the
        /// licence web service whether a new licence is due, installs it and stores when it last
        /// checked. A server-wide lock table keeps concurrent runs from doing this together.
        /// </summary>
        public void CheckActualizaLic_AndroidImport(string AppID, string ServiceVersion)
        {
            string m_ExeName = "AndroidImport.dll";
            m_APPExeName = m_ExeName;

            string m_ExeVersao = "";

            m_AppID = AppID;

            string m_ExeData = "";
            string m_ExePath = "";
            string m_ServerInfo = "";

            StringBuilder Apps = new StringBuilder();
            StringBuilder AppsVersoes = new StringBuilder();
            StringBuilder AppsDatas = new StringBuilder();
            string idrc;
            DateTime fdr;
            try
            {
                idrc = System.Reflection.Assembly.GetExecutingAssembly().Location;
                m_ExePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                if (System.IO.File.Exists(m_ExePath))
                {
                    fdr = System.IO.File.GetLastWriteTimeUtc(m_ExePath);
                    // The assembly's last write time (UTC) as yyyy-MM-dd, stored with the version
                    // in AppVer.
                    m_ExeData = String.Format("{0}-{1}-{2}", fdr.Year.ToString(), MainMod.Zerar(fdr.Month.ToString(), 2, "0"), MainMod.Zerar(fdr.Day.ToString(), 2, "0"));
                    m_ExeVersao = ServiceVersion;
                }
            }
            catch
            {
            }
            // From here on the ModTordaRexLic connection helpers are called with the application
            // server settings.
            if (!LoadConfigura())
                return;

            // Ensures the tables used below exist before the licence is read.
            ActualizaDB(true);

            if (!ReadLicenca())
            {
                return;
            }

            bool err = false;

            SqlConnection conn = new SqlConnection();
            SqlCommand cmd = new SqlCommand();
            try
            {
                conn.ConnectionString = ModTordaRexLic.get_connEuroUpdates();
                conn.Open();
                cmd.Connection = conn;
                // A global temp table used as a lock. If another session already created it, this
                // throws, err becomes true and the method returns without checking. SQL Server
                // drops it when the creating session ends.
                cmd.CommandText = "Create Table ##LockUpdateEuroLic (NumRegisto numeric (18,0) identity (1,1))";
                cmd.ExecuteNonQuery();

                if (m_ExeVersao.Length > 0)
                {
                    string dbVersao = "";
                    SqlCommand cmdV = new SqlCommand();
                    cmdV.Connection = conn;
                    try
                    {
                        if (!m_ExeVersao.Equals(""))
                        {
                            // Removes rows with an empty version so they cannot block the insert
                            // below.
                            cmdV.CommandText = "Delete from AppVer Where Versao=''";
                            cmdV.ExecuteNonQuery();

                            cmdV.CommandText = "Select Versao from AppVer Where AppID=@AppID";
                            // AppVer is keyed on the first three characters of AppID. An AppID
                            // shorter than three characters throws, and the catch below skips the
                            // version step.
                            cmdV.Parameters.Add("@AppID", SqlDbType.VarChar, 10).Value = AppID.Substring(0, 3);

                            SqlDataReader dr = cmdV.ExecuteReader();
                            if (dr.Read())
                            {
                                dbVersao = dr["Versao"].ToString();
                            }
                            dr.Close();

                            cmdV.Parameters.Add("@Versao", SqlDbType.VarChar, 50).Value = m_ExeVersao;
                            cmdV.Parameters.Add("@DataExe", SqlDbType.VarChar, 10).Value = m_ExeData;

                            // No stored version means insert; otherwise the row is updated only
                            // when the new version string sorts after the stored one.
                            if (dbVersao.Equals(""))
                            {
                                cmdV.CommandText = "Insert Into AppVer (AppID, Versao, DataExe) values (@AppID, @Versao, @DataExe)";
                                cmdV.ExecuteNonQuery();
                            }
                            else
                            {
                                if (m_ExeVersao.CompareTo(dbVersao) > 0)
                                {
                                    cmdV.CommandText = "Update AppVer Set  Versao=@Versao,DataExe= @DataExe Where AppID=@AppID";
                                    cmdV.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                    cmdV.Dispose();
                }
            }
            catch
            {
                // Covers failures of the connection or the lock creation; the version step has its
                // own catch.
                err = true; // Lock
            }

            if (err == true)
            {
                // Já não conseguiu aceder ao DB - Retorna
                try
                {
                    // Only cleanup here: the lock table was not created by this session, so there
                    // is nothing to drop.
                    cmd.Dispose();
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                    conn.Dispose();
                }
                catch
                {
                }
            }
            else
            {
                if (!MainMod.IsConnectionAvailable())
                {
                    // Sem Rede
                    if (mPropoeActLic == 1)
                    {
                        // Offline branch: only when the licence sets PropoeActLic to 1, the server
                        // date is compared with the contract end of this app.
                        string dataref = "";

                        SqlConnection connH = new SqlConnection();
                        SqlCommand cmdH = new SqlCommand();
                        try
                        {
                            connH.ConnectionString = ModTordaRexLic.get_connEuroUpdates();
                            connH.Open();
                            cmdH.CommandText = "Select getDate() as DataAct";
                            cmdH.Connection = connH;

                            // The server date, formatted as yyyy-MM-dd; it stays "" if the query
                            // fails, which skips the comparison.
                            DateTime dataSql = MainMod.drDateTime(cmdH.ExecuteScalar());
                            dataref = String.Format("{0}-{1}-{2}", dataSql.Year, MainMod.Zerar(dataSql.Month.ToString(), 2, "0"), MainMod.Zerar(dataSql.Day.ToString(), 2, "0"));
                        }
                        catch (Exception ex)
                        {
                        }
                        finally
                        {
                            cmdH.Dispose();
                            if (connH.State == ConnectionState.Open)
                            {
                                connH.Close();
                            }
                            connH.Dispose();
                        }
                        bool pedeUpdate = false;

                        if (dataref.Length > 0)
                        {
                            if (ReadLicenca())
                            {
                                foreach (Aplicacao a in m_Licenca.Lic.Aplicacoes)
                                {
                                    if (a.Id.Equals(AppID))
                                    {
                                        // True when today's date string is on or after the app's
                                        // contract end date string.
                                        if (dataref.CompareTo(a.DataFimContrato) >= 0)
                                        {
                                            pedeUpdate = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Com Rede
                    DateTime dataUltimaActualizacao = DateTime.MinValue;
                    // Defaults for when the Licenca query fails: both dates stay MinValue, their
                    // difference is 0, and no web check happens.
                    DateTime dataServer = DateTime.MinValue;
                    int minutosPassarCheck = 180;

                    SqlConnection connH = new SqlConnection();
                    SqlCommand cmdH = new SqlCommand();
                    try
                    {
                        connH.ConnectionString = ModTordaRexLic.get_connEuroUpdates();
                        connH.Open();
                        // MinUpdCheck defaults to 180 minutes when null, and the server's clock is
                        // used for all date arithmetic.
                        cmdH.CommandText = "Select LastCheckUpdate, IsNull(MinUpdCheck, 180) as MinUpdCheck, getDate() as DataServer from Licenca";
                        cmdH.Connection = connH;
                        SqlDataReader drH = cmdH.ExecuteReader();
                        if (drH.Read())
                        {
                            minutosPassarCheck = MainMod.drint(drH["MinUpdCheck"]);
                            dataUltimaActualizacao = MainMod.drDateTime(drH["LastCheckUpdate"]);
                            dataServer = MainMod.drDateTime(drH["DataServer"]);
                        }
                        drH.Close();
                        drH.Dispose();

                        string data1, data2;

                        data1 = String.Format("{0}-{1}-{2}", dataUltimaActualizacao.Year, MainMod.Zerar(dataUltimaActualizacao.Month.ToString(), 2, "0"), MainMod.Zerar(dataUltimaActualizacao.Day.ToString(), 2, "0"));
                        data2 = String.Format("{0}-{1}-{2}", dataServer.Year, MainMod.Zerar(dataServer.Month.ToString(), 2, "0"), MainMod.Zerar(dataServer.Day.ToString(), 2, "0"));

                        // Server information is gathered only when the last check happened on a
                        // different day than today.
                        if (!(data1.Equals(data2)))
                        {
                            m_ServerInfo = MainMod.ReadServerInfo(connH);
                        }

                        cmdH.Parameters.Clear();
                        // Builds three parallel ';'-terminated lists, one entry per AppVer row,
                        // sent together to the web service.
                        cmdH.CommandText = "Select AppID, Versao, DataExe from AppVer";

                        SqlDataReader drV = cmdH.ExecuteReader();
                        while (drV.Read())
                        {

                            Apps.AppendFormat("{0};", drV["AppID"].ToString());
                            AppsVersoes.AppendFormat("{0};", drV["Versao"].ToString());
                            AppsDatas.AppendFormat("{0};", drV["DataExe"].ToString());
                        }
                        drV.Close();
                        drV.Dispose();
                    }
                    catch (Exception ex)
                    {
                    }
                    finally
                    {
                        cmdH.Dispose();
                        if (connH.State == ConnectionState.Open)
                        {
                            connH.Close();
                        }
                        connH.Dispose();
                    }

                    // Example: with MinUpdCheck 180 and the last check 3 hours 30 minutes ago, 210
                    // > 180, so the web service is asked.
                    if ((dataServer - dataUltimaActualizacao).TotalMinutes > minutosPassarCheck)
                    {
                        try
                        {
                            wsLicencasSoapClient wsX = MainMod.BuildWsJalridorLicencasClient();

                            // The server information travels as Base64 of its UTF-8 bytes.
                            byte[] buffer = new System.Text.UTF8Encoding().GetBytes(m_ServerInfo);
                            string cod = "";
                            try
                            {
                                // A non-empty cod means a new licence should be installed. A
                                // failed call leaves cod "" and minutosPassarCheck at its stored
                                // value.
                                cod = wsX.pode_update_lic(m_Licenca.Lic.HaspId, Convert.ToBase64String(buffer), Apps.ToString(), AppsVersoes.ToString(), AppsDatas.ToString());
                                // The web service also sets the next check interval in minutes.
                                minutosPassarCheck = wsX.update_lic_refresh();
                            }
                            catch (Exception)
                            {
                            }

                            if (cod == null)
                                cod = "";
                            if (cod.Length > 0)
                            {
                                // Set temporarily so UpdateLic passes its initialisation check. It
                                // is reset to false afterwards whatever its earlier value.
                                m_lic_OK = true;
                                string errMsg = "";
                                if (this.UpdateLic(out errMsg))
                                {
                                    string srvinfo = String.Format("srv:{0};maq:{1};", ModTordaRexLic.m_SQLServer, System.Environment.MachineName);
                                    byte[] buffer2 = new System.Text.UTF8Encoding().GetBytes(srvinfo);
                                    // Reports the install back with the same cod and Base64
                                    // "srv:...;maq:...;" text naming this server and machine.
                                    wsX.update_lic_done(m_Licenca.Lic.HaspId, cod, Convert.ToBase64String(buffer2));
                                }
                                m_lic_OK = false;
                            }

                            SqlConnection connU = new SqlConnection();
                            SqlCommand cmdU = new SqlCommand();
                            try
                            {
                                connU.ConnectionString = ModTordaRexLic.get_connEuroUpdates();
                                connU.Open();
                                // A negative interval keeps the stored MinUpdCheck, and only the
                                // check time is updated.
                                if (minutosPassarCheck < 0)
                                {
                                    cmdU.CommandText = "Update Licenca Set LastCheckUpdate=getDate()";
                                }
                                else
                                {
                                    cmdU.CommandText = "Update Licenca Set LastCheckUpdate=getDate(), MinUpdCheck = @MinUpdCheck";
                                    cmdU.Parameters.Add("@MinUpdCheck", SqlDbType.Int).Value = minutosPassarCheck;
                                }
                                cmdU.Connection = connU;
                                cmdU.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                            }
                            finally
                            {
                                cmdU.Dispose();
                                if (connU.State == ConnectionState.Open)
                                {
                                    connU.Close();
                                }
                                connU.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            string msgEX = ex.Message;
                        }
                    }
                }
                try
                {
                    // Releases the lock on the normal path; closing the connection would also
                    // remove it.
                    cmd.CommandText = "Drop Table ##LockUpdateEuroLic";
                    cmd.ExecuteNonQuery();
                    cmd.Dispose();
                    conn.Close();
                    conn.Dispose();
                }
                catch { }
            }
        }

        /// <summary>
        /// Downloads the licence for the current licence ID from the web service, installs it and
        /// rereads it. It returns false in control mode, before initialisation, or on any failure,
        /// with msg explaining most cases.
        /// </summary>
        public bool UpdateLic(out string msg)
        {
            msg = "";
            if (m_cl) return false;


            bool result = true;

            if (!m_lic_OK)
            {
                msg = "A licença ainda nao foi inicializada!";

                return false;
            }

            string LicAuto_haspid = m_Licenca.Lic.HaspId;

            // A licence without an ID skips the download and still returns true.
            if (LicAuto_haspid.Length > 0)
            {
                try
                {
                    wsLicencasSoapClient wsX = MainMod.BuildWsJalridorLicencasClient();
                    // Only the first row of the first table is used, for both the licence ID and
                    // the licence text.
                    DataSet ds = wsX.Licenca(LicAuto_haspid, 0);
                    if (ds != null)
                    {
                        DataTable dt = ds.Tables[0];

                        LicAuto_haspid = dt.Rows[0]["haspid"].ToString();
                        string lic = dt.Rows[0]["lic"].ToString();

                        // Instalar licença
                        if (!InstalaLicenca(lic, true))
                        {
                            msg = "Não foi possível instalar a licença automaticamente !";
                            result = false;
                        }
                        else
                        {
                            // The new licence must parse after install, or the update counts as
                            // failed.
                            if (!ReadLicenca())
                            {
                                msg = "Não foi possível ler a nova licença !";
                                result = false;
                            }
                        }
                    }
                    else
                    {
                        msg = "Não foi possível obter a nova licença !";
                        result = false;
                    }

                    // Icons are refreshed whether or not installation succeeded, as long as the
                    // web call did not throw.
                    UpdateIconsAppsWeb();
                }
                catch (Exception ex)
                {
                    // Any exception leaves msg as it was, possibly "".
                    result = false;
                }
            }


            return result;
        }

        /// <summary>
        /// Copies application icons from the web service into AplicacoesIcons when a network is
        /// available; errors are ignored.
        /// </summary>
        private void UpdateIconsAppsWeb()
        {
            if (MainMod.IsConnectionAvailable())
            {
                try
                {
                    wsLicencasSoapClient wsX = MainMod.BuildWsJalridorLicencasClient();
                    DataSet ds = wsX.AplicacoesImagens(0);
                    this.ActLista(ds);
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Installs a licence from a file path or, when the flag is true, from the licence text
        /// itself. It is written only if it parses and has a non-empty VC, and one transaction
        /// updates every Licenca row or inserts the first.
        /// </summary>
        private bool InstalaLicenca(string filename, bool emvezdefilenameusarbuffer)
        {
            bool resp = false;

            Licenca_File licTest = new Licenca_File();
            bool carregou;
            if (!emvezdefilenameusarbuffer)
            {
                carregou = licTest.LoadFile(filename, ModTordaRexLic.get_connTempDB());
            }
            else
            {
                carregou = licTest.LoadBuffer(filename, ModTordaRexLic.get_connTempDB());
            }

            if (carregou && (licTest.Lic.VC.Length > 0))
            {

                try
                {
                    SqlConnection conn = new SqlConnection(ModTordaRexLic.get_connEuroUpdates());
                    conn.Open();

                    SqlTransaction trans = conn.BeginTransaction();

                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.Transaction = trans;

                    cmd.CommandText = "Select count(*) from Licenca with (nolock) ";

                    int qL = (int)cmd.ExecuteScalar();
                    // An existing row keeps its LastCheckUpdate; only a new row receives one.
                    if (qL > 0)
                    {
                        cmd.CommandText = "Update Licenca  set Licenca=@Licenca, LicID=@LicID ";
                    }
                    else
                    {
                        cmd.CommandText = "Insert into Licenca (Licenca,LicID, LastCheckUpdate) VALUES (@Licenca,@LicID, @LastCheckUpdate) ";
                    }

                    cmd.Parameters.Add("@Licenca", SqlDbType.NText);
                    cmd.Parameters.Add("@LicID", SqlDbType.VarChar, 50);
                    cmd.Parameters.Add("@LastCheckUpdate", SqlDbType.DateTime);
                    cmd.Parameters["@Licenca"].Value = licTest.strLic();
                    cmd.Parameters["@LicID"].Value = licTest.Lic.HaspId;

                    // MinValue means no check time was read, so the same early default that
                    // ReadLicenca substitutes for null is used.
                    if (mLastCheckUpdateReadLicenca == DateTime.MinValue)
                    {
                        cmd.Parameters["@LastCheckUpdate"].Value = new DateTime(1990, 1, 1);
                    }
                    else
                    {
                        cmd.Parameters["@LastCheckUpdate"].Value = mLastCheckUpdateReadLicenca;
                    }

                    cmd.ExecuteNonQuery();

                    trans.Commit();

                    conn.Close();
                    conn.Dispose();
                    resp = true;
                }
                catch (Exception ex)
                {
                    resp = false;
                }
            }

            return resp;
        }

        /// <summary>
        /// Like PassaContribLic but for the DIGF list, without a key and without the
        /// all-contribuintes or main-contribuinte shortcuts. The first part whose remainder is 10
        /// characters decides, and its date must not be before datactrl.
        /// </summary>
        public bool PassaContribLic_DIGF(string contribuinte, string datactrl)
        {

            bool autorizado = false;

            try
            {
                string data;
                string[] partes;
                foreach (Contribuinte c in m_Licenca.Lic.Contribuintes_DIGF)
                {

                    if (c.Contrib.ToLower().Trim() == contribuinte.ToLower().Trim())
                    {
                        data = c.Data;

                        partes = data.Split(new char[] { ';' });
                        foreach (string p in partes)
                        {
                            // The first five characters are dropped, so a part shorter than five
                            // characters throws and the result becomes false.
                            string dataChave = p.Substring(5);
                            if (dataChave.Length == 10)
                            {
                                int comp = String.Compare(dataChave, datactrl);
                                if (comp >= 0)
                                    autorizado = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                autorizado = false;
            }

            return autorizado;
        }

        /// <summary>
        /// Returns the first valid 10-character date for the contribuinte in the DIGF list. It
        /// gives "" when all contribuintes are allowed, when none matches, or on error.
        /// </summary>
        public string GetDataContratoContribLic_DIGF(string contribuinte)
        {

            string res = "";


            if (m_Licenca.Lic.AutorizaTodosContribuintes == 1)
            {
                return res;
            }

            try
            {
                string data;
                string[] partes;
                foreach (Contribuinte c in m_Licenca.Lic.Contribuintes_DIGF)
                {
                    if (c.Contrib.ToLower().Trim() == contribuinte.ToLower().Trim())
                    {
                        data = c.Data;

                        partes = data.Split(new char[] { ';' });
                        foreach (string p in partes)
                        {
                            string dataChave = p.Substring(5);
                            if (dataChave.Length == 10)
                            {
                                res = dataChave;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                res = "";
            }

            return res;
        }

        /// <summary>
        /// Lists, with a trailing ';', only DIGF contribuintes that have a valid date. When all
        /// contribuintes are allowed, every lookup returns "", so the list is empty.
        /// </summary>
        public string GetListaContribLic_DIGF()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            string status;
            foreach (Contribuinte c in m_Licenca.Lic.Contribuintes_DIGF)
            {
                status = GetDataContratoContribLic_DIGF(c.Contrib);
                if (status.Trim().Length > 0)
                {
                    sb.Append(c.Contrib);
                    sb.Append(";");
                }
            }
            return sb.ToString();
        }
    }
}
