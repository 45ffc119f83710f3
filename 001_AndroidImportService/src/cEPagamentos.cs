/*
 * Runs electronic payments for documents through the SIBS gateway (Provider 1) or IfThenPay
 * (Provider 2): Multibanco references, MB WAY purchases, refunds and SIBS cancellations, each
 * recorded as rows in SQL Server. Init must come first: it stores the connection values, updates
 * the tables through ActDB0 and loads the settings for Chave. Without a configuration row,
 * m_provider stays 0 and the dispatchers return 0 or "". Public methods choose a modal form or a
 * headless _WebS path by m_provider, and the _WebS paths report errors through WebS_Exceptions.
 * Results go to SaveLog_Transactions, and status checks feed UpdateLastStatus, which keeps
 * LastStatus and EstadoJalridor in step.
 */
using System;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using System.Net;

namespace AndroidImportService
{
    /// <summary>
    /// The class is exposed to COM with no generated class interface, so COM clients reach it only
    /// through IePagamentos, and IePagamentos_Events is declared as its outgoing event interface.
    /// The fixed Guid is the class identity that COM registration records, so changing it breaks
    /// clients registered against the current one.
    /// </summary>
    [ComSourceInterfaces(typeof(IePagamentos_Events))]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("218D51BF-8825-4862-9487-60BE46DD5EAE")]
    public class cEPagamentos : IePagamentos
    {
        /// <summary>
        /// Cancellation request read by the SIBS MB WAY methods and set by the caller through
        /// Cancela_Pagamento_MBWAY_Webs. The SIBS methods only read it. Apart from the
        /// paid-after-cancel branch of Pagamento_MBWAY_WebS_IFTP, nothing in this class sets it
        /// back to false, so once it is raised each later SIBS MB WAY call returns 0 until the
        /// caller clears it.
        /// </summary>
        private bool m_cancela_pagamento_MBWAY_Webs = false;
        /// <summary>
        /// Static, so one list is shared by every instance in the process rather than kept per
        /// object. ListaCancelamentos_MBWAY_Add is the helper that keeps at most one entry per did
        /// when it is used to add.
        /// </summary>
        public static List<Cancelar_MBWAY> ListaCancelamentos_MBWAY = new List<Cancelar_MBWAY>();

        /// <summary>
        /// Pairs a did with the local time it was queued. The time is taken once in the constructor
        /// and is not refreshed when the same did is queued again.
        /// </summary>
        public class Cancelar_MBWAY
        {
            public string did;
            public DateTime data;

            public Cancelar_MBWAY(string did)
            {
                this.did = did;
                this.data = DateTime.Now;
            }
        }

        /// <summary>
        /// Scans the list linearly and returns with no change when the did is already present, so
        /// the first entry and its timestamp win. The comparison is string.Equals, which is ordinal
        /// and case-sensitive, so "A1" and "a1" make two entries. Each add costs one pass over the
        /// list.
        /// </summary>
        public static void ListaCancelamentos_MBWAY_Add(string did)
        {
            for (int i = 0; i < ListaCancelamentos_MBWAY.Count; i++)
            {
                if (ListaCancelamentos_MBWAY[i].did.Equals(did))
                {
                    return;
                }
            }
            ListaCancelamentos_MBWAY.Add(new Cancelar_MBWAY(did));
        }

        public bool Cancela_Pagamento_MBWAY_Webs
        {
            get
            {
                return m_cancela_pagamento_MBWAY_Webs;
            }
            set
            {
                m_cancela_pagamento_MBWAY_Webs = value;
            }
        }

        public int m_tempo_msg_vermelha = 4000;
        /// <summary>
        /// Selects the configuration row: LoadConfigura reads ECU4_EPagamentos_Configura where
        /// Chave equals this value, and every provider setting below comes from that row.
        /// </summary>
        private string m_chave = "";
        private string m_sqlserver = "";
        private string m_sqldatabase = "";
        private string m_sqllogin = "";
        private string m_sqlpwd = "";
        /// <summary>
        /// Passphrase handed to AESEncryptor.DecryptToString when LoadConfigura reads the stored
        /// SIBS token. It is set only by Init.
        /// </summary>
        private string m_sslpwd = "";
        /// <summary>
        /// 1 selects the SIBS gateway and 2 IfThenPay, as in ProviderList. The dispatchers treat
        /// any other value, including the initial 0, as no provider. It is also written to every
        /// transaction and debug row and filters the status queries and UpdateLastStatus, so
        /// switching provider hides the other provider's rows from those queries.
        /// </summary>
        private int m_provider = 0;
        /// <summary>
        /// Errors collected for the caller of the _WebS methods. Most of those methods assign a new
        /// list at entry instead of clearing this one, so a list obtained through WebS_Exceptions
        /// before a call keeps the older errors and does not see the new ones.
        /// </summary>
        private List<Exception> m_WebS_Exceptions = new List<Exception>();
        /// <summary>
        /// Used for the timestamps built for SIBS and for Referencia_MB_Validade. The K specifier
        /// writes "Z" for a UTC DateTime, the local offset for a Local one and nothing for an
        /// Unspecified one, so the text depends on the Kind that MainMod.drDateTime returns.
        /// </summary>
        private string m_dtformat = "yyyy-MM-ddTHH:mm:ss.fffK";

        // geral
        public static bool TESTES_DEBUG = false;
        /// <summary>
        /// Loaded from the DevolucaoNaEliminacao column, where only 1 gives true. While it is
        /// false, Devolucao returns 1 without any refund. Devolucao_WebS does not consult it.
        /// </summary>
        private bool m_DevolucaoNaEliminacao = false;

        // sibs
        private int m_payment_timeout_secs_SIBS = 301;
        /// <summary>
        /// These SIBS defaults, like the timeout just above, stand only until LoadConfigura finds a
        /// configuration row. A found row overwrites each of them with what the row holds, and it
        /// overwrites the token as well when the stored token is empty or decrypts. The timeout is
        /// the number of seconds the SIBS MB WAY wait polls before its final direct check.
        /// </summary>
        private string m_payment_entity_SIBS = "46337";
        private int m_TerminalID_SIBS = 58016;
        private string m_ClientID_SIBS = "<SIBS_CLIENT_ID>";
        private string m_Bearer_Token_SIBS = "<SIBS_BEARER_TOKEN>";
        private string m_endpoint_SIBS = "https://spg.qly.site1.sibs.pt";
        /// <summary>
        /// Base address of the local webhook service that Get_Payment_Status_LocalWebHook_TID_SIBS
        /// polls. It is read only from this field, since no property exposes it.
        /// </summary>
        private string m_webhookendpoint_SIBS = "https://203.0.113.10:8900/SIBSGateway_WebHookService/";

        // ifthenpay
        private int m_payment_timeout_secs_IFTP = 301;
        /// <summary>
        /// Like the SIBS block, these IfThenPay defaults and the timeout just above are replaced by
        /// LoadConfigura when a configuration row exists. The timeout is the number of seconds
        /// Pagamento_MBWAY_WebS_IFTP polls before its last check.
        /// </summary>
        private string m_endpoint_ref_IFTP = "https://ifthenpay.com/api/multibanco/reference/sandbox";
        private string m_endpoint_mbw_IFTP = "https://mbway.ifthenpay.com/ifthenpaymbw.asmx";
        private string m_endpoint_dev_IFTP = "http://ifthenpay.com/api/endpoint/payments/refund";
        private string m_endpoint_con_IFTP = "https://ifthenpay.com/ifmbws/ifmbws.asmx";
        private string m_mbkey_IFTP = "<IFTP_MB_KEY>";
        private string m_mbwaykey_IFTP = "<IFTP_MBWAY_KEY>";
        private string m_backofficekey_IFTP = "<IFTP_BACKOFFICE_KEY>";
        private string m_chaveantifishing_IFTP = "";
        /// <summary>
        /// When true, the database helpers only write errors to the event log instead of also
        /// showing a MessageBox. Only the paths that test it are affected. Configura, the
        /// form-based methods and the missing-document message in Devolucao_WebS_SIBS still show
        /// UI.
        /// </summary>
        private bool m_NOForms = false;

        /// <summary>
        /// Set only by UpdateLastStatus. That method clears it at its start and fills it with the
        /// exception message when the update fails, so it describes the most recent status update
        /// only.
        /// </summary>
        private string m_lastError = "";
        private string m_lasttransactionID = "";

        /// <summary>
        /// Public parameterless constructor, which COM activation needs. All setup happens later in
        /// Init.
        /// </summary>
        public cEPagamentos()
        {
        }

        /// <summary>
        /// These read-only properties expose the fields. Connection values change only through Init
        /// and ActDB, and provider settings change only through LoadConfigura.
        /// </summary>
        public string Chave
        {
            get
            {
                return m_chave;
            }
        }

        public string SQLServer
        {
            get
            {
                return m_sqlserver;
            }
        }

        public string SQLDatabase
        {
            get
            {
                return m_sqldatabase;
            }
        }

        public string SQLLogin
        {
            get
            {
                return m_sqllogin;
            }
        }

        public string SQLPassword
        {
            get
            {
                return m_sqlpwd;
            }
        }

        public string SSLPassword
        {
            get
            {
                return m_sslpwd;
            }
        }

        public int Provider
        {
            get
            {
                return m_provider;
            }
        }

        public bool DevolucaoNaEliminacao
        {
            get
            {
                return m_DevolucaoNaEliminacao;
            }
        }

        public int TerminalID_SIBS
        {
            get
            {
                return m_TerminalID_SIBS;
            }
        }

        public string ClientID_SIBS
        {
            get
            {
                return m_ClientID_SIBS;
            }
        }

        public string Token_SIBS
        {
            get
            {
                return m_Bearer_Token_SIBS;
            }
        }

        public string Endpoint_SIBS
        {
            get
            {
                return m_endpoint_SIBS;
            }
        }

        public string PaymentEntity_SIBS
        {
            get
            {
                return m_payment_entity_SIBS;
            }
        }

        public int PaymentTimeoutSecs_SIBS
        {
            get
            {
                return m_payment_timeout_secs_SIBS;
            }
        }

        public int PaymentTimeoutSecs_IFTP
        {
            get
            {
                return m_payment_timeout_secs_IFTP;
            }
        }

        public string Endpoint_REF_IFTP
        {
            get
            {
                return m_endpoint_ref_IFTP;
            }
        }

        public string Endpoint_MBW_IFTP
        {
            get
            {
                return m_endpoint_mbw_IFTP;
            }
        }

        public string Endpoint_DEV_IFTP
        {
            get
            {
                return m_endpoint_dev_IFTP;
            }
        }

        public string Endpoint_CON_IFTP
        {
            get
            {
                return m_endpoint_con_IFTP;
            }
        }

        public string MBKey_IFTP
        {
            get
            {
                return m_mbkey_IFTP;
            }
        }

        public string MBWayKey_IFTP
        {
            get
            {
                return m_mbwaykey_IFTP;
            }
        }

        public string MBackOfficeKey_IFTP
        {
            get
            {
                return m_backofficekey_IFTP;
            }
        }

        public string ChaveAntiFishing_IFTP
        {
            get
            {
                return m_chaveantifishing_IFTP;
            }
        }

        /// <summary>
        /// The lists in this class use the "code:label;" format. LISTA_IFTP_Resultado_GetPayments
        /// is looked up the same way through MainMod.eselChave in the IfThenPay MB WAY wait.
        /// </summary>
        public string ProviderList
        {
            get
            {
                return "1:SIBS Gateway;" +
                        "2:IfThenPay;";
            }
        }

        /// <summary>
        /// MBREF and MBWAY are the TransactionTipo values that the reference and payment methods
        /// write. They are also the values the status and refund methods compare against to choose
        /// a path.
        /// </summary>
        public string TransactionTipoList
        {
            get
            {
                return "MBREF:Referência MB;" +
                        "MBWAY:MBWAY;";
            }
        }

        /// <summary>
        /// These keys are the raw LastStatus values written to the transactions table. SIBS returns
        /// the mixed-case ones, and the upper-case ones are set locally.
        /// Converte_LastStatus2JALRIDOR maps them, ignoring case.
        /// </summary>
        public string TransactionStatusList
        {
            get
            {
                return "Pending:Pendente;" +
                        "Success:Pago;" +
                        "UNPAID:Por Pagar;" +
                        "PAGO:Pago;" +
                        "DEVOLVIDO:Devolvido;" +
                        "Declined:Rejeitado;";
            }
        }

        /// <summary>
        /// Labels for the CodigoErro that IfThenPay's getPayments returns. "0" counts as paid in
        /// Transacao_Paga and in the MB WAY wait, and "1" keeps that wait polling. Any other code
        /// ends the wait with its label, for example "3" gives "Chave inválida".
        /// </summary>
        public static string LISTA_IFTP_Resultado_GetPayments = "0:Sucesso;" +
                                                                 "1:Não existem pagamentos;" +
                                                                 "2:Erro nas Datas/Horas;" +
                                                                 "3:Chave inválida;" +
                                                                 "9:Erro desconhecido;";

        /// <summary>
        /// Single-character state stored in EstadoJalridor. "5" is never produced by
        /// Converte_LastStatus2JALRIDOR. It is written only by cancellations, through the
        /// isCancelamento path of SaveLog_Transactions.
        /// </summary>
        public string TransactionStatusList_JALRIDOR
        {
            get
            {
                return "1:Pago;" +
                        "2:Por Pagar;" +
                        "3:Devolvido;" +
                        "4:Rejeitado;" +
                        "5:Confirmado;";
            }
        }

        /// <summary>
        /// OperacaoTipo codes written by the SaveLog_Transactions callers: "0" for references and
        /// payments, "1" for refunds and "2" for SIBS cancellations. IsDoc_Devolucao looks for "1"
        /// and VerificaCancelamentoJaEfetuado looks for "2".
        /// </summary>
        public string OperacaoList
        {
            get
            {
                return "0:Venda;" +
                        "1:Devolução;" +
                        "2:Cancelamento;";
            }
        }

        /// <summary>
        /// Returns the current list object. Most _WebS methods and Cancel_Payment_WebS_SIBS assign
        /// a new list, so callers should read this property after the call whose errors they want.
        /// </summary>
        public List<Exception> WebS_Exceptions
        {
            get
            {
                return m_WebS_Exceptions;
            }
        }

        public string Last_TransactionID
        {
            get
            {
                return m_lasttransactionID;
            }
        }

        public string Last_Error
        {
            get
            {
                return m_lastError;
            }
        }

        /// <summary>
        /// Maps a gateway status, case-insensitively, to the EstadoJalridor code. Pending and UNPAID
        /// map to "2". Success and PAGO map to "1". DEVOLVIDO maps to "3" and Declined to "4". Any
        /// other value, including an empty one, maps to "". A null status throws on ToLower.
        /// </summary>
        private string Converte_LastStatus2JALRIDOR(string status)
        {
            string retorno = "";
            status = status.ToLower();
            if (status.Equals("pending"))
            {
                retorno = "2";
            }
            else if (status.Equals("success"))
            {
                retorno = "1";
            }
            else if (status.Equals("unpaid"))
            {
                retorno = "2";
            }
            else if (status.Equals("pago"))
            {
                retorno = "1";
            }
            else if (status.Equals("devolvido"))
            {
                retorno = "3";
            }
            else if (status.Equals("declined"))
            {
                retorno = "4";
            }
            return retorno;
        }

        /// <summary>
        /// The Lista_ methods return the same text as the matching list properties.
        /// </summary>
        public string Lista_TransactionTipo()
        {
            return TransactionTipoList;
        }

        public string Lista_TransactionStatus()
        {
            return TransactionStatusList;
        }

        public string Lista_TransactionStatus_JALRIDOR()
        {
            return TransactionStatusList_JALRIDOR;
        }

        public string Lista_Provider()
        {
            return ProviderList;
        }

        /// <summary>
        /// Updates only the four connection values and the schema. Chave, the SSL password and the
        /// loaded provider settings stay as they were, because LoadConfigura is not rerun here.
        /// </summary>
        public void ActDB(string SQLServer,
                            string SQLDatabase,
                            string SQLLogin,
                            string SQLPwd)
        {
            m_sqlserver = SQLServer;
            m_sqldatabase = SQLDatabase;
            m_sqllogin = SQLLogin;
            m_sqlpwd = SQLPwd;
            ActDB0();
        }

        /// <summary>
        /// Creates or extends the three tables idempotently, then backfills EstadoJalridor on every
        /// row where it is NULL. This must run before any UpdateLastStatus, because that query only
        /// matches rows whose EstadoJalridor is not NULL. If the connection cannot open, it logs the
        /// error and returns silently, leaving the schema untouched.
        /// </summary>
        private void ActDB0()
        {
            bool Del = true;
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrManual(m_sqlserver, m_sqldatabase, m_sqllogin, m_sqlpwd);
            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                MainMod.WriteEventLog(ex, "JalridorComUtils4_EPagamentos", "ActDB", "conn.Open", System.Diagnostics.EventLogEntryType.Error);
                return;
            }

            // LoadConfigura reads these columns by name after a Select *. A column renamed or
            // removed here makes that read throw, so both places must change together.
            MainMod.CreateTable(conn, "ECU4_EPagamentos_Configura", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Configura", "Chave", "varchar(50) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Configura", "Provider", "smallint null ", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Configura", "DevolucaoNaEliminacao", "smallint null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Configura", "Endpoint_SIBS", "text null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Configura", "Token_SIBS", "text null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Configura", "ClientID_SIBS", "varchar(50) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Configura", "TerminalID_SIBS", "int null ", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Configura", "PaymentEntity_SIBS", "varchar(10) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Configura", "Payment_Timeout_Secs_SIBS", "int null ", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Configura", "WebHookEndpoint_SIBS", "text null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Configura", "EndpointREF_IFTP", "text null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Configura", "EndpointMBWAY_IFTP", "text null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Configura", "EndpointCON_IFTP", "text null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Configura", "EndpointDEV_IFTP", "text null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Configura", "MBKey_IFTP", "varchar(50) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Configura", "MBWAYKey_IFTP", "varchar(50) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Configura", "BACKOFFICEKey_IFTP", "varchar(50) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Configura", "ChaveAntiFishing_IFTP", "varchar(50) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Configura", "Payment_Timeout_Secs_IFTP", "int null ", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Configura", "Lista_PagaComo", "text null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Configura", "Lista_TipoMov", "text null", true);
            MainMod.CreateIndex(conn, "ECU4_EPagamentos_Configura_IDX1", "ECU4_EPagamentos_Configura", "Chave", false);



            // The varchar sizes here match the SqlParameter sizes in the queries below, for
            // example varchar(3) for Tipo and varchar(8) for Numero. SqlParameter sends at most
            // its declared Size of a string, so changing one side without the other cuts values
            // short.
            MainMod.CreateTable(conn, "ECU4_EPagamentos_Transactions", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "Provider", "smallint null ", true);
            // Holds an OperacaoList code: "0" for a sale, "1" for a refund and "2" for a
            // cancellation.
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "OperacaoTipo", "varchar(1) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "TransactionTipo", "varchar(10) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "TransactionDate", "datetime null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "TransactionID", "varchar(50) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "Tipo", "varchar(3) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "Numero", "varchar(8) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "Ano", "varchar(4) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "Valor", "money null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "Entidade_MB", "varchar(10) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "Referencia_MB", "varchar(20) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "Referencia_MB_Validade", "varchar(30) null", true);
            // Raw provider status text such as Pending, Success, UNPAID or PAGO. EstadoJalridor is
            // derived from it.
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "LastStatus", "varchar(20) null", true);
            // The timestamp string sent with the original request. SIBS refunds and cancellations
            // send it back unchanged as originalTransaction.datetime, so it must stay exactly as
            // it was sent.
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "STransactionTimeStamp", "varchar(30) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "Devolucao", "smallint null", true);
            // For refund and cancellation rows, the TransactionID of the original payment or
            // reference.
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "TransactionID_Rel", "varchar(50) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "Integrado", "varchar(1) null", true);
            // Set to "1" by SaveLog_UpdateTransaction_Devolucao_IFTP on IfThenPay rows that were
            // refunded.
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "Devolvido", "varchar(1) null", true);
            // Local reference sent or generated with the request: the order id for MB references,
            // and the GUID or server-clock string for MB WAY and refunds.
            // Get_Payment_Status_TID_IFTP sends it as referencia for MB WAY status checks.
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "RefLoc", "varchar(30) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "DataDoc", "varchar(10) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "DataValidade", "varchar(10) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions", "EstadoJalridor", "varchar(1) null", true);
            MainMod.CreateIndex(conn, "ECU4_EPagamentos_Transactions_IDX1", "ECU4_EPagamentos_Transactions", "TransactionDate", false);
            // Most lookups here filter on Tipo, Numero and Ano, and UpdateLastStatus filters on
            // Provider and TransactionID. These two indexes cover those filters.
            MainMod.CreateIndex(conn, "ECU4_EPagamentos_Transactions_IDX2", "ECU4_EPagamentos_Transactions", "Tipo,Numero,Ano", false);
            MainMod.CreateIndex(conn, "ECU4_EPagamentos_Transactions_IDX3", "ECU4_EPagamentos_Transactions", "Provider, TransactionID", false);


            // Backfill for rows created before EstadoJalridor existed, or written with a NULL
            // state. Each row gets the code derived from its LastStatus.
            SqlCommand cmdt = new SqlCommand();
            // The same command first runs the select and is then reused for the updates.
            cmdt.Connection = conn;
            cmdt.CommandText = "Select NumRegisto, LastStatus from  ECU4_EPagamentos_Transactions Where EstadoJalridor is null";
            SqlDataAdapter sda = new SqlDataAdapter(cmdt);
            DataTable dataTable = new DataTable();
            // Fill reads every row and closes its reader before any update runs. Updating while a
            // reader stayed open on this connection would fail, because a connection allows only
            // one open reader unless MARS is enabled.
            sda.Fill(dataTable);


            // The parameters are added after the select, and then CommandText is switched to the
            // update. Each loop iteration therefore only sets the two values and executes the
            // statement.
            cmdt.Parameters.Add("@numregisto", SqlDbType.Int);
            cmdt.Parameters.Add("@estadoelsif", SqlDbType.VarChar, 1);
            cmdt.CommandText = "Update ECU4_EPagamentos_Transactions set EstadoJalridor=@estadoelsif WHERE Numregisto=@numregisto";
            int numregisto;
            string laststatus;
            foreach (DataRow row in dataTable.Rows)
            {
                numregisto = MainMod.drint(row["NumRegisto"]);
                laststatus = row["LastStatus"].ToString();
                cmdt.Parameters["@numRegisto"].Value = numregisto;
                // A row whose LastStatus is NULL reads as "" through DBNull.ToString, and any
                // status outside the mapping also gives "". Such rows get "" rather than NULL, so
                // they are not selected again on the next run.
                cmdt.Parameters["@estadoelsif"].Value = Converte_LastStatus2JALRIDOR(laststatus);
                cmdt.ExecuteNonQuery();
            }


            dataTable.Dispose();
            sda.Dispose();
            cmdt.Dispose();


            // Debug table for raw request and response bodies written by
            // SaveLog_Transactions_Debug. Its TransactionTipo is "E" for a body sent and "R" for a
            // body received.
            MainMod.CreateTable(conn, "ECU4_EPagamentos_Transactions_Debug", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions_Debug", "Provider", "smallint null ", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions_Debug", "TransactionDate", "datetime null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions_Debug", "TransactionID", "varchar(50) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions_Debug", "TransactionTipo", "varchar(1) null", true);
            MainMod.AddField(conn, "ECU4_EPagamentos_Transactions_Debug", "TransactionData", "text null", true);
            MainMod.CreateIndex(conn, "ECU4_EPagamentos_Transactions_Debug_IDX1", "ECU4_EPagamentos_Transactions_Debug", "Provider,TransactionID", false);
            // Before closing, the connection goes through MainMod.UseMaster, as in the other
            // methods of this class.
            if (conn.State == ConnectionState.Open)
            {
                MainMod.UseMaster(conn);
                conn.Close();
            }
            conn.Dispose();
        }

        /// <summary>
        /// Opens the configuration form modally with this instance and returns true only when it
        /// closes with OK. Any exception from creating or showing the form is shown in a message
        /// box and gives false.
        /// </summary>
        public bool Configura()
        {
            bool ret = false;
            try
            {
                cEPagamentos_Configura frm = new cEPagamentos_Configura(this);
                DialogResult dr = frm.ShowDialog();
                if (dr == DialogResult.OK)
                {
                    ret = true;
                }
                frm.Close();
                frm.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            return ret;
        }

        /// <summary>
        /// Order matters. The fields are set first because ActDB0 builds its connection from them,
        /// and ActDB0 runs before LoadConfigura so that the columns LoadConfigura reads by name
        /// exist. ActDB0 swallows a failed open, but if LoadConfigura's open then fails too it
        /// rethrows, so Init throws on an unreachable server.
        /// </summary>
        public void Init(string Chave, string SQLServer, string SQLDatabase, string SQLLogin, string SQLPwd, string SSLPwd, bool NOForms)
        {
            m_NOForms = NOForms;
            m_chave = Chave;
            m_sqlserver = SQLServer;
            m_sqldatabase = SQLDatabase;
            m_sqllogin = SQLLogin;
            m_sqlpwd = SQLPwd;
            m_sslpwd = SSLPwd;
            ActDB0();
            LoadConfigura();
        }

        /// <summary>
        /// Returns the database server's clock as one string of digits. The IfThenPay methods use
        /// it as a request id, and the debug paths use it for DEBUG_ ids. It returns "" when the
        /// server cannot be reached. SQL Server datetime resolves to about 1/300 of a second, so
        /// two calls within the same tick give the same string.
        /// </summary>
        public string GetSQLServerDatetime()
        {
            string retorno = "";
            SqlConnection conn = new SqlConnection();
            SqlCommand cmd;
            SqlDataReader dr = null;
            cmd = new SqlCommand();
            conn.ConnectionString = MainMod.ConnStrManual(m_sqlserver, m_sqldatabase, m_sqllogin, m_sqlpwd);
            try
            {
                conn.Open();
                cmd.CommandText = "Select getdate()";
                cmd.Connection = conn;
                DateTime dt = MainMod.drDateTime(cmd.ExecuteScalar());
                // The parts run year, month, day, hour, minute, second and millisecond with no
                // separators. Each part is passed through MainMod.Zerar with width 2, or width 3
                // for milliseconds.
                retorno = $"{dt.Year}{MainMod.Zerar(dt.Month.ToString(),2,"0")}{MainMod.Zerar(dt.Day.ToString(), 2, "0")}{MainMod.Zerar(dt.Hour.ToString(), 2, "0")}{MainMod.Zerar(dt.Minute.ToString(), 2, "0")}{MainMod.Zerar(dt.Second.ToString(), 2, "0")}{MainMod.Zerar(dt.Millisecond.ToString(), 3, "0")}";
            }
            catch (Exception ex)
            {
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
            return retorno;
        }

        /// <summary>
        /// Returns the same server clock as a DateTime. On any failure it returns the local
        /// DateTime.Now taken at entry, so callers still get a value while the database is down.
        /// </summary>
        public DateTime GetSQLServerDatetimeWS()
        {
            DateTime retorno = DateTime.Now;
            SqlConnection conn = new SqlConnection();
            SqlCommand cmd;
            SqlDataReader dr = null;
            cmd = new SqlCommand();
            conn.ConnectionString = MainMod.ConnStrManual(m_sqlserver, m_sqldatabase, m_sqllogin, m_sqlpwd);
            try
            {
                conn.Open();
                // Style 121 formats the time as yyyy-mm-dd hh:mi:ss.mmm, which MainMod.drDateTime
                // turns back into a DateTime.
                cmd.CommandText = "Select convert(varchar(30),getdate(), 121)";
                cmd.Connection = conn;
                retorno = MainMod.drDateTime(cmd.ExecuteScalar());

            }
            catch (Exception ex)
            {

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
            return retorno;
        }

        /// <summary>
        /// Loads the row for m_chave into the fields. With no row, the defaults stay and the method
        /// still returns true. Database errors are rethrown, so Init fails with them.
        /// </summary>
        private bool LoadConfigura()
        {
            bool retorno = false;
            SqlConnection conn = new SqlConnection();
            SqlCommand cmd;
            SqlDataReader dr = null;
            cmd = new SqlCommand();
            conn.ConnectionString = MainMod.ConnStrManual(m_sqlserver, m_sqldatabase, m_sqllogin, m_sqlpwd);
            try
            {
                conn.Open();
                cmd.Connection = conn;
                cmd.CommandText = "Select * from ECU4_EPagamentos_Configura Where Chave=@Chave";
                cmd.Parameters.Add("@Chave", SqlDbType.VarChar).Value = m_chave;
                dr = cmd.ExecuteReader();

                if (dr.Read())
                {
                    // m_provider is set from this row. A value other than 1 or 2 leaves every
                    // dispatcher on its no-provider branch.
                    m_provider = MainMod.drint(dr["Provider"]);
                    m_endpoint_SIBS = dr["Endpoint_SIBS"].ToString();
                    m_webhookendpoint_SIBS = dr["WebHookEndpoint_SIBS"].ToString();
                    m_payment_entity_SIBS = dr["PaymentEntity_SIBS"].ToString();
                    m_ClientID_SIBS = dr["ClientID_SIBS"].ToString();
                    m_TerminalID_SIBS = MainMod.drint(dr["TerminalID_SIBS"]);
                    m_payment_timeout_secs_SIBS = MainMod.drint(dr["Payment_Timeout_Secs_SIBS"]);
                    try
                    {
                        // An empty column clears the token. A decryption failure is swallowed and
                        // leaves the token as it was, which on the first load is the field's
                        // default.
                        if (dr["Token_SIBS"].ToString().Length > 0)
                        {
                            m_Bearer_Token_SIBS = AESEncryptor.DecryptToString(dr["Token_SIBS"].ToString(), m_sslpwd);
                        }
                        else
                        {
                            m_Bearer_Token_SIBS = "";
                        }
                    }
                    catch
                    {

                    }

                    m_payment_timeout_secs_IFTP = MainMod.drint(dr["Payment_Timeout_Secs_IFTP"]);
                    m_endpoint_ref_IFTP = dr["EndpointREF_IFTP"].ToString();
                    m_endpoint_mbw_IFTP = dr["EndpointMBWAY_IFTP"].ToString();
                    m_endpoint_con_IFTP = dr["EndpointCON_IFTP"].ToString();
                    m_endpoint_dev_IFTP = dr["EndpointDEV_IFTP"].ToString();
                    m_chaveantifishing_IFTP = dr["ChaveAntiFishing_IFTP"].ToString();
                    m_mbkey_IFTP = dr["MBKey_IFTP"].ToString();
                    m_mbwaykey_IFTP = dr["MBWAYKey_IFTP"].ToString();
                    m_backofficekey_IFTP = dr["BACKOFFICEKey_IFTP"].ToString();
                    // Only a value that MainMod.drint turns into 1 enables refunds on deletion.
                    // Anything else gives false.
                    m_DevolucaoNaEliminacao = MainMod.drint(dr["DevolucaoNaEliminacao"]) == 1 ? true : false;
                }
                dr.Close();
                dr.Dispose();

                retorno = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (dr != null)
                {
                    if (!dr.IsClosed)
                    {
                        dr.Close();
                        dr.Dispose();
                    }
                }
                if (conn.State == ConnectionState.Open)
                {
                    MainMod.UseMaster(conn);
                    conn.Close();
                }
                conn.Dispose();
            }
            return retorno;
        }

        /// <summary>
        /// Returns 1 and a DEBUG_ id built from the server clock when the amount is exactly 0.4,
        /// and returns 0 otherwise. The MB WAY and refund methods make the same test inline under
        /// TESTES_DEBUG.
        /// </summary>
        private int Teste_Interno_Debug(double valor, ref string id)
        {
            if (valor == 0.4)
            {
                id = $"DEBUG_{GetSQLServerDatetime()}";
                return 1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Form-based MB reference. A zero or negative amount returns 0 with no dialog. The chosen
        /// provider's form does the work. Its Retorno is returned only when the dialog closes with
        /// OK, but refReferencia and refTransID are copied from the form in either case.
        /// </summary>
        public int Referencia_MB(string Tipo, string Numero, string DataDoc_AMD, double Valor, string DataValidade_AMD, ref string refReferencia, ref string refTransID)
        {
            int retorno = 0;
            if (Valor <= 0) return 0;

            if (m_provider == 1)
            {
                cSIBSGateway_References frm = new cSIBSGateway_References();
                frm.ShowReference(this, Tipo, Numero, DataDoc_AMD, Valor, DataValidade_AMD);
                DialogResult dr = frm.ShowDialog();
                retorno = frm.Retorno;
                refReferencia = frm.ReferenciaMB;
                refTransID = frm.TransactionID;
                frm.Dispose();

                if (dr == DialogResult.OK) return retorno;
                else
                {
                    return 0;
                }
            }
            else if (m_provider == 2)
            {
                cIFTP_References frm = new cIFTP_References();
                frm.ShowReference(this, Tipo, Numero, DataDoc_AMD, Valor, DataValidade_AMD);
                DialogResult dr = frm.ShowDialog();
                retorno = frm.Retorno;
                refReferencia = frm.ReferenciaMB;
                refTransID = frm.TransactionID;
                frm.Dispose();

                if (dr == DialogResult.OK) return retorno;
                else
                {
                    return 0;
                }
            }
            else return retorno;
        }

        /// <summary>
        /// Headless reference request. Unlike Referencia_MB there is no amount check here, and an
        /// unknown provider returns 0 with the ref arguments untouched.
        /// </summary>
        public int Referencia_MB_WebS(string Tipo, string Numero, string DataDoc_AMD, double Valor, string DataValidade_AMD, ref string refEntidade, ref string refReferencia, ref string refTransID)
        {
            if (m_provider == 1)
            {
                return Referencia_MB_WebS_SIBS(Tipo, Numero, DataDoc_AMD, Valor, DataValidade_AMD, ref refEntidade, ref refReferencia, ref refTransID);
            }
            else if (m_provider == 2)
            {
                return Referencia_MB_WebS_IFTP(Tipo, Numero, DataDoc_AMD, Valor, DataValidade_AMD, ref refEntidade, ref refReferencia, ref refTransID);
            }
            else return 0;
        }

        /// <summary>
        /// Same as the overload above, but it discards the entity. The provider methods still fill
        /// a local entidade.
        /// </summary>
        public int Referencia_MB_WebS(string Tipo, string Numero, string DataDoc_AMD, double Valor, string DataValidade_AMD, ref string refReferencia, ref string refTransID)
        {
            string entidade = "";
            if (m_provider == 1)
            {
                return Referencia_MB_WebS_SIBS(Tipo, Numero, DataDoc_AMD, Valor, DataValidade_AMD, ref entidade, ref refReferencia, ref refTransID);
            }
            else if (m_provider == 2)
            {
                return Referencia_MB_WebS_IFTP(Tipo, Numero, DataDoc_AMD, Valor, DataValidade_AMD, ref entidade, ref refReferencia, ref refTransID);
            }
            else return 0;
        }

        /// <summary>
        /// Creates a Multibanco reference with IfThenPay in one JSON POST. On success it fills the
        /// three ref outputs, saves an UNPAID row (EstadoJalridor "2") and returns 1. On an HTTP
        /// error or an exception it returns 0 and saves an empty placeholder only when the document
        /// has no row yet. SaveLog_Transactions never deletes provider 2 placeholders, so that
        /// check is what keeps them from piling up.
        /// </summary>
        private int Referencia_MB_WebS_IFTP(string Tipo, string Numero, string DataDoc_AMD, double Valor, string DataValidade_AMD, ref string refEntidade, ref string refReferencia, ref string refTransID)
        {
            m_WebS_Exceptions = new List<Exception>();

            // DataDoc_AMD must start with a four-digit year. A shorter string throws here, outside
            // the try, so the exception reaches the caller and no row is written.
            string ano = DataDoc_AMD.Substring(0, 4);
            int retorno = 0;
            // Order id sent to the provider and stored as RefLoc. Tipo "FT", Numero "15" and a
            // document in year Y give "FT", then Y, then "/15".
            string orderid = $"{Tipo}{ano}/{Numero}";
            string id = "";


            retorno = 0;
            // The server clock gives the row date, the timestamp string idatetimesv and the base
            // for the 24-hour fallback validity.
            DateTime ServerDateTime = GetSQLServerDatetimeWS();
            DateTime DataValidade;
            DataValidade = ServerDateTime;
            string idatetimesv = ServerDateTime.ToString(m_dtformat);

            try
            {
                // Incio Verificar hora validade
                if (!(DataValidade_AMD.Trim().Length == 10))
                {
                    // Anything but exactly 10 characters after trimming, such as an empty string,
                    // gives a validity 24 hours after the server time. A 10-character yyyy-MM-dd
                    // value gives 23:59:59 on that day, with the digits read from positions 0, 5
                    // and 8.
                    DataValidade = ServerDateTime.AddHours(24);
                }
                else
                {
                    int ano_v = MainMod.drint(DataValidade_AMD.Substring(0, 4));
                    int mes_v = MainMod.drint(DataValidade_AMD.Substring(5, 2));
                    int dia_v = MainMod.drint(DataValidade_AMD.Substring(8, 2));
                    DataValidade = new DateTime(ano_v, mes_v, dia_v, 23, 59, 59);
                }

                // Fim Verificar hora validade

                IFTPTransaction_MBREF t = new IFTPTransaction_MBREF();
                t.mbKey = MBKey_IFTP;
                t.orderId = orderid;
                // Invariant culture keeps a dot as the decimal separator, so 12.5 is sent as
                // "12.5" whatever the machine's locale.
                t.amount = Valor.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // expiryDays is the whole-day difference between the two input strings, not
                // between the dates computed above. A validity three days after the document gives
                // 3, and the 24-hour fallback has no effect on it.
                TimeSpan ts = MainMod.drDateTime(DataValidade_AMD) - MainMod.drDateTime(DataDoc_AMD);
                t.expiryDays = MainMod.drint(ts.TotalDays);




                JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                var jsonview = jsSerializer.Serialize(t);

                // These ServicePointManager settings are process-wide. Assigning Tls12 replaces
                // any other enabled protocols, and turning Expect100Continue off sends the body
                // without waiting for a 100-Continue reply. They affect every later HTTP call in
                // the process, not only this one.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.Expect100Continue = false;
                try
                {
                    HttpClientHandler handler = new HttpClientHandler();
                    // A new handler and client are built for each call, with cookies off so no
                    // cookie state carries from one request to the next.
                    handler.UseCookies = false;
                    HttpClient client = new HttpClient(handler);
                    HttpRequestMessage request = new HttpRequestMessage
                    {
                        Method = HttpMethod.Post,
                        RequestUri = new Uri($"{Endpoint_REF_IFTP}"),
                        Content = new StringContent(jsonview)
                        {
                            Headers =
                            {
                                ContentType = new MediaTypeHeaderValue("application/json")
                            }
                        }
                    };
                    
                    // With TESTES_DEBUG set, an amount of exactly 0.5 throws here. The exception
                    // takes the catch below, which writes the placeholder row.
                    if (TESTES_DEBUG)
                    {
                        if (Valor == 0.5)
                        {
                            throw new Exception("TESTES JALRIDOR!!");
                        }
                    }

                    // The code waits for SendAsync by blocking on Result, so the calling thread is
                    // held for the whole request. A failure arrives as an AggregateException,
                    // which the catch below handles.
                    Task<HttpResponseMessage> responseTask = client.SendAsync(request);
                    try
                    {
                        Task<string> content = responseTask.Result.Content.ReadAsStringAsync();
                        if (responseTask.Result.StatusCode == HttpStatusCode.OK)
                        {
                            DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(IFTPTransaction_MBREF_Result));
                            MemoryStream msi = new MemoryStream(Encoding.UTF8.GetBytes(content.Result));
                            IFTPTransaction_MBREF_Result objresponse = (IFTPTransaction_MBREF_Result)js.ReadObject(msi);
                            refReferencia = objresponse.Reference;
                            refTransID = objresponse.RequestId;
                            refEntidade = objresponse.Entity;
                            // The row stores the provider's RequestId as TransactionID, the order
                            // id as RefLoc and the status UNPAID, which maps to EstadoJalridor
                            // "2".
                            SaveLog_Transactions("0", "MBREF", ServerDateTime, refTransID, Tipo, Numero, ano, Valor, objresponse.Entity, objresponse.Reference, "UNPAID",
                                                    DataValidade.ToString(m_dtformat), idatetimesv, 0, "", orderid, DataDoc_AMD, DataValidade_AMD);
                            // The response body is kept in the debug table under the same id.
                            SaveLog_Transactions_Debug(refTransID, "R", content.Result);
                            retorno = 1;
                        }
                        else
                        {
                            // The placeholder has empty ids, reference and status, so its
                            // EstadoJalridor is "".
                            if (!CheckTipoNumeroAno_Transaction(Tipo, Numero, ano))
                            {
                                SaveLog_Transactions("0", "MBREF", ServerDateTime, "", Tipo, Numero, ano, Valor, "", "", "", "", idatetimesv,
                                                        0, "", orderid, DataDoc_AMD, DataValidade_AMD);
                            }
                            // This method never adds to m_WebS_Exceptions. Its failures reach only
                            // the event log, so a caller reading WebS_Exceptions after a 0 finds
                            // an empty list.
                            MainMod.WriteEventLog(new Exception(responseTask.Result.ReasonPhrase), "IFTP_References", "Create_MB_Reference", "", System.Diagnostics.EventLogEntryType.Error);
                            retorno = 0;
                        }
                    }
                    finally
                    {
                        if (responseTask != null) responseTask.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    MainMod.WriteEventLog(ex, "IFTP_References", "Create_MB_Reference", "", System.Diagnostics.EventLogEntryType.Error);
                    retorno = 0;
                    if (!CheckTipoNumeroAno_Transaction(Tipo, Numero, ano))
                    {
                        SaveLog_Transactions("0", "MBREF", ServerDateTime, "", Tipo, Numero, ano, Valor, "", "", "", "", idatetimesv,
                                                0, "", orderid, DataDoc_AMD, DataValidade_AMD);
                    }
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers failures before the request, such as building the
                // validity date from an impossible day like 31 in a 30-day month.
                MainMod.WriteEventLog(ex, "IFTP_References", "Create_MB_Reference", "", System.Diagnostics.EventLogEntryType.Error);
                retorno = 0;
                if (!CheckTipoNumeroAno_Transaction(Tipo, Numero, ano))
                {
                    SaveLog_Transactions("0", "MBREF", ServerDateTime, "", Tipo, Numero, ano, Valor, "", "", "", "", idatetimesv, 0, "", orderid, DataDoc_AMD, DataValidade_AMD);
                }
            }
            finally
            {

            }

            return retorno;
        }

        /// <summary>
        /// Creates a Multibanco reference with the SIBS gateway in two calls. A checkout POST,
        /// authorised by the bearer token, returns a transaction id and a signature. A generate
        /// call for that id, authorised with that signature, then returns the reference. Success
        /// saves the row with the status SIBS reports and returns 1. Failures return 0 and add to
        /// m_WebS_Exceptions.
        /// </summary>
        private int Referencia_MB_WebS_SIBS(string Tipo, string Numero, string DataDoc_AMD, double Valor, string DataValidade_AMD, ref string refEntidade, ref string refReferencia, ref string refTransID)
        {
            m_WebS_Exceptions = new List<Exception>();

            string ano = DataDoc_AMD.Substring(0, 4);
            int retorno = 0;
            string orderid = $"{Tipo}{ano}/{Numero}";
            string id = "";


            retorno = 0;
            DateTime ServerDateTime = GetSQLServerDatetimeWS();
            DateTime DataValidade;
            DataValidade = ServerDateTime;
            string idatetimesv = ServerDateTime.ToString(m_dtformat);
            try
            {
                // Incio Verificar hora validade
                if (!(DataValidade_AMD.Trim().Length == 10))
                {
                    DataValidade = ServerDateTime.AddHours(24);
                }
                else
                {
                    int ano_v = MainMod.drint(DataValidade_AMD.Substring(0, 4));
                    int mes_v = MainMod.drint(DataValidade_AMD.Substring(5, 2));
                    int dia_v = MainMod.drint(DataValidade_AMD.Substring(8, 2));
                    DataValidade = new DateTime(ano_v, mes_v, dia_v, 23, 59, 59);
                }

                // Fim Verificar hora validade

                SIBSMerchant m = new SIBSMerchant();
                // merchantTransactionId carries the order id, so SIBS sees the same
                // Tipo+year/Numero text that is stored as RefLoc.
                m.channel = "web";
                m.terminalId = TerminalID_SIBS;
                m.merchantTransactionId = orderid;

                SIBSTransaction_MBREF t = new SIBSTransaction_MBREF();
                // transactionTimestamp is the idatetimesv string that is also stored as
                // STransactionTimeStamp. A later refund or cancellation sends it back as the
                // original transaction time.
                t.transactionTimestamp = idatetimesv;
                t.description = "Descricao do movimento";
                t.moto = false;
                t.paymentMethod = new List<string> { "REFERENCE" };
                t.paymentType = "PURS";
                t.amount = new SIBSAmount
                {
                    currency = "EUR",
                    value = Valor
                };
                // minAmount and maxAmount are both Valor, so the reference accepts exactly that
                // amount. It is valid from the server time until DataValidade.
                t.paymentReference = new SIBSPaymentReference
                {
                    entity = PaymentEntity_SIBS,
                    minAmount = new SIBSMinAmount
                    {
                        currency = "EUR",
                        value = Valor
                    },
                    maxAmount = new SIBSMaxAmount
                    {
                        currency = "EUR",
                        value = Valor
                    },
                    initialDatetime = ServerDateTime.ToString(m_dtformat),
                    finalDatetime = DataValidade.ToString(m_dtformat)
                };

                SIBSCheckout_MBREF c = new SIBSCheckout_MBREF();
                c.merchant = m;
                c.transaction = t;


                JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                var jsonview = jsSerializer.Serialize(c);

                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.Expect100Continue = false;
                try
                {
                    HttpClientHandler handler = new HttpClientHandler();
                    handler.UseCookies = false;
                    HttpClient client = new HttpClient(handler);
                    HttpRequestMessage request = new HttpRequestMessage
                    {
                        Method = HttpMethod.Post,
                        RequestUri = new Uri($"{Endpoint_SIBS}/api/v2/payments"),
                        Headers =
                        {
                            {"Authorization", $"Bearer {Token_SIBS}" },
                        },
                        Content = new StringContent(jsonview)
                        {
                            Headers =
                            {
                                ContentType = new MediaTypeHeaderValue("application/json")
                            }
                        }
                    };
                    // Each SIBS call here sends the client id header in addition to its
                    // Authorization header.
                    request.Headers.Add("X-IBM-Client-Id", ClientID_SIBS);
                    if (TESTES_DEBUG)
                    {
                        if (Valor == 0.5)
                        {
                            throw new Exception("TESTES JALRIDOR!!");
                        }
                    }

                    Task<HttpResponseMessage> responseTask = client.SendAsync(request);
                    try
                    {
                        Task<string> content = responseTask.Result.Content.ReadAsStringAsync();
                        if (responseTask.Result.StatusCode == HttpStatusCode.OK)
                        {
                            DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(SIBSCheckout_payment_result));
                            MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(content.Result));
                            SIBSCheckout_payment_result objResponse = (SIBSCheckout_payment_result)js.ReadObject(ms);


                            // The signature authorises the follow-up call for this transaction
                            // only. The generate request sends it as a Digest credential instead
                            // of the bearer token.
                            string transactionID = objResponse.transactionID;
                            string transactionSignature = objResponse.transactionSignature;

                            // generate reference

                            request = new HttpRequestMessage
                            {
                                Method = HttpMethod.Post,
                                RequestUri = new Uri($"{Endpoint_SIBS}/api/v2/payments/{transactionID}/service-reference/generate"),
                                Headers =
                                {
                                    {"Authorization", $"Digest {transactionSignature}" },
                                },
                                Content = new StringContent("")
                                {
                                    Headers =
                                    {
                                        ContentType = new MediaTypeHeaderValue("application/json")
                                    }
                                }
                            };
                            request.Headers.Add("X-IBM-Client-Id", ClientID_SIBS);
                            Task<HttpResponseMessage> res2Task = client.SendAsync(request);
                            try
                            {

                                Task<string> res2content = res2Task.Result.Content.ReadAsStringAsync();

                                if (res2Task.Result.StatusCode == HttpStatusCode.OK)
                                {
                                    DataContractJsonSerializer js1 = new DataContractJsonSerializer(typeof(SIBSCheckout_MBREF_Result));
                                    MemoryStream msr = new MemoryStream(Encoding.UTF8.GetBytes(res2content.Result));
                                    SIBSCheckout_MBREF_Result objresponse = (SIBSCheckout_MBREF_Result)js1.ReadObject(msr);
                                    // refEntidade takes paymentEntity, while the row stores
                                    // paymentReference.entity. The two fields are read separately
                                    // from the response.
                                    refReferencia = objresponse.paymentReference.reference;
                                    refEntidade = objresponse.paymentReference.paymentEntity;
                                    refTransID = transactionID;
                                    // LastStatus is whatever status SIBS returns for the
                                    // reference, so EstadoJalridor follows the mapping. For
                                    // example, Pending gives "2".
                                    SaveLog_Transactions("0", "MBREF", ServerDateTime, transactionID, Tipo, Numero, ano, Valor, objresponse.paymentReference.entity,
                                                          objresponse.paymentReference.reference, objresponse.paymentReference.status, DataValidade.ToString(m_dtformat),
                                                          idatetimesv, 0, "", orderid, DataDoc_AMD, DataValidade_AMD);
                                    // The debug row keeps the checkout request body sent in the
                                    // first call, stored under the transaction id.
                                    SaveLog_Transactions_Debug(transactionID, "R", jsonview);
                                    retorno = 1;
                                }
                                else
                                {
                                    m_WebS_Exceptions.Add(new Exception(res2Task.Result.ReasonPhrase));
                                    // When generation fails, a row is written with the transaction
                                    // id but no reference or status. Because it has a
                                    // TransactionID, the placeholder delete in
                                    // SaveLog_Transactions does not remove it on a later attempt.
                                    SaveLog_Transactions("0", "MBREF", ServerDateTime, transactionID, Tipo, Numero, ano, Valor, "", "", "", "", idatetimesv, 0, "", orderid, DataDoc_AMD, DataValidade_AMD);
                                    SaveLog_Transactions_Debug(transactionID, "R", res2content.Result);
                                    retorno = 0;
                                }
                            }
                            finally
                            {
                                if (res2Task != null) res2Task.Dispose();
                            }
                        }
                        else
                        {
                            // A checkout failure leaves no transaction id, so an empty placeholder
                            // is written unless the document already has a row. The next SIBS
                            // insert for the same document deletes that placeholder.
                            if (!CheckTipoNumeroAno_Transaction(Tipo, Numero, ano))
                            {
                                SaveLog_Transactions("0", "MBREF", ServerDateTime, "", Tipo, Numero, ano, Valor, "", "", "", "", idatetimesv,
                                                        0, "", orderid, DataDoc_AMD, DataValidade_AMD);
                            }
                            MainMod.WriteEventLog(new Exception(responseTask.Result.ReasonPhrase), "CSIBSGateway_References", "Create_MB_Reference", "", System.Diagnostics.EventLogEntryType.Error);
                            m_WebS_Exceptions.Add(new Exception(responseTask.Result.ReasonPhrase));
                            retorno = 0;
                        }
                    }
                    finally
                    {
                        if (responseTask != null) responseTask.Dispose();
                    }

                }
                catch (Exception ex)
                {
                    MainMod.WriteEventLog(ex, "CSIBSGateway_References", "Create_MB_Reference", "", System.Diagnostics.EventLogEntryType.Error);
                    m_WebS_Exceptions.Add(ex);
                    retorno = 0;
                    if (!CheckTipoNumeroAno_Transaction(Tipo, Numero, ano))
                    {
                        SaveLog_Transactions("0", "MBREF", ServerDateTime, "", Tipo, Numero, ano, Valor, "", "", "", "", idatetimesv,
                                                0, "", orderid, DataDoc_AMD, DataValidade_AMD);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures before the requests, such as an impossible validity date, reach only
                // m_WebS_Exceptions here. Nothing goes to the event log.
                m_WebS_Exceptions.Add(ex);
                retorno = 0;
                if (!CheckTipoNumeroAno_Transaction(Tipo, Numero, ano))
                {
                    SaveLog_Transactions("0", "MBREF", ServerDateTime, "", Tipo, Numero, ano, Valor, "", "", "", "", idatetimesv, 0, "", orderid, DataDoc_AMD, DataValidade_AMD);
                }
            }
            finally
            {

            }

            return retorno;
        }

        private bool Is_DID_Canceled(string did)
        {
            bool retorno = false;

            return retorno;
        }

        /// <summary>
        /// Form-based MB WAY payment. Zero or negative amounts return 0 at once. The provider
        /// form's Retorno is returned only when the form closes with OK, and id is set from the
        /// form in both cases.
        /// </summary>
        public int Pagamento_MBWAY(double valor, ref string id)
        {
            int retorno = 0;
            if (valor <= 0) return 0;

            // With TESTES_DEBUG set, an amount of exactly 0.4 records a Success row with a DEBUG_
            // id and returns 1 without contacting a provider.
            if (TESTES_DEBUG)
            {
                if (valor == 0.4)
                {
                    id = $"DEBUG_{GetSQLServerDatetime()}";
                    SaveLog_Transactions("0", "MBWAY", System.DateTime.Now, id, "", "", "", valor, "", "", "Success", "", "", 0, "", "", "", "");
                    return 1;
                }
            }

            if (m_provider == 1)
            {
                cSIBSGateway_Payment frm = new cSIBSGateway_Payment();
                frm.ShowPagamento(this, valor, "", "", "", false, "", "");
                DialogResult dr = frm.ShowDialog();
                retorno = frm.Retorno;
                id = frm.TransactionID;
                frm.Dispose();
                if (dr == DialogResult.OK) return retorno;
                else
                {
                    return 0;
                }
            }
            else if (m_provider == 2)
            {
                cIFTP_Payment frm = new cIFTP_Payment();
                frm.ShowPagamento(this, valor, "", "", "", false, "");
                DialogResult dr = frm.ShowDialog();
                retorno = frm.Retorno;
                id = frm.TransactionID;
                frm.Dispose();
                if (dr == DialogResult.OK) return retorno;
                else
                {
                    return 0;
                }
            }
            else return retorno;
        }

        /// <summary>
        /// Headless MB WAY payment. It applies the same amount and debug checks as Pagamento_MBWAY,
        /// then hands the did, phone and amount to the provider method. Unknown providers return 0.
        /// </summary>
        public int Pagamento_MBWAY_WebS(string did, string telemovel, double valor, ref string id)
        {
            int retorno = 0;
            if (valor <= 0) return 0;

            if (TESTES_DEBUG)
            {
                if (valor == 0.4)
                {
                    id = $"DEBUG_{GetSQLServerDatetime()}";
                    SaveLog_Transactions("0", "MBWAY", System.DateTime.Now, id, "", "", "", valor, "", "", "Success", "", "", 0, "", "", "", "");
                    return 1;
                }
            }

            if (m_provider == 1)
            {
                return Pagamento_MBWAY_WebS_SIBS(did, telemovel, valor, ref id);
            }
            else if (m_provider == 2)
            {
                return Pagamento_MBWAY_WebS_IFTP(did, telemovel, valor, ref id);
            }
            else return retorno;
        }

        /// <summary>
        /// SIBS MB WAY payment. A checkout POST returns the transaction id and signature, and a
        /// purchase POST sends the customer's phone. The method then blocks, polling the local
        /// webhook service every two seconds until the payment succeeds, is declined or the SIBS
        /// timeout passes. It returns 1 only on Success.
        /// </summary>
        public int Pagamento_MBWAY_WebS_SIBS(string did, string telemovel, double valor, ref string id)
        {
            int retorno = 0;

            m_WebS_Exceptions = new List<Exception>();
            bool exitearly = false;
            // A fresh GUID without dashes, 32 lowercase hex characters, is sent as
            // merchantTransactionId and stored as RefLoc.
            string idempotencykey = Shrink_Guid();
            string transactionID = "";
            string transactionSignature = "";

            // The phone must be exactly 9 characters after trimming. Otherwise the method returns
            // 0 with a message, before any request or row.
            if (!(telemovel.Trim().Length == 9))
            {
                m_WebS_Exceptions.Add(new Exception("Tem que introduzir um número de telemóvel válido com MB WAY Configurado!"));
                return 0;
            }

            DateTime ServerDateTime = GetSQLServerDatetimeWS();

            // The untrimmed phone is sent in the purchase request with a "351#" prefix.
            string telemovelth = $"351#{telemovel}";
            string idatetimesv = ServerDateTime.ToString(m_dtformat);

            try
            {
                retorno = 0;
                SIBSMerchant m = new SIBSMerchant();
                m.channel = "web";
                m.terminalId = TerminalID_SIBS;
                m.merchantTransactionId = idempotencykey;

                SIBSTransaction_MBWAY t = new SIBSTransaction_MBWAY();
                t.transactionTimestamp = idatetimesv;
                t.description = "Descricao do movimento";
                t.moto = false;
                t.paymentMethod = new List<string> { "MBWAY" };
                t.paymentType = "PURS";
                t.amount = new SIBSAmount
                {
                    currency = "EUR",
                    value = valor
                };

                SIBSCheckout_MBWAY c = new SIBSCheckout_MBWAY();
                c.merchant = m;
                c.transaction = t;

                JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                var jsonview = jsSerializer.Serialize(c);

                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.Expect100Continue = false;
                try
                {
                    HttpClientHandler handler = new HttpClientHandler();
                    handler.UseCookies = false;
                    HttpClient client = new HttpClient(handler);
                    HttpRequestMessage request = new HttpRequestMessage
                    {
                        Method = HttpMethod.Post,
                        RequestUri = new Uri($"{Endpoint_SIBS}/api/v2/payments"),
                        Headers =
                        {
                            {"Authorization", $"Bearer {Token_SIBS}" },
                        },
                        Content = new StringContent(jsonview)
                        {
                            Headers =
                            {
                                ContentType = new MediaTypeHeaderValue("application/json")
                            }
                        }
                    };
                    request.Headers.Add("X-IBM-Client-Id", ClientID_SIBS);
                    Task<HttpResponseMessage> response = client.SendAsync(request);
                    try
                    {
                        // The cancel flag is read after the checkout was sent but before its reply
                        // is read. The method then returns 0 with no local row, even if SIBS
                        // created the checkout.
                        if (m_cancela_pagamento_MBWAY_Webs)
                        {
                            retorno = 0;
                            return retorno;
                        }

                        Task<string> content = response.Result.Content.ReadAsStringAsync();

                        if (response.Result.StatusCode == HttpStatusCode.OK)
                        {
                            DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(SIBSCheckout_payment_result));
                            MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(content.Result));
                            SIBSCheckout_payment_result objResponse = (SIBSCheckout_payment_result)js.ReadObject(ms);
                            // id is set as soon as the checkout succeeds, so the caller gets it
                            // even when later steps fail.
                            id = objResponse.transactionID;
                            transactionSignature = objResponse.transactionSignature;

                            SIBSCheckout_payment_mbway c2 = new SIBSCheckout_payment_mbway();
                            c2.customerPhone = telemovelth;


                            jsSerializer = new JavaScriptSerializer();
                            jsonview = jsSerializer.Serialize(c2);

                            request = new HttpRequestMessage
                            {
                                Method = HttpMethod.Post,
                                RequestUri = new Uri($"{Endpoint_SIBS}/api/v2/payments/{id}/mbway-id/purchase"),
                                Headers =
                                {
                                    {"Authorization", $"Digest {transactionSignature}" },
                                },
                                Content = new StringContent(jsonview)
                                {
                                    Headers =
                                    {
                                        ContentType = new MediaTypeHeaderValue("application/json")
                                    }
                                }
                            };
                            request.Headers.Add("X-IBM-Client-Id", ClientID_SIBS);
                            // The row is saved before the purchase request is sent, so the
                            // transaction exists locally even if that request fails. Its
                            // LastStatus is empty, which maps EstadoJalridor to "".
                            SaveLog_Transactions("0", "MBWAY", ServerDateTime, id, "", "", "", valor, "", "", "", "", idatetimesv,
                                                0, "", idempotencykey, "", "");
                            // The debug table records the purchase body as sent ("E") and, just
                            // after, the reply as received ("R"), before its status is checked.
                            SaveLog_Transactions_Debug(id, "E", jsonview);

                            Task<HttpResponseMessage> response1 = client.SendAsync(request);
                            try
                            {

                                Task<string> content1 = response1.Result.Content.ReadAsStringAsync();
                                SaveLog_Transactions_Debug(id, "R", content1.Result);


                                if (response1.Result.StatusCode == HttpStatusCode.OK)
                                {
                                    if (Is_DID_Canceled(did))
                                    {
                                        retorno = 0;
                                        return retorno;
                                    }

                                    DataContractJsonSerializer js1 = new DataContractJsonSerializer(typeof(SIBSCheckout_purchase_result));
                                    MemoryStream ms1 = new MemoryStream(Encoding.UTF8.GetBytes(content1.Result));
                                    // The reply is parsed even though only its status code decides
                                    // the outcome. A body that does not parse throws into the
                                    // catch, and the method returns 0.
                                    SIBSCheckout_purchase_result objResponse1 = (SIBSCheckout_purchase_result)js1.ReadObject(ms1);

                                    // check transaction
                                    string current_transaction_status = "";

                                    // Wait time is measured from here on the local clock.
                                    DateTime currC = DateTime.Now;

                                    while (true)
                                    {
                                        // DoEvents pumps the Windows message queue on each round,
                                        // so a UI on this thread keeps repainting during the
                                        // blocking wait.
                                        Application.DoEvents();

                                        if (Is_DID_Canceled(did))
                                        {
                                            retorno = 0;
                                            break;
                                        }

                                        // Each round asks the local webhook service, which also
                                        // stores the status through UpdateLastStatus. That call
                                        // rethrows its errors, and these end the wait through the
                                        // catch with 0.
                                        current_transaction_status = Get_Payment_Status_LocalWebHook_TID_SIBS(id);

                                        // These comparisons are case-sensitive, unlike
                                        // Converte_LastStatus2JALRIDOR, so only "Success" and
                                        // "Declined" end the loop early.
                                        if (current_transaction_status.Equals("Success"))
                                        {
                                            retorno = 1;
                                            break;
                                        }
                                        else if (current_transaction_status.Equals("Declined"))
                                        {
                                            m_WebS_Exceptions.Add(new Exception("Pagamento recusado pelo cliente !"));
                                            retorno = 0;
                                            break;
                                        }
                                        TimeSpan ts1 = DateTime.Now - currC;
                                        // A round comes about every two seconds plus the request
                                        // time, so a 301-second timeout allows at most about 150
                                        // rounds before the final direct check.
                                        System.Threading.Thread.Sleep(2000);
                                        TimeSpan ts = DateTime.Now - currC;
                                        if (ts.TotalSeconds > PaymentTimeoutSecs_SIBS)
                                        {
                                            // After the timeout, one direct status query goes to
                                            // the gateway through Get_Payment_Status_TID. Unless
                                            // it says Success or Declined, the method reports the
                                            // timeout and returns 0. The pending payment is not
                                            // cancelled here, unlike in
                                            // Pagamento_MBWAY_WebS_SIBS1999.
                                            current_transaction_status = Get_Payment_Status_TID(id);
                                            if (current_transaction_status.Equals("Success"))
                                            {
                                                retorno = 1;
                                                break;
                                            }
                                            else if (current_transaction_status.Equals("Declined"))
                                            {
                                                m_WebS_Exceptions.Add(new Exception("Pagamento recusado pelo cliente !"));
                                                retorno = 0;
                                                break;
                                            }
                                            else
                                            {
                                                m_WebS_Exceptions.Add(new Exception("O tempo de espera pelo pagamento acabou!"));
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A failed purchase leaves the row written above with an empty
                                    // status and adds the reason phrase.
                                    m_WebS_Exceptions.Add(new Exception($"Ocorreu uma anomalia no pedido de pagamento\r\n{response1.Result.ReasonPhrase}"));
                                    retorno = 0;
                                }
                            }
                            finally
                            {
                                if (response1 != null) response1.Dispose();
                            }
                        }
                        else
                        {
                            // A failed checkout writes no transaction row.
                            MainMod.WriteEventLog(new Exception(response.Result.ReasonPhrase), "CSIBSGateway_Payment", "Pagamento", "", System.Diagnostics.EventLogEntryType.Error);
                            m_WebS_Exceptions.Add(new Exception(response.Result.ReasonPhrase));
                            retorno = 0;
                        }
                    }
                    finally
                    {
                        if (response != null) response.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    exitearly = true;
                    MainMod.WriteEventLog(ex, "CSIBSGateway_Payment", "Pagamento", "", System.Diagnostics.EventLogEntryType.Error);
                    m_WebS_Exceptions.Add(ex);
                    retorno = 0;
                }
            }
            catch (Exception ex)
            {
                exitearly = true;
                m_WebS_Exceptions.Add(ex);
                retorno = 0;
            }
            finally
            {

            }

            return retorno;
        }

        /// <summary>
        /// MB WAY payment with the same request sequence as Pagamento_MBWAY_WebS_SIBS, but driven
        /// by the cancel flag instead of a did. After the purchase and on each polling round, a
        /// raised flag cancels the payment at SIBS before returning 0. A timeout without Success or
        /// Declined also cancels it. The row and the cancellation carry empty Tipo, Numero and Ano.
        /// </summary>
        public int Pagamento_MBWAY_WebS_SIBS1999(string telemovel, double valor, ref string id)
        {
            int retorno = 0;
            string tipo = "";
            string numero = "";
            string ano = "";
            string transaction_id = "";
            string transaction_signature = "";

            m_WebS_Exceptions = new List<Exception>();
            string idempotencykey = Shrink_Guid();
            string id1 = "";

            if (!(telemovel.Trim().Length == 9))
            {
                m_WebS_Exceptions.Add(new Exception("Tem que introduzir um número de telemóvel válido com MB WAY Configurado!"));
                return retorno;
            }

            DateTime ServerDateTime = GetSQLServerDatetimeWS();

            string telemovelth = $"351#{telemovel}";
            string idatetimesv = ServerDateTime.ToString(m_dtformat);

            try
            {
                retorno = 0;
                SIBSMerchant m = new SIBSMerchant();
                m.channel = "web";
                m.terminalId = TerminalID_SIBS;
                m.merchantTransactionId = idempotencykey;

                SIBSTransaction_MBWAY t = new SIBSTransaction_MBWAY();
                t.transactionTimestamp = idatetimesv;
                t.description = "Descricao do movimento";
                t.moto = false;
                t.paymentMethod = new List<string> { "MBWAY" };
                t.paymentType = "PURS";
                t.amount = new SIBSAmount
                {
                    currency = "EUR",
                    value = valor
                };

                SIBSCheckout_MBWAY c = new SIBSCheckout_MBWAY();
                c.merchant = m;
                c.transaction = t;

                JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                var jsonview = jsSerializer.Serialize(c);

                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.Expect100Continue = false;
                try
                {
                    HttpClientHandler handler = new HttpClientHandler();
                    handler.UseCookies = false;
                    HttpClient client = new HttpClient(handler);
                    HttpRequestMessage request = new HttpRequestMessage
                    {
                        Method = HttpMethod.Post,
                        RequestUri = new Uri($"{Endpoint_SIBS}/api/v2/payments"),
                        Headers =
                        {
                            {"Authorization", $"Bearer {Token_SIBS}" },
                        },
                        Content = new StringContent(jsonview)
                        {
                            Headers =
                            {
                                ContentType = new MediaTypeHeaderValue("application/json")
                            }
                        }
                    };
                    request.Headers.Add("X-IBM-Client-Id", ClientID_SIBS);
                    Task<HttpResponseMessage> response = client.SendAsync(request);
                    try
                    {
                        // If the flag is raised before the checkout reply is read, the method
                        // returns 0 without cancelling, because no transaction id is known yet.
                        if (m_cancela_pagamento_MBWAY_Webs)
                        {
                            retorno = 0;
                            return retorno;
                        }

                        Task<string> content = response.Result.Content.ReadAsStringAsync();

                        if (response.Result.StatusCode == HttpStatusCode.OK)
                        {
                            DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(SIBSCheckout_payment_result));
                            MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(content.Result));
                            SIBSCheckout_payment_result objResponse = (SIBSCheckout_payment_result)js.ReadObject(ms);
                            transaction_id = objResponse.transactionID;
                            transaction_signature = objResponse.transactionSignature;

                            SIBSCheckout_payment_mbway c2 = new SIBSCheckout_payment_mbway();
                            c2.customerPhone = telemovelth;


                            jsSerializer = new JavaScriptSerializer();
                            jsonview = jsSerializer.Serialize(c2);

                            request = new HttpRequestMessage
                            {
                                Method = HttpMethod.Post,
                                RequestUri = new Uri($"{Endpoint_SIBS}/api/v2/payments/{transaction_id}/mbway-id/purchase"),
                                Headers =
                                {
                                    {"Authorization", $"Digest {transaction_signature}" },
                                },
                                Content = new StringContent(jsonview)
                                {
                                    Headers =
                                    {
                                        ContentType = new MediaTypeHeaderValue("application/json")
                                    }
                                }
                            };
                            request.Headers.Add("X-IBM-Client-Id", ClientID_SIBS);
                            SaveLog_Transactions("0", "MBWAY", ServerDateTime, transaction_id, tipo, numero, ano, valor, "", "", "", "", idatetimesv,
                                                0, "", idempotencykey, "", "");
                            SaveLog_Transactions_Debug(transaction_id, "E", jsonview);

                            Task<HttpResponseMessage> response1 = client.SendAsync(request);
                            try
                            {

                                Task<string> content1 = response1.Result.Content.ReadAsStringAsync();
                                SaveLog_Transactions_Debug(transaction_id, "R", content1.Result);


                                if (response1.Result.StatusCode == HttpStatusCode.OK)
                                {
                                    if (m_cancela_pagamento_MBWAY_Webs)
                                    {
                                        // Tipo, Numero and Ano are empty here, so
                                        // Cancel_Payment_WebS_SIBS sends "/" as its
                                        // merchantTransactionId.
                                        Cancel_Payment_WebS_SIBS(transaction_id, idatetimesv, tipo, numero, ano, valor); // temos que cancelar aqui para ele não ser pago na mesma!
                                        retorno = 0;
                                        return retorno;
                                    }

                                    DataContractJsonSerializer js1 = new DataContractJsonSerializer(typeof(SIBSCheckout_purchase_result));
                                    MemoryStream ms1 = new MemoryStream(Encoding.UTF8.GetBytes(content1.Result));
                                    SIBSCheckout_purchase_result objResponse1 = (SIBSCheckout_purchase_result)js1.ReadObject(ms1);


                                    // check transaction
                                    string current_transaction_status = "";

                                    DateTime currC = DateTime.Now;

                                    while (true)
                                    {
                                        Application.DoEvents();

                                        // The flag is checked at the top of each round, before the
                                        // status query, so a cancel takes effect within one round
                                        // of about two seconds.
                                        if (m_cancela_pagamento_MBWAY_Webs)
                                        {
                                            Cancel_Payment_WebS_SIBS(transaction_id, idatetimesv, tipo, numero, ano, valor); // temos que cancelar aqui para ele não ser pago na mesma!
                                            retorno = 0;
                                            break;
                                        }

                                        current_transaction_status = Get_Payment_Status_LocalWebHook_TID_SIBS(transaction_id);

                                        if (current_transaction_status.Equals("Success"))
                                        {
                                            retorno = 1;
                                            break;
                                        }
                                        else if (current_transaction_status.Equals("Declined"))
                                        {
                                            m_WebS_Exceptions.Add(new Exception("Pagamento recusado pelo cliente !"));
                                            retorno = 0;
                                            break;
                                        }
                                        TimeSpan ts1 = DateTime.Now - currC;
                                        System.Threading.Thread.Sleep(2000);
                                        TimeSpan ts = DateTime.Now - currC;
                                        if (ts.TotalSeconds > PaymentTimeoutSecs_SIBS)
                                        {
                                            current_transaction_status = Get_Payment_Status_TID(transaction_id);
                                            if (current_transaction_status.Equals("Success"))
                                            {
                                                retorno = 1;
                                                break;
                                            }
                                            else if (current_transaction_status.Equals("Declined"))
                                            {
                                                m_WebS_Exceptions.Add(new Exception("Pagamento recusado pelo cliente !"));
                                                retorno = 0;
                                                break;
                                            }
                                            else
                                            {
                                                // Cancel_Payment_WebS_SIBS assigns a new
                                                // m_WebS_Exceptions. The timeout message is added
                                                // after the cancel, so it stays in the new list that
                                                // the caller reads.
                                                Cancel_Payment_WebS_SIBS(transaction_id, idatetimesv, tipo, numero, ano, valor);
                                                retorno = 0;
                                                m_WebS_Exceptions.Add(new Exception("O tempo de espera pelo pagamento acabou!"));
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    m_WebS_Exceptions.Add(new Exception($"Ocorreu uma anomalia no pedido de pagamento\r\n{response1.Result.ReasonPhrase}"));
                                    retorno = 0;
                                }
                            }
                            finally
                            {
                                if (response1 != null) response1.Dispose();
                            }
                        }
                        else
                        {
                            retorno = 0;
                            m_WebS_Exceptions.Add(new Exception(response.Result.ReasonPhrase));
                            MainMod.WriteEventLog(new Exception(response.Result.ReasonPhrase), "Pagamento_MBWAY_WebS_SIBS", "", "", System.Diagnostics.EventLogEntryType.Error);
                        }
                    }
                    finally
                    {
                        if (response != null) response.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    retorno = 0;
                    m_WebS_Exceptions.Add(ex);
                    MainMod.WriteEventLog(ex, "Pagamento_MBWAY_WebS_SIBS", "", "", System.Diagnostics.EventLogEntryType.Error);
                    // The inner catch rethrows, so the outer catch adds the same exception to the
                    // list again and writes a second event-log entry. The method still returns 0.
                    throw ex;
                }
            }
            catch (Exception ex)
            {
                retorno = 0;
                m_WebS_Exceptions.Add(ex);
                MainMod.WriteEventLog(ex, "Pagamento_MBWAY_WebS_SIBS", "", "", System.Diagnostics.EventLogEntryType.Error);
            }
            finally
            {

            }

            return retorno;
        }

        /// <summary>
        /// IfThenPay MB WAY payment through a SOAP SetPedidoSync call. An accepted request ("000")
        /// saves an UNPAID row, then polls getPayments once a second until it reports paid, reports
        /// a code other than "1", or m_payment_timeout_secs_IFTP passes. A paid request is stored
        /// as PAGO and returns 1.
        /// </summary>
        public int Pagamento_MBWAY_WebS_IFTP(string did, string telemovel, double valor, ref string id)
        {
            int retorno = 0;
            string tipo = "";
            string numero = "";
            string ano = "";


            m_WebS_Exceptions = new List<Exception>();
            // The server-clock string is both the order id sent to IfThenPay and the RefLoc stored
            // with the row, which is how the status check later finds this payment. It is "" if
            // the server cannot be reached.
            string hora_pedido = GetSQLServerDatetime();
            string idempotencykey = hora_pedido;
            string id1 = "";

            if (!(telemovel.Trim().Length == 9))
            {
                m_WebS_Exceptions.Add(new Exception("Tem que introduzir um número de telemóvel válido com MB WAY Configurado!"));
                return retorno;
            }

            DateTime ServerDateTime = GetSQLServerDatetimeWS();

            string telemovelth = $"351#{telemovel}";
            string idatetimesv = ServerDateTime.ToString(m_dtformat);
            // The amount is sent as text produced by MainMod.FDNum1 with two decimals.
            string valor_str = MainMod.FDNum1(valor, 2);

            try
            {
                // The SOAP client comes from MainMod.CreateIFTP_MBWAY_Client for
                // Endpoint_MBW_IFTP. A failure here or in the call below ends in the catch with 0
                // and no row.
                AndroidImportService.IFTP_MbWay.IfthenPayMBWSoapClient cIFTP = MainMod.CreateIFTP_MBWAY_Client(12000, Endpoint_MBW_IFTP);
                AndroidImportService.IFTP_MbWay.RespostaPedido retorno_pagarcomo = cIFTP.SetPedidoSync(MBWayKey_IFTP, "03", hora_pedido,
                                                                                                                valor_str, telemovelth,"", "[REFERENCIA]");
                string buffer = "";
                StringWriter wr = new StringWriter();
                try
                {
                    // The whole SOAP reply is serialised to XML text so it can be stored in the
                    // debug table.
                    XmlSerializer ser = new XmlSerializer(retorno_pagarcomo.GetType());

                    ser.Serialize(wr, retorno_pagarcomo);
                    buffer = wr.ToString();
                }
                finally
                {
                    if (wr != null) wr.Dispose();
                }
                        
                // id is set from the reply before its state is checked, so a rejected request
                // still hands back IdPedido.
                id = retorno_pagarcomo.IdPedido;
                // Only state "000" counts as accepted. Any other state returns 0 with MsgDescricao
                // as the error and writes no row.
                if (retorno_pagarcomo.Estado.Equals("000"))
                {
                    SaveLog_Transactions("0", "MBWAY", ServerDateTime, retorno_pagarcomo.IdPedido, tipo, numero, ano, valor, "", "", "UNPAID", "", idatetimesv,
                                            0, "", idempotencykey, "", "");
                    SaveLog_Transactions_Debug(retorno_pagarcomo.IdPedido, "R", buffer);

                }
                else
                {
                    retorno = 0;
                    m_WebS_Exceptions.Add(new Exception(retorno_pagarcomo.MsgDescricao));
                    return retorno;
                }

                DateTime currC = DateTime.Now;
                string current_transaction_status = "";


                while (true)
                {
                    Application.DoEvents();
                    if (Is_DID_Canceled(did))
                    {
                        retorno = 0;
                        // After a cancellation, up to three more checks run, with a three-second
                        // sleep after each check that is not yet paid, about nine seconds in all.
                        // A payment found paid in that window clears the cancel flag, is stored as
                        // PAGO and returns 1.
                        for (int i = 1; i <= 3; i++)
                        {
                            current_transaction_status = Get_Payment_Status_TID_IFTP("MBWAY", retorno_pagarcomo.IdPedido);
                            if (current_transaction_status.Equals("0"))
                            {
                                m_cancela_pagamento_MBWAY_Webs = false;
                                UpdateLastStatus(retorno_pagarcomo.IdPedido, "PAGO");
                                retorno = 1;
                                break;
                            }
                            System.Threading.Thread.Sleep(3000);
                        }
                        break;
                    }

                    // Get_Payment_Status_TID_IFTP returns "1" by default, including on a failed
                    // request or a reply without CodigoErro. Network failures therefore keep the
                    // loop polling until the timeout.
                    current_transaction_status = Get_Payment_Status_TID_IFTP("MBWAY", retorno_pagarcomo.IdPedido);

                    if (current_transaction_status.Equals("0"))
                    {
                        // PAGO maps to EstadoJalridor "1", after which UpdateLastStatus leaves the
                        // row alone.
                        UpdateLastStatus(retorno_pagarcomo.IdPedido, "PAGO");
                        retorno = 1;
                        break;
                    }
                    else if (current_transaction_status.Equals("1"))
                    {
                        TimeSpan ts1 = DateTime.Now - currC;
                    }
                    else
                    {
                        retorno = 0;
                        // Any other code ends the wait with its label from
                        // LISTA_IFTP_Resultado_GetPayments. For example, "2" gives "Erro nas
                        // Datas/Horas".
                        m_WebS_Exceptions.Add(new Exception(MainMod.eselChave(current_transaction_status, LISTA_IFTP_Resultado_GetPayments)));
                        break;
                    }

                    System.Threading.Thread.Sleep(1000);
                    TimeSpan ts = DateTime.Now - currC;
                    // With one-second sleeps plus request time, a 301-second timeout allows at
                    // most about 300 rounds before the last check.
                    if (ts.TotalSeconds > m_payment_timeout_secs_IFTP)
                    {
                        current_transaction_status = Get_Payment_Status_TID_IFTP("MBWAY", retorno_pagarcomo.IdPedido);
                        if (current_transaction_status.Equals("0"))
                        {
                            UpdateLastStatus(retorno_pagarcomo.IdPedido, "PAGO");
                            retorno = 1;
                            break;
                        }
                        else
                        {
                            retorno = 0;
                            m_WebS_Exceptions.Add(new Exception("O tempo de espera pelo pagamento acabou!"));
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                retorno = 0;
                MainMod.WriteEventLog(ex, "Pagamento_MBWAY_WebS_IFTP", "", "", System.Diagnostics.EventLogEntryType.Error);
                m_WebS_Exceptions.Add(ex);
            }

            return retorno;
        }

        /// <summary>
        /// True when the document has an IfThenPay MB reference row. Database errors return false,
        /// so the refund goes ahead.
        /// </summary>
        private bool PassaDevolucaoIFTP(string tipo_ori, string numero_ori, string ano_ori)
        {
            bool retorno = false;
            
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrManual(SQLServer, SQLDatabase, SQLLogin, SQLPassword);
            try
            {
                conn.Open();
                SqlCommand cmdt = new SqlCommand();
                cmdt.Connection = conn;
                cmdt.CommandText = "SELECT top 1 numregisto from ECU4_EPagamentos_Transactions Where Tipo=@tipo and Numero=@numero and Ano=@ano and TransactionTipo='MBREF' and Provider=2 ";
                cmdt.Parameters.Add("@tipo", SqlDbType.VarChar,3).Value = tipo_ori;
                cmdt.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = numero_ori;
                cmdt.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = ano_ori;
                SqlDataReader drt = cmdt.ExecuteReader();
                retorno = drt.Read();
                drt.Close();
                drt.Dispose();
                cmdt.Dispose();
            }
            catch (Exception ex)
            {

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
            return retorno;
        }


        /// <summary>
        /// True when the document already has a refund row (OperacaoTipo "1"). Database errors
        /// return false.
        /// </summary>
        private bool IsDoc_Devolucao(string tipo_ori, string numero_ori, string ano_ori)
        {
            bool retorno = false;

            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrManual(SQLServer, SQLDatabase, SQLLogin, SQLPassword);
            try
            {
                conn.Open();
                SqlCommand cmdt = new SqlCommand();
                cmdt.Connection = conn;
                cmdt.CommandText = "SELECT top 1 numregisto from ECU4_EPagamentos_Transactions Where Tipo=@tipo and Numero=@numero and Ano=@ano and OperacaoTipo='1' ";
                cmdt.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo_ori;
                cmdt.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = numero_ori;
                cmdt.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = ano_ori;
                SqlDataReader drt = cmdt.ExecuteReader();
                retorno = drt.Read();
                drt.Close();
                drt.Dispose();
                cmdt.Dispose();
            }
            catch (Exception ex)
            {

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
            return retorno;
        }

        /// <summary>
        /// Form-based refund for a document. The checks run in order, and each returns 1 without a
        /// refund: refunds on deletion are disabled, the document was paid by an IfThenPay MB
        /// reference, or a refund is already recorded. Otherwise the provider form runs, as in
        /// Pagamento_MBWAY.
        /// </summary>
        public int Devolucao(double valor, string tipo_ori, string numero_ori, string ano_ori, ref string id)
        {
            int retorno = 0;
            if (!DevolucaoNaEliminacao)
            {
                return 1;
            }

            // IfThenPay MB references are not refunded through the provider. The query names
            // Provider 2 itself, so this check applies whichever provider is configured.
            if (PassaDevolucaoIFTP(tipo_ori, numero_ori, ano_ori))
            {
                return 1;
            }

            if(IsDoc_Devolucao(tipo_ori, numero_ori, ano_ori))
            {
                return 1;
            }

            // Debug path: an amount of exactly 0.4 records a Success refund row linked to the
            // first transaction id found for the document and returns 1.
            if (TESTES_DEBUG)
            {
                if (valor == 0.4)
                {
                    string transid = "";
                    SqlConnection conn = new SqlConnection();
                    conn.ConnectionString = MainMod.ConnStrManual(SQLServer, SQLDatabase, SQLLogin, SQLPassword);
                    try
                    {
                        conn.Open();
                        SqlCommand cmdt = new SqlCommand();
                        cmdt.Connection = conn;
                        cmdt.CommandText = "SELECT TransactionID, STransactionTimeStamp from ECU4_EPagamentos_Transactions Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                        cmdt.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo_ori;
                        cmdt.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = numero_ori;
                        cmdt.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = ano_ori;
                        SqlDataReader drt = cmdt.ExecuteReader();
                        if (drt.Read())
                        {
                            transid = drt["TransactionID"].ToString();
                        }
                        drt.Close();
                        drt.Dispose();
                        cmdt.Dispose();
                    }
                    catch (Exception ex)
                    {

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

                    id = $"DEBUG_{GetSQLServerDatetime()}";
                    SaveLog_Transactions("1", "MBWAY", System.DateTime.Now, id, "", "", "", valor, "", "", "Success", "", "", 1, transid, "", "", "");
                    return 1;
                }
            }

            if (m_provider == 1)
            {
                cSIBSGateway_Payment frm = new cSIBSGateway_Payment();
                frm.ShowPagamento(this, valor, tipo_ori, numero_ori, ano_ori, true, "","");
                DialogResult dr = frm.ShowDialog();
                retorno = frm.Retorno;
                id = frm.TransactionID;
                frm.Dispose();
                if (dr == DialogResult.OK) return retorno;
                else
                {
                    return 0;
                }
            }
            else if (m_provider == 2)
            {
                cIFTP_Payment frm = new cIFTP_Payment();
                frm.ShowPagamento(this, valor, tipo_ori, numero_ori, ano_ori, true, "");
                DialogResult dr = frm.ShowDialog();
                retorno = frm.Retorno;
                id = frm.TransactionID;
                frm.Dispose();
                if (dr == DialogResult.OK) return retorno;
                else
                {
                    return 0;
                }
            }
            else return retorno;
        }

        /// <summary>
        /// Headless refund dispatch. Unlike Devolucao, it does not check DevolucaoNaEliminacao or
        /// earlier refunds.
        /// </summary>
        public int Devolucao_WebS(double valor, string tipo_ori, string numero_ori, string ano_ori, ref string id)
        {
            if (m_provider == 1)
            {
                return Devolucao_WebS_SIBS(valor, tipo_ori, numero_ori, ano_ori, ref id);
            }
            else if (m_provider == 2)
            {
                return Devolucao_WebS_IFTP(valor, tipo_ori, numero_ori, ano_ori, ref id);
            }
            else return 0;
        }

        /// <summary>
        /// IfThenPay refund. An MB reference is only marked as refunded locally. An MB WAY payment
        /// is refunded with a JSON POST carrying the back-office key and the original request id.
        /// Success marks the original as refunded, writes a refund row and returns 1. This method
        /// does not start a new m_WebS_Exceptions, so its errors are added to whatever the previous
        /// call left.
        /// </summary>
        private int Devolucao_WebS_IFTP(double valor, string tipo_ori, string numero_ori, string ano_ori, ref string id)
        {
            int retorno = 0;
            string iftp_id = "";
            string idatetimesv_orig = "";
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrManual(SQLServer, SQLDatabase, SQLLogin, SQLPassword);
            try
            {

                string trans_id = "";
                
                string id_orig_tipo = "";

                conn.Open();
                SqlCommand cmdt = new SqlCommand();
                cmdt.Connection = conn;
                // There is no ORDER BY, so for a document with several rows the server decides
                // which row comes first.
                cmdt.CommandText = "SELECT TransactionID, STransactionTimeStamp, TransactionTipo from ECU4_EPagamentos_Transactions Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                cmdt.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo_ori;
                cmdt.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = numero_ori;
                cmdt.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = ano_ori;
                SqlDataReader drt = cmdt.ExecuteReader();
                if (drt.Read())
                {
                    trans_id = drt["TransactionID"].ToString();
                    id_orig_tipo = drt["TransactionTipo"].ToString();
                    idatetimesv_orig = drt["STransactionTimeStamp"].ToString();
                }
                else
                {
                    // Returning inside the try still runs the finally, which closes the
                    // connection.
                    retorno = 0;
                    m_WebS_Exceptions.Add(new Exception($"Documento Inexistente ({tipo_ori}{ano_ori}/{numero_ori})"));
                    drt.Close();
                    return retorno;
                }
                drt.Close();
                drt.Dispose();
                

                // An empty TransactionID, as in a failed-reference placeholder, returns 0 with no
                // message.
                if (!(trans_id.Trim().Length > 0))
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        MainMod.UseMaster(conn);
                        conn.Close();
                    }
                    conn.Dispose();
                    retorno = 0;
                    return retorno;
                }

                // MBReference nao se cancela do IFTP
                if (id_orig_tipo.Equals("MBREF"))
                {
                    // The original row gets Devolvido "1". No refund row is written, and
                    // LastStatus is unchanged.
                    SaveLog_UpdateTransaction_Devolucao_IFTP(trans_id);
                    retorno = 1;
                    return retorno;
                }
                

                // The server-clock string is the refund's own id. It is returned in id before the
                // request is sent and is stored as RefLoc.
                string hora_pedido = GetSQLServerDatetime();
                string unique_id = hora_pedido;
                iftp_id = unique_id;
                id = iftp_id;
                DateTime ServerDateTime = GetSQLServerDatetimeWS();

                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.Expect100Continue = false;
                try
                {
                    HttpClientHandler handler = new HttpClientHandler();
                    handler.UseCookies = false;
                    HttpClient client = new HttpClient(handler);

                    IFTP_Transaction_Refund reference = new IFTP_Transaction_Refund();
                    // A comma from the formatted amount becomes a dot, so if FDNum1 gives "12,50"
                    // then "12.50" is sent.
                    reference.amount = MainMod.FDNum1(MainMod.drdouble(valor),2).Replace(",", ".");
                    reference.backofficekey = MBackOfficeKey_IFTP;
                    reference.requestId = trans_id;

                    JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                    var jsonview = jsSerializer.Serialize(reference);

                    HttpRequestMessage request = new HttpRequestMessage
                    {
                        Method = HttpMethod.Post,
                        RequestUri = new Uri($"{Endpoint_DEV_IFTP}"),

                        Content = new StringContent(jsonview)
                        {
                            Headers =
                            {
                                ContentType = new MediaTypeHeaderValue("application/json")
                            }
                        }
                    };

                    Task<HttpResponseMessage> response = client.SendAsync(request);
                    try
                    {
                        Task<string> content = response.Result.Content.ReadAsStringAsync();
                        // The reply is stored before parsing. On success it is stored again below.
                        SaveLog_Transactions_Debug(iftp_id, "R", content.Result);

                        DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(IFTP_Transaction_Refund_Result));
                        MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(content.Result));
                        // The body is parsed before the status code is checked, so a non-JSON
                        // error body throws into the catch and returns 0.
                        IFTP_Transaction_Refund_Result objResponse = (IFTP_Transaction_Refund_Result)js.ReadObject(ms);

                        if (response.Result.StatusCode == HttpStatusCode.OK)
                        {
                            // Code 1 is the success value. Any other code in an OK reply returns 0
                            // with a generic message.
                            if (objResponse.Code == 1)
                            {
                                SaveLog_UpdateTransaction_Devolucao_IFTP(trans_id);
                                // The refund row uses OperacaoTipo "1", status PAGO
                                // (EstadoJalridor "1"), Devolucao 1, the original id in
                                // TransactionID_Rel and the original timestamp string.
                                SaveLog_Transactions("1", "MBWAY", ServerDateTime, iftp_id, tipo_ori, numero_ori, ano_ori, valor, "", "", "PAGO", "", idatetimesv_orig, 1, trans_id, unique_id, "", "");

                                string jsonlog = jsonview;
                                if (!string.IsNullOrEmpty(reference.backofficekey))
                                {
                                    // The back-office key is replaced by *** in the logged request
                                    // body.
                                    jsonlog = jsonview.Replace(reference.backofficekey, "***");
                                }
                                SaveLog_Transactions_Debug(iftp_id, "E", jsonlog);
                                SaveLog_Transactions_Debug(iftp_id, "R", content.Result);
                                retorno = 1;
                            }
                            else
                            {
                                m_WebS_Exceptions.Add(new Exception("Não foi possível efectuar a devolução."));
                                retorno = 0;
                            }

                        }
                        else
                        {
                            MainMod.WriteEventLog(new Exception(response.Result.ReasonPhrase), "Devolucao_WebS_IFTP", "", "", System.Diagnostics.EventLogEntryType.Error);
                            MainMod.WriteEventLog(new Exception($"{objResponse.Code}-{objResponse.Message}"), "Devolucao_WebS_IFTP", "", "", System.Diagnostics.EventLogEntryType.Error);
                            m_WebS_Exceptions.Add(new Exception(response.Result.ReasonPhrase));
                            m_WebS_Exceptions.Add(new Exception($"{objResponse.Code}-{objResponse.Message}"));
                            retorno = 0;
                        }
                    }
                    finally
                    {
                        if (response != null) response.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    m_WebS_Exceptions.Add(ex);
                    MainMod.WriteEventLog(ex, "Devolucao_WebS_IFTP", "", "", System.Diagnostics.EventLogEntryType.Error);
                    retorno = 0;
                }
            }
            catch (Exception ex)
            {
                retorno = 0;
                m_WebS_Exceptions.Add(ex);
                MainMod.WriteEventLog(ex, "Devolucao_WebS_IFTP", "", "", System.Diagnostics.EventLogEntryType.Error);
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

            return retorno;
        }

        /// <summary>
        /// SIBS refund for a document. An MB reference that is not yet paid (state other than "1")
        /// is cancelled first. Otherwise, or when the cancel answers -1, a refund POST is sent for
        /// the original transaction id. The method returns 1 when SIBS reports Success. Like
        /// Devolucao_WebS_IFTP, it adds to the existing m_WebS_Exceptions.
        /// </summary>
        private int Devolucao_WebS_SIBS(double valor, string tipo_ori, string numero_ori, string ano_ori, ref string id)
        {
            int retorno = 0;
            bool exitearly = false;
            string transaction_id = "";
            string id_orig_tipo = "MBWAY";
            string id_orig_estado = "";
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrManual(SQLServer, SQLDatabase, SQLLogin, SQLPassword);
            string idatetimesv_orig = "";
            try
            {
                conn.Open();
                SqlCommand cmdt = new SqlCommand();
                cmdt.Connection = conn;
                // There is no ORDER BY, so when the document has several rows the server decides
                // which one is read.
                cmdt.CommandText = "SELECT EstadoJalridor,TransactionID,TransactionTipo,STransactionTimeStamp from ECU4_EPagamentos_Transactions WHERE Tipo=@tipo and Numero=@numero and Ano=@ano";
                cmdt.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo_ori;
                cmdt.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = numero_ori;
                cmdt.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = ano_ori;
                SqlDataReader drt = cmdt.ExecuteReader();
                if (drt.Read())
                {
                    id_orig_tipo = drt["TransactionTipo"].ToString();
                    transaction_id = drt["TransactionID"].ToString();
                    id_orig_estado = drt["EstadoJalridor"].ToString();
                    idatetimesv_orig = drt["STransactionTimeStamp"].ToString();

                }
                else
                {
                    // This message box is shown even when m_NOForms is set, and nothing is added
                    // to m_WebS_Exceptions. transaction_id stays empty, so the method returns 0
                    // just below.
                    MessageBox.Show($"Documento Inexistente ({tipo_ori}{ano_ori}/{numero_ori})", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                drt.Close();
                drt.Dispose();

                if (!(transaction_id.Trim().Length > 0))
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        MainMod.UseMaster(conn);
                        conn.Close();
                    }
                    conn.Dispose();
                    return 0;
                }

                // A fresh GUID is the refund's merchantTransactionId and appears in its
                // description as "Devolução <guid>".
                string idempotencykey = Shrink_Guid();
                DateTime ServerDateTime = GetSQLServerDatetimeWS();

                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.Expect100Continue = false;
                try
                {
                    HttpClientHandler handler = new HttpClientHandler();
                    handler.UseCookies = false;
                    HttpClient client = new HttpClient(handler);
                    SIBSCancelPayment t = new SIBSCancelPayment();
                    t.merchant = new SIBSMerchant()
                    {
                        channel = "web",
                        merchantTransactionId = idempotencykey,
                        terminalId = TerminalID_SIBS
                    };
                    // originalTransaction carries the stored id and the exact timestamp string
                    // that was sent with the original request.
                    t.transaction = new SIBSTransaction_Cancel()
                    {
                        amount = new SIBSAmount()
                        {
                            currency = "EUR",
                            value = valor
                        },
                        description = $"Devolução {idempotencykey}",
                        originalTransaction = new SIBSOriginalTransaction()
                        {
                            id = transaction_id,
                            datetime = idatetimesv_orig
                        },
                        transactionTimestamp = ServerDateTime.ToString(m_dtformat)
                    };
                    JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                    var jsonview = jsSerializer.Serialize(t);

                    HttpRequestMessage request = new HttpRequestMessage
                    {
                        Method = HttpMethod.Post,
                        RequestUri = new Uri($"{Endpoint_SIBS}/api/v2/payments/{transaction_id}/refund"),
                        Headers =
                        {
                            {"Authorization", $"Bearer {Token_SIBS}" },
                        },
                        Content = new StringContent(jsonview)
                        {
                            Headers =
                            {
                                ContentType = new MediaTypeHeaderValue("application/json")
                            }
                        }
                    };
                    request.Headers.Add("X-IBM-Client-Id", ClientID_SIBS);


                    if (!id_orig_estado.Equals("1"))
                    {
                        // se o id_orig_estado<>1 temos que dar Cancelamento do movimento MBREF porque senão o cliente pode pagar na Entidade/Referência
                        // apos ser devolvido o pagamento

                        if (id_orig_tipo.Equals("MBREF"))
                        {
                            // The cancel uses Tipo+Ano/Numero as its merchantTransactionId, and
                            // its answer decides what happens next. 0 returns 0, 1 (cancelled now
                            // or before) returns 1, and -1 falls through to the refund request.
                            // The cancel also assigns a new m_WebS_Exceptions.
                            int cancelado = Cancel_Payment_WebS_SIBS(transaction_id, idatetimesv_orig, tipo_ori, numero_ori, ano_ori, valor);
                            if (cancelado == 0) // Deu Erro!
                            {
                                return 0;
                            }
                            else if (cancelado == 1) // ele ja tinha sido cancelado! Logo já nao faz falta mandar a Devolução ao SIBS
                            {
                                return 1;
                            }
                        }
                    }



                    Task<HttpResponseMessage> response = client.SendAsync(request);
                    try
                    {
                        Task<string> content = response.Result.Content.ReadAsStringAsync();
                        DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(SIBSPaymentStatus));
                        MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(content.Result));
                        // The body is parsed before the status check, so a non-JSON body throws
                        // into the catch.
                        SIBSPaymentStatus objResponse = (SIBSPaymentStatus)js.ReadObject(ms);

                        if (response.Result.StatusCode == HttpStatusCode.OK)
                        {
                            id = objResponse.transactionID;
                            // The refund row stores the id SIBS returns, an empty LastStatus
                            // (EstadoJalridor ""), the original id in TransactionID_Rel and the
                            // GUID as RefLoc. It is written whether or not paymentStatus is
                            // Success.
                            SaveLog_Transactions("1", id_orig_tipo, ServerDateTime, id, tipo_ori, numero_ori, ano_ori, valor, "", "", "", "", idatetimesv_orig, 1, transaction_id, idempotencykey, "", "");
                            SaveLog_Transactions_Debug(id, "E", jsonview);
                            SaveLog_Transactions_Debug(id, "R", content.Result);
                            if (objResponse.paymentStatus.Equals("Success"))
                            {
                                retorno = 1;
                            }
                            else
                            {
                                m_WebS_Exceptions.Add(new Exception("Não foi possível efectuar a devolução."));
                                retorno = 0;
                            }


                        }
                        else
                        {
                            MainMod.WriteEventLog(new Exception(response.Result.ReasonPhrase), "CSIBSGateway_Payment", "Devolução", "", System.Diagnostics.EventLogEntryType.Error);
                            m_WebS_Exceptions.Add(new Exception(response.Result.ReasonPhrase));

                            // On this path id still holds the value the caller passed in. A
                            // non-empty id gets a refund row. Otherwise only the reply is logged,
                            // under the original id.
                            if (id.Trim().Length > 0)
                            {
                                SaveLog_Transactions("1", id_orig_tipo, ServerDateTime, id, tipo_ori, numero_ori, ano_ori, valor, "", "", "", "", idatetimesv_orig, 1, transaction_id, idempotencykey, "", "");
                                SaveLog_Transactions_Debug(id, "R", content.Result);
                            }
                            else
                            {
                                if (content.Result != null)
                                {
                                    SaveLog_Transactions_Debug(transaction_id, "R", content.Result);
                                }
                                else
                                {
                                    SaveLog_Transactions_Debug(transaction_id, "R", "Sem resultado SIBS (body.result)");
                                }

                            }
                            retorno = 0;
                        }
                    }
                    finally
                    {
                        if (response != null) response.Dispose();
                    }

                }
                catch (Exception ex)
                {
                    exitearly = true;
                    MainMod.WriteEventLog(ex, "CSIBSGateway_Payment", "Pagamento", "", System.Diagnostics.EventLogEntryType.Error);
                    m_WebS_Exceptions.Add(ex);


                    retorno = 0;
                }
            }
            catch (Exception ex)
            {
                retorno = 0;
                exitearly = true;
                MainMod.WriteEventLog(ex, "CSIBSGateway_Payment", "Pagamento", "", System.Diagnostics.EventLogEntryType.Error);
                m_WebS_Exceptions.Add(ex);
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

            return retorno;
        }

        /// <summary>
        /// Same refund flow as Devolucao_WebS_SIBS, with two differences. It starts a new
        /// m_WebS_Exceptions, and a missing document goes to that list and the event log instead of
        /// a message box. The cancel result gives the same outcomes: 0 and 1 are returned, and -1
        /// continues to the refund.
        /// </summary>
        private int Devolucao_WebS_SIBS1999(double valor, string tipo_ori, string numero_ori, string ano_ori, ref string id)
        {

            m_WebS_Exceptions = new List<Exception>();
            int retorno = 0;
            string transaction_id = "";
            string id_orig_tipo = "MBWAY";
            string id_orig_estado = "";

            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrManual(SQLServer, SQLDatabase, SQLLogin, SQLPassword);
            string idatetimesv_orig = "";
            try
            {

                conn.Open();
                SqlCommand cmdt = new SqlCommand();
                cmdt.Connection = conn;
                cmdt.CommandText = "SELECT EstadoJalridor, TransactionID, TransactionTipo, STransactionTimeStamp from ECU4_EPagamentos_Transactions Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                cmdt.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo_ori;
                cmdt.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = numero_ori;
                cmdt.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = ano_ori;
                SqlDataReader drt = cmdt.ExecuteReader();
                if (drt.Read())
                {
                    id_orig_tipo = drt["TransactionTipo"].ToString();
                    transaction_id = drt["TransactionID"].ToString();
                    id_orig_estado = drt["EstadoJalridor"].ToString();
                    idatetimesv_orig = drt["STransactionTimeStamp"].ToString();
                }
                else
                {
                    string texto = $"Documento Inexistente ({tipo_ori}{ano_ori}/{numero_ori})";
                    m_WebS_Exceptions.Add(new Exception(texto));
                    MainMod.WriteEventLog(new Exception(texto), "", "Devolucao_WebS_SIBS", "", System.Diagnostics.EventLogEntryType.Error);

                }
                drt.Close();
                drt.Dispose();

                if (!(transaction_id.Trim().Length > 0))
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        MainMod.UseMaster(conn);
                        conn.Close();
                    }
                    conn.Dispose();
                    retorno = 0;
                    return retorno;
                }

                string idempotencykey = Shrink_Guid();
                DateTime ServerDateTime = GetSQLServerDatetimeWS();

                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.Expect100Continue = false;
                try
                {
                    HttpClientHandler handler = new HttpClientHandler();
                    handler.UseCookies = false;
                    HttpClient client = new HttpClient(handler);
                    SIBSCancelPayment t = new SIBSCancelPayment();
                    t.merchant = new SIBSMerchant()
                    {
                        channel = "web",
                        merchantTransactionId = idempotencykey,
                        terminalId = TerminalID_SIBS
                    };
                    t.transaction = new SIBSTransaction_Cancel()
                    {
                        amount = new SIBSAmount()
                        {
                            currency = "EUR",
                            value = valor
                        },
                        description = $"Devolução {idempotencykey}",
                        originalTransaction = new SIBSOriginalTransaction()
                        {
                            id = transaction_id,
                            datetime = idatetimesv_orig
                        },
                        transactionTimestamp = ServerDateTime.ToString(m_dtformat)
                    };
                    JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                    var jsonview = jsSerializer.Serialize(t);

                    HttpRequestMessage request = new HttpRequestMessage
                    {
                        Method = HttpMethod.Post,
                        RequestUri = new Uri($"{Endpoint_SIBS}/api/v2/payments/{transaction_id}/refund"),
                        Headers =
                        {
                            {"Authorization", $"Bearer {Token_SIBS}" },
                        },
                        Content = new StringContent(jsonview)
                        {
                            Headers =
                            {
                                ContentType = new MediaTypeHeaderValue("application/json")
                            }
                        }
                    };
                    request.Headers.Add("X-IBM-Client-Id", ClientID_SIBS);

                    if (!id_orig_estado.Equals("1"))
                    {
                        // se o id_orig_estado<>1 temos que dar Cancelamento do movimento MBREF porque senão o cliente pode pagar na Entidade/Referência
                        // apos ser devolvido o pagamento
                        if (id_orig_tipo.Equals("MBREF"))
                        {
                            int r = Cancel_Payment_WebS_SIBS(transaction_id, idatetimesv_orig, tipo_ori, numero_ori, ano_ori, valor);
                            if (r >= 0)
                            {
                                return r;
                            }
                        }
                    }

                    Task<HttpResponseMessage> response = client.SendAsync(request);
                    try
                    {
                        Task<string> content = response.Result.Content.ReadAsStringAsync();
                        DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(SIBSPaymentStatus));
                        MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(content.Result));
                        SIBSPaymentStatus objResponse = (SIBSPaymentStatus)js.ReadObject(ms);

                        if (response.Result.StatusCode == HttpStatusCode.OK)
                        {
                            id = objResponse.transactionID;
                            SaveLog_Transactions("1", id_orig_tipo, ServerDateTime, id, tipo_ori, numero_ori, ano_ori, valor, "", "", "", "", idatetimesv_orig, 1, transaction_id, idempotencykey, "", "");
                            SaveLog_Transactions_Debug(id, "E", jsonview);
                            SaveLog_Transactions_Debug(id, "R", content.Result);

                            if (objResponse.paymentStatus.Equals("Success"))
                            {
                                retorno = 1;
                            }
                            else
                            {
                                m_WebS_Exceptions.Add(new Exception("Não foi possível efectuar a devolução."));
                                retorno = 0;
                            }

                        }
                        else
                        {
                            MainMod.WriteEventLog(new Exception(response.Result.ReasonPhrase), "Devolucao_WebS_SIBS", "", "", System.Diagnostics.EventLogEntryType.Error);
                            m_WebS_Exceptions.Add(new Exception(response.Result.ReasonPhrase));

                            if (id.Trim().Length > 0)
                            {
                                SaveLog_Transactions("1", id_orig_tipo, ServerDateTime, id, tipo_ori, numero_ori, ano_ori, valor, "", "", "", "", idatetimesv_orig, 1, transaction_id, idempotencykey, "", "");
                                SaveLog_Transactions_Debug(id, "R", content.Result);
                            }
                            else
                            {
                                if (content.Result != null)
                                {
                                    SaveLog_Transactions_Debug(transaction_id, "R", content.Result);
                                }
                                else
                                {
                                    SaveLog_Transactions_Debug(transaction_id, "R", "Sem resultado SIBS (body.result)");
                                }
                            }
                            retorno = 0;
                        }
                    }
                    finally
                    {
                        if (response != null) response.Dispose();
                    }

                }
                catch (Exception ex)
                {
                    MainMod.WriteEventLog(ex, "Devolucao_WebS_SIBS", "", "", System.Diagnostics.EventLogEntryType.Error);
                    m_WebS_Exceptions.Add(ex);
                    retorno = 0;
                }
            }
            catch (Exception ex)
            {
                retorno = 0;
                MainMod.WriteEventLog(ex, "Devolucao_WebS_SIBS", "", "", System.Diagnostics.EventLogEntryType.Error);
                m_WebS_Exceptions.Add(ex);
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

            return retorno;
        }

        /// <summary>
        /// Cancels a SIBS transaction and returns one of three codes. It returns 1 when a
        /// cancellation row for this id already exists or SIBS answers OK with Success. It returns
        /// -1 when the reply carries a transaction id but is not a successful cancel. It returns 0
        /// when the reply carries no id or the call fails. It assigns a new m_WebS_Exceptions at
        /// entry.
        /// </summary>
        private int Cancel_Payment_WebS_SIBS(string transaction_id, string transactiontimestamp, string tipo, string numero, string ano, double valor)
        {
            int retorno = 0;
            m_WebS_Exceptions = new List<Exception>();


            if (VerificaCancelamentoJaEfetuado(transaction_id))
            {
                return 1;
            }

            // merchantTransactionId is Tipo, then Ano, then "/" and Numero, so "FT", year Y and
            // "15" give "FT", Y, "/15". Empty arguments give "/".
            string tipodoc = $"{tipo}{ano}/{numero}";

            DateTime ServerDateTime = GetSQLServerDatetimeWS();

            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.Expect100Continue = false;
            try
            {
                HttpClientHandler handler = new HttpClientHandler();
                handler.UseCookies = false;
                HttpClient client = new HttpClient(handler);
                SIBSCancelPayment t = new SIBSCancelPayment();
                t.merchant = new SIBSMerchant()
                {
                    channel = "web",
                    merchantTransactionId = tipodoc,
                    terminalId = TerminalID_SIBS
                };
                t.transaction = new SIBSTransaction_Cancel()
                {
                    amount = new SIBSAmount()
                    {
                        currency = "EUR",
                        value = valor
                    },
                    description = "Cancelamento",
                    originalTransaction = new SIBSOriginalTransaction()
                    {
                        id = transaction_id,
                        datetime = transactiontimestamp
                    },
                    transactionTimestamp = ServerDateTime.ToString(m_dtformat)
                };
                JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                var jsonview = jsSerializer.Serialize(t);
                HttpRequestMessage request = new HttpRequestMessage
                {
                    Method = HttpMethod.Post,
                    RequestUri = new Uri($"{Endpoint_SIBS}/api/v2/payments/{transaction_id}/cancellation"),
                    Headers =
                    {
                        {"Authorization", $"Bearer {Token_SIBS}" },
                    },
                    Content = new StringContent(jsonview)
                    {
                        Headers =
                        {
                            ContentType = new MediaTypeHeaderValue("application/json")
                        }
                    }
                };
                request.Headers.Add("X-IBM-Client-Id", ClientID_SIBS);

                Task<HttpResponseMessage> responseC = client.SendAsync(request);
                try
                {
                    Task<string> contentC = responseC.Result.Content.ReadAsStringAsync();
                    DataContractJsonSerializer jsC = new DataContractJsonSerializer(typeof(SIBSPaymentStatus));
                    MemoryStream msC = new MemoryStream(Encoding.UTF8.GetBytes(contentC.Result));
                    // The body is parsed before the status check, so a non-JSON reply throws into
                    // the catch and returns 0.
                    SIBSPaymentStatus objResponseC = (SIBSPaymentStatus)jsC.ReadObject(msC);

                    string id_orig_tipo = "MBREF";
                    string id = "";
                    // A null parsed object makes this read throw. The exception is discarded and
                    // id stays empty, which leads to the 0 result below.
                    try
                    {
                        id = objResponseC.transactionID;
                    }
                    catch (Exception ex)
                    {
                        
                    }

                    if (responseC.Result.StatusCode == HttpStatusCode.OK)
                    {
                        if (objResponseC.paymentStatus.Equals("Success"))
                        {
                            // Cancellations are stored with OperacaoTipo "2" and EstadoJalridor
                            // "5", bypassing the status mapping. The stored TransactionID is the
                            // id SIBS returns for the cancel, while the original id goes into
                            // TransactionID_Rel.
                            SaveLog_Transactions("2", id_orig_tipo, ServerDateTime, id, tipo, numero, ano, valor, "", "",
                                objResponseC.paymentStatus, "", transactiontimestamp, 1, transaction_id, tipodoc, "", "", true, "5");
                            SaveLog_Transactions_Debug(id, "R", contentC.Result);
                            retorno = 1;
                            return retorno;
                        }
                    }

                    // With no id in the reply, the body is logged under the original id and 0 is
                    // returned. A reply that has an id but is not a successful cancel gives -1,
                    // which lets the refund callers go on to the refund.
                    if(id.Trim().Length == 0)
                    {
                        if (contentC.Result != null)
                        {
                            SaveLog_Transactions_Debug(transaction_id, "R", contentC.Result);
                        }
                        else
                        {
                            SaveLog_Transactions_Debug(transaction_id, "R", "Sem resultado SIBS (body.result)");
                        }
                        m_WebS_Exceptions.Add(new System.Exception("Não foi possível cancelar!"));
                        retorno = 0;
                    }
                    else
                    {
                        retorno = -1;
                    }
                }
                finally
                {
                    if (responseC != null) responseC.Dispose();
                }
            }
            catch (Exception ex)
            {
                MainMod.WriteEventLog(ex, "CSIBSGateway_Payment", "Cancel_Payment", "", System.Diagnostics.EventLogEntryType.Error);
                m_WebS_Exceptions.Add(ex);
                retorno = 0;
            }
            return retorno;
        }

        /// <summary>
        /// True when a cancellation row (OperacaoTipo "2") has this TransactionID. A database error
        /// is logged and returns false, so the cancel is attempted.
        /// </summary>
        public bool VerificaCancelamentoJaEfetuado(string transaction_id)
        {
            bool retorno = false;
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrManual(SQLServer, SQLDatabase, SQLLogin, SQLPassword);
            try
            {
                conn.Open();
                SqlCommand cmdt = new SqlCommand();
                cmdt.Connection = conn;
                cmdt.CommandText = "Select top 1 NumRegisto,TransactionID from ECU4_EPagamentos_Transactions WHERE transactionid=@transactionid  and operacaotipo='2'";
                cmdt.Parameters.Add("@transactionid", SqlDbType.VarChar).Value = transaction_id;
                SqlDataReader dr = cmdt.ExecuteReader();
                retorno = dr.Read();
                dr.Close();
            }
            catch (Exception ex)
            {
                MainMod.WriteEventLog(ex, "JalridorComUtils4_EPagamentos", "CheckTipoNumeroAno_Transaction", "", System.Diagnostics.EventLogEntryType.Error);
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
            return retorno;
        }

        /// <summary>
        /// Marks every IfThenPay row with this TransactionID as refunded. LastStatus and
        /// EstadoJalridor are left unchanged.
        /// </summary>
        public void SaveLog_UpdateTransaction_Devolucao_IFTP(string transactionid)
        {
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrManual(SQLServer, SQLDatabase, SQLLogin, SQLPassword);
            try
            {
                conn.Open();
                SqlCommand cmdt = new SqlCommand();
                cmdt.Connection = conn;
                cmdt.CommandText = "UPDATE ECU4_EPagamentos_Transactions SET Devolvido=@devolvido Where Provider=2 and TransactionID=@transactionid ";
                cmdt.Parameters.Add("@devolvido", SqlDbType.VarChar, 1).Value = "1";
                cmdt.Parameters.Add("@TransactionID", SqlDbType.VarChar, 50).Value = transactionid;
                cmdt.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                MainMod.WriteEventLog(ex, "JalridorComUtils4_EPagamentos", "SaveLog_UpdateTransaction_Devolucao_IFTP", "", System.Diagnostics.EventLogEntryType.Error);
                if (!m_NOForms)
                {
                    MessageBox.Show(ex.Message, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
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

        /// <summary>
        /// Both overloads report whether the document has any transaction row, placeholders
        /// included. The ref overload also returns that row's TransactionID. Errors are logged and
        /// return false.
        /// </summary>
        public bool CheckTipoNumeroAno_Transaction(string tipo, string numero, string ano)
        {
            string transaction_id = "";
            return CheckTipoNumeroAno_Transaction0(tipo, numero, ano, ref transaction_id);
        }

        public bool CheckTipoNumeroAno_Transaction(string tipo, string numero, string ano, ref string transaction_id)
        {
            return CheckTipoNumeroAno_Transaction0(tipo, numero, ano, ref transaction_id);
        }

        private bool CheckTipoNumeroAno_Transaction0(string tipo, string numero, string ano, ref string transaction_id)
        {
            bool retorno = false;
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrManual(SQLServer, SQLDatabase, SQLLogin, SQLPassword);
            try
            {
                conn.Open();
                SqlCommand cmdt = new SqlCommand();
                cmdt.Connection = conn;
                cmdt.CommandText = "Select top 1 NumRegisto,TransactionID from ECU4_EPagamentos_Transactions WHERE Tipo=@tipo and Numero=@numero and ano=@ano ";
                cmdt.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
                cmdt.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = numero;
                cmdt.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = ano;
                SqlDataReader dr = cmdt.ExecuteReader();
                retorno = dr.Read();
                if (retorno)
                {
                    transaction_id = dr["TransactionID"].ToString();
                }
                dr.Close();
            }
            catch (Exception ex)
            {
                MainMod.WriteEventLog(ex, "JalridorComUtils4_EPagamentos", "CheckTipoNumeroAno_Transaction", "", System.Diagnostics.EventLogEntryType.Error);
                if (!m_NOForms)
                {
                    MessageBox.Show(ex.Message, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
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
            return retorno;
        }

        /// <summary>
        /// Guid's default format is 36 characters with four dashes, so this returns 32 lowercase
        /// hex characters.
        /// </summary>
        private string Shrink_Guid()
        {
            return Guid.NewGuid().ToString().Replace("-", "");
        }

        /// <summary>
        /// Returns the newest callback-notification status for an id, where newest means the
        /// highest numregisto. The column depends on the provider: SIBS_PaymentStatus for provider
        /// 1 and IFTP_Status otherwise. laststatus is set only when a row exists, and a NULL status
        /// reads as "".
        /// </summary>
        private bool Check_IF_CallbackResponse(string transaction_id, ref string laststatus)
        {
            bool retorno = false;
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrManual(SQLServer, SQLDatabase, SQLLogin, SQLPassword);
            try
            {
                conn.Open();
                SqlCommand cmd1 = new SqlCommand();
                cmd1.Connection = conn;
                if (Provider == 1)
                {
                    cmd1.CommandText = "SELECT TOP 1 SIBS_PaymentStatus AS STATUS FROM ECU4_EPagamentos_CallbackNotifications WHERE SIBS_TransactionID=@id " +
                                       " ORDER BY numregisto DESC";
                }
                else
                {
                    cmd1.CommandText = "SELECT TOP 1 IFTP_Status as STATUS FROM ECU4_EPagamentos_CallbackNotifications WHERE IFTP_TransactionID=@id " +
                                       "ORDER BY numregisto DESC";
                }

                cmd1.Parameters.Add("@id", SqlDbType.VarChar, 50).Value = transaction_id;
                SqlDataReader dr = cmd1.ExecuteReader();
                retorno = dr.Read();
                if (retorno)
                {
                    laststatus = dr["STATUS"].ToString();
                }
                dr.Close();
            }
            catch (Exception ex)
            {
                MainMod.WriteEventLog(ex, "JalridorComUtils4_EPagamentos", "Check_IF_CallbackResponse", "", System.Diagnostics.EventLogEntryType.Error);
                if (!m_NOForms)
                {
                    MessageBox.Show(ex.Message, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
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
            return retorno;
        }

        /// <summary>
        /// Inserts one transaction row. For SIBS, it first deletes this document's placeholder MB
        /// reference rows that have no TransactionID, so a successful retry replaces the failed
        /// attempt. The row's EstadoJalridor comes from LastStatus unless isCancelamento supplies it
        /// directly.
        /// </summary>
        public void SaveLog_Transactions(string OperacaoTipo, string TransactionTipo, DateTime data,
                                            string ID, string Tipo, string Numero, string Ano, double Valor, string Entidade_MB,
                                            string Referencia_MB, string LastStatus, string Referencia_MB_Validade, string STransactionTimeStamp,
            int Devolucao, string TransactionId_Rel, string RefLoc, string DataDoc, string DataValidade, bool isCancelamento = false, string cancelamento_elsifstatus = "")
        {
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrManual(SQLServer, SQLDatabase, SQLLogin, SQLPassword);
            try
            {
                conn.Open();
                string sqld = "";
                SqlCommand cmd1 = new SqlCommand();
                cmd1.Connection = conn;
                // This delete runs before every SIBS insert, whatever the inserted type. A real
                // row written after a failed attempt therefore replaces the empty placeholder of
                // the same document.
                if (Provider == 1)
                {
                    cmd1.Parameters.Clear();
                    cmd1.CommandText = "Delete from ECU4_EPagamentos_Transactions WHERE Provider=1 and TransactionTipo='MBREF' " +
                                       "and isnull(transactionid,'')='' and tipo=@tipo and numero=@numero and ano=@ano ";
                    cmd1.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = Tipo;
                    cmd1.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = Numero;
                    cmd1.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = Ano;
                    cmd1.ExecuteNonQuery();
                }

                cmd1.Parameters.Clear();
                cmd1.CommandText = "Insert into ECU4_EPagamentos_Transactions (DataDoc, DataValidade, RefLoc, Provider, OperacaoTipo,Tipo,Numero,Ano,TransactionTipo,TransactionDate,TransactionID,Valor," +
                    " Entidade_MB, Referencia_MB, LastStatus, EstadoJalridor, Referencia_MB_Validade, STransactionTimeStamp, Devolucao, TransactionID_Rel) " +
                    "VALUES(@DataDoc, @DataValidade, @RefLoc, @Provider, @OperacaoTipo,@Tipo,@Numero,@Ano,@TransactionTipo, @TransactionDate,@TransactionID,@Valor," +
                    "@Entidade_MB, @Referencia_MB, @LastStatus, @EstadoJalridor, @Referencia_MB_Validade,@STransactionTimeStamp, @Devolucao, @TransactionID_Rel) ";
                cmd1.Parameters.Add("@RefLoc", SqlDbType.VarChar, 30).Value = RefLoc;
                cmd1.Parameters.Add("@Provider", SqlDbType.SmallInt).Value = Provider;
                cmd1.Parameters.Add("@OperacaoTipo", SqlDbType.VarChar, 1).Value = OperacaoTipo;
                cmd1.Parameters.Add("@TransactionTipo", SqlDbType.VarChar, 10).Value = TransactionTipo;
                cmd1.Parameters.Add("@TransactionDate", SqlDbType.DateTime).Value = data;
                cmd1.Parameters.Add("@TransactionID", SqlDbType.VarChar, 50).Value = ID;
                cmd1.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                cmd1.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                cmd1.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
                // The double amount is sent as money, which keeps four decimal places.
                cmd1.Parameters.Add("@Valor", SqlDbType.Money).Value = Valor;
                cmd1.Parameters.Add("@Entidade_MB", SqlDbType.VarChar, 10).Value = Entidade_MB;
                cmd1.Parameters.Add("@Referencia_MB", SqlDbType.VarChar, 20).Value = Referencia_MB;
                cmd1.Parameters.Add("@LastStatus", SqlDbType.VarChar, 20).Value = LastStatus;

                if (isCancelamento)
                {
                    cmd1.Parameters.Add("@EstadoJalridor", SqlDbType.VarChar, 1).Value = cancelamento_elsifstatus; // transacao diferente que faz anulacao (para nao escrever alert direto)
                }
                else
                {
                    cmd1.Parameters.Add("@EstadoJalridor", SqlDbType.VarChar, 1).Value = Converte_LastStatus2JALRIDOR(LastStatus);
                }
                cmd1.Parameters.Add("@Referencia_MB_Validade", SqlDbType.VarChar, 30).Value = Referencia_MB_Validade;
                cmd1.Parameters.Add("@STransactionTimeStamp", SqlDbType.VarChar, 30).Value = STransactionTimeStamp;
                cmd1.Parameters.Add("@Devolucao", SqlDbType.SmallInt).Value = Devolucao;
                cmd1.Parameters.Add("@TransactionID_Rel", SqlDbType.VarChar, 50).Value = TransactionId_Rel;
                cmd1.Parameters.Add("@DataDoc", SqlDbType.VarChar, 10).Value = DataDoc;
                cmd1.Parameters.Add("@DataValidade", SqlDbType.VarChar, 10).Value = DataValidade;
                cmd1.ExecuteNonQuery();
                cmd1.Dispose();

                // antes de dizer que a referência esta paga activa, Verificar se já existe alguma transação do IF no esquema CallbackNotifications e dar prioridade ao
                // estado registado nessa tabela. Note-se que esse estado/LastStatus tb poderá ser atualizado pelo proprio WebUpdate do IF...
                // no futuro mais do que 1 request pode ser efectuado ao IF
                // como sabemos lá a ordem pelo qual os requestes chegam e conforme a NotificationService é efectuada o registo na tabela
                // CallbackNotifications pode ser alterada.

                string id_laststatus = "";
                // A callback recorded before this row existed overrides the inserted status. For
                // example, a stored notification saying Success turns a freshly inserted Pending
                // row into Success and state "1". Empty stored statuses are ignored.
                bool x = Check_IF_CallbackResponse(ID, ref id_laststatus);
                if (x)
                {
                    if (id_laststatus.Trim().Length > 0)
                    {
                        UpdateLastStatus(ID, id_laststatus);
                    }
                }
            }
            catch (Exception ex)
            {
                MainMod.WriteEventLog(ex, "JalridorComUtils4_EPagamentos", "SaveLog_Transactions", "", System.Diagnostics.EventLogEntryType.Error);
                if (!m_NOForms)
                {
                    MessageBox.Show(ex.Message, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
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

        /// <summary>
        /// Stores one raw body, with TransTipo "E" for a body sent and "R" for a body received,
        /// stamped with the server's getdate().
        /// </summary>
        public void SaveLog_Transactions_Debug(string TransID,
                                            string TransTipo, string Buffer)
        {
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrManual(SQLServer, SQLDatabase, SQLLogin, SQLPassword);
            try
            {
                conn.Open();
                SqlCommand cmd1 = new SqlCommand();
                cmd1.Connection = conn;

                cmd1.CommandText = "Insert into ECU4_EPagamentos_Transactions_Debug (Provider, TransactionDate,TransactionID,TransactionTipo,TransactionData) VALUES(@Provider, getdate(),@TransactionID,@TransactionTipo,@TransactionData) ";
                cmd1.Parameters.Add("@Provider", SqlDbType.SmallInt).Value = Provider;
                cmd1.Parameters.Add("@TransactionID", SqlDbType.VarChar, 50).Value = TransID;
                cmd1.Parameters.Add("@TransactionTipo", SqlDbType.VarChar, 3).Value = TransTipo;
                cmd1.Parameters.Add("@TransactionData", SqlDbType.Text).Value = Buffer;
                cmd1.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                MainMod.WriteEventLog(ex, "JalridorComUtils4_EPagamentos", "SaveLog_Transactions_Debug", "", System.Diagnostics.EventLogEntryType.Error);
                if (!m_NOForms)
                {
                    MessageBox.Show(ex.Message, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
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

        /// <summary>
        /// The one-argument form passes an empty TENT, which for IfThenPay selects the MB reference
        /// branch of the query.
        /// </summary>
        public string Get_Payment_Status_TID(string transaction_id)
        {
            return Get_Payment_Status_TID_0("", transaction_id);
        }

        public string Get_Payment_Status_TID(string TENT, string transaction_id)
        {
            return Get_Payment_Status_TID_0(TENT, transaction_id);
        }

        /// <summary>
        /// Dispatches on m_provider. TENT matters only to IfThenPay, and an unknown provider gives
        /// "".
        /// </summary>
        private string Get_Payment_Status_TID_0(string TENT, string transaction_id)
        {
            if (m_provider == 1)
            {
                return Get_Payment_Status_TID_SIBS(transaction_id);
            }
            else if (m_provider == 2)
            {
                return Get_Payment_Status_TID_IFTP(TENT, transaction_id);
            }
            else return "";
        }

        /// <summary>
        /// Asks the SIBS gateway for a transaction's status. A reply that parses is logged first.
        /// An OK reply returns paymentStatus and stores it through UpdateLastStatus, while any
        /// other reply returns returnStatus.statusMsg without storing it. Exceptions are logged and
        /// rethrown to the caller.
        /// </summary>
        private string Get_Payment_Status_TID_SIBS(string transaction_id)
        {
            string retorno = "";

            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.Expect100Continue = false;
            try
            {
                HttpClientHandler handler = new HttpClientHandler();
                handler.UseCookies = false;
                HttpClient client = new HttpClient(handler);
                HttpRequestMessage request = new HttpRequestMessage
                {
                    Method = HttpMethod.Get,
                    RequestUri = new Uri($"{m_endpoint_SIBS}/api/v2/payments/{transaction_id}/status"),
                    Headers =
                    {
                        {"Authorization", $"Bearer {m_Bearer_Token_SIBS}" },
                    },
                };
                request.Headers.Add("X-IBM-Client-Id", m_ClientID_SIBS);
                Task<HttpResponseMessage> response = client.SendAsync(request);
                try
                {
                    Task<string> content = response.Result.Content.ReadAsStringAsync();
                    DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(SIBSPaymentStatus));
                    MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(content.Result));
                    SIBSPaymentStatus objResponse = (SIBSPaymentStatus)js.ReadObject(ms);

                    SaveLog_Transactions_Debug(transaction_id, "R", content.Result);

                    if (response.Result.StatusCode == HttpStatusCode.OK)
                    {
                        retorno = objResponse.paymentStatus;
                        UpdateLastStatus(transaction_id, retorno);
                    }
                    else
                    {
                        retorno = objResponse.returnStatus.statusMsg;
                    }
                }
                finally
                {
                    if (response != null) response.Dispose();
                }
            }
            catch (Exception ex)
            {
                MainMod.WriteEventLog(ex, "JalridorComUtils4_EPagamentos", "Get_Payment_Status_TID_SIBS", "", System.Diagnostics.EventLogEntryType.Error);
                throw ex;
            }


            return retorno;
        }

        /// <summary>
        /// Asks IfThenPay's getPayments whether a request was paid and returns the CodigoErro text.
        /// The reference sent is RefLoc for MBWAY or Referencia_MB otherwise, taken from the local
        /// row with this id and provider. The result defaults to "1" and stays so when the request
        /// fails or the reply has no CodigoErro. A missing local row only leaves the referencia
        /// empty.
        /// </summary>
        public string Get_Payment_Status_TID_IFTP(string TENT, string transaction_id)
        {
            string retorno = "1";
            string ref_escolhido = "";
            string lastreference_used_to_pay = "";

            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrManual(SQLServer, SQLDatabase, SQLLogin, SQLPassword);
            try
            {
                conn.Open();
                SqlCommand cmd1 = new SqlCommand();
                cmd1.Connection = conn;
                // isnull turns NULL columns into "", so the query string gets an empty referencia
                // rather than the text of a NULL.
                cmd1.CommandText = "Select isnull(referencia_mb,'') as referencia_mb, isnull(RefLoc,'') as RefLoc from ECU4_EPagamentos_Transactions Where TransactionID=@TransactionID and Provider=@Provider ";
                cmd1.Parameters.Add("@Provider", SqlDbType.SmallInt).Value = Provider;
                cmd1.Parameters.Add("@TransactionID", SqlDbType.VarChar, 50).Value = transaction_id;
                SqlDataReader dr = cmd1.ExecuteReader();
                if (dr.Read())
                {
                    ref_escolhido = dr["RefLoc"].ToString();
                    lastreference_used_to_pay = dr["referencia_mb"].ToString();
                }
                dr.Close();
            }
            catch (Exception ex)
            {
                MainMod.WriteEventLog(ex, "JalridorComUtils4_EPagamentos", "Get_Payment_Status_TID_IFTP", "", System.Diagnostics.EventLogEntryType.Error);
                if (!m_NOForms)
                {
                    MessageBox.Show(ex.Message, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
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


            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.Expect100Continue = false;
            try
            {
                HttpClientHandler handler = new HttpClientHandler();
                handler.UseCookies = false;
                HttpClient client = new HttpClient(handler);
                string weburl_request = "";
                if (TENT.Equals("MBWAY"))
                {
                    // The MBWAY status check uses the MB WAY key as subentidade and RefLoc as
                    // referencia. Any other TENT uses the MB key and Referencia_MB. TENT itself is
                    // sent as entidade, and the values go into the query string as they are, with
                    // no encoding.
                    weburl_request = $"{m_endpoint_con_IFTP}/getPayments?chavebackoffice={m_backofficekey_IFTP}&entidade={TENT}&subentidade={m_mbwaykey_IFTP}&referencia={ref_escolhido}&sandbox=0&valor=&dtHrInicio=&dtHrFim=";
                }
                else
                {
                    weburl_request = $"{m_endpoint_con_IFTP}/getPayments?chavebackoffice={m_backofficekey_IFTP}&entidade={TENT}&subentidade={m_mbkey_IFTP}&referencia={lastreference_used_to_pay}&sandbox=0&valor=&dtHrInicio=&dtHrFim=";
                }

                HttpRequestMessage request = new HttpRequestMessage
                {
                    Method = HttpMethod.Get,
                    RequestUri = new Uri(weburl_request),
                };

                Task<HttpResponseMessage> response = client.SendAsync(request);
                try
                {
                    Task<string> content = response.Result.Content.ReadAsStringAsync();
                    XmlDocument xD = new XmlDocument();
                    // A null XmlResolver stops LoadXml from fetching external resources referenced
                    // by the reply.
                    xD.XmlResolver = null;
                    xD.LoadXml(content.Result);
                    XmlNodeList cel = xD.GetElementsByTagName("CodigoErro");
                    XmlNodeList mel = xD.GetElementsByTagName("MensagemErro");

                    if (cel.Count > 0)
                    {
                        // Only the first CodigoErro element counts.
                        retorno = cel[0].InnerText;
                    }
                }
                finally
                {
                    if (response != null) response.Dispose();
                }

            }
            catch (Exception ex)
            {
                MainMod.WriteEventLog(ex, "JalridorComUtils4_EPagamentos", "Get_Payment_Status_TID_IFTP", "", System.Diagnostics.EventLogEntryType.Error);
            }


            return retorno;
        }

        /// <summary>
        /// Writes the new status only when it differs from the current one and the row is not
        /// already in state "1". Paid rows therefore never regress, for example from Success back
        /// to Pending. Rows whose EstadoJalridor or LastStatus is NULL are not matched by the
        /// &lt;&gt; comparisons. It returns 1 when the statement runs, even if no rows change.
        /// </summary>
        public int UpdateLastStatus(string transactionID, string status)
        {
            int retorno = 0;
            m_lastError = "";
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrManual(SQLServer, SQLDatabase, SQLLogin, SQLPassword);
            try
            {
                conn.Open();

                SqlCommand cmd1 = new SqlCommand();
                cmd1.Connection = conn;
                cmd1.CommandText = "UPDATE ECU4_EPagamentos_Transactions set LastStatus=@laststatus, EstadoJalridor=@estadoelsif " +
                    "WHERE Provider=@Provider and TransactionID=@transactionID and EstadoJalridor<>'1' and LastStatus<>@laststatus ";
                cmd1.Parameters.Add("@laststatus", SqlDbType.VarChar, 20).Value = status;
                // The new EstadoJalridor comes from the same mapping, so Success or PAGO move the
                // row to "1", after which it no longer matches this update.
                cmd1.Parameters.Add("@estadoelsif", SqlDbType.VarChar, 1).Value = Converte_LastStatus2JALRIDOR(status);
                cmd1.Parameters.Add("@transactionID", SqlDbType.VarChar, 50).Value = transactionID;
                // Filtering on m_provider leaves rows of the other provider untouched.
                cmd1.Parameters.Add("@Provider", SqlDbType.SmallInt).Value = m_provider;
                cmd1.ExecuteNonQuery();
                retorno = 1;
            }
            catch (Exception ex)
            {
                retorno = 0;
                m_lastError = ex.Message;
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

            return retorno;
        }
        
        /// <summary>
        /// Asks the local webhook service for the last status it saw for this transaction and
        /// terminal. It returns statusMsg, or "" when the reply parses to null, and passes the
        /// result to UpdateLastStatus, so each poll also updates the row. Exceptions are logged and
        /// rethrown, which ends the MB WAY waits through their catch.
        /// </summary>
        public string Get_Payment_Status_LocalWebHook_TID_SIBS(string transaction_id)
        {
            string retorno = "";

            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.Expect100Continue = false;
            try
            {
                HttpClientHandler handler = new HttpClientHandler();
                handler.UseCookies = false;
                HttpClient client = new HttpClient(handler);
                HttpRequestMessage request = new HttpRequestMessage
                {
                    Method = HttpMethod.Get,
                    RequestUri = new Uri($"{m_webhookendpoint_SIBS}/sgwchecktransaction/{transaction_id}/{m_TerminalID_SIBS}"),
                };

                Task<HttpResponseMessage> response = client.SendAsync(request);
                try
                {
                    Task<string> content = response.Result.Content.ReadAsStringAsync();
                    DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(SGWCheckTransactionRET));
                    MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(content.Result));
                    SGWCheckTransactionRET objResponse = (SGWCheckTransactionRET)js.ReadObject(ms);
                    if (objResponse != null)
                    {
                        retorno = objResponse.statusMsg;
                    }
                    UpdateLastStatus(transaction_id, retorno);
                }
                finally
                {
                    if (response != null) response.Dispose();
                }
            }
            catch (Exception ex)
            {
                MainMod.WriteEventLog(ex, "JalridorComUtils4_EPagamentos", "Get_Payment_Status_LocalWebHook_TID", "", System.Diagnostics.EventLogEntryType.Error);
                throw ex;
            }


            return retorno;
        }

        /// <summary>
        /// Shows the history filter form. On OK every ref argument receives the form's values and
        /// Imprime becomes true. Otherwise only Imprime changes, to false.
        /// </summary>
        public void Historico(ref bool Imprime, ref string DataIni, ref string DataFim, ref string Tipo, ref string Numero, ref string Ano,
                                ref string TipoTransa, ref string Estado, ref bool refincompletas, ref int provider)
        {
            cEPagamentos_Historico frm = new cEPagamentos_Historico(this);
            frm.ShowDialog();
            if (frm.DialogResult == DialogResult.OK)
            {
                Imprime = true;
                DataIni = frm.X_DataIni;
                DataFim = frm.X_DataFim;
                Tipo = frm.X_Tipo;
                Numero = frm.X_Numero;
                Ano = frm.X_Ano;
                TipoTransa = frm.X_TipoTransa;
                Estado = frm.X_Estado;
                refincompletas = frm.X_RefIncompletas;
                provider = frm.X_Provider;
            }
            else
            {
                Imprime = false;
            }
            frm.Close();
            frm.Dispose();
        }

        /// <summary>
        /// Paid means status "Success" for SIBS and CodigoErro "0" for IfThenPay. Unknown providers
        /// give false.
        /// </summary>
        public bool Transacao_Paga(string tipo, string numero, string ano, bool forcewebcheck)
        {
            string retorno;
            if (m_provider == 1)
            {
                retorno = Get_Payment_Status_TNA_SIBS(tipo, numero, ano, forcewebcheck);
                return retorno.Equals("Success");
            }
            else if (m_provider == 2)
            {
                retorno = Get_Payment_Status_TNA_IFTP(tipo, numero, ano, forcewebcheck);
                return retorno.Equals("0");
            }
            else return false;
        }

        /// <summary>
        /// Status of a document's SIBS transaction. Final statuses (Success, Declined, DEVOLVIDO,
        /// PAGO) come from the stored row without a network call. Otherwise, an MB reference past
        /// its validity or a true forceWEBCheck triggers a direct gateway query, and anything else
        /// asks the local webhook service. It returns "" when there is no transaction id or on
        /// error.
        /// </summary>
        private string Get_Payment_Status_TNA_SIBS(string tipo, string numero, string ano, bool forceWEBCheck)
        {
            string retorno = "";

            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrManual(SQLServer, SQLDatabase, SQLLogin, SQLPassword);
            try
            {
                string transaction_id = "";
                string referencia_mb_validade = "";
                string hora_atual = "";
                bool Foi_Gerada_Referencia_Multibanco = false;
                string laststatus = "";
                conn.Open();
                SqlCommand cmd1 = new SqlCommand();
                cmd1.Connection = conn;
                // getdate() comes back with the row, so the expiry test compares against the
                // server clock rather than this machine's clock.
                cmd1.CommandText = "SELECT getdate() as agora,TransactionID, TransactionTipo, Referencia_MB_Validade, LastStatus from ECU4_EPagamentos_Transactions " +
                    "Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                cmd1.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
                cmd1.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = numero;
                cmd1.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = ano;
                SqlDataReader dr = cmd1.ExecuteReader();
                if (dr.Read())
                {
                    transaction_id = dr["TransactionID"].ToString();
                    referencia_mb_validade = dr["Referencia_MB_Validade"].ToString();
                    hora_atual = dr["agora"].ToString();
                    Foi_Gerada_Referencia_Multibanco = dr["TransactionTipo"].ToString().Equals("MBREF");
                    laststatus = dr["LastStatus"].ToString();
                }
                dr.Close();
                dr.Dispose();
                if (transaction_id.Trim().Length > 0)
                {
                    if ((laststatus.Equals(("Success"))) || (laststatus.Equals(("Declined"))) || (laststatus.Equals(("DEVOLVIDO"))) || (laststatus.Equals(("PAGO"))))
                    {
                        retorno = laststatus;
                    }
                    else
                    {
                        if (Foi_Gerada_Referencia_Multibanco)
                        {// verificar se ja expirou 
                            DateTime dref = MainMod.drDateTime(referencia_mb_validade);
                            DateTime dagora = MainMod.drDateTime(hora_atual);
                            TimeSpan ts = dagora - dref;
                            // ts is server time minus validity, so zero or more seconds means the
                            // reference has expired. A validity one minute in the past gives 60
                            // and forces the direct check.
                            if (ts.TotalSeconds >= 0)
                            {
                                forceWEBCheck = true;
                            }
                        }

                        if (forceWEBCheck)
                        {
                            retorno = Get_Payment_Status_TID(transaction_id);
                            // A one-second pause follows each direct check before the method
                            // returns.
                            System.Threading.Thread.Sleep(1000);
                        }
                        else
                        {
                            retorno = Get_Payment_Status_LocalWebHook_TID_SIBS(transaction_id);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                retorno = "";
                MainMod.WriteEventLog(ex, "JalridorComUtils4_EPagamentos", "Get_Payment_Status_TNA", "", System.Diagnostics.EventLogEntryType.Error);
                if (!m_NOForms)
                {
                    MessageBox.Show(ex.Message, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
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

            return retorno;
        }

        /// <summary>
        /// Status of a document's IfThenPay transaction in getPayments terms. From the stored row,
        /// DEVOLVIDO returns "1" and PAGO returns "0". An MB reference is otherwise checked at
        /// once, whatever its validity, and stored as PAGO when paid. An MB WAY row in any other
        /// state returns "" without a network call.
        /// </summary>
        private string Get_Payment_Status_TNA_IFTP(string tipo, string numero, string ano, bool forceWEBCheck)
        {
            string retorno = "";

            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = MainMod.ConnStrManual(SQLServer, SQLDatabase, SQLLogin, SQLPassword);
            try
            {
                string transaction_id = "";
                string referencia_mb_validade = "";
                string hora_atual = "";
                bool Foi_Gerada_Referencia_Multibanco = false;
                string laststatus = "";

                conn.Open();
                SqlCommand cmd1 = new SqlCommand();
                cmd1.Connection = conn;
                cmd1.CommandText = "SELECT getdate() as agora,TransactionID, TransactionTipo, Referencia_MB_Validade, LastStatus from ECU4_EPagamentos_Transactions " +
                    "Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                cmd1.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
                cmd1.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = numero;
                cmd1.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = ano;
                SqlDataReader dr = cmd1.ExecuteReader();
                if (dr.Read())
                {
                    transaction_id = dr["TransactionID"].ToString();
                    Foi_Gerada_Referencia_Multibanco = dr["TransactionTipo"].ToString().Equals("MBREF");
                    laststatus = dr["LastStatus"].ToString();
                }
                dr.Close();
                dr.Dispose();
                if (transaction_id.Trim().Length > 0)
                {
                    if (laststatus.Equals("DEVOLVIDO"))
                    {
                        return "1";
                    }

                    if (laststatus.Equals("PAGO"))
                    {
                        return "0";
                    }
                    // Ao contrario do sibsgateway, este não tem um webhook para quando algo é pago,
                    // logo é preciso perguntar se está pago.


                    if (Foi_Gerada_Referencia_Multibanco)
                    {
                        // não é preciso verificar aqui a validade... se por exemplo o cliente carrega no botao Verificar Pag
                        // queremos verificar de imediato
                        retorno = Get_Payment_Status_TID_IFTP("MB", transaction_id);
                        // Storing PAGO sets state "1", so later calls return "0" from the row
                        // without asking IfThenPay.
                        if (retorno.Equals("0"))
                        {
                            UpdateLastStatus(transaction_id, "PAGO");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                retorno = "";
                MainMod.WriteEventLog(ex, "JalridorComUtils4_EPagamentos", "Get_Payment_Status_TNA", "", System.Diagnostics.EventLogEntryType.Error);
                if (!m_NOForms)
                {
                    MessageBox.Show(ex.Message, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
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

            return retorno;
        }
    }
}
