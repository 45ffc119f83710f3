/*
 * Creates a new SQLite database file on the server base path, named from the db and uid arguments
 * and the current time to the second, and builds an empty schema in it. The schema covers general
 * parameters, user settings, supplier and customer document lines, location transfers, products,
 * barcodes, customers, suppliers, compositions and product taxes. A single connection and a single
 * reused command run every statement in a fixed order. Most failures close everything and return a
 * string starting with "exp_", but a few table and index creations ignore their errors and carry
 * on. Two helper methods add further structures partway through, and any non-blank text they
 * return stops the build. On success the connection is closed and its connection string is
 * returned; the file path goes back through the ref parameter.
 */
using System;
using System.Text;
using System.IO;
using System.Data.SQLite;
using System.Data.SqlClient;

namespace AndroidImportService
{
    public partial class cVAUtil
    {
        private string CriaDBVAutil(SqlConnection connSQL, string db, string uid, ref string filecreated)
        {
            // The folder comes from MainMod. The file name is joined to it with a literal
            // backslash, so the returned path uses Windows separators.
            string pathExp = MainMod.GetServerBasePath();

            // The name is the folder, a backslash, then db, uid and a timestamp with underscores
            // in every gap, ending in ".db3___". For example, db "Loja" and uid "7" give Loja_7_
            // followed by the year, month, day, hour, minute and second, each joined by
            // underscores. Two calls with the same db and uid in the same second therefore build
            // the same name.
            string fileExp = string.Format("{0}\\{1}_{2}_{3}.db3___", pathExp, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));

            // A name collision is reported instead of reusing the file. filecreated is left
            // untouched on this path, so the caller gets no file name back.
            if (File.Exists(fileExp) == true)
            {
                // MainMod.Espera is called with 1000 before the collision is reported. Because the
                // timestamp only changes once per second, a name built by a later call can differ.
                MainMod.Espera(1000);
                return "exp_exists";
            }

            // filecreated is set before the file exists. It stays set on every later error return,
            // so the caller learns the path even when the schema is only partly built.
            filecreated = fileExp;

            // Base de dados Ficheiro
            string strCon = string.Format(@"Data Source={0};", fileExp);
            // CreateFile makes an empty file, which Open below then uses as the database. This
            // order matters: the existence check above has already passed.
            SQLiteConnection.CreateFile(fileExp);
            // This single connection and the command built on it are shared by every statement
            // below and by both helper calls. They are released only on an early return or at the
            // very end.
            SQLiteConnection dbConn = new SQLiteConnection(strCon);
            dbConn.Open();
            SQLiteCommand cmd = new SQLiteCommand(dbConn);
            // With journal_mode OFF, SQLite keeps no rollback journal, so a failed statement or a
            // crash cannot be rolled back.
            cmd.CommandText = "PRAGMA journal_mode = OFF";
            cmd.ExecuteNonQuery();
            // With synchronous 0, SQLite does not wait for writes to reach disk. Statements run
            // faster, but a crash of the process or machine during the build can leave the file
            // damaged.
            cmd.CommandText = "PRAGMA synchronous = 0";
            cmd.ExecuteNonQuery();

            StringBuilder strSQL = new StringBuilder();

