using System;
using System.Data.SqlClient;
using LicencasMan;

namespace AndroidImportService
{
    /// <summary>
    /// Licence of the Verba side. The same licence document and checks as FenraTroLic
    /// (LicencasMan.Licenca_File, decoded through EncDec), read from the Licenca table of the Verba
    /// database the caller names, the database the Verba code also hands to CAt.Update_Certificado
    /// where the WelraNor side names EuroUpdates. A licence that cannot be read or decoded throws,
    /// so no caller goes on without it.
    /// </summary>
    public class CVerbaLic : FenraTroLic
    {
        // The application entry the Verba callers name for the device check (ExisteImeiApp("0", …)).
        private const string VerbaAppID = "0";

        private string m_verbaServer = "";
        private string m_verbaDB = "";
        private string m_verbaUid = "";
        private string m_verbaPwd = "";

        public CVerbaLic()
            : base()
        {
            m_AppID = VerbaAppID;
        }

        protected override string LicencaDB()
        {
            return m_verbaDB;
        }

        protected override string LicencaConnStr()
        {
            return ModTordaRexLic.get_connManual(m_verbaDB, m_verbaServer, m_verbaUid, m_verbaPwd, false);
        }

        private void SetVerbaDB(string server, string database, string user, string password)
        {
            m_verbaServer = server;
            m_verbaDB = database;
            m_verbaUid = user;
            m_verbaPwd = password;
            m_APPSQLServer = server;
            m_APPSQLLogin = user;
            m_APPSQLPassword = password;
        }

        /// <summary>
        /// Reads and decodes the licence. Returns true when it was read; a missing, unreadable or
        /// undecodable licence throws with the reason also left in message.
        /// </summary>
        public bool LicInfo(string server, string user, string password, string database, ref string message)
        {
            SetVerbaDB(server, database, user, password);

            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(server, database, user, password));
            conn.Open();

            SqlCommand cmd = new SqlCommand("Select Licenca from Licenca", conn);

            string buffer = cmd.ExecuteScalar() as string;

            cmd.Dispose();
            conn.Close();
            conn.Dispose();

            Licenca_File lic = new Licenca_File();

            if (buffer == null || !lic.LoadBuffer(buffer, MainMod.ConnStrManual(server, "TempDB", user, password)))
            {
                message = "Licença inválida ou ilegível.";
                throw new Exception(message);
            }

            m_Licenca = lic;
            return true;
        }

        /// <summary>
        /// Registers this terminal's seat as FenraTroLic.Init does, against the Verba server and
        /// database. Returns FenraTroLic.Init's codes (1 ok, 0 or less refused).
        /// </summary>
        public int Init(string sqlServer, string dbName, string uid, string pwd, int mvnum, string terminalid)
        {
            SetVerbaDB(sqlServer, dbName, uid, pwd);

            ModTordaRexLic.m_SQLServer = sqlServer;
            ModTordaRexLic.m_SQLLogin = uid;
            ModTordaRexLic.m_WindowsAuth = false;
            ModTordaRexLic.m_SQLPassword = pwd;

            return Init("", "Verba", VerbaAppID, mvnum, sqlServer, uid, pwd, false, terminalid);
        }

        public bool ExisteImeiApp(string appID, string deviceID)
        {
            return m_Licenca.Lic.ExisteImeiApp(appID, deviceID);
        }

        public bool ExisteModulo(string modulo)
        {
            return ExisteAppIDLic(modulo);
        }

        public string getGuid()
        {
            return getLicID();
        }

        public void LogAcesso(string appID, string appVersao, string equipamento, string equipamentoVersao, string equipamentoUtilizador, string empresaCodigo, string empresaContribuinte, string empresaUtilizador, string outros)
        {
            LogAcesso(m_verbaServer, m_verbaUid, m_verbaPwd, getLicID(), appID, appVersao, equipamento, equipamentoVersao, equipamentoUtilizador, empresaCodigo, empresaContribuinte, empresaUtilizador, outros);
        }
    }
}
