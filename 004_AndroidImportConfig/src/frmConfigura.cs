/*
 * Provides a configuration window for a Windows service that runs under the service name
 * "EAndroidTransfer". The constructor reads the saved settings through ServiceConfig.ReadConfig
 * and loads them into text boxes and two list views. It then starts a one-second timer that keeps
 * the Start and Stop radio buttons in step with the service's real status. The save handler checks
 * the inputs and stops the service if it is running. It rebuilds the server dictionaries from the
 * list rows, writes everything with ServiceConfig.SaveConfigura and starts the service again. A
 * second timer watches the settings directory for an exit file and closes the form when that file
 * appears.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using System.ServiceProcess;
using System.IO;

namespace AndroidImportConfig {
    /// <summary>
    /// Interface de Administração do AndroidImportService
    /// </summary>
    public partial class frmConfigura : System.Windows.Forms.Form {
        /// <summary>
        /// Polls the service status. It is created in the constructor rather than by the designer,
        /// so it is not part of the components container that Dispose releases.
        /// </summary>
        private Timer tmrRefreshService;

        public frmConfigura()
            {
            //
            // Necessário para Windows Form Designer support
            //
            InitializeComponent();

            // This instance is used only to read the service version shown in the title bar.
            AndroidImportService.AndroidImport _AndroidImport = new AndroidImportService.AndroidImport();
            this.Text = string.Format("AndroidImportService (v{0})", _AndroidImport.ServiceVersion());

            //
            // Inicializar controlo lvwWEGEmpresas
            //
            lvwWEGEmpresas.View = View.Details;
            // Single selection matters because the delete handler removes SelectedItems[0], and
            // with MultiSelect off that is the only selected row.
            lvwWEGEmpresas.MultiSelect = false;
            lvwWEGEmpresas.FullRowSelect = true;
            lvwWEGEmpresas.HideSelection = false;
            ColumnHeader auxHead;
            auxHead=new ColumnHeader();
            auxHead.Text="ID";
            // A width of 0 hides the column while keeping its value. The save handler reads
            // sub-items by position: ID is 0, server 1, login 2, password 3, company 4 and seller
            // 5. Adding or reordering columns therefore breaks saving.
            auxHead.Width=0;
            lvwWEGEmpresas.Columns.Add(auxHead);
            auxHead=new ColumnHeader();
            auxHead.Text="SQL Server";
            auxHead.Width=112;
            lvwWEGEmpresas.Columns.Add(auxHead);
            auxHead=new ColumnHeader();
            auxHead.Text="Login";
            auxHead.Width=80;
            lvwWEGEmpresas.Columns.Add(auxHead);
            auxHead = new ColumnHeader();
            auxHead.Text = "Pwd";
            // The password is kept in a zero-width column so it can be written back on save
            // without being shown.
            auxHead.Width = 0;
            lvwWEGEmpresas.Columns.Add(auxHead);
            auxHead=new ColumnHeader();
            auxHead.Text="Cód. Empresa";
            auxHead.Width=86;
            lvwWEGEmpresas.Columns.Add(auxHead);
            auxHead=new ColumnHeader();
            auxHead.Text="Cód. Vendedor";
            auxHead.Width=86;
            lvwWEGEmpresas.Columns.Add(auxHead);

            //
            // Inicializar controlo lvwUpdServers
            //
            lvwUpdServers.View = View.Details;
            lvwUpdServers.MultiSelect = false;
            lvwUpdServers.FullRowSelect = true;
            lvwUpdServers.HideSelection = false;
            auxHead = new ColumnHeader();
            auxHead.Text = "ID";
            // The hidden ID column of this list holds the trimmed, lower-case server name. The
            // save handler uses that same form as the dictionary key.
            auxHead.Width = 0;
            lvwUpdServers.Columns.Add(auxHead);
            auxHead = new ColumnHeader();
            auxHead.Text = "SQL Server";
            auxHead.Width = 272;
            lvwUpdServers.Columns.Add(auxHead);
            auxHead = new ColumnHeader();
            auxHead.Text = "Login";
            auxHead.Width = 80;
            lvwUpdServers.Columns.Add(auxHead);
            auxHead = new ColumnHeader();
            auxHead.Text = "Pwd";
            auxHead.Width = 0;
            lvwUpdServers.Columns.Add(auxHead);

            //
            // Valores por default
            //
            txtHostName.Text = SystemInformation.ComputerName;
            txtPortNumber.Text="8000";

            #region Ler configurações e transferir para o controlo
                 // The settings directory filled in by ReadConfig is stored in a field because
                 // tmrCheckAct_Tick later builds the exit-file path from it.
                 m_settingsdir = "";
                 string 
                    hostName="";
                 int 
                    portNumber=0;
                 string
                    currentPath="",
                    jalridorURL = "";
                 Dictionary<string, AndroidImportService.WelraNorServer> 
                    wegServers;
                 Dictionary<string, AndroidImportService.UpdateSQLServer>
                    updServers;
                 string
                    smtpServer = "",
                    smtpTo = "",
                    smtpUser = "";
                // When the read fails, every later out value is ignored, so both lists stay empty
                // and the text boxes keep their defaults.
                if(AndroidImportService.ServiceConfig.ReadConfig(out m_settingsdir, out hostName,out portNumber,out currentPath,out jalridorURL,out wegServers, out updServers,out smtpServer,out smtpTo,out smtpUser))
                    {
                    //
                    // Informação geral
                    //
                    txtHostName.Text=hostName;
                    txtPortNumber.Text=portNumber.ToString();
                    txtFilePath.Text=currentPath;
                    txtJalridorURL.Text = jalridorURL;

                    //
                    // Verb@
                    //
                    foreach(AndroidImportService.WelraNorServer newServer in wegServers.Values)
                        {
                        ListViewItem auxItem = new ListViewItem();
                        lvwWEGEmpresas.Items.Add(auxItem);
                        // The row's Text becomes sub-item 0, so the SubItems added below land at
                        // indexes 1 to 5, in the order the save handler expects.
                        auxItem.Text = newServer.ID;
                        auxItem.SubItems.Add(new ListViewItem.ListViewSubItem(auxItem,newServer.Server));
                        auxItem.SubItems.Add(new ListViewItem.ListViewSubItem(auxItem,newServer.Login));
                        auxItem.SubItems.Add(new ListViewItem.ListViewSubItem(auxItem,newServer.Pwd));
                        auxItem.SubItems.Add(new ListViewItem.ListViewSubItem(auxItem,newServer.CodEmpresa));
                        auxItem.SubItems.Add(new ListViewItem.ListViewSubItem(auxItem, newServer.Vendedor));
                        }

                    //
                    // Updates
                    //
                    foreach (AndroidImportService.UpdateSQLServer srvUpd in updServers.Values)
                        {
                        ListViewItem auxItem = new ListViewItem();
                        lvwUpdServers.Items.Add(auxItem);
                        // The key is normalised here so that a server loaded as " SRV01 " shows
                        // the ID "srv01". This matches the key the save handler builds with
                        // Trim().ToLower().
                        auxItem.Text = srvUpd.Server.Trim().ToLower();
                        auxItem.SubItems.Add(new ListViewItem.ListViewSubItem(auxItem, srvUpd.Server));
                        auxItem.SubItems.Add(new ListViewItem.ListViewSubItem(auxItem, srvUpd.Login));
                        auxItem.SubItems.Add(new ListViewItem.ListViewSubItem(auxItem, srvUpd.Pwd));
                        }
                    }

            // Selecting the first row after loading gives the edit and delete buttons a current
            // row. Because HideSelection is false, the highlight stays visible when the list loses
            // focus.
            if(lvwWEGEmpresas.Items.Count > 0)
                lvwWEGEmpresas.Items[0].Selected= true;
            if (lvwUpdServers.Items.Count > 0)
                lvwUpdServers.Items[0].Selected = true;
            #endregion


            //
            // Verificar o estado do serviço
            //
            tmrRefreshService = new Timer();
            // The interval is 1000 ms, so the radio buttons follow an outside start or stop within
            // about a second.
            tmrRefreshService.Interval = 1000;
            tmrRefreshService.Tick += new System.EventHandler(this.tmrRefreshService_Tick);
            tmrRefreshService.Start();

            //
            // Obter informação do idioma e actualizar interface
            //
            SetInterfaceLanguage();

            //
            // check file del_scm
            //
            tmrCheckAct_Tick(null, null);
            tmrCheckAct.Enabled = true;
            }


        /// <summary>
        /// Any value of lang other than "EN" produces the Portuguese texts. The field starts as
        /// "PT" and changes only through cmbLang.
        /// </summary>
        private void SetInterfaceLanguage()
            {
            if (lang.Equals("EN"))
                {
                lblHost.Text = "Host :";
                lblPort.Text = "Port Number :";
                lblServerPath.Text = "Send / Receive Temporary Folder :";
                lblJalridorURL.Text = "Android Download Package Link";
                lblServerList.Text = "Server / Database List for Verb@ Orders :";
                lvwWEGEmpresas.Columns[0].Text = "ID";
                lvwWEGEmpresas.Columns[1].Text = "SQL Server";
                lvwWEGEmpresas.Columns[2].Text = "Login";
                lvwWEGEmpresas.Columns[3].Text = "Pwd";
                lvwWEGEmpresas.Columns[4].Text = "Database Code";
                lvwWEGEmpresas.Columns[5].Text = "Seller Code";
                butWEGAdicionar.Text = "&Add";
                butWEGAlterar.Text = "&Edit";
                butWEGEliminar.Text = "&Delete";
                butFechar.Text = "C&lose";
                butGravar.Text = "&Save";
                optServiceStart.Text = "Start";
                optServiceStop.Text = "Stop";
                }
            else
                {
                lblHost.Text = "Anfitrião :";
                lblPort.Text = "Porto :";
                lblServerPath.Text = "Caminho para Recepção / Envio :";
                lblJalridorURL.Text = "Endereço para download dos pacotes de instalação";
                lblServerList.Text = "Lista de Servidores / Bases de Dados / Vendedores para encomendas da Verb@";
                lvwWEGEmpresas.Columns[0].Text = "ID";
                lvwWEGEmpresas.Columns[1].Text = "SQL Server";
                lvwWEGEmpresas.Columns[2].Text = "Login";
                lvwWEGEmpresas.Columns[3].Text = "Pwd";
                lvwWEGEmpresas.Columns[4].Text = "Cód. Empresa";
                lvwWEGEmpresas.Columns[5].Text = "Cód. Vendedor";
                butWEGAdicionar.Text = "&Adicionar";
                butWEGAlterar.Text = "A&lterar";
                butWEGEliminar.Text = "&Eliminar";
                butFechar.Text = "&Fechar";
                butGravar.Text = "&Gravar";
                optServiceStart.Text = "Arrancar";
                optServiceStop.Text = "Parar";
                }
            }
        /// <summary>
        /// Verificar estado do serviço
        /// </summary>
        private void tmrRefreshService_Tick(object sender, System.EventArgs e)
            {
            // The timer is stopped while the status is read and the radio buttons are updated,
            // then restarted at the end. The next check therefore comes a full interval after this
            // one finishes.
            tmrRefreshService.Stop();

            ServiceControllerStatus srvStatus = 0;
            try
                {
                // The service name is set on every tick before Refresh, which discards the
                // controller's cached status so Status reflects the service now.
                srvCont.ServiceName = "EAndroidTransfer";
                srvCont.Refresh();
                srvStatus = srvCont.Status;
                }
            catch
                {
                // No service manager to ask (Mono on Linux has none) or the service is not
                // installed: the status stays unknown (0), neither Stopped nor Running.
                }
            bool
                optEnabledStop=false,
                optEnabledStart=false;

            // Programmatic Checked changes raise the CheckedChanged handlers below, just as user
            // clicks do.
            if(srvStatus == ServiceControllerStatus.Stopped)
                {
                if(!optServiceStop.Checked)
                    optServiceStop.Checked=true;
                optEnabledStop=true;
                }
            else
                if(srvStatus == ServiceControllerStatus.Running)
                    {
                    if(!optServiceStart.Checked)
                        optServiceStart.Checked=true;
                    optEnabledStart=true;
                    }
            // A stopped service enables only Start, and a running one enables only Stop. Any other
            // status, such as StartPending or the unknown 0, disables both. The Enabled property
            // is written only when it actually changes.
            if(optServiceStart.Enabled != optEnabledStop)
                optServiceStart.Enabled = optEnabledStop;

            if (optServiceStop.Enabled != optEnabledStart)
                optServiceStop.Enabled = optEnabledStart;

            tmrRefreshService.Start();
            }
        /// <summary>
        /// Fechar o formulário
        /// </summary>
        private void butFechar_Click(object sender, System.EventArgs e)
            {
            this.Close();
            }

        /// <summary>
        /// Gravar as alteracoes
        /// </summary>
        private void butGravar_Click(object sender, System.EventArgs e)
            {
            // The port defaults to 0 and is filled only when the text parses as an int.
            int
                portNumber = 0;
            string
                hostName = txtHostName.Text,
                currentPath = txtFilePath.Text,
                jalridorURL = txtJalridorURL.Text;

            //
            // Testar o Hosname
            #region Teste correção da informação
                if (hostName.Trim() == "")
                {
                    System.Windows.Forms.MessageBox.Show("O nome do anfitrião não pode ser vazio!", "Atenção:", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtHostName.Focus();
                    return;
                }

                //
                // TestarPortNumber
                if (!int.TryParse(txtPortNumber.Text, out portNumber))
                {
                    System.Windows.Forms.MessageBox.Show("Porto inválido!", "Atenção:", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtPortNumber.Focus();
                    return;
                }

                //
                // Testar currentPath
                if (currentPath.Trim() == "")
                {
                    System.Windows.Forms.MessageBox.Show("Directório de Envio / Recepção Inválido!", "Atenção:", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtFilePath.Focus();
                    return;
                }

                try
                {
                    // The DirectoryInfo constructor can throw on a malformed path, while a
                    // well-formed but absent folder is turned into an exception here. Both cases
                    // reach the same warning.
                    System.IO.DirectoryInfo oDir = new System.IO.DirectoryInfo(txtFilePath.Text);
                    if (!oDir.Exists)
                        throw new DirectoryNotFoundException();
                }

                catch
                {
                    System.Windows.Forms.MessageBox.Show("Directório de Envio / Recepção Inválido!", "Atenção:", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtFilePath.Focus();
                    return;
                }

            #endregion

            //
            // Parar o serviço
            #region Parar o serviço, caso esteja activo
                bool
                    arrancarSVC = false;

                // The service is stopped only when the Start option shows it running. The flag
                // records this so that only a service stopped here is started again after saving.
                if (optServiceStart.Checked)
                {
                    arrancarSVC = true;
                    // The refresh timer is disabled during the stop so its tick does not rewrite
                    // the radio buttons mid-transition.
                    tmrRefreshService.Enabled = false;
                    srvCont.Stop();
                    try
                    {
                        // This waits at most 15 seconds. A timeout exception is swallowed, so
                        // saving goes ahead even if the service has not stopped yet.
                        srvCont.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 15));
                    }
                    catch
                    {
                    }
                    tmrRefreshService.Enabled = true;
                }
            #endregion


            string
                currentLang = "",
                smtpUser = "",
                smtpServer = "",
                smtpTo = "";
            int
                val = 0;

            //
            // Transferir para variáveis as informações de configuração do ficheiro XML imune aos ajustes feitos na interface
            Dictionary<string, AndroidImportService.WelraNorServer>
                wegServers = new Dictionary<string, AndroidImportService.WelraNorServer>();
            Dictionary<string, AndroidImportService.UpdateSQLServer>
                updServers = new Dictionary<string, AndroidImportService.UpdateSQLServer>();
            // The settings are read back only to carry forward the values this form does not edit.
            // Positions one to five go to throwaway variables. The eighth value, named smtpServer
            // in the constructor's call, ends up in currentLang, with smtpTo and smtpUser after
            // it. The three are passed back to SaveConfigura in the same trailing positions.
            AndroidImportService.ServiceConfig.ReadConfig(out smtpServer, out smtpServer, out val, out smtpServer, out smtpServer, out wegServers, out updServers, out currentLang, out smtpTo, out smtpUser);

            // Preparar estruturas
            wegServers = new Dictionary<string, AndroidImportService.WelraNorServer>();
            updServers = new Dictionary<string, AndroidImportService.UpdateSQLServer>();

            // Recolher VERBA
            if (lvwWEGEmpresas.Items.Count > 0)
                {
                for (int i = 0; i < lvwWEGEmpresas.Items.Count; i++)
                    {
                    AndroidImportService.WelraNorServer wgNewSrv = new AndroidImportService.WelraNorServer();
                    wgNewSrv.ID = lvwWEGEmpresas.Items[i].Text;
                    wgNewSrv.Server = lvwWEGEmpresas.Items[i].SubItems[1].Text;
                    wgNewSrv.Login = lvwWEGEmpresas.Items[i].SubItems[2].Text;
                    wgNewSrv.Pwd = lvwWEGEmpresas.Items[i].SubItems[3].Text;
                    wgNewSrv.CodEmpresa = lvwWEGEmpresas.Items[i].SubItems[4].Text;
                    wgNewSrv.Vendedor = lvwWEGEmpresas.Items[i].SubItems[5].Text;
                    // Dictionary.Add throws ArgumentException on a repeated key, so two rows with
                    // the same ID stop the save at this point. By then the service may already
                    // have been stopped.
                    wegServers.Add(wgNewSrv.ID, wgNewSrv);
                    }
                }

            // Recolher servidores de UPDATE
            if (lvwUpdServers.Items.Count > 0)
                {
                for (int i = 0; i < lvwUpdServers.Items.Count; i++)
                    {
                    AndroidImportService.UpdateSQLServer wgNewSrv = new AndroidImportService.UpdateSQLServer();
                    wgNewSrv.Server = lvwUpdServers.Items[i].SubItems[1].Text;
                    wgNewSrv.Login = lvwUpdServers.Items[i].SubItems[2].Text;
                    wgNewSrv.Pwd = lvwUpdServers.Items[i].SubItems[3].Text;
                    // Keys are trimmed and lower-cased, so "SRV01" and " srv01" collide and Add
                    // throws. The stored Server value itself keeps its original spelling.
                    updServers.Add(wgNewSrv.Server.Trim().ToLower(), wgNewSrv);
                    }
                }

            //
            // Gravar
            AndroidImportService.ServiceConfig.SaveConfigura(hostName, portNumber, currentPath, jalridorURL, wegServers, updServers, currentLang, smtpTo, smtpUser);

            //
            // Arrancar o serviço
            #region Arrancar o serviço, caso tenha sido ordenado pelo utilizador
                if (arrancarSVC)
                {
                    tmrRefreshService.Enabled = false;
                    srvCont.Start();
                    try
                    {
                        srvCont.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 15));
                    }
                    catch
                    {
                    }
                    tmrRefreshService.Enabled = true;
                }
            #endregion
            }

        /// <summary>
        /// Seleccionar o conteúdo da TEXTBOX
        /// </summary>
        private void txt_Enter(object sender, System.EventArgs e)
            {
            TextBox txtBox;
            // This handler is wired only to TextBox Enter events, so the cast holds. Selecting all
            // the text lets typing replace the whole value.
            txtBox =(TextBox) sender;
            txtBox.SelectAll();
            }

        /// <summary>
        /// Selecção do caminho de acesso
        /// </summary>
        private void button1_Click(object sender, System.EventArgs e)
            {
            try
                {
                // Setting SelectedPath is wrapped because an unusable path in the box must not
                // stop the dialog from opening.
                digFolders.SelectedPath=txtFilePath.Text;
                }
            catch
                {
                }
            digFolders.ShowNewFolderButton=true;
            digFolders.ShowDialog(this);
            // The dialog result is not checked. After Cancel, SelectedPath normally still holds
            // the value set above, so the text box keeps its previous path.
            txtFilePath.Text=digFolders.SelectedPath;
            txtFilePath.Focus();
            }

        /// <summary>
        /// Accionar o serviço
        /// </summary>
        private void optServiceStart_CheckedChanged(object sender, System.EventArgs e)
            {
            // CheckedChanged fires both when this button is checked and when it is unchecked
            // because its partner was checked. Only the checking case acts.
            if(!optServiceStart.Checked)
                return;

            tmrRefreshService.Stop();
            // The button is disabled at once to block repeated clicks. The next refresh tick
            // enables it again according to the real service status.
            optServiceStart.Enabled =false;
            try
                {
                // A start failure, for example a missing service or insufficient rights, is
                // swallowed. The radio buttons are then corrected by the next refresh tick.
                srvCont.Start();
                }
            catch
                {
                }
            tmrRefreshService.Start();
            }

        /// <summary>
        /// Parar o serviço
        /// </summary>
        private void optServiceStop_CheckedChanged(object sender, System.EventArgs e)
            {
            // As with Start, the handler acts only when this button becomes checked. That includes
            // the refresh tick checking it after it sees a stopped service.
            if(!optServiceStop.Checked)
                return;

            tmrRefreshService.Stop();
            optServiceStop.Enabled =false;
            try
                {
                srvCont.Stop();
                }
            catch
                {
                }
            tmrRefreshService.Start();
            }


        /// <summary>
        /// Adicionar um novo registo para conectar na Verb@
        /// </summary>
        private void butWEGAdicionar_Click(object sender, System.EventArgs e)
            {
            frmConfiguraIns 
                frmNewIns = new frmConfiguraIns(lvwWEGEmpresas,"N",lang,false);
            frmNewIns.ShowDialog();
            lvwWEGEmpresas.Select();
            }
        /// <summary>
        /// Alterar os dados seleccionados na Grid WEG
        /// </summary>
        private void butWEGAlterar_Click(object sender, System.EventArgs e)
            {
            // With an empty list there is no row to change, so the dialog is not opened.
            if(lvwWEGEmpresas.Items.Count == 0)
                {
                lvwWEGEmpresas.Focus();
                return;
                }

            frmConfiguraIns 
                frmChgIns = new frmConfiguraIns(lvwWEGEmpresas,"A",lang,false);
            frmChgIns.ShowDialog();
            lvwWEGEmpresas.Focus();
            }

        /// <summary>
        /// Eliminar os dados seleccionados na Grid WEG
        /// </summary>
        private void butWEGEliminar_Click(object sender, System.EventArgs e)
            {
            if (lvwWEGEmpresas.Items.Count == 0)
                {
                lvwWEGEmpresas.Focus();
                return;
                }

            // Rows can exist with none selected, for example after the selected row was deleted,
            // so the selection is checked separately from the count.
            if(lvwWEGEmpresas.SelectedItems.Count==0)
                {
                lvwWEGEmpresas.Focus();
                return;
                }

            DialogResult   emit=new DialogResult();
            emit=MessageBox.Show("Confirme a eliminação","O registo selecionado será eliminado",
                MessageBoxButtons.OKCancel,MessageBoxIcon.Question);
            // Only OK removes the row. The change reaches the saved settings only when
            // butGravar_Click runs afterwards.
            if(emit==DialogResult.OK)
                lvwWEGEmpresas.Items.Remove(lvwWEGEmpresas.SelectedItems[0]);
            lvwWEGEmpresas.Focus();
            }

        private void cmbLang_SelectedIndexChanged(object sender, System.EventArgs e)
            {
            // The combo is a drop-down list holding only "PT" and "EN", so lang gets one of those
            // two values.
            lang = cmbLang.Text;
            SetInterfaceLanguage();
            }


        /// <summary>
        /// Verificar ficheiro de saída do programa
        /// </summary>
        private void tmrCheckAct_Tick(object sender, System.EventArgs e)
            {
            // DoEvents lets pending window messages be processed before the file check.
            Application.DoEvents();

            //
            // Verificar se o serviço pede para o programa fechar
            if(File.Exists(string.Format(@"{0}\{1}",m_settingsdir,AndroidImportService.MainMod.SCMExitFileName)))
                {
                try
                    {
                    // A failed delete is ignored, so the form still closes. The file then remains
                    // for the next check.
                    File.Delete(string.Format(@"{0}\{1}",m_settingsdir,AndroidImportService.MainMod.SCMExitFileName));
                    }
                catch
                    {
                    }
                // Enabled is false only during the constructor's direct call, so a file found
                // there is removed without closing the form. After that the check runs every 10
                // seconds, as set in the designer.
                if(tmrCheckAct.Enabled)
                    this.Close();

                return;
                }
            }

        private void butUpdAdicionar_Click(object sender, EventArgs e)
            {
            frmConfiguraIns
                frmNewIns = new frmConfiguraIns(lvwUpdServers, "N", lang,true);
            frmNewIns.ShowDialog();
            lvwUpdServers.Select();
            }

        private void butUpdAlterar_Click(object sender, EventArgs e)
            {
            // An empty update list has no row to change, so the dialog is not opened.
            if (lvwUpdServers.Items.Count == 0)
                {
                lvwUpdServers.Focus();
                return;
                }

            frmConfiguraIns
                frmChgIns = new frmConfiguraIns(lvwUpdServers, "A", lang, true);
            frmChgIns.ShowDialog();
            lvwUpdServers.Focus();
            }

        private void butUpdEliminar_Click(object sender, EventArgs e)
            {
            if (lvwUpdServers.Items.Count == 0)
                {
                lvwUpdServers.Focus();
                return;
                }

            // As in the Verb@ list, rows may exist with none selected, and then nothing is
            // deleted.
            if (lvwUpdServers.SelectedItems.Count == 0)
                {
                lvwUpdServers.Focus();
                return;
                }

            DialogResult emit = new DialogResult();
            emit = MessageBox.Show("Confirme a eliminação", "O registo selecionado será eliminado",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            // The row leaves only the list view. Saving rebuilds updServers from the remaining
            // rows, so it is also dropped from the stored settings.
            if (emit == DialogResult.OK)
                lvwUpdServers.Items.Remove(lvwUpdServers.SelectedItems[0]);
            lvwUpdServers.Focus();
        }
        }
    }
