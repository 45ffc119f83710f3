/*
 * Part of cAUtil_Mar that mixes database helpers with plain data holders. AUTIL_CheckEventos asks
 * SQL Server for the newest pending event a user should see. bgwSyncProdutos_DoWork copies
 * products, per-product inventory, lots and barcodes changed since a sync date from SQL Server
 * into a SQLite file, then renames that file. The nested classes hold count and closing data in
 * memory. GetDataHoraDocAbertoEntidade finds the date and time of an open document and falls back
 * to server time when there is none. The first two methods open and close their own connections;
 * the last one runs on a connection the caller has already opened.
 */
using System;
using System.Text;
using System.Collections.Generic;

using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;

using System.IO;


using System.ComponentModel;

namespace AndroidImportService
{
    public partial class cAUtil_Mar
    {
        #region Main

        /// <summary>
        /// Returns the DataSys of the most recent row with Executado='N' visible to utilaviso,
        /// optionally newer than lastdatacheck. It returns an empty string when no row matches and
        /// an "exp_" string on any exception.
        /// </summary>
        public string AUTIL_CheckEventos(int pp, string sqlserver, string dbname, string uid, string pwd, string utilaviso, string lastdatacheck)
        {
            string res = "";
            SqlConnection Conn = new SqlConnection(MainMod.ConnStrManual(sqlserver, dbname, uid, pwd));
            try
            {
                Conn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = Conn;
                StringBuilder sql = new StringBuilder();
                sql.AppendLine("Select top 1 DataSys ");
                sql.AppendLine("from TabEventos With (NoLock) ");
                // An empty UtilizadorAviso matches every user; otherwise the list is searched for
                // the user code followed by ';' and preceded by ';' or the start of the list.
                sql.Append(" Where (UtilizadorAviso='' or charindex(';' + @utilaviso, ';' + UtilizadorAviso) > 0) and Executado='N' ");
                // The trailing ';' stops partial matches: for user "A" the search text is ";A;",
                // found in ";C;A;" but not in ";AB;C;".
                cmd.Parameters.Add("@utilaviso", SqlDbType.VarChar).Value = string.Format("{0};", utilaviso);
                DateTime dt;
                bool tpdt = DateTime.TryParse(lastdatacheck, out dt);
                try
                {
                    // The default-date text and blank values add no date filter, so every pending
                    // event qualifies. A null lastdatacheck throws inside this block, and the
                    // empty catch swallows it, with the same result.
                    if (!lastdatacheck.Equals("0001-01-01 00:00:00.000"))
                    {
                        if (lastdatacheck.Trim().Length > 0)
                        {
                            // The text is sent as VarChar and converted by SQL Server, not parsed
                            // in .NET.
                            sql.Append(" and DataSys > convert(Datetime, @lastdatacheck) ");
                            cmd.Parameters.Add("@lastdatacheck", SqlDbType.VarChar).Value = lastdatacheck;
                        }
                    }
                }
                catch {}
                // With Top 1, the descending order makes the query return the newest DataSys.
                sql.AppendLine("Order By TabEventos.DataSys Desc");
                cmd.CommandText = sql.ToString();
                // ExecuteScalar gives null when no row matches, and Convert.ToString turns that
                // into "", so res stays empty.
                string str = Convert.ToString(cmd.ExecuteScalar());
                if (str.Trim().Length > 0)
                {
                    // The output uses the same layout as the default-date text tested above.
                    res = MainMod.drDateTime(str).ToString("yyyy-MM-dd HH:mm:ss.fff");
                }
            }
            catch (Exception ex)
            {
                // Errors are returned in-band, so callers must check for the "exp_" prefix instead
                // of catching an exception.
                res = string.Format("exp_{0}", ex.Message);
            }
            finally
            {
                // Runs even when Open failed, so the connection is always disposed.
                if (Conn.State == ConnectionState.Open) { Conn.Close(); }
                Conn.Dispose();
            }
            return res;
        }

