/*
 * Runs as a ServiceBase service that hosts the AndroidImport WCF contract over basic HTTP and
 * regularly checks whether a newer release of itself can be installed. On start it installs any
 * certificates found in the system folder and reads the configuration into its fields and into
 * MainMod's shared statics. It then builds and opens the host and, when a web-service URL and
 * update servers are configured, runs the first update check at once. Each check compares the
 * local service version with the online one, downloads the installer when it is missing or older,
 * and raises the required per-product database versions from the online package list. It then
 * reads the Actualiza version of each matching database on each update server. The external
 * updater is started only when each product's lowest version meets its requirement and no server
 * failed.
 */
using System;
using System.ServiceModel.Description;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.ServiceProcess;

namespace EAndroidTransfer
{
    public class EAndroidTransf : System.ServiceProcess.ServiceBase
    {
        System.ServiceModel.ServiceHost host;
        /// <summary>
        /// Servers read by ReadConfig, handed to MainMod.welranorservers for the service calls, and
        /// written back unchanged by SaveConfigura after a download.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, AndroidImportService.WelraNorServer> wegServers = null;

        /// <summary>
        /// Database servers the update check connects to. The check is only scheduled when this
        /// holds at least one entry, and the databases found on these servers must reach the
        /// required versions before an update runs.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, AndroidImportService.UpdateSQLServer> updServers = null;


        // Summary:
        //     Limpe os recursos que estão sendo usados.
        //
        // Parâmetros:
        //   disposing:
        //     Verdadeiro se for preciso descartar os recursos gerenciados; caso contrário,
        //     falso.
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The name set here matches the ServiceName the installer registers and the event-log
        /// source used below.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // EAndroidTransfer
            // 
            this.ServiceName = "EAndroidTransfer";
        }

        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Writes to the Application log under the source that EAndroidTransfInstall registers; the
        /// status and failure messages of this class go through it.
        /// </summary>
        private EventLog ev = new EventLog("Application", ".", "EAndroidTransfer");
        private string mHostName = "";
        private int mPortNumber = 0;
        private string mJalridorUrl = "";

        /// <summary>
        /// Folder that holds the exit-signal file and the ServiceUpdate download folder.
        /// </summary>
        private string mSettingsDir = "";
        /// <summary>
        /// Folder whose files are all deleted before an update is launched.
        /// </summary>
        private string mFilePath = "";

        /// <summary>
        /// Update-check timer; it is created only when an update check is configured, so OnStop
        /// tests it for null.
        /// </summary>
        private System.Timers.Timer tmrUpdate = null;
        /// <summary>
        /// Required database version for each product family, read from the configuration, only
        /// raised by the update check from the online package list, and saved back. It is the bar
        /// that the lowest database version of its product must reach.
        /// </summary>
        private string updWEGVersion = "";
        private string updPOCVersion = "";
        private string updVRBVersion = "";