            strSQL = new StringBuilder();
            strSQL.Append("Create Table ParamGeral (");
            // Every table starts with an autoincrement integer primary key called NumRegisto, so
            // SQLite assigns row numbers that are not reused after deletes.
            strSQL.Append("NumRegisto integer primary key autoincrement");
            strSQL.Append(", ZerarProduto integer");
            strSQL.Append(", CasaDec integer");
            strSQL.Append(", CasaDecPreco integer");
            strSQL.Append(", CasaDecQuant integer");
            strSQL.Append(", NomeEmpresa text null COLLATE NOCASE");
            strSQL.Append(", ContribuinteEmpresa text null COLLATE NOCASE");
            strSQL.Append(", DescRef0 text null COLLATE NOCASE");
            strSQL.Append(", DescRef1 text null COLLATE NOCASE");
            strSQL.Append(", ProdutoDiversos1 text null COLLATE NOCASE");
            strSQL.Append(", ProdutoDiversos2 text null COLLATE NOCASE");
            strSQL.Append(", ProdutoDiversos3 text null COLLATE NOCASE");
            strSQL.Append(", ProdutoDiversos4 text null COLLATE NOCASE");
            strSQL.Append(", ProdutoDiversos5 text null COLLATE NOCASE");
            strSQL.Append(", ProdutoDiversos6 text null COLLATE NOCASE");
            strSQL.Append(", ProdutoDiversos7 text null COLLATE NOCASE");
            strSQL.Append(", ProdutoDiversos8 text null COLLATE NOCASE");
            strSQL.Append(", ControlEspecifico Integer Null");
            strSQL.Append(", ControlOficial Integer Null");
            strSQL.Append(", Corte1 Integer Null");
            strSQL.Append(", Corte2 Integer Null");
            strSQL.Append(", Divisao real null");
            strSQL.Append(", Prefixo1Preco Integer Null");
            strSQL.Append(", Prefixo2Preco Integer Null");
            strSQL.Append(", PrefixoPrecoCorte1 Integer Null");
            strSQL.Append(", PrefixoPrecoCorte2 Integer Null");
            strSQL.Append(", PrefixoPrecoDivisor real Null");
            strSQL.Append(", Prefixo1Quant Integer Null");
            strSQL.Append(", Prefixo2Quant Integer Null");
            strSQL.Append(", PrefixoQuantCorte1 Integer Null");
            strSQL.Append(", PrefixoQuantCorte2 Integer Null");
            strSQL.Append(", PrefixoQuantDivisor real Null");
            strSQL.Append(", CliDiversos text null COLLATE NOCASE");
            strSQL.Append(", FornDiversos text null COLLATE NOCASE");
            strSQL.Append(")");
            // This try block is the pattern for most tables: the CREATE TABLE and its index run
            // together. If either throws an SQLiteException, the command and connection are
            // released and "exp_" plus the SQLite message is returned.
            try
            {
                cmd.CommandText = strSQL.ToString();
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE UNIQUE INDEX ParamGeral0 ON ParamGeral (NumRegisto)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException sqlEx)
            {
                // Disposing the command and closing and disposing the connection before returning
                // releases the file, which otherwise stays held open by this process.
                cmd.Dispose();
                dbConn.Close();
                dbConn.Dispose();
                return string.Format("exp_{0}", sqlEx.Message);
            }

            strSQL = new StringBuilder();
            strSQL.Append("Create Table ConfiguraExportVendedores (");
            strSQL.Append("NumRegisto integer primary key autoincrement");
            strSQL.Append(", Vendedor text null COLLATE NOCASE");
            strSQL.Append(", Localizacao text null COLLATE NOCASE");
            strSQL.Append(", UtilAssoc text null COLLATE NOCASE");
            strSQL.Append(")");
            try
            {
                cmd.CommandText = strSQL.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException sqlEx)
            {
                cmd.Dispose();
                dbConn.Close();
                dbConn.Dispose();
                return string.Format("exp_{0}", sqlEx.Message);
            }

