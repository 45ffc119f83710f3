/*
 * Builds new SQLite database files on the server and checks one value for a client in SQL Server.
 * Each builder names its file from a base path, a database name, a user id and a timestamp, and
 * refuses to reuse a path that already exists. It then opens the file with journaling and syncing
 * switched off, runs CREATE statements and closes the file. Success returns the SQLite connection
 * string and sets the ref argument to the file path. Any failure returns a string beginning with
 * "exp_". VAUTIL_CheckCliente opens its own SQL Server connection for each call and returns the
 * looked-up value as text.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using System.ServiceModel.Description;
using System.Net.Http;

namespace AndroidImportService
{
    public partial class cVAUtil
    {
        //Contruir BD SQLITE Pesquisa de Artigos ...
        private string CriaDBVAutil_OL_Tables(SqlConnection connSQL, string opcao, string db, string uid, ref string filecreated)
        {
            // Produces an SQLite file that holds only empty tables, and opcao decides which tables
            // they are; no rows are written here. connSQL is read only by the recolhadoccli_ins_1
            // branch. An opcao that matches no branch still yields a valid empty database and the
            // success string. opcao must not be null, because Equals is called on it.
            string folderSQLiteDBs = MainMod.GetServerBasePath();
            // The path is base\db_uid_timestamp.db3, with the timestamp down to the second. For
            // example, db "EMP" and uid "7" give base\EMP_7_yyyy_MM_dd_HH_mm_ss.db3. Two calls for
            // the same db and uid within one second therefore compute the same path.
            string dbFile = String.Format("{0}\\{1}_{2}_{3}.db3", folderSQLiteDBs, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
            // A path that already exists is never overwritten. After MainMod.Espera(1000) the
            // caller gets "exp_exists", and filecreated is left as it was passed in.
            if (File.Exists(dbFile) == true)
            {
                MainMod.Espera(1000);
                return "exp_exists";
            }
            // filecreated is set before the file exists and before any table is made. On every
            // later "exp_" return the caller still holds the path of the partly built file, and
            // this method leaves that file on disk.
            filecreated = dbFile;
            // This string is also the success result, so callers tell success from failure only by
            // the "exp_" prefix.
            String strConnectionString = String.Format("Data Source={0};", dbFile);
            // CreateFile makes an empty zero-length file; SQLite writes the database header on the
            // first write to it.
            SQLiteConnection.CreateFile(dbFile);
            SQLiteConnection m_dbConnection = new SQLiteConnection(strConnectionString);
            m_dbConnection.Open();
            SQLiteCommand comandoSQLite1 = new SQLiteCommand(m_dbConnection);
            // With no rollback journal, a statement cannot be rolled back and a crash while the
            // file is being written can leave it corrupt; in return, the CREATE statements do less
            // disk work.
            comandoSQLite1.CommandText = "PRAGMA journal_mode = OFF";
            comandoSQLite1.ExecuteNonQuery();
            comandoSQLite1.CommandText = "PRAGMA synchronous = 0";
            comandoSQLite1.ExecuteNonQuery();
            // The tests are separate ifs, not else-ifs, but every literal differs, so one opcao
            // reaches at most one branch. The match is exact and case-sensitive, so a value such
            // as "Pesq0" or "pesq0 " matches nothing.
            if (opcao.Equals("pesq0"))
            {
                // ************************
                StringBuilder sqlCreate = new StringBuilder();
                // NumRegisto as integer primary key becomes the rowid, and AUTOINCREMENT keeps
                // SQLite from reusing the numbers of deleted rows. Every hand-written table in
                // this file starts with this column.
                sqlCreate.Append("Create Table AZ (");
                sqlCreate.Append("NumRegisto integer primary key autoincrement");
                // COLLATE NOCASE makes =, ORDER BY and indexes on the column ignore case for ASCII
                // letters only: "a" equals "A", but accented letters still compare by case.
                sqlCreate.Append(", Letra text null COLLATE NOCASE");
                sqlCreate.Append(")");
                // Try Catch do Create Table...
                try
                {
                    // The same command object runs every statement in the method; only CommandText
                    // changes between them.
                    comandoSQLite1.CommandText = sqlCreate.ToString();
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    // On failure the command and connection are released so the file is closed,
                    // then the SQLite message is returned after "exp_". Tables already created
                    // stay in the file, and the remaining tables of the branch are not attempted.
                    // Every catch in this method follows this same order.
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }
                // ************************

                // ************************
                sqlCreate = new StringBuilder();
                // AAZZ and AAAZZZ repeat the AZ layout exactly; the three tables differ only by
                // name.
                sqlCreate.Append("Create Table AAZZ (");
                sqlCreate.Append("NumRegisto integer primary key autoincrement");
                sqlCreate.Append(", Letra text null COLLATE NOCASE");
                sqlCreate.Append(")");
                // Try Catch do Create Table...
                try
                {
                    comandoSQLite1.CommandText = sqlCreate.ToString();
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }
                // ************************

                // ************************
                sqlCreate = new StringBuilder();
                sqlCreate.Append("Create Table AAAZZZ (");
                sqlCreate.Append("NumRegisto integer primary key autoincrement");
                sqlCreate.Append(", Letra text null COLLATE NOCASE");
                sqlCreate.Append(")");
                // Try Catch do Create Table...
                try
                {
                    comandoSQLite1.CommandText = sqlCreate.ToString();
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }
                // ************************
            }
            // ****************************************
            if (opcao.Equals("pesq1"))
            {
                // ************************
                StringBuilder sqlCreate = new StringBuilder();
                // The pesq1 branch creates four tables with the same Codigo/Descricao layout, one
                // after another. A failure in any of them stops the ones after it.
                sqlCreate.Append("Create Table Grupos (");
                sqlCreate.Append("NumRegisto integer primary key autoincrement");
                sqlCreate.Append(", Codigo text null COLLATE NOCASE");
                sqlCreate.Append(", Descricao text null COLLATE NOCASE");
                sqlCreate.Append(")");
                // Try Catch do Create Table...
                try
                {
                    comandoSQLite1.CommandText = sqlCreate.ToString();
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }
                // ************************

                // ************************
                sqlCreate = new StringBuilder();
                sqlCreate.Append("Create Table Familias (");
                sqlCreate.Append("NumRegisto integer primary key autoincrement");
                sqlCreate.Append(", Codigo text null COLLATE NOCASE");
                sqlCreate.Append(", Descricao text null COLLATE NOCASE");
                sqlCreate.Append(")");
                // Try Catch do Create Table...
                try
                {
                    comandoSQLite1.CommandText = sqlCreate.ToString();
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }
                // ************************

                // ************************
                sqlCreate = new StringBuilder();
                sqlCreate.Append("Create Table SubFamilias (");
                sqlCreate.Append("NumRegisto integer primary key autoincrement");
                sqlCreate.Append(", Codigo text null COLLATE NOCASE");
                sqlCreate.Append(", Descricao text null COLLATE NOCASE");
                sqlCreate.Append(")");
                // Try Catch do Create Table...
                try
                {
                    comandoSQLite1.CommandText = sqlCreate.ToString();
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }
                // ************************

                // ************************
                sqlCreate = new StringBuilder();
                sqlCreate.Append("Create Table Localizacao (");
                sqlCreate.Append("NumRegisto integer primary key autoincrement");
                sqlCreate.Append(", Codigo text null COLLATE NOCASE");
                sqlCreate.Append(", Descricao text null COLLATE NOCASE");
                sqlCreate.Append(")");
                // Try Catch do Create Table...
                try
                {
                    comandoSQLite1.CommandText = sqlCreate.ToString();
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }
                // ************************
            }
            // ****************************************
            if (opcao.Equals("pesq2"))
            {
                // ************************
                StringBuilder sqlCreate = new StringBuilder();
                // Diversos and Movimenta are integer columns. SQLite's type affinity turns
                // numeric-looking text into integers but still stores any other value that is
                // written to them.
                sqlCreate.Append("Create Table TabelaResult (");
                sqlCreate.Append("NumRegisto integer primary key autoincrement");
                sqlCreate.Append(", Codigo text null COLLATE NOCASE");
                sqlCreate.Append(", Descricao text null COLLATE NOCASE");
                sqlCreate.Append(", DescricaoAgeMar text null COLLATE NOCASE");
                sqlCreate.Append(", TipoCli text null COLLATE NOCASE");
                sqlCreate.Append(", Contribuinte text null COLLATE NOCASE");
                sqlCreate.Append(", Diversos integer null ");
                sqlCreate.Append(", Movimenta integer null ");
                sqlCreate.Append(")");
                // Try Catch do Create Table...
                try
                {
                    comandoSQLite1.CommandText = sqlCreate.ToString();
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }
                // ************************
            }
            // ****************************************
            if (opcao.Equals("recolhadoccli"))
            {
                // ************************
                StringBuilder sqlCreate = new StringBuilder();
                // recolhadoccli creates TabTipoMov, DocAbertos and TabTipoMovUtilizador in that
                // order. This TabTipoMov has no IvaCaixa column, unlike the one made for
                // recolhadoccli_ins_0, so code that reads these files meets two layouts under the
                // same table name.
                sqlCreate.Append("Create Table TabTipoMov (");
                sqlCreate.Append("NumRegisto integer primary key autoincrement");
                sqlCreate.Append(", Codigo text null COLLATE NOCASE");
                sqlCreate.Append(", Descricao text null COLLATE NOCASE");
                sqlCreate.Append(", Modulo text null COLLATE NOCASE");
                sqlCreate.Append(", AfectaCli text null COLLATE NOCASE");
                sqlCreate.Append(", AfectaFor text null COLLATE NOCASE");
                sqlCreate.Append(", AfectaStk text null COLLATE NOCASE");
                sqlCreate.Append(", GuiaTransp integer null ");
                sqlCreate.Append(", ControloHash integer null ");
                sqlCreate.Append(")");
                // Try Catch do Create Table...
                try
                {
                    comandoSQLite1.CommandText = sqlCreate.ToString();
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }
                // ************************

                // ************************
                sqlCreate = new StringBuilder();
                sqlCreate.Append("Create Table DocAbertos (");
                sqlCreate.Append("NumRegisto integer primary key autoincrement");
                sqlCreate.Append(", Tipo text null COLLATE NOCASE");
                sqlCreate.Append(", Cliente text null COLLATE NOCASE");
                sqlCreate.Append(", Descricao text null COLLATE NOCASE");
                // The four totals are real columns, stored as 8-byte binary floating point, so
                // amounts are kept as approximations rather than exact decimals.
                sqlCreate.Append(", TotalMerc real null ");
                sqlCreate.Append(", TotalDesc real null ");
                sqlCreate.Append(", TotalIva real null ");
                sqlCreate.Append(", TotalDoc real null ");
                sqlCreate.Append(")");
                // Try Catch do Create Table...
                try
                {
                    comandoSQLite1.CommandText = sqlCreate.ToString();
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }
                // ************************

                // ************************
                sqlCreate = new StringBuilder();
                // No foreign key ties Tipo here to TabTipoMov.Codigo, so the file itself does not
                // enforce that each Tipo exists there.
                sqlCreate.Append("Create Table TabTipoMovUtilizador (");
                sqlCreate.Append("NumRegisto integer primary key autoincrement");
                sqlCreate.Append(", Tipo text null COLLATE NOCASE");
                sqlCreate.Append(", Util text null COLLATE NOCASE");
                sqlCreate.Append(", Utilizador text null COLLATE NOCASE");
                sqlCreate.Append(")");
                // Try Catch do Create Table...
                try
                {
                    comandoSQLite1.CommandText = sqlCreate.ToString();
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }
                // ************************
            }
            // ****************************************
            if (opcao.Equals("importadados"))
            {
                // ************************
                StringBuilder sqlCreate = new StringBuilder();
                // In the importadados branch, Localizacoes has an extra Identifica column. It is
                // declared without COLLATE NOCASE, so it compares case-sensitively, unlike Codigo
                // and Descricao. recolhadoccli_ins_0 builds a Localizacoes table without this
                // column.
                sqlCreate.Append("Create Table Localizacoes (");
                sqlCreate.Append("NumRegisto integer primary key autoincrement");
                sqlCreate.Append(", Identifica text null ");
                sqlCreate.Append(", Codigo text null COLLATE NOCASE");
                sqlCreate.Append(", Descricao text null COLLATE NOCASE");
                sqlCreate.Append(")");
                // Try Catch do Create Table...
                try
                {
                    comandoSQLite1.CommandText = sqlCreate.ToString();
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }
                // ************************
            }
            // ****************************************
            if (opcao.Equals("recolhadoccli_editar"))
            {
                // ************************
                StringBuilder sqlCreate = new StringBuilder();
                // Linhas is close to RegistoLancado, built for recolhadoccli_ins_1. It uses
                // IvaTabela and IvaTaxa where that table has IvaTabVenda and IvaTaxaVenda, and it
                // adds NumRegistoMP, Descricao and Quantidade.
                sqlCreate.Append("Create Table Linhas (");
                sqlCreate.Append("NumRegisto integer primary key autoincrement");
                sqlCreate.Append(", Identifica text null ");
                // NumRegistoMP is a plain integer with no foreign key, so nothing in the file
                // checks that it refers to an existing row.
                sqlCreate.Append(", NumRegistoMP integer null ");
                sqlCreate.Append(", Codigo text null COLLATE NOCASE");
                sqlCreate.Append(", Descricao text null COLLATE NOCASE");
                sqlCreate.Append(", IvaTabela text null COLLATE NOCASE");
                // IvaTaxa, Preco, Quantidade and the three discounts are real columns, which means
                // binary floating point in SQLite.
                sqlCreate.Append(", IvaTaxa real null ");
                sqlCreate.Append(", IvaIncluido integer null ");
                sqlCreate.Append(", Localizacao text null COLLATE NOCASE");
                sqlCreate.Append(", Ref0 text null COLLATE NOCASE");
                sqlCreate.Append(", Ref1 text null COLLATE NOCASE");
                sqlCreate.Append(", RefDtValidade text null COLLATE NOCASE");
                sqlCreate.Append(", Preco real null ");
                sqlCreate.Append(", Quantidade real null ");
                sqlCreate.Append(", PVPAplicado text null COLLATE NOCASE");
                sqlCreate.Append(", Desconto1 real null ");
                sqlCreate.Append(", Desconto2 real null ");
                sqlCreate.Append(", Desconto3 real null ");
                sqlCreate.Append(", UnidadeVenda text null COLLATE NOCASE");
                sqlCreate.Append(", Vendedor text null COLLATE NOCASE");
                sqlCreate.Append(", Observacoes text null COLLATE NOCASE");
                sqlCreate.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
                sqlCreate.Append(")");
                // Try Catch do Create Table...
                try
                {
                    comandoSQLite1.CommandText = sqlCreate.ToString();
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }
                // ************************
            }
            // ****************************************
            if (opcao.Equals("recolhadoccli_ins_0"))
            {
                // ************************
                StringBuilder sqlCreate = new StringBuilder();
                // recolhadoccli_ins_0 creates Localizacoes, ParamGeral and TabTipoMov in that
                // order. A failure in one leaves the later ones uncreated.
                sqlCreate.Append("Create Table Localizacoes (");
                sqlCreate.Append("NumRegisto integer primary key autoincrement");
                sqlCreate.Append(", Codigo text null COLLATE NOCASE");
                sqlCreate.Append(", Descricao text null COLLATE NOCASE");
                sqlCreate.Append(")");
                // Try Catch do Create Table...
                try
                {
                    comandoSQLite1.CommandText = sqlCreate.ToString();
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }
                // ************************

                // ***************************************************
                // ***************************************************
                // PARAMGERAL //
                sqlCreate = new StringBuilder();
                // Several ParamGeral columns are declared without "null", yet SQLite still accepts
                // NULL in them; only NOT NULL would refuse it. So every column of this table can
                // be NULL.
                sqlCreate.Append("Create Table ParamGeral (");
                sqlCreate.Append("NumRegisto integer primary key autoincrement");
                sqlCreate.Append(", ZerarProduto integer");
                sqlCreate.Append(", CasaDec integer");
                sqlCreate.Append(", CasaDecPreco integer");
                sqlCreate.Append(", CasaDecQuant integer");
                sqlCreate.Append(", NomeEmpresa text null COLLATE NOCASE");
                sqlCreate.Append(", ContribuinteEmpresa text null COLLATE NOCASE");
                sqlCreate.Append(", DescRef0 text null COLLATE NOCASE");
                sqlCreate.Append(", DescRef1 text null COLLATE NOCASE");
                // QuantDef is the only real column in ParamGeral. The other numeric settings are
                // integers.
                sqlCreate.Append(", QuantDef real null ");
                sqlCreate.Append(", ParaQuant integer");
                sqlCreate.Append(", ParaPreco integer");
                sqlCreate.Append(", ParaDesc1 integer");
                sqlCreate.Append(", ParaDesc2 integer");
                sqlCreate.Append(", ParaDesc3 integer");
                sqlCreate.Append(", ParaObsLin integer");
                sqlCreate.Append(", FC_FixaPrecoDescCli integer");
                sqlCreate.Append(")");
                // Try Catch do Create Table...
                try
                {
                    comandoSQLite1.CommandText = sqlCreate.ToString();
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }

                sqlCreate = new StringBuilder();
                // This TabTipoMov repeats the recolhadoccli layout plus IvaCaixa, inserted before
                // ControloHash.
                sqlCreate.Append("Create Table TabTipoMov (");
                sqlCreate.Append("NumRegisto integer primary key autoincrement");
                sqlCreate.Append(", Codigo text null COLLATE NOCASE");
                sqlCreate.Append(", Descricao text null COLLATE NOCASE");
                sqlCreate.Append(", Modulo text null COLLATE NOCASE");
                sqlCreate.Append(", AfectaCli text null COLLATE NOCASE");
                sqlCreate.Append(", AfectaFor text null COLLATE NOCASE");
                sqlCreate.Append(", AfectaStk text null COLLATE NOCASE");
                sqlCreate.Append(", GuiaTransp integer null ");
                sqlCreate.Append(", IvaCaixa integer null ");
                sqlCreate.Append(", ControloHash integer null ");
                sqlCreate.Append(")");
                // Try Catch do Create Table...
                try
                {
                    comandoSQLite1.CommandText = sqlCreate.ToString();
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }
                // ************************
            }
            // ****************************************
            if (opcao.Equals("recolhadoccli_ins_1"))
            {
                // ************************
                StringBuilder sqlCreate = new StringBuilder();
                // recolhadoccli_ins_1 creates these tables in this order: Produto, RegistoLancado
                // and OutUnidades; then TabDescProQuant and Clientes from SQL Server scripts; then
                // ClienteProdutoValores. Produto is the widest table in the file, and all of its
                // columns are nullable.
                sqlCreate.Append("Create Table Produto (");
                sqlCreate.Append("NumRegisto integer primary key autoincrement");
                sqlCreate.Append(", Codigo text null COLLATE NOCASE");
                sqlCreate.Append(", Descricao text null COLLATE NOCASE");
                sqlCreate.Append(", IvaTabVenda text null COLLATE NOCASE");
                sqlCreate.Append(", IvaTaxaVenda real null ");
                sqlCreate.Append(", IvaIncluido integer null ");
                sqlCreate.Append(", TipoProduto text null COLLATE NOCASE");
                sqlCreate.Append(", Localizacao text null COLLATE NOCASE");
                sqlCreate.Append(", Ref0 text null COLLATE NOCASE");
                sqlCreate.Append(", Ref1 text null COLLATE NOCASE");
                sqlCreate.Append(", RefDtValidade text null COLLATE NOCASE");
                sqlCreate.Append(", Existencia real null ");
                sqlCreate.Append(", PrecoVenda real null ");
                sqlCreate.Append(", PrecoVendaSemIva real null ");
                sqlCreate.Append(", PrecoVenda1 real null ");
                sqlCreate.Append(", PrecoVenda2 real null ");
                sqlCreate.Append(", PrecoVenda3 real null ");
                sqlCreate.Append(", PrecoVenda4 real null ");
                sqlCreate.Append(", PrecoEmPromocao text null COLLATE NOCASE");
                sqlCreate.Append(", Desconto1 real null ");
                sqlCreate.Append(", Desconto2 real null ");
                sqlCreate.Append(", Desconto3 real null ");
                sqlCreate.Append(", MaxDesconto1 real null ");
                sqlCreate.Append(", MaxDesconto2 real null ");
                sqlCreate.Append(", MaxDesconto3 real null ");
                sqlCreate.Append(", DescontoEmPromocao text null COLLATE NOCASE");
                sqlCreate.Append(", DescontoPromocaoValor real null ");
                sqlCreate.Append(", UnidadeVenda text null COLLATE NOCASE");
                sqlCreate.Append(", Vendedor text null COLLATE NOCASE");
                // The flag columns from CtrlExistencia onward are integer-affinity columns;
                // nothing here limits them to 0 or 1.
                sqlCreate.Append(", CtrlExistencia integer null ");
                sqlCreate.Append(", ProdutoDiversos integer null ");
                sqlCreate.Append(", ProdutoOutUni integer null ");
                sqlCreate.Append(", OutUniDefault text null COLLATE NOCASE");
                sqlCreate.Append(", ControloRef text null COLLATE NOCASE");
                sqlCreate.Append(", ControloRef_DtValidade text null COLLATE NOCASE");
                sqlCreate.Append(", ProdutoServicos integer null ");
                sqlCreate.Append(", ClienteIRS integer null ");
                sqlCreate.Append(", ClienteIRSTaxa real null ");
                sqlCreate.Append(", PrecoCompra real null ");
                sqlCreate.Append(", PrecoCusto real null ");
                sqlCreate.Append(", ProdutoComposicao integer null ");
                sqlCreate.Append(", ProdutoPreco integer null ");
                sqlCreate.Append(", InibirMensagemAviso integer null ");
                sqlCreate.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
                sqlCreate.Append(", SAFT_SerialNumberT text null COLLATE NOCASE");
                sqlCreate.Append(", Movimenta integer null ");
                sqlCreate.Append(", Movimenta_ClienteProdutos integer null ");
                sqlCreate.Append(", CodBarras_ActivaQuant integer null ");
                sqlCreate.Append(", CodBarras_Quant real null ");
                sqlCreate.Append(")");
                // Try Catch do Create Table...
                try
                {
                    comandoSQLite1.CommandText = sqlCreate.ToString();
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }
                // ************************

                // ************************
                sqlCreate = new StringBuilder();
                // Identifica uses the default binary collation, so case matters when it is
                // compared; the other text columns ignore case.
                sqlCreate.Append("Create Table RegistoLancado (");
                sqlCreate.Append("NumRegisto integer primary key autoincrement");
                sqlCreate.Append(", Identifica text null ");
                sqlCreate.Append(", Codigo text null COLLATE NOCASE");
                sqlCreate.Append(", IvaTabVenda text null COLLATE NOCASE");
                sqlCreate.Append(", IvaTaxaVenda real null ");
                sqlCreate.Append(", IvaIncluido integer null ");
                sqlCreate.Append(", Localizacao text null COLLATE NOCASE");
                sqlCreate.Append(", Ref0 text null COLLATE NOCASE");
                sqlCreate.Append(", Ref1 text null COLLATE NOCASE");
                sqlCreate.Append(", RefDtValidade text null COLLATE NOCASE");
                sqlCreate.Append(", Preco real null ");
                sqlCreate.Append(", PVPAplicado text null COLLATE NOCASE");
                sqlCreate.Append(", Desconto1 real null ");
                sqlCreate.Append(", Desconto2 real null ");
                sqlCreate.Append(", Desconto3 real null ");
                sqlCreate.Append(", UnidadeVenda text null COLLATE NOCASE");
                sqlCreate.Append(", Vendedor text null COLLATE NOCASE");
                sqlCreate.Append(", Observacoes text null COLLATE NOCASE");
                sqlCreate.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
                sqlCreate.Append(")");
                // Try Catch do Create Table...
                try
                {
                    comandoSQLite1.CommandText = sqlCreate.ToString();
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }

                sqlCreate = new StringBuilder();
                // OutUnidades has only the Codigo/Descricao pair, like the lookup tables of pesq1.
                sqlCreate.Append("Create Table OutUnidades (");
                sqlCreate.Append("NumRegisto integer primary key autoincrement");
                sqlCreate.Append(", Codigo text null COLLATE NOCASE");
                sqlCreate.Append(", Descricao text null COLLATE NOCASE");
                sqlCreate.Append(")");
                // Try Catch do Create Table...
                try
                {
                    comandoSQLite1.CommandText = sqlCreate.ToString();
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }

                // TabDescProQuant     ClienteProdutoValores       
                // TABERLA DE DESCONTROS ..
                string strSQLiteScript = "";
                // The next two tables take their layout from SQL Server through connSQL instead of
                // hand-written SQL. This catch takes any Exception, so failures while the script
                // is being built end in an "exp_" result too, not only SQLite errors.
                try
                {
                    string sqlwhere = "";
                    // The text returned for TabDescProQuant is run as one command on the SQLite
                    // file, exactly as it comes back.
                    strSQLiteScript = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "TabDescProQuant", "", sqlwhere);
                    comandoSQLite1.CommandText = strSQLiteScript;
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }

                try
                {
                    string sqlwhere = "";
                    // Clientes is scripted the same way, after TabDescProQuant. If either step
                    // fails, the method returns before ClienteProdutoValores is created.
                    strSQLiteScript = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "Clientes", "", sqlwhere);
                    comandoSQLite1.CommandText = strSQLiteScript;
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }

                sqlCreate = new StringBuilder();
                // ClienteProdutoValores has no unique constraint, so the same Cliente/Produto pair
                // can appear in more than one row.
                sqlCreate.Append("Create Table ClienteProdutoValores (");
                sqlCreate.Append("NumRegisto integer primary key autoincrement");
                sqlCreate.Append(", Cliente text null COLLATE NOCASE");
                sqlCreate.Append(", Produto text null COLLATE NOCASE");
                sqlCreate.Append(", Condicao text null COLLATE NOCASE");
                // Preco and Desc1 to Desc3 are real, so they have the same floating-point storage
                // as the prices in Produto.
                sqlCreate.Append(", Preco real null");
                sqlCreate.Append(", Desc1 real null");
                sqlCreate.Append(", Desc2 real null");
                sqlCreate.Append(", Desc3 real null");
                sqlCreate.Append(")");
                // Try Catch do Create Table...
                try
                {
                    comandoSQLite1.CommandText = sqlCreate.ToString();
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }
            }
            // ****************************************
            if (opcao.Equals("recolhadoccli_ins_1_composicao"))
            {
                // ************************
                StringBuilder sqlCreate = new StringBuilder();
                // The composition branch makes one table. NumRegistoMP has no foreign key, so
                // nothing in the file enforces a link between a component row and the item it
                // belongs to.
                sqlCreate.Append("Create Table Composicao (");
                sqlCreate.Append("  NumRegisto integer primary key autoincrement");
                sqlCreate.Append(", NumRegistoMP integer null ");
                sqlCreate.Append(", Codigo text null COLLATE NOCASE");
                sqlCreate.Append(", Descricao text null COLLATE NOCASE");
                sqlCreate.Append(", Quantidade real null ");
                sqlCreate.Append(", Preco real null ");
                sqlCreate.Append(", Localizacao text null COLLATE NOCASE");
                sqlCreate.Append(", Existencia real null ");
                sqlCreate.Append(")");
                // Try Catch do Create Table...
                try
                {
                    comandoSQLite1.CommandText = sqlCreate.ToString();
                    comandoSQLite1.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    comandoSQLite1.Dispose();
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                    return String.Format("exp_{0}", ex.Message);
                }
                // ************************
            }

            // This point is reached only when every statement of the chosen branch succeeded, or
            // when no branch matched. Closing here releases the file before its path is handed
            // back.
            comandoSQLite1.Dispose();
            m_dbConnection.Close();
            m_dbConnection.Dispose();

            // The success result is "Data Source=path;", where path is the value left in
            // filecreated; it never starts with "exp_".
            return strConnectionString;
        }

        /// <summary>
        /// Looks up one client by code and returns TabSituacao.Movimenta for that client's Situacao
        /// as text. The result is "0" when no client matches and "exp_" plus a message when the
        /// connection cannot open.
        /// </summary>
        public string VAUTIL_CheckCliente(string s, string db, string u, string p, string sl, string ul, string pl, string cliente)
        {
            // This default stays when no client row matches, so a missing client and a Movimenta
            // whose text is "0" give the same answer.
            string result = "0";

            // The connection string is built from s, db, u and p for every call, so each call
            // opens and closes its own connection instead of sharing one.
            SqlConnection ConnSql = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            // A failed Open follows the same "exp_" error convention as the SQLite builders.
            try { ConnSql.Open(); } catch (Exception ex) { return String.Format("exp_{0}", ex.Message); }

            SqlCommand cmdS = new SqlCommand();
            cmdS.Connection = ConnSql;

            // The LEFT OUTER JOIN keeps the client row even when its Situacao has no TabSituacao
            // entry. Movimenta is then DBNull, whose ToString is an empty string, so the method
            // returns "" rather than "0".
            cmdS.CommandText = "Select TabSituacao.Movimenta from Clientes " +
                               "Left Outer Join TabSituacao on TabSituacao.Codigo=Clientes.Situacao " +
                               "Where Clientes.Codigo=@cliente";
            // The client code is sent as a parameter declared VarChar with size 10, not spliced
            // into the SQL text.
            cmdS.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = cliente;
            SqlDataReader drR = cmdS.ExecuteReader();
            // Only the first row is read. If the query returned more than one row, the others are
            // ignored.
            if (drR.Read() == true)
            {
                result = drR["Movimenta"].ToString();
            }
            drR.Close();
            // The reader is closed first, then the command and connection are released on the
            // success path.
            cmdS.Dispose();
            ConnSql.Close();
            ConnSql.Dispose();
            return result;
        }

        /// <summary>
        /// Builds a counting file with one table, ProdutosRecolhaCF, plus an index on Codigo. db
        /// and uid choose the file name; there is no opcao, so the layout is always the same.
        /// </summary>
        private string CriaDBVAUTILContagemExist(string db, string uid, ref string filecreated, string sqlserver, string sqldb, string sqluid, string sqlpwd)
        {
            string folderSQLiteDBs = MainMod.GetServerBasePath();
            // Unlike the other builder, the timestamp includes milliseconds (fff), so a path
            // collision needs two calls within the same millisecond. The file also ends in
            // ".db3___" rather than ".db3", and filecreated reports that exact name.
            string dbFile = String.Format("{0}\\{1}_{2}_{3}.db3___", folderSQLiteDBs, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff"));
            if (File.Exists(dbFile) == true)
            {
                MainMod.Espera(1000);
                return "exp_exists";
            }
            // As in the other builder, filecreated is set before the file exists, so an "exp_"
            // return still tells the caller which file was left on disk.
            filecreated = dbFile;
            String strConnectionString = String.Format("Data Source={0};", dbFile);
            SQLiteConnection.CreateFile(dbFile);
            SQLiteConnection m_dbConnection = new SQLiteConnection(strConnectionString);
            m_dbConnection.Open();
            SQLiteCommand comandoSQLite1 = new SQLiteCommand(m_dbConnection);
            comandoSQLite1.CommandText = "PRAGMA journal_mode = OFF";
            comandoSQLite1.ExecuteNonQuery();
            comandoSQLite1.CommandText = "PRAGMA synchronous = 0";
            comandoSQLite1.ExecuteNonQuery();

            SqlConnection ConnSql = new SqlConnection();
            ConnSql.ConnectionString = MainMod.ConnStrManual(sqlserver, sqldb, sqluid, sqlpwd);

            // ************************
            StringBuilder sqlCreate = new StringBuilder();
            // Existencia and Contagem are real columns, so quantities are stored as floating
            // point. Codigo, Armazem, Localizacao and Lote are separate text columns that each
            // ignore ASCII case.
            sqlCreate.Append("Create Table ProdutosRecolhaCF (");
            sqlCreate.Append("NumRegisto integer primary key autoincrement");
            sqlCreate.Append(",Codigo text null COLLATE NOCASE ");
            sqlCreate.Append(",Descricao text null COLLATE NOCASE ");
            sqlCreate.Append(",Armazem text null COLLATE NOCASE ");
            sqlCreate.Append(",Localizacao text null COLLATE NOCASE ");
            sqlCreate.Append(",Lote text null COLLATE NOCASE ");
            sqlCreate.Append(",Existencia real null");
            sqlCreate.Append(",Contagem real null");
            sqlCreate.Append(")");

            // Try Catch do Create Table...
            try
            {
                // Table and index creation share one outer try. A failed CREATE TABLE releases
                // everything and returns "exp_" plus the message.
                comandoSQLite1.CommandText = sqlCreate.ToString();
                comandoSQLite1.ExecuteNonQuery();


                sqlCreate = new StringBuilder();
                // The index name ProdutosRecolhaCF0 must not clash with another object in the
                // file; here it is the only one.
                sqlCreate.Append("CREATE INDEX ProdutosRecolhaCF0 ON ProdutosRecolhaCF (Codigo)");
                comandoSQLite1.CommandText = sqlCreate.ToString();
                // A failed CREATE INDEX is swallowed, so the method still succeeds, but the table
                // has no index and lookups by Codigo scan every row.
                try { comandoSQLite1.ExecuteNonQuery(); } catch (SQLiteException) { }
            }
            catch (SQLiteException ex) { comandoSQLite1.Dispose(); m_dbConnection.Close(); m_dbConnection.Dispose(); return String.Format("exp_{0}", ex.Message); }
            // ************************

            comandoSQLite1.Dispose();
            m_dbConnection.Close();
            m_dbConnection.Dispose();
            // The success result matches the other builder: "Data Source=path;" for the same path
            // stored in filecreated.
            return strConnectionString;
        }
    }
}
