/*
 * Reads product, stock movement and works data from a SQL Server database and returns plain
 * strings, where an "exp_" prefix marks an exception message. Each method builds its own
 * connection from the server, database, user and password arguments through MainMod.ConnStrManual
 * and closes it before returning. The private inventory method copies one product's stock lines
 * into a SQLite ProdutosInventario table with a computed balance, then fills OutUniCod from the
 * latest SQL movement. Two checks answer "1" or "0" for whether a work is closed or a MovObra
 * identifier exists, one limits how much raw material a work may consume according to its finished
 * products, and the delete path checks a licence before removing a work line inside a SQL
 * transaction.
 */
namespace AndroidImportService
{
    using System.Text;
    using System.Data.SqlClient;
    using System.Data;
    using System.Data.SQLite;
    using System;

    public partial class cAUtil
    {
        /// <summary>
        /// Writes one SQLite row per stock line of `produto` found in MovProduto, optionally
        /// limited to the warehouses in `armazem`, and returns "" on success or an "exp_" message.
        /// The SQLite connection must already be open, because it is used as given and never opened
        /// here.
        /// </summary>
        private string AUTIL_Obras_Mov_Ins1_OL_ProdutosInventario(FenraTroGest eurogest, string s, string db, string u, string p, SQLiteConnection connSQLite, string produto, string armazem)
        {
            // This connection serves the product query, the ParamGeral read and the later
            // OutUniCod lookups, so it stays open until the end of the method.
            System.Data.SqlClient.SqlConnection eurocSQL = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(s, db, u, p));

            try
            {
                eurocSQL.Open();
            }
            catch (System.Exception exc)
            {
                // If the connection fails, nothing is written to SQLite and the error text goes
                // back to the caller.
                return "exp_" + exc.Message;
            }

            string erro = "";

            StringBuilder strSql = new StringBuilder();
            StringBuilder sbSQL = new StringBuilder();

            // `armazem` is a ';'-separated warehouse list, and a trailing ';' is added before
            // splitting. For example, "A1;B2" becomes "A1;B2;" and splits into "A1", "B2" and "",
            // and blank entries are skipped below.
            string armzsql = String.Format("{0};", armazem);
            StringBuilder armzsb = new StringBuilder();
            char[] splitter1 = { ';' };
            string[] armzsplit = armzsql.Split(splitter1);
            if (armzsplit.Length > 0)
            {
                for (int armz = 0; armz < armzsplit.Length; armz++)
                {
                    if (armzsplit[armz].Trim().Length > 0)
                    {
                        // The first non-blank entry opens " and (" and later ones join with " or
                        // ". So "A1;B2" yields " and ( MovProduto.Armazem=@armz0 or
                        // MovProduto.Armazem=@armz1 ) ". An empty list adds no filter, so every
                        // warehouse is read.
                        armzsb.Append(armzsb.Length > 0 ? " or " : " and (");
                        // The parameter suffix is the split index, not a running count. The loop
                        // that binds the values uses the same index and the same blank test, so
                        // names and values stay paired.
                        armzsb.AppendFormat(" MovProduto.Armazem=@armz{0}", armz);
                    }
                }
                if (armzsb.Length > 0)
                {
                    armzsb.Append(" ) ");
                }
            }