            strSQL = new StringBuilder();
            strSQL.Append("Create Table UtilConfGeral (");
            strSQL.Append("NumRegisto integer primary key autoincrement");
            strSQL.Append(", Utilizador text null COLLATE NOCASE");
            strSQL.Append(", Login text null COLLATE NOCASE");
            strSQL.Append(", Password text null COLLATE NOCASE");
            strSQL.Append(", AltLocalizacao integer null ");
            strSQL.Append(", LocalizacaoOrigem text null COLLATE NOCASE");
            strSQL.Append(", LocalizacaoDestino text null COLLATE NOCASE");
            strSQL.Append(", Vendedor text null COLLATE NOCASE");
            strSQL.Append(", LastLocalizacaoOrigem text null COLLATE NOCASE");
            strSQL.Append(", LastLocalizacaoDestino text null COLLATE NOCASE");
            strSQL.Append(", NaoPermiteLanRefExpirada integer null ");
            strSQL.Append(", NaoPermiteLanRefExpiradaMeses integer null ");
            strSQL.Append(", Precario text null collate nocase");
            strSQL.Append(", PVP text null collate nocase");
            strSQL.Append(", AcessoCustos integer null");
            strSQL.Append(")");
            try
            {
                cmd.CommandText = strSQL.ToString();
                cmd.ExecuteNonQuery();

                // The unique index takes the column's NOCASE collation. A second row whose
                // Utilizador differs only in letter case, such as "Ana" after "ANA", is rejected.
                // Several rows with a NULL Utilizador are still allowed, because SQLite unique
                // indexes treat NULLs as distinct.
                cmd.CommandText = "CREATE UNIQUE INDEX UtilConfGeral0 ON UtilConfGeral (Utilizador)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException sqlEx)
            {
                cmd.Dispose();
                dbConn.Close();
                dbConn.Dispose();
                return string.Format("exp_{0}", sqlEx.Message);
            }

            strSQL = new StringBuilder();
            strSQL.Append("Create Table UtilConfig_Div (");
            strSQL.Append("NumRegisto integer primary key autoincrement");
            strSQL.Append(", Utilizador text null COLLATE NOCASE");
            strSQL.Append(", Situacao text null COLLATE NOCASE");
            strSQL.Append(")");
            try
            {
                cmd.CommandText = strSQL.ToString();
                cmd.ExecuteNonQuery();

                // This index is not unique, so one Utilizador can have several Situacao rows.
                cmd.CommandText = "CREATE INDEX UtilConfig_Div0 ON UtilConfig_Div (Utilizador)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException sqlEx)
            {
                cmd.Dispose();
                dbConn.Close();
                dbConn.Dispose();
                return string.Format("exp_{0}", sqlEx.Message);
            }

            strSQL = new StringBuilder();
            strSQL.Append("Create Table DocFor (");
            strSQL.Append("NumRegisto integer primary key autoincrement");
            strSQL.Append(", Utilizador text null COLLATE NOCASE");
            strSQL.Append(", Vendedor text null COLLATE NOCASE");
            strSQL.Append(", Fornecedor text null COLLATE NOCASE");
            strSQL.Append(", Tipo text null COLLATE NOCASE");
            strSQL.Append(", Localizacao text null COLLATE NOCASE");
            strSQL.Append(", Produto text null COLLATE NOCASE");
            strSQL.Append(", Descricao text null COLLATE NOCASE");
            strSQL.Append(", DescricaoAgeMar text null COLLATE NOCASE");
            // DocFor holds supplier document lines. Unlike DocCli below, it also carries
            // DescricaoAgeMar and price columns.
            strSQL.Append(", Quantidade real null COLLATE NOCASE");
            strSQL.Append(", Ref0C text null COLLATE NOCASE");
            strSQL.Append(", Ref0D text null COLLATE NOCASE");
            strSQL.Append(", Ref1C text null COLLATE NOCASE");
            strSQL.Append(", Ref1D text null COLLATE NOCASE");
            strSQL.Append(", RefDtValidade text null COLLATE NOCASE");
            strSQL.Append(", Identifica text null COLLATE NOCASE");
            strSQL.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
            strSQL.Append(", Enviado integer null");
            strSQL.Append(", Preco real null");
            // Guarda a indicação que o preço foi alterado na Inventário, para ai validar
            strSQL.Append(", PrecoAlterado integer null");  // 1 = Preco Alterado, 0 = Preco Normal (esta a 0 pq no novo sistema é sempre enviado o preço, independentemente de ser alterado ou não)
            strSQL.Append(")");
            try
            {
                cmd.CommandText = strSQL.ToString();
                cmd.ExecuteNonQuery();

                // With Tipo first in this composite index, lookups by Tipo alone, or by Tipo and
                // Fornecedor together, can use it. A lookup by Fornecedor alone cannot.
                cmd.CommandText = "CREATE INDEX DocFor0 ON DocFor (Tipo,Fornecedor)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException sqlEx)
            {
                cmd.Dispose();
                dbConn.Close();
                dbConn.Dispose();
                return string.Format("exp_{0}", sqlEx.Message);
            }

            strSQL = new StringBuilder();
            strSQL.Append("Create Table DocCli (");
            strSQL.Append("NumRegisto integer primary key autoincrement");
            strSQL.Append(", Utilizador text null COLLATE NOCASE");
            strSQL.Append(", Vendedor text null COLLATE NOCASE");
            strSQL.Append(", Cliente text null COLLATE NOCASE");
            strSQL.Append(", Tipo text null COLLATE NOCASE");
            strSQL.Append(", Localizacao text null COLLATE NOCASE");
            strSQL.Append(", Produto text null COLLATE NOCASE");
            strSQL.Append(", Descricao text null COLLATE NOCASE");
            strSQL.Append(", Quantidade real null COLLATE NOCASE");
            strSQL.Append(", Ref0C text null COLLATE NOCASE");
            strSQL.Append(", Ref0D text null COLLATE NOCASE");
            strSQL.Append(", Ref1C text null COLLATE NOCASE");
            strSQL.Append(", Ref1D text null COLLATE NOCASE");
            strSQL.Append(", RefDtValidade text null COLLATE NOCASE");
            strSQL.Append(", Identifica text null COLLATE NOCASE");
            strSQL.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
            strSQL.Append(", Enviado integer null");
            strSQL.Append(")");
            try
            {
                cmd.CommandText = strSQL.ToString();
                cmd.ExecuteNonQuery();

                // This index follows the same Tipo-first layout as DocFor0, with Cliente in place
                // of Fornecedor.
                cmd.CommandText = "CREATE INDEX DocCli0 ON DocCli (Tipo,Cliente)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException sqlEx)
            {
                cmd.Dispose();
                dbConn.Close();
                dbConn.Dispose();
                return string.Format("exp_{0}", sqlEx.Message);
            }

            strSQL = new StringBuilder();
            strSQL.Append("create table TransferenciasLocalizacao (");
            strSQL.Append("NumRegisto integer primary key autoincrement");
            strSQL.Append(",TipoOpcao integer null COLLATE NOCASE");
            strSQL.Append(",Produto text null COLLATE NOCASE");
            strSQL.Append(",IvaTabVenda text null COLLATE NOCASE");
            strSQL.Append(",IvaTabCompra text null COLLATE NOCASE");
            strSQL.Append(",LocalizacaoOri text null COLLATE NOCASE");
            strSQL.Append(",LocalizacaoDest text null COLLATE NOCASE");
            strSQL.Append(",Ref0 text null COLLATE NOCASE");
            strSQL.Append(",Ref1 text null COLLATE NOCASE");
            strSQL.Append(",RefDtValidade text null COLLATE NOCASE");
            strSQL.Append(",Observacoes text null COLLATE NOCASE");
            strSQL.Append(",Vendedor text null COLLATE NOCASE");
            strSQL.Append(",Quantidade real null ");
            strSQL.Append(",DataSys text null COLLATE NOCASE");
            strSQL.Append(",Utilizador text null COLLATE NOCASE");
            strSQL.Append(",Identifica text null COLLATE NOCASE");
            strSQL.Append(",NumRegistoPI integer null ");
            strSQL.Append(")");
            // Here CommandText is set outside the try and the catch is empty. If creating
            // TransferenciasLocalizacao fails, the build goes on without it and the caller is not
            // told. The index after it then fails too, and that error is also ignored.
            cmd.CommandText = strSQL.ToString();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException)
            {
            }

            strSQL = new StringBuilder();
            // The index order TipoOpcao, Produto, LocalizacaoOri serves lookups that fix the
            // transfer option first, then the product, then the source location.
            strSQL.Append("CREATE INDEX idx_TransferenciasLocalizacao0 ON TransferenciasLocalizacao (TipoOpcao, Produto, LocalizacaoOri)");
            cmd.CommandText = strSQL.ToString();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException)
            {
            }

            strSQL = new StringBuilder();
            // ProdutosInventarioTabelas and its two indexes follow the same ignore-errors pattern
            // as TransferenciasLocalizacao.
            strSQL.Append("create table ProdutosInventarioTabelas (");
            strSQL.Append("NumRegisto integer primary key autoincrement");
            strSQL.Append(",Tabela text null COLLATE NOCASE");
            strSQL.Append(",Codigo text null COLLATE NOCASE");
            strSQL.Append(",Descricao text null COLLATE NOCASE");
            strSQL.Append(")");
            cmd.CommandText = strSQL.ToString();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException)
            {
            }

            strSQL = new StringBuilder();
            // The two indexes both start with Tabela. One serves lookups by Codigo within a table,
            // the other lookups by description within a table.
            strSQL.Append("CREATE INDEX idx_ProdutosInventarioTabelas0 ON ProdutosInventarioTabelas (Tabela, Codigo)");
            cmd.CommandText = strSQL.ToString();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException)
            {
            }

