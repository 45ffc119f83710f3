/*
 * Copies product and stock data from a SQL Server database into a local SQLite database, and
 * creates the SQLite tables that hold it. ProdutosInventario_CriaEstruturas creates the
 * ProdutosInventario table, which ProdutosInventario_InsertRegistos then fills, so the table must
 * exist before the insert runs. The insert reads movement rows filtered by warehouse and product
 * criteria, writes one SQLite row per result with stock and control flags from the supplied
 * CVerba, and then fills OutUniCod from each product's latest movement. Etiquetas_CriaEstruturas
 * builds the label tables, mostly from the schemas of SQL Server tables. Each method returns an
 * empty string on success; when an exception it catches occurs, it closes and disposes the
 * connections it was given and returns the message prefixed with "exp_".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Windows.Forms;

using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace AndroidImportService
{
    public partial class cVAUtil
    {


        /// <summary>
        /// Fills ProdutosInventario from SQL Server movement data. listaarmazens is a ';'-separated
        /// list of locations. A non-empty produto overrides grupo, familia and subfamilia; each
        /// empty filter is left out of the query. Both connections must be open. Rows are only
        /// inserted, so existing SQLite rows remain and a second run adds duplicates with new
        /// Identifica values. Returns "" on success or "exp_ProdutosInventario " plus the message
        /// on a caught failure.
        /// </summary>
        private string ProdutosInventario_InsertRegistos(SqlConnection connSQL, SQLiteConnection connSQLite, CVerba verba, string listaarmazens, string grupo, string familia, string subfamilia, string produto)
        {
            StringBuilder vSQL = new StringBuilder();
            StringBuilder sbSql = new StringBuilder();
            SqlCommand cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;

            SQLiteCommand cmdSQLite = new SQLiteCommand();
            cmdSQLite.Connection = connSQLite;

            StringBuilder sb2 = new StringBuilder();
            List<SqlParameter> parametrosArmazens = new List<SqlParameter>();

            // Blank entries are skipped, and parameter names use the array position, so gaps keep
            // names unique. Example: "A;;<@>B" gives " and ( MovProduto.Localizacao=@Armazem0 or
            // MovProduto.Localizacao=@Armazem2 ) " with @Armazem0="A" and @Armazem2="B". An empty
            // list splits to one blank entry, so no location filter is added and every location is
            // read.
            char[] delimitador = { ';' };
            string[] lstarm = listaarmazens.Split(delimitador);
            int i;
            if (lstarm.Length > 0)
            {
                for (i = 0; i < lstarm.Length; i++)
                {
                    if (lstarm[i].Trim().Length > 0)
                    {
                        if (sb2.Length == 0)
                            sb2.Append(" and (");
                        // The " or " is written only when a term was already written, so blank
                        // entries are skipped without leaving a dangling " or ".
                        else
                            sb2.Append(" or ");

                        // Entries prefixed with "<@>" lose those three characters. Other entries
                        // are bound as given, untrimmed, because Trim is used only for the blank
                        // test.
                        if (!lstarm[i].StartsWith("<@>"))
                            parametrosArmazens.Add(new SqlParameter("@Armazem" + i, lstarm[i]));
                        else
                            parametrosArmazens.Add(new SqlParameter("@Armazem" + i, lstarm[i].Substring(3)));
                        sb2.AppendFormat(" MovProduto.Localizacao=@Armazem{0}", i);
                    }
                }

                // The group is closed only when at least one term opened it, so an all-blank list
                // adds nothing to the query.
                if (sb2.Length > 0)
                    sb2.Append(" ) ");

            }


            // Any error here, such as the index already existing, is discarded so the export
            // continues. The index covers the code, barcode and reference columns that the view
            // below reads.
            try
            {
                vSQL = new StringBuilder();
                vSQL.AppendLine("CREATE NONCLUSTERED INDEX [ix_vautil_CodbaCodr0r1rdtv] ON [dbo].[MovProduto]");
                vSQL.AppendLine("(");
                vSQL.AppendLine("   [CodigoBarras] ASC,");
                vSQL.AppendLine("   [Codigo] ASC,");
                vSQL.AppendLine("   [Ref0] ASC,");
                vSQL.AppendLine("   [Ref1] ASC,");
                vSQL.AppendLine("   [RefDtValidade] ASC");
                vSQL.AppendLine(")");
                cmdSQL.CommandText = vSQL.ToString();
                cmdSQL.ExecuteNonQuery();
            }
            catch (Exception ex1)
            {

            }

            try
            {
                vSQL = new StringBuilder();
                // Products with ControloRef=0 have their reference columns blanked, which gives
                // one row per code and barcode. ControloRef=1 products keep Ref0, Ref1 and
                // RefDtValidade so that a barcode can be matched to a specific reference. UNION
                // drops rows that both halves produce identically. A failure, for example when the
                // view already exists, is ignored.
                vSQL.AppendLine("Create View v_CodigosBarras ");
                vSQL.AppendLine("as  ");
                vSQL.AppendLine("Select distinct MovProduto.Codigo, MovProduto.CodigoBarras,  ");
                vSQL.AppendLine("'' as Ref0, '' as Ref1, '' as RefDtValidade ");
                vSQL.AppendLine("from MovProduto With (NoLock) ");
                // The join links Produtos to MovProduto.Codigo and keeps products by ControloRef;
                // DISTINCT then collapses the repeated rows.
                vSQL.AppendLine("Inner Join Produtos With (NoLock) on Produtos.Codigo=MovProduto.Codigo and Produtos.ControloRef=0 ");
                vSQL.AppendLine("Where MovProduto.CodigoBarras <> '' ");
                vSQL.AppendLine("Union ");
                vSQL.AppendLine("Select distinct MovProduto.Codigo, MovProduto.CodigoBarras,  ");
                vSQL.AppendLine("MovProduto.Ref0, MovProduto.Ref1, MovProduto.RefDtValidade ");
                vSQL.AppendLine("from MovProduto With (NoLock) ");
                vSQL.AppendLine("Inner Join Produtos With (NoLock) on Produtos.Codigo=MovProduto.Codigo and Produtos.ControloRef=1 ");
                vSQL.AppendLine("Where MovProduto.CodigoBarras <> '' ");
                cmdSQL.CommandText = vSQL.ToString();
                cmdSQL.ExecuteNonQuery();

            }
            catch
            {
            }

            vSQL = new StringBuilder();
            // The first branch covers ControloRef=0 products, with TipoProduto '' and blank
            // references. The barcode is joined on the code only, so a product with two barcodes
            // at one location yields two rows, one per barcode. A product with no barcode gets ''
            // through IsNull.
            vSQL.AppendLine("Select distinct PRDT.OutUnidades, PRDT.ctrlexistencia ,PRDT.servico,PRDT.portes,PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'' as TipoProduto,MovProduto.Localizacao,'' as Ref0,'' as Ref1,'' as RefDtValidade ");
            vSQL.AppendLine(",MCodigoBarras=IsNull(v_CodigosBarras.CodigoBarras,'') ");
            vSQL.AppendLine("From MovProduto with (nolock)  ");
            vSQL.AppendLine("Inner Join Produtos as PRDT with (nolock) on PRDT.Codigo=MovProduto.Codigo  ");
            vSQL.AppendLine("Left Outer Join v_CodigosBarras on v_CodigosBarras.Codigo = MovProduto.Codigo ");

            // Only movements whose AfectaSTK is not 'NA' are considered. Together with DISTINCT,
            // this yields one row per product, location and barcode, not one per movement.
            vSQL.AppendLine("Where MovProduto.AfectaSTK<>'NA'  and PRDT.ControloRef=0 ");
            vSQL.AppendLine(sb2.ToString());
            // When produto is set, the group, family and subfamily filters are dropped even if
            // supplied. Otherwise each non-empty one adds an AND condition.
            if (produto.Trim().Length != 0)
            {
                vSQL.Append(" and MovProduto.Codigo = @Produto ");
            }
            else
            {
                if (grupo.Trim().Length != 0)
                    vSQL.Append(" and PRDT.Grupo = @Grupo ");
                if (familia.Trim().Length != 0)
                    vSQL.Append(" and PRDT.familia = @Familia ");
                if (subfamilia.Trim().Length != 0)
                    vSQL.Append(" and PRDT.subfamilia = @SubFamilia ");
            }

            // The second branch covers ControloRef=1 products, marked 'R'. Their barcode must
            // match the code and all three reference columns, so each reference combination
            // carries its own barcode or ''.
            vSQL.AppendLine("union all ");

            vSQL.AppendLine("Select distinct PRDT.OutUnidades, PRDT.ctrlexistencia ,PRDT.servico,PRDT.portes,PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'R' as TipoProduto,MovProduto.Localizacao,MovProduto.Ref0,MovProduto.Ref1,MovProduto.RefDtValidade ");
            vSQL.AppendLine(",MCodigoBarras=IsNull(v_CodigosBarras.CodigoBarras,'') ");

            vSQL.AppendLine("From MovProduto with (nolock)  ");
            vSQL.AppendLine("Inner Join Produtos as PRDT  with (nolock) on PRDT.Codigo=MovProduto.Codigo  ");
            vSQL.AppendLine("Left Outer Join v_CodigosBarras on (v_CodigosBarras.Codigo = MovProduto.Codigo  ");
            vSQL.AppendLine("and v_CodigosBarras.Ref0=MovProduto.Ref0   ");
            vSQL.AppendLine("and v_CodigosBarras.Ref1=MovProduto.Ref1   ");
            vSQL.AppendLine("and v_CodigosBarras.RefDtValidade=MovProduto.RefDtValidade  ) ");
            
            vSQL.AppendLine("Where MovProduto.AfectaSTK<>'NA' and PRDT.ControloRef=1 ");
            vSQL.AppendLine(sb2.ToString());
            if (produto.Trim().Length != 0)
            {
                vSQL.Append(" and MovProduto.Codigo = @Produto ");
            }
            else
            {
                if (grupo.Trim().Length != 0)
                    vSQL.Append(" and PRDT.Grupo = @Grupo ");
                if (familia.Trim().Length != 0)
                    vSQL.Append(" and PRDT.familia = @Familia ");
                if (subfamilia.Trim().Length != 0)
                    vSQL.Append(" and PRDT.subfamilia = @SubFamilia ");
            }

            // The ORDER BY sorts the combined result of both branches. TipoProduto is the last
            // key, so for the same product fields '' rows come before 'R' rows.
            vSQL.AppendLine("order by PRDT.Codigo,PRDT.Descricao,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia, TipoProduto ");


            //OBTER VALORES CONFIGURAÇÕES 
            System.Data.DataTable dtConfigs = new System.Data.DataTable();
            SqlCommand cmdConfig = new SqlCommand();
            cmdConfig.Connection = connSQL;

            StringBuilder sbconfig = new StringBuilder();
            // The flags feed CtrlExistenciaProduto_semsql in the loop, which reads only Rows[0].
            // With no configuration rows, that read throws inside the guarded loop and the method
            // returns an exp_ result, but only if the product query returned rows.
            sbconfig.Append("select proddiversos,proddiversos2,proddiversos3,proddiversos4,proddiversos5,proddiversos6,proddiversos7,proddiversos8,ControlaQuant, ");
            sbconfig.Append(" paramgeraldiv.Controlaquant_Srv as controlaQuant_Servicos,paramgeraldiv.ControlaQuant_Por as controlaQuant_Portes,paramgeraldiv.Controlaquant_div as controlaQuant_Diversos ");
            sbconfig.Append(" from paramgeral ");
            sbconfig.Append(" left outer join paramgeraldiv on paramgeraldiv.numregisto>0 ");

            cmdConfig.CommandText = sbconfig.ToString();
            SqlDataAdapter dad = new SqlDataAdapter(cmdConfig);

            // This runs outside the guarded block, so an error here reaches the caller as an
            // exception, not as an exp_ string.
            dad.Fill(dtConfigs);

            // A new command is used so that the text and timeout apply to the product query only.
            // All four filter parameters are always bound. SQL Server accepts bound parameters
            // that the text does not reference.
            cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;
            cmdSQL.CommandText = vSQL.ToString();
            cmdSQL.CommandTimeout = MainMod.cmdTimeout;
            cmdSQL.Parameters.AddRange(parametrosArmazens.ToArray());
            cmdSQL.Parameters.AddWithValue("@Produto", produto);
            cmdSQL.Parameters.AddWithValue("@Grupo", grupo);
            cmdSQL.Parameters.AddWithValue("@Familia", familia);
            cmdSQL.Parameters.AddWithValue("@SubFamilia", subfamilia);

            // The insert command is rebuilt with its parameters declared once. Each reader row
            // only overwrites the parameter values before running the same INSERT.
            cmdSQLite.Dispose();
            cmdSQLite = new SQLiteCommand();
            cmdSQLite.Connection = connSQLite;

            cmdSQLite.Parameters.Clear();
            cmdSQLite.Parameters.Add("@Grupo", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Familia", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@SubFamilia", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@TipoProduto", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Codigo", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@CodigoBarras", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Descricao", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@IvaTabVenda", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@IvaTabCompra", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Localizacao", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Ref0", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Ref1", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@RefDtValidade", System.Data.DbType.String);
            cmdSQLite.Parameters.Add("@Existencia", System.Data.DbType.Decimal);

            cmdSQLite.Parameters.Add("@Identifica", System.Data.DbType.String);

            cmdSQLite.Parameters.Add("@CtrlExist", System.Data.DbType.Int32);
            cmdSQLite.Parameters.Add("@OutUnidades", System.Data.DbType.Int32);

            // Inventariado is always written as 0. Quantidade and DataSys are not set here and
            // stay null. OutUniCod starts null and is filled afterwards for rows with other units.
            sbSql.Append("Insert Into ProdutosInventario (");
            sbSql.Append("  OutUnidades, CtrlExist, IvaTabVenda, IvaTabCompra, Grupo, Familia, SubFamilia, TipoProduto, Codigo,Descricao, Localizacao, Ref0, Ref1, RefDtValidade, CodigoBarras,Existencia,Identifica,Inventariado ");
            sbSql.Append(") Values (");
            sbSql.Append("  @OutUnidades, @CtrlExist, @IvaTabVenda, @IvaTabCompra, @Grupo, @Familia, @SubFamilia, @TipoProduto, @Codigo, @Descricao, @Localizacao, @Ref0, @Ref1, @RefDtValidade, @CodigoBarras, @Existencia,@Identifica,0 ");
            sbSql.Append(")");

            cmdSQLite.CommandText = sbSql.ToString();


            try
            {
                // The insert and the OutUniCod pass are in one try, so any failure in either ends
                // the method through the catch below. Rows inserted before the failure stay in
                // SQLite.
                SqlDataReader dr = cmdSQL.ExecuteReader();
                decimal saldoCod;
                bool ctrlQuantidades;
                while (dr.Read())
                {
                    // Stock is requested per code, location and reference triple. For
                    // ControloRef=0 rows the references are '', so the balance is asked for with
                    // blank references.
                    saldoCod= verba.SaldoProduto_STR_PRC(dr["Codigo"].ToString(), dr["Localizacao"].ToString(), dr["Ref0"].ToString(), dr["Ref1"].ToString(), dr["RefDtValidade"].ToString());
                    cmdSQLite.Parameters["@Codigo"].Value = dr["Codigo"].ToString();
                    cmdSQLite.Parameters["@CodigoBarras"].Value = dr["MCodigoBarras"].ToString();
                    cmdSQLite.Parameters["@Descricao"].Value = dr["Descricao"].ToString();
                    cmdSQLite.Parameters["@IvaTabVenda"].Value = dr["IvaTabVenda"].ToString();
                    cmdSQLite.Parameters["@IvaTabCompra"].Value = dr["IvaTabCompra"].ToString();
                    cmdSQLite.Parameters["@Grupo"].Value = dr["Grupo"].ToString();
                    cmdSQLite.Parameters["@Familia"].Value = dr["Familia"].ToString();
                    cmdSQLite.Parameters["@SubFamilia"].Value = dr["SubFamilia"].ToString();
                    cmdSQLite.Parameters["@TipoProduto"].Value = dr["TipoProduto"].ToString();
                    cmdSQLite.Parameters["@Localizacao"].Value = dr["Localizacao"].ToString();
                    cmdSQLite.Parameters["@Ref0"].Value = dr["Ref0"].ToString();
                    cmdSQLite.Parameters["@Ref1"].Value = dr["Ref1"].ToString();
                    cmdSQLite.Parameters["@RefDtValidade"].Value = dr["RefDtValidade"].ToString();
                    cmdSQLite.Parameters["@OutUnidades"].Value = dr["OutUnidades"].ToString();

                    cmdSQLite.Parameters["@Existencia"].Value = saldoCod;
                    // Each row gets a unique key in the form
                    // "{XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}", in upper case with braces.
                    cmdSQLite.Parameters["@Identifica"].Value = "{" + System.Guid.NewGuid().ToString().ToUpper() + "}";

                    // The decision combines the first configuration row with the product's own
                    // ctrlexistencia, servico and portes values. It is stored as 1 or 0 in the
                    // Int32 column.
                    ctrlQuantidades = verba.CtrlExistenciaProduto_semsql(
                                              dr["Codigo"].ToString(),
                                              dtConfigs.Rows[0]["proddiversos"],
                                              dtConfigs.Rows[0]["proddiversos2"],
                                              dtConfigs.Rows[0]["ControlaQuant"],
                                              dtConfigs.Rows[0]["controlaQuant_Diversos"],
                                              dtConfigs.Rows[0]["controlaQuant_Servicos"],
                                              dtConfigs.Rows[0]["controlaQuant_Portes"],
                                              dr["ctrlexistencia"],
                                              dr["servico"],
                                              dr["portes"]
                                              );

                    if (ctrlQuantidades)
                        cmdSQLite.Parameters["@CtrlExist"].Value = 1;
                    else
                        cmdSQLite.Parameters["@CtrlExist"].Value = 0;
                    cmdSQLite.ExecuteNonQuery();
                }

                // The reader must be closed before the next command runs on connSQL, because an
                // open reader occupies the connection.
                dr.Close();
                dr.Dispose();

                //produtos que configurou se outras unidades e ainda não tem definido OutUniCod no produtosinventario
                //efetuar um select e ir buscar o outunicod ao movimento
                SQLiteCommand cmd2 = new SQLiteCommand();
                cmd2.Connection = connSQLite;
                // The pairs are distinct because one code and location can have several inserted
                // rows, one per barcode or reference. A single lookup then serves all of them.
                cmd2.CommandText = "Select Distinct Codigo,Localizacao from ProdutosInventario where OutUnidades=1 ";

                SQLiteDataAdapter dad2 = new SQLiteDataAdapter(cmd2);
                DataTable dt2 = new DataTable();
                // The pairs are fully loaded into dt2 first, so cmd2 can then be reused for the
                // UPDATE statements.
                dad2.Fill(dt2);
                //percorrer a lista e ir buscar o outunicods
                string movoutunicod;
                SqlCommand cmdOutUniCod;
                SqlDataReader drOutUniCod;

                foreach (DataRow rtv2 in dt2.Rows)
                {
                    movoutunicod = "";

                    cmdOutUniCod = new SqlCommand();
                    cmdOutUniCod.Connection = connSQL;
                    cmdOutUniCod.Parameters.Clear();

                    // The movement with the highest NumRegisto for the code and location is taken
                    // as the latest. If none exists, movoutunicod stays "".
                    cmdOutUniCod.CommandText = "select top 1 OutUniCod from movproduto With (NoLock) where codigo=@codigo and localizacao=@localizacao order by NumRegisto desc";
                    cmdOutUniCod.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = rtv2["Codigo"];
                    cmdOutUniCod.Parameters.Add("@localizacao", SqlDbType.VarChar, 5).Value = rtv2["Localizacao"];

                    drOutUniCod = cmdOutUniCod.ExecuteReader();
                    if (drOutUniCod.Read())
                    {
                        movoutunicod = drOutUniCod["OutUniCod"].ToString();
                    }
                    // Closing the reader frees connSQL for the next iteration's query.
                    drOutUniCod.Close();


                    // A blank or missing unit code leaves OutUniCod null for that pair.
                    if (movoutunicod.Trim().Length > 0)
                    {
                        // cmd2 is reused on each pass, so its old parameters must be cleared
                        // first. Otherwise the Add calls would add a second set of the same names.
                        cmd2.Parameters.Clear();

                        // The update hits every row with this code and location, so all barcode
                        // and reference rows for the pair receive the same unit code.
                        cmd2.CommandText = "Update ProdutosInventario set OutUniCod=@outunicod where Codigo=@codigo and Localizacao=@localizacao";
                        cmd2.Parameters.Add("@codigo", DbType.String).Value = rtv2["Codigo"];
                        cmd2.Parameters.Add("@localizacao", DbType.String).Value = rtv2["Localizacao"];
                        cmd2.Parameters.Add("@outunicod", DbType.String).Value = movoutunicod;

                        cmd2.ExecuteNonQuery();
                    }
                }

                //fechar dat
                dad2.Dispose();
                cmd2.Dispose();
            }
            catch (Exception ex)
            {
                // Both connections are closed and disposed here, so the caller cannot use them
                // after an exp_ result.
                cmdSQLite.Dispose();

                connSQLite.Close();
                connSQLite.Dispose();

                cmdSQL.Dispose();
                connSQL.Close();
                connSQL.Dispose();
                return ("exp_" + "ProdutosInventario" + " " + ex.Message);
            }
            // On success only the SQLite command is disposed. Both connections stay open for the
            // caller.
            cmdSQLite.Dispose();
            
            return "";
        }

        /// <summary>
        /// Creates the table filled by ProdutosInventario_InsertRegistos, with five lookup indexes.
        /// NOCASE makes comparisons on the text columns ignore ASCII letter case, so Codigo "ab1"
        /// and "AB1" match in WHERE and UPDATE. If the table or an index already exists, the
        /// SQLiteException closes the connection and the method returns an exp_ result.
        /// </summary>
        private string ProdutosInventario_CriaEstruturas(ref SQLiteConnection conn)
        {
            StringBuilder b = new StringBuilder();
            b.Append("Create Table " + "ProdutosInventario" + " (");
            // NumRegisto becomes the rowid alias. AUTOINCREMENT keeps its values from being reused
            // after deletes.
            b.Append("NumRegisto integer primary key autoincrement");
            b.Append(", Codigo text null COLLATE NOCASE");
            b.Append(", CodigoBarras text null COLLATE NOCASE");
            b.Append(", IvaTabVenda text null COLLATE NOCASE");
            b.Append(", IvaTabCompra text null COLLATE NOCASE");
            b.Append(", Descricao text null COLLATE NOCASE");
            b.Append(", TipoProduto text null COLLATE NOCASE");
            b.Append(", Grupo text null COLLATE NOCASE");
            b.Append(", Familia text null COLLATE NOCASE");
            b.Append(", Subfamilia text null COLLATE NOCASE");
            b.Append(", Localizacao text null COLLATE NOCASE");
            b.Append(", Ref0 text null COLLATE NOCASE");
            b.Append(", Ref1 text null COLLATE NOCASE");
            b.Append(", RefDtValidade text null COLLATE NOCASE");
            // Quantidade has no writer in this file. Existencia holds the balance computed during
            // the insert.
            b.Append(", Quantidade real null ");
            b.Append(", Existencia real null ");
            b.Append(", Inventariado integer null ");
            b.Append(", CtrlExist integer null ");
            b.Append(", OutUnidades integer NULL");
            b.Append(", OutUniCod text null COLLATE NOCASE");
            b.Append(", Identifica text null COLLATE NOCASE");
            b.Append(", DataSys text null COLLATE NOCASE");
            b.Append(")");

            SQLiteCommand cmd = new SQLiteCommand();
            try
            {
                cmd.Connection = conn;
                cmd.CommandText = b.ToString();
                cmd.ExecuteNonQuery();

                // The indexes are created after the table in the same try, so a failure partway
                // leaves the table and any earlier indexes in place.
                cmd.CommandText = "CREATE INDEX ProdutosInventario0 ON ProdutosInventario (Codigo)";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE INDEX ProdutosInventario1 ON ProdutosInventario (Localizacao)";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE INDEX ProdutosInventario2 ON ProdutosInventario (Grupo)";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE INDEX ProdutosInventario3 ON ProdutosInventario (Familia)";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE INDEX ProdutosInventario4 ON ProdutosInventario (Subfamilia)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                // Only the SQLite connection is closed here, because this method receives no SQL
                // Server connection.
                cmd.Dispose();

                conn.Close();
                conn.Dispose();

                return ("exp_" + ex1.Message);
            }
            cmd.Dispose();  
            return "";
        }

        /// <summary>
        /// Creates the label tables in SQLite. Most are built from SQL Server table definitions
        /// through CSQLSQLite, plus the local ChavesEtiquetas table and, when criaClientes is true,
        /// Clientes. Each table has its own guarded block. The first SQLiteException closes both
        /// connections and returns exp_ plus the message, so later tables are not created and
        /// earlier ones remain.
        /// </summary>
        private string Etiquetas_CriaEstruturas(ref SqlConnection connSQL, ref SQLiteConnection conn, bool criaClientes)
        {
            SQLiteCommand cmd = new SQLiteCommand();
            cmd.Connection = conn;
            try
            {
                // The generated script is run as given, followed by a unique index, so a later
                // insert of a repeated Etiq code fails.
                cmd.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "Etiq", "", "");
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE Unique INDEX IX_Etiq ON Etiq (Codigo)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                cmd.Dispose();

                conn.Close();
                conn.Dispose();

                connSQL.Close();
                connSQL.Dispose();

                return ("exp_" + ex1.Message);
            }

            try
            {
                // EtiqCampos gets a non-unique index, so several rows may share one Codigo.
                cmd.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "EtiqCampos", "", "");
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE INDEX IX_EtiqCampos ON EtiqCampos (Codigo)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                cmd.Dispose();

                conn.Close();
                conn.Dispose();

                connSQL.Close();
                connSQL.Dispose();

                return ("exp_" + ex1.Message);
            }

            try
            {
                // The Produtos definition is created under the name EtiqProdutos. The four ALTER
                // statements then add the columns for other taxes. If the generated table already
                // has one of those columns, SQLite rejects the ALTER and the method aborts.
                cmd.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "Produtos", "", "", "EtiqProdutos", false);
                cmd.ExecuteNonQuery();

                cmd.CommandText = "Alter Table EtiqProdutos Add ValOutrosImp real null";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "Alter Table EtiqProdutos Add ValOutrosImp_SemIva real null";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "Alter Table EtiqProdutos Add ValOutrosImp_ValorIva real null";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "Alter Table EtiqProdutos Add DescricaoOutrosImpostos text null";
                cmd.ExecuteNonQuery();

                // The unique index keeps one EtiqProdutos row per Codigo.
                cmd.CommandText = "CREATE Unique INDEX IX_Produtos ON EtiqProdutos (Codigo)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                cmd.Dispose();

                conn.Close();
                conn.Dispose();

                connSQL.Close();
                connSQL.Dispose();

                return ("exp_" + ex1.Message);
            }

            try
            {
                // TabIva and Fornece follow the same pattern: the table is copied from SQL Server,
                // then a unique index is put on Codigo.
                cmd.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "TabIva", "", "");
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE Unique INDEX IX_TabIva ON TabIva (Codigo)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                cmd.Dispose();

                conn.Close();
                conn.Dispose();

                connSQL.Close();
                connSQL.Dispose();

                return ("exp_" + ex1.Message);
            }

            try
            {
                cmd.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "Fornece", "", "");
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE Unique INDEX IX_Fornece ON Fornece (Codigo)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                cmd.Dispose();

                conn.Close();
                conn.Dispose();

                connSQL.Close();
                connSQL.Dispose();

                return ("exp_" + ex1.Message);
            }

            try
            {
                StringBuilder sb = new StringBuilder();


                // ChavesEtiquetas is defined here, not copied from SQL Server. Its columns
                // identify a product at a location and reference, together with a quantity.
                sb.Append("Create Table ChavesEtiquetas (");
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", Codigo text null COLLATE NOCASE");
                sb.Append(", CodigoBarras text null COLLATE NOCASE");
                sb.Append(", Localizacao text null COLLATE NOCASE");
                sb.Append(", Ref0 varchar text null COLLATE NOCASE");
                sb.Append(", Ref1 varchar text null COLLATE NOCASE");
                sb.Append(", RefDtValidade text null COLLATE NOCASE");
                sb.Append(", Quantidade real null");
                sb.Append(")");

                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();

                // The six-column unique index rejects a second row with the same key. SQLite
                // treats NULLs as distinct in unique indexes, so rows that have a NULL key column
                // are not deduplicated.
                cmd.CommandText = "CREATE Unique INDEX IX_ChavesEtiquetas ON ChavesEtiquetas (Codigo, CodigoBarras, Localizacao, Ref0, Ref1, RefDtValidade)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                cmd.Dispose();

                conn.Close();
                conn.Dispose();

                connSQL.Close();
                connSQL.Dispose();

                return ("exp_" + ex1.Message);
            }

            // The Clientes table is only created when the caller asks for it, and it follows the
            // same copy-and-index steps.
            if (criaClientes)
            {
                try
                {
                    cmd.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "Clientes", "", "");
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "CREATE Unique INDEX IX_Cientes ON Clientes (Codigo)";
                    cmd.ExecuteNonQuery();
                }
                catch (SQLiteException ex1)
                {
                    cmd.Dispose();

                    conn.Close();
                    conn.Dispose();

                    connSQL.Close();
                    connSQL.Dispose();

                    return ("exp_" + ex1.Message);
                }
            }

            // On success only the command is disposed, and both connections are left open for the
            // caller.
            cmd.Dispose();
            return "";
        }

    }
}