        /// <summary>
        /// Background-worker handler whose argument must be a bgPars_GetTabelasLista, or the cast
        /// throws. Failures are recorded through AddPrepDbError and are not rethrown.
        /// </summary>
        void bgwSyncProdutos_DoWork(object sender, DoWorkEventArgs e)
        {
            bgPars_GetTabelasLista args = (bgPars_GetTabelasLista)e.Argument;

            SQLiteConnection conn = new SQLiteConnection(MainMod.ConnStrDB(args.db3file));
            SQLiteCommand cmd = new SQLiteCommand();

            SqlConnection Conn = new SqlConnection(MainMod.ConnStrManual(args.i_ser, args.i_db, args.i_l, args.i_p));

            // Fractions of a second are dropped, so rows changed in the same second as the sync
            // time are still picked up by the >= filters below.
            string dataSync = args.dataSync.ToString("yyyy-MM-ddTHH:mm:ss");

            try
            {
                conn.Open();
                cmd.Connection = conn;

                Conn.Open();

                cAUtil MainAplic = new cAUtil();
                // Each InsertRegistos call here gets a filter fragment starting with " and " that
                // keeps only rows whose DataSys is at or after dataSync.
                MainAplic.Produtos_InsertRegistos(Conn, conn, 0, "", string.Format(" and Produtos.DataSys >=Convert(datetime, '{0}') ", dataSync), false, args.prodbloq);

                FenraTroGest weg = new FenraTroGest();
                // Set up with the same server and credentials as Conn, and passed to every
                // per-product inventory call below.
                weg.Init(args.i_ser, args.i_db, args.i_l, args.i_p, "", "");

                // Inventory is copied one product at a time, for each value in listaprodsync
                // across listaarm; the dictionary keys are not used.
                foreach (string prd in args.listaprodsync.Values)
                {
                    MainAplic.ProdutosInventario_InsertRegistos(Conn, conn, weg, args.listaarm, "", "", "", "", prd, "", "");
                }

                MainAplic.TabLotes_InsertRegistos(Conn, conn, string.Format(" and TabLotes.DataSys >=Convert(datetime, '{0}') ", dataSync));
                MainAplic.ProdutosCodBarras_InsertRegistos(Conn, conn, string.Format(" and ProdutosCodigosBarras.DataSys >=Convert(datetime, '{0}') ", dataSync));
            }
            catch (Exception ex)
            {
                // The error is recorded under the file name minus its last three characters, the
                // same name the file is moved to below.
                string dbfile = args.db3file.Substring(0, args.db3file.Length - 3);
                MainMod.AddPrepDbError(dbfile, string.Format("exp_{0}", ex.Message));
            }
            finally
            {
                // Each connection is closed in its own try, so a failure closing SQLite cannot
                // stop SQL Server from being closed.
                try
                {
                    if (conn.State == ConnectionState.Open) { conn.Close(); }
                    conn.Dispose();
                }
                catch { }

                try
                {
                    if (Conn.State == ConnectionState.Open) { Conn.Close(); }
                    Conn.Dispose();
                }
                catch { }
            }

            try
            {
                // Runs only after the SQLite connection is closed, and runs whether the copy
                // succeeded or not. File.Move throws if the target name already exists; that error
                // is logged the same way as a copy error.
                System.IO.File.Move(args.db3file, args.db3file.Substring(0, args.db3file.Length - 3));
            }
            catch (Exception ex)
            {
                string dbfile = args.db3file.Substring(0, args.db3file.Length - 3);
                MainMod.AddPrepDbError(dbfile, string.Format("exp_{0}", ex.Message));
            }
        }

        void CriaTabConsumos(SqlCommand cmd)
        {
            StringBuilder csql = new StringBuilder();
            csql.AppendLine("Create Table Consumos_Data ( ");
            csql.AppendLine("    NumRegisto numeric (18,0) identity (1,1) not null,");
            csql.AppendLine("    IMEI varchar (30) null, ");
            csql.AppendLine("    Opcao varchar (50) null, ");
            csql.AppendLine("    TotalBytes int null)");
        }
        
