/*
 * Creates a fresh SQLite file for one database name and user under the server base path, then
 * builds the full set of tables and indexes in it in one fixed sequence. CriaDBAutil picks a
 * time-stamped file name, creates and opens the file, and turns off journaling and disk syncing.
 * It then runs CREATE TABLE and CREATE INDEX statements through one shared command, mixing inline
 * SQL with calls to other table-building methods of the partial class. The three private helpers
 * share that command and connection: one runs a group of statements and stops at the first SQLite
 * error, one swallows SQLite errors, and one disposes both objects and turns an exception into
 * text. The result is a single string, either the SQLite connection string on success or a text
 * beginning with "exp_" on failure, while filecreated reports the path once the name has been
 * accepted.
 */
#pragma warning disable IDE1006
#pragma warning disable CA1707

using System;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Text;
//---
using System.IO;

namespace AndroidImportService
{

    #region Auxiliar Classes

    #region Classe cAUtil

    /// <summary>
    /// </summary>
    public partial class cAUtil
    {
        //===============================================================================================================================================================
        //================================== Criação da Base de Dados SQLite do Utilizador
        //===============================================================================================================================================================

        #region CriaDBAutil

        // -----------------------------------------------------------------
        // Cria o ficheiro SQLite do utilizador com todas as estruturas
        // => Devolve a string de ligação ou "exp_<mensagem>" em caso de erro
        // -----------------------------------------------------------------
        private string CriaDBAutil(SqlConnection connSQL, string db, string uid, ref string filecreated)
        {
            // The base folder comes from MainMod.GetServerBasePath and is joined to the file name
            // with a literal backslash, so the resulting path uses Windows separators whatever the
            // base path looks like.
            string basePath = MainMod.GetServerBasePath();
            // The name is base path, db, uid and the current time to the second, joined by
            // underscores and ending in ".db3___". For db "X" and uid "7" the file is
            // "<base>\X_7_<yyyy_MM_dd_HH_mm_ss>.db3___", so two calls for the same db and uid
            // within the same second produce the same name.
            string fileName = string.Format("{0}\\{1}_{2}_{3}.db3___", basePath, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
            // Holds the result of each CriaDBAutil_Executa call: null when every statement ran,
            // otherwise the "exp_" text, and by then the command and connection have already been
            // released.
            string erro;

            // A file with this exact name already exists when the same db and uid were used
            // earlier in the same second, and the method refuses to touch it.
            if (File.Exists(fileName))
            {
                // MainMod.Espera is called with 1000 before giving up. Because the name only
                // changes once per second, a call made in a later second builds a different name
                // and does not hit this branch again.
                MainMod.Espera(1000d);
                // On this path nothing has been opened and filecreated keeps whatever value the
                // caller passed in, so the caller cannot rely on it to find a file to remove.
                return "exp_exists";
            }

            // filecreated is set before the file exists and before any table is built, so on every
            // later failure path the caller still learns which file was created and may have been
            // left half built.
            filecreated = fileName;
            // This exact string is the success result. It starts with "Data Source=", so it can
            // never be confused with the "exp_" prefix used for errors.
            string connString = string.Format("Data Source={0};", fileName);
            // CreateFile writes an empty database file at the path; the connection opened next
            // works on that file, and every table below is created from nothing in it.
            SQLiteConnection.CreateFile(fileName);

            // The connection and command are not wrapped in using blocks, so each exit after this
            // point has to dispose them, through CriaDBAutil_Fecha, inside CriaDBAutil_Executa, or
            // with the explicit disposal calls further down.
            SQLiteConnection connLite = new SQLiteConnection(connString);
            connLite.Open();

            // One command object serves the whole build. Each step overwrites CommandText before
            // executing, and the same object is handed to every helper and table-building method
            // below.
            SQLiteCommand cmdLite = new SQLiteCommand(connLite);
            // With journal_mode OFF, SQLite writes no rollback journal for this connection, which
            // makes the long run of schema statements cheaper, but a failure partway cannot be
            // rolled back from a journal.
            cmdLite.CommandText = "PRAGMA journal_mode = OFF";
            cmdLite.ExecuteNonQuery();
            // synchronous = 0 stops SQLite from waiting for data to reach the disk after each
            // write. Together with the journal setting, this favours speed of creation over
            // durability of a half-finished file.
            cmdLite.CommandText = "PRAGMA synchronous = 0";
            cmdLite.ExecuteNonQuery();

            //------------------------------------------
            // ParamGeral
            //------------------------------------------
            StringBuilder sb = new StringBuilder();
            // Like every table built inline here, this one starts with NumRegisto as INTEGER
            // PRIMARY KEY AUTOINCREMENT. SQLite stores the rowid in that column and never reuses
            // the number of a deleted row, and the first AUTOINCREMENT table makes SQLite add its
            // internal sqlite_sequence table.
            sb.Append("Create Table ParamGeral (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", ZerarProduto integer");
            sb.Append(", CasaDec integer");
            sb.Append(", CasaDecPreco integer");
            sb.Append(", CasaDecQuant integer");
            // COLLATE NOCASE makes comparisons, sorting and indexes on the column ignore ASCII
            // letter case, so "abc" and "ABC" compare equal. Only ASCII letters are folded, so
            // accented characters still compare by case.
            sb.Append(", NomeEmpresa text null COLLATE NOCASE");
            sb.Append(", ContribuinteEmpresa text null COLLATE NOCASE");
            sb.Append(", NomeEstacao text null COLLATE NOCASE");
            sb.Append(", NomeSexo text null COLLATE NOCASE");
            sb.Append(", NomeReferencia text null COLLATE NOCASE");
            sb.Append(", NomeModelo text null COLLATE NOCASE");
            sb.Append(", NomeCor text null COLLATE NOCASE");
            sb.Append(", NomeTamanho text null COLLATE NOCASE");
            sb.Append(", NomeComprimento text null COLLATE NOCASE");
            sb.Append(", Comando text null COLLATE NOCASE");
            sb.Append(", MaquinaObrigatorio integer");
            sb.Append(", SeccaoObrigatorio integer");
            sb.Append(", ControlaDevol integer");
            sb.Append(", ObrasVerObservaCliente integer");
            sb.Append(", ProdutoDiversos1 text null COLLATE NOCASE");
            sb.Append(", ProdutoDiversos2 text null COLLATE NOCASE");
            sb.Append(", ProdutoRequisitado1 text null COLLATE NOCASE");
            sb.Append(", ProdutoRequisitado2 text null COLLATE NOCASE");
            sb.Append(", CliDiversos text null COLLATE NOCASE");
            sb.Append(", ControlEspecifico Integer Null");
            sb.Append(", ControlOficial Integer Null");
            sb.Append(", Corte1 Integer Null");
            sb.Append(", Corte2 Integer Null");
            // Column types such as real, integer, text and datetime only set SQLite type affinity:
            // real converts numeric text to floating point, and datetime gets numeric affinity, so
            // values are stored as given unless they look like numbers.
            sb.Append(", Divisao real null");
            sb.Append(", Prefixo1Preco Integer Null");
            sb.Append(", Prefixo2Preco Integer Null");
            sb.Append(", PrefixoPrecoCorte1 Integer Null");
            sb.Append(", PrefixoPrecoCorte2 Integer Null");
            sb.Append(", PrefixoPrecoDivisor real Null");
            sb.Append(", Prefixo1Quant Integer Null");
            sb.Append(", Prefixo2Quant Integer Null");
            sb.Append(", PrefixoQuantCorte1 Integer Null");
            sb.Append(", PrefixoQuantCorte2 Integer Null");
            sb.Append(", PrefixoQuantDivisor real Null");
            sb.Append(", FornDiversos text null COLLATE NOCASE");
            sb.Append(", AplicaControloMVO Integer Null");
            sb.Append(", AplicaControloMVOTodosMov Integer Null");
            sb.Append(", ControlaProdutoFornecedor Integer Null");
            sb.Append(", InibirLotesMeses Integer Null");
            sb.Append(", LastSync datetime Null");
            sb.Append(", ZerarClientes Integer Null");
            sb.Append(", ZerarFornece Integer Null");
            sb.Append(", MostraTipoCli Integer Null");
            sb.Append(")");
            // The CREATE TABLE and its index go through one call and run in that order, because
            // the index needs the table; if the table fails, the index is never attempted and the
            // error text is returned.
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString(), "CREATE UNIQUE INDEX ParamGeral0 ON ParamGeral (NumRegisto)");
            // After a non-null result the command and connection are already disposed, so
            // returning at once is required: any further statement on cmdLite would fail on a
            // disposed object.
            if (erro != null) return erro;

            //------------------------------------------
            // UtilConfGeral
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table UtilConfGeral (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Utilizador text null COLLATE NOCASE");
            sb.Append(", Login text null COLLATE NOCASE");
            sb.Append(", Password text null COLLATE NOCASE");
            sb.Append(", AltArmazem integer null ");
            sb.Append(", ArmazemOrigem text null COLLATE NOCASE");
            sb.Append(", ArmazemDestino text null COLLATE NOCASE");
            sb.Append(", Vendedor text null COLLATE NOCASE");
            sb.Append(", NaoPermiteLanLoteExpirado integer null ");
            sb.Append(", NaoPermiteLanLoteExpiradoMeses integer null ");
            sb.Append(", LastArmazemOrigem text null COLLATE NOCASE");
            sb.Append(", LastArmazemDestino text null COLLATE NOCASE");
            sb.Append(", Precario text null collate nocase");
            sb.Append(", PVP text null collate nocase");
            sb.Append(", MC_AccessoAlteraMargens Integer Null");
            sb.Append(", MC_AccessoActualizaPV Integer Null");
            sb.Append(", MC_AcessoPermiteUltrapassarMargens Integer Null");
            sb.Append(", AcessoCustos integer null");
            sb.Append(")");
            // The unique index allows at most one row per Utilizador. Because the column uses
            // NOCASE, values that differ only in letter case collide, while rows with a NULL
            // Utilizador are never treated as duplicates by SQLite.
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString(), "CREATE UNIQUE INDEX UtilConfGeral0 ON UtilConfGeral (Utilizador)");
            if (erro != null) return erro;

            //------------------------------------------
            // UtilConfig_Div
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table UtilConfig_Div (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Utilizador text null COLLATE NOCASE");
            sb.Append(", Situacao text null COLLATE NOCASE");
            sb.Append(")");
            // This index is not unique, so one Utilizador can hold several Situacao rows and
            // lookups by user still use the index.
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString(), "CREATE INDEX UtilConfig_Div0 ON UtilConfig_Div (Utilizador)");
            if (erro != null) return erro;

            //------------------------------------------
            // DocFor
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table DocFor (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Utilizador text null COLLATE NOCASE");
            sb.Append(", Vendedor text null COLLATE NOCASE");
            sb.Append(", Fornecedor text null COLLATE NOCASE");
            sb.Append(", Tipo text null COLLATE NOCASE");
            sb.Append(", Armazem text null COLLATE NOCASE");
            sb.Append(", Localizacao text null COLLATE NOCASE");
            sb.Append(", Produto text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", DescricaoAgeMar text null COLLATE NOCASE");
            sb.Append(", Quantidade real null COLLATE NOCASE");
            sb.Append(", LoteC text null COLLATE NOCASE");
            sb.Append(", LoteD text null COLLATE NOCASE");
            sb.Append(", LoteDataFabrico text null COLLATE NOCASE");
            sb.Append(", LoteDataValidade text null COLLATE NOCASE");
            sb.Append(", EstacaoC text null COLLATE NOCASE");
            sb.Append(", EstacaoD text null COLLATE NOCASE");
            sb.Append(", SexoC text null COLLATE NOCASE");
            sb.Append(", SexoD text null COLLATE NOCASE");
            sb.Append(", ReferenciaC text null COLLATE NOCASE");
            sb.Append(", ReferenciaD text null COLLATE NOCASE");
            sb.Append(", ModeloC text null COLLATE NOCASE");
            sb.Append(", ModeloD text null COLLATE NOCASE");
            sb.Append(", CorC text null COLLATE NOCASE");
            sb.Append(", CorD text null COLLATE NOCASE");
            sb.Append(", TamanhoC text null COLLATE NOCASE");
            sb.Append(", TamanhoD text null COLLATE NOCASE");
            sb.Append(", ComprimentoC text null COLLATE NOCASE");
            sb.Append(", ComprimentoD text null COLLATE NOCASE");
            sb.Append(", Fornece text null COLLATE NOCASE");
            sb.Append(", Identifica text null COLLATE NOCASE");
            sb.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
            sb.Append(", Enviado integer null");
            sb.Append(", Preco real null");
            sb.Append(", PrecoAlterado integer null");
            sb.Append(", NumEnc text null COLLATE NOCASE");
            sb.Append(", NumOrdem text null COLLATE NOCASE");
            sb.Append(", UDI text null COLLATE NOCASE");
            sb.Append(", MC_Arm_Perc real NULL ");
            sb.Append(", MC_Arm_Valor real NULL ");
            sb.Append(", MC_Farm_Perc real NULL ");
            sb.Append(", MC_Farm_Valor real NULL ");
            sb.Append(", MC_Farm_Fee real NULL ");
            sb.Append(", MC_Farm_INF real NULL ");
            sb.Append(", MC_PrecoBase real NULL ");
            sb.Append(", MC_ValorMargem real NULL ");
            sb.Append(", MC_Escalao text NULL COLLATE NOCASE ");
            sb.Append(", MC_PVP real NULL ");
            sb.Append(", MC_PVPMax real NULL ");
            sb.Append(", MC_PVA real NULL ");
            sb.Append(", MC_IvaTaxaCompra real NULL ");
            sb.Append(", MC_Port1041 real NULL ");
            sb.Append(")");
            // The composite index on (Tipo, Fornecedor) serves queries that filter on Tipo alone
            // or on Tipo and Fornecedor together. A filter on Fornecedor alone cannot use it,
            // because SQLite uses an index from its leftmost column.
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString(), "CREATE INDEX DocFor0 ON DocFor (Tipo,Fornecedor)");
            if (erro != null) return erro;

            //------------------------------------------
            // DocCli
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table DocCli (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Utilizador text null COLLATE NOCASE");
            sb.Append(", Vendedor text null COLLATE NOCASE");
            sb.Append(", Cliente text null COLLATE NOCASE");
            sb.Append(", Tipo text null COLLATE NOCASE");
            sb.Append(", Armazem text null COLLATE NOCASE");
            sb.Append(", Localizacao text null COLLATE NOCASE");
            sb.Append(", Produto text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", Quantidade real null COLLATE NOCASE");
            sb.Append(", LoteC text null COLLATE NOCASE");
            sb.Append(", LoteD text null COLLATE NOCASE");
            sb.Append(", LoteDataFabrico text null COLLATE NOCASE");
            sb.Append(", LoteDataValidade text null COLLATE NOCASE");
            sb.Append(", EstacaoC text null COLLATE NOCASE");
            sb.Append(", EstacaoD text null COLLATE NOCASE");
            sb.Append(", SexoC text null COLLATE NOCASE");
            sb.Append(", SexoD text null COLLATE NOCASE");
            sb.Append(", ReferenciaC text null COLLATE NOCASE");
            sb.Append(", ReferenciaD text null COLLATE NOCASE");
            sb.Append(", ModeloC text null COLLATE NOCASE");
            sb.Append(", ModeloD text null COLLATE NOCASE");
            sb.Append(", CorC text null COLLATE NOCASE");
            sb.Append(", CorD text null COLLATE NOCASE");
            sb.Append(", TamanhoC text null COLLATE NOCASE");
            sb.Append(", TamanhoD text null COLLATE NOCASE");
            sb.Append(", ComprimentoC text null COLLATE NOCASE");
            sb.Append(", ComprimentoD text null COLLATE NOCASE");
            sb.Append(", Fornecedor text null COLLATE NOCASE");
            sb.Append(", Identifica text null COLLATE NOCASE");
            sb.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
            sb.Append(", Enviado integer null");
            sb.Append(", UDI text null COLLATE NOCASE");
            sb.Append(")");
            // The same composite layout as DocFor, keyed on Tipo first and Cliente second, so the
            // leftmost-column rule applies in the same way.
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString(), "CREATE INDEX DocCli0 ON DocCli (Tipo,Cliente)");
            if (erro != null) return erro;

            //------------------------------------------
            // TransferenciasArmazens (erros ignorados)
            //------------------------------------------
            sb = new StringBuilder();
            // Unlike the blocks above, this table and its index go through
            // CriaDBAutil_ExecutaIgnora. A failing statement here does not stop the build, and the
            // method can still end by returning the connection string without this table.
            sb.Append("create table TransferenciasArmazens (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(",TipoOpcao integer null COLLATE NOCASE");
            sb.Append(",Produto text null COLLATE NOCASE");
            sb.Append(",IvaTabVenda text null COLLATE NOCASE");
            sb.Append(",IvaTabCompra text null COLLATE NOCASE");
            sb.Append(",ArmOri text null COLLATE NOCASE");
            sb.Append(",ArmDest text null COLLATE NOCASE");
            sb.Append(",Observacoes text null COLLATE NOCASE");
            sb.Append(",Vendedor text null COLLATE NOCASE");
            sb.Append(",LocalizacaoOrigem text null COLLATE NOCASE");
            sb.Append(",LocalizacaoDestino text null COLLATE NOCASE");
            sb.Append(",Lote text null COLLATE NOCASE");
            sb.Append(",Estacao text null COLLATE NOCASE");
            sb.Append(",Sexo text null COLLATE NOCASE");
            sb.Append(",Referencia text null COLLATE NOCASE");
            sb.Append(",Modelo text null COLLATE NOCASE");
            sb.Append(",Cor text null COLLATE NOCASE");
            sb.Append(",Tamanho text null COLLATE NOCASE");
            sb.Append(",Comprimento text null COLLATE NOCASE");
            sb.Append(",Fornecedor text null COLLATE NOCASE");
            sb.Append(",Quantidade real null ");
            sb.Append(",DataSys text null COLLATE NOCASE");
            sb.Append(",Utilizador text null COLLATE NOCASE");
            sb.Append(",Identifica text null COLLATE NOCASE");
            sb.Append(",SAFT_SerialNumber text null COLLATE NOCASE");
            sb.Append(",UDI text null COLLATE NOCASE");
            sb.Append(",NumRegistoPI integer null ");
            sb.Append(")");
            CriaDBAutil_ExecutaIgnora(cmdLite, sb.ToString());
            // If the CREATE TABLE above failed, this index statement fails as well and is also
            // swallowed, so no trace of either failure reaches the caller.
            CriaDBAutil_ExecutaIgnora(cmdLite, "CREATE INDEX idx_TransferenciasArmazens0 ON TransferenciasArmazens (TipoOpcao, Produto, ArmOri)");

            // This helper gets the shared command; it sits outside any try block here and its
            // outcome is not checked, so the next step runs as soon as it returns.
            CriaStruc_ProdutosInventarioTabelas(cmdLite);

            // Any exception from ProdutosCodBarras_CriaTab, not only SQLite ones, is caught and
            // turned into an "exp_" result after the command and connection are released.
            try
            {
                ProdutosCodBarras_CriaTab(cmdLite);
            }
            catch (Exception ex)
            {
                return CriaDBAutil_Fecha(cmdLite, connLite, ex);
            }

            //------------------------------------------
            // TabTipoMov
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table TabTipoMov (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", Modulo text null COLLATE NOCASE");
            sb.Append(", AfectaCli text null COLLATE NOCASE");
            sb.Append(", AfectaFor text null COLLATE NOCASE");
            sb.Append(", AfectaStk text null COLLATE NOCASE");
            sb.Append(", GuiaTransp integer null ");
            sb.Append(", IvaCaixa integer null ");
            sb.Append(", ControloHash integer null ");
            sb.Append(")");
            // Only the table statement is passed, so TabTipoMov gets no extra index beyond the
            // primary key; the params array simply holds one command.
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString());
            if (erro != null) return erro;

            try
            {
                // The same catch-all pattern as for the bar-code tables: a thrown exception ends
                // the build, disposes both objects and yields "exp_" plus the exception message.
                TabLotes_CriaTab(cmdLite);
            }
            catch (Exception ex)
            {
                return CriaDBAutil_Fecha(cmdLite, connLite, ex);
            }

            //------------------------------------------
            // Localizacoes
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table Localizacoes (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(")");
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString());
            if (erro != null) return erro;

            // This builder takes the connection by reference, not the shared command, and reports
            // through its return value instead of throwing. An empty or blank string means it
            // succeeded.
            string resInventario = ProdutosInventario_CriaEstruturas(ref connLite);
            // Trim makes a result of only spaces count as success. Any other text becomes this
            // method's return value unchanged, so its format is whatever
            // ProdutosInventario_CriaEstruturas chose.
            if (resInventario.Trim().Length != 0)
            {
                return resInventario;
            }

            try
            {
                // Built through its own method with the shared command; a thrown exception is
                // converted by CriaDBAutil_Fecha, like the other calls wrapped in try blocks.
                Fornece_CriaTab(cmdLite);
            }
            catch (Exception ex)
            {
                return CriaDBAutil_Fecha(cmdLite, connLite, ex);
            }

            //------------------------------------------
            // Clientes (erros ignorados)
            //------------------------------------------
            sb = new StringBuilder();
            // Clientes is built with errors ignored, like TransferenciasArmazens, so a failing
            // statement here leaves the table or one of its indexes missing while creation carries
            // on.
            sb.Append("create table Clientes (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(",Codigo text null COLLATE NOCASE");
            sb.Append(",Descricao text null COLLATE NOCASE");
            sb.Append(",Grupo text null COLLATE NOCASE");
            sb.Append(",Familia text null COLLATE NOCASE");
            sb.Append(",SubFamilia text null COLLATE NOCASE");
            sb.Append(",ParaCriar integer null");
            sb.Append(",Diversos integer null");
            sb.Append(",Movimenta integer null");
            sb.Append(",TipoCli text null COLLATE NOCASE");
            sb.Append(",Contribuinte text null COLLATE NOCASE");
            sb.Append(",Situacao text null COLLATE NOCASE");
            sb.Append(",IvaCaixa integer null ");
            sb.Append(",Observa text null COLLATE NOCASE");
            sb.Append(", ArreValor integer NULL");
            sb.Append(", ArreIva integer NULL");
            sb.Append(", ArreDesc integer NULL");
            sb.Append(", ArreMerLin integer NULL");
            sb.Append(", ArreDescLin integer NULL");
            sb.Append(", ArreIvaLin integer NULL");
            sb.Append(", ArreMerGeral integer NULL");
            sb.Append(", ArreDescGeral integer NULL");
            sb.Append(", ArreIvaGeral integer NULL");
            sb.Append(", ArreTotalGeral integer NULL");
            sb.Append(", DecValor integer NULL");
            sb.Append(", DecIva integer NULL");
            sb.Append(", DecDesc integer NULL");
            sb.Append(", DecMerLin integer NULL");
            sb.Append(", DecDescLin integer NULL");
            sb.Append(", DecIvaLin integer NULL");
            sb.Append(", DecMerGeral integer NULL");
            sb.Append(", DecDescGeral integer NULL");
            sb.Append(", DecIvaGeral integer NULL");
            sb.Append(", DecTotalGeral integer NULL");
            sb.Append(", FormulaIVA integer NULL");
            sb.Append(", PrecoStock text null COLLATE NOCASE");
            sb.Append(", ControloMvoAcao text null COLLATE NOCASE");
            sb.Append(")");
            CriaDBAutil_ExecutaIgnora(cmdLite, sb.ToString());
            // Two separate single-column indexes, on Codigo and on Descricao, let searches by
            // either column use an index; both are plain indexes, so duplicate codes are allowed.
            CriaDBAutil_ExecutaIgnora(cmdLite, "CREATE INDEX idx_Clientes0 ON Clientes (Codigo)");
            CriaDBAutil_ExecutaIgnora(cmdLite, "CREATE INDEX idx_Clientes1 ON Clientes (Descricao)");

            try
            {
                // Another external table builder behind the catch-all handler, so any exception it
                // throws ends the build with an "exp_" result.
                Produtos_CriaTab(cmdLite);
            }
            catch (Exception ex)
            {
                return CriaDBAutil_Fecha(cmdLite, connLite, ex);
            }

            //------------------------------------------
            // ProdutosCliente
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table ProdutosCliente (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Cliente text null COLLATE NOCASE");
            sb.Append(", Produto text null COLLATE NOCASE");
            sb.Append(", Grupo text null COLLATE NOCASE");
            sb.Append(", Familia text null COLLATE NOCASE");
            sb.Append(", SubFamilia text null COLLATE NOCASE");
            sb.Append(")");
            // The index on (Cliente, Produto) serves lookups by customer, or by customer and
            // product together, but not by product alone.
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString(), "CREATE INDEX ProdutosCliente0 ON ProdutosCliente (Cliente,Produto)");
            if (erro != null) return erro;

            //------------------------------------------
            // Armazens
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table Armazens (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(")");
            // Both index statements follow the table in one call and run in order. If the unique
            // index on Codigo fails, the Descricao index is not attempted, and the build stops
            // with that error.
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString(),
                "CREATE UNIQUE INDEX Armazens0 ON Armazens (Codigo)",
                "CREATE INDEX Armazens1 ON Armazens (Descricao)");
            if (erro != null) return erro;

            try
            {
                // Obras_CriaTab runs under the same catch-all handler as the other external
                // builders.
                Obras_CriaTab(cmdLite);
            }
            catch (Exception ex)
            {
                return CriaDBAutil_Fecha(cmdLite, connLite, ex);
            }

            //------------------------------------------
            // MovOrcamentoProdutos
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table MovOrcamentoProdutos (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", NumeroDoc text null COLLATE NOCASE");
            sb.Append(", AnoDoc text null COLLATE NOCASE");
            sb.Append(", Produto text null COLLATE NOCASE");
            sb.Append(", Quantidade real null COLLATE NOCASE");
            sb.Append(", CtrlQty integer null COLLATE NOCASE");
            sb.Append(")");
            // NumRegisto is already the primary key, so this unique index holds the same values;
            // the tables that follow repeat the same index pattern.
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString(), "CREATE UNIQUE INDEX MovOrcamentoProdutos1 ON MovOrcamentoProdutos (NumRegisto)");
            if (erro != null) return erro;

            //------------------------------------------
            // MovObras
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table MovObras (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", id text null COLLATE NOCASE");
            sb.Append(", Obra text null COLLATE NOCASE");
            sb.Append(", Armazem text null COLLATE NOCASE");
            sb.Append(", Localizacao text null COLLATE NOCASE");
            sb.Append(", TipoLancamento text null COLLATE NOCASE");
            sb.Append(", Data text null COLLATE NOCASE");
            sb.Append(", Produto text null COLLATE NOCASE");
            sb.Append(", Lote text null COLLATE NOCASE");
            sb.Append(", Estacao text null COLLATE NOCASE");
            sb.Append(", Sexo text null COLLATE NOCASE");
            sb.Append(", Referencia text null COLLATE NOCASE");
            sb.Append(", Modelo text null COLLATE NOCASE");
            sb.Append(", Cor text null COLLATE NOCASE");
            sb.Append(", Tamanho text null COLLATE NOCASE");
            sb.Append(", Comprimento text null COLLATE NOCASE");
            sb.Append(", Fornecedor text null COLLATE NOCASE");
            sb.Append(", Quantidade real null ");
            sb.Append(", Fase text null COLLATE NOCASE");
            sb.Append(", Auto text null COLLATE NOCASE");
            sb.Append(", Seccao text null COLLATE NOCASE");
            sb.Append(", Observacoes text null COLLATE NOCASE");
            sb.Append(", AutoFechado integer ");
            sb.Append(", Vendedor text null COLLATE NOCASE");
            sb.Append(", Utilizador text null COLLATE NOCASE");
            sb.Append(", SyncStatus text null COLLATE NOCASE");
            sb.Append(", recid text null COLLATE NOCASE");
            sb.Append(", RComposicao integer ");
            sb.Append(", TipoPrecoAplicar text null COLLATE NOCASE");
            sb.Append(", Preco real null ");
            sb.Append(", OutUniCod text null COLLATE NOCASE");
            sb.Append(", OutUniQuant real null ");
            sb.Append(", UPCompra real null ");
            sb.Append(", UPCusto real null ");
            sb.Append(", PVendaDiv real null ");
            sb.Append(", ActualizaCustosDiversos integer ");
            sb.Append(", PDiversos integer ");
            sb.Append(", PRequisitado integer ");
            sb.Append(", POutUni integer ");
            sb.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
            sb.Append(", Extra text null COLLATE NOCASE");
            sb.Append(", Enviado integer ");
            sb.Append(", pbase_recid text null COLLATE NOCASE");
            sb.Append(", RegistoLocal integer ");
            sb.Append(")");
            // MovObras gets the same unique index on NumRegisto; any other lookup column on this
            // table has no index of its own.
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString(), "CREATE UNIQUE INDEX MovObras1 ON MovObras (NumRegisto)");
            if (erro != null) return erro;

            //------------------------------------------
            // TabTipoObra
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table TabTipoObra (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", Precario text null COLLATE NOCASE");
            sb.Append(", TipoSaida text null COLLATE NOCASE");
            sb.Append(", TipoDev text null COLLATE NOCASE");
            sb.Append(", TipoPrevisto text null COLLATE NOCASE");
            sb.Append(")");
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString(), "CREATE UNIQUE INDEX TabTipoObra1 ON TabTipoObra (NumRegisto)");
            if (erro != null) return erro;

            //------------------------------------------
            // TabMaquinas
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table TabMaquinas (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", Ano text null COLLATE NOCASE");
            sb.Append(", Motor text null COLLATE NOCASE");
            sb.Append(", Carrocaria text null COLLATE NOCASE");
            sb.Append(", Peso text null COLLATE NOCASE");
            sb.Append(", Pneumaticos text null COLLATE NOCASE");
            sb.Append(", Cilindrada text null COLLATE NOCASE");
            sb.Append(", Marca text null COLLATE NOCASE");
            sb.Append(", Modelo text null COLLATE NOCASE");
            sb.Append(", Cor text null COLLATE NOCASE");
            sb.Append(", Situacao text null COLLATE NOCASE");
            sb.Append(", SituacaoObserva text null COLLATE NOCASE");
            sb.Append(", TipoMaquina text null COLLATE NOCASE");
            sb.Append(")");
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString(), "CREATE UNIQUE INDEX TabMaquinas1 ON TabMaquinas (NumRegisto)");
            if (erro != null) return erro;

            //------------------------------------------
            // TabFasesObra
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table TabFasesObra (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(")");
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString(), "CREATE UNIQUE INDEX TabFasesObra1 ON TabFasesObra (NumRegisto)");
            if (erro != null) return erro;

            //------------------------------------------
            // TabAutos
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table TabAutos (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(")");
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString(), "CREATE UNIQUE INDEX TabAutos1 ON TabAutos (NumRegisto)");
            if (erro != null) return erro;

            //------------------------------------------
            // TabSeccoesObra
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table TabSeccoesObra (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", Facturavel text null COLLATE NOCASE");
            sb.Append(")");
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString(), "CREATE UNIQUE INDEX TabSeccoesObra1 ON TabSeccoesObra (NumRegisto)");
            if (erro != null) return erro;

