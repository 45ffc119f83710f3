using System;
using System.Windows.Forms;

namespace AndroidImportConfig {
    /// <summary>
    /// Inserção / alteração de um registo das listas do frmConfigura: uma empresa (ID, SQL Server,
    /// Login, Pwd, Cód. Empresa, Cód. Vendedor) ou um servidor de actualizações (ID, SQL Server,
    /// Login, Pwd). O registo é gravado na própria ListView, nas colunas que butGravar_Click do
    /// frmConfigura lê.
    /// </summary>
    public partial class frmConfiguraIns : System.Windows.Forms.Form {
        private ListView m_lvw;             // Lista do frmConfigura onde o registo é gravado
        private string m_modo;              // "N" novo registo, "A" alterar o registo seleccionado
        private string m_lang;              // Idioma do formulario
        private bool m_updList;             // true: lista dos servidores de actualizações
        private ListViewItem m_item = null; // Registo em alteração (modo "A")

        public frmConfiguraIns(ListView lvw, string modo, string lang, bool updList)
            {
            InitializeComponent();

            m_lvw = lvw;
            m_modo = modo;
            m_lang = lang;
            m_updList = updList;

            //
            // Só as empresas têm ID, Cód. Empresa e Cód. Vendedor
            if (m_updList)
                {
                lblID.Visible = txtID.Visible = false;
                lblCodEmpresa.Visible = txtCodEmpresa.Visible = false;
                lblVendedor.Visible = txtVendedor.Visible = false;
                butGravar.Top = butFechar.Top = txtID.Top;
                this.ClientSize = new System.Drawing.Size(this.ClientSize.Width, butGravar.Bottom + 10);
                }

            //
            // Alterar: transferir o registo seleccionado para o formulário
            if (m_modo == "A" && m_lvw.SelectedItems.Count > 0)
                {
                m_item = m_lvw.SelectedItems[0];
                txtServer.Text = m_item.SubItems[1].Text;
                txtLogin.Text = m_item.SubItems[2].Text;
                // A password fica na lista cifrada como MainMod.DecryptData a lê
                txtPwd.Text = AndroidImportService.MainMod.DecryptData(m_item.SubItems[3].Text, AndroidImportService.MainMod.P.ToString());
                if (!m_updList)
                    {
                    txtID.Text = m_item.Text;
                    txtCodEmpresa.Text = m_item.SubItems[4].Text;
                    txtVendedor.Text = m_item.SubItems[5].Text;
                    }
                }

            SetInterfaceLanguage();
            }

        private void SetInterfaceLanguage()
            {
            if (m_lang.Equals("EN"))
                {
                this.Text = m_modo == "A" ? "Edit record" : "New record";
                lblServer.Text = "SQL Server :";
                lblLogin.Text = "Login :";
                lblPwd.Text = "Password :";
                lblID.Text = "ID :";
                lblCodEmpresa.Text = "Database Code :";
                lblVendedor.Text = "Seller Code :";
                butGravar.Text = "&Save";
                butFechar.Text = "C&lose";
                }
            else
                {
                this.Text = m_modo == "A" ? "Alterar registo" : "Novo registo";
                lblServer.Text = "SQL Server :";
                lblLogin.Text = "Login :";
                lblPwd.Text = "Palavra-passe :";
                lblID.Text = "ID :";
                lblCodEmpresa.Text = "Cód. Empresa :";
                lblVendedor.Text = "Cód. Vendedor :";
                butGravar.Text = "&Gravar";
                butFechar.Text = "&Fechar";
                }
            }

        private string Texto(string pt, string en)
            {
            return m_lang.Equals("EN") ? en : pt;
            }

        /// <summary>
        /// Alterar sem registo seleccionado: nada a alterar
        /// </summary>
        private void frmConfiguraIns_Load(object sender, System.EventArgs e)
            {
            if (m_modo == "A" && m_item == null)
                {
                this.DialogResult = DialogResult.Cancel;
                this.Close();
                }
            }

        /// <summary>
        /// Gravar o registo na lista
        /// </summary>
        private void butGravar_Click(object sender, System.EventArgs e)
            {
            string
                id = txtID.Text.Trim(),
                server = txtServer.Text.Trim();

            if (server == "")
                {
                MessageBox.Show(Texto("O servidor SQL não pode ser vazio!", "The SQL server cannot be empty!"), Texto("Atenção:", "Warning:"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtServer.Focus();
                return;
                }

            if (!m_updList && id == "")
                {
                MessageBox.Show(Texto("O ID não pode ser vazio!", "The ID cannot be empty!"), Texto("Atenção:", "Warning:"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtID.Focus();
                return;
                }

            //
            // A chave do registo (o ID da empresa, ou o nome do servidor em minúsculas na lista de
            // actualizações) é a chave do dicionário que butGravar_Click do frmConfigura preenche:
            // não se pode repetir
            string key = m_updList ? server.ToLower() : id;
            foreach (ListViewItem auxItem in m_lvw.Items)
                {
                if (auxItem != m_item && (m_updList ? auxItem.SubItems[1].Text.Trim().ToLower() : auxItem.Text) == key)
                    {
                    MessageBox.Show(Texto("Já existe um registo com esta chave!", "A record with this key already exists!"), Texto("Atenção:", "Warning:"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    (m_updList ? txtServer : txtID).Focus();
                    return;
                    }
                }

            ListViewItem item = m_item;
            if (item == null)
                {
                item = new ListViewItem();
                m_lvw.Items.Add(item);
                for (int i = 1; i < m_lvw.Columns.Count; i++)
                    item.SubItems.Add(new ListViewItem.ListViewSubItem(item, ""));
                }

            item.Text = key;
            item.SubItems[1].Text = server;
            item.SubItems[2].Text = txtLogin.Text.Trim();
            item.SubItems[3].Text = AndroidImportService.MainMod.EncryptData(txtPwd.Text, AndroidImportService.MainMod.P.ToString());
            if (!m_updList)
                {
                item.SubItems[4].Text = txtCodEmpresa.Text.Trim();
                item.SubItems[5].Text = txtVendedor.Text.Trim();
                }
            item.Selected = true;

            this.DialogResult = DialogResult.OK;
            this.Close();
            }

        /// <summary>
        /// Fechar sem gravar
        /// </summary>
        private void butFechar_Click(object sender, System.EventArgs e)
            {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
            }
        }
    }