        #endregion Main

        #region Contagens

        /// <summary>
        /// classe auxiliar para gravar localmente os dados das contagens efeituadas local.
        /// </summary>
        class ContagensProdutos
        {
            public String Produto = "";
            public decimal QuantConferir = 0;
            public decimal QuantConferida = 0;
            /// <summary>
            /// Pre-invoice lines are kept per product under integer keys.
            /// </summary>
            public Dictionary<int, LinhaPreFac> LinhasPreFac = new Dictionary<int, LinhaPreFac>();
            public String ChaveLoteRef = "";
        }

        /// <summary>
        /// classe auxiliar para gravar localmente os dados das contagens efeituadas local.
        /// </summary>
        class LinhaPreFac
        {
            /// <summary>
            /// Sums QuantNormal over every wear line and returns 0 when there are none; lines of
            /// 2.5 and 1 give 3.5.
            /// </summary>
            public decimal getTotalDesgastado()
            {
                decimal d = 0;
                foreach (LinhaDesgaste linha in LinhasDesgaste.Values)
                {
                    d += linha.QuantNormal;
                }
                return d;
            }

            public int NumRegisto = 0;
            public String identifica = "";
            public decimal QuantNormal = 0;
            public decimal preco = 0;
            public decimal precoaplicado = 0;

            public String ivaTabela = "";
            public decimal ivaTaxa = 0;
            public int ivaInc = 0;

            public decimal desc1 = 0;
            public decimal desc2 = 0;
            public decimal desc3 = 0;

            public String obsLinha = "";
            public String vendedor = "";
            public String unidade = "";
            public decimal taxaIRS = 0;

            public String outUniCod = "";
            public decimal outUniQuant = 0;

            public String pvp = "";
            public String promocao = "";
            public decimal upcusto = 0;
            public decimal upcompra = 0;

            public decimal mc_arm_perc = 0;
            public decimal mc_arm_valor = 0;
            public decimal mc_farm_perc = 0;
            public decimal mc_farm_valor = 0;
            public decimal mc_farm_fee = 0;
            public decimal mc_farm_inf = 0;
            public decimal mc_port1041 = 0;
            public decimal mc_precobase = 0;
            public decimal mc_valormargem = 0;
            public String mc_escalao = ""; 
            public decimal mc_pvp = 0;

            /// <summary>
            /// Entries keyed by string; their QuantNormal values are what getTotalDesgastado adds
            /// up.
            /// </summary>
            public Dictionary<string, LinhaDesgaste> LinhasDesgaste = new Dictionary<string, LinhaDesgaste>();

            public String lote = "";
            public String locNeg = "";
        }

        /// <summary>
        /// classe auxiliar para gravar localmente os dados das contagens efeituadas local.
        /// </summary>
        class LinhaDesgaste
        {
            public String Identifica = "";
            public decimal QuantNormal = 0;
        }

        class ContagensProdutos_Encerramento
        {
            /// <summary>
            /// Joins twelve identifying fields, each followed by ';', so every key ends in ';' and
            /// empty fields still add their separator. For example, codigo "P1" and armazem "A"
            /// with the rest empty give "P1;A;" followed by ten semicolons. Prices, description and
            /// quantities are not part of the key, so lines that differ only in those share a key.
            /// </summary>
            public string getChave()
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0};", codigo);
                sb.AppendFormat("{0};", armazem);
                sb.AppendFormat("{0};", localizacao);
                sb.AppendFormat("{0};", lote);
                sb.AppendFormat("{0};", estacao);
                sb.AppendFormat("{0};", sexo);
                sb.AppendFormat("{0};", referencia);
                sb.AppendFormat("{0};", modelo);
                sb.AppendFormat("{0};", cor);
                sb.AppendFormat("{0};", tamanho);
                sb.AppendFormat("{0};", comprimento);
                sb.AppendFormat("{0};", fornece);
                return sb.ToString();
            }

