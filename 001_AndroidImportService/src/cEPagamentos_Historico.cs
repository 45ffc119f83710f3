/*
 * Collects the filter for the transaction history in a dialog laid out row by row in code. The
 * constructor builds the controls and then fills the three combos from the owning cEPagamentos.
 * After the dialog closes, the caller reads the chosen values through the X_ properties. OK and
 * Cancel close the form through their DialogResult alone, with no check of the input.
 */
using System;
using System.Windows.Forms;

namespace AndroidImportService
{
    /// <summary>
    /// Filter dialog of the transaction history (cEPagamentos.Historico). After OK the X_ properties hold the
    /// chosen filter: dates as "yyyy-MM-dd" (the layout of DataDoc), an empty Tipo/Numero/Ano/TipoTransa/Estado
    /// meaning any, Estado an EstadoJalridor code and Provider a provider code.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class cEPagamentos_Historico : Form
    {
        private cEPagamentos m_owner = null;

        private DateTimePicker dtpDataIni;
        private DateTimePicker dtpDataFim;
        private TextBox txtTipo;
        private TextBox txtNumero;
        private TextBox txtAno;
        private eCombo cboTipoTransa;
        private eCombo cboEstado;
        private eCombo cboProvider;
        private CheckBox chkRefIncompletas;
        private Button butOK;
        private Button butCancelar;

        /// <summary>
        /// Vertical position of the next row: 12 at the start, plus 28 for each AddRow. The button
        /// positions and the client height are taken from its final value.
        /// </summary>
        private int m_top = 12;

        public cEPagamentos_Historico(cEPagamentos owner)
        {
            m_owner = owner;

            InitializeComponent();

            cboTipoTransa.Lista = ":Todas;" + m_owner.TransactionTipoList;
            cboEstado.Lista = ":Todos;" + m_owner.TransactionStatusList_JALRIDOR;
            cboProvider.Lista = m_owner.ProviderList;
            // The provider combo has no "any" entry and starts on the owner's current provider.
            cboProvider.Chave = m_owner.Provider.ToString();
        }

        /// <summary>
        /// The start date defaults to the first day of the current month: on day 17, AddDays(1 −
        /// 17) goes back 16 days. The end date defaults to today.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();

            dtpDataIni = new DateTimePicker();
            dtpDataIni.Format = DateTimePickerFormat.Short;
            dtpDataIni.Value = DateTime.Today.AddDays(1 - DateTime.Today.Day);
            AddRow("Data inicial", dtpDataIni);

            dtpDataFim = new DateTimePicker();
            dtpDataFim.Format = DateTimePickerFormat.Short;
            dtpDataFim.Value = DateTime.Today;
            AddRow("Data final", dtpDataFim);

            txtTipo = new TextBox();
            txtTipo.MaxLength = 3;
            AddRow("Tipo de documento", txtTipo);

            txtNumero = new TextBox();
            txtNumero.MaxLength = 8;
            AddRow("Número", txtNumero);

            txtAno = new TextBox();
            txtAno.MaxLength = 4;
            AddRow("Ano", txtAno);

            cboTipoTransa = new eCombo();
            AddRow("Tipo de transacção", cboTipoTransa);

            cboEstado = new eCombo();
            AddRow("Estado", cboEstado);

            cboProvider = new eCombo();
            AddRow("Fornecedor", cboProvider);

            chkRefIncompletas = new CheckBox();
            chkRefIncompletas.Text = "Referências incompletas";
            AddRow("", chkRefIncompletas);

            butOK = new Button();
            butOK.Text = "&OK";
            butOK.Location = new System.Drawing.Point(150, m_top + 8);
            butOK.Size = new System.Drawing.Size(100, 30);
            butOK.DialogResult = DialogResult.OK;

            butCancelar = new Button();
            butCancelar.Text = "&Cancelar";
            butCancelar.Location = new System.Drawing.Point(260, m_top + 8);
            butCancelar.Size = new System.Drawing.Size(100, 30);
            butCancelar.DialogResult = DialogResult.Cancel;

            this.Controls.Add(butOK);
            this.Controls.Add(butCancelar);

            this.AcceptButton = butOK;
            this.CancelButton = butCancelar;
            this.Text = "Pagamentos Electrónicos - Histórico";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ClientSize = new System.Drawing.Size(380, m_top + 50);

            this.ResumeLayout(false);
        }

        private void AddRow(string caption, Control ctl)
        {
            Label lbl = new Label();
            lbl.Text = caption;
            lbl.Location = new System.Drawing.Point(12, m_top + 3);
            lbl.Size = new System.Drawing.Size(140, 20);

            ctl.Location = new System.Drawing.Point(160, m_top);
            ctl.Size = new System.Drawing.Size(200, 22);

            this.Controls.Add(lbl);
            this.Controls.Add(ctl);

            m_top += 28;
        }

        public string X_DataIni
        {
            get { return dtpDataIni.Value.ToString("yyyy-MM-dd"); }
        }

        public string X_DataFim
        {
            get { return dtpDataFim.Value.ToString("yyyy-MM-dd"); }
        }

        public string X_Tipo
        {
            get { return txtTipo.Text.Trim(); }
        }

        public string X_Numero
        {
            get { return txtNumero.Text.Trim(); }
        }

        public string X_Ano
        {
            get { return txtAno.Text.Trim(); }
        }

        public string X_TipoTransa
        {
            get { return cboTipoTransa.Chave; }
        }

        public string X_Estado
        {
            get { return cboEstado.Chave; }
        }

        public bool X_RefIncompletas
        {
            get { return chkRefIncompletas.Checked; }
        }

        public int X_Provider
        {
            get { return MainMod.drint(cboProvider.Chave); }
        }
    }
}
