/*
 * Keeps a certificate, identified by a key, in step between a SQL Server table, a remote web
 * service and the current user's Windows certificate stores. Update_Certificado is the entry
 * point: it builds a connection, possibly from registry settings, and makes sure the table exists.
 * Check_NewCert then decides whether the cached blob is fresh enough, asks the web service for a
 * newer file when it is not, saves what it downloads, and installs the certificate if its serial
 * is not yet in the target store. The other public methods read serials and validity dates from
 * certificate files, and search, install or remove certificates by serial across the user stores.
 * Connection settings stay in fields between calls.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.Net;
using System.IO;
using Microsoft.Win32;
using EncDec;
using AndroidImportService.Jalridor.pt.JalridorService;

namespace AndroidImportService
{
    /// <summary>
    /// Names the certificate stores this class can search or install into. The first eight match a
    /// Windows StoreName under the current user, while Local_Machine and Other are understood only
    /// by InstallCertificate.
    /// </summary>
    public enum CertStore
    {
        /// <summary>
        /// Personal (My) system certificate store.
        /// </summary>
        certMy,
        /// <summary>
        /// Intermediate Certificate Authority (CA) system certificate store.
        /// </summary>
        certCertificateAuthority,
        /// <summary>
        /// Trusted Root system certificate store.
        /// </summary>
        certRoot,
        /// <summary>
        /// Other People system certificate store.
        /// </summary>
        certAddressBook,
        /// <summary>
        /// Third-Party Root Certification Authorities system certificate store.
        /// </summary>
        certAuthRoot,
        /// <summary>
        /// Untrusted Certificates system certificate store.
        /// </summary>
        certDisallowed,
        /// <summary>
        /// Trusted People system certificate store.
        /// </summary>
        certTrustedPeople,
        /// <summary>
        /// Trusted Publishers system certificate store.
        /// </summary>
        certTrustedPublisher,
        /// <summary>
        /// Personal (My) store of the local machine (the service installs its own certificates there).
        /// </summary>
        Local_Machine,
        /// <summary>
        /// Store of the tax authority's public key: Trusted People, where Update_Certificado's callers keep it.
        /// </summary>
        Other

    }

    /// <summary>
    /// Holds the SQL connection settings chosen by the last Update_Certificado call and the cache
    /// window used by Check_NewCert; each Update_Certificado call overwrites these settings.
    /// </summary>
    public class CAt
    {
        /// <summary>
        /// Minutes a cached certificate blob counts as fresh: if LastUpdate is at most this many
        /// minutes old, Check_NewCert uses the stored blob without calling the web service. With
        /// 180, a row updated 100 minutes ago is used as is, and one updated 200 minutes ago
        /// triggers a new check.
        /// </summary>
        private int m_tempo_refresh_ws_jalridor = 180;
        private string m_appExeName = "";
        private string m_dbname = "";
        private string m_server = "";
        private string m_uid = "";
        private string m_pwd = "";
        /// <summary>
        /// Set only when the settings are read from the registry; otherwise it keeps whatever an
        /// earlier call stored, which is false on a new instance.
        /// </summary>
        private bool m_winauth = false;

        public CAt()
        {
        }

        /// <summary>
        /// Reports whether a network connection is available, using the same check Check_NewCert
        /// makes before contacting the web service.
        /// </summary>
        public bool CheckInternetConnection()
        {
            return MainMod.IsConnectionAvailable();
        }

        /// <summary>
        /// Opens a certificate file, with the password when one is given, and returns its serial
        /// number trimmed and upper-cased. A whitespace-only password counts as none, and a file
        /// that cannot be opened throws from the X509Certificate2 constructor.
        /// </summary>
        public string GetCertificateFileSN(string certpath, string certpw)
        {
            string SN = "";

            if (certpw == null)
                certpw = "";

                X509Certificate2 cert;
                if (certpw.Trim().Length == 0)
                    cert = new X509Certificate2(certpath);
                else
                    cert = new X509Certificate2(certpath, certpw);

                // Store lookups in this class compare serials ignoring case, so the upper-casing
                // does not affect matching.
                SN = cert.SerialNumber.Trim().ToUpper();
            return SN;
        }

        /// <summary>
        /// Returns the NotAfter date of a certificate file, opened the same way as in
        /// GetCertificateFileSN; the initial placeholder date is either overwritten or an exception
        /// is thrown, so it is never returned.
        /// </summary>
        public DateTime GetCertificateFileExpiration(string certpath, string certpw)
        {
            DateTime dtExp = new DateTime(1900, 1, 1);

            if (certpw == null)
                certpw = "";



                X509Certificate2 cert;
                if (certpw.Trim().Length == 0)
                    cert = new X509Certificate2(certpath);
                else
                    cert = new X509Certificate2(certpath, certpw);

                dtExp = cert.NotAfter;


            return dtExp;
        }

        /// <summary>
        /// Same as the expiration reader, but returns NotBefore, the first moment the certificate
        /// is valid.
        /// </summary>
        public DateTime GetCertificateFileStartDate(string certpath, string certpw)
        {
            DateTime dtExp = new DateTime(1900, 1, 1);

            if (certpw == null)
                certpw = "";

            X509Certificate2 cert;
            if (certpw.Trim().Length == 0)
                cert = new X509Certificate2(certpath);
            else
                cert = new X509Certificate2(certpath, certpw);


            dtExp = cert.NotBefore;
            return dtExp;
        }

        /// <summary>
        /// Entry point: turns null arguments into empty strings, chooses the database connection,
        /// ensures the certificate table, maps store to a StoreName and runs Check_NewCert with
        /// cert_prefix as the table key. Returns the serial Check_NewCert leaves in certsn: the one
        /// stored for the key, the upper-cased serial of a newly downloaded file, or empty if
        /// neither exists. Any failure is rethrown as a new Exception that carries only the inner
        /// message.
        /// </summary>
        public string Update_Certificado(ref CertStore store, string cert_prefix, string certpw, string appExeName, string dbname, string server, string uid, string pwd, bool usavarsSQL, string lcid)
        {

            if (cert_prefix == null)
                cert_prefix = "";

            if (certpw == null)
                certpw = "";

            if (appExeName == null)
                appExeName = "";

            if (dbname == null)
                dbname = "";

            if (server == null)
                server = "";

            if (uid == null)
                uid = "";

            if (pwd == null)
                pwd = "";

            string certsn = "";
            SqlConnection conn = null;

            // The arguments become the defaults; the branch below may replace them.
            m_dbname = dbname;
            m_server = server;
            m_uid = uid;
            m_pwd = pwd;

            m_appExeName = appExeName;

            try
            {
                // Unless the database name begins with "verba" in any case, or usavarsSQL asks to
                // keep the caller's values, the connection goes to the EuroUpdates database.
                // Server, login, password and authentication mode then come from the current
                // user's registry key for appExeName. Example: dbname "VerbaX" keeps the
                // arguments, while "Empresa1" switches to the registry settings.
                if (!dbname.ToLower().StartsWith("verba") && !usavarsSQL)
                {
                    m_dbname = "EuroUpdates";
                    string pass = Microsoft.Win32.Registry.GetValue(String.Format("HKEY_CURRENT_USER\\Software\\JALRIDOR\\{0}\\ConfiguracaoHasp", m_appExeName), "txtPasswordSQL", "").ToString();
                    clsEncripta td = new clsEncriptaClass();

                    m_server = Microsoft.Win32.Registry.GetValue(String.Format("HKEY_CURRENT_USER\\Software\\JALRIDOR\\{0}\\ConfiguracaoHasp", m_appExeName), "txtServerSQL", "").ToString();
                    m_uid = Microsoft.Win32.Registry.GetValue(String.Format("HKEY_CURRENT_USER\\Software\\JALRIDOR\\{0}\\ConfiguracaoHasp", m_appExeName), "txtLoginSQL", "").ToString();

                    // An empty registry password leaves m_pwd as the argument; otherwise the
                    // stored value is decrypted.
                    if (pass.Trim().Length > 0)
                        m_pwd = td.Desencripta(TipoEnc.Base64, "1", pass, 475869);

                    // A missing registry value falls back to false.
                    m_winauth = Convert.ToBoolean(Microsoft.Win32.Registry.GetValue(String.Format("HKEY_CURRENT_USER\\Software\\JALRIDOR\\{0}\\ConfiguracaoHasp", m_appExeName), "optWinAut", false));

                }

                conn = new System.Data.SqlClient.SqlConnection(ModTordaRexLic.get_connManual(m_dbname, m_server, m_uid, m_pwd, m_winauth, 5));

                conn.Open();

                // The schema must exist before Check_NewCert queries it; ActualizaDB swallows its
                // own errors.
                ActualizaDB(conn);

                // Store values without a mapping become StoreName.My for the existence check,
                // while installation later uses the original CertStore value.
                StoreName storeName = JalridorStoreToStoreName(store);

                Check_NewCert(conn, cert_prefix, storeName, ref certsn, certpw,lcid,store);
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Erro ao verificar certificados\r\n{0}", ex.Message));
            }
            finally
            {
                // Closes the connection on success and on failure, before any wrapped exception
                // leaves the method.
                if (conn != null)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
            return certsn;
        }

        /// <summary>
        /// Creates the ECU_AT_Certificados table, its columns and the index on Chave,SN. Every
        /// failure is swallowed, so a schema problem shows up only when Check_NewCert queries the
        /// table.
        /// </summary>
        private void ActualizaDB(SqlConnection conn)
        {
            try
            {
                MainMod.CreateTable(conn, "ECU_AT_Certificados", true);
                MainMod.AddField(conn, "ECU_AT_Certificados", "Chave", "varchar (50) null", true);
                MainMod.AddField(conn, "ECU_AT_Certificados", "Inicio", "datetime null", true);
                MainMod.AddField(conn, "ECU_AT_Certificados", "Fim", "datetime null", true);
                MainMod.AddField(conn, "ECU_AT_Certificados", "SN", "varchar(100) null", true);
                MainMod.AddField(conn, "ECU_AT_Certificados", "Blob", "image null", true);
                MainMod.AddField(conn, "ECU_AT_Certificados", "LastUpdate", "datetime null", true);
                MainMod.CreateIndex(conn, "ECU_AT_Certificados_ix1", "ECU_AT_Certificados", "Chave,SN", true);

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Brings the certificate for key chave up to date and installs it. It reads the stored
        /// serial, then takes the stored blob only if LastUpdate falls within the refresh window;
        /// otherwise it asks the web service, sending the serial it holds. An answer starting with
        /// "exp_" is an error, an empty answer means there is no newer file, and any other answer
        /// is a file name to download and save. Whatever blob results is written to a temp file and
        /// installed when its serial is missing from the store. Returns false on every path that
        /// does not throw.
        /// </summary>
        private bool Check_NewCert(SqlConnection conn, string chave, StoreName storename, ref string certsn, string certpw, string lcid, CertStore elsifcertstore)
        {

            SqlCommand cmd = new SqlCommand();
 
            byte[] CertificadoTemp = null;

            DateTime LastUpdate=new DateTime(1900,1,1);


            cmd.Connection = conn;
            // This first query only recovers the stored serial and LastUpdate; a failure here is
            // ignored and leaves certsn as it was passed in.
            cmd.CommandText = "SELECT TOP 1 * FROM ECU_AT_Certificados WHERE Chave=@chave";
            cmd.Parameters.Add("@chave", SqlDbType.VarChar, 50).Value = chave;

            SqlDataReader dReader;
            try
            {
                dReader = cmd.ExecuteReader();
                if (dReader.Read())
                {
                    certsn = dReader["SN"].ToString();
                    LastUpdate = AndroidImportService.MainMod.drDateTime(dReader["LastUpdate"]);
                }
                dReader.Close();
                dReader.Dispose();
            }
            catch
            {
            }


            cmd.Parameters.Clear();
            // The second query returns the row only when LastUpdate is no older than the refresh
            // window, so a non-null blob here means the cache is fresh and the web service is
            // skipped. A NULL LastUpdate makes DATEDIFF NULL, and that row is not returned.
            cmd.CommandText = "SELECT TOP 1 * FROM ECU_AT_Certificados WHERE Chave=@chave and DATEDIFF(minute,LastUpdate,getdate())<=@minutos";

            cmd.Parameters.Add("@minutos", SqlDbType.Int).Value = m_tempo_refresh_ws_jalridor;

            cmd.Parameters.Add("@chave", SqlDbType.VarChar, 50).Value = chave;
            try
            {
                dReader = cmd.ExecuteReader();
                if (dReader.Read())
                {
                    // A fresh row with a NULL Blob fails this cast and is reported through the
                    // catch below.
                    CertificadoTemp = (byte[])dReader["Blob"];
                }
                dReader.Close();
                dReader.Dispose();
            }
            catch (Exception Ex)
            {
                throw new Exception(String.Format("Erro ao verificar certificados (Check_NewCert)\r\n{0}", Ex.Message));
            }

            // One temp path serves both the download and the later install step; it is deleted
            // before and after installing.
            string TempFile = Path.GetTempPath() + Guid.NewGuid().ToString() + ".tmp";
            if (CertificadoTemp == null)
            {
                // Without a connection nothing is fetched and, with no fresh blob, nothing is
                // installed.
                if (AndroidImportService.MainMod.IsConnectionAvailable())
                {
                    AndroidImportService.Jalridor.pt.JalridorService.JalridorService wsJalridor = new AndroidImportService.Jalridor.pt.JalridorService.JalridorService();

                    // The service receives a name pattern built from the key; for example, key
                    // "ABC" becomes "ABC*.*".
                    string file = String.Format("{0}*.*", chave);

                    string pass = "";
                    // The password is sent only in encrypted form, and only if one was given.
                    if (certpw.Length > 0)
                        pass = MainMod.td.Encrypt(certpw);

                    string resp = "";
                    // A failed call is ignored and leaves resp empty, so it is handled like a "no
                    // newer file" answer.
                    try
                    {
                        resp = wsJalridor.CheckATCert(142536, certsn, file, pass, lcid);
                    }
                    catch
                    {
                    }
                    // An "exp_" answer carries an error text after the four-character prefix; for
                    // example, "exp_X" raises an error whose text ends in "X".
                    if (resp.StartsWith("exp_")) throw new Exception(String.Format("Erro ao descarregar certificados (Check_NewCert)\r\n{0}",resp.Substring(4)));

                    // No newer file: if the known serial is not installed in any user store, the
                    // stored blob is loaded regardless of age so that it can be installed again.
                    // In either case LastUpdate is reset, so the next call within the window uses
                    // the cache.
                    if (resp.Trim().Length == 0)
                    {
                        // CheckCertificate may rewrite elsifcertstore with the store where the
                        // serial was found; when the serial is not found, the value stays as
                        // passed.
                        if (!CheckCertificate(certsn,ref elsifcertstore))
                        {
                            cmd = new SqlCommand();
                            cmd.Connection = conn;
                            cmd.Parameters.Add("@Chave", SqlDbType.VarChar, 50).Value = chave;
                            cmd.CommandText = "Select Blob from ECU_AT_Certificados where chave = @Chave";
                            // Unlike the query above, this one has no age condition; a NULL Blob
                            // would fail the cast.
                            dReader = cmd.ExecuteReader();
                            if (dReader.Read())
                            {
                                CertificadoTemp = (byte[])dReader["Blob"];
                            }
                            dReader.Close();
                            dReader.Dispose();
                        }
                        try
                        {
                            cmd = new SqlCommand();
                            cmd.Connection = conn;
                            cmd.Parameters.Add("@Chave", SqlDbType.VarChar, 100).Value = chave;
                            // Errors while updating the timestamp are ignored.
                            cmd.CommandText = " Update ECU_AT_Certificados Set LastUpdate = getDate() Where Chave=@Chave ";
                            cmd.ExecuteNonQuery();
                        }
                        catch
                        {
                        }
                    }

                    // A non-empty answer is the name of a file in the service's download folder.
                    if (resp.Trim().Length > 0)
                    {

                        WebClient Client = new WebClient();

                        // Download errors are ignored; opening TempFile below then fails if
                        // nothing was written.
                        try
                        {
                            Client.DownloadFile(String.Format("https://www.jalridor.example/downloads/AT_Certificados/{0}", resp), TempFile);
                        }
                        catch
                        {
                        }

                        FileStream fs = new FileStream(TempFile, FileMode.Open, FileAccess.Read);
                        try
                        {
                            // The whole file is read into the blob that will be stored in the
                            // table and installed.
                            int iLength = (int)fs.Length;
                            CertificadoTemp = new byte[iLength];
                            fs.Read(CertificadoTemp, 0, iLength);
                            fs.Close();
                        }
                        finally
                        {
                            if (fs != null) ((IDisposable)fs).Dispose();
                        }

                        // The downloaded file is opened with the same password to read its serial
                        // and validity dates, which replace certsn and go into the table.
                        X509Certificate2 cert;
                        if (certpw.Trim().Length > 0)
                            cert = new X509Certificate2(TempFile, certpw);
                        else
                            cert = new X509Certificate2(TempFile);

                        string SN = cert.SerialNumber.Trim().ToUpper();
                        certsn = SN;


                        DateTime exp = cert.NotAfter;
                        DateTime exp_start = cert.NotBefore;

                        cmd = new SqlCommand();
                        cmd.Connection = conn;
                        cmd.Parameters.Add("@Chave", SqlDbType.VarChar, 100).Value = chave;
                        // Counting the rows for the key decides between INSERT and UPDATE, so this
                        // path adds a row only when the key has none.
                        cmd.CommandText = "Select count(NumRegisto) from ECU_AT_Certificados Where Chave=@Chave";

                        int Existe = 0;

                        Existe = AndroidImportService.MainMod.drint(cmd.ExecuteScalar());

                        // Parameters are cleared and added again because both statements use the
                        // same names.
                        cmd.Parameters.Clear();

                        if (Existe == 0)
                            cmd.CommandText = " INSERT INTO ECU_AT_Certificados (Chave, Inicio, Fim, SN, Blob, LastUpdate) VALUES (@Chave, @Inicio, @Fim, @SN, @Blob, getdate()) ";
                        else
                            cmd.CommandText = " Update ECU_AT_Certificados Set Inicio=@Inicio, Fim = @Fim, SN = @SN, Blob=@Blob, LastUpdate = getDate() Where Chave=@Chave";



                        cmd.Parameters.Add("@Chave", SqlDbType.VarChar, 100).Value = chave;
                        cmd.Parameters.Add("@Inicio", SqlDbType.DateTime).Value = exp_start;
                        cmd.Parameters.Add("@Fim", SqlDbType.DateTime).Value = exp;
                        cmd.Parameters.Add("@SN", SqlDbType.VarChar, 100).Value = SN;
                        cmd.Parameters.Add("@Blob", SqlDbType.Image).Value = CertificadoTemp;

                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception Ex)
                        {
                            throw new Exception(Ex.Message);
                        }
                    }
                }
            }

            // Install step, reached with a blob from the cache, from the table or from the
            // download.
            if (CertificadoTemp != null)
            {
                if (File.Exists(TempFile))
                {
                    try { File.Delete(TempFile); }
                    catch (Exception) { }
                }
                try
                {
                    File.WriteAllBytes(TempFile, CertificadoTemp);

                    // Here the password is always passed, even when it is empty.
                    X509Certificate2 cert = new X509Certificate2(TempFile, certpw);
                    string SN = cert.SerialNumber;

                    DateTime exp = cert.NotAfter;
                    DateTime exp_start = cert.NotBefore;

                    // The existence check uses the mapped StoreName under the current user. For
                    // values the mapping does not list, this is My, while InstallCertificate
                    // receives elsifcertstore and may target another store, such as TrustedPeople
                    // for Other.
                    X509Store store = new X509Store(storename, StoreLocation.CurrentUser);

                    string CertificateFriendlyName = "";
                    string CertificateSN = "";
                    string IssuedTo = "";

                    // Installs only when no certificate in that store has the same serial,
                    // ignoring case; the private key is not marked exportable.
                    if (!CheckCertStore(store, SN, false))
                        InstallCertificate(TempFile, certpw, false, elsifcertstore, ref CertificateFriendlyName, ref CertificateSN, ref IssuedTo);

                }
                catch (Exception ex)
                {
                    throw new Exception(String.Format("Erro ao verificar certificados (Check_NewCert INST)\r\n{0}", ex.Message));
                }
                finally
                {
                    // The temp file is removed whether or not installation succeeded, and deletion
                    // errors are ignored.
                    try
                    {
                        if (File.Exists(TempFile))
                            File.Delete(TempFile);
                    }
                    catch (Exception) { }
                }
            }

            return false;
        }

        /// <summary>
        /// Loads a certificate file and adds it to the chosen store, returning true only when the
        /// certificate itself was added. The ref parameters receive the friendly name, serial and
        /// subject of the loaded certificate. With a password, the file's whole collection is
        /// imported too and every other certificate in it is added, so chain certificates packed
        /// with it reach the same store.
        /// </summary>
        public bool InstallCertificate(string CertPath, string CertPwd, Boolean Exportable, CertStore storeType, ref string CertificateFriendlyName, ref string CertificateSN, ref string IssuedTo)
        {

            bool ExitFlag = false;

            CertificateFriendlyName = "";
            CertificateSN = "";
            IssuedTo = "";

            X509Certificate2 cert;
            X509Certificate2Collection certs = new X509Certificate2Collection();

            try
            {
                // A whitespace-only password loads the file without one, and certs stays empty so
                // no extra certificates are added. A null password throws here and is reported as
                // an open error.
                if (CertPwd.Trim() == "")
                    cert = new X509Certificate2(CertPath);
                else
                {
                    cert = new X509Certificate2();
                    // Exportable affects only the main certificate; the collection is always
                    // imported as exportable. PersistKeySet keeps the private key after the object
                    // is released.
                    if (Exportable)
                    {
                        cert.Import(CertPath, CertPwd, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                        certs.Import(CertPath, CertPwd, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                    }
                    else
                    {
                        cert.Import(CertPath, CertPwd, X509KeyStorageFlags.PersistKeySet);
                        certs.Import(CertPath, CertPwd, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Erro ao abrir certificado \r\n{0}", ex.Message));
            }


            CertificateFriendlyName = cert.FriendlyName;
            CertificateSN = cert.SerialNumber;
            IssuedTo = cert.Subject;

            X509Store store = null;

            try
            {

                // certAddressBook, certAuthRoot and certDisallowed have no branch, so store stays
                // null and Open fails, reported as a store-opening error. Local_Machine targets
                // the machine's Personal store rather than the user's.
                if (storeType == CertStore.certMy)
                    store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                else if (storeType == CertStore.certRoot)
                    store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                else if (storeType == CertStore.certCertificateAuthority)
                    store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
                else if (storeType == CertStore.certTrustedPeople)
                    store = new X509Store(StoreName.TrustedPeople, StoreLocation.CurrentUser);
                else if (storeType == CertStore.certTrustedPublisher)
                    store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser);
                else if (storeType == CertStore.Local_Machine)
                    store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                else if (storeType == CertStore.Other)
                    store = new X509Store(StoreName.TrustedPeople, StoreLocation.CurrentUser);

                store.Open(OpenFlags.ReadWrite | OpenFlags.IncludeArchived);
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Erro ao abrir certifcate store \r\n{0}", ex.Message));
            }


            // Certificates are compared by their ToString text; errors while adding the extra
            // certificates are ignored.
            foreach (var extraCert in certs)
            {
                if (extraCert.ToString() != cert.ToString())
                {
                    try
                    {
                        store.Add(extraCert);
                    }
                    catch (Exception)
                    { }
                }
            }

            bool Existe = false;

            // The main certificate is added only when no certificate with the same text is already
            // there, so a repeated install returns false.
            foreach (var findCert in store.Certificates)
            {
                if (findCert.ToString() == cert.ToString())
                {
                    Existe = true;
                    break;
                }
            }
            if (!Existe)
            {
                try
                {
                    store.Add(cert);
                    ExitFlag = true;
                }
                catch (Exception ex)
                {
                    throw new Exception(String.Format("Erro ao instalar certificado\r\n{0}", ex.Message));
                }
            }

            store.Close();

            return ExitFlag;
        }

        /// <summary>
        /// Maps the five CertStore values that share a name with a StoreName; every other value,
        /// including Local_Machine and Other, yields My.
        /// </summary>
        private StoreName JalridorStoreToStoreName(CertStore jalridorStore)
        {
            StoreName store = StoreName.My;

            if (jalridorStore == CertStore.certMy)
                store = StoreName.My;
            else if (jalridorStore == CertStore.certRoot)
                store = StoreName.Root;
            else if (jalridorStore == CertStore.certCertificateAuthority)
                store = StoreName.CertificateAuthority;
            else if (jalridorStore == CertStore.certTrustedPeople)
                store = StoreName.TrustedPeople;
            else if (jalridorStore == CertStore.certTrustedPublisher)
                store = StoreName.TrustedPublisher;

            return store;
        }

        /// <summary>
        /// Searches the current user's stores in a fixed order: My, Root, CertificateAuthority,
        /// TrustedPeople, TrustedPublisher, AddressBook, AuthRoot, Disallowed. At the first store
        /// that holds the serial, it sets storeType and returns true. If no store does, it returns
        /// false and leaves storeType unchanged. Any store error is rethrown with its message
        /// wrapped.
        /// </summary>
        public bool CheckCertificate(string CertSN, ref CertStore storeType)
        {

            // CheckCertStore trims and normalises case again; this line only changes the value
            // passed on.
            CertSN = CertSN.Trim().ToLower();

            bool ExitFlag = false;

            X509Store store = null;

            try
            {
                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                if (CheckCertStore(store, CertSN, false))
                {
                    storeType = CertStore.certMy;
                    return true;
                }


                store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                if (CheckCertStore(store, CertSN, false))
                {
                    storeType = CertStore.certRoot;
                    return true;
                }

                store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
                if (CheckCertStore(store, CertSN, false))
                {
                    storeType = CertStore.certCertificateAuthority;
                    return true;
                }

                store = new X509Store(StoreName.TrustedPeople, StoreLocation.CurrentUser);
                if (CheckCertStore(store, CertSN, false))
                {
                    storeType = CertStore.certTrustedPeople;
                    return true;
                }

                store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser);
                if (CheckCertStore(store, CertSN, false))
                {
                    storeType = CertStore.certTrustedPublisher;
                    return true;
                }

                store = new X509Store(StoreName.AddressBook, StoreLocation.CurrentUser);
                if (CheckCertStore(store, CertSN, false))
                {
                    storeType = CertStore.certAddressBook;
                    return true;
                }

                store = new X509Store(StoreName.AuthRoot, StoreLocation.CurrentUser);
                if (CheckCertStore(store, CertSN, false))
                {
                    storeType = CertStore.certAuthRoot;
                    return true;
                }


                store = new X509Store(StoreName.Disallowed, StoreLocation.CurrentUser);
                if (CheckCertStore(store, CertSN, false))
                {
                    storeType = CertStore.certDisallowed;
                    return true;
                }

            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Erro ao abrir certificate store \r\n{0}", ex.Message));
            }

            return ExitFlag;


        }

        /// <summary>
        /// Finds the certificate with this serial in the store named by storeType and returns its
        /// NotAfter as "yyyy-MM-ddTHH:mm:ss" text. If no certificate matches, DateTime.MaxValue
        /// formatted the same way is returned, so callers see a far-future date instead of an
        /// error. Local_Machine and Other have no branch, so store stays null and Open throws.
        /// </summary>
        public string CheckCertificateExpirationDate(string CertSN, ref CertStore storeType)
        {
            X509Store store = null;

            // Only case is normalised here, not whitespace, so a serial with surrounding spaces
            // will not match.
            CertSN = CertSN.ToLower();

            try
            {
                if (storeType == CertStore.certMy)
                    store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                else if (storeType == CertStore.certRoot)
                    store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                else if (storeType == CertStore.certCertificateAuthority)
                    store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
                else if (storeType == CertStore.certTrustedPeople)
                    store = new X509Store(StoreName.TrustedPeople, StoreLocation.CurrentUser);
                else if (storeType == CertStore.certTrustedPublisher)
                    store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser);
                else if (storeType == CertStore.certAddressBook)
                    store = new X509Store(StoreName.AddressBook, StoreLocation.CurrentUser);
                else if (storeType == CertStore.certAuthRoot)
                    store = new X509Store(StoreName.AuthRoot, StoreLocation.CurrentUser);
                else if (storeType == CertStore.certDisallowed)
                    store = new X509Store(StoreName.Disallowed, StoreLocation.CurrentUser);

                store.Open(OpenFlags.ReadWrite | OpenFlags.IncludeArchived);

                foreach (X509Certificate2 found in store.Certificates)
                {
                    if (found.SerialNumber.ToLower().Equals(CertSN))
                        return found.NotAfter.ToString("yyyy-MM-ddTHH:mm:ss");
                }

                store.Close();

            }
            catch (Exception ex)
            {
                throw ex;
            }
            DateTime dt = DateTime.MaxValue;

            return dt.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        /// <summary>
        /// Opens the store for writing, which Remove needs, and looks for a serial equal to CertSN
        /// after trimming and ignoring case. With Uninstall set, the match is removed. Returns true
        /// on the first match and false when there is none.
        /// </summary>
        private bool CheckCertStore(X509Store store, string CertSN, bool Uninstall)
        {
            try
            {
                store.Open(OpenFlags.ReadWrite | OpenFlags.IncludeArchived);

                foreach (X509Certificate2 found in store.Certificates)
                {
                    if (found.SerialNumber.Trim().ToLower().Equals(CertSN.Trim().ToLower(), StringComparison.InvariantCultureIgnoreCase) )
                    {
                        if (Uninstall)
                            store.Remove(found);

                        return true;
                    }
                }
                store.Close();

            }
            catch (Exception ex)
            {
                throw ex;
            }

            return false;
        }

        /// <summary>
        /// Checks all eight user stores for the serial without stopping at a hit, so storeType ends
        /// as the last store in the order where the serial was found. Only the Personal store
        /// search passes true for removal; in the other stores the certificate is found and
        /// reported but not removed. Returns true when any store held it.
        /// </summary>
        public bool UninstallCertificate(string CertSN,ref CertStore storeType)
        {

            CertSN = CertSN.Trim().ToLower();

            bool ExitFlag = false;



            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            if (CheckCertStore(store, CertSN,true))
            {
                storeType = CertStore.certMy;
                ExitFlag = true;
            }
            store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            if (CheckCertStore(store, CertSN, false))
            {
                storeType = CertStore.certRoot;
                ExitFlag = true;
            }
            store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
            if (CheckCertStore(store, CertSN, false))
            {
                storeType = CertStore.certCertificateAuthority;
                ExitFlag = true;
            }
            store = new X509Store(StoreName.TrustedPeople, StoreLocation.CurrentUser);
            if (CheckCertStore(store, CertSN, false))
            {
                storeType = CertStore.certTrustedPeople;
                ExitFlag = true;
            }
            store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser);
            if (CheckCertStore(store, CertSN, false))
            {
                storeType = CertStore.certTrustedPublisher;
                ExitFlag = true;
            }
            store = new X509Store(StoreName.AddressBook, StoreLocation.CurrentUser);
            if (CheckCertStore(store, CertSN, false))
            {
                storeType = CertStore.certAddressBook;
                ExitFlag = true;
            }
            store = new X509Store(StoreName.AuthRoot, StoreLocation.CurrentUser);
            if (CheckCertStore(store, CertSN, false))
            {
                storeType = CertStore.certAuthRoot;
                ExitFlag = true;
            }
            store = new X509Store(StoreName.Disallowed, StoreLocation.CurrentUser);
            if (CheckCertStore(store, CertSN, false))
            {
                storeType = CertStore.certDisallowed;
                ExitFlag = true;
            }



            return ExitFlag;
        }

        /// <summary>
        /// Request timeout in milliseconds, 5 seconds by default.
        /// </summary>
        private int reqtimeout = 5000;

        public void SetRequestTimeOut(int Timeout)
        {
            // Converts seconds to milliseconds; for example, 30 becomes 30000.
            reqtimeout = Timeout * 1000;
        }

    } 
}