            // There are three UNION ALL branches: plain products (Lote=0 and Referencia='0') with
            // blank lot and variant columns, lot products tagged 'L' with one row per lot, and
            // variant products tagged 'R' with their variant columns. All three must list the same
            // number of columns in the same order. Each barcode subquery matches on the key its
            // branch uses.
            strSql.Append(" Select distinct Arm.IgnoraCtrlExistencia ,PRDT.OutUnidades, PRDT.ctrlexistencia ,PRDT.servico,PRDT.portes,PRDT.Lote as prdt_lote,PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'' as TipoProduto,MovProduto.Armazem,MovProduto.Localizacao,'' as Lote,'' as Estacao,'' as Sexo,'' as Referencia,'' as Modelo,'' as Cor,'' as Tamanho,'' as Comprimento,'' as Fornecedor ");
            strSql.Append(",MCodigoBarras=IsNull((Select Top 1 MP.CodigoBarras from MovProduto as MP With (NoLock) where MP.Codigo=Movproduto.Codigo and IsNull(MP.CodigoBarras,'')<>''  ),'')");
            strSql.Append(" From MovProduto with (nolock) ");
            strSql.Append(" Inner Join Produtos as PRDT on PRDT.Codigo=MovProduto.Codigo ");
            strSql.Append(" Inner Join Armazens as Arm on Arm.Codigo=MovProduto.Armazem   ");
            strSql.Append(" Where MovProduto.Codigo=@produto and MovProduto.AfectaSTK<>'NA' and PRDT.Lote=0 and PRDT.Referencia='0'"); //produto normal PRDT.Lote=0 and PRDT.Referencia=0
            // The warehouse filter is appended to each branch separately, because each branch has
            // its own WHERE clause.
            strSql.Append(armzsb.ToString());
            strSql.Append(" union all");
            strSql.Append(" Select distinct Arm.IgnoraCtrlExistencia ,PRDT.OutUnidades, PRDT.ctrlexistencia ,PRDT.servico,PRDT.portes,PRDT.Lote as prdt_lote,PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'L' as TipoProduto,MovProduto.Armazem,MovProduto.Localizacao,MovProduto.Lote,'' as Estacao,'' as Sexo,'' as Referencia,'' as Modelo,'' as Cor,'' as Tamanho,'' as Comprimento,'' as Fornecedor ");
            strSql.Append(",MCodigoBarras=IsNull((Select Top 1 MP.CodigoBarras from MovProduto as MP With (NoLock) where MP.Codigo=Movproduto.Codigo and MP.Lote=Movproduto.Lote and IsNull(MP.CodigoBarras,'')<>'' ),'')");
            strSql.Append(" From MovProduto with (nolock) ");
            strSql.Append(" Inner Join Produtos as PRDT on PRDT.Codigo=MovProduto.Codigo ");
            strSql.Append(" Inner Join Armazens as Arm on Arm.Codigo=MovProduto.Armazem   ");
            strSql.Append(" Where MovProduto.Codigo=@produto and MovProduto.AfectaSTK<>'NA'  and MovProduto.Lote<>'' and PRDT.Lote=1"); //produto lote PRDT.Lote=1 
            strSql.Append(armzsb.ToString());
            strSql.Append(" union all");
            strSql.Append(" Select distinct Arm.IgnoraCtrlExistencia ,PRDT.OutUnidades, PRDT.ctrlexistencia ,PRDT.servico,PRDT.portes,PRDT.Lote as prdt_lote,PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'R' as TipoProduto,MovProduto.Armazem,MovProduto.Localizacao,'',MovProduto.Estacao,MovProduto.Sexo,MovProduto.Referencia,MovProduto.Modelo,MovProduto.Cor,MovProduto.Tamanho,MovProduto.Comprimento,MovProduto.Fornece ");
            strSql.Append(",MCodigoBarras=IsNull((Select Top 1 MP.CodigoBarras from MovProduto as MP With (NoLock) where MP.Codigo=Movproduto.Codigo and  MP.Estacao=MovProduto.Estacao and MP.Sexo=MovProduto.Sexo and MP.Referencia=MovProduto.Referencia and MP.Modelo=MovProduto.Modelo and MP.Cor=MovProduto.Cor and MP.Tamanho=MovProduto.Tamanho and MP.Comprimento=MovProduto.Comprimento and MP.Fornece=MovProduto.Fornece and IsNull(MP.CodigoBarras,'')<>''  ),'')");
            strSql.Append(" From MovProduto with (nolock) ");
            strSql.Append(" Inner Join Produtos as PRDT on PRDT.Codigo=MovProduto.Codigo ");
            strSql.Append(" Inner Join Armazens as Arm on Arm.Codigo=MovProduto.Armazem   ");
            strSql.Append(" Where MovProduto.Codigo=@produto and MovProduto.AfectaSTK<>'NA' and MovProduto.Chave<>'' and PRDT.Referencia='1'"); //produto talhas e cores PRDT.Referencia=1
            strSql.Append(armzsb.ToString());
            strSql.Append(" order by PRDT.Codigo,PRDT.Descricao,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia, TipoProduto");