            //------------------------------------------
            // Composicao
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table Composicao (");
            sb.Append("  NumRegisto integer primary key autoincrement");
            sb.Append(", Produto text null COLLATE NOCASE");
            sb.Append(", ProdutoComp text null COLLATE NOCASE");
            sb.Append(", FormulaLote integer null ");
            sb.Append(", ControlaDataValidade_Fabrico integer null ");
            sb.Append(", Armazem text null COLLATE NOCASE");
            sb.Append(", Quantidade real null ");
            sb.Append(", Preco text null COLLATE NOCASE");
            sb.Append(", PrecoValor real null ");
            sb.Append(", ValorFinal real null ");
            sb.Append(", Controla text null COLLATE NOCASE");
            sb.Append(", Observa text null COLLATE NOCASE");
            sb.Append(", PrecoVigora integer null ");
            sb.Append(", InibirMensagemAviso integer null ");
            sb.Append(", PrecoVigora_Comp integer null ");
            sb.Append(", ArmazensConsiderar text null COLLATE NOCASE");
            sb.Append(", DataInicial text null COLLATE NOCASE");
            sb.Append(", DataFinal text null COLLATE NOCASE");
            sb.Append(", QtyCtrl real null ");
            sb.Append(")");
            // Unlike the neighbouring tables, the index on Composicao.NumRegisto is declared
            // without UNIQUE, though the values come from the primary key and cannot repeat.
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString(), "CREATE INDEX Composicao1 ON Composicao (NumRegisto)");
            if (erro != null) return erro;