            public String identificaPf = "";
            public String codigo = "";
            public String descricao = "";
            public decimal preco = 0;
            public decimal precoAplicado = 0;

            public String ivaTabela = "";
            public decimal ivaTaxa = 0;
            public int ivaInc = 0;
            public String armazem = "";
            public String localizacao = "";

            public decimal desc1 = 0;
            public decimal desc2 = 0;
            public decimal desc3 = 0;

            public String obsLinha = "";
            public String vendedor = "";
            public int servico = 0;
            public String unidade = "";
            public decimal taxaIRS = 0;

            public String outUniCod = "";
            public decimal outUniQuant = 0;

            public String pvp = "";
            public String promocao = "";
            public decimal upcusto = 0;
            public decimal upcompra = 0;

            public decimal mc_arm_perc = 0;
            public decimal mc_arm_valor = 0;
            public decimal mc_farm_perc = 0;
            public decimal mc_farm_valor = 0;
            public decimal mc_farm_fee = 0;
            public decimal mc_farm_inf = 0;
            public decimal mc_port1041 = 0;
            public decimal mc_precobase = 0;
            public decimal mc_valormargem = 0;
            public String mc_escalao = ""; 
            public decimal mc_pvp = 0;

            public decimal quant_prefac = 0;
            public decimal quant_neg = 0;
            public decimal quant_pos = 0;

            public String lote = "";
            public String dataFabrico = "";
            public String dataValidade = "";

            public String estacao = "";
            public String sexo = "";
            public String referencia = "";
            public String modelo = "";
            public String cor = "";
            public String tamanho = "";
            public String comprimento = "";
            public String fornece = "";

            public string saft_serialnumber = "";
        }

        #endregion Contagens

        #region MovProdutos

        /// <summary>
        /// obtém a data e hora do documento gestão em aberto com quantidade para a entidade.
        /// </summary>
        public void GetDataHoraDocAbertoEntidade(SqlConnection Conn, FenraTroGest weg
            , string CliFor, string terceiro, string tipo, string utilizador, ref string datadoc, ref string horadoc)
        {
            // Uses the caller's connection, which must already be open, and leaves it open.
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = Conn;
            // An open document here is one with an empty or null numero and fechado other than
            // 'S'. There is no Order By, so when several match, which one Top 1 returns is not
            // fixed.
            cmd.CommandText = "Select Top 1 Data,Hora from MovProduto With (NoLock) where tipo=@tipo and terceiro=@terceiro and clifor=@clifor and utilizador=@utilizador and isnull(numero,'')='' and fechado<>'S'";
            // SqlClient cuts values longer than the declared sizes (3, 10, 2 and 1) to that length
            // before sending them.
            cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
            cmd.Parameters.Add("@terceiro", SqlDbType.VarChar, 10).Value = terceiro;
            cmd.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
            cmd.Parameters.Add("@clifor", SqlDbType.VarChar, 1).Value = CliFor;

            SqlDataReader dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                // datadoc and horadoc are ref, so when no row is found they keep whatever the
                // caller passed in.
                datadoc = dr["Data"].ToString();
                horadoc = dr["Hora"].ToString();
            }
            // The reader is closed before the fallback query because the connection can have only
            // one open reader unless multiple active result sets are enabled.
            dr.Close();

            // datadoc must not be null here or Trim throws. The server-time fallback runs only
            // when no document date was found, and it gives the hour and minute only.
            if (datadoc.Trim().Length == 0)
            {
                String dt = weg.Get_DataSysServer(Conn);
                DateTime Date = MainMod.drDateTime(dt);
                datadoc = Date.ToString("yyyy-MM-dd");
                horadoc = Date.ToString("HH:mm");
            }
        }

        #endregion MovProdutos
    }
}