            // The general parameters are read once and their row 0 is reused for every product
            // row. The code therefore expects ParamGeral to return at least one row.
            DataTable optDT = new DataTable();
            SqlCommand optCmd = new SqlCommand();
            optCmd.Connection = eurocSQL;
            optCmd.CommandText = "Select proddiversos,proddiversos2,ControlaQuant,controlaQuant_Diversos,controlaQuant_Servicos,controlaQuant_Portes from ParamGeral With (NoLock)";
            SqlDataAdapter optDA = new SqlDataAdapter(optCmd);
            optDA.Fill(optDT);

            SqlCommand cmdwoperadores = new SqlCommand();
            cmdwoperadores.Connection = eurocSQL;
            cmdwoperadores.CommandText = strSql.ToString();
            // The product code is bound as a VarChar of length 15.
            cmdwoperadores.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;
            for (int armz = 0; armz < armzsplit.Length; armz++)
            {
                if (armzsplit[armz].Trim().Length > 0)
                {
                    cmdwoperadores.Parameters.AddWithValue("@armz" + armz, armzsplit[armz]);
                }
            }
            cmdwoperadores.CommandTimeout = MainMod.cmdTimeout;

            // The insert command is built once with typed parameters, and only the values are
            // reassigned for each row read.
            SQLiteCommand insertCmd = new SQLiteCommand();
            insertCmd.Connection = connSQLite;

            insertCmd.Parameters.Clear();
            insertCmd.Parameters.Add("@Grupo", DbType.String);
            insertCmd.Parameters.Add("@Familia", DbType.String);
            insertCmd.Parameters.Add("@SubFamilia", DbType.String);
            insertCmd.Parameters.Add("@TipoProduto", DbType.String);
            insertCmd.Parameters.Add("@Codigo", DbType.String);
            insertCmd.Parameters.Add("@CodigoBarras", DbType.String);
            insertCmd.Parameters.Add("@Descricao", DbType.String);
            insertCmd.Parameters.Add("@IvaTabVenda", DbType.String);
            insertCmd.Parameters.Add("@IvaTabCompra", DbType.String);
            insertCmd.Parameters.Add("@Armazem", DbType.String);
            insertCmd.Parameters.Add("@Localizacao", DbType.String);
            insertCmd.Parameters.Add("@Lote", DbType.String);
            insertCmd.Parameters.Add("@Estacao", DbType.String);
            insertCmd.Parameters.Add("@Sexo", DbType.String);
            insertCmd.Parameters.Add("@Referencia", DbType.String);
            insertCmd.Parameters.Add("@Modelo", DbType.String);
            insertCmd.Parameters.Add("@Cor", DbType.String);
            insertCmd.Parameters.Add("@Tamanho", DbType.String);
            insertCmd.Parameters.Add("@Comprimento", DbType.String);
            insertCmd.Parameters.Add("@Fornecedor", DbType.String);
            insertCmd.Parameters.Add("@Existencia", DbType.Decimal);
            insertCmd.Parameters.Add("@Identifica", DbType.String);
            insertCmd.Parameters.Add("@CtrlExist", DbType.Int32);
            insertCmd.Parameters.Add("@OutUnidades", DbType.Int32);