            strSQL = new StringBuilder();
            strSQL.Append("CREATE INDEX idx_ProdutosInventarioTabelas1 ON ProdutosInventarioTabelas (Tabela,descricao)");
            cmd.CommandText = strSQL.ToString();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException)
            {
            }

            strSQL = new StringBuilder();
            strSQL.Append("Create Table ProdutosCodigosBarras (");
            strSQL.Append("NumRegisto integer primary key autoincrement");
            strSQL.Append(", ProdutoBase text null COLLATE NOCASE");
            strSQL.Append(", CodigoBarras text null COLLATE NOCASE");
            strSQL.Append(", ActivaQuantidade text null COLLATE NOCASE");
            strSQL.Append(", Quantidade real null COLLATE NOCASE");
            strSQL.Append(", Observacao text null COLLATE NOCASE");
            strSQL.Append(")");
            try
            {
                cmd.CommandText = strSQL.ToString();
                cmd.ExecuteNonQuery();

                // This index is not unique, so the same barcode may be stored against more than
                // one ProdutoBase. A lookup by CodigoBarras can therefore return several rows.
                cmd.CommandText = "CREATE INDEX ProdutosCodigosBarras0 ON ProdutosCodigosBarras (CodigoBarras)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException sqlEx)
            {
                cmd.Dispose();
                dbConn.Close();
                dbConn.Dispose();
                return string.Format("exp_{0}", sqlEx.Message);
            }

            strSQL = new StringBuilder();
            // TabTipoMov and Localizacoes below are created without any index beyond the primary
            // key. Failures still abort the build.
            strSQL.Append("Create Table TabTipoMov (");
            strSQL.Append("NumRegisto integer primary key autoincrement");
            strSQL.Append(", Codigo text null COLLATE NOCASE");
            strSQL.Append(", Descricao text null COLLATE NOCASE");
            strSQL.Append(", Modulo text null COLLATE NOCASE");
            strSQL.Append(", AfectaCli text null COLLATE NOCASE");
            strSQL.Append(", AfectaFor text null COLLATE NOCASE");
            strSQL.Append(", AfectaStk text null COLLATE NOCASE");
            strSQL.Append(", GuiaTransp integer null ");
            strSQL.Append(", ControloHash integer null ");
            strSQL.Append(", IvaCaixa integer null ");
            strSQL.Append(")");
            try
            {
                cmd.CommandText = strSQL.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException sqlEx)
            {
                cmd.Dispose();
                dbConn.Close();
                dbConn.Dispose();
                return string.Format("exp_{0}", sqlEx.Message);
            }

            strSQL = new StringBuilder();
            strSQL.Append("Create Table Localizacoes (");
            strSQL.Append("NumRegisto integer primary key autoincrement");
            strSQL.Append(", Codigo text null COLLATE NOCASE");
            strSQL.Append(", Descricao text null COLLATE NOCASE");
            strSQL.Append(")");
            try
            {
                cmd.CommandText = strSQL.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException sqlEx)
            {
                cmd.Dispose();
                dbConn.Close();
                dbConn.Dispose();
                return string.Format("exp_{0}", sqlEx.Message);
            }

            // This runs after Localizacoes and before Fornecedores, on the same connection. A
            // result that is non-blank after trimming counts as an error: the connection is
            // released and the text is returned unchanged. dbConn is passed by ref, so the cleanup
            // acts on whatever connection the variable holds after the call.
            string result = ProdutosInventario_CriaEstruturas(ref dbConn);
            if (result.Trim().Length > 0)
            {
                cmd.Dispose();
                dbConn.Close();
                dbConn.Dispose();
                return result;
            }

            // Fornecedores, Clientes and their Codigo and Descricao indexes all use the
            // ignore-errors pattern. A failure in any of them leaves that table or index missing
            // while the method still returns success.
            strSQL = new StringBuilder();
            strSQL.Append("create table Fornecedores (");
            strSQL.Append("NumRegisto integer primary key autoincrement");
            strSQL.Append(",Codigo text null COLLATE NOCASE");
            strSQL.Append(",Descricao text null COLLATE NOCASE");
            strSQL.Append(",Grupo text null COLLATE NOCASE");
            strSQL.Append(",Familia text null COLLATE NOCASE");
            strSQL.Append(",SubFamilia text null COLLATE NOCASE");
            strSQL.Append(",ParaCriar integer null");
            strSQL.Append(",Situacao text null COLLATE NOCASE");
            strSQL.Append(",Movimenta integer null");
            strSQL.Append(",IvaCaixa integer null");
            strSQL.Append(",TipoFor text null COLLATE NOCASE");
            strSQL.Append(")");
            cmd.CommandText = strSQL.ToString();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException)
            {
            }

