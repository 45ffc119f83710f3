/*
 * Resolves product codes and gathers data for the Android import, using SQL Server and a local
 * SQLite database. It also builds SQL text for printing documents. ConverteCodigoProduto654321
 * opens its own connection and falls back through several lookups. Most other methods take a
 * SqlCommand or SqlConnection from the caller and reuse it, clearing its parameters and
 * overwriting its CommandText as they go, so that command's state after a call belongs to
 * whichever query ran last. LoadProdutosExistenciasToSQLite copies stock rows into SQLite and also
 * records them in a server table. AppendCampoToArray fills the field list that BuildSQL later
 * turns into a SELECT.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Text;
using static AndroidImportService.FenraTroGest;

namespace AndroidImportService
{
    /// <summary>
    /// Métodos da verba
    /// </summary>
    partial class CVerba
    {
        #region Converte Codigo Barras/Produto 654321
        /// <summary>
        /// Tries up to three lookups in a fixed order and stops at the first that gives a code.
        /// First, movproduto by barcode, which also fills the Ref outputs. Next, Produtos by Codigo
        /// or CodigoProForneceExterno. Last, ProdutosCodigosBarras, which also fills the quantity
        /// outputs. Ref and quantity outputs not touched by a successful lookup keep whatever the
        /// caller passed in.
        /// </summary>
        public static string ConverteCodigoProduto654321(string s, string db, string u, string p, string codigo, ref string Ref0, ref string Ref1, ref string RefDtValidade, ref bool encontrouCB, ref int CodBarrasActivaQuant, ref decimal CodBarasQuant)
        {
            string codigoOut = "";

            // encontrouCB is true only when the movproduto row exists, even if that row's Codigo
            // is blank. In that case the later fallback lookups still run.
            encontrouCB = false;

            SqlConnection Conn = new SqlConnection();
            Conn.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
            Conn.Open();

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = Conn;

            cmd.CommandText = "select top 1 Codigo,Ref0,Ref1,RefDtValidade from movproduto with (nolock) where codigobarras=@CodigoBarras";
            cmd.Parameters.Add("@CodigoBarras", System.Data.SqlDbType.VarChar, 40).Value = codigo;

            SqlDataReader dr1 = cmd.ExecuteReader();
            if (dr1.Read())
            {
                encontrouCB = true;
                codigoOut = dr1["Codigo"].ToString();
                Ref0 = dr1["Ref0"].ToString();
                Ref1 = dr1["Ref1"].ToString();
                RefDtValidade = dr1["RefDtValidade"].ToString();
            }
            dr1.Close();

            // The fallbacks run only when the barcode lookup returned no row or a blank Codigo.
            if (codigoOut.Trim().Length == 0)
            {
                cmd.Parameters.Clear();
                cmd.CommandText = "Select ZerarProduto from ParamGeral ";
                int ZerarProduto = 0;
                dr1 = cmd.ExecuteReader();
                if (dr1.Read())
                {
                    ZerarProduto = MainMod.drint(dr1["ZerarProduto"]);
                }
                dr1.Close();
                if (ZerarProduto == 1)
                {
                    // When ParamGeral.ZerarProduto is 1, codigo is replaced by the MainMod.Zerar
                    // result. That new value is what both later queries and the final fallback
                    // return use.
                    codigo = MainMod.Zerar(codigo, 15, "0");
                }

                cmd.Parameters.Clear();
                // Matches either the internal code or the external supplier code, and only the
                // first row read is used.
                cmd.CommandText = "Select Codigo from Produtos Where Codigo=@Codigo or CodigoProForneceExterno=@Codigo ";
                cmd.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar, 15).Value = codigo;
                dr1 = cmd.ExecuteReader();
                if (dr1.Read())
                {
                    codigoOut = dr1["Codigo"].ToString();
                }
                dr1.Close();

                if (codigoOut.Trim().Length == 0)
                {
                    cmd.Parameters.Clear();
                    cmd.CommandText = "Select ProdutoBase, ActivaQuantidade, Quantidade from ProdutosCodigosBarras Where CodigoBarras=@Codigo";
                    cmd.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar, 15).Value = codigo;
                    dr1 = cmd.ExecuteReader();
                    if (dr1.Read())
                    {
                        codigoOut = dr1["ProdutoBase"].ToString();
                        // These two outputs are assigned only when a ProdutosCodigosBarras row
                        // matches.
                        CodBarrasActivaQuant = MainMod.drint(dr1["ActivaQuantidade"]);
                        CodBarasQuant = MainMod.drdecimal(dr1["Quantidade"]);
                    }
                    dr1.Close();
                }
            }

            if (codigoOut.Trim().Length == 0)
            {
                // If no lookup produced a code, the caller gets codigo back, including any
                // ZerarProduto change.
                codigoOut = codigo;
            }

            Conn.Close();
            Conn.Dispose();

            return codigoOut;
        }
        #endregion

        #region Data de última alteração de IVA
        /// <summary>
        /// Returns the earliest DataExecucao still pending across both VAT change tables, as text.
        /// Returns an empty string when nothing is pending.
        /// </summary>
        public static string GetDataAltIva(SqlCommand cmdSQL) {
            string dataalt = "";

            DataTable Dt = new DataTable();
            // The adapter keeps a reference to cmdSQL, so Fill runs whatever CommandText is set
            // below, not the text present now.
            SqlDataAdapter dap = new SqlDataAdapter(cmdSQL);
            cmdSQL.Parameters.Clear();

            // Pesquisa última data em que houve alterações de IVA
            StringBuilder sqlTabIvaAlter = new StringBuilder();
            // isnull treats a NULL JaExecutado as not yet executed. UNION also drops repeated
            // dates, and the ascending order puts the earliest date in row 0.
            sqlTabIvaAlter.Append(" select DataExecucao from Tabiva_Alteracoes Where isnull(JaExecutado,0)=0 ");
            sqlTabIvaAlter.Append(" union ");
            sqlTabIvaAlter.Append(" select DataExecucao from Tabiva_AlteracoesProdutos Where isnull(JaExecutado,0)=0 ");
            sqlTabIvaAlter.Append(" Order by DataExecucao");
            cmdSQL.CommandText = sqlTabIvaAlter.ToString();

            dap.Fill(Dt);
            if (Dt.Rows.Count > 0)
            {
                dataalt = Dt.Rows[0]["DataExecucao"].ToString();
            }

            return dataalt;
        }
        #endregion

        #region Guia de Transporte
        /// <summary>
        /// Decides whether a transport guide should be generated for the vendedor. It reads the
        /// vendedor's guide type and location, then finds the latest movement of that type at that
        /// location. It returns true when no such guide exists yet. Otherwise it returns true only
        /// if a 'TL+' movement at the same location has a higher NumRegisto and a Data on or after
        /// that guide's Data. For example, last guide 120 and a later TL+ 125 gives true; with no
        /// TL+ after 120 it gives false.
        /// </summary>
        public static bool GeraGuiaTransporte(SqlCommand cmdSQL, string vendedor)
        {
            bool envguia = false;

            string tpguiatransporte = "";
            string localizacao = "";

            DataTable Dt = new DataTable();
            SqlDataAdapter dap = new SqlDataAdapter(cmdSQL);
            cmdSQL.CommandText = "Select TipoGuia,Localizacao from ConfiguraExportVendedores Where Vendedor=@vendedor";
            // Unlike the later queries, this one does not clear cmdSQL.Parameters first, so it
            // relies on the command arriving without a conflicting parameter.
            cmdSQL.Parameters.Add("@vendedor", System.Data.SqlDbType.VarChar, 2).Value = vendedor;
            dap.Fill(Dt);
            // Rows[0] is read without a count check, so a vendedor with no
            // ConfiguraExportVendedores row makes this throw.
            tpguiatransporte = Dt.Rows[0]["TipoGuia"].ToString();
            localizacao = Dt.Rows[0]["Localizacao"].ToString();

            DataTable DtUltimaGuia = new DataTable();
            dap = new SqlDataAdapter(cmdSQL);
            cmdSQL.Parameters.Clear();
            cmdSQL.CommandText = "Select Top 1 NumRegisto,Data from MovProduto Where localizacao=@localizacao and Tipo=@tipo order by NumRegisto desc ";
            cmdSQL.Parameters.Add("@localizacao", System.Data.SqlDbType.VarChar, 5).Value = localizacao;
            cmdSQL.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = tpguiatransporte;
            dap.Fill(DtUltimaGuia);
            if (DtUltimaGuia.Rows.Count > 0)
            {
                int numRegGuia = MainMod.drint(DtUltimaGuia.Rows[0]["NumRegisto"]);
                string data = DtUltimaGuia.Rows[0]["Data"].ToString();

                DataTable DtCargaTL = new DataTable();
                dap = new SqlDataAdapter(cmdSQL);
                cmdSQL.Parameters.Clear();
                // Only a load ('TL+') recorded after the last guide, at the same location, allows
                // a new guide.
                cmdSQL.CommandText = "Select Top 1 NumRegisto from MovProduto Where NumRegisto>@tempnumreg and Tipo='TL+' and Data>=@data and localizacao=@localizacao ";
                cmdSQL.Parameters.Add("@localizacao", System.Data.SqlDbType.VarChar, 5).Value = localizacao;
                cmdSQL.Parameters.Add("@data", System.Data.SqlDbType.VarChar, 10).Value = data;
                cmdSQL.Parameters.Add("@tempnumreg", System.Data.SqlDbType.Int).Value = numRegGuia;
                dap.Fill(DtCargaTL);

                if (DtCargaTL.Rows.Count > 0)
                {
                    envguia = true;
                }
            }
            else
            {
                // With no previous guide of this type at the location, a guide is always
                // generated.
                envguia = true;
            }

            return envguia;
        }
        #endregion

        #region Produtos c/existências
        /// <summary>
        /// Load. Produtos c/existências para SQLite
        /// </summary>
        public static string LoadProdutosExistenciasToSQLite(SqlCommand cmdSQL, SQLiteCommand cmdSQLite, int cmdTimeout, string locvendedor, string vendedor, bool isreforco)
        {
            // SoProComExistencia, held in iSoProByCompras, decides at the end whether products
            // without stock are purged from SQLite.
            cmdSQL.Parameters.Clear();
            cmdSQL.Parameters.Add("@Vendedor", System.Data.SqlDbType.VarChar, 2).Value = vendedor;
            cmdSQL.CommandText = "Select SoProComExistencia from ConfiguraExportVendedores Where Vendedor = @Vendedor";
            int iSoProByCompras = MainMod.drint(cmdSQL.ExecuteScalar());
            cmdSQL.Parameters.Clear();

            StringBuilder sqlComm = new StringBuilder();
            StringBuilder sqlIns = new StringBuilder();

            // On a normal load the vendedor's server-side equipment list is rebuilt from scratch.
            // On a top-up (isreforco) existing server rows are kept and no new ones are written,
            // though SQLite still receives every row.
            if (!isreforco)
            {
                cmdSQL.CommandText = "Delete from AndroidImport_ProdutosEquipamento Where Vendedor=@vendedor";
                cmdSQL.Parameters.Clear();
                cmdSQL.Parameters.Add("@vendedor", System.Data.SqlDbType.VarChar, 2).Value = vendedor;
                cmdSQL.ExecuteNonQuery();
            }

            // The two UNION branches differ only in ControloRef being 0 or 1, so products with any
            // other ControloRef value are left out. UNION also removes identical rows, and Ref1 is
            // selected twice.
            sqlComm.AppendLine("Select Produtos.Codigo, Produtos.ControloRef, Produtos.ControloRef_DtValidade, v_ProdutosRefExistencia.Localizacao, ");
            sqlComm.AppendLine("v_ProdutosRefExistencia.Ref0, v_ProdutosRefExistencia.Ref1, v_ProdutosRefExistencia.Ref1, v_ProdutosRefExistencia.RefDtValidade, ");
            sqlComm.AppendLine("v_ProdutosRefExistencia.QuantExiste    ");
            sqlComm.AppendLine("from Produtos  ");
            sqlComm.AppendLine("Inner Join v_ProdutosRefExistencia on v_ProdutosRefExistencia.Codigo = Produtos.Codigo  ");
            sqlComm.AppendLine("Where Produtos.ControloRef = 0 ");
            sqlComm.AppendLine("and v_ProdutosRefExistencia.Localizacao = @Localizacao ");
            sqlComm.AppendLine("Union ");
            sqlComm.AppendLine("Select Produtos.Codigo, Produtos.ControloRef, Produtos.ControloRef_DtValidade, v_ProdutosRefExistencia.Localizacao,  ");
            sqlComm.AppendLine("v_ProdutosRefExistencia.Ref0, v_ProdutosRefExistencia.Ref1, v_ProdutosRefExistencia.Ref1, v_ProdutosRefExistencia.RefDtValidade, ");
            sqlComm.AppendLine("v_ProdutosRefExistencia.QuantExiste    ");
            sqlComm.AppendLine("from Produtos  ");
            sqlComm.AppendLine("Inner Join v_ProdutosRefExistencia on v_ProdutosRefExistencia.Codigo = Produtos.Codigo  ");
            sqlComm.AppendLine("Where Produtos.ControloRef = 1 ");
            sqlComm.AppendLine("and v_ProdutosRefExistencia.Localizacao = @Localizacao ");
            sqlComm.AppendLine("Order By Produtos.Codigo ");

            cmdSQL.CommandText = sqlComm.ToString();
            // This timeout stays on cmdSQL after the method returns, like the parameters set here.
            cmdSQL.CommandTimeout = cmdTimeout;
            cmdSQL.Parameters.Clear();
            cmdSQL.Parameters.Add("@Localizacao", System.Data.SqlDbType.VarChar, 5).Value = locvendedor;

            // The SQLite parameters are created once, and each row only overwrites their values
            // before the same INSERT runs again.
            cmdSQLite.Parameters.Clear();
            cmdSQLite.Parameters.Add("@Codigo", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@ControloRef", System.Data.DbType.Int32);
            cmdSQLite.Parameters.Add("@ControloRef_DtValidade", System.Data.DbType.Int32);
            cmdSQLite.Parameters.Add("@Localizacao", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Ref0", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Ref1", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@RefDtValidade", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@QuantExiste", System.Data.DbType.Double);
            cmdSQLite.Parameters.Add("@QuantIni", System.Data.DbType.Double);

            sqlIns.Append("Insert Into ProdutosExistencias (");
            sqlIns.Append("  Codigo, ControloRef, ControloRef_DtValidade, Localizacao, Ref0, Ref1, RefDtValidade, QuantExiste, QuantIni");
            sqlIns.Append(") Values (");
            sqlIns.Append("  @Codigo, @ControloRef, @ControloRef_DtValidade, @Localizacao, @Ref0, @Ref1, @RefDtValidade, @QuantExiste, @QuantIni");
            sqlIns.Append(")");
            cmdSQLite.CommandText = sqlIns.ToString();

            try
            {
                SqlDataAdapter dapSQL = new SqlDataAdapter(cmdSQL);
                DataTable dtbSQL = new DataTable();
                dapSQL.Fill(dtbSQL);
                foreach (DataRow rowSQL in dtbSQL.Rows)
                {
                    try
                    {
                        cmdSQLite.Parameters["@Codigo"].Value = rowSQL["Codigo"];
                        cmdSQLite.Parameters["@ControloRef"].Value = rowSQL["ControloRef"];
                        cmdSQLite.Parameters["@ControloRef_DtValidade"].Value = rowSQL["ControloRef_DtValidade"];
                        cmdSQLite.Parameters["@Localizacao"].Value = rowSQL["Localizacao"];
                        cmdSQLite.Parameters["@Ref0"].Value = rowSQL["Ref0"];
                        cmdSQLite.Parameters["@Ref1"].Value = rowSQL["Ref1"];
                        cmdSQLite.Parameters["@RefDtValidade"].Value = rowSQL["RefDtValidade"];
                        cmdSQLite.Parameters["@QuantExiste"].Value = rowSQL["QuantExiste"];
                        // QuantIni starts equal to QuantExiste, so the initial and current stock
                        // of each row begin the same.
                        cmdSQLite.Parameters["@QuantIni"].Value = rowSQL["QuantExiste"];
                        cmdSQLite.ExecuteNonQuery();

                        if (!isreforco)
                        {
                            SqlCommand cmdSQLins = new SqlCommand();
                            cmdSQLins.Connection = cmdSQL.Connection;
                            // Sharing cmdSQL's connection and transaction makes these inserts
                            // commit or roll back together with the caller's work.
                            cmdSQLins.Transaction = cmdSQL.Transaction;
                            cmdSQLins.CommandText = "Insert Into AndroidImport_ProdutosEquipamento (Produto,Ref0, Ref1, RefDtValidade, Vendedor,Utilizador) VALUES (@Produto, @Ref0, @Ref1, @RefDtValidade, @Vendedor,@Utilizador)";
                            cmdSQLins.Parameters.Add("@Produto", System.Data.SqlDbType.VarChar, 15).Value = rowSQL["Codigo"];
                            cmdSQLins.Parameters.Add("@Ref0", System.Data.SqlDbType.VarChar, 30).Value = rowSQL["Ref0"];
                            cmdSQLins.Parameters.Add("@Ref1", System.Data.SqlDbType.VarChar, 30).Value = rowSQL["Ref1"];
                            cmdSQLins.Parameters.Add("@RefDtValidade", System.Data.SqlDbType.VarChar, 10).Value = rowSQL["RefDtValidade"];
                            cmdSQLins.Parameters.Add("@Vendedor", System.Data.SqlDbType.VarChar, 2).Value = vendedor;
                            cmdSQLins.Parameters.Add("@Utilizador", System.Data.SqlDbType.VarChar, 2).Value = "";
                            cmdSQLins.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on any row stops the loop and returns "exp_ProdutosExistencias
                        // " followed by the message. Rows already written to SQLite or the server
                        // are not undone here. Callers treat an empty return as success.
                        dtbSQL.Dispose();
                        return string.Format("exp_{0} {1}", "ProdutosExistencias", ex.Message);
                    }
                }
                dtbSQL.Dispose();

                // When the flag is 1, SQLite products whose summed QuantExiste is zero or less are
                // deleted, except services and shipping-charge items. For example, rows of 3 and
                // -5 sum to -2, so that product goes. Rows with a NULL Servico or Portes are kept,
                // because <> against NULL is never true.
                if (iSoProByCompras == 1)
                {
                    // -- Elimina Produtos sem existências
                    cmdSQLite.Parameters.Clear();
                    StringBuilder sqlDelPro = new StringBuilder();
                    sqlDelPro.AppendLine("Delete ");
                    sqlDelPro.AppendLine("from Produtos");
                    sqlDelPro.AppendLine("Where ");
                    sqlDelPro.AppendLine("Servico <> '1' ");
                    sqlDelPro.AppendLine("and Portes <> '1'");
                    sqlDelPro.AppendLine("and (Select IfNull(Sum(ProdutosExistencias.QuantExiste),0) from ProdutosExistencias Where ProdutosExistencias.Codigo = Produtos.Codigo) <= 0");
                    cmdSQLite.CommandText = sqlDelPro.ToString();
                    cmdSQLite.ExecuteNonQuery();
                    
                    sqlDelPro = new StringBuilder();
                    // This runs after the product purge, so it removes stock rows of products just
                    // deleted and of any code missing from the SQLite Produtos table.
                    sqlDelPro.Append("Delete from ProdutosExistencias Where (Select Count(NumRegisto) from Produtos Where Produtos.Codigo=ProdutosExistencias.Codigo) = 0 ");
                    cmdSQLite.CommandText = sqlDelPro.ToString();
                    cmdSQLite.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0} {1}", "ProdutosExistencias", ex.Message);
            }

            return "";
        }
        #endregion

        #region Listas de campos
        /// <summary>
        /// Reads one row only to obtain the table's column types. It returns a comma-joined " col=0
        /// " list for every decimal, Int16 or Int32 column except NumRegisto and the excluded ones.
        /// Exclusion is a case-insensitive substring test for the name followed by ';', so each
        /// listed name needs a trailing ';'. For example, with "Preco;" excluded and columns Preco
        /// and Quant both decimal, the result is " Quant=0 ". strTabela is inserted into the SQL
        /// text as given.
        /// </summary>
        public static string GetListaCamposZerar_Eliminacao(SqlConnection Conn, string strTabela, string listaCamposExc)
        {
            StringBuilder strSql = new StringBuilder();
            SqlCommand cm = new SqlCommand();
            cm.Connection = Conn;
            cm.CommandText = string.Format("Select Top 1 * from {0} with (nolock) ", strTabela);
            SqlDataAdapter Adap = new SqlDataAdapter(cm);
            DataTable Db = new DataTable();
            Adap.Fill(Db);
            foreach (DataColumn c in Db.Columns)
            {
                Type s1 = c.DataType;
                if (!c.ColumnName.ToLower().Equals("numregisto"))
                {
                    bool campoNomeOk = true;
                    if (listaCamposExc.ToLower().Contains((c.ColumnName.ToLower() + ';')))
                    {
                        campoNomeOk = false;
                    }
                    if (campoNomeOk)
                    {
                        if (s1.Name.ToLower().Equals("decimal") || s1.Name.ToLower().Equals("int16") || s1.Name.ToLower().Equals("int32"))
                        {
                            if (strSql.Length > 0)
                            {
                                strSql.Append(",");
                            }
                            strSql.AppendFormat(" {0}=0 ", c.ColumnName);
                        }
                    }
                }
            }
            return strSql.ToString();
        }

        /// <summary>
        /// Returns the highest numeric value of strCampo plus one, as text. Non-numeric values are
        /// skipped by isnumeric. srtSqlAdicional is appended straight after the WHERE condition, so
        /// it must start with a connector such as "and". For example, values '7', '12' and 'A3'
        /// give "13", and no numeric values give "1".
        /// </summary>
        public static string GetProximoCodigo(SqlConnection Conn, string strTabela, string strCampo, string srtSqlAdicional)
        {
            string DbResult = "0";
            SqlCommand cm = new SqlCommand();
            cm.Connection = Conn;
            cm.CommandText = string.Format("select MReturn=IsNull( Max(convert(numeric,{0})),0) from {1} With (NoLock) where isnumeric({2})=1 {3}", new object[]{strCampo, strTabela, strCampo, srtSqlAdicional});
            SqlDataReader Dr = cm.ExecuteReader();
            if (Dr.Read())
            {
                DbResult = MainMod.drlong(Dr["MReturn"]).ToString();
            }
            Dr.Close();
            DbResult = (MainMod.drlong(DbResult) + 1L).ToString();
            return DbResult;
        }
        #endregion

        // Imprimir Documentos
        private static void AppendCampoToArray(List<udtHashField> aCampos, string SelectField, bool FormatValue, string FormatDate, bool CampoLinhas, string NomeCampo, string RecordField)
        {
            // When no RecordField is given, it is taken from SelectField. It uses the text after
            // the first " as" (case-insensitive), otherwise the text after the first ".",
            // otherwise the whole SelectField, and the result is trimmed. For example,
            // "Clientes.Nome as NomeCli" gives "NomeCli" and "Clientes.Nome" gives "Nome".
            udtHashField HashField = new udtHashField();
            HashField.SelectField = SelectField;
            HashField.FormatValue = FormatValue;
            HashField.FormatDate = FormatDate;

            if (RecordField.Trim().Length == 0)
            {
                if (SelectField.ToLower().Contains(" as"))
                {
                    HashField.RecordField = SelectField.Substring(SelectField.ToLower().IndexOf(" as") + 3);
                }
                else
                {
                    if (HashField.SelectField.ToLower().Contains("."))
                    {
                        HashField.RecordField = SelectField.Substring(SelectField.ToLower().IndexOf(".") + 1);
                    }
                    else
                    {
                        HashField.RecordField = SelectField;
                    }
                }
            }
            else
            {
                HashField.RecordField = RecordField;
            }

            HashField.RecordField = HashField.RecordField.Trim();
            HashField.CampoLinhas = CampoLinhas;

            HashField.NomeCampo = NomeCampo;
            aCampos.Add(HashField);
        }

        private static string BuildSQL(List<udtHashField> aCampos, string TabelaBase, string Modulo, int TipoGuia, string Order)
        {
            StringBuilder strSqlSelect = new StringBuilder();
            for (int i = 0; i < aCampos.Count; i++)
            {
                if (strSqlSelect.Length > 0)
                {
                    strSqlSelect.Append(", ");
                }

                strSqlSelect.Append(aCampos[i].SelectField);
            }

            StringBuilder strSql = new StringBuilder();

            // Estado always comes first, so the aCampos fields start at result column 1, in list
            // order.
            strSql.AppendFormat("Select {0}.Estado, {1}\r\n", TabelaBase, strSqlSelect.ToString());
            strSql.AppendFormat("From {0} With (NoLock)\r\n", TabelaBase);
            strSql.AppendFormat("Left Outer Join DadosTransporte With (NoLock) on DadosTransporte.Tipo = {0}.Tipo and DadosTransporte.Numero = {0}.Numero and DadosTransporte.Ano = {0}.Ano\r\n", TabelaBase);

            if (Modulo.Equals("FC") || Modulo.Equals("FF"))
            {
                if (TipoGuia == 0)
                {
                    strSql.AppendFormat("Inner Join MovProduto on MovProduto.Tipo = {0}.Tipo and MovProduto.Numero = {0}.Numero and MovProduto.Ano={0}.Ano\r\n", TabelaBase);
                }
                else
                {
                    strSql.AppendFormat("Left Outer Join  HistoricoGuias on HistoricoGuias.Tipo = {0}.Tipo and HistoricoGuias.Numero = {0}.Numero and HistoricoGuias.Ano={0}.Ano\r\n", TabelaBase);
                }
            }
            else if (Modulo.Equals("EC"))
            {
                strSql.AppendFormat("Inner Join MovEncLin on MovEncLin.Tipo = {0}.Tipo and MovEncLin.Numero = {0}.Numero and MovEncLin.Ano={0}.Ano\r\n", TabelaBase);
            }

            strSql.AppendFormat("Where {0}.Tipo=@Tipo and {0}.Numero=@Numero and {0}.Ano=@Ano\r\n", TabelaBase);

            if (Modulo.Equals("EC"))
            {
                strSql.Append(" and MovEncLin.Sinal > 0 ");
            }

            // Order is appended verbatim, so it must carry its own ORDER BY keyword, or be empty.
            strSql.Append(Order);

            return strSql.ToString();
        }

    }
}