        public EAndroidTransf()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        /// <summary>
        /// Looks for three certificate files in the system folder, or in SysWOW64 when that exists,
        /// and installs each one found. A missing file is skipped silently; a failed install is
        /// logged and stops neither the other installs nor the service start.
        /// </summary>
        void InstallCerts()
        {
            string output = "";
            string dbAlias = "";
            string trancode = "";
            var cn_cert_test = "TESTEwebservice";
            var cert_file_Test = "TestesWebServices.pfx";
            var cert_pwd_prod = "<prod-certificate-password>";
            var cert_file_Prod = "JalridorWS_AT_2023.pfx";
            var cert_pwd_pubKey = "";
            var cert_file_PubKey = "ChaveCifraPublicaAT2025.cer";

            var certStore = AndroidImportService.CertStore.Local_Machine;

            // No system folder (Mono on Linux gives ""): no certificate to install, as with a missing file.
            if (!System.IO.Directory.Exists(Environment.SystemDirectory)) return;
            System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(Environment.SystemDirectory);

            // On 64-bit Windows SystemDirectory names System32, and when a SysWOW64 folder exists
            // beside it the files are looked up there instead. The path is lowercased first
            // because Replace is case-sensitive, e.g. C:\Windows\System32 becomes
            // c:\windows\syswow64.
            if (System.IO.Directory.Exists(dir.FullName.ToLower().Replace("system32","syswow64")))
            {
                dir = new System.IO.DirectoryInfo(dir.FullName.ToLower().Replace("system32", "syswow64"));                
            }

            string filePathTest = String.Format("{0}\\{1}", dir, cert_file_Test);

            if (System.IO.File.Exists(filePathTest)) {
                AndroidImportService.CAt m_CAT = new AndroidImportService.CAt();


                try
                {
                    m_CAT.InstallCertificate(filePathTest, cn_cert_test, false, certStore, ref output, ref trancode, ref dbAlias);
                    ev.WriteEntry("Certificado Testes AT instalado com sucesso.", EventLogEntryType.Information);
                }
                catch (Exception e)
                {
                    ev.WriteEntry(String.Format("Falha na instalação do certificado Testes AT.\r\n{0}", e.Message), EventLogEntryType.Information);
                }
            }

            string filePathProd = String.Format("{0}\\{1}", dir, cert_file_Prod);

            if (System.IO.File.Exists(filePathProd))
            {
                AndroidImportService.CAt m_CAT = new AndroidImportService.CAt();


                try
                {
                    m_CAT.InstallCertificate(filePathProd, cert_pwd_prod, false, certStore, ref output, ref trancode, ref dbAlias);
                    ev.WriteEntry("Certificado Jalridor instalado com sucesso.", EventLogEntryType.Information);
                }
                catch (Exception e)
                {                    
                    ev.WriteEntry(String.Format("Falha na instalação do certificado Jalridor.\r\n{0}", e.Message), EventLogEntryType.Information);
                }
            }

            // The public-key certificate goes to a different store from the two above, which use
            // Local_Machine.
            certStore = AndroidImportService.CertStore.Other;

            string filePathPubKey = String.Format("{0}\\{1}", dir, cert_file_PubKey);

            if (System.IO.File.Exists(filePathPubKey))
            {
                AndroidImportService.CAt m_CAT = new AndroidImportService.CAt();


                try
                {
                    m_CAT.InstallCertificate(filePathPubKey, cert_pwd_pubKey, false, certStore, ref output, ref trancode, ref dbAlias);
                    ev.WriteEntry("Certificado Chave pública AT instalado com sucesso.", EventLogEntryType.Information);
                }
                catch (Exception e)
                {
                    ev.WriteEntry(String.Format("Falha na instalação do certificado Chave Pública AT.\r\n{0}", e.Message), EventLogEntryType.Information);
                }
            }
        }

        /// <summary>
        /// Order matters: certificates first, then the configuration, then MainMod's shared
        /// settings, then the host. The first update check runs last, after the host is open and
        /// MainMod holds the settings.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            InstallCerts();
            
            // ReadConfig fills every setting field through out parameters. On false the service
            // stops itself before any host is built, so nothing listens and no timer is created.
            if (!AndroidImportService.ServiceConfig.ReadConfig(out mSettingsDir, out mHostName, out mPortNumber, out mFilePath, out mJalridorUrl, out wegServers, out updServers, out updWEGVersion, out updPOCVersion, out updVRBVersion))
            {
                Stop();
                ev.WriteEntry("ReadConfig False", EventLogEntryType.Warning);
                return;
            }

            // The service's settings, for the calls that read them through MainMod (web-service URL, servers, folders).
            AndroidImportService.MainMod.settingsdir = mSettingsDir;
            AndroidImportService.MainMod.FilePath = mFilePath;
            AndroidImportService.MainMod.JalridorURL = mJalridorUrl;
            AndroidImportService.MainMod.welranorservers = wegServers;

            string address;
            address = String.Format("http://{0}:{1}/AndroidImportService", mHostName, mPortNumber);

            // A service type rather than an instance is given, so WCF creates the AndroidImport
            // objects itself, following the instancing mode set further down.
            host = new System.ServiceModel.ServiceHost(typeof(AndroidImportService.AndroidImport), new Uri(address));
            // Open and close on the host may take up to 30 minutes, the same limit as the binding
            // timeouts below.
            host.CloseTimeout = TimeSpan.FromMinutes(30);
            host.OpenTimeout = TimeSpan.FromMinutes(30);


            ContractDescription contract = new ContractDescription("AndroidImport.AndroidImport");           
            ServiceMetadataBehavior smb = new ServiceMetadataBehavior();
            // Publishes the service metadata over HTTP GET at the base address.
            smb.HttpGetEnabled = true;
            host.Description.Behaviors.Add(smb);

