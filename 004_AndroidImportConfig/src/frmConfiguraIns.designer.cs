using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace AndroidImportConfig
{
	/// <summary>
	/// Summary description for frmConfiguraIns.
	/// </summary>
	public partial class frmConfiguraIns : System.Windows.Forms.Form
	{
        private System.Windows.Forms.Label lblServer;
        private System.Windows.Forms.TextBox txtServer;
        private System.Windows.Forms.Label lblLogin;
        private System.Windows.Forms.TextBox txtLogin;
        private System.Windows.Forms.Label lblPwd;
        private System.Windows.Forms.TextBox txtPwd;
        private System.Windows.Forms.Label lblID;
        private System.Windows.Forms.TextBox txtID;
        private System.Windows.Forms.Label lblCodEmpresa;
        private System.Windows.Forms.TextBox txtCodEmpresa;
        private System.Windows.Forms.Label lblVendedor;
        private System.Windows.Forms.TextBox txtVendedor;
        private System.Windows.Forms.Button butGravar;
        private System.Windows.Forms.Button butFechar;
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
            this.lblServer = new System.Windows.Forms.Label();
            this.txtServer = new System.Windows.Forms.TextBox();
            this.lblLogin = new System.Windows.Forms.Label();
            this.txtLogin = new System.Windows.Forms.TextBox();
            this.lblPwd = new System.Windows.Forms.Label();
            this.txtPwd = new System.Windows.Forms.TextBox();
            this.lblID = new System.Windows.Forms.Label();
            this.txtID = new System.Windows.Forms.TextBox();
            this.lblCodEmpresa = new System.Windows.Forms.Label();
            this.txtCodEmpresa = new System.Windows.Forms.TextBox();
            this.lblVendedor = new System.Windows.Forms.Label();
            this.txtVendedor = new System.Windows.Forms.TextBox();
            this.butGravar = new System.Windows.Forms.Button();
            this.butFechar = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblServer
            // 
            this.lblServer.AutoSize = true;
            this.lblServer.Location = new System.Drawing.Point(10, 15);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new System.Drawing.Size(65, 13);
            this.lblServer.TabIndex = 0;
            this.lblServer.Text = "SQL Server :";
            // 
            // txtServer
            // 
            this.txtServer.Location = new System.Drawing.Point(110, 12);
            this.txtServer.MaxLength = 128;
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new System.Drawing.Size(206, 20);
            this.txtServer.TabIndex = 1;
            // 
            // lblLogin
            // 
            this.lblLogin.AutoSize = true;
            this.lblLogin.Location = new System.Drawing.Point(10, 41);
            this.lblLogin.Name = "lblLogin";
            this.lblLogin.Size = new System.Drawing.Size(39, 13);
            this.lblLogin.TabIndex = 2;
            this.lblLogin.Text = "Login :";
            // 
            // txtLogin
            // 
            this.txtLogin.Location = new System.Drawing.Point(110, 38);
            this.txtLogin.MaxLength = 128;
            this.txtLogin.Name = "txtLogin";
            this.txtLogin.Size = new System.Drawing.Size(206, 20);
            this.txtLogin.TabIndex = 3;
            // 
            // lblPwd
            // 
            this.lblPwd.AutoSize = true;
            this.lblPwd.Location = new System.Drawing.Point(10, 67);
            this.lblPwd.Name = "lblPwd";
            this.lblPwd.Size = new System.Drawing.Size(82, 13);
            this.lblPwd.TabIndex = 4;
            this.lblPwd.Text = "Palavra-passe :";
            // 
            // txtPwd
            // 
            this.txtPwd.Location = new System.Drawing.Point(110, 64);
            this.txtPwd.MaxLength = 128;
            this.txtPwd.Name = "txtPwd";
            this.txtPwd.PasswordChar = '*';
            this.txtPwd.Size = new System.Drawing.Size(206, 20);
            this.txtPwd.TabIndex = 5;
            // 
            // lblID
            // 
            this.lblID.AutoSize = true;
            this.lblID.Location = new System.Drawing.Point(10, 93);
            this.lblID.Name = "lblID";
            this.lblID.Size = new System.Drawing.Size(24, 13);
            this.lblID.TabIndex = 6;
            this.lblID.Text = "ID :";
            // 
            // txtID
            // 
            this.txtID.Location = new System.Drawing.Point(110, 90);
            this.txtID.MaxLength = 40;
            this.txtID.Name = "txtID";
            this.txtID.Size = new System.Drawing.Size(206, 20);
            this.txtID.TabIndex = 7;
            // 
            // lblCodEmpresa
            // 
            this.lblCodEmpresa.AutoSize = true;
            this.lblCodEmpresa.Location = new System.Drawing.Point(10, 119);
            this.lblCodEmpresa.Name = "lblCodEmpresa";
            this.lblCodEmpresa.Size = new System.Drawing.Size(78, 13);
            this.lblCodEmpresa.TabIndex = 8;
            this.lblCodEmpresa.Text = "Cód. Empresa :";
            // 
            // txtCodEmpresa
            // 
            this.txtCodEmpresa.Location = new System.Drawing.Point(110, 116);
            this.txtCodEmpresa.MaxLength = 10;
            this.txtCodEmpresa.Name = "txtCodEmpresa";
            this.txtCodEmpresa.Size = new System.Drawing.Size(86, 20);
            this.txtCodEmpresa.TabIndex = 9;
            // 
            // lblVendedor
            // 
            this.lblVendedor.AutoSize = true;
            this.lblVendedor.Location = new System.Drawing.Point(10, 145);
            this.lblVendedor.Name = "lblVendedor";
            this.lblVendedor.Size = new System.Drawing.Size(83, 13);
            this.lblVendedor.TabIndex = 10;
            this.lblVendedor.Text = "Cód. Vendedor :";
            // 
            // txtVendedor
            // 
            this.txtVendedor.Location = new System.Drawing.Point(110, 142);
            this.txtVendedor.MaxLength = 10;
            this.txtVendedor.Name = "txtVendedor";
            this.txtVendedor.Size = new System.Drawing.Size(86, 20);
            this.txtVendedor.TabIndex = 11;
            // 
            // butGravar
            // 
            this.butGravar.Image = AndroidImportConfig.Properties.Resources.Gravar;
            this.butGravar.Location = new System.Drawing.Point(148, 172);
            this.butGravar.Name = "butGravar";
            this.butGravar.Size = new System.Drawing.Size(81, 50);
            this.butGravar.TabIndex = 12;
            this.butGravar.Text = "&Gravar";
            this.butGravar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.butGravar.UseVisualStyleBackColor = true;
            this.butGravar.Click += new System.EventHandler(this.butGravar_Click);
            // 
            // butFechar
            // 
            this.butFechar.Image = AndroidImportConfig.Properties.Resources.Close;
            this.butFechar.Location = new System.Drawing.Point(235, 172);
            this.butFechar.Name = "butFechar";
            this.butFechar.Size = new System.Drawing.Size(81, 50);
            this.butFechar.TabIndex = 13;
            this.butFechar.Text = "&Fechar";
            this.butFechar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.butFechar.UseVisualStyleBackColor = true;
            this.butFechar.Click += new System.EventHandler(this.butFechar_Click);
            // 
            // frmConfiguraIns
            // 
            this.AcceptButton = this.butGravar;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.butFechar;
            this.ClientSize = new System.Drawing.Size(326, 232);
            this.Controls.Add(this.lblServer);
            this.Controls.Add(this.txtServer);
            this.Controls.Add(this.lblLogin);
            this.Controls.Add(this.txtLogin);
            this.Controls.Add(this.lblPwd);
            this.Controls.Add(this.txtPwd);
            this.Controls.Add(this.lblID);
            this.Controls.Add(this.txtID);
            this.Controls.Add(this.lblCodEmpresa);
            this.Controls.Add(this.txtCodEmpresa);
            this.Controls.Add(this.lblVendedor);
            this.Controls.Add(this.txtVendedor);
            this.Controls.Add(this.butGravar);
            this.Controls.Add(this.butFechar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmConfiguraIns";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Novo registo";
            this.Load += new System.EventHandler(this.frmConfiguraIns_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        }
}