            //------------------------------------------
            // OutUnidades
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table OutUnidades (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(")");
            // OutUnidades, like TabTipoMovUtilizador, TabMargensEntidade and the tables after it,
            // is created with no index statement, so only the primary key is indexed.
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString());
            if (erro != null) return erro;

            //------------------------------------------
            // TabTipoMovUtilizador
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table TabTipoMovUtilizador (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Tipo text null COLLATE NOCASE");
            sb.Append(", Util text null COLLATE NOCASE");
            sb.Append(", Utilizador text null COLLATE NOCASE");
            sb.Append(")");
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString());
            if (erro != null) return erro;

            //------------------------------------------
            // ProdutosImpostos
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table ProdutosImpostos (");
            sb.Append("  NumRegisto integer primary key autoincrement");
            sb.Append(",Produto text null COLLATE NOCASE ");
            sb.Append(",Codigo text null COLLATE NOCASE ");
            sb.Append(",ValorUnitario real null ");
            sb.Append(",Factor1 real null ");
            sb.Append(",Factor2 real null ");
            sb.Append(",Factor3 real null ");
            sb.Append(",Incid_Iliquido integer null ");
            sb.Append(",Incid_Desconto integer null ");
            sb.Append(",ValorResulSujeitoIVA integer null ");
            sb.Append(",Utilizador text null COLLATE NOCASE ");
            sb.Append(",DataSys datetime null ");
            sb.Append(",CalculaPrecoZero integer null ");
            sb.Append(",ConvertePV1 real null ");
            sb.Append(",ConvertePV2 real null ");
            sb.Append(",ConvertePV3 real null ");
            sb.Append(",ConvertePV4 real null ");
            sb.Append(",ConvertePV5 real null ");
            sb.Append(",ConvertePV6 real null ");
            sb.Append(",ConvertePV7 real null ");
            sb.Append(",MotivoIseIva text null COLLATE NOCASE ");
            sb.Append(")");
            // A plain index on Produto lets several tax rows exist for one product and speeds up
            // lookups by product.
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString(), "CREATE INDEX ProdutosImpostos1 ON ProdutosImpostos (Produto)");
            if (erro != null) return erro;

