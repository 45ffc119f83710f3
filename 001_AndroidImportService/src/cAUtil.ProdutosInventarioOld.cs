/*
 * Copies stock rows for an inventory count from SQL Server into the local SQLite table
 * ProdutosInventario. The method first tries to create two indexes and the view v_CodigosBarras,
 * and ignores any error from them. It then builds one UNION ALL query with three branches: plain
 * products, lot products and reference-variant products. Each branch is filtered by the same
 * warehouse, product or group/family/subfamily, and location conditions. While the reader is open,
 * stock is computed for each row through eurogest on a second connection, and the row is inserted
 * through one reused, parameterized SQLite command. Afterwards OutUniCod is filled in for
 * OutUnidades rows from the latest movement. On success the method returns an empty string; on
 * failure it returns an error text after closing both connections it was given.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Data.SQLite;
using System.Drawing.Imaging;

namespace AndroidImportService
{
    public partial class cAUtil
    {
        /// <summary>
        /// listaarmazens is a ';'-separated list of warehouse codes, and blank entries are skipped.
        /// A non-blank produto replaces the grupo, familia and subfamilia filters, and localizacao
        /// is applied on its own. The connSQL and connSQLite connections must already be open. The
        /// SQLite side is never opened here, and both connections are closed and disposed if the
        /// main block fails.
        /// </summary>
        private string ProdutosInventario_InsertRegistos_old(SqlConnection connSQL, SQLiteConnection connSQLite, FenraTroGest eurogest, string listaarmazens, string localizacao, string grupo
          , string familia, string subfamilia, string produto)
        {
            // sb holds each SQL text in turn, sb2 holds the SQLite insert, and sbwhere holds the
            // warehouse OR-clause shared by all three query branches.
            StringBuilder sb = new StringBuilder();
            StringBuilder sb2 = new StringBuilder();
            StringBuilder sbwhere = new StringBuilder();
            char[] charSeparators = new char[] { ';' };
            // Split keeps empty entries, so the array index stays aligned with the @armazemN
            // parameter names added further down. For example, "01;;03" gives ["01","","03"],
            // which uses @armazem0 and @armazem2.
            string[] armazens_array = listaarmazens.Split(charSeparators);
            // An empty or all-blank list adds no warehouse filter, so rows from every warehouse
            // are read.
            if (listaarmazens.Trim().Length > 0)
            {
                if (armazens_array.Length > 0)
                {
                    sbwhere.Append(" and (");
                    for (int i = 0; i < armazens_array.Length; i++)
                    {
                        if (armazens_array[i].Trim().Length > 0)
                        {
                            // " or " goes before every term except the first, which is detected by
                            // the text still ending in the opening parenthesis.
                            if (!sbwhere.ToString().EndsWith("(")) { sbwhere.Append(" or "); }
                            // The parameter name uses the array index i, not a running count, so
                            // the names must be rebuilt with the same index in the parameter loop
                            // below.
                            sbwhere.AppendFormat(" MovProduto.Armazem=@armazem{0}", i);
                        }
                    }
                    // If every entry was blank, only " and (" was written, so the builder is
                    // cleared rather than leaving an empty "and ()" in the query. Otherwise the
                    // group is closed, e.g. " and ( MovProduto.Armazem=@armazem0 or
                    // MovProduto.Armazem=@armazem2 ) ".
                    if (sbwhere.ToString().EndsWith("(")) { sbwhere.Length = 0; } else { sbwhere.Append(" ) "); }
                }
            }


            // This command is used only for the index and view statements that follow, and is
            // replaced before the main query.
            SqlCommand SQLcmd = new SqlCommand();
            SQLcmd.Connection = connSQL;


            SQLiteCommand SQLiteCmd = new SQLiteCommand();
            SQLiteCmd.Connection = connSQLite;

            // e only receives caught exceptions. Its message is used in the error text returned
            // from the final catch.
            Exception e;

            // CREATE INDEX fails when the index already exists. The error is caught and dropped,
            // so later runs carry on past this step.
            try
            {
                sb = new StringBuilder();
                sb.AppendLine("CREATE NONCLUSTERED INDEX [ix_autil_CodbaCodEsSxRefMoCoTaCoFo] ON [dbo].[MovProduto]");
                sb.AppendLine("(");
                sb.AppendLine("   [CodigoBarras] ASC,");
                sb.AppendLine("   [Codigo] ASC,");
                sb.AppendLine("   [Estacao] ASC,");
                sb.AppendLine("   [Sexo] ASC,");
                sb.AppendLine("   [Referencia] ASC,");
                sb.AppendLine("   [Modelo] ASC,");
                sb.AppendLine("   [Cor] ASC,");
                sb.AppendLine("   [Tamanho] ASC,");
                sb.AppendLine("   [Comprimento] ASC,");
                sb.AppendLine("   [Fornece] ASC ");
                sb.AppendLine(")");
                SQLcmd.CommandText = sb.ToString();
                SQLcmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            { e = ex; }

            // Same pattern for the Referencia/Lote index on Produtos, with any error swallowed.
            try
            {
                sb = new StringBuilder();
                sb.AppendLine("CREATE NONCLUSTERED INDEX [ix_autil_relo] ON [dbo].[Produtos]");
                sb.AppendLine("(");
                sb.AppendLine("    [Referencia] ASC,");
                sb.AppendLine("    [Lote] ASC ");
                sb.AppendLine(")");
                SQLcmd.CommandText = sb.ToString();
                SQLcmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            { e = ex; }

            // The view lists distinct barcodes per product in three shapes that share the same
            // columns. Products with Lote=0 and Referencia='0' get blank lot and variant columns.
            // Lot products keep MovProduto.Lote. Reference products keep the variant columns. The
            // blanks let the main query join each branch on its own key columns. Creation errors
            // are swallowed; if the view does not exist at all, the main query below fails and the
            // method returns the error text.
            try
            {

                sb = new StringBuilder();
                sb.AppendLine("Create View v_CodigosBarras ");
                sb.AppendLine("as  ");
                sb.AppendLine("Select distinct MovProduto.Codigo, MovProduto.CodigoBarras,  ");
                sb.AppendLine("'' as Lote,  ");
                sb.AppendLine("'' as Estacao, '' as Sexo, '' as Referencia, '' as Modelo,  '' as Cor, '' as Tamanho,  ");
                sb.AppendLine("'' as Comprimento, '' as Fornece  ");
                sb.AppendLine("from MovProduto With (NoLock) ");
                // Only movements with a non-empty barcode feed the view, so products without one
                // get an empty MCodigoBarras through the IsNull in the main query.
                sb.AppendLine("Inner Join Produtos With (NoLock) on Produtos.Codigo=MovProduto.Codigo and Produtos.Lote=0 and Produtos.Referencia='0' ");
                sb.AppendLine("Where MovProduto.CodigoBarras <> '' ");
                sb.AppendLine("Union ");
                sb.AppendLine("Select distinct MovProduto.Codigo, MovProduto.CodigoBarras,  ");
                sb.AppendLine("MovProduto.Lote,  ");
                sb.AppendLine("'' as Estacao, '' as Sexo, '' as Referencia, '' as Modelo,  '' as Cor, '' as Tamanho, ");
                sb.AppendLine("'' as Comprimento, '' as Fornece ");
                sb.AppendLine("from MovProduto With (NoLock) ");
                sb.AppendLine("Inner Join Produtos With (NoLock) on Produtos.Codigo=MovProduto.Codigo and Produtos.Lote=1 and Produtos.Referencia='0' ");
                sb.AppendLine("Where MovProduto.CodigoBarras <> '' ");
                sb.AppendLine("Union ");
                sb.AppendLine("Select distinct MovProduto.Codigo, MovProduto.CodigoBarras,  ");
                sb.AppendLine("'' as Lote,  ");
                sb.AppendLine("MovProduto.Estacao, MovProduto.Sexo, MovProduto.Referencia, MovProduto.Modelo,  MovProduto.Cor, MovProduto.Tamanho, ");
                sb.AppendLine("MovProduto.Comprimento, MovProduto.Fornece ");
                sb.AppendLine("from MovProduto With (NoLock) ");
                sb.AppendLine("Inner Join Produtos With (NoLock) on Produtos.Codigo=MovProduto.Codigo and Produtos.Lote=0 and Produtos.Referencia='1' ");
                sb.AppendLine("Where MovProduto.CodigoBarras <> '' ");
                SQLcmd.CommandText = sb.ToString();
                SQLcmd.ExecuteNonQuery();
            }
            catch
            { }

            // The first branch covers plain products (Lote=0, Referencia='0'). TipoProduto is ''
            // and the lot and variant columns are blank literals, so all three branches line up
            // column by column for UNION ALL.
            sb = new StringBuilder();
            sb.AppendLine("Select distinct Arm.IgnoraCtrlExistencia ,PRDT.OutUnidades, PRDT.ctrlexistencia ,PRDT.servico,PRDT.portes,PRDT.Lote as prdt_lote,PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'' as TipoProduto,MovProduto.Armazem,MovProduto.Localizacao,'' as Lote,'' as Estacao,'' as Sexo,'' as Referencia,'' as Modelo,'' as Cor,'' as Tamanho,'' as Comprimento,'' as Fornecedor  ");
            sb.AppendLine(",MCodigoBarras=IsNull(v_CodigosBarras.CodigoBarras,''), PRDT.DispositivoMedic, PRDT.DispositivoMedicRepeteSerie ");
            sb.AppendLine(", ");
            // A serial number is returned only when DispositivoMedic is 1 and the product's
            // SAFT_SerialNumber, upper-cased, equals 'NOLANCA'. In that case it comes from the
            // movement's MovProdutoOutrosDados row; in every other case it is ''. This value later
            // decides which stock function is called.
            sb.AppendLine("(Case PRDT.DispositivoMedic ");
            sb.AppendLine("When 1 Then ");
            sb.AppendLine("    (Case Upper(PRDT.SAFT_SerialNumber) ");
            sb.AppendLine("    When 'NOLANCA' then Convert(varchar (500), MovProdutoOutrosDados.SAFT_SerialNumber)  ");
            sb.AppendLine("    Else '' ");
            sb.AppendLine("    End)");
            sb.AppendLine("Else '' ");
            sb.AppendLine("End)  as SAFT_SerialNumber,  ");
            sb.AppendLine("'' as UDI ");
            sb.AppendLine("From MovProduto with (nolock)  ");
            sb.AppendLine("Inner Join Produtos as PRDT with (nolock) on PRDT.Codigo=MovProduto.Codigo  ");
            sb.AppendLine("Inner Join Armazens as Arm with (nolock) on Arm.Codigo=MovProduto.Armazem    ");
            // The plain branch joins the view on Codigo alone. A product with several distinct
            // barcodes therefore gives one result row, and one inserted row, per barcode.
            sb.AppendLine("Left Outer Join v_CodigosBarras on v_CodigosBarras.Codigo = MovProduto.Codigo ");
            sb.AppendLine("Left Outer Join MovProdutoOutrosDados With (NoLock) on MovProdutoOutrosDados.IdentificaMP = MovProduto.Identifica ");
            // Movements whose AfectaSTK is 'NA' are excluded in all three branches.
            sb.AppendLine("Where MovProduto.AfectaSTK<>'NA' and PRDT.Lote=0 and PRDT.Referencia='0' ");
            // The same warehouse clause is appended after the WHERE of each branch. Its parameters
            // are bound once and shared by every branch.
            sb.AppendLine(sbwhere.ToString());
            // A product code filter takes precedence, so the group, family and subfamily filters
            // are not written when produto is given.
            if (produto.Trim().Length > 0)
            {
                sb.Append(" and MovProduto.Codigo=@produto ");
            }
            else
            {
                if (grupo.Trim().Length > 0) { sb.Append(" and PRDT.Grupo=@grupo "); }
                if (familia.Trim().Length > 0) { sb.Append(" and PRDT.Familia=@familia "); }
                if (subfamilia.Trim().Length > 0) { sb.Append(" and PRDT.SubFamilia=@subfamilia "); }
            }
            if (localizacao.Trim().Length > 0) { sb.Append(" and MovProduto.Localizacao=@localizacao "); }
            // UNION ALL keeps duplicates between branches, while DISTINCT inside each branch
            // removes repeats within it.
            sb.AppendLine("union all ");
            // The lot branch sets TipoProduto to 'L' and returns the movement's Lote, which the
            // stock function and the insert both use.
            sb.AppendLine("Select distinct Arm.IgnoraCtrlExistencia ,PRDT.OutUnidades, PRDT.ctrlexistencia ,PRDT.servico,PRDT.portes,PRDT.Lote as prdt_lote,PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'L' as TipoProduto,MovProduto.Armazem,MovProduto.Localizacao,MovProduto.Lote,'' as Estacao,'' as Sexo,'' as Referencia,'' as Modelo,'' as Cor,'' as Tamanho,'' as Comprimento,'' as Fornecedor  ");
            sb.AppendLine(",MCodigoBarras=IsNull(v_CodigosBarras.CodigoBarras,''), PRDT.DispositivoMedic, PRDT.DispositivoMedicRepeteSerie ");
            sb.AppendLine(", ");
            sb.AppendLine("(Case PRDT.DispositivoMedic ");
            sb.AppendLine("When 1 Then ");
            sb.AppendLine("    (Case Upper(PRDT.SAFT_SerialNumber) ");
            sb.AppendLine("    When 'NOLANCA' then Convert(varchar (500), MovProdutoOutrosDados.SAFT_SerialNumber)  ");
            sb.AppendLine("    Else '' ");
            sb.AppendLine("    End)");
            sb.AppendLine("Else '' ");
            sb.AppendLine("End)  as SAFT_SerialNumber,  ");
            sb.AppendLine("'' as UDI ");
            sb.AppendLine("From MovProduto with (nolock)  ");
            sb.AppendLine("Inner Join Produtos as PRDT  with (nolock) on PRDT.Codigo=MovProduto.Codigo  ");
            sb.AppendLine("Inner Join Armazens as Arm  with (nolock) on Arm.Codigo=MovProduto.Armazem    ");
            sb.AppendLine("Left Outer Join v_CodigosBarras on v_CodigosBarras.Codigo = MovProduto.Codigo  ");
            // Here the barcode must match both product and lot, so each lot picks up only its own
            // barcodes.
            sb.AppendLine("and v_CodigosBarras.Lote=MovProduto.Lote  ");
            sb.AppendLine("Left Outer Join MovProdutoOutrosDados With (NoLock) on MovProdutoOutrosDados.IdentificaMP = MovProduto.Identifica ");
            // Lot movements with an empty Lote are left out of the lot branch.
            sb.AppendLine("Where MovProduto.AfectaSTK<>'NA'  and MovProduto.Lote<>'' and PRDT.Lote=1 ");
            sb.AppendLine(sbwhere.ToString());
            if (produto.Trim().Length > 0)
            {
                sb.Append(" and MovProduto.Codigo=@produto ");
            }
            else
            {
                if (grupo.Trim().Length > 0) { sb.Append(" and PRDT.Grupo=@grupo "); }
                if (familia.Trim().Length > 0) { sb.Append(" and PRDT.Familia=@familia "); }
                if (subfamilia.Trim().Length > 0) { sb.Append(" and PRDT.SubFamilia=@subfamilia "); }
            }
            if (localizacao.Trim().Length > 0) { sb.Append(" and MovProduto.Localizacao=@localizacao "); }
            sb.AppendLine("union all ");
            // The reference branch sets TipoProduto to 'R' and returns the variant columns. The
            // Lote column is an unnamed '' here, which takes its name from the first branch under
            // UNION.
            sb.AppendLine("Select distinct Arm.IgnoraCtrlExistencia ,PRDT.OutUnidades, PRDT.ctrlexistencia ,PRDT.servico,PRDT.portes,PRDT.Lote as prdt_lote,PRDT.Codigo,PRDT.Descricao,PRDT.IvaTabVenda,PRDT.IvaTabCompra,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia,'R' as TipoProduto,MovProduto.Armazem,MovProduto.Localizacao,'',MovProduto.Estacao,MovProduto.Sexo,MovProduto.Referencia,MovProduto.Modelo,MovProduto.Cor,MovProduto.Tamanho,MovProduto.Comprimento,MovProduto.Fornece  ");
            sb.AppendLine(",MCodigoBarras=IsNull(v_CodigosBarras.CodigoBarras,''), PRDT.DispositivoMedic, PRDT.DispositivoMedicRepeteSerie ");
            sb.AppendLine(", ");
            sb.AppendLine("(Case PRDT.DispositivoMedic ");
            sb.AppendLine("When 1 Then ");
            sb.AppendLine("    (Case Upper(PRDT.SAFT_SerialNumber) ");
            sb.AppendLine("    When 'NOLANCA' then Convert(varchar (500), MovProdutoOutrosDados.SAFT_SerialNumber)  ");
            sb.AppendLine("    Else '' ");
            sb.AppendLine("    End)");
            sb.AppendLine("Else '' ");
            sb.AppendLine("End)  as SAFT_SerialNumber,  ");
            sb.AppendLine("'' as UDI ");
            sb.AppendLine("From MovProduto with (nolock)  ");
            sb.AppendLine("Inner Join Produtos as PRDT  with (nolock) on PRDT.Codigo=MovProduto.Codigo  ");
            sb.AppendLine("Inner Join Armazens as Arm  with (nolock) on Arm.Codigo=MovProduto.Armazem    ");
            // A barcode matches only when all eight variant columns match, so each variant
            // combination gets its own barcode.
            sb.AppendLine("Left Outer Join v_CodigosBarras on (v_CodigosBarras.Codigo = MovProduto.Codigo  ");
            sb.AppendLine("and v_CodigosBarras.Estacao=MovProduto.Estacao   ");
            sb.AppendLine("and v_CodigosBarras.Sexo=MovProduto.Sexo   ");
            sb.AppendLine("and v_CodigosBarras.Referencia=MovProduto.Referencia   ");
            sb.AppendLine("and v_CodigosBarras.Modelo=MovProduto.Modelo   ");
            sb.AppendLine("and v_CodigosBarras.Cor=MovProduto.Cor   ");
            sb.AppendLine("and v_CodigosBarras.Tamanho=MovProduto.Tamanho   ");
            sb.AppendLine("and v_CodigosBarras.Comprimento=MovProduto.Comprimento   ");
            sb.AppendLine("and v_CodigosBarras.Fornece=MovProduto.Fornece ) ");
            sb.AppendLine("Left Outer Join MovProdutoOutrosDados With (NoLock) on MovProdutoOutrosDados.IdentificaMP = MovProduto.Identifica ");
            // Reference movements with an empty Chave are left out.
            sb.AppendLine("Where MovProduto.AfectaSTK<>'NA' and MovProduto.Chave<>'' and PRDT.Referencia='1' ");
            sb.AppendLine(sbwhere.ToString());
            if (produto.Trim().Length > 0)
            {
                sb.Append(" and MovProduto.Codigo=@produto ");
            }
            else
            {
                if (grupo.Trim().Length > 0) { sb.Append(" and PRDT.Grupo=@grupo "); }
                if (familia.Trim().Length > 0) { sb.Append(" and PRDT.Familia=@familia "); }
                if (subfamilia.Trim().Length > 0) { sb.Append(" and PRDT.SubFamilia=@subfamilia "); }
            }
            if (localizacao.Trim().Length > 0) { sb.Append(" and MovProduto.Localizacao=@localizacao "); }
            // ORDER BY applies to the whole union, which groups each product's rows together with
            // TipoProduto as the last sort key.
            sb.AppendLine("order by PRDT.Codigo,PRDT.Descricao,PRDT.Grupo,PRDT.Familia,PRDT.SubFamilia, TipoProduto ");

            // The general parameters are read once, before the loop. Only their first row is used
            // for every product row, so an empty ParamGeral makes the first product row throw
            // inside the try, and the method returns the error text.
            DataTable dt = new DataTable();
            SqlCommand SQLcmddt = new SqlCommand();
            SQLcmddt.Connection = connSQL;
            SQLcmddt.CommandText = "Select proddiversos,proddiversos2,ControlaQuant,controlaQuant_Diversos,controlaQuant_Servicos,controlaQuant_Portes from ParamGeral With (NoLock)";
            SqlDataAdapter sda = new SqlDataAdapter(SQLcmddt);
            // This Fill is outside the try, so its errors go to the caller instead of producing
            // the "exp_" text.
            sda.Fill(dt);

            SQLcmd = new SqlCommand();
            SQLcmd.Connection = connSQL;
            SQLcmd.CommandText = sb.ToString();
            // The main query can be long-running, so it takes the shared timeout from MainMod
            // instead of the default.
            SQLcmd.CommandTimeout = MainMod.cmdTimeout;
            // All filter parameters are bound even when the SQL text does not reference them.
            SQLcmd.Parameters.AddWithValue("@produto", produto);
            SQLcmd.Parameters.AddWithValue("@grupo", grupo);
            SQLcmd.Parameters.AddWithValue("@familia", familia);
            SQLcmd.Parameters.AddWithValue("@subfamilia", subfamilia);
            SQLcmd.Parameters.AddWithValue("@localizacao", localizacao);
            // The same i index and blank-skip rule as in the clause loop above, so every @armazemN
            // in the text gets a value.
            for (int i = 0; i < armazens_array.Length; i++)
            {
                if (armazens_array[i].Trim().Length > 0) { SQLcmd.Parameters.AddWithValue("@armazem" + i, armazens_array[i]); }
            }

            // The SQLite parameters are declared once with their types and only have their values
            // replaced for each reader row.
            SQLiteCmd.Parameters.Clear();
            SQLiteCmd.Parameters.Add("@Grupo", DbType.String);
            SQLiteCmd.Parameters.Add("@Familia", DbType.String);
            SQLiteCmd.Parameters.Add("@SubFamilia", DbType.String);
            SQLiteCmd.Parameters.Add("@TipoProduto", DbType.String);
            SQLiteCmd.Parameters.Add("@Codigo", DbType.String);
            SQLiteCmd.Parameters.Add("@CodigoBarras", DbType.String);
            SQLiteCmd.Parameters.Add("@Descricao", DbType.String);
            SQLiteCmd.Parameters.Add("@IvaTabVenda", DbType.String);
            SQLiteCmd.Parameters.Add("@IvaTabCompra", DbType.String);
            SQLiteCmd.Parameters.Add("@Armazem", DbType.String);
            SQLiteCmd.Parameters.Add("@Localizacao", DbType.String);
            SQLiteCmd.Parameters.Add("@Lote", DbType.String);
            SQLiteCmd.Parameters.Add("@Estacao", DbType.String);
            SQLiteCmd.Parameters.Add("@Sexo", DbType.String);
            SQLiteCmd.Parameters.Add("@Referencia", DbType.String);
            SQLiteCmd.Parameters.Add("@Modelo", DbType.String);
            SQLiteCmd.Parameters.Add("@Cor", DbType.String);
            SQLiteCmd.Parameters.Add("@Tamanho", DbType.String);
            SQLiteCmd.Parameters.Add("@Comprimento", DbType.String);
            SQLiteCmd.Parameters.Add("@Fornecedor", DbType.String);
            SQLiteCmd.Parameters.Add("@Existencia", DbType.Decimal);
            SQLiteCmd.Parameters.Add("@Identifica", DbType.String);
            SQLiteCmd.Parameters.Add("@CtrlExist", DbType.Int32);
            SQLiteCmd.Parameters.Add("@OutUnidades", DbType.Int32);
            SQLiteCmd.Parameters.Add("@DispositivoMedic", DbType.Int32);
            SQLiteCmd.Parameters.Add("@DispositivoMedicRepeteSerie", DbType.Int32);
            SQLiteCmd.Parameters.Add("@SAFT_SerialNumber", DbType.String);
            SQLiteCmd.Parameters.Add("@UDI", DbType.String);

            // Inventariado is written as the literal 0 for every new row. Every other value comes
            // from parameters.
            sb2.Append("Insert Into ProdutosInventario (");
            sb2.Append("  CodigoBarras, OutUnidades, CtrlExist, IvaTabVenda, IvaTabCompra, Grupo, Familia, SubFamilia, TipoProduto, Codigo");
            sb2.Append(",Descricao, Armazem, Localizacao, Lote, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornecedor");
            sb2.Append(",CodigoBarras,Existencia,Identifica,Inventariado, DispositivoMedic, DispositivoMedicRepeteSerie");
            sb2.Append(", SAFT_SerialNumber, UDI ");
            sb2.Append(") Values (");
            sb2.Append("  @CodigoBarras, @OutUnidades, @CtrlExist, @IvaTabVenda, @IvaTabCompra, @Grupo, @Familia, @SubFamilia, @TipoProduto, @Codigo");
            sb2.Append(", @Descricao, @Armazem, @Localizacao, @Lote, @Estacao, @Sexo, @Referencia, @Modelo, @Cor, @Tamanho, @Comprimento, @Fornecedor");
            sb2.Append(", @CodigoBarras, @Existencia,@Identifica,0, @DispositivoMedic, @DispositivoMedicRepeteSerie");
            sb2.Append(", @SAFT_SerialNumber, @UDI");
            sb2.Append(")");
            SQLiteCmd.CommandText = sb2.ToString();

            // The reader keeps connSQL busy, so the stock functions run their own queries on this
            // separate connection, built from eurogest's connection string.
            SqlConnection connSQLconect = new SqlConnection();
            connSQLconect.ConnectionString = eurogest.getConnstr;
            // codigo records the product being processed, so the error text can name the row that
            // failed. It stays "" if the failure happens before the first row.
            string codigo = "";
            try
            {
                connSQLconect.Open();
                SqlDataReader rdr = SQLcmd.ExecuteReader();
                // Reset for each row so one row's stock value never carries over to the next.
                decimal existencia = 0.0M;
                bool CtrlExist = false;
                while (rdr.Read())
                {
                    codigo = rdr["Codigo"].ToString();
                    existencia = 0.0M;
                    // A non-empty serial only comes out of the CASE when DispositivoMedic is 1 and
                    // 'NOLANCA' applies, so in practice the serial branch is chosen by that CASE.
                    // The serial-number balance also takes TipoProduto and the serial itself.
                    if ((MainMod.drint(rdr["DispositivoMedic"]) == 1) && (rdr["SAFT_SerialNumber"].ToString().Length > 0))
                    {
                        existencia = eurogest.SaldoProduto_SerialNumber(rdr["Codigo"].ToString(), rdr["Armazem"].ToString(), rdr["Localizacao"].ToString(),
                                rdr["Lote"].ToString(), rdr["Estacao"].ToString(), rdr["Sexo"].ToString(),
                                rdr["Referencia"].ToString(), rdr["Modelo"].ToString(), rdr["Cor"].ToString(),
                                rdr["Tamanho"].ToString(), rdr["Comprimento"].ToString(), rdr["Fornecedor"].ToString(),
                                rdr["TipoProduto"].ToString(),
                                rdr["SAFT_SerialNumber"].ToString(), connSQLconect);
                    }
                    else
                    {
                        // All other rows use the general balance function with the full key:
                        // product, warehouse, location, lot and the eight variant columns.
                        existencia = eurogest.SaldoProduto_STR_PRC(rdr["Codigo"].ToString(), rdr["Armazem"].ToString(), rdr["Localizacao"].ToString(),
                                        rdr["Lote"].ToString(), rdr["Estacao"].ToString(), rdr["Sexo"].ToString(),
                                        rdr["Referencia"].ToString(), rdr["Modelo"].ToString(), rdr["Cor"].ToString(),
                                        rdr["Tamanho"].ToString(), rdr["Comprimento"].ToString(), rdr["Fornecedor"].ToString(), "", "", true, connSQLconect);
                    }

                    ((SQLiteParameter)SQLiteCmd.Parameters["@Codigo"]).Value = rdr["Codigo"].ToString();
                    ((SQLiteParameter)SQLiteCmd.Parameters["@CodigoBarras"]).Value = rdr["MCodigoBarras"].ToString();
                    ((SQLiteParameter)SQLiteCmd.Parameters["@Descricao"]).Value = rdr["Descricao"].ToString();
                    ((SQLiteParameter)SQLiteCmd.Parameters["@IvaTabVenda"]).Value = rdr["IvaTabVenda"].ToString();
                    ((SQLiteParameter)SQLiteCmd.Parameters["@IvaTabCompra"]).Value = rdr["IvaTabCompra"].ToString();
                    ((SQLiteParameter)SQLiteCmd.Parameters["@Grupo"]).Value = rdr["Grupo"].ToString();
                    ((SQLiteParameter)SQLiteCmd.Parameters["@Familia"]).Value = rdr["Familia"].ToString();
                    ((SQLiteParameter)SQLiteCmd.Parameters["@SubFamilia"]).Value = rdr["SubFamilia"].ToString();
                    ((SQLiteParameter)SQLiteCmd.Parameters["@TipoProduto"]).Value = rdr["TipoProduto"].ToString();
                    ((SQLiteParameter)SQLiteCmd.Parameters["@Lote"]).Value = rdr["Lote"].ToString();
                    ((SQLiteParameter)SQLiteCmd.Parameters["@Estacao"]).Value = rdr["Estacao"].ToString();
                    ((SQLiteParameter)SQLiteCmd.Parameters["@Sexo"]).Value = rdr["Sexo"].ToString();
                    ((SQLiteParameter)SQLiteCmd.Parameters["@Referencia"]).Value = rdr["Referencia"].ToString();
                    ((SQLiteParameter)SQLiteCmd.Parameters["@Modelo"]).Value = rdr["Modelo"].ToString();
                    ((SQLiteParameter)SQLiteCmd.Parameters["@Cor"]).Value = rdr["Cor"].ToString();
                    ((SQLiteParameter)SQLiteCmd.Parameters["@Tamanho"]).Value = rdr["Tamanho"].ToString();
                    ((SQLiteParameter)SQLiteCmd.Parameters["@Comprimento"]).Value = rdr["Comprimento"].ToString();
                    ((SQLiteParameter)SQLiteCmd.Parameters["@Fornecedor"]).Value = rdr["Fornecedor"].ToString();
                    ((SQLiteParameter)SQLiteCmd.Parameters["@Armazem"]).Value = rdr["Armazem"].ToString();
                    ((SQLiteParameter)SQLiteCmd.Parameters["@Localizacao"]).Value = rdr["Localizacao"].ToString();
                    ((SQLiteParameter)SQLiteCmd.Parameters["@OutUnidades"]).Value = MainMod.drint(rdr["OutUnidades"]);
                    ((SQLiteParameter)SQLiteCmd.Parameters["@Existencia"]).Value = existencia;
                    ((SQLiteParameter)SQLiteCmd.Parameters["@Identifica"]).Value = "{" + Guid.NewGuid().ToString().ToUpper() + "}";

                    //  verificar se artigo devera ser controlado pela existencia              
                    CtrlExist = eurogest.CtrlExistenciaProduto_semsql(rdr["Codigo"].ToString(),
                        rdr["IgnoraCtrlExistencia"], dt.Rows[0]["proddiversos"], dt.Rows[0]["proddiversos2"],
                        dt.Rows[0]["ControlaQuant"], dt.Rows[0]["controlaQuant_Diversos"],
                        dt.Rows[0]["controlaQuant_Servicos"], dt.Rows[0]["controlaQuant_Portes"], rdr["ctrlexistencia"], rdr["servico"],
                        rdr["portes"], rdr["Lote"]);

                    // The boolean result is stored as 1 or 0 in the integer CtrlExist column.
                    if (CtrlExist)
                    { ((SQLiteParameter)SQLiteCmd.Parameters["@CtrlExist"]).Value = 1; }
                    else
                    { ((SQLiteParameter)SQLiteCmd.Parameters["@CtrlExist"]).Value = 0; }
                    ((SQLiteParameter)SQLiteCmd.Parameters["@DispositivoMedic"]).Value = MainMod.drint(rdr["DispositivoMedic"]);
                    ((SQLiteParameter)SQLiteCmd.Parameters["@DispositivoMedicRepeteSerie"]).Value = MainMod.drint(rdr["DispositivoMedicRepeteSerie"]);
                    ((SQLiteParameter)SQLiteCmd.Parameters["@SAFT_SerialNumber"]).Value = rdr["SAFT_SerialNumber"].ToString();
                    ((SQLiteParameter)SQLiteCmd.Parameters["@UDI"]).Value = rdr["UDI"].ToString();

                    // One insert runs per reader row. No transaction is opened here, so rows
                    // inserted before an error stay in SQLite.
                    SQLiteCmd.ExecuteNonQuery();
                }
                // The separate stock connection is closed once the loop ends. The main reader is
                // then closed and disposed, and the insert command is released.
                connSQLconect.Close();
                rdr.Close();
                rdr.Dispose();
                SQLiteCmd.Dispose();

                // Apos actualizado tabela dos produtos para o inventario verificar o campo OutUniCod pois é calculado pelo appandroid
                SQLiteCommand SQLiteCmd2 = new SQLiteCommand();
                // This second pass runs on the SQLite connection after all inserts are done, so it
                // sees the rows just written.
                SQLiteCmd2.Connection = connSQLite;
                // Only products flagged OutUnidades=1 need OutUniCod, and each product and
                // warehouse pair is looked up once.
                SQLiteCmd2.CommandText = "Select Distinct Codigo,Armazem from ProdutosInventario where OutUnidades=1 ";
                SQLiteDataAdapter sdatemp = new SQLiteDataAdapter(SQLiteCmd2);
                DataTable dttemp = new DataTable();
                sdatemp.Fill(dttemp);
                foreach (DataRow drtemp in dttemp.Rows)
                {
                    string CalcOutUniCod = "";
                    SqlCommand sqlcmdtemp = new SqlCommand();
                    sqlcmdtemp.Connection = connSQL;
                    sqlcmdtemp.Parameters.Clear();
                    // The most recent movement, by highest NumRegisto, for that product and
                    // warehouse supplies the OutUniCod value.
                    sqlcmdtemp.CommandText = "select top 1 OutUniCod from movproduto With (NoLock) where codigo=@codigo and armazem=@armazem order by NumRegisto desc";
                    // The product code is sent as VarChar(15) and the warehouse as VarChar(3).
                    sqlcmdtemp.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = drtemp["Codigo"];
                    sqlcmdtemp.Parameters.Add("@armazem", SqlDbType.VarChar, 3).Value = drtemp["Armazem"];
                    SqlDataReader drsqltemp = sqlcmdtemp.ExecuteReader();
                    // If no movement exists, CalcOutUniCod stays "" and the row is not updated.
                    if (drsqltemp.Read())
                    {
                        CalcOutUniCod = drsqltemp["OutUniCod"].ToString();

                    }
                    // The reader is closed before the next loop pass, because connSQL can run the
                    // next lookup only after this reader is closed.
                    drsqltemp.Close();
                    // A blank OutUniCod leaves the SQLite rows unchanged.
                    if (CalcOutUniCod.Trim().Length > 0)
                    {

                        // The command that fed the adapter is reused for the update. Its text is
                        // swapped and its parameters cleared, which is possible because dttemp is
                        // already filled.
                        SQLiteCmd2.Parameters.Clear();
                        // The update covers every row of that product in that warehouse, whatever
                        // the location, lot or variant.
                        SQLiteCmd2.CommandText = "Update ProdutosInventario set OutUniCod=@outunicod where Codigo=@codigo and Armazem=@armazem";
                        SQLiteCmd2.Parameters.Add("@codigo", DbType.String).Value = drtemp["Codigo"];
                        SQLiteCmd2.Parameters.Add("@armazem", DbType.String).Value = drtemp["Armazem"];
                        SQLiteCmd2.Parameters.Add("@outunicod", DbType.String).Value = CalcOutUniCod;
                        SQLiteCmd2.ExecuteNonQuery();
                    }
                }
                sdatemp.Dispose();
                SQLiteCmd2.Dispose();
            }
            catch (Exception ex)
            {
                // On any error in the main block, both connections passed in by the caller are
                // closed and disposed. The caller cannot reuse them afterwards.
                e = ex;
                SQLiteCmd.Dispose();
                connSQLite.Close();
                connSQLite.Dispose();
                SQLcmd.Dispose();
                connSQL.Close();
                connSQL.Dispose();
                // The error text has the form "exp_ProdutosInventario <message> Produto: <code>",
                // e.g. "exp_ProdutosInventario Timeout expired Produto: A100".
                return string.Format("exp_{0} {1} Produto: {2}", "ProdutosInventario", e.Message, codigo);
            }

            // An empty string signals success. Errors swallowed while creating the indexes and the
            // view do not change it.
            return "";
        }

    }
}