            sbSQL.Append("Insert Into ProdutosInventario (");
            sbSQL.Append("  OutUnidades, CtrlExist, IvaTabVenda, IvaTabCompra, Grupo, Familia, SubFamilia, TipoProduto, Codigo,Descricao, Armazem, Localizacao, Lote, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornecedor,CodigoBarras,Existencia,Identifica,Inventariado ");
            sbSQL.Append(") Values (");
            // Inventariado is always inserted as the literal 0.
            sbSQL.Append("  @OutUnidades, @CtrlExist, @IvaTabVenda, @IvaTabCompra, @Grupo, @Familia, @SubFamilia, @TipoProduto, @Codigo, @Descricao, @Armazem, @Localizacao, @Lote, @Estacao, @Sexo, @Referencia, @Modelo, @Cor, @Tamanho, @Comprimento, @Fornecedor, @CodigoBarras, @Existencia,@Identifica,0 ");
            sbSQL.Append(")");
            insertCmd.CommandText = sbSQL.ToString();

            try
            {
                // The reader and the SQL inserts stay inside this try block, so any failure from
                // here on becomes the "exp_ProdutosInventario" message.
                SqlDataReader readerr = cmdwoperadores.ExecuteReader();
                decimal existencia;
                while (readerr.Read())
                {
                    // The balance is computed per row from the row's own key columns. Columns a
                    // branch does not use come through as blank strings, so plain products are
                    // keyed only by code, warehouse and location.
                    existencia = eurogest.SaldoProduto_STR_PRC(readerr["Codigo"].ToString(), readerr["Armazem"].ToString(), readerr["Localizacao"].ToString(), readerr["Lote"].ToString(), readerr["Estacao"].ToString(), readerr["Sexo"].ToString(), readerr["Referencia"].ToString(), readerr["Modelo"].ToString(), readerr["Cor"].ToString(), readerr["Tamanho"].ToString(), readerr["Comprimento"].ToString(), readerr["Fornecedor"].ToString(), "", "", true);

                    insertCmd.Parameters["@Codigo"].Value = readerr["Codigo"].ToString();
                    insertCmd.Parameters["@CodigoBarras"].Value = readerr["MCodigoBarras"].ToString();
                    insertCmd.Parameters["@Descricao"].Value = readerr["Descricao"].ToString();
                    insertCmd.Parameters["@IvaTabVenda"].Value = readerr["IvaTabVenda"].ToString();
                    insertCmd.Parameters["@IvaTabCompra"].Value = readerr["IvaTabCompra"].ToString();
                    insertCmd.Parameters["@Grupo"].Value = readerr["Grupo"].ToString();
                    insertCmd.Parameters["@Familia"].Value = readerr["Familia"].ToString();
                    insertCmd.Parameters["@SubFamilia"].Value = readerr["SubFamilia"].ToString();
                    insertCmd.Parameters["@TipoProduto"].Value = readerr["TipoProduto"].ToString();
                    insertCmd.Parameters["@Lote"].Value = readerr["Lote"].ToString();
                    insertCmd.Parameters["@Estacao"].Value = readerr["Estacao"].ToString();
                    insertCmd.Parameters["@Sexo"].Value = readerr["Sexo"].ToString();
                    insertCmd.Parameters["@Referencia"].Value = readerr["Referencia"].ToString();
                    insertCmd.Parameters["@Modelo"].Value = readerr["Modelo"].ToString();
                    insertCmd.Parameters["@Cor"].Value = readerr["Cor"].ToString();
                    insertCmd.Parameters["@Tamanho"].Value = readerr["Tamanho"].ToString();
                    insertCmd.Parameters["@Comprimento"].Value = readerr["Comprimento"].ToString();
                    insertCmd.Parameters["@Fornecedor"].Value = readerr["Fornecedor"].ToString();
                    insertCmd.Parameters["@Armazem"].Value = readerr["Armazem"].ToString();
                    insertCmd.Parameters["@Localizacao"].Value = readerr["Localizacao"].ToString();
                    // OutUnidades is passed as its string form into an Int32 parameter.
                    insertCmd.Parameters["@OutUnidades"].Value = readerr["OutUnidades"].ToString();
                    insertCmd.Parameters["@Existencia"].Value = existencia;
                    // Every inserted row gets a new upper-case GUID wrapped in braces.
                    insertCmd.Parameters["@Identifica"].Value = "{" + Guid.NewGuid().ToString().ToUpper() + "}";

                    // Stock control is decided per row from the warehouse's ignore flag, the
                    // product's own flags and the general parameters, and is stored as 1 or 0.
                    bool ctrlexistencia = eurogest.CtrlExistenciaProduto_semsql(readerr["Codigo"].ToString(), readerr["IgnoraCtrlExistencia"], optDT.Rows[0]["proddiversos"], optDT.Rows[0]["proddiversos2"], optDT.Rows[0]["ControlaQuant"], optDT.Rows[0]["controlaQuant_Diversos"], optDT.Rows[0]["controlaQuant_Servicos"], optDT.Rows[0]["controlaQuant_Portes"], readerr["ctrlexistencia"], readerr["servico"], readerr["portes"], readerr["Lote"]);
                    if (ctrlexistencia == true)
                    {
                        insertCmd.Parameters["@CtrlExist"].Value = 1;
                    }
                    else
                    {
                        insertCmd.Parameters["@CtrlExist"].Value = 0;
                    }
                    insertCmd.ExecuteNonQuery();
                }
                readerr.Close();
                readerr.Dispose();

                //Update OutUniCod
                SQLiteCommand oucCmd = new SQLiteCommand();
                oucCmd.Connection = connSQLite;
                // This second pass runs only after all rows are inserted. The query has no product
                // filter, so it covers every Codigo/Armazem pair in the SQLite table with
                // OutUnidades=1, including rows written by earlier calls.
                oucCmd.CommandText = "Select Distinct Codigo,Armazem from ProdutosInventario where OutUnidades=1 ";
                SQLiteDataAdapter oucDA = new SQLiteDataAdapter(oucCmd);
                DataTable oucDT = new DataTable();
                oucDA.Fill(oucDT);

                foreach (DataRow oucrow in oucDT.Rows)
                {
                    //OutUniCod
                    string OutUniCod = "";

                    System.Data.SqlClient.SqlCommand ouccmd = new System.Data.SqlClient.SqlCommand();
                    ouccmd.Connection = eurocSQL;
                    ouccmd.Parameters.Clear();
                    // The highest NumRegisto for the code and warehouse supplies the OutUniCod.
                    ouccmd.CommandText = "select top 1 OutUniCod from movproduto With (NoLock) where codigo=@codigo and armazem=@armazem order by NumRegisto desc";

                    ouccmd.Parameters.Add("@codigo", System.Data.SqlDbType.VarChar, 15).Value = oucrow["Codigo"];
                    // The warehouse is bound as a VarChar of length 3, while the product code uses
                    // length 15 as in the main query.
                    ouccmd.Parameters.Add("@armazem", System.Data.SqlDbType.VarChar, 3).Value = oucrow["Armazem"];

                    System.Data.SqlClient.SqlDataReader oucreader = ouccmd.ExecuteReader();
                    if (oucreader.Read())
                    {
                        OutUniCod = oucreader["OutUniCod"].ToString();
                    }
                    oucreader.Close();

                    // A blank or missing OutUniCod leaves the SQLite rows as they are, with no
                    // update issued.
                    if (OutUniCod.Trim().Length > 0)
                    {
                        // The adapter that used oucCmd has already filled oucDT, so the command
                        // can be reused for updates with new text and parameters.
                        oucCmd.Parameters.Clear();
                        oucCmd.CommandText = "Update ProdutosInventario set OutUniCod=@outunicod where Codigo=@codigo and Armazem=@armazem";
                        oucCmd.Parameters.Add("@codigo", DbType.String).Value = oucrow["Codigo"];
                        oucCmd.Parameters.Add("@armazem", DbType.String).Value = oucrow["Armazem"];
                        oucCmd.Parameters.Add("@outunicod", DbType.String).Value = OutUniCod;
                        oucCmd.ExecuteNonQuery();
                    }

                }

            }
            catch (System.Exception exc)
            {
                // The message names the target table before the exception text.
                erro = String.Format("exp_{0} {1}", "ProdutosInventario", exc.Message);
            }

