using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.ServiceProcess;

namespace AndroidImportConfig
{
	/// <summary>
	/// Summary description for frmConfigura.
	/// </summary>
	public partial class frmConfigura : System.Windows.Forms.Form
	{
        string
            m_settingsdir = "",
            lang = "PT";	// Idioma do formulario

        private System.Windows.Forms.Button butFechar;
        private System.Windows.Forms.Button butGravar;
        private System.Windows.Forms.Label lblHost;
        private System.Windows.Forms.TextBox txtHostName;
        private System.Windows.Forms.Label lblPort;
        private System.Windows.Forms.TextBox txtPortNumber;
        private System.Windows.Forms.RadioButton optServiceStop;
        private System.Windows.Forms.RadioButton optServiceStart;
        private System.Windows.Forms.Label lblServerPath;
        private System.Windows.Forms.TextBox txtFilePath;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.FolderBrowserDialog digFolders;
        private System.ServiceProcess.ServiceController srvCont;
        private System.Windows.Forms.Label lblServerList;
        private System.Windows.Forms.ListView lvwWEGEmpresas;
        private System.Windows.Forms.Button butWEGEliminar;
        private System.Windows.Forms.Button butWEGAlterar;
        private System.Windows.Forms.Button butWEGAdicionar;
        private System.Windows.Forms.TextBox txtJalridorURL;
        private System.Windows.Forms.Label lblJalridorURL;
        private System.Windows.Forms.Button butUpdAdicionar;
        private System.Windows.Forms.Button butUpdAlterar;
        private System.Windows.Forms.Button butUpdEliminar;
        private System.Windows.Forms.ListView lvwUpdServers;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Timer tmrCheckAct;
        private System.Windows.Forms.ComboBox cmbLang;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Libertar os recursos em uso.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmConfigura));
            this.lblHost = new System.Windows.Forms.Label();
            this.txtHostName = new System.Windows.Forms.TextBox();
            this.lblPort = new System.Windows.Forms.Label();
            this.txtPortNumber = new System.Windows.Forms.TextBox();
            this.optServiceStop = new System.Windows.Forms.RadioButton();
            this.lblServerPath = new System.Windows.Forms.Label();
            this.txtFilePath = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.digFolders = new System.Windows.Forms.FolderBrowserDialog();
            this.srvCont = new System.ServiceProcess.ServiceController();
            this.optServiceStart = new System.Windows.Forms.RadioButton();
            this.butGravar = new System.Windows.Forms.Button();
            this.butFechar = new System.Windows.Forms.Button();
            this.lblServerList = new System.Windows.Forms.Label();
            this.lvwWEGEmpresas = new System.Windows.Forms.ListView();
            this.butWEGEliminar = new System.Windows.Forms.Button();
            this.butWEGAlterar = new System.Windows.Forms.Button();
            this.butWEGAdicionar = new System.Windows.Forms.Button();
            this.txtJalridorURL = new System.Windows.Forms.TextBox();
            this.lblJalridorURL = new System.Windows.Forms.Label();
            this.butUpdAdicionar = new System.Windows.Forms.Button();
            this.butUpdAlterar = new System.Windows.Forms.Button();
            this.butUpdEliminar = new System.Windows.Forms.Button();
            this.lvwUpdServers = new System.Windows.Forms.ListView();
            this.label1 = new System.Windows.Forms.Label();
            this.tmrCheckAct = new System.Windows.Forms.Timer(this.components);
            this.cmbLang = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // lblHost
            // 
            this.lblHost.AutoSize = true;
            this.lblHost.Location = new System.Drawing.Point(10, 9);
            this.lblHost.Name = "lblHost";
            this.lblHost.Size = new System.Drawing.Size(51, 13);
            this.lblHost.TabIndex = 0;
            this.lblHost.Text = "Anfitrião :";
            // 
            // txtHostName
            // 
            this.txtHostName.Location = new System.Drawing.Point(13, 25);
            this.txtHostName.MaxLength = 40;
            this.txtHostName.Name = "txtHostName";
            this.txtHostName.Size = new System.Drawing.Size(390, 20);
            this.txtHostName.TabIndex = 1;
            this.txtHostName.Enter += new System.EventHandler(this.txt_Enter);
            // 
            // lblPort
            // 
            this.lblPort.AutoSize = true;
            this.lblPort.Location = new System.Drawing.Point(10, 48);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new System.Drawing.Size(38, 13);
            this.lblPort.TabIndex = 2;
            this.lblPort.Text = "Porto :";
            // 
            // txtPortNumber
            // 
            this.txtPortNumber.Location = new System.Drawing.Point(13, 64);
            this.txtPortNumber.MaxLength = 5;
            this.txtPortNumber.Name = "txtPortNumber";
            this.txtPortNumber.Size = new System.Drawing.Size(61, 20);
            this.txtPortNumber.TabIndex = 3;
            this.txtPortNumber.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.txtPortNumber.Enter += new System.EventHandler(this.txt_Enter);
            // 
            // optServiceStop
            // 
            this.optServiceStop.Appearance = System.Windows.Forms.Appearance.Button;
            this.optServiceStop.Checked = true;
            this.optServiceStop.Image = AndroidImportConfig.Properties.Resources.bullet_square_glass_red;
            this.optServiceStop.Location = new System.Drawing.Point(13, 356);
            this.optServiceStop.Name = "optServiceStop";
            this.optServiceStop.Size = new System.Drawing.Size(63, 50);
            this.optServiceStop.TabIndex = 10;
            this.optServiceStop.TabStop = true;
            this.optServiceStop.Text = "Stop";
            this.optServiceStop.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.optServiceStop.UseVisualStyleBackColor = true;
            this.optServiceStop.CheckedChanged += new System.EventHandler(this.optServiceStop_CheckedChanged);
            // 
            // lblServerPath
            // 
            this.lblServerPath.AutoSize = true;
            this.lblServerPath.Location = new System.Drawing.Point(10, 96);
            this.lblServerPath.Name = "lblServerPath";
            this.lblServerPath.Size = new System.Drawing.Size(169, 13);
            this.lblServerPath.TabIndex = 4;
            this.lblServerPath.Text = "Caminho para Recepção / Envio :";
            // 
            // txtFilePath
            // 
            this.txtFilePath.Location = new System.Drawing.Point(13, 112);
            this.txtFilePath.MaxLength = 40;
            this.txtFilePath.Name = "txtFilePath";
            this.txtFilePath.Size = new System.Drawing.Size(353, 20);
            this.txtFilePath.TabIndex = 5;
            this.txtFilePath.Enter += new System.EventHandler(this.txt_Enter);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(372, 112);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(31, 20);
            this.button1.TabIndex = 15;
            this.button1.TabStop = false;
            this.button1.Text = "...";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // digFolders
            // 
            this.digFolders.RootFolder = System.Environment.SpecialFolder.MyComputer;
            // 
            // optServiceStart
            // 
            this.optServiceStart.Appearance = System.Windows.Forms.Appearance.Button;
            this.optServiceStart.Image = ((System.Drawing.Image)(resources.GetObject("optServiceStart.Image")));
            this.optServiceStart.Location = new System.Drawing.Point(85, 356);
            this.optServiceStart.Name = "optServiceStart";
            this.optServiceStart.Size = new System.Drawing.Size(63, 50);
            this.optServiceStart.TabIndex = 11;
            this.optServiceStart.Text = "Start";
            this.optServiceStart.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.optServiceStart.UseVisualStyleBackColor = true;
            this.optServiceStart.CheckedChanged += new System.EventHandler(this.optServiceStart_CheckedChanged);
            // 
            // butGravar
            // 
            this.butGravar.Image = AndroidImportConfig.Properties.Resources.Gravar;
            this.butGravar.Location = new System.Drawing.Point(235, 356);
            this.butGravar.Name = "butGravar";
            this.butGravar.Size = new System.Drawing.Size(81, 50);
            this.butGravar.TabIndex = 8;
            this.butGravar.Text = "&Gravar";
            this.butGravar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.butGravar.UseVisualStyleBackColor = true;
            this.butGravar.Click += new System.EventHandler(this.butGravar_Click);
            // 
            // butFechar
            // 
            this.butFechar.Image = AndroidImportConfig.Properties.Resources.Close;
            this.butFechar.Location = new System.Drawing.Point(322, 356);
            this.butFechar.Name = "butFechar";
            this.butFechar.Size = new System.Drawing.Size(81, 50);
            this.butFechar.TabIndex = 9;
            this.butFechar.Text = "&Fechar";
            this.butFechar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.butFechar.UseVisualStyleBackColor = true;
            this.butFechar.Click += new System.EventHandler(this.butFechar_Click);
            // 
            // lblServerList
            // 
            this.lblServerList.AutoSize = true;
            this.lblServerList.Location = new System.Drawing.Point(648, 29);
            this.lblServerList.Name = "lblServerList";
            this.lblServerList.Size = new System.Drawing.Size(393, 13);
            this.lblServerList.TabIndex = 6;
            this.lblServerList.Text = "Lista de Servidores / Bases de Dados / Vendedores para encomendas da Verb@";
            this.lblServerList.Visible = false;
            // 
            // lvwWEGEmpresas
            // 
            this.lvwWEGEmpresas.Location = new System.Drawing.Point(651, 45);
            this.lvwWEGEmpresas.Name = "lvwWEGEmpresas";
            this.lvwWEGEmpresas.Size = new System.Drawing.Size(390, 103);
            this.lvwWEGEmpresas.TabIndex = 7;
            this.lvwWEGEmpresas.UseCompatibleStateImageBehavior = false;
            this.lvwWEGEmpresas.Visible = false;
            // 
            // butWEGEliminar
            // 
            this.butWEGEliminar.Location = new System.Drawing.Point(960, 154);
            this.butWEGEliminar.Name = "butWEGEliminar";
            this.butWEGEliminar.Size = new System.Drawing.Size(81, 27);
            this.butWEGEliminar.TabIndex = 14;
            this.butWEGEliminar.Text = "&Eliminar";
            this.butWEGEliminar.UseVisualStyleBackColor = true;
            this.butWEGEliminar.Visible = false;
            this.butWEGEliminar.Click += new System.EventHandler(this.butWEGEliminar_Click);
            // 
            // butWEGAlterar
            // 
            this.butWEGAlterar.Location = new System.Drawing.Point(873, 154);
            this.butWEGAlterar.Name = "butWEGAlterar";
            this.butWEGAlterar.Size = new System.Drawing.Size(78, 27);
            this.butWEGAlterar.TabIndex = 13;
            this.butWEGAlterar.Text = "&Alterar";
            this.butWEGAlterar.UseVisualStyleBackColor = true;
            this.butWEGAlterar.Visible = false;
            this.butWEGAlterar.Click += new System.EventHandler(this.butWEGAlterar_Click);
            // 
            // butWEGAdicionar
            // 
            this.butWEGAdicionar.Location = new System.Drawing.Point(789, 154);
            this.butWEGAdicionar.Name = "butWEGAdicionar";
            this.butWEGAdicionar.Size = new System.Drawing.Size(78, 27);
            this.butWEGAdicionar.TabIndex = 12;
            this.butWEGAdicionar.Text = "&Adicionar";
            this.butWEGAdicionar.UseVisualStyleBackColor = true;
            this.butWEGAdicionar.Visible = false;
            this.butWEGAdicionar.Click += new System.EventHandler(this.butWEGAdicionar_Click);
            // 
            // txtJalridorURL
            // 
            this.txtJalridorURL.Location = new System.Drawing.Point(13, 151);
            this.txtJalridorURL.MaxLength = 0;
            this.txtJalridorURL.Name = "txtJalridorURL";
            this.txtJalridorURL.Size = new System.Drawing.Size(390, 20);
            this.txtJalridorURL.TabIndex = 17;
            this.txtJalridorURL.Text = "https://www.vendor.example/downloads/pda/android";
            // 
            // lblJalridorURL
            // 
            this.lblJalridorURL.AutoSize = true;
            this.lblJalridorURL.Location = new System.Drawing.Point(10, 135);
            this.lblJalridorURL.Name = "lblJalridorURL";
            this.lblJalridorURL.Size = new System.Drawing.Size(253, 13);
            this.lblJalridorURL.TabIndex = 16;
            this.lblJalridorURL.Text = "Endereço para download dos pacotes de instalação";
            // 
            // butUpdAdicionar
            // 
            this.butUpdAdicionar.Location = new System.Drawing.Point(151, 323);
            this.butUpdAdicionar.Name = "butUpdAdicionar";
            this.butUpdAdicionar.Size = new System.Drawing.Size(78, 27);
            this.butUpdAdicionar.TabIndex = 20;
            this.butUpdAdicionar.Text = "&Adicionar";
            this.butUpdAdicionar.UseVisualStyleBackColor = true;
            this.butUpdAdicionar.Click += new System.EventHandler(this.butUpdAdicionar_Click);
            // 
            // butUpdAlterar
            // 
            this.butUpdAlterar.Location = new System.Drawing.Point(235, 323);
            this.butUpdAlterar.Name = "butUpdAlterar";
            this.butUpdAlterar.Size = new System.Drawing.Size(78, 27);
            this.butUpdAlterar.TabIndex = 21;
            this.butUpdAlterar.Text = "&Alterar";
            this.butUpdAlterar.UseVisualStyleBackColor = true;
            this.butUpdAlterar.Click += new System.EventHandler(this.butUpdAlterar_Click);
            // 
            // butUpdEliminar
            // 
            this.butUpdEliminar.Location = new System.Drawing.Point(322, 323);
            this.butUpdEliminar.Name = "butUpdEliminar";
            this.butUpdEliminar.Size = new System.Drawing.Size(81, 27);
            this.butUpdEliminar.TabIndex = 22;
            this.butUpdEliminar.Text = "&Eliminar";
            this.butUpdEliminar.UseVisualStyleBackColor = true;
            this.butUpdEliminar.Click += new System.EventHandler(this.butUpdEliminar_Click);
            // 
            // lvwUpdServers
            // 
            this.lvwUpdServers.Location = new System.Drawing.Point(13, 196);
            this.lvwUpdServers.Name = "lvwUpdServers";
            this.lvwUpdServers.Size = new System.Drawing.Size(390, 121);
            this.lvwUpdServers.TabIndex = 19;
            this.lvwUpdServers.UseCompatibleStateImageBehavior = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(10, 180);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(348, 13);
            this.label1.TabIndex = 18;
            this.label1.Text = "Lista de servidores a verificar no processo de actualizações automáticas";
            // 
            // tmrCheckAct
            // 
            this.tmrCheckAct.Interval = 10000;
            this.tmrCheckAct.Tick += new System.EventHandler(this.tmrCheckAct_Tick);
            // 
            // cmbLang
            // 
            this.cmbLang.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbLang.Items.AddRange(new object[] {
            "PT",
            "EN"});
            this.cmbLang.Location = new System.Drawing.Point(162, 370);
            this.cmbLang.Name = "cmbLang";
            this.cmbLang.Size = new System.Drawing.Size(56, 21);
            this.cmbLang.TabIndex = 23;
            this.cmbLang.SelectedIndex = 0;
            this.cmbLang.SelectedIndexChanged += new System.EventHandler(this.cmbLang_SelectedIndexChanged);
            // 
            // frmConfigura
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(416, 414);
            this.Controls.Add(this.butUpdAdicionar);
            this.Controls.Add(this.butUpdAlterar);
            this.Controls.Add(this.butUpdEliminar);
            this.Controls.Add(this.lvwUpdServers);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txtJalridorURL);
            this.Controls.Add(this.lblJalridorURL);
            this.Controls.Add(this.butWEGAdicionar);
            this.Controls.Add(this.butWEGAlterar);
            this.Controls.Add(this.butWEGEliminar);
            this.Controls.Add(this.lvwWEGEmpresas);
            this.Controls.Add(this.lblServerList);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.txtFilePath);
            this.Controls.Add(this.lblServerPath);
            this.Controls.Add(this.optServiceStart);
            this.Controls.Add(this.optServiceStop);
            this.Controls.Add(this.txtPortNumber);
            this.Controls.Add(this.lblPort);
            this.Controls.Add(this.txtHostName);
            this.Controls.Add(this.lblHost);
            this.Controls.Add(this.butGravar);
            this.Controls.Add(this.butFechar);
            this.Controls.Add(this.cmbLang);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "frmConfigura";
            this.Text = "Android Import Service Config";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        }
}
