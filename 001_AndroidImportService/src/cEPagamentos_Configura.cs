/*
 * Edits the e-payment settings of one configuration key in a dialog that is laid out row by row in
 * code. The form is filled from the owning cEPagamentos and, for the SIBS webhook, from the
 * database. butGravar_Click saves it by first running an Update on ECU4_EPagamentos_Configura for
 * the owner's Chave, and running an Insert when no row matched, so the first save creates the row.
 * The owner also supplies the provider list, the SQL connection settings and the password that
 * encrypts the token. A database error shows a message box and leaves the dialog open.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace AndroidImportService
{
    /// <summary>
    /// Configuration dialog of cEPagamentos (Configura): edits the ECU4_EPagamentos_Configura row of the owner's
    /// Chave, in the owner's database, and closes with OK once it is saved. The SIBS token is stored encrypted
    /// with the owner's SSL password, the way LoadConfigura reads it back.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class cEPagamentos_Configura : Form
    {
        /// <summary>
        /// Set by the constructor and read by LoadValues and butGravar_Click. Both use it without a
        /// null check, so it must not be null.
        /// </summary>
        private cEPagamentos m_owner = null;

        private eCombo cboProvider;
        private CheckBox chkDevolucaoNaEliminacao;
        private TextBox txtEndpoint_SIBS;
        private TextBox txtToken_SIBS;
        private TextBox txtClientID_SIBS;
        private TextBox txtTerminalID_SIBS;
        private TextBox txtPaymentEntity_SIBS;
        private TextBox txtPaymentTimeoutSecs_SIBS;
        private TextBox txtWebHookEndpoint_SIBS;
        private TextBox txtEndpointREF_IFTP;
        private TextBox txtEndpointMBWAY_IFTP;
        private TextBox txtEndpointDEV_IFTP;
        private TextBox txtEndpointCON_IFTP;
        private TextBox txtMBKey_IFTP;
        private TextBox txtMBWAYKey_IFTP;
        private TextBox txtBACKOFFICEKey_IFTP;
        private TextBox txtChaveAntiFishing_IFTP;
        private TextBox txtPaymentTimeoutSecs_IFTP;
        private Button butGravar;
        private Button butCancelar;

        /// <summary>
        /// Vertical position of the next row in pixels: it starts at 12 and each AddRow adds 28.
        /// After the 18 rows of InitializeComponent it is 12 + 18 × 28 = 516, so the buttons sit at
        /// 524 and the client area is 566 high.
        /// </summary>
        private int m_top = 12;

        public cEPagamentos_Configura(cEPagamentos owner)
        {
            m_owner = owner;

            // The controls must exist before LoadValues writes into them, so these two calls
            // cannot swap places.
            InitializeComponent();

            LoadValues();
        }

        /// <summary>
        /// Rows are added top to bottom, so the call order here is the visual order. butGravar has
        /// no DialogResult of its own, so a save closes the form only when butGravar_Click sets OK.
        /// butCancelar closes it at once.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();

            cboProvider = new eCombo();
            AddRow("Fornecedor", cboProvider);
            chkDevolucaoNaEliminacao = new CheckBox();
            chkDevolucaoNaEliminacao.Text = "Devolução na eliminação";
            AddRow("", chkDevolucaoNaEliminacao);

            txtEndpoint_SIBS = AddText("SIBS - Endpoint");
            txtToken_SIBS = AddText("SIBS - Token");
            txtClientID_SIBS = AddText("SIBS - Client ID");
            txtTerminalID_SIBS = AddText("SIBS - Terminal ID");
            txtPaymentEntity_SIBS = AddText("SIBS - Entidade");
            txtPaymentTimeoutSecs_SIBS = AddText("SIBS - Timeout (seg.)");
            txtWebHookEndpoint_SIBS = AddText("SIBS - WebHook");

            txtEndpointREF_IFTP = AddText("IfThenPay - Endpoint Ref. MB");
            txtEndpointMBWAY_IFTP = AddText("IfThenPay - Endpoint MBWAY");
            txtEndpointDEV_IFTP = AddText("IfThenPay - Endpoint Devoluções");
            txtEndpointCON_IFTP = AddText("IfThenPay - Endpoint Consultas");
            txtMBKey_IFTP = AddText("IfThenPay - Chave MB");
            txtMBWAYKey_IFTP = AddText("IfThenPay - Chave MBWAY");
            txtBACKOFFICEKey_IFTP = AddText("IfThenPay - Chave Backoffice");
            txtChaveAntiFishing_IFTP = AddText("IfThenPay - Chave Anti-Phishing");
            txtPaymentTimeoutSecs_IFTP = AddText("IfThenPay - Timeout (seg.)");

            butGravar = new Button();
            butGravar.Text = "&Gravar";
            butGravar.Location = new System.Drawing.Point(330, m_top + 8);
            butGravar.Size = new System.Drawing.Size(100, 30);
            butGravar.Click += new EventHandler(this.butGravar_Click);

            butCancelar = new Button();
            butCancelar.Text = "&Cancelar";
            butCancelar.Location = new System.Drawing.Point(440, m_top + 8);
            butCancelar.Size = new System.Drawing.Size(100, 30);
            butCancelar.DialogResult = DialogResult.Cancel;

            this.Controls.Add(butGravar);
            this.Controls.Add(butCancelar);

            this.AcceptButton = butGravar;
            this.CancelButton = butCancelar;
            this.Text = "Pagamentos Electrónicos - Configuração";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ClientSize = new System.Drawing.Size(560, m_top + 50);

            this.ResumeLayout(false);
        }

        /// <summary>
        /// Puts the caption at x 12 (200 wide, 3 pixels lower to line up with the control's text)
        /// and the control at x 220 (320 wide) at the current m_top, then moves m_top down one row.
        /// An empty caption gives a blank label, as for the check box.
        /// </summary>
        private void AddRow(string caption, Control ctl)
        {
            Label lbl = new Label();
            lbl.Text = caption;
            lbl.Location = new System.Drawing.Point(12, m_top + 3);
            lbl.Size = new System.Drawing.Size(200, 20);

            ctl.Location = new System.Drawing.Point(220, m_top);
            ctl.Size = new System.Drawing.Size(320, 22);

            this.Controls.Add(lbl);
            this.Controls.Add(ctl);

            m_top += 28;
        }

        private TextBox AddText(string caption)
        {
            TextBox txt = new TextBox();
            AddRow(caption, txt);
            return txt;
        }

        /// <summary>
        /// Numbers such as TerminalID_SIBS and the two timeouts are shown with ToString. On save
        /// MainMod.drint turns them back into ints.
        /// </summary>
        private void LoadValues()
        {
            cboProvider.Lista = m_owner.ProviderList;
            cboProvider.Chave = m_owner.Provider.ToString();
            chkDevolucaoNaEliminacao.Checked = m_owner.DevolucaoNaEliminacao;

            txtEndpoint_SIBS.Text = m_owner.Endpoint_SIBS;
            txtToken_SIBS.Text = m_owner.Token_SIBS;
            txtClientID_SIBS.Text = m_owner.ClientID_SIBS;
            txtTerminalID_SIBS.Text = m_owner.TerminalID_SIBS.ToString();
            txtPaymentEntity_SIBS.Text = m_owner.PaymentEntity_SIBS;
            txtPaymentTimeoutSecs_SIBS.Text = m_owner.PaymentTimeoutSecs_SIBS.ToString();

            txtEndpointREF_IFTP.Text = m_owner.Endpoint_REF_IFTP;
            txtEndpointMBWAY_IFTP.Text = m_owner.Endpoint_MBW_IFTP;
            txtEndpointDEV_IFTP.Text = m_owner.Endpoint_DEV_IFTP;
            txtEndpointCON_IFTP.Text = m_owner.Endpoint_CON_IFTP;
            txtMBKey_IFTP.Text = m_owner.MBKey_IFTP;
            txtMBWAYKey_IFTP.Text = m_owner.MBWayKey_IFTP;
            txtBACKOFFICEKey_IFTP.Text = m_owner.MBackOfficeKey_IFTP;
            txtChaveAntiFishing_IFTP.Text = m_owner.ChaveAntiFishing_IFTP;
            txtPaymentTimeoutSecs_IFTP.Text = m_owner.PaymentTimeoutSecs_IFTP.ToString();

            // The webhook endpoint has no property on the owner: it is read from the saved row.
            SqlConnection conn = new SqlConnection();
            // The webhook is read from the same server, database and login that butGravar_Click
            // writes to.
            conn.ConnectionString = MainMod.ConnStrManual(m_owner.SQLServer, m_owner.SQLDatabase, m_owner.SQLLogin, m_owner.SQLPassword);
            try
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = "Select WebHookEndpoint_SIBS from ECU4_EPagamentos_Configura Where Chave=@Chave";
                cmd.Parameters.Add("@Chave", SqlDbType.VarChar).Value = m_owner.Chave;
                object o = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row exists for the Chave and DBNull when the
                // column is NULL. Either way the webhook box stays empty.
                if (o != null && o != DBNull.Value)
                {
                    txtWebHookEndpoint_SIBS.Text = o.ToString();
                }
            }
            catch (Exception ex)
            {
                // A failed read only shows the message; the dialog still opens with the values
                // taken from the owner.
                MessageBox.Show(ex.Message, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    // UseMaster and Close run only when Open succeeded. Dispose runs in every
                    // case, including after a failed Open.
                    MainMod.UseMaster(conn);
                    conn.Close();
                }
                conn.Dispose();
            }
        }

        private void butGravar_Click(object sender, EventArgs e)
        {
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrManual(m_owner.SQLServer, m_owner.SQLDatabase, m_owner.SQLLogin, m_owner.SQLPassword);
            try
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                // One parameter set serves both statements. CommandText is swapped for the Insert
                // below while the Parameters collection is kept, so each name here must match both
                // SQL texts.
                cmd.Parameters.Add("@Chave", SqlDbType.VarChar, 50).Value = m_owner.Chave;
                cmd.Parameters.Add("@Provider", SqlDbType.SmallInt).Value = MainMod.drint(cboProvider.Chave);
                cmd.Parameters.Add("@DevolucaoNaEliminacao", SqlDbType.SmallInt).Value = chkDevolucaoNaEliminacao.Checked ? 1 : 0;
                cmd.Parameters.Add("@Endpoint_SIBS", SqlDbType.Text).Value = txtEndpoint_SIBS.Text.Trim();
                // An empty token is stored as an empty string. Any other token is trimmed and
                // encrypted with AESEncryptor under the owner's SSLPassword before it is written.
                cmd.Parameters.Add("@Token_SIBS", SqlDbType.Text).Value = txtToken_SIBS.Text.Trim().Length > 0 ? AESEncryptor.EncryptString(txtToken_SIBS.Text.Trim(), m_owner.SSLPassword) : "";
                cmd.Parameters.Add("@ClientID_SIBS", SqlDbType.VarChar, 50).Value = txtClientID_SIBS.Text.Trim();
                // The terminal ID and both timeouts are converted from the box text with
                // MainMod.drint.
                cmd.Parameters.Add("@TerminalID_SIBS", SqlDbType.Int).Value = MainMod.drint(txtTerminalID_SIBS.Text);
                cmd.Parameters.Add("@PaymentEntity_SIBS", SqlDbType.VarChar, 10).Value = txtPaymentEntity_SIBS.Text.Trim();
                cmd.Parameters.Add("@Payment_Timeout_Secs_SIBS", SqlDbType.Int).Value = MainMod.drint(txtPaymentTimeoutSecs_SIBS.Text);
                cmd.Parameters.Add("@WebHookEndpoint_SIBS", SqlDbType.Text).Value = txtWebHookEndpoint_SIBS.Text.Trim();
                cmd.Parameters.Add("@EndpointREF_IFTP", SqlDbType.Text).Value = txtEndpointREF_IFTP.Text.Trim();
                cmd.Parameters.Add("@EndpointMBWAY_IFTP", SqlDbType.Text).Value = txtEndpointMBWAY_IFTP.Text.Trim();
                cmd.Parameters.Add("@EndpointCON_IFTP", SqlDbType.Text).Value = txtEndpointCON_IFTP.Text.Trim();
                cmd.Parameters.Add("@EndpointDEV_IFTP", SqlDbType.Text).Value = txtEndpointDEV_IFTP.Text.Trim();
                cmd.Parameters.Add("@MBKey_IFTP", SqlDbType.VarChar, 50).Value = txtMBKey_IFTP.Text.Trim();
                cmd.Parameters.Add("@MBWAYKey_IFTP", SqlDbType.VarChar, 50).Value = txtMBWAYKey_IFTP.Text.Trim();
                cmd.Parameters.Add("@BACKOFFICEKey_IFTP", SqlDbType.VarChar, 50).Value = txtBACKOFFICEKey_IFTP.Text.Trim();
                cmd.Parameters.Add("@ChaveAntiFishing_IFTP", SqlDbType.VarChar, 50).Value = txtChaveAntiFishing_IFTP.Text.Trim();
                cmd.Parameters.Add("@Payment_Timeout_Secs_IFTP", SqlDbType.Int).Value = MainMod.drint(txtPaymentTimeoutSecs_IFTP.Text);

                cmd.CommandText = "Update ECU4_EPagamentos_Configura Set Provider=@Provider, DevolucaoNaEliminacao=@DevolucaoNaEliminacao, " +
                    "Endpoint_SIBS=@Endpoint_SIBS, Token_SIBS=@Token_SIBS, ClientID_SIBS=@ClientID_SIBS, TerminalID_SIBS=@TerminalID_SIBS, " +
                    "PaymentEntity_SIBS=@PaymentEntity_SIBS, Payment_Timeout_Secs_SIBS=@Payment_Timeout_Secs_SIBS, WebHookEndpoint_SIBS=@WebHookEndpoint_SIBS, " +
                    "EndpointREF_IFTP=@EndpointREF_IFTP, EndpointMBWAY_IFTP=@EndpointMBWAY_IFTP, EndpointCON_IFTP=@EndpointCON_IFTP, EndpointDEV_IFTP=@EndpointDEV_IFTP, " +
                    "MBKey_IFTP=@MBKey_IFTP, MBWAYKey_IFTP=@MBWAYKey_IFTP, BACKOFFICEKey_IFTP=@BACKOFFICEKey_IFTP, ChaveAntiFishing_IFTP=@ChaveAntiFishing_IFTP, " +
                    "Payment_Timeout_Secs_IFTP=@Payment_Timeout_Secs_IFTP Where Chave=@Chave";

                // ExecuteNonQuery returns the number of rows changed. A non-zero count means the
                // Chave's row existed and was updated. A count of 0 means there is no row, so the
                // same values are inserted as a new one.
                if (cmd.ExecuteNonQuery() == 0)
                {
                    cmd.CommandText = "Insert Into ECU4_EPagamentos_Configura (Chave, Provider, DevolucaoNaEliminacao, Endpoint_SIBS, Token_SIBS, ClientID_SIBS, " +
                        "TerminalID_SIBS, PaymentEntity_SIBS, Payment_Timeout_Secs_SIBS, WebHookEndpoint_SIBS, EndpointREF_IFTP, EndpointMBWAY_IFTP, EndpointCON_IFTP, " +
                        "EndpointDEV_IFTP, MBKey_IFTP, MBWAYKey_IFTP, BACKOFFICEKey_IFTP, ChaveAntiFishing_IFTP, Payment_Timeout_Secs_IFTP) values (" +
                        "@Chave, @Provider, @DevolucaoNaEliminacao, @Endpoint_SIBS, @Token_SIBS, @ClientID_SIBS, " +
                        "@TerminalID_SIBS, @PaymentEntity_SIBS, @Payment_Timeout_Secs_SIBS, @WebHookEndpoint_SIBS, @EndpointREF_IFTP, @EndpointMBWAY_IFTP, @EndpointCON_IFTP, " +
                        "@EndpointDEV_IFTP, @MBKey_IFTP, @MBWAYKey_IFTP, @BACKOFFICEKey_IFTP, @ChaveAntiFishing_IFTP, @Payment_Timeout_Secs_IFTP)";
                    cmd.ExecuteNonQuery();
                }

                // Reached only when the statements succeeded; setting DialogResult on the modal
                // dialog closes it with OK. An exception skips this line, so the dialog stays open
                // with the user's input.
                this.DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    MainMod.UseMaster(conn);
                    conn.Close();
                }
                conn.Dispose();
            }
        }
    }
}