            cmdwoperadores.Dispose();

            eurocSQL.Close();
            eurocSQL.Dispose();


            // An empty string means every row was written and every update finished.
            return erro;
        }

        /// <summary>
        /// Returns "1" when the work has a non-blank DataFim or when no Obras row matches
        /// `numobra`. It returns "0" when the work exists with no end date, or an "exp_" message
        /// when a connection cannot be opened.
        /// </summary>
        public string AUtil_Obras_IsEncerrada(string s, string db, string u, string p, string numobra)
        {
            string retorno = "0";


            SqlConnection eurocSQL = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));

            // Opening and closing first lets a connection failure return as a message, before the
            // unguarded Open calls further down.
            try
            {
                eurocSQL.Open();
                eurocSQL.Close();
            }
            catch (System.Exception exc)
            {
                return "exp_" + exc.Message;
            }

            SqlConnection dbeuroSql = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));

            try
            {
                dbeuroSql.Open();
                dbeuroSql.Close();
            }
            catch (System.Exception exc)
            {
                return "exp_" + exc.Message;
            }

            eurocSQL.Open();
            dbeuroSql.Open();

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = eurocSQL;
            cmd.CommandText = "Select DataFim from Obras Where NumObra=@numobra";
            cmd.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = numobra;

            SqlDataReader readerz = cmd.ExecuteReader();

            if (readerz.Read())
            {
                // A NULL DataFim turns into an empty string through ToString, so the work counts
                // as open.
                if (readerz["DataFim"].ToString().Trim().Length > 0)
                {
                    retorno = "1";
                }
            }
            else
            {
                // An unknown work number is treated the same as a closed work.
                retorno = "1";
            }

            readerz.Close();

            eurocSQL.Close();
            eurocSQL.Dispose();

            dbeuroSql.Close();
            dbeuroSql.Dispose();

            return retorno;
        }

        /// <summary>
        /// Returns "1" if at least one MovObra row has the given identifier and "0" otherwise. Only
        /// the first row is read, so duplicate identifiers also give "1".
        /// </summary>
        public string AUtil_Obras_RegistoExistente(string s, string db, string u, string p, string identifica)
        {
            string retorno = "0";


            SqlConnection eurocSQL = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));

            try
            {
                eurocSQL.Open();
                eurocSQL.Close();
            }
            catch (System.Exception exc)
            {
                return "exp_" + exc.Message;
            }

            SqlConnection dbeuroSql = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));

            try
            {
                dbeuroSql.Open();
                dbeuroSql.Close();
            }
            catch (System.Exception exc)
            {
                return "exp_" + exc.Message;
            }

            eurocSQL.Open();
            dbeuroSql.Open();

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = eurocSQL;
            cmd.CommandText = "Select Numregisto from MovObra Where identifica=@identifica";
            cmd.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = identifica;

            SqlDataReader readerz = cmd.ExecuteReader();

            if (readerz.Read())
            {
                retorno = "1";
            }

            readerz.Close();

            eurocSQL.Close();
            eurocSQL.Dispose();

            dbeuroSql.Close();
            dbeuroSql.Dispose();

            return retorno;
        }

        /// <summary>
        /// Checks whether charging `quantlancar` of raw material `produto` to a work stays within
        /// the amount its finished products call for. It returns "" when `pp` does not match, " "
        /// when the check passes, an error sentence when it fails, or an "exp_" message.
        /// </summary>
        public string AUTIL_Obras_OL_ValidaProdutoProducao(string s, string db, string u, string p, int pp, string numobra, string produto, double quantlancar, string idaltera)
        {
            string erro = "";

            //PF Macro apenas
            if (pp != 451263)
            {
                // For any other `pp` value, no validation takes place.
                return "";
            }

            //CONN Empresa
            SqlConnection eurocSQL = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));

            try
            {
                eurocSQL.Open();
                eurocSQL.Close();
            }
            catch (System.Exception exc)
            {
                return "exp_" + exc.Message;
            }

            eurocSQL.Open();

            SqlCommand cmdoc = new SqlCommand();
            cmdoc.Connection = eurocSQL;

            try
            {
                int contlinhas = 0;
                cmdoc.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = numobra;
                // If the work has no finished products, no limit applies and the method returns "
                // ".
                cmdoc.CommandText = "Select count(numregisto) as contagem from ObrasProdutosAcabados Where NumObra=@NumObra";
                SqlDataReader rc = cmdoc.ExecuteReader();
                if (rc.Read())
                {
                    contlinhas = MainMod.drint(rc["contagem"]);
                }
                rc.Close();

                if (contlinhas > 0)
                {
                    // `idaltera` names the MovObra line being replaced. That line is left out of
                    // the already-charged sum, so its old quantity is not counted together with
                    // the new one.
                    if (idaltera == null)
                    {
                        idaltera = "";
                    }

                    StringBuilder sb = new StringBuilder();
                    // The allowed amount is each finished product's work quantity times its bill
                    // quantity for this raw material, summed. When no bill line joins, Sum is NULL
                    // and IsNull returns -142536 as a marker.
                    sb.AppendLine("Select MProPrimaQuant = IsNull(Sum(ObrasProdutosAcabados.Quantidade * Nomenclatura.Quantidade), -142536)");
                    // The quantity already charged counts movements with their sign, so returns
                    // reduce it. For example, 15 issued and 3 returned gives 12.
                    sb.AppendLine(",MQtyLancada=IsNull((Select Sum(MovObra.Quantidade*MovObra.Sinal) from MovObra With (NoLock) Where MovObra.NumObra=@numobra and MovObra.Produto=@produto and MovObra.Identifica <> @idaltera ),0)");
                    sb.AppendLine(" From ObrasProdutosAcabados With (NoLock) ");
                    sb.AppendLine(" Inner Join Nomenclatura With (NoLock) on Nomenclatura.ProdutoAcabado=ObrasProdutosAcabados.ProdutoAcabado");
                    sb.AppendLine(" where ObrasProdutosAcabados.NumObra=@numobra ");
                    sb.AppendLine(" and Nomenclatura.ProdutoPrima=@produto ");

                    cmdoc.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;
                    cmdoc.Parameters.Add("@idaltera", SqlDbType.VarChar, 50).Value = idaltera;
                    cmdoc.CommandText = sb.ToString();
                    rc = cmdoc.ExecuteReader();

                    if (rc.Read())
                    {
                        // The marker is tested as a double before the values are read as decimals.
                        if (MainMod._drdouble(rc["MProPrimaQuant"]) != -142536)
                        {
                            decimal ProPrimaQuant = MainMod.drdecimal(rc["MProPrimaQuant"]);
                            decimal QtyLancada = MainMod.drdecimal(rc["MQtyLancada"]);

                            QtyLancada += (decimal)quantlancar;

                            // Only a strictly greater total fails. For example, with 10 finished
                            // units × 2 per unit the allowed amount is 20, and 15 already charged
                            // plus 6 new makes 21, which fails, while plus 5 makes 20, which
                            // passes.
                            if ((QtyLancada) > ProPrimaQuant)
                            {
                                // The message shows the quantity charged before this entry, read
                                // again from the row, not the total that includes `quantlancar`.
                                erro = String.Format("Excedeu a quantidade definida na composição do(s) produto(s) acabado(s) definido(s) nesta obra!\r\nQuantidade máxima permitida: {0}\r\nQuantidade lançada: {1}", MainMod.FDNum(ProPrimaQuant, 4), MainMod.FDNum(MainMod.drdecimal(rc["MQtyLancada"]), 4));
                            }
                        }
                        else
                        {
                            // Reached when the marker came back, meaning the raw material is in
                            // none of the work's finished-product bills.
                            erro = String.Format("Este produto não faz parte da composição do(s) produto(s) acabado(s) definido(s) nesta obra!");
                        }
                    }
                    else
                    {
                        erro = String.Format("Este produto não faz parte da composição do(s) produto(s) acabado(s) definido(s) nesta obra!");
                    }

                    rc.Close();
                    rc.Dispose();

                }

            }
            catch (System.Exception exc)
            {
                erro = String.Format("exp_{0}", exc.Message);
            }


            eurocSQL.Close();
            eurocSQL.Dispose();


            // A passed check becomes a single space, which keeps it distinct from the "" returned
            // when `pp` does not match.
            if (erro.Trim().Length == 0)
            {
                erro = " ";
            }

            return erro;

        }

        /// <summary>
        /// Checks the licence read through LicInfo with the sl/ul/pl arguments and then hands off
        /// to the delete. It returns early with an "exp_" message if the application entry is
        /// missing, the contract has ended, or reading the licence throws.
        /// </summary>
        public string AUTIL_Obras_Mov_DelLin_OL(string s, string db, string u, string p, string sl, string ul, string pl, string numobra, string utilizador, string id, int pp)
        {
            string erro = "";

            try
            {
                FenraTroLic lic = new FenraTroLic();
                LicencasMan.Licenca_File licF = lic.LicInfo(154826, sl, ul, pl);

                LicencasMan.Aplicacao app = null;

                app = licF.Lic.GetAplicacao("GES123");
                if (app != null)
                {
                    //verificar se está expirada
                    if (app.DataFimContrato.CompareTo(System.DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        return String.Format("exp_Contrato Expirado a {0}", app.DataFimContrato);
                    }
                }
                else
                {
                    return "exp_Aplicação não suportada!";
                }
            }
            catch (System.Exception exc)
            {

                return "exp_" + exc.Message;
            }
            // The delete step runs only after the licence check has not returned.
            return AUTIL_Obras_Mov_DelLin_OL_AposLicenca(s, db, u, p, numobra, utilizador, id, pp);
        }

        /// <summary>
        /// The work of AUTIL_Obras_Mov_DelLin_OL once the licence has passed.
        /// </summary>
        internal string AUTIL_Obras_Mov_DelLin_OL_AposLicenca(string s, string db, string u, string p, string numobra, string utilizador, string id, int pp)
        {
            string erro = "";

            //PF Macro apenas
            if (pp != 451263)
            {
                // As in the production check, any other `pp` value returns "" without touching the
                // database.
                return "";
            }

            SqlConnection eurocSQL = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));

            try
            {
                eurocSQL.Open();
                eurocSQL.Close();
            }
            catch (System.Exception exc)
            {
                return "exp_" + exc.Message;
            }

            SqlConnection dbeuroSql = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));

            try
            {
                dbeuroSql.Open();
                dbeuroSql.Close();
            }
            catch (System.Exception exc)
            {
                return "exp_" + exc.Message;
            }

            eurocSQL.Open();
            dbeuroSql.Open();


            // The gestion object is set up with the same connection arguments and the acting user
            // before it is used for the delete.
            FenraTroGest eurogest = new FenraTroGest();
            eurogest.Init(s, db, u, p, utilizador, "");

            SqlCommand dbCmd = new SqlCommand();
            dbCmd.Connection = eurocSQL;
            // The transaction belongs to eurocSQL and reaches EliminaLinhaObra through dbCmd. Work
            // done through the separate dbeuroSql connection is not part of it.
            SqlTransaction dbTransaction = eurocSQL.BeginTransaction();
            dbCmd.Transaction = dbTransaction;

            try
            {
                erro = eurogest.EliminaLinhaObra(dbeuroSql, dbCmd, numobra, id, true);
                // The commit runs whatever string EliminaLinhaObra returns. Only an exception
                // causes a rollback, and in that case the message replaces the returned text.
                dbTransaction.Commit();
            }
            catch (System.Exception exc)
            {
                erro = String.Format("exp_{0}", exc.Message);
                dbTransaction.Rollback();
            }

            eurocSQL.Close();
            eurocSQL.Dispose();

            dbeuroSql.Close();
            dbeuroSql.Dispose();


            // Returns EliminaLinhaObra's own result, or "exp_" followed by the exception message
            // after a rollback.
            return erro;

        }

    }
}