            System.ServiceModel.BasicHttpBinding jalridorBinding = new System.ServiceModel.BasicHttpBinding();
            // Every reader quota is lifted to int.MaxValue so that long strings, large arrays and
            // deeply nested XML in requests are not rejected. The whole object is then assigned
            // through the ReaderQuotas property setter found by reflection.
            System.Xml.XmlDictionaryReaderQuotas quotas = new System.Xml.XmlDictionaryReaderQuotas();            
            quotas.MaxStringContentLength = int.MaxValue;
            quotas.MaxArrayLength = int.MaxValue;
            quotas.MaxBytesPerRead = int.MaxValue;
            quotas.MaxDepth = int.MaxValue;
            quotas.MaxNameTableCharCount = int.MaxValue;

            jalridorBinding.GetType().GetProperty("ReaderQuotas").SetValue(jalridorBinding, quotas, null);            

            // In Buffered transfer mode WCF requires MaxBufferSize to equal
            // MaxReceivedMessageSize. Both are int.MaxValue, so only available memory bounds a
            // message.
            jalridorBinding.MaxBufferSize = int.MaxValue;
            jalridorBinding.MaxReceivedMessageSize = int.MaxValue;
            jalridorBinding.MaxBufferPoolSize = long.MaxValue;
            jalridorBinding.SendTimeout = TimeSpan.FromMinutes(30); ;
            jalridorBinding.ReceiveTimeout = TimeSpan.FromMinutes(30); ;
            jalridorBinding.OpenTimeout = TimeSpan.FromMinutes(30);
            jalridorBinding.TransferMode = System.ServiceModel.TransferMode.Buffered;
            jalridorBinding.CloseTimeout = TimeSpan.FromMinutes(30);                        

            // An empty relative address puts the endpoint at the base address itself.
            host.AddServiceEndpoint(typeof(AndroidImportService.IAndroidImport), jalridorBinding, "");

            try
            {
                // Finds the ServiceBehaviorAttribute in the host description and switches it to a
                // new AndroidImport per call, concurrent calls allowed, and faults that carry
                // exception details. Any error here is swallowed and the host opens with whatever
                // was set so far.
                for (int i = 0; i < host.Description.Behaviors.Count; i++)
                {
                    if (host.Description.Behaviors[i].GetType() == typeof(System.ServiceModel.ServiceBehaviorAttribute))
                    {
                        System.ServiceModel.ServiceBehaviorAttribute bh = (System.ServiceModel.ServiceBehaviorAttribute)host.Description.Behaviors[i];                        
                        bh.ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple;                        
                        bh.InstanceContextMode = System.ServiceModel.InstanceContextMode.PerCall;
                        bh.IncludeExceptionDetailInFaults = true;
                    }
                }
            }
            catch (Exception)
            {
            }

            OmitSchemasWithoutNamespace(host);

            // Under Mono, opening the host leaves an ambient transaction on the opening thread (the contract has
            // TransactionScopeRequired operations), which breaks the SQL of the update check that follows: open it on a
            // thread of its own.
            Exception openError = null;
            // Join makes OnStart wait until the open finishes. An exception from Open is caught on
            // that thread and rethrown here, so a host that fails to open fails the service start.
            System.Threading.Thread opener = new System.Threading.Thread(() => { try { host.Open(); } catch (Exception ex) { openError = ex; } });
            opener.Start();
            opener.Join();
            if (openError != null) throw openError;

