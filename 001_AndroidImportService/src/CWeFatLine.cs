using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Web.Script.Serialization;

namespace AndroidImportService
{
    /// <summary>
    /// Mobile invoicing module behind the WEFATLINE operations of AndroidImport. Every operation
    /// works on the ERP database given by the caller (the wrapper has already decrypted the
    /// passwords) through the business class, and answers text: "exp_..." for a
    /// refusal or an error, otherwise the operation's data (JSON of the DTO it fills, or
    /// "iERRO>sERRO~cabecalho¿linhas" for the lookups).
    /// </summary>
    public partial class CWeFatLine
    {
        /// <summary>
        /// Licence application id of the module. CLock passes it to the licence class's Init_ConfigManual
        /// and LogAcesso; its RegistaPosto names the seat of this id by the terminal id
        /// ("UTIL_" + user) that CLock sends.
        /// </summary>
        public static readonly string APP_ID = "WEF963";

        /// <summary>Pass-phrase of the operations that read (the export code of the service).</summary>
        private const string PP_LEITURA = "142536";
        /// <summary>Pass-phrase of the operations that write lines or master data (the import code).</summary>
        private const int PP_GRAVACAO = 451263;

        private const string FORM_CAPTION = "WeFatLine - Faturação de Clientes";

        #region Apoio

        private static bool PassaPP(string pp)
        {
            return pp != null && pp.Equals(PP_LEITURA);
        }

        private static bool PassaPP(int pp)
        {
            return pp == PP_GRAVACAO;
        }

        private static SqlConnection AbreLigacao(string s, string db, string u, string p)
        {
            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            conn.Open();
            return conn;
        }