            // This is one of only two steps that receive the SQL Server connection as well as the
            // SQLite one; both connections are passed by reference along with two false flags, and
            // a non-blank result ends the build.
            string resEtiquetas = Etiquetas_CriaEstruturas(ref connSQL, ref connLite, false, false);
            // As with the inventory structures, a blank result counts as success and any other
            // text is returned as it came, without going through CriaDBAutil_Fecha.
            if (resEtiquetas.Trim().Length != 0)
            {
                return resEtiquetas;
            }

            //------------------------------------------
            // TabEstadosObras
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table TabEstadosObras (");
            sb.Append("  NumRegisto integer primary key autoincrement");
            sb.Append(",Codigo text null COLLATE NOCASE ");
            sb.Append(",Descricao text null COLLATE NOCASE ");
            sb.Append(",Aplicacao text null COLLATE NOCASE ");
            sb.Append(")");
            // The index on Codigo is not unique, so the same code may appear more than once, for
            // example under different Aplicacao values.
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString(), "CREATE INDEX TabEstadosObras1 ON TabEstadosObras (Codigo)");
            if (erro != null) return erro;

            //------------------------------------------
            // MVO_TabFornecePro
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table MVO_TabFornecePro (");
            sb.Append("  NumRegisto integer primary key autoincrement");
            sb.Append(",Fornecedor text null COLLATE NOCASE ");
            sb.Append(",Produto text null COLLATE NOCASE ");
            sb.Append(",Grupo text null COLLATE NOCASE ");
            sb.Append(",Familia text null COLLATE NOCASE ");
            sb.Append(",SubFamilia text null COLLATE NOCASE ");
            sb.Append(")");
            // The unique index covers all five columns together. A row only counts as a duplicate
            // when every column matches case-insensitively; because SQLite treats NULLs as
            // distinct, two rows with a NULL in any of these columns never collide.
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString(), "CREATE Unique INDEX MVO_TabFornecePro1 ON MVO_TabFornecePro (Fornecedor, Produto, Grupo, Familia, SubFamilia)");
            if (erro != null) return erro;

