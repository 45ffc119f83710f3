/*
 * Copies stock lines from a SQL Server database into a ProdutosInventario table on a SQLite
 * connection, filtered by warehouse and by product or product group. The main overload first
 * writes the chosen warehouse codes into a uniquely named SQL Server table. It then builds one
 * select that joins products, stock, barcodes and that table, and inserts each returned row into
 * SQLite with a fresh identifier. A second pass reads the latest OutUniCod from MovProduto for
 * each code and warehouse pair flagged OutUnidades=1 and writes it back to SQLite. The result is
 * an empty string on success or a message starting "exp_ProdutosInventario".
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AndroidImportService
{
    public partial class cAUtil
    {
        #region Produtos inventario

        /// <summary>
        /// Convenience overload that passes empty strings for innerprod and whereprod, so only the
        /// filters built from the named arguments apply.
        /// </summary>
        public string ProdutosInventario_InsertRegistos(SqlConnection connSQL, SQLiteConnection connSQLite, FenraTroGest alrero, string listaarmazens, string localizacao, string grupo, string familia, string subfamilia, string produto)
        {
            return ProdutosInventario_InsertRegistos(connSQL, connSQLite, alrero, listaarmazens, localizacao, grupo, familia, subfamilia, produto, "", "");
        }

        /// <summary>
        /// Both connections must already be open, because commands run on them directly. When an
        /// error is caught, both connections are closed and disposed before the message is
        /// returned, so after a non-empty result the caller cannot reuse them. innerprod is placed
        /// verbatim after the built-in joins, and whereprod after the built-in conditions.
        /// </summary>
        public string ProdutosInventario_InsertRegistos(SqlConnection connSQL, SQLiteConnection connSQLite, FenraTroGest alrero, string listaarmazens, string localizacao, string grupo, string familia, string subfamilia, string produto, string innerprod, string whereprod)
        {
            // Runs on the SQL Server connection before any other command in this method.
            ProdutosInventario_UpdateDB(connSQL);

            StringBuilder sb = new StringBuilder();
            StringBuilder UpsPI = new StringBuilder();
            SqlCommand cmdsql = new SqlCommand();
            cmdsql.Connection = connSQL;

            // Removing the dashes from a GUID leaves 32 hex digits, giving a name such as tab_
            // followed by those digits, so concurrent calls each get their own warehouse table.
            string tabname = string.Format("tab_{0}", Guid.NewGuid().ToString().Replace("-", "").Replace("{", "").Replace("}", ""));

            try
            {
                // The column is varchar(3), matching the @Armazem parameter size, and later limits
                // the stock query through an inner join.
                cmdsql.CommandText = string.Format("Create Table {0} (Armazem varchar (3) null)", tabname);
                cmdsql.ExecuteNonQuery();

                if (listaarmazens.Trim().Length > 0)
                {
                    // Entries are split on semicolons, so "01;02;;03" yields four entries. The
                    // blank one is skipped below and three rows are inserted. Entries are not
                    // trimmed before insertion.
                    string[] listaarms = listaarmazens.Split(new char[] { ';' });

                    // A single parameter is declared once and only its value changes on each pass
                    // of the loop.
                    cmdsql.Parameters.Add("@Armazem", System.Data.SqlDbType.VarChar, 3);
                    cmdsql.CommandText = string.Format("Insert Into {0} (Armazem) values (@Armazem)", tabname);
                    for (int t = 0; t < listaarms.Length; t++)
                    {
                        if (listaarms[t].Trim().Length > 0)
                        {
                            cmdsql.Parameters["@Armazem"].Value = listaarms[t];
                            cmdsql.ExecuteNonQuery();
                        }
                    }

                }
                else
                {
                    // An empty or whitespace-only list selects every code in Armazens.
                    cmdsql.CommandText = string.Format("Insert Into {0} (Armazem) (Select Codigo from Armazens)", tabname);
                    cmdsql.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // If the warehouse table cannot be created or filled, both connections are
                // released and the method returns before querying or inserting anything.
                connSQLite.Close();
                connSQLite.Dispose();
                cmdsql.Dispose();

                connSQL.Close();
                connSQL.Dispose();

                return string.Format("exp_{0} {1}", "ProdutosInventario", ex.Message);
            }

            SQLiteCommand cmdsqlite = new SQLiteCommand();
            cmdsqlite.Connection = connSQLite;

            StringBuilder wherestr = new StringBuilder();
            // A non-blank product code takes precedence, and grupo, familia and subfamilia are
            // then ignored. Otherwise each non-blank group level adds its own AND condition, and
            // these conditions combine.
            if (produto.Trim().Length > 0)
            {
                wherestr.AppendLine(" and MovProduto.Codigo=@Produto");
            }
            else
            {
                if (grupo.Trim().Length > 0)
                {
                    wherestr.AppendLine(" and PRDT.Grupo=@Grupo");
                }
                if (familia.Trim().Length > 0)
                {
                    wherestr.AppendLine(" and PRDT.Familia=@Familia");
                }
                if (subfamilia.Trim().Length > 0)
                {
                    wherestr.AppendLine(" and PRDT.SubFamilia=@SubFamilia");
                }
            }

            // The query already has a WHERE clause, so a caller filter that starts with the
            // keyword (checked case-insensitively) is rewritten as an AND clause. Substring(5)
            // drops exactly those five letters, so "where PRDT.Grupo='A'" becomes " and
            // PRDT.Grupo='A'".
            whereprod = whereprod.Trim();
            if (whereprod.ToLower().StartsWith("where"))
            {
                whereprod = string.Format(" and {0}", whereprod.Substring(5));
            }
            wherestr.AppendLine(whereprod);

            sb = new StringBuilder();
            // prdt_lote and prdt_referencia expose the product's lot and reference flags, which
            // the loop below uses to skip rows and to choose TipoProduto. DISTINCT removes
            // identical rows produced by the joins.
            sb.AppendLine("Select distinct PRDT.OutUnidades, PRDT.ctrlexistencia, PRDT.servico, PRDT.portes, PRDT.Lote as prdt_lote, PRDT.Referencia as prdt_referencia, ");
            sb.AppendLine("PRDT.Codigo, PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,  ");
            sb.AppendLine("'L' as TipoProduto, v_AUtilTransfExist2.Armazem, v_AUtilTransfExist2.Localizacao ,   ");
            sb.AppendLine("v_AUtilTransfExist2.Lote, v_AUtilTransfExist2.Estacao as Estacao, v_AUtilTransfExist2.Sexo, v_AUtilTransfExist2.Referencia, v_AUtilTransfExist2.Modelo, v_AUtilTransfExist2.Cor, v_AUtilTransfExist2.Tamanho,  ");
            sb.AppendLine("v_AUtilTransfExist2.Comprimento, v_AUtilTransfExist2.Fornece as Fornecedor,  ");
            sb.AppendLine("MCodigoBarras=IsNull(v_CodigosBarras.CodigoBarras,''),   ");
            sb.AppendLine("PRDT.DispositivoMedic, PRDT.DispositivoMedicRepeteSerie   ");
            sb.AppendLine(",   ");
            sb.AppendLine("v_AUtilTransfExist2.SAFT_SerialNumber as SAFT_SerialNumber,    ");
            sb.AppendLine("v_AUtilTransfExist2.UDI as UDI  ");
            sb.AppendLine(", v_AUtilTransfExist2.Existencia, v_AutilProdutosControlaQuant2.CtrlExistencia as CtrlExistenciaFinal   ");
            sb.AppendLine("From Produtos as PRDT    ");
            // The inner join keeps only products that have at least one movement row, and it also
            // supplies MovProduto.Codigo for the product filter.
            sb.AppendLine("Inner Join MovProduto on MovProduto.Codigo = PRDT.Codigo  ");
            sb.AppendLine("Inner Join v_AUtilTransfExist2  with (nolock) on PRDT.Codigo=v_AUtilTransfExist2.Codigo    ");
            sb.AppendLine("  ");
            sb.AppendLine("Inner Join Armazens as Arm  with (nolock) on Arm.Codigo=v_AUtilTransfExist2.Armazem      ");
            // A barcode matches only when every variant column is equal: lot, season, sex,
            // reference, model, colour, size, length and supplier. Because this is a left join and
            // IsNull is applied, MCodigoBarras is '' when no barcode row matches, and the stock
            // line is still returned.
            sb.AppendLine("Left Outer Join v_CodigosBarras20241126 as v_CodigosBarras on v_CodigosBarras.Codigo = v_AUtilTransfExist2.Codigo   ");
            sb.AppendLine("and v_CodigosBarras.Lote=v_AUtilTransfExist2.Lote    ");
            sb.AppendLine("and v_CodigosBarras.Estacao =  v_AUtilTransfExist2.Estacao and v_CodigosBarras.Sexo = v_AUtilTransfExist2.Sexo");
            sb.AppendLine("and v_CodigosBarras.Referencia = v_AUtilTransfExist2.Referencia");
            sb.AppendLine("and v_CodigosBarras.Modelo = v_AUtilTransfExist2.Modelo");
            sb.AppendLine("and v_CodigosBarras.Cor =  v_AUtilTransfExist2.Cor");
            sb.AppendLine("and v_CodigosBarras.Tamanho = v_AUtilTransfExist2.Tamanho");
            sb.AppendLine("and v_CodigosBarras.Comprimento = v_AUtilTransfExist2.Comprimento");
            sb.AppendLine("and v_CodigosBarras.Fornece =  v_AUtilTransfExist2.Fornece ");
            // CtrlExistenciaFinal comes from this join on product and warehouse, and it is null
            // when that view has no matching row.
            sb.AppendLine("Left Outer Join v_AutilProdutosControlaQuant2   ");
            sb.AppendLine("    on v_AutilProdutosControlaQuant2.Codigo = v_AUtilTransfExist2.Codigo and v_AutilProdutosControlaQuant2.Armazem=v_AUtilTransfExist2.Armazem  ");
            // Joining the warehouse table restricts the result to the warehouses chosen at the
            // start.
            sb.AppendFormat("Inner Join {0} as SelArm on SelArm.Armazem = v_AUtilTransfExist2.Armazem \r\n", tabname);
            sb.AppendLine(innerprod);
            // The condition is always true, which lets every following filter begin with "and".
            sb.AppendLine("Where PRDT.Codigo = PRDT.Codigo  ");
            sb.AppendLine(wherestr.ToString());
            sb.AppendLine(whereprod);

            // The array holds a single query, so the loop below runs it once; a blank text would
            // be skipped.
            string[] cmds_s = new string[1];
            cmds_s[0] = sb.ToString();

            cmdsql = new SqlCommand();
            cmdsql.Connection = connSQL;
            cmdsql.CommandText = sb.ToString();
            cmdsql.CommandTimeout = MainMod.cmdTimeout;
            // All four parameters are added whichever filters were chosen. Lengths are 15 for the
            // product code and 3 for each group level.
            cmdsql.Parameters.Add("@Produto", System.Data.SqlDbType.VarChar, 15).Value = produto;
            cmdsql.Parameters.Add("@Grupo", System.Data.SqlDbType.VarChar, 3).Value = grupo;
            cmdsql.Parameters.Add("@Familia", System.Data.SqlDbType.VarChar, 3).Value = familia;
            cmdsql.Parameters.Add("@SubFamilia", System.Data.SqlDbType.VarChar, 3).Value = subfamilia;

            // The SQLite insert parameters are declared once, and only their values are replaced
            // for each row read.
            cmdsqlite.Parameters.Clear();
            cmdsqlite.Parameters.Add("@Grupo", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@Familia", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@SubFamilia", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@TipoProduto", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@Codigo", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@CodigoBarras", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@Descricao", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@IvaTabVenda", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@IvaTabCompra", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@Armazem", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@Localizacao", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@Lote", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@Estacao", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@Sexo", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@Referencia", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@Modelo", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@Cor", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@Tamanho", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@Comprimento", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@Fornecedor", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@Existencia", System.Data.DbType.Decimal);
            cmdsqlite.Parameters.Add("@Identifica", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@CtrlExist", System.Data.DbType.Int32);
            cmdsqlite.Parameters.Add("@OutUnidades", System.Data.DbType.Int32);
            cmdsqlite.Parameters.Add("@DispositivoMedic", System.Data.DbType.Int32);
            cmdsqlite.Parameters.Add("@DispositivoMedicRepeteSerie", System.Data.DbType.Int32);
            cmdsqlite.Parameters.Add("@SAFT_SerialNumber", System.Data.DbType.String);
            cmdsqlite.Parameters.Add("@UDI", System.Data.DbType.String);

            // Inventariado is always inserted as 0. OutUniCod is not set here and is filled later
            // by the second pass.
            UpsPI.Append("Insert Into ProdutosInventario (");
            UpsPI.Append("  CodigoBarras, OutUnidades, CtrlExist, IvaTabVenda, IvaTabCompra, Grupo, Familia, SubFamilia, TipoProduto, Codigo,Descricao, Armazem, Localizacao, Lote, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornecedor,CodigoBarras,Existencia,Identifica,Inventariado, DispositivoMedic, DispositivoMedicRepeteSerie, SAFT_SerialNumber, UDI ");
            UpsPI.Append(") Values (");
            UpsPI.Append("  @CodigoBarras, @OutUnidades, @CtrlExist, @IvaTabVenda, @IvaTabCompra, @Grupo, @Familia, @SubFamilia, @TipoProduto, @Codigo, @Descricao, @Armazem, @Localizacao, @Lote, @Estacao, @Sexo, @Referencia, @Modelo, @Cor, @Tamanho, @Comprimento, @Fornecedor, @CodigoBarras, @Existencia,@Identifica,0, @DispositivoMedic, @DispositivoMedicRepeteSerie, @SAFT_SerialNumber, @UDI");
            UpsPI.Append(")");
            cmdsqlite.CommandText = UpsPI.ToString();

            // Holds the last product code read, so an error message can name the row being
            // processed.
            string currentprod = "";
            try
            {
                SqlDataReader rdrsql;
                for (int t = 0; t < cmds_s.Length; t++)
                {
                    if (cmds_s[t].Trim().Length > 0)
                    {
                        cmdsql.CommandText = cmds_s[t].ToString();
                        rdrsql = cmdsql.ExecuteReader();
                        while (rdrsql.Read())
                        {
                            // A lot-controlled product (prdt_lote = 1) whose stock line has a
                            // blank lot is not inserted.
                            if (MainMod.drint(rdrsql["prdt_lote"]) == 1 && rdrsql["Lote"].ToString().Trim().Length == 0)
                            {
                                continue;
                            }

                            currentprod = rdrsql["Codigo"].ToString();

                            cmdsqlite.Parameters["@Codigo"].Value = rdrsql["Codigo"].ToString();
                            cmdsqlite.Parameters["@CodigoBarras"].Value = rdrsql["MCodigoBarras"].ToString();
                            cmdsqlite.Parameters["@Descricao"].Value = rdrsql["Descricao"].ToString();
                            cmdsqlite.Parameters["@IvaTabVenda"].Value = rdrsql["IvaTabVenda"].ToString();
                            cmdsqlite.Parameters["@IvaTabCompra"].Value = rdrsql["IvaTabCompra"].ToString();
                            cmdsqlite.Parameters["@Grupo"].Value = rdrsql["Grupo"].ToString();
                            cmdsqlite.Parameters["@Familia"].Value = rdrsql["Familia"].ToString();
                            cmdsqlite.Parameters["@SubFamilia"].Value = rdrsql["SubFamilia"].ToString();
                            cmdsqlite.Parameters["@TipoProduto"].Value = "";

                            // TipoProduto is "L" for lot-controlled products, "R" for
                            // reference-controlled products that are not lot-controlled, and an
                            // empty string otherwise.
                            if (MainMod.drint(rdrsql["prdt_lote"]) == 1)
                            {
                                cmdsqlite.Parameters["@TipoProduto"].Value = "L";
                            }
                            else if (MainMod.drint(rdrsql["prdt_referencia"]) == 1)
                            {
                                cmdsqlite.Parameters["@TipoProduto"].Value = "R";
                            }

                            cmdsqlite.Parameters["@Lote"].Value = rdrsql["Lote"].ToString();
                            cmdsqlite.Parameters["@Estacao"].Value = rdrsql["Estacao"].ToString();
                            cmdsqlite.Parameters["@Sexo"].Value = rdrsql["Sexo"].ToString();
                            cmdsqlite.Parameters["@Referencia"].Value = rdrsql["Referencia"].ToString();
                            cmdsqlite.Parameters["@Modelo"].Value = rdrsql["Modelo"].ToString();
                            cmdsqlite.Parameters["@Cor"].Value = rdrsql["Cor"].ToString();
                            cmdsqlite.Parameters["@Tamanho"].Value = rdrsql["Tamanho"].ToString();
                            cmdsqlite.Parameters["@Comprimento"].Value = rdrsql["Comprimento"].ToString();
                            cmdsqlite.Parameters["@Fornecedor"].Value = rdrsql["Fornecedor"].ToString();
                            cmdsqlite.Parameters["@Armazem"].Value = rdrsql["Armazem"].ToString();
                            cmdsqlite.Parameters["@Localizacao"].Value = rdrsql["Localizacao"].ToString();
                            cmdsqlite.Parameters["@OutUnidades"].Value = MainMod.drint(rdrsql["OutUnidades"]);
                            cmdsqlite.Parameters["@Existencia"].Value = MainMod.drdecimal(rdrsql["Existencia"]);

                            // Each row gets a new GUID in upper case inside braces, 38 characters
                            // in total.
                            cmdsqlite.Parameters["@Identifica"].Value = "{" + Guid.NewGuid().ToString().ToUpper() + "}";

                            // CtrlExist takes the per-warehouse CtrlExistenciaFinal value, not
                            // PRDT.ctrlexistencia.
                            cmdsqlite.Parameters["@CtrlExist"].Value = MainMod.drint(rdrsql["CtrlExistenciaFinal"]);

                            cmdsqlite.Parameters["@DispositivoMedic"].Value = MainMod.drint(rdrsql["DispositivoMedic"]);
                            cmdsqlite.Parameters["@DispositivoMedicRepeteSerie"].Value = MainMod.drint(rdrsql["DispositivoMedicRepeteSerie"]);
                            cmdsqlite.Parameters["@SAFT_SerialNumber"].Value = rdrsql["SAFT_SerialNumber"].ToString();
                            cmdsqlite.Parameters["@UDI"].Value = rdrsql["UDI"].ToString();

                            // Each row is inserted on its own. An exception from one insert is
                            // caught here and the loop continues with the next row, so a failing
                            // row does not end the import or change the returned string.
                            try
                            {
                                cmdsqlite.ExecuteNonQuery();
                            }
                            catch (Exception)
                            {
                            }
                        }
                        // The reader is closed before the same SQL connection runs the MovProduto
                        // queries and the DROP below.
                        rdrsql.Close();
                        rdrsql.Dispose();
                    }
                }

                cmdsqlite.Dispose();

                SQLiteCommand cmdsqlitemov = new SQLiteCommand();
                cmdsqlitemov.Connection = connSQLite;
                // Reads every distinct code and warehouse pair in ProdutosInventario flagged
                // OutUnidades=1 into a DataTable, so the SQLite command can then be reused for
                // updates.
                cmdsqlitemov.CommandText = "Select Distinct Codigo,Armazem from ProdutosInventario where OutUnidades=1 ";
                SQLiteDataAdapter daliststr = new SQLiteDataAdapter(cmdsqlitemov);
                DataTable dtliststr = new DataTable();
                daliststr.Fill(dtliststr);
                foreach (DataRow dr in dtliststr.Rows)
                {
                    string ultouni = "";
                    SqlCommand cmdsqlmov = new SqlCommand();
                    cmdsqlmov.Connection = connSQL;
                    cmdsqlmov.Parameters.Clear();
                    // The movement with the highest NumRegisto for this product and warehouse
                    // supplies the unit code.
                    cmdsqlmov.CommandText = "select top 1 OutUniCod from movproduto With (NoLock) where codigo=@codigo and armazem=@armazem order by NumRegisto desc";
                    cmdsqlmov.Parameters.Add("@codigo", System.Data.SqlDbType.VarChar, 15).Value = dr["Codigo"];
                    cmdsqlmov.Parameters.Add("@armazem", System.Data.SqlDbType.VarChar, 3).Value = dr["Armazem"];
                    SqlDataReader rrmov = cmdsqlmov.ExecuteReader();
                    if (rrmov.Read())
                    {
                        ultouni = rrmov["OutUniCod"].ToString();
                    }
                    rrmov.Close();

                    // When there is no movement or the code is blank, the SQLite rows for that
                    // pair keep whatever OutUniCod they already had.
                    if (ultouni.Trim().Length > 0)
                    {
                        // The select text is no longer needed because its results are in the
                        // DataTable, so the same command is switched to an UPDATE with fresh
                        // parameters on each iteration.
                        cmdsqlitemov.Parameters.Clear();
                        cmdsqlitemov.CommandText = "Update ProdutosInventario set OutUniCod=@outunicod where Codigo=@codigo and Armazem=@armazem";
                        cmdsqlitemov.Parameters.Add("@codigo", System.Data.DbType.String).Value = dr["Codigo"];
                        cmdsqlitemov.Parameters.Add("@armazem", System.Data.DbType.String).Value = dr["Armazem"];
                        cmdsqlitemov.Parameters.Add("@outunicod", System.Data.DbType.String).Value = ultouni;
                        cmdsqlitemov.ExecuteNonQuery();
                    }
                }
                daliststr.Dispose();
                cmdsqlitemov.Dispose();

                // The warehouse table is dropped only after both passes succeed. The command that
                // ran the stock query is reused for this.
                cmdsql.CommandText = string.Format("Drop Table {0}", tabname);
                cmdsql.ExecuteNonQuery();

                cmdsql.Dispose();
            }
            catch (Exception ex)
            {
                // Any failure in the insert or OutUniCod pass releases both connections and
                // reports the last product code read. That code is empty if the failure happened
                // before the first row was read.
                cmdsqlite.Dispose();
                connSQLite.Close();
                connSQLite.Dispose();

                cmdsql.Dispose();
                connSQL.Close();
                connSQL.Dispose();

                return string.Format("exp_{0} {1} Produto: {2}", "ProdutosInventario", ex.Message, currentprod);
            }

            // On success both connections are left open for the caller.
            return "";
        }
        #endregion

    }
}