        private static void FechaLigacao(SqlConnection conn)
        {
            if (conn == null)
            {
                return;
            }
            try
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the business class for this database and user; throws when Init fails, so the
        /// caller answers "exp_".
        /// </summary>
        private static FenraTroGest IniciaGest(string s, string db, string u, string p, string utilizador)
        {
            FenraTroGest eg = new FenraTroGest();
            if (!eg.Init(s, db, u, p, utilizador, MainMod.assembly))
            {
                throw new Exception("Não foi possível ler os parâmetros da empresa!");
            }
            return eg;
        }

        /// <summary>
        /// Runs one read operation: checks the pass-phrase, opens the connection and turns any
        /// error into "exp_" (a message of the business class that already has it keeps one).
        /// </summary>
        private static string Executa(string pp, string s, string db, string u, string p, Func<SqlConnection, string> trabalho)
        {
            return ExecutaCom(pp, s, db, u, p, trabalho, msg => msg, ex => ex.Message.StartsWith("exp_") ? ex.Message : string.Format("exp_{0}", ex.Message));
        }

        /// <summary>Same as Executa for the operations that answer a DataSet.</summary>
        private static DataSet ExecutaDS(string pp, string s, string db, string u, string p, Func<SqlConnection, DataSet> trabalho)
        {
            return ExecutaCom(pp, s, db, u, p, trabalho, DataSetErro, ex => DataSetErro(string.Format("exp_{0}", ex.Message)));
        }

        /// <summary>Same as Executa for the lookups (RespostaLista): a refusal or an error answers RespostaErro.</summary>
        private static string ExecutaLista(string pp, string s, string db, string u, string p, Func<SqlConnection, string> trabalho)
        {
            return ExecutaCom(pp, s, db, u, p, trabalho, RespostaErro, ex => RespostaErro(ex.Message));
        }

        /// <summary>Executa with the business class opened for the user (IniciaGest) before trabalho.</summary>
        private static string Executa(string pp, string s, string db, string u, string p, string utilizador, Func<SqlConnection, FenraTroGest, string> trabalho)
        {
            return Executa(pp, s, db, u, p, conn => trabalho(conn, IniciaGest(s, db, u, p, utilizador)));
        }

        /// <summary>ExecutaDS with the business class opened for the user (IniciaGest) before trabalho.</summary>
        private static DataSet ExecutaDS(string pp, string s, string db, string u, string p, string utilizador, Func<SqlConnection, FenraTroGest, DataSet> trabalho)
        {
            return ExecutaDS(pp, s, db, u, p, conn => trabalho(conn, IniciaGest(s, db, u, p, utilizador)));
        }

        /// <summary>ExecutaLista with the business class opened for the user (IniciaGest) before trabalho.</summary>
        private static string ExecutaLista(string pp, string s, string db, string u, string p, string utilizador, Func<SqlConnection, FenraTroGest, string> trabalho)
        {
            return ExecutaLista(pp, s, db, u, p, conn => trabalho(conn, IniciaGest(s, db, u, p, utilizador)));
        }

        /// <summary>
        /// What Executa, ExecutaDS and ExecutaLista share: the pass-phrase (invalido answers
        /// "exp_invalid"), the connection, and erro to answer an error.
        /// </summary>
        private static T ExecutaCom<T>(string pp, string s, string db, string u, string p, Func<SqlConnection, T> trabalho, Func<string, T> invalido, Func<Exception, T> erro)
        {
            if (!PassaPP(pp))
            {
                return invalido("exp_invalid");
            }
            SqlConnection conn = null;
            try
            {
                conn = AbreLigacao(s, db, u, p);
                return trabalho(conn);
            }
            catch (Exception ex)
            {
                return erro(ex);
            }
            finally
            {
                FechaLigacao(conn);
            }
        }

        /// <summary>
        /// Runs trabalho in a transaction on conn. trabalho commits what it keeps; what it leaves
        /// uncommitted is rolled back, and so is all on an error (which goes on to the caller).
        /// </summary>
        private static T EmTransacao<T>(SqlConnection conn, Func<SqlTransaction, T> trabalho)
        {
            SqlTransaction trans = conn.BeginTransaction();
            try
            {
                return trabalho(trans);
            }
            finally
            {
                // a committed or rolled back transaction has no connection any more
                if (trans.Connection != null)
                {
                    try { trans.Rollback(); } catch { }
                }
            }
        }

        /// <summary>
        /// EmTransacao with a connection of its own for the business class's reads (connRead):
        /// conn holds the transaction.
        /// </summary>
        private static T EmTransacao<T>(SqlConnection conn, string s, string db, string u, string p, Func<SqlTransaction, SqlConnection, T> trabalho)
        {
            SqlConnection connRead = AbreLigacao(s, db, u, p);
            try
            {
                return EmTransacao(conn, trans => trabalho(trans, connRead));
            }
            finally
            {
                FechaLigacao(connRead);
            }
        }

        /// <summary>
        /// Runs one write operation whose pass-phrase was checked: the business class, the
        /// connection and EmTransacao with the reading connection; an error answers "exp_".
        /// </summary>
        private static string ExecutaTransacao(string s, string db, string u, string p, string utilizador, Func<FenraTroGest, SqlConnection, SqlTransaction, SqlConnection, string> trabalho)
        {
            return Executa(PP_LEITURA, s, db, u, p, utilizador, (conn, eg) => EmTransacao(conn, s, db, u, p, (trans, connRead) => trabalho(eg, conn, trans, connRead)));
        }

        /// <summary>
        /// The checks in front of a licensed operation: the pass-phrase, then the licence of the
        /// credentials sent (VerificaLicenca). trabalho, the part behind them (the method's
        /// "_Licenciado"), runs only when both pass; erro makes the answer of a refusal.
        /// </summary>
        private static T ComLicenca<T>(bool passaPP, string ls, string lu, string lp, Func<string, T> erro, Func<T> trabalho)
        {
            if (!passaPP)
            {
                return erro("exp_invalid");
            }
            string lic = VerificaLicenca(ls, lu, lp);
            return lic.Length > 0 ? erro(lic) : trabalho();
        }

        /// <summary>A DataSet with one table "Erro" holding the message in column "Msg".</summary>
        private static DataSet DataSetErro(string msg)
        {
            DataSet ds = new DataSet("WeFatLine");
            DataTable dt = ds.Tables.Add("Erro");
            dt.Columns.Add("Msg", typeof(string));
            dt.Rows.Add(msg);
            return ds;
        }

        private static SqlCommand Comando(SqlConnection conn, SqlTransaction trans, string sql, params SqlParameter[] pars)
        {
            SqlCommand cmd = new SqlCommand(sql, conn);
            cmd.CommandTimeout = MainMod.cmdTimeout;
            if (trans != null)
            {
                cmd.Transaction = trans;
            }
            if (pars != null)
            {
                cmd.Parameters.AddRange(pars);
            }
            return cmd;
        }

        /// <summary>Runs corre on a command of the SQL and its parameters, then frees the command.</summary>
        private static T Corre<T>(SqlConnection conn, SqlTransaction trans, string sql, SqlParameter[] pars, Func<SqlCommand, T> corre)
        {
            SqlCommand cmd = Comando(conn, trans, sql, pars);
            T r = corre(cmd);
            cmd.Parameters.Clear();
            cmd.Dispose();
            return r;
        }

        private static DataTable LeTabela(SqlConnection conn, SqlTransaction trans, string sql, params SqlParameter[] pars)
        {
            return Corre(conn, trans, sql, pars, cmd =>
            {
                DataTable dt = new DataTable("Tabela");
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                da.Fill(dt);
                da.Dispose();
                return dt;
            });
        }

        /// <summary>The result tables of a SQL batch, named tabela, tabela1, ...</summary>
        private static DataSet LeDataSet(SqlConnection conn, string sql, string tabela)
        {
            return Corre(conn, null, sql, null, cmd =>
            {
                DataSet ds = new DataSet("WeFatLine");
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                da.Fill(ds, tabela);
                da.Dispose();
                return ds;
            });
        }

        private static object LeValor(SqlConnection conn, SqlTransaction trans, string sql, params SqlParameter[] pars)
        {
            return Corre(conn, trans, sql, pars, cmd => cmd.ExecuteScalar());
        }

        private static int ExecutaSQL(SqlConnection conn, SqlTransaction trans, string sql, params SqlParameter[] pars)
        {
            return Corre(conn, trans, sql, pars, cmd => cmd.ExecuteNonQuery());
        }

        private static SqlParameter Par(string nome, SqlDbType tipo, object valor)
        {
            SqlParameter par = new SqlParameter(nome, tipo);
            par.Value = valor ?? DBNull.Value;
            return par;
        }

        private static SqlParameter Par(string nome, SqlDbType tipo, int tamanho, string valor)
        {
            SqlParameter par = new SqlParameter(nome, tipo, tamanho);
            valor = valor ?? "";
            par.Value = valor.Length > tamanho ? valor.Substring(0, tamanho) : valor;
            return par;
        }

        /// <summary>JSON text of an object (DTO, list or dictionary), with no length limit.</summary>
        private static string ParaJson(object obj)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.MaxJsonLength = int.MaxValue;
            return ser.Serialize(obj);
        }