            //------------------------------------------
            // TabMargensEntidade
            //------------------------------------------
            sb = new StringBuilder();
            // This statement puts the comma after each column instead of before it, and the last
            // column has none, so the SQL stays valid.
            sb.Append("CREATE TABLE TabMargensEntidade( ");
            sb.Append("NumRegisto integer primary key autoincrement, ");
            sb.Append("CliFor text null COLLATE NOCASE, ");
            sb.Append("Terceiro text null COLLATE NOCASE, ");
            sb.Append("Grupo text null COLLATE NOCASE, ");
            sb.Append("Familia text null COLLATE NOCASE, ");
            sb.Append("SubFamilia text null COLLATE NOCASE, ");
            sb.Append("Escalao text null COLLATE NOCASE, ");
            sb.Append("LimiteMinimo real NULL, ");
            sb.Append("LimiteMaximo real NULL, ");
            sb.Append("Arm_Perc real NULL, ");
            sb.Append("Arm_Valor real NULL, ");
            sb.Append("Farm_Perc real NULL, ");
            sb.Append("Farm_Valor real NULL, ");
            sb.Append("Farm_Fee real NULL, ");
            sb.Append("Farm_INF real NULL, ");
            sb.Append("Port1041 real NULL, ");
            sb.Append("Modo text null COLLATE NOCASE, ");
            sb.Append("ModoPVF_AplicaPort1041Fee integer NULL, ");
            sb.Append("ModoPVF_PVPMaximoPort1041 real NULL, ");
            sb.Append("ModoPVF_MetodoEnquadramento text null COLLATE NOCASE, ");
            sb.Append("ModoPVA_INFxPVPsIVA integer NULL ");
            sb.Append(") ");
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString());
            if (erro != null) return erro;