            strSQL = new StringBuilder();
            strSQL.Append("CREATE INDEX idx_Fornecedores0 ON Fornecedores (Codigo)");
            cmd.CommandText = strSQL.ToString();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException)
            {
            }

            strSQL = new StringBuilder();
            strSQL.Append("CREATE INDEX idx_Fornecedores1 ON Fornecedores (Descricao)");
            cmd.CommandText = strSQL.ToString();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException)
            {
            }

            // Clientes carries, besides identity and grouping fields, one rounding column and one
            // decimals column for each kind of value, plus FormulaIVA and PrecoStock.
            strSQL = new StringBuilder();
            strSQL.Append("create table Clientes (");
            strSQL.Append("NumRegisto integer primary key autoincrement");
            strSQL.Append(",Codigo text null COLLATE NOCASE");
            strSQL.Append(",Descricao text null COLLATE NOCASE");
            strSQL.Append(",Grupo text null COLLATE NOCASE");
            strSQL.Append(",Familia text null COLLATE NOCASE");
            strSQL.Append(",SubFamilia text null COLLATE NOCASE");
            strSQL.Append(",ParaCriar integer null");
            strSQL.Append(",Diversos integer null");
            strSQL.Append(",Movimenta integer null");
            strSQL.Append(",TipoCli text null COLLATE NOCASE");
            strSQL.Append(",Contribuinte text null COLLATE NOCASE");
            strSQL.Append(",Situacao text null COLLATE NOCASE");
            strSQL.Append(",IvaCaixa integer null");
            // Valor da Arredondamento do cliente (valor util na opção "Preço Stock" nos documentos de stock do front"
            strSQL.Append(", ArreValor integer NULL");
            strSQL.Append(", ArreIva integer NULL");
            strSQL.Append(", ArreDesc integer NULL");
            strSQL.Append(", ArreMerLin integer NULL");
            strSQL.Append(", ArreDescLin integer NULL");
            strSQL.Append(", ArreIvaLin integer NULL");
            strSQL.Append(", ArreMerGeral integer NULL");
            strSQL.Append(", ArreDescGeral integer NULL");
            strSQL.Append(", ArreIvaGeral integer NULL");
            strSQL.Append(", ArreTotalGeral integer NULL");
            // Valor da Decimais do cliente (valor util na opção "Preço Stock" nos documentos de stock do front"
            strSQL.Append(", DecValor integer NULL");
            strSQL.Append(", DecIva integer NULL");
            strSQL.Append(", DecDesc integer NULL");
            strSQL.Append(", DecMerLin integer NULL");
            strSQL.Append(", DecDescLin integer NULL");
            strSQL.Append(", DecIvaLin integer NULL");
            strSQL.Append(", DecMerGeral integer NULL");
            strSQL.Append(", DecDescGeral integer NULL");
            strSQL.Append(", DecIvaGeral integer NULL");
            strSQL.Append(", DecTotalGeral integer NULL");
            strSQL.Append(", FormulaIVA integer NULL");
            strSQL.Append(", PrecoStock text NULL COLLATE NOCASE");
            strSQL.Append(")");
            cmd.CommandText = strSQL.ToString();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException)
            {
            }

            strSQL = new StringBuilder();
            strSQL.Append("CREATE INDEX idx_Clientes0 ON Clientes (Codigo)");
            cmd.CommandText = strSQL.ToString();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException)
            {
            }

            strSQL = new StringBuilder();
            strSQL.Append("CREATE INDEX idx_Clientes1 ON Clientes (Descricao)");
            cmd.CommandText = strSQL.ToString();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException)
            {
            }

            // Produtos failures abort the build, unlike Clientes and Fornecedores just above.
            strSQL = new StringBuilder();
            strSQL.Append("Create Table Produtos (");
            strSQL.Append("NumRegisto integer primary key autoincrement");
            strSQL.Append(", Codigo text null COLLATE NOCASE");
            strSQL.Append(", Descricao text null COLLATE NOCASE");
            strSQL.Append(", DescricaoAgeMar text null COLLATE NOCASE");
            strSQL.Append(", Situacao text null COLLATE NOCASE");
            strSQL.Append(", Grupo text null COLLATE NOCASE");
            strSQL.Append(", Familia text null COLLATE NOCASE");
            strSQL.Append(", SubFamilia text null COLLATE NOCASE");
            strSQL.Append(", UnidadeCompra text null COLLATE NOCASE");
            strSQL.Append(", UnidadeVenda text null COLLATE NOCASE");
            strSQL.Append(", PrecoVenda1 real NULL");
            strSQL.Append(", PrecoVenda2 real NULL");
            strSQL.Append(", PrecoVenda3 real NULL");
            strSQL.Append(", PrecoVenda4 real NULL");
            strSQL.Append(", IvaTaxaVenda real NULL");
            strSQL.Append(", IvaIncluido integer NULL");
            strSQL.Append(", IvaTaxaCompra real NULL");
            strSQL.Append(", ControloRef integer null");
            strSQL.Append(", ControloRef_DtValidade integer null");
            strSQL.Append(", ControloRef_Separa integer null");
            strSQL.Append(", Foto BLOB null  ");
            strSQL.Append(", CtrlExistencia integer null COLLATE NOCASE");
            strSQL.Append(", CodigoProForneceExterno text null COLLATE NOCASE");
            strSQL.Append(", Observa text null COLLATE NOCASE");
            strSQL.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
            strSQL.Append(", SAFT_SerialNumberT text null COLLATE NOCASE");
            strSQL.Append(", Movimenta integer NULL");
            strSQL.Append(", UltPrecoCompra real null");
            strSQL.Append(", UltPrecoCusto real null");
            strSQL.Append(", PrecoMedioCusto real null");
            strSQL.Append(")");
            try
            {
                cmd.CommandText = strSQL.ToString();
                cmd.ExecuteNonQuery();

                // Because of this unique index and the NOCASE collation on Codigo, two products
                // whose codes differ only in letter case cannot both be stored. If the index
                // cannot be created, the catch below aborts the build.
                cmd.CommandText = "CREATE UNIQUE INDEX Produtos0 ON Produtos (Codigo)";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE INDEX Produtos1 ON Produtos (Descricao)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException sqlEx)
            {
                cmd.Dispose();
                dbConn.Close();
                dbConn.Dispose();
                return string.Format("exp_{0}", sqlEx.Message);
            }

            // Composicao rows link a Produto to a component ProdutoComp at a location, with the
            // pricing mode and values described in the column comments. The date range and QtyCtrl
            // are stored as given.
            strSQL = new StringBuilder();
            strSQL.Append("Create Table Composicao (");
            strSQL.Append("  NumRegisto integer primary key autoincrement");
            strSQL.Append(", Produto text null COLLATE NOCASE");
            strSQL.Append(", ProdutoComp text null COLLATE NOCASE");
            strSQL.Append(", Localizacao text null COLLATE NOCASE");
            strSQL.Append(", Quantidade real null ");
            strSQL.Append(", Preco text null COLLATE NOCASE");  // O,V,C,D -> Origem (O) , Valor (V), Custo(C), Diferença de Preço (D)
            strSQL.Append(", PrecoValor real null ");   // Valor(float) ou Desconto de Valor (float) consoante o valor da Variável Preco
            strSQL.Append(", ValorFinal real null ");   // Preço Final depois das devidas descontos ou valores, preenchido na primeira linha do grupo
            strSQL.Append(", Controla text null COLLATE NOCASE");
            strSQL.Append(", Observa text null COLLATE NOCASE");
            strSQL.Append(", PrecoVigora integer null ");   // Adaptado da BD (1 ou 0) [1 -> Produto Final, 0 -> Não é Produto Final]
            strSQL.Append(", InibirMensagemAviso integer null ");   // adaptado da BD (1 ou 0)
            strSQL.Append(", PrecoVigora_Comp integer null ");   // Adaptado da BD (1 ou 0) [1 -> Componente Final, 0 -> Não é Componente Final]
            strSQL.Append(", LocalizacaoConsiderar text null COLLATE NOCASE");
            strSQL.Append(", DataInicial text null COLLATE NOCASE");
            strSQL.Append(", DataFinal text null COLLATE NOCASE");
            strSQL.Append(", QtyCtrl real null ");
            strSQL.Append(")");
            try
            {
                cmd.CommandText = strSQL.ToString();
                cmd.ExecuteNonQuery();

                // This index is on NumRegisto, the column that is already the primary key.
                cmd.CommandText = "CREATE INDEX Composicao1 ON Composicao (NumRegisto)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException sqlEx)
            {
                cmd.Dispose();
                dbConn.Close();
                dbConn.Dispose();
                return string.Format("exp_{0}", sqlEx.Message);
            }

            strSQL = new StringBuilder();
            strSQL.Append("Create Table OutUnidades (");
            strSQL.Append("NumRegisto integer primary key autoincrement");
            strSQL.Append(", Codigo text null COLLATE NOCASE");
            strSQL.Append(", Descricao text null COLLATE NOCASE");
            strSQL.Append(")");
            try
            {
                // OutUnidades and TabTipoMovUtilizador below hold plain code and description or
                // type and user pairs with no extra index. Failures still abort the build.
                cmd.CommandText = strSQL.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException sqlEx)
            {
                cmd.Dispose();
                dbConn.Close();
                dbConn.Dispose();
                return string.Format("exp_{0}", sqlEx.Message);
            }

            strSQL = new StringBuilder();
            strSQL.Append("Create Table TabTipoMovUtilizador (");
            strSQL.Append("NumRegisto integer primary key autoincrement");
            strSQL.Append(", Tipo text null COLLATE NOCASE");
            strSQL.Append(", Util text null COLLATE NOCASE");   // Não é necessário pq a BD nunca vai ser acedida por mais do que um utilizador
            strSQL.Append(", Utilizador text null COLLATE NOCASE");
            strSQL.Append(")");
            try
            {
                cmd.CommandText = strSQL.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException sqlEx)
            {
                cmd.Dispose();
                dbConn.Close();
                dbConn.Dispose();
                return string.Format("exp_{0}", sqlEx.Message);
            }

            strSQL = new StringBuilder();
            strSQL.Append("Create Table ProdutosImpostos (");
            strSQL.Append("  NumRegisto integer primary key autoincrement");
            strSQL.Append(",Produto text null COLLATE NOCASE ");
            strSQL.Append(",Codigo text null COLLATE NOCASE ");
            strSQL.Append(",ValorUnitario real null ");
            strSQL.Append(",Factor1 real null ");
            strSQL.Append(",Factor2 real null ");
            strSQL.Append(",Factor3 real null ");
            strSQL.Append(",Incid_Iliquido integer null ");
            strSQL.Append(",Incid_Desconto integer null ");
            strSQL.Append(",ValorResulSujeitoIVA integer null ");
            strSQL.Append(",Utilizador text null COLLATE NOCASE ");
            strSQL.Append(",DataSys datetime null ");
            strSQL.Append(",CalculaPrecoZero integer null ");
            strSQL.Append(",ConvertePV1 real null ");
            strSQL.Append(",ConvertePV2 real null ");
            strSQL.Append(",ConvertePV3 real null ");
            strSQL.Append(",ConvertePV4 real null ");
            strSQL.Append(",MotivoIseIva text null COLLATE NOCASE ");
            strSQL.Append(")");
            try
            {
                cmd.CommandText = strSQL.ToString();
                cmd.ExecuteNonQuery();

                // This non-unique index allows several tax rows per Produto, one for each Codigo.
                cmd.CommandText = "CREATE INDEX ProdutosImpostos1 ON ProdutosImpostos (Produto)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException sqlEx)
            {
                cmd.Dispose();
                dbConn.Close();
                dbConn.Dispose();
                return string.Format("exp_{0}", sqlEx.Message);
            }

            // This is the only place the SQL Server connection is used in this method. It is
            // passed along with the SQLite connection and a false flag. As with the first helper,
            // a non-blank result is released and returned unchanged, and tables after this point
            // are not created.
            string result2 = Etiquetas_CriaEstruturas(ref connSQL, ref dbConn, false);
            if (result2.Trim().Length > 0)
            {
                cmd.Dispose();
                dbConn.Close();
                dbConn.Dispose();
                return result2;
            }

            // ProdutosCliente is the last table. Its rows tie a Cliente to a Produto or to a
            // Grupo, Familia or SubFamilia.
            strSQL = new StringBuilder();
            strSQL.Append("Create Table ProdutosCliente (");
            strSQL.Append("NumRegisto integer primary key autoincrement");
            strSQL.Append(", Cliente text null COLLATE NOCASE");
            strSQL.Append(", Produto text null COLLATE NOCASE");
            strSQL.Append(", Grupo text null COLLATE NOCASE");
            strSQL.Append(", Familia text null COLLATE NOCASE");
            strSQL.Append(", SubFamilia text null COLLATE NOCASE");
            strSQL.Append(")");

            try
            {
                cmd.CommandText = strSQL.ToString();
                cmd.ExecuteNonQuery();

                // This composite index starts with Cliente, so it serves lookups of all rows for
                // one customer as well as lookups by customer and product.
                cmd.CommandText = "CREATE INDEX ProdutosCliente0 ON ProdutosCliente (Cliente,Produto)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException sqlEx)
            {
                cmd.Dispose();
                dbConn.Close();
                dbConn.Dispose();
                return string.Format("exp_{0}", sqlEx.Message);
            }

            // The connection is closed here even on success. A caller must open a new connection
            // with the returned string to fill the tables.
            cmd.Dispose();
            dbConn.Close();
            dbConn.Dispose();

            // On success the connection string is returned rather than the bare path. The path
            // itself already went back through filecreated.
            return strCon;
        }
    }
}