            // The update check runs only when a web-service URL is configured and at least one
            // update server exists; otherwise no timer is created.
            if (mJalridorUrl.Trim().Length > 0)
            {
                //Inicia a thread de verificação de actualização
                if (updServers.Values.Count > 0)
                {
                    tmrUpdate = new System.Timers.Timer();
                    tmrUpdate.AutoReset = true;
                    // 60,000 ms, i.e. one minute between checks.
                    tmrUpdate.Interval = 1 * 60 * 1000;
                    tmrUpdate.Elapsed += tmrUpdate_Elapsed;
                    // The first check runs synchronously inside OnStart with null arguments. The
                    // timer is not started here; the handler starts it as it returns, which begins
                    // the one-minute cycle.
                    tmrUpdate_Elapsed(null, null);
                }
            }
        }

        /// <summary>
        /// Stops the timer on entry and restarts it on its return paths, so checks do not pile up
        /// even though AutoReset is true. The next check starts a minute after the previous one
        /// ended.
        /// </summary>
        private void tmrUpdate_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {            
            tmrUpdate.Stop();

            try
            {
                // Removes the exit-signal file that an earlier check may have created for
                // AndroidImportConfig; when it is absent, or on any other error, nothing happens.
                System.IO.File.Delete(String.Format("{0}\\{1}", mSettingsDir, AndroidImportService.MainMod.SCMExitFileName));
            }
            catch { }


            AndroidImportService.wsActualizacoes.ActualizacoesSoapClient wsJalridorActualizacao = AndroidImportService.MainMod.BuildWsJalridorActualizacoesClient();

            string UpdatedProductFile = "SetupAndroidImportService-Silent.exe";
            string UploadPath = "pda/Android/AndroidImportService/";
            string cFileNameAux = String.Format("{0}{1}", UploadPath, UpdatedProductFile);
            // Downloads go to settingsdir\ServiceUpdate, which is created on first use.
            string updDir = String.Format("{0}\\ServiceUpdate", mSettingsDir);
            
            //Verifica se o directorio...
            if (!System.IO.Directory.Exists(updDir))
            {
                System.IO.Directory.CreateDirectory(updDir);
            }
            
            string filePath = String.Format("{0}\\{1}", updDir, UpdatedProductFile);
            string dtOnline = "";
            string onlineServiceVersion = "";
            System.Data.DataTable dt = null;

            try
            {
                // Asks the update web service for the published version of AndroidImportService.
                // Only the first row is used, and with no rows the online version stays empty. A
                // failed call is logged and the check retries on the next tick.
                dt = wsJalridorActualizacao.GetServiceVersions(142536, "AndroidImportService");
                if (dt.Rows.Count > 0)
                {
                    onlineServiceVersion = dt.Rows[0]["ServiceVersion"].ToString();                    
                }
            }
            catch (Exception ex)
            {
                ev.WriteEntry(String.Format("Falha no acesso ao webservice de actualizações\r\n{0}",ex.Message), EventLogEntryType.Warning);
                tmrUpdate.Start();
                return;
            }              

            AndroidImportService.AndroidImport ai = new AndroidImportService.AndroidImport();
            System.String serviceVersion = ai.ServiceVersion();

            // Nothing more happens unless the online version is strictly newer. An empty online
            // version counts as lower: with "1.2.3" against "", the first parts "1" and "" do not
            // both parse, the ordinal compare is positive, and the check ends here.
            if(CompareVersions(serviceVersion, onlineServiceVersion)>=0)
            {                
                tmrUpdate.Start();
                return;
            }

            try
            {
                // Timestamp text of the published installer. It is used for a string comparison
                // with the local file's time and, after a download, as that file's new write time.
                dtOnline = wsJalridorActualizacao.GetFileDateTime(142536, cFileNameAux);
            }
            catch (Exception ex)
            {
                ev.WriteEntry(String.Format("Falha no acesso ao webservice de actualizações\r\n{0}", ex.Message), EventLogEntryType.Warning);
                tmrUpdate.Start();
                return;
            }                         

            // A download is needed when the installer is not on disk or its write time is older
            // than the published one.
            bool DoDownLoad = false;
            
            //Verifica se o ficheiro existe
            if (!System.IO.File.Exists(filePath))
            {
                DoDownLoad = true;                
            }
            else
            {
                System.IO.FileInfo info = new System.IO.FileInfo(filePath);
                // Builds a sortable UTC stamp of shape yyyy-MM-ddTHH:mm:ss. The colon is written
                // as a placeholder and replaced afterwards because in a custom format string ':'
                // is the culture's time separator, not a literal; the dashes get the same
                // treatment. The string comparison orders correctly only when dtOnline has the
                // same fixed-width shape.
                System.String strUTCFileDate = info.LastWriteTimeUtc.ToString("yyyy<@>MM<@>ddTHH<#>mm<#>ss");
                strUTCFileDate = strUTCFileDate.Replace("<@>", "-");
                strUTCFileDate = strUTCFileDate.Replace("<#>", ":");
                if (strUTCFileDate.CompareTo(dtOnline) < 0)
                {                    
                    DoDownLoad = true;
                }                
            }            

            if (DoDownLoad)
            {
                try
                {
                    if (System.IO.File.Exists(filePath))
                    {
                        try
                        {
                            // An old installer that cannot be deleted ends this check; it is tried
                            // again on the next tick.
                            System.IO.File.Delete(filePath);
                        }
                        catch
                        {
                            tmrUpdate.Start();
                            return;
                        }
                    }                                        
                    // mJalridorUrl is joined without a separator, so it has to end with '/'.
                    string fileSource = mJalridorUrl + "AndroidImportService/" + UpdatedProductFile;

                    System.Net.WebClient wc = new System.Net.WebClient();
                    wc.DownloadFile(fileSource, filePath);
                    if (System.IO.File.Exists(filePath))
                    {
                        DateTime dt1;
                        if (DateTime.TryParse(dtOnline, out dt1))
                        {
                            // Stamps the downloaded file with the published time so that the next
                            // check does not find it older and download it again. If the text does
                            // not parse, the file keeps its download time.
                            System.IO.File.SetLastWriteTimeUtc(filePath, dt1);
                        }
                    }
                    else
                    {
                        tmrUpdate.Start();
                        return;
                    }

                    // A row is skipped when its lowercased PackageName occurs anywhere inside this
                    // semicolon-separated text.
                    System.Text.StringBuilder ignoreDB = new System.Text.StringBuilder();
                    ignoreDB.Append("pt.jalridor.verbapad;");

                    // Online package list. For each row the parent name picks the product by
                    // substring, tested in the order welranor, verba, weuropoc. ParentVersion
                    // replaces the stored required version only when strictly higher, so this step
                    // never lowers one. The results are then saved with the rest of the
                    // configuration.
                    dt = wsJalridorActualizacao.GetDVersions(142536, "");

                    foreach (System.Data.DataRow row in dt.Rows)
                    {
                        if(ignoreDB.ToString().Contains(row["PackageName"].ToString().ToLower()))
                        {
                            continue;
                        }

                        ev.WriteEntry(String.Format("Pack: {0} ParentVer:{1}", row["PackageName"],
    row["ParentVersion"].ToString()), EventLogEntryType.Information);

                        String pack = row["parent"].ToString();
                        String ver = row["ParentVersion"].ToString();

                        if (pack.ToLower().Contains("welranor"))
                        {
                            if(CompareVersions(ver, updWEGVersion)>0)
                            {
                                updWEGVersion = ver;
                            }
                        }
                        else if (pack.ToLower().Contains("verba"))
                        {
                            if (CompareVersions(ver, updVRBVersion) > 0)
                            {
                                updVRBVersion = ver;
                            }
                        }
                        else if (pack.ToLower().Contains("weuropoc"))
                        {
                            if (CompareVersions(ver, updPOCVersion) > 0)
                            {
                                updPOCVersion = ver;
                            }
                        }                        
                    }

                    AndroidImportService.ServiceConfig.SaveConfigura(mHostName, mPortNumber, mFilePath, mJalridorUrl, wegServers, updServers, updWEGVersion, updPOCVersion, updVRBVersion);
                }
                catch (Exception ex)
                {
                    // Any failure in the download or package step is logged and ends the check;
                    // raised versions stay unsaved if it happened before SaveConfigura.
                    ev.WriteEntry(String.Format("Falha no download do ficheiro de actualização\r\n{0}", ex.Message), EventLogEntryType.Warning);
                    tmrUpdate.Start();
                    return;
                }
            }
                        

            //Verifica se pode actualizar
            string minPocVersion = "";
            // Lowest Actualiza version found for each product across all update servers. Empty
            // means no database of that product was found, or none had a usable 12-character
            // version.
            string minGesVersion = "";
            string minVrbVersion = "";
            // enable* marks products that have at least one database. CanUpdate* stays false
            // unless the server loop sets it, so with no update servers no update runs.
            bool enablePoc = false;
            bool enableGes = false;
            bool enableVrb = false;
            bool CanUpdatePOC = false;
            bool CanUpdateGES = false;
            bool CanUpdateVRB = false;
            bool CanUpdate = false;
            // Set when any server cannot be reached or listed; it blocks the update even when the
            // versions would allow it.
            bool ServerErr = false;

            // For each update server, master lists the databases named EuroGest plus four
            // characters, EuroPocConfig, and Verba plus four characters. Each of them is then
            // opened and its version read.
            foreach (AndroidImportService.UpdateSQLServer wServer in updServers.Values)
            {
                using (System.Data.SqlClient.SqlConnection mainDbConn = new System.Data.SqlClient.SqlConnection(AndroidImportService.MainMod.ConnStrManual(wServer.Server, "master", wServer.Login, AndroidImportService.MainMod.DecryptData(wServer.Pwd, AndroidImportService.MainMod.P.ToString()))))
                {
                    using (System.Data.SqlClient.SqlCommand mainCmd = new System.Data.SqlClient.SqlCommand())
                    {
                        try
                        {
                            mainDbConn.Open();
                            System.Text.StringBuilder sbSQL = new System.Text.StringBuilder();
                            sbSQL.AppendLine("Select name as NomeDB from sysdatabases where name like 'EuroGest%' and len(name)=12");
                            sbSQL.AppendLine("Union");
                            sbSQL.AppendLine("Select name as NomeDB from sysdatabases where name ='EuroPocConfig'");
                            sbSQL.AppendLine("Union");
                            sbSQL.AppendLine("Select name as NomeDB from sysdatabases where name Like 'Verba%' and Len(name)=9 ");
                            sbSQL.AppendLine("Order By NomeDB");

                            mainCmd.Connection = mainDbConn;
                            mainCmd.CommandText = sbSQL.ToString();

                            using (System.Data.SqlClient.SqlDataReader dr = mainCmd.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    String dbName = dr["NomeDB"].ToString().ToLower();
                                    // Each database gets its own connection with the same login. A
                                    // failure in one database (open, missing Actualiza table, no
                                    // row) is swallowed, so that database just does not count
                                    // toward the minimum.
                                    using (System.Data.SqlClient.SqlConnection connSql = new System.Data.SqlClient.SqlConnection(AndroidImportService.MainMod.ConnStrManual(wServer.Server, dbName, wServer.Login, AndroidImportService.MainMod.DecryptData(wServer.Pwd, AndroidImportService.MainMod.P.ToString()))))
                                    {
                                        using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand())
                                        {
                                            try
                                            {
                                                connSql.Open();
                                                cmd.Connection = connSql;
                                                cmd.CommandText = "Select Versao from Actualiza";
                                                String actVersao = cmd.ExecuteScalar().ToString();

                                                if (actVersao == null)
                                                {
                                                    actVersao = "";
                                                }

                                                // Only 12-character values are used: they are split
                                                // into three 4-character groups, each passed through
                                                // MainMod.drint and joined with dots into a form
                                                // CompareVersions reads. Values of any other length
                                                // are ignored.
                                                if (actVersao.Length == 12)
                                                {
                                                    String v1 = actVersao.Substring(0, 4);
                                                    String v2 = actVersao.Substring(4, 4);
                                                    String v3 = actVersao.Substring(8, 4);
                                                    actVersao = String.Format("{0}.{1}.{2}", AndroidImportService.MainMod.drint(v1).ToString(),
                                                    AndroidImportService.MainMod.drint(v2).ToString(), AndroidImportService.MainMod.drint(v3).ToString());

                                                    // Names are lowercased, so europocconfig matches
                                                    // europoc. The first version of a product seeds its
                                                    // minimum and later lower ones replace it, e.g.
                                                    // 3.1.0 then 2.9.5 leaves 2.9.5.
                                                    if (dbName.Contains("eurogest"))
                                                    {
                                                        if (minGesVersion.Length == 0)
                                                        {
                                                            minGesVersion = actVersao;
                                                        }
                                                        else
                                                        {
                                                            if (CompareVersions(actVersao, minGesVersion) < 0)
                                                            {
                                                                minGesVersion = actVersao;
                                                            }
                                                        }
                                                    }
                                                    else if (dbName.Contains("europoc"))
                                                    {
                                                        if (minPocVersion.Length == 0)
                                                        {
                                                            minPocVersion = actVersao;
                                                        }
                                                        else
                                                        {
                                                            if (CompareVersions(actVersao, minPocVersion) < 0)
                                                            {
                                                                minPocVersion = actVersao;
                                                            }
                                                        }
                                                    }
                                                    else if (dbName.Contains("verba"))
                                                    {
                                                        if (minVrbVersion.Length == 0)
                                                        {
                                                            minVrbVersion = actVersao;
                                                        }
                                                        else
                                                        {
                                                            if (CompareVersions(actVersao, minVrbVersion) < 0)
                                                            {
                                                                minVrbVersion = actVersao;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            catch
                                            {
                                            }
                                            finally
                                            {
                                                if (connSql.State == ConnectionState.Open)
                                                {
                                                    connSql.Close();
                                                }
                                            }
                                        }
                                    }
                                }
                                dr.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure to open master or to list databases on one server is
                            // logged and recorded in ServerErr; the remaining servers are still
                            // checked.
                            ev.WriteEntry(String.Format("Falha ao abrir ligação ao servidor {0}\r\n{1}",wServer.Server,ex.Message), EventLogEntryType.Warning);
                            ServerErr = true;
                        }
                        finally
                        {
                            if (mainDbConn.State == ConnectionState.Open)
                            {
                                mainDbConn.Close();
                            }
                        }
                    }
                }

                //Verifica se pode actualizar...
                if ((updServers.Count > 0))
                {
                    if (minPocVersion.Trim().Length > 0)
                    {
                        enablePoc = true;
                    }

                    if (minGesVersion.Trim().Length > 0)
                    {
                        enableGes = true;
                    }

                    if (minVrbVersion.Trim().Length > 0)
                    {
                        enableVrb = true;
                    }

                    if (enablePoc)
                    {
                        CanUpdatePOC = CompareVersions(minPocVersion, updPOCVersion) >= 0;
                    }
                    else
                    {
                        CanUpdatePOC = true;
                    }

                    if (enableGes)
                    {
                        CanUpdateGES = CompareVersions(minGesVersion, updWEGVersion) >= 0;
                    }
                    else
                    {
                        CanUpdateGES = true;
                    }

                    if (enableVrb)
                    {
                        CanUpdateVRB = CompareVersions(minVrbVersion, updVRBVersion) >= 0;
                    }
                    else
                    {
                        CanUpdateVRB = true;
                    }
                }
            }

            CanUpdate = false;

            // All three products must allow the update and no server may have failed.
            if (CanUpdatePOC && CanUpdateGES && CanUpdateVRB)
            {
                CanUpdate = true;
            }

            if (ServerErr)
            {
                CanUpdate = false;
            }
            
            // Logs the versions behind the decision before acting on it.
            if (CanUpdate)
            {
                System.Text.StringBuilder sbLog = new System.Text.StringBuilder();
                sbLog.AppendFormat("CanUpdate: {0}\r\n", CanUpdate.ToString());                
                sbLog.AppendFormat("CanUpdatePOC: {0} MinPocVersion {1} UpdPocVersion {2}\r\n",CanUpdatePOC.ToString(),minPocVersion,updPOCVersion);
                sbLog.AppendFormat("CanUpdateGES: {0} MinGesVersion {1} UpdGesVersion {2}\r\n", CanUpdateGES.ToString(), minGesVersion, updWEGVersion);
                sbLog.AppendFormat("CanUpdateVRB: {0} MinVbrVersion {1} UpdVRBVersion {2}\r\n", CanUpdateVRB.ToString(), minVrbVersion, updVRBVersion);
                ev.WriteEntry(sbLog.ToString(), EventLogEntryType.Information);
            }            
            
            if (CanUpdate)
            {                             
                bool chkDelete = false;
                // Every file directly inside mFilePath is deleted first. If any one cannot be
                // deleted, the installer is not run this time and the check repeats on the next
                // tick.
                System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(mFilePath);
                System.IO.FileInfo[] files = dir.GetFiles();
                for (int i = 0; i < files.Length; i++)
                {
                    try{
                        System.IO.File.Delete(files[i].FullName);                        
                    }
                    catch{
                        chkDelete = true;
                    }
                }

                if (!chkDelete)
                {
                    //Se chegou aqui...pára os serviços locais...
                    System.Diagnostics.Process[] prc2 = System.Diagnostics.Process.GetProcessesByName("AndroidImportConfig");
                    
                    if (prc2.Length > 0)
                    {
                        try
                        {
                            System.IO.File.Create(String.Format("{0}\\{1}", mSettingsDir, AndroidImportService.MainMod.SCMExitFileName));
                            prc2[0].WaitForExit(60000); //espera 60 segs pelo serviço...
                        }
                        catch (Exception)
                        {
                            tmrUpdate.Start();
                            return;
                        }
                    }

                    //executa o instalador...
                    try
                    {
                        // Starts WebServiceUpdater.exe from this service's own folder with one
                        // pipe-separated argument: the service name, the downloaded installer path
                        // and the fixed values 30 and 3. The service then stops itself.
                        System.Diagnostics.Process.Start(String.Format("{0}\\WebServiceUpdater.exe", System.AppDomain.CurrentDomain.BaseDirectory), "EAndroidTransfer|" + filePath + "|" + "30" + "|" + "3" );                        
                    }
                    catch (Exception ex)
                    {
                        ev.WriteEntry(String.Format("Falha ao iniciar o Setup da aplicação!\r\n{0}", ex.Message), EventLogEntryType.Error);
                        tmrUpdate.Start();
                        return;
                    }

                    Stop();
                }
            }
            else
            {                
                ev.WriteEntry("CanUpdate = false", EventLogEntryType.Information);
            }
            tmrUpdate.Start();
        }

        /// <summary>
        /// Mono's ?wsdl page throws on a schema that has no target namespace, and its exporter puts the DataSet
        /// element (referred to by no operation) in one: leave that schema, and the imports of it, out of the metadata,
        /// before the host opens (the metadata behaviour then takes this extension).
        /// </summary>
        static void OmitSchemasWithoutNamespace(System.ServiceModel.ServiceHost host)
        {
            ServiceMetadataExtension mex = new ServiceMetadataExtension();
            host.Extensions.Add(mex);
            // Loops over a copy because sections are removed from the live collection inside the
            // loop.
            foreach (MetadataSection section in new System.Collections.Generic.List<MetadataSection>(mex.Metadata.MetadataSections))
            {
                System.Xml.Schema.XmlSchema xs = section.Metadata as System.Xml.Schema.XmlSchema;
                if (xs != null && xs.TargetNamespace == null)
                {
                    mex.Metadata.MetadataSections.Remove(section);
                }
                System.Web.Services.Description.ServiceDescription wsdl = section.Metadata as System.Web.Services.Description.ServiceDescription;
                if (wsdl != null)
                {
                    foreach (System.Xml.Schema.XmlSchema types in wsdl.Types.Schemas)
                    {
                        // Walks backwards so that RemoveAt does not shift entries not yet visited.
                        for (int i = types.Includes.Count - 1; i >= 0; i--)
                        {
                            System.Xml.Schema.XmlSchemaImport imp = types.Includes[i] as System.Xml.Schema.XmlSchemaImport;
                            if (imp != null && imp.Namespace == null)
                            {
                                types.Includes.RemoveAt(i);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compares dotted versions part by part, padding the shorter one with "0" parts and
        /// treating null as empty. Two parts are compared as numbers when both parse as long,
        /// otherwise ordinally, and the first difference decides; callers use only the sign. E.g.
        /// "1.10" against "1.9" gives 10 &gt; 9, positive, and "1.2" against "1.2.0" gives 0.
        /// </summary>
        private static int CompareVersions(string a, string b)
        {
            string[] pa = (a ?? "").Split('.');
            string[] pb = (b ?? "").Split('.');
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                string sa = i < pa.Length ? pa[i].Trim() : "0";
                string sb = i < pb.Length ? pb[i].Trim() : "0";
                long na, nb;
                int c = (long.TryParse(sa, out na) && long.TryParse(sb, out nb)) ? na.CompareTo(nb) : String.CompareOrdinal(sa, sb);
                if (c != 0) return c;
            }
            return 0;
        }

        void host_Faulted(object sender, EventArgs e)
        {
            ev.WriteEntry("Comunication Faulted", EventLogEntryType.Error, 200);
        }

        /// <summary>
        /// Stops the timer, then closes the host and the event log. Errors from closing are
        /// swallowed, which also covers a host that was never created because OnStart stopped
        /// early.
        /// </summary>
        protected override void OnStop()
        {
            if (tmrUpdate != null)
            {
                if (tmrUpdate.Enabled)
                {                     
                   tmrUpdate.Stop();
                }                
            }
            
            try
            {
                host.Close();
            }
            catch { }
            
            try
            {
                ev.Close();
            }
            catch
            {            
            }                        
        }
    }
}