        private static List<Dictionary<string, object>> ParaLista(DataTable dt)
        {
            List<Dictionary<string, object>> lista = new List<Dictionary<string, object>>();
            foreach (DataRow dr in dt.Rows)
            {
                lista.Add(ParaDicionario(dr));
            }
            return lista;
        }

        private static Dictionary<string, object> ParaDicionario(DataRow dr)
        {
            Dictionary<string, object> linha = new Dictionary<string, object>();
            if (dr == null)
            {
                return linha;
            }
            foreach (DataColumn dc in dr.Table.Columns)
            {
                object v = dr[dc];
                if (v == DBNull.Value)
                {
                    v = null;
                }
                else if (v is byte[])
                {
                    v = Convert.ToBase64String((byte[])v);
                }
                linha[dc.ColumnName] = v;
            }
            return linha;
        }

        /// <summary>
        /// The lookup answer "iERRO>sERRO~cabecalho¿linhas": iERRO 0 (ok) or 1, sERRO the message,
        /// cabecalho the JSON object of the header record and linhas the JSON array of the detail
        /// records.
        /// </summary>
        private static string RespostaLista(int ierro, string serro, object cabecalho, DataTable linhas)
        {
            string cab = cabecalho == null ? "{}" : ParaJson(cabecalho);
            string lin = linhas == null ? "[]" : ParaJson(ParaLista(linhas));
            return string.Format("{0}>{1}~{2}¿{3}", ierro, serro ?? "", cab, lin);
        }

        private static string RespostaErro(string msg)
        {
            return RespostaLista(1, msg, null, null);
        }

        /// <summary>
        /// Licence check of the operations that receive the licence-server credentials: the licence
        /// must hold this application and its contract must not have ended. Returns "" or "exp_".
        /// </summary>
        private static string VerificaLicenca(string ls, string lu, string lp)
        {
            try
            {
                FenraTroLic lic = new FenraTroLic();
                LicencasMan.Licenca_File lf = lic.LicInfo(154826, ls, lu, lp);
                LicencasMan.Aplicacao app = lf.Lic.GetAplicacao(APP_ID);
                if (app == null)
                {
                    return "exp_Aplicação não suportada!";
                }
                if (app.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                {
                    return "exp_Contrato Expirado a " + app.DataFimContrato;
                }
            }
            catch (Exception ex)
            {
                return "exp_" + ex.Message;
            }
            return "";
        }

        /// <summary>Turns a Val_Msg_RET refusal into "exp_" text, or "" when it passed.</summary>
        private static string MsgVal(FenraTroGest.Val_Msg_RET r)
        {
            if (r == null || r.blnRet)
            {
                return "";
            }
            return string.Format("exp_{0}", r.Msg);
        }

        /// <summary>Year of a stored or displayed date ("yyyy-MM-dd" or "dd-MM-yyyy").</summary>
        private static string AnoDe(string data)
        {
            string pd = MainMod.PData(data);
            return pd.Length >= 4 ? pd.Substring(0, 4) : DateTime.Now.ToString("yyyy");
        }

        /// <summary>
        /// Splits a list sent by the device: records separated by ";" and fields by "|" (the
        /// separators the service uses for every list it receives here).
        /// </summary>
        private static List<string[]> PartirLista(string lista)
        {
            List<string[]> res = new List<string[]>();
            if (string.IsNullOrEmpty(lista))
            {
                return res;
            }
            foreach (string reg in lista.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (reg.Trim().Length > 0)
                {
                    res.Add(reg.Split('|'));
                }
            }
            return res;
        }

        private static string Campo(string[] campos, int i)
        {
            return (campos != null && i < campos.Length) ? campos[i].Trim() : "";
        }

        /// <summary>Full path of a file of the server folder; null when the name leaves it.</summary>
        private static string FicheiroNaPasta(string nome)
        {
            string basePath = Path.GetFullPath(MainMod.GetServerBasePath());
            string full = Path.GetFullPath(Path.Combine(basePath, nome ?? ""));
            string prefixo = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return full;
        }

        #endregion
    }
}