            //------------------------------------------
            // MedicAlteraPrecos
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("CREATE TABLE MedicAlteraPrecos( ");
            sb.Append("NumRegisto integer primary key autoincrement, ");
            sb.Append("Produto text null COLLATE NOCASE, ");
            sb.Append("Campo text null COLLATE NOCASE, ");
            sb.Append("PrecoAlt real NULL, ");
            sb.Append("Enviado integer NULL ");
            sb.Append(") ");
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString());
            if (erro != null) return erro;

            //------------------------------------------
            // MVO_Movimentos
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("CREATE TABLE MVO_Movimentos( ");
            sb.Append("NumRegisto  integer primary key autoincrement ");
            sb.Append(",IdentificaOrigem text null COLLATE NOCASE  ");
            sb.Append(",Acao text null COLLATE NOCASE ");
            sb.Append(",TipoCodigo text null COLLATE NOCASE ");
            sb.Append(",ProdutoWelraNor text null COLLATE NOCASE ");
            sb.Append(",Produto text null COLLATE NOCASE ");
            sb.Append(",NumeroSerie text null COLLATE NOCASE ");
            sb.Append(",Lote text null COLLATE NOCASE ");
            sb.Append(",DataValidade text null COLLATE NOCASE ");
            sb.Append(",NumeroNacional text null COLLATE NOCASE ");
            sb.Append(",Processado text null COLLATE NOCASE ");
            sb.Append(",Utilizador text null COLLATE NOCASE ");
            sb.Append(",DataSys text null COLLATE NOCASE ");
            sb.Append(")  ");
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString());
            if (erro != null) return erro;

            //------------------------------------------
            // TabResponsaveis
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("CREATE TABLE TabResponsaveis( ");
            sb.Append("NumRegisto  integer primary key autoincrement ");
            sb.Append(",Codigo text null COLLATE NOCASE ");
            sb.Append(",Descricao text null COLLATE NOCASE ");
            sb.Append(",Categoria text null COLLATE NOCASE ");
            sb.Append(",Contactos text null COLLATE NOCASE ");
            sb.Append(",Observacao text null COLLATE NOCASE ");
            sb.Append(")  ");
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString());
            if (erro != null) return erro;

            //------------------------------------------
            // InventarioArmLoc
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("CREATE TABLE InventarioArmLoc( ");
            sb.Append("NumRegisto  integer primary key autoincrement ");
            sb.Append(",Codigo text null COLLATE NOCASE ");
            sb.Append(",Vendedor text null COLLATE NOCASE ");
            sb.Append(",Armazem text null COLLATE NOCASE ");
            sb.Append(",Localizacoes text null COLLATE NOCASE ");
            sb.Append(",Processado text null COLLATE NOCASE ");
            sb.Append(")  ");
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString());
            if (erro != null) return erro;

            // This builder gets the shared command and also reports through its return text; a
            // non-blank result means its structures were not completed.
            string resNomenclaturas = CriaEstruturas_Obras_Nomenclaturas(cmdLite);
            if (resNomenclaturas.Trim().Length != 0)
            {
                // On this failure path the command and connection are disposed here directly,
                // because the helper returned text and no exception exists to pass to
                // CriaDBAutil_Fecha.
                cmdLite.Dispose();
                connLite.Close();
                connLite.Dispose();
                return resNomenclaturas;
            }

            //------------------------------------------
            // ProdutosControlaQuant
            //------------------------------------------
            sb = new StringBuilder();
            sb.Append("Create Table ProdutosControlaQuant (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Armazem text null COLLATE NOCASE");
            sb.Append(", CtrlExistencia Integer null");
            sb.Append(")");
            // Last inline table. Its failure still goes through CriaDBAutil_Executa, so the
            // connection is already released when the error text comes back.
            erro = CriaDBAutil_Executa(cmdLite, connLite, sb.ToString());
            if (erro != null) return erro;

            try
            {
                // The events table builder receives both the SQL Server connection and the shared
                // SQLite command; an exception from either side ends in the same "exp_" result.
                TabEventos_CreateTable(connSQL, cmdLite);
            }
            catch (Exception ex)
            {
                return CriaDBAutil_Fecha(cmdLite, connLite, ex);
            }

            // Success path: the command is disposed and the connection closed and disposed here,
            // so the caller gets only the connection string and must open its own connection to
            // the new file.
            cmdLite.Dispose();
            connLite.Close();
            connLite.Dispose();
            // The returned string is "Data Source=<path>;" for the file named on the first lines,
            // which filecreated also holds.
            return connString;
        }

        // -----------------------------------------------------------------
        // Executa os comandos pela ordem indicada
        // => Em caso de erro SQLite liberta a ligação e devolve "exp_<mensagem>"
        // => Sem erro devolve null
        // -----------------------------------------------------------------
        private static string CriaDBAutil_Executa(SQLiteCommand cmdLite, SQLiteConnection connLite, params string[] comandos)
        {
            // The statements run in the order given, so a table must come before the indexes on
            // it; an empty params array runs nothing and returns null.
            try
            {
                // The loop stops at the first statement that throws, so later statements in the
                // same call are never run.
                foreach (string comando in comandos)
                {
                    cmdLite.CommandText = comando;
                    cmdLite.ExecuteNonQuery();
                }
            }
            catch (SQLiteException ex)
            {
                // Only SQLiteException is caught here. The command and connection are released
                // before the "exp_" text is returned, so the caller must not touch either object
                // after a non-null result.
                return CriaDBAutil_Fecha(cmdLite, connLite, ex);
            }
            // Null is the success signal that the caller checks for; every failure produces a
            // non-null string beginning with "exp_".
            return null;
        }

        // -----------------------------------------------------------------
        // Executa o comando ignorando erros SQLite
        // -----------------------------------------------------------------
        private static void CriaDBAutil_ExecutaIgnora(SQLiteCommand cmdLite, string comando)
        {
            // CommandText is set outside the try block, so only the execution can raise the error
            // that is swallowed below.
            cmdLite.CommandText = comando;
            // Only SQLiteException is swallowed: the statement's effect is simply missing and
            // nothing is logged or returned, while any other exception type still reaches the
            // caller.
            try
            {
                cmdLite.ExecuteNonQuery();
            }
            catch (SQLiteException)
            {
            }
        }

        // -----------------------------------------------------------------
        // Liberta comando e ligação e devolve "exp_<mensagem>"
        // -----------------------------------------------------------------
        private static string CriaDBAutil_Fecha(SQLiteCommand cmdLite, SQLiteConnection connLite, Exception ex)
        {
            // The command is disposed before its connection is closed and disposed, and all three
            // calls run whatever stage the build had reached.
            cmdLite.Dispose();
            connLite.Close();
            connLite.Dispose();
            // The result is the literal "exp_" followed by the exception message, so a message
            // "abc" yields "exp_abc". The caller recognises failure by that prefix, which the
            // success string "Data Source=..." never has.
            return string.Format("exp_{0}", ex.Message);
        }

        #endregion CriaDBAutil
    }

    #endregion  Classe cAUtil
    #endregion Auxiliar Classes
}
