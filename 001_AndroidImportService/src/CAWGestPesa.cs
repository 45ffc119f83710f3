/*
 * Builds SQLite files under the server base path from a SQL Server database for a mobile client.
 * The caller gets back either a file name to fetch later or the whole file as Base64. Each Cria...
 * method creates one timestamped file with a fixed schema and returns its connection string or an
 * "exp_" error. The public methods repeat that call while it answers "exp_exists", then copy rows
 * using a SQL reader and a parameterised SQLite insert. The full export runs on a BackgroundWorker
 * under a ".db3___" name, is renamed to ".db3" when complete, and stores failures in
 * MainMod.preparedb_erros under that final name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Data.SQLite;
using System.Threading;
using AndroidImportService;
using System.Timers;
using System.ComponentModel;
using System.Data.Common;

namespace AndroidImportService
{
    /// <summary>
    /// Every public method opens its own SQL Server and SQLite connections from the server,
    /// database, login and password it receives, so separate calls share no connection objects; the
    /// only per-instance state they touch is the worker field below.
    /// </summary>
    public class CAWGestPesa
    {
        /// <summary>
        /// Reassigned by each SQLToSQLite_AWGestPesa call, so it refers only to the latest export's
        /// worker; earlier workers keep running because their DoWork handler was attached before
        /// RunWorkerAsync.
        /// </summary>
        private BackgroundWorker bgwLoadDB;
        private System.Timers.Timer tmrCheck_AWGestPesa_LockUser;
        /// <summary>
        /// Carries one export request onto the worker thread, since DoWork receives a single object
        /// argument. connstrLite points at the SQLite file already created on the calling thread.
        /// db_filename is its ".db3___" working name; dropping the last three characters gives both
        /// the published file name and the key for errors in MainMod.preparedb_erros.
        /// </summary>
        private class bgwArgs_AWGestPesa_CriaDB
        {
            public string db_filename;
            public string i_pp = "";
            public string i_ser = "";
            public string i_db = "";
            public string i_l = "";
            public string i_p = "";
            public string connstrLite = "";
        }
        // cria Base Dados
        private string CriaDBAWGestPesa(SqlConnection connSQL, string db, string uid, ref string filecreated)
        {
            string st = MainMod.GetServerBasePath();
            // The name joins base path, database name, user and a timestamp to the second, plus a
            // "___" suffix after ".db3" that marks an unfinished export; database "DB" and user
            // "u" give "<base>\DB_u_<yyyy_MM_dd_HH_mm_ss>.db3___". Two requests for the same
            // database and user within one second produce the same name.
            string db_filename = String.Format("{0}\\{1}_{2}_{3}.db3___", st, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
            // A taken name means another file was created in the same second; "exp_exists" is
            // returned after MainMod.Espera(1000), and the caller's loop then asks again with a
            // freshly built timestamp.
            if (File.Exists(db_filename))
            {
                MainMod.Espera(1000);
                return "exp_exists";
            }
            // filecreated is set before the file exists, so the caller knows the name even when a
            // later CREATE TABLE fails and the partly built file stays on disk.
            filecreated = db_filename;
           
            string connstrLite = String.Format("Data Source={0};", db_filename);
            // CreateFile makes an empty database file at that path, which the connection below
            // then opens.
            SQLiteConnection.CreateFile(db_filename);
            SQLiteConnection connLite = new SQLiteConnection(connstrLite);
            connLite.Open();
            SQLiteCommand cmd = new SQLiteCommand(connLite);
            // With the rollback journal off and synchronous at 0, SQLite keeps no undo data and
            // does not wait for writes to reach the disk, which speeds up table creation and bulk
            // inserts; a crash mid-write can leave the file unusable, and each request builds a
            // new file anyway.
            cmd.CommandText = "PRAGMA journal_mode = OFF";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "PRAGMA synchronous = 0";
            cmd.ExecuteNonQuery();

            StringBuilder sb = new StringBuilder();

            // ParamGeral gets the SQL Server ParamGeral fields plus values from elsewhere:
            // MaquinaObrigatorio, SeccaoObrigatorio, ControlaDevol, ObrasVerObservaCliente and
            // ProdutoRequisitado1/2 come from ConfigObras, and Comando from PDA_Servico. COLLATE
            // NOCASE makes text comparisons on these columns ignore ASCII letter case.
            sb.Append("Create Table ParamGeral (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", ZerarProduto integer");
            sb.Append(", CasaDec integer");
            sb.Append(", CasaDecPreco integer");
            sb.Append(", CasaDecQuant integer");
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

            // These cut, prefix and divisor settings are copied one-to-one from SQL Server;
            // integers go into Integer columns and the three divisors into real columns.
            sb.Append(", ControlEspecifico Integer Null");
            sb.Append(", ControlOficial Integer Null");
            sb.Append(", Corte1 Integer Null");
            sb.Append(", Corte2 Integer Null");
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

            sb.Append(")");

            try
            {
                // Table and index run in one try so that either failure takes the same cleanup
                // path and error form.
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE UNIQUE INDEX ParamGeral0 ON ParamGeral (NumRegisto)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex0)
            {
                // Each failure path disposes the command and closes the connection before
                // returning, so the file handle is released even though the partial file remains.
                cmd.Dispose();
                connLite.Close();
                connLite.Dispose();
                return String.Format("exp_{0}", ex0.Message);
            }


            sb = new StringBuilder();

            // One row per user. Login and Password are copied as read from SQL Server.
            // LastArmazemOrigem and LastArmazemDestino are not in the export's insert, so they
            // start NULL.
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


            sb.Append(")");

            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();

                // The index is unique on Utilizador and uses the column's NOCASE collation, so
                // "ana" and "ANA" count as the same user. A duplicate during the export makes the
                // insert throw, and the whole export ends with an "exp_UtilConfGeral" error.
                cmd.CommandText = "CREATE UNIQUE INDEX UtilConfGeral0 ON UtilConfGeral (Utilizador)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                cmd.Dispose();
                connLite.Close();
                connLite.Dispose();
                return String.Format("exp_{0}", ex1.Message);
            }


            sb = new StringBuilder();
            // Holds user and situation pairs; the index on Utilizador is not unique because one
            // user can have several situation rows.
            sb.Append("Create Table UtilConfig_Div (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Utilizador text null COLLATE NOCASE");
            sb.Append(", Situacao text null COLLATE NOCASE");
            sb.Append(")");

            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();

                cmd.CommandText = "CREATE INDEX UtilConfig_Div0 ON UtilConfig_Div (Utilizador)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex2)
            {
                cmd.Dispose();
                connLite.Close();
                connLite.Dispose();
                return String.Format("exp_{0}", ex2.Message);
            }

            // Released before returning so that SQLToSQLite_AWGestPesa0 can reopen the same file
            // on the worker thread and later rename it.
            cmd.Dispose();
            connLite.Close();
            connLite.Dispose();

            // The connection string is the success value; the file name reaches the caller only
            // through filecreated.
            return connstrLite;
        }

        // cria Base Dados
        private string CriaDBAWGestPesaTempTransf(string db, string uid, ref string filecreated)
        {
            // Creates a file holding tables Configura, TransferenciasArmazens, DocFor, DocCli and
            // ProdutosInventario, with no indexes beyond the autoincrement keys.
            // SQLToSQLite_AWGestPesaTempTransf puts no rows into it and returns its name and size.
            // Error handling and the return value follow CriaDBAWGestPesa.
            string st = MainMod.GetServerBasePath();
            // No "___" suffix here: the file is complete once its tables exist, so the name needs
            // no later rename.
            string db_filename = String.Format("{0}\\{1}_{2}_{3}.db3", st, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
            if (File.Exists(db_filename))
            {
                MainMod.Espera(1000);
                return "exp_exists";
            }
            filecreated = db_filename;

            string connstrLite = String.Format("Data Source={0};", db_filename);
            SQLiteConnection.CreateFile(db_filename);
            SQLiteConnection connLite = new SQLiteConnection(connstrLite);
            connLite.Open();
            SQLiteCommand cmd = new SQLiteCommand(connLite);
            // Same per-connection speed settings as the other creation methods; they last only
            // while this connection is open.
            cmd.CommandText = "PRAGMA journal_mode = OFF";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "PRAGMA synchronous = 0";
            cmd.ExecuteNonQuery();

            StringBuilder sb = new StringBuilder();

            //#####################################
            sb = new StringBuilder();

            // Configura has just the key and a Comando text column.
            sb.Append("create table Configura (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(",Comando text null COLLATE NOCASE");
            sb.Append(")");

            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                cmd.Dispose();
                connLite.Close();
                connLite.Dispose();
                return String.Format("exp_{0}", ex1.Message);
            }

            //#####################################

            sb = new StringBuilder();

            // One row per stock movement between warehouses: origin and destination warehouse and
            // location, lot, the attribute columns (estação, sexo, referência, modelo, cor,
            // tamanho, comprimento), quantity, user and timestamp text.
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

            // Quantidade is real, so fractional quantities are kept; DataSys is stored as text.
            sb.Append(",Quantidade real null ");
            sb.Append(",DataSys text null COLLATE NOCASE");

            sb.Append(",Utilizador text null COLLATE NOCASE");
            sb.Append(",Identifica text null COLLATE NOCASE");

            // NumRegistoPI is a plain integer column with no foreign key, so SQLite does not check
            // it against any other table.
            sb.Append(",NumRegistoPI integer null ");

            sb.Append(")");

            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                cmd.Dispose();
                connLite.Close();
                connLite.Dispose();
                return String.Format("exp_{0}", ex1.Message);
            }

            //#########################
            sb = new StringBuilder();

            // DocFor and DocCli share the same layout, with paired C and D columns for lot and
            // each attribute. DocCli has a Cliente column; DocFor instead has Fornece, Preco and
            // PrecoAlterado. Both also have a Fornecedor column.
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
            // Enviado is an integer flag column with no default, so new rows start NULL unless the
            // insert sets it.
            sb.Append(", Enviado integer null");
            sb.Append(", Preco real null");
            sb.Append(", PrecoAlterado integer null");
            sb.Append(")");
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                cmd.Dispose();
                connLite.Close();
                connLite.Dispose();
                return String.Format("exp_{0}", ex1.Message);
            }

            //#########################
            sb = new StringBuilder();

            // DocCli mirrors DocFor for client documents, with Cliente in place of DocFor's
            // supplier-only columns.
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
            sb.Append(")");
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                cmd.Dispose();
                connLite.Close();
                connLite.Dispose();
                return String.Format("exp_{0}", ex1.Message);
            }

            //#########################

            sb = new StringBuilder();

            // ProdutosInventario keeps a product line per warehouse, location, lot and attribute
            // set. It stores both Quantidade and Existencia as reals, with Inventariado as an
            // integer flag.
            sb.Append("Create Table ProdutosInventario (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", CodigoBarras text null COLLATE NOCASE");
            sb.Append(", IvaTabVenda text null COLLATE NOCASE");
            sb.Append(", IvaTabCompra text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", TipoProduto text null COLLATE NOCASE");
            sb.Append(", Grupo text null COLLATE NOCASE");
            sb.Append(", Familia text null COLLATE NOCASE");
            sb.Append(", Subfamilia text null COLLATE NOCASE");
            sb.Append(", Armazem text null COLLATE NOCASE");
            sb.Append(", Localizacao text null COLLATE NOCASE");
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
            sb.Append(", Existencia real null ");
            sb.Append(", Inventariado integer null ");

            sb.Append(", Identifica text null COLLATE NOCASE");
            sb.Append(", DataSys text null COLLATE NOCASE");

            sb.Append(")");
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                cmd.Dispose();
                connLite.Close();
                connLite.Dispose();
                return String.Format("exp_{0}", ex1.Message);
            }
            // Success path: release the handles and return the connection string.
            cmd.Dispose();
            connLite.Close();
            connLite.Dispose();

            return connstrLite;
        }

        // cria Base Dados
        private string CriaDBAWGestPesaTransf(string db, string uid, ref string filecreated)
        {
            // Builds product and stock tables in a fresh file: Produtos, Produto, Armazens, Lotes,
            // Referencias and ProdutosImpostos. It returns the connection string, or the first
            // "exp_" error after closing the connection.
            string st = MainMod.GetServerBasePath();
            string db_filename = String.Format("{0}\\{1}_{2}_{3}.db3", st, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
            if (File.Exists(db_filename))
            {
                MainMod.Espera(1000);
                return "exp_exists";
            }
            filecreated = db_filename;

            string connstrLite = String.Format("Data Source={0};", db_filename);
            SQLiteConnection.CreateFile(db_filename);
            SQLiteConnection connLite = new SQLiteConnection(connstrLite);
            connLite.Open();
            SQLiteCommand cmd = new SQLiteCommand(connLite);
            cmd.CommandText = "PRAGMA journal_mode = OFF";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "PRAGMA synchronous = 0";
            cmd.ExecuteNonQuery();


            StringBuilder sb = new StringBuilder();

            // Produtos stores the catalogue line for each product: group, family, units, seven
            // sale prices, VAT rates and the Lote, Referencia and Medic integer columns.
            sb.Append("Create Table Produtos (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", Situacao text null COLLATE NOCASE");

            sb.Append(", Grupo text null COLLATE NOCASE");
            sb.Append(", Familia text null COLLATE NOCASE");
            sb.Append(", SubFamilia text null COLLATE NOCASE");

            sb.Append(", UnidadeCompra text null COLLATE NOCASE");
            sb.Append(", UnidadeVenda text null COLLATE NOCASE");


            // Seven separate price columns, PrecoVenda1 to PrecoVenda7, all real and nullable.
            sb.Append(", PrecoVenda1 real NULL");
            sb.Append(", PrecoVenda2 real NULL");
            sb.Append(", PrecoVenda3 real NULL");
            sb.Append(", PrecoVenda4 real NULL");
            sb.Append(", PrecoVenda5 real NULL");
            sb.Append(", PrecoVenda6 real NULL");
            sb.Append(", PrecoVenda7 real NULL");
            sb.Append(", IvaTaxaVenda real NULL");
            sb.Append(", IvaTaxaCompra real NULL");


            sb.Append(", Lote integer NULL");
            sb.Append(", Referencia integer NULL");
            sb.Append(", Medic integer NULL");

            sb.Append(", CodigoProForneceExterno text null COLLATE NOCASE");
            sb.Append(", CodigoProForneceLocal text null COLLATE NOCASE");

            sb.Append(")");
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
                // Unique on Codigo under the NOCASE collation, so codes differing only in ASCII
                // letter case cannot both be inserted. Descricao gets a plain, non-unique index.
                cmd.CommandText = "CREATE UNIQUE INDEX Produtos0 ON Produtos (Codigo)";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "CREATE INDEX Produtos1 ON Produtos (Descricao)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                cmd.Dispose();
                connLite.Close();
                connLite.Dispose();
                return String.Format("exp_{0}", ex1.Message);
            }
            //#####################
            sb = new StringBuilder();

            // Produto holds a single product's detail, including Foto as a BLOB (raw bytes rather
            // than text) and Observa as free text.
            sb.Append("Create Table Produto (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", PrecoVenda1 real null");
            sb.Append(", PrecoVenda2 real null");
            sb.Append(", PrecoVenda3 real null");
            sb.Append(", PrecoVenda4 real null");
            sb.Append(", PrecoVenda5 real null");
            sb.Append(", PrecoVenda6 real null");
            sb.Append(", PrecoVenda7 real null");
            sb.Append(", UnidadeVenda text null COLLATE NOCASE");

            sb.Append(", Lote integer null");
            sb.Append(", FormulaLote integer null");
            sb.Append(", ControlaDataValidade_Fabrico integer null");
            sb.Append(", IvaIncluido integer null");
            sb.Append(", TaxaIva real null");
            sb.Append(", Referencia text null COLLATE NOCASE");
            sb.Append(", Foto BLOB null  ");
            sb.Append(", Observa text null COLLATE NOCASE");
            sb.Append(")");
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
                cmd.CommandText = "CREATE UNIQUE INDEX Produto0 ON Produto (NumRegisto)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                cmd.Dispose();
                connLite.Close();
                connLite.Dispose();
                return String.Format("exp_{0}", ex1.Message);
            }
            //#####################
            sb = new StringBuilder();
            sb.Append("Create Table Armazens (");
            // Armazens has no autoincrement key: NumRegisto is a plain nullable integer. The
            // unique index below keeps non-NULL values distinct but still allows several NULL
            // rows, because SQLite treats NULLs as distinct in unique indexes.
            sb.Append("NumRegisto integer null");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", Existencia real null");
            sb.Append(")");
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
                cmd.CommandText = "CREATE UNIQUE INDEX Armazens0 ON Armazens (NumRegisto)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                cmd.Dispose();
                connLite.Close();
                connLite.Dispose();
                return String.Format("exp_{0}", ex1.Message);
            }
            //#####################

            sb = new StringBuilder();
            // Lotes records stock per warehouse, lot and location, with manufacture and expiry
            // dates kept as text.
            sb.Append("Create Table Lotes (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Armazem text null COLLATE NOCASE");
            sb.Append(", Lote text null COLLATE NOCASE");
            sb.Append(", DataFabrico text null COLLATE NOCASE");
            sb.Append(", DataValidade text null COLLATE NOCASE");
            sb.Append(", Localizacao text null COLLATE NOCASE");
            sb.Append(", Existencia real null");
            sb.Append(")");
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
                cmd.CommandText = "CREATE UNIQUE INDEX Lotes1 ON Lotes (NumRegisto)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                cmd.Dispose();
                connLite.Close();
                connLite.Dispose();
                return String.Format("exp_{0}", ex1.Message);
            }
            //#####################
            sb = new StringBuilder();

            // Referencias records stock per warehouse and location for each combination of
            // attribute columns and supplier.
            sb.Append("Create Table Referencias (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Localizacao text null COLLATE NOCASE");
            sb.Append(", Armazem text null COLLATE NOCASE");
            sb.Append(", Estacao text null COLLATE NOCASE");
            sb.Append(", Sexo text null COLLATE NOCASE");
            sb.Append(", Referencia text null COLLATE NOCASE");
            sb.Append(", Modelo text null COLLATE NOCASE");
            sb.Append(", Cor text null COLLATE NOCASE");
            sb.Append(", Tamanho text null COLLATE NOCASE");
            sb.Append(", Comprimento text null COLLATE NOCASE");
            sb.Append(", Fornece text null COLLATE NOCASE");
            sb.Append(", Existencia real null");

            sb.Append(")");
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
                cmd.CommandText = "CREATE UNIQUE INDEX Referencias1 ON Referencias (NumRegisto)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                cmd.Dispose();
                connLite.Close();
                connLite.Dispose();
                return String.Format("exp_{0}", ex1.Message);
            }

            sb = new StringBuilder();
            // ProdutosImpostos can hold several tax rows per product, so its index on Produto is
            // not unique.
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

            // ConvertePV1 to ConvertePV7 give one conversion value for each of the seven
            // PrecoVenda columns in Produtos.
            sb.Append(",ConvertePV1 real null ");
            sb.Append(",ConvertePV2 real null ");
            sb.Append(",ConvertePV3 real null ");
            sb.Append(",ConvertePV4 real null ");
            sb.Append(",ConvertePV5 real null ");
            sb.Append(",ConvertePV6 real null ");
            sb.Append(",ConvertePV7 real null ");

            sb.Append(",MotivoIseIva text null COLLATE NOCASE ");

            sb.Append(")");
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
                cmd.CommandText = "CREATE INDEX ProdutosImpostos1 ON ProdutosImpostos (Produto)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                cmd.Dispose();
                connLite.Close();
                connLite.Dispose();
                return String.Format("exp_{0}", ex1.Message);
            }

            cmd.Dispose();
            connLite.Close();
            connLite.Dispose();



        #region Após o Return nada mais é feito

            // The connection string is the success value, as in the other creation methods.
            return connstrLite;
        #endregion
        }

        // cria Base Dados
        private string CriaDBAWGestPesa_DadosEmbalagens_Tables(string db, string uid, ref string filecreated)
        {
            // Creates a single-table file for one package's details. DadosEmbalagens_AWGestPesa
            // fills one row and returns the file as Base64.
            string st = MainMod.GetServerBasePath();
            string db_filename = String.Format("{0}\\{1}_{2}_{3}.db3", st, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
            if (File.Exists(db_filename))
            {
                MainMod.Espera(1000);
                return "exp_exists";
            }
            filecreated = db_filename;

            string connstrLite = String.Format("Data Source={0};", db_filename);
            SQLiteConnection.CreateFile(db_filename);
            SQLiteConnection connLite = new SQLiteConnection(connstrLite);
            connLite.Open();
            SQLiteCommand cmd = new SQLiteCommand(connLite);
            cmd.CommandText = "PRAGMA journal_mode = OFF";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "PRAGMA synchronous = 0";
            cmd.ExecuteNonQuery();

            StringBuilder sb = new StringBuilder();

            sb = new StringBuilder();
            // CasaDecQuant is stored in the row itself, read from ParamGeral on the SQL side,
            // since this file has no ParamGeral table.
            sb.Append("Create Table DadosEmbalagens (");
            sb.Append("  NumRegisto integer primary key autoincrement");
            sb.Append(", NumEmbalagem text null COLLATE NOCASE");
            sb.Append(", Palete text null COLLATE NOCASE");
            sb.Append(", PaleteDescricao text null COLLATE NOCASE");
            sb.Append(", TipoEmbalagem text null COLLATE NOCASE");
            sb.Append(", TipoEmbalagemDescricao text null COLLATE NOCASE");
            sb.Append(", Produto text null COLLATE NOCASE");
            sb.Append(", ProdutoDescricao text null COLLATE NOCASE");
            sb.Append(", Variedade text null COLLATE NOCASE");
            sb.Append(", Calibre text null COLLATE NOCASE");
            sb.Append(", Categoria text null COLLATE NOCASE");
            sb.Append(", Lote text null COLLATE NOCASE");
            sb.Append(", LoteDescricao text null COLLATE NOCASE");
            sb.Append(", LoteDataFabrico text null COLLATE NOCASE");
            // PesoBruto, PesoLiquido, Tara and OutraUnidadeQuant are real columns, filled from SQL
            // decimal values through Decimal parameters.
            sb.Append(", PesoBruto real null ");
            sb.Append(", PesoLiquido real null ");
            sb.Append(", Tara real null ");
            sb.Append(", OutraUnidadeQuant real null ");
            sb.Append(", OutraUnidadeCod text null COLLATE NOCASE");
            sb.Append(", OutraUnidadeDescricao text null COLLATE NOCASE");
            sb.Append(", Observacoes text null COLLATE NOCASE");
            sb.Append(", CasaDecQuant integer null");
            sb.Append(")");
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                cmd.Dispose();
                connLite.Close();
                connLite.Dispose();
                return String.Format("exp_{0}", ex1.Message);
            }

            cmd.Dispose();
            connLite.Close();
            connLite.Dispose();

            return connstrLite;
        }

        // cria Base Dados
        private string CriaDBAWGestPesa_MontaPaletes_Tables_Init(string db, string uid, ref string filecreated)
        {
            // Creates the file listing pending pallets; PaletesDisponiveis_AWGestPesa fills one
            // row per pallet with the client's description.
            string st = MainMod.GetServerBasePath();
            string db_filename = String.Format("{0}\\{1}_{2}_{3}.db3", st, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
            if (File.Exists(db_filename))
            {
                MainMod.Espera(1000);
                return "exp_exists";
            }
            filecreated = db_filename;

            string connstrLite = String.Format("Data Source={0};", db_filename);
            SQLiteConnection.CreateFile(db_filename);
            SQLiteConnection connLite = new SQLiteConnection(connstrLite);
            connLite.Open();
            SQLiteCommand cmd = new SQLiteCommand(connLite);
            cmd.CommandText = "PRAGMA journal_mode = OFF";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "PRAGMA synchronous = 0";
            cmd.ExecuteNonQuery();

            StringBuilder sb = new StringBuilder();


            sb = new StringBuilder();
            sb.Append("Create Table PaletesDisponiveis (");
            sb.Append("  NumRegisto integer primary key autoincrement");
            sb.Append(", NumPalete text null COLLATE NOCASE");
            sb.Append(", ClienteDescricao text null COLLATE NOCASE");
            sb.Append(")");
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                cmd.Dispose();
                connLite.Close();
                connLite.Dispose();
                return String.Format("exp_{0}", ex1.Message);
            }

            cmd.Dispose();
            connLite.Close();
            connLite.Dispose();

            return connstrLite;
        }

        // cria Base Dados
        private string CriaDBAWGestPesa_MontaPaletes_Tables_Upd(string db, string uid, ref string filecreated)
        {
            // Creates the file for pallet totals, used by both MontaPalete_AWGestPesa and
            // QuantidadesPalete_AWGestPesa; each call inserts exactly one ContagensPalete row.
            string st = MainMod.GetServerBasePath();
            string db_filename = String.Format("{0}\\{1}_{2}_{3}.db3", st, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
            if (File.Exists(db_filename))
            {
                MainMod.Espera(1000);
                return "exp_exists";
            }
            filecreated = db_filename;

            string connstrLite = String.Format("Data Source={0};", db_filename);
            SQLiteConnection.CreateFile(db_filename);
            SQLiteConnection connLite = new SQLiteConnection(connstrLite);
            connLite.Open();
            SQLiteCommand cmd = new SQLiteCommand(connLite);
            cmd.CommandText = "PRAGMA journal_mode = OFF";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "PRAGMA synchronous = 0";
            cmd.ExecuteNonQuery();

            StringBuilder sb = new StringBuilder();

            sb = new StringBuilder();
            sb.Append("Create Table ContagensPalete (");
            sb.Append("  NumRegisto integer primary key autoincrement");
            // NumEmbalagens and CasaDecQuant are declared real even though their source values are
            // a row count and a decimal-places setting; both are inserted through Decimal
            // parameters.
            sb.Append(", NumEmbalagens real null ");
            sb.Append(", PesoBruto real null ");
            sb.Append(", PesoLiquido real null ");
            sb.Append(", Tara real null ");
            sb.Append(", OutUniQuant real null ");
            sb.Append(", CasaDecQuant real null ");
            sb.Append(")");
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex1)
            {
                cmd.Dispose();
                connLite.Close();
                connLite.Dispose();
                return String.Format("exp_{0}", ex1.Message);
            }

            cmd.Dispose();
            connLite.Close();
            connLite.Dispose();

            return connstrLite;
        }


        /// <summary>
        /// Starts the full export and returns at once. It creates the ".db3___" file on this
        /// thread, hands the copying to a BackgroundWorker, and returns the final ".db3" path that
        /// the file will have once the copy succeeds. A mismatching i_pp returns "exp_invalid"
        /// before any connection is made.
        /// </summary>
        public string SQLToSQLite_AWGestPesa(string i_pp, string i_ser, string i_db, string i_l, string i_p)
        {
            // String inequality here is ordinal and case-sensitive.
            if (i_pp != "PASSCODE_PLACEHOLDER")
                return "exp_invalid";

            DateTime dt1 = DateTime.Now;
            //Conexão Sql Server
            SqlConnection connSQL = new SqlConnection();
            // MainMod.ConnStrManual builds the connection string from server, database, login and
            // password. Open is outside any try, so a connection failure throws out of this method
            // rather than returning an "exp_" string.
            connSQL.ConnectionString = MainMod.ConnStrManual(i_ser, i_db, i_l, i_p);
            connSQL.Open();
            string db_filename;
            string connstrLite;
            // Repeats only while the name is taken ("exp_exists"); success and any other error
            // both leave the loop.
            while (true)
            {
                db_filename = "";
                // i_l, the login, becomes the user part of the file name.
                connstrLite = CriaDBAWGestPesa(connSQL, i_db, i_l, ref db_filename);
                if (connstrLite.StartsWith("exp_"))
                {
                    if (connstrLite.ToLower() == "exp_exists")
                        continue;
                }
                break;
            }
            // The SQL connection is used only while the file is being created; the worker opens
            // its own connections.
            connSQL.Close();
            connSQL.Dispose();
            
            // Every request value is copied into one object, because DoWork receives a single
            // argument.
            bgwArgs_AWGestPesa_CriaDB bgwargs = new bgwArgs_AWGestPesa_CriaDB();
            bgwargs.connstrLite = connstrLite;
            bgwargs.i_db = i_db;
            bgwargs.i_l = i_l;
            bgwargs.i_p = i_p;
            bgwargs.i_pp = i_pp;
            bgwargs.i_ser = i_ser;
            bgwargs.db_filename = db_filename;

            // A new worker per call. RunWorkerAsync runs DoWork on a thread-pool thread, so this
            // method returns before any rows are copied.
            bgwLoadDB = new BackgroundWorker();
            bgwLoadDB.DoWork += new System.ComponentModel.DoWorkEventHandler(bgwLoadDB_DoWork_AWGestPesa);
            bgwLoadDB.RunWorkerAsync(bgwargs);

            // The worker writes failures into this dictionary; it is created here if no earlier
            // call has done so.
            if (MainMod.preparedb_erros == null)
                MainMod.preparedb_erros = new Dictionary<string, string>();

            // Drops the "___" suffix, so "<base>\DB_u_<ts>.db3___" becomes "<base>\DB_u_<ts>.db3".
            // That is the name the file takes only after a successful copy, and the key under
            // which a failure is stored.
            string r = db_filename.Substring(0, db_filename.Length - 3);

            return r;
        }

        private void bgwLoadDB_DoWork_AWGestPesa(object sender, DoWorkEventArgs e)
        {
            // Recovers the request object passed to RunWorkerAsync.
            bgwArgs_AWGestPesa_CriaDB bgwargs = (bgwArgs_AWGestPesa_CriaDB)e.Argument;
            try
            {
                // The returned string is empty on success and an "exp_..." message otherwise.
                string r = SQLToSQLite_AWGestPesa0(bgwargs.i_pp, bgwargs.i_ser, bgwargs.i_db, bgwargs.i_l, bgwargs.i_p, bgwargs.connstrLite, bgwargs.db_filename);
                // Result is true only for an empty or whitespace-only answer; the next line reads
                // it back as that bool.
                e.Result = r.Trim().Length == 0;
                if (!(bool)e.Result)
                {
                    // Same key that SQLToSQLite_AWGestPesa returned, so a caller holding that name
                    // can look up why the file never appeared. A later failure under the same name
                    // overwrites the entry.
                    string key = bgwargs.db_filename.Substring(0, bgwargs.db_filename.Length - 3);
                    MainMod.preparedb_erros[key] = r;
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Copies configuration rows into the prepared file on the worker thread: ParamGeral first,
        /// then UtilConfGeral, then UtilConfig_Div. Each is read from SQL Server and written with a
        /// parameterised SQLite insert. A failing step returns "exp_" with the table name and
        /// message and leaves the ".db3___" file unrenamed. Success renames the file and returns
        /// "".
        /// </summary>
        private string SQLToSQLite_AWGestPesa0(string i_pp, string i_ser, string i_db, string i_l, string i_p, string connstrLite, string db_filename)
        {
            string text = "";

            // The main SQL connection; cmd and the PDA_Servico and ConfigObras readers all run on
            // it, one reader at a time.
            SqlConnection connSQL = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            {
                connSQL.Open();
            }
            catch (Exception ex)
            {
                return String.Format("exp_{0}", ex.Message);
            }

            // A second connection with the same string is opened and closed at once. If that
            // fails, the method returns "exp_" plus the message before touching the SQLite file.
            SqlConnection connSQL2 = new SqlConnection();
            connSQL2.ConnectionString = MainMod.ConnStrManual(i_ser, i_db, i_l, i_p);
            try
            {
                connSQL2.Open();
                connSQL2.Close();
            }
            catch (Exception ex)
            {
                return String.Format("exp_{0}", ex.Message);
            }

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = connSQL;
            // MainMod.cmdTimeout applies to the queries run through cmd (ParamGeral,
            // UtilConfGeral, UtilConfig_Div). cmdg and cmdP keep SqlCommand's default timeout.
            cmd.CommandTimeout = MainMod.cmdTimeout;

            SQLiteConnection connLite = new SQLiteConnection(connstrLite);
            try
            {
                connLite.Open();
            }
            catch (Exception ex)
            {
                return String.Format("exp_{0}", ex.Message);
            }

            SQLiteCommand cmdL = new SQLiteCommand();
            cmdL.Connection = connLite;
            try
            {
                // journal_mode OFF and synchronous are per-connection settings in SQLite. The
                // values set when the file was created do not carry over to this new connection,
                // so they are applied again before the inserts.
                cmdL.CommandText = "PRAGMA journal_mode = OFF";
                cmdL.ExecuteNonQuery();
                cmdL.CommandText = "PRAGMA synchronous = 0";
                cmdL.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdL.Dispose();
                connLite.Close();
                connLite.Dispose();

                cmd.Dispose();
                connSQL.Close();
                connSQL.Dispose();

                return String.Format("exp_{0}", ex.Message);
            }

            string cmdAWGestPesa = "";
            FenraTroGest objLER = new FenraTroGest();
            objLER.Init(i_ser, i_db, i_l, i_p, "SUPERVISOR", "");

            SqlCommand cmdg = new SqlCommand();
            cmdg.Connection = connSQL;
            // Only the first row of PDA_Servico is used. With no rows, Comando stays "" and that
            // is what ParamGeral receives.
            cmdg.CommandText = "Select Comando from PDA_Servico";
            SqlDataReader drg = cmdg.ExecuteReader();
            if (drg.Read())
            {
                // ToString() turns a NULL Comando into "".
                cmdAWGestPesa = drg["Comando"].ToString();
            }
            drg.Close();
            drg.Dispose();
            cmdg.Dispose();


            string prod1 = "";
            string prod2 = "";
            // Defaults used when ConfigObras has no row: 0 for the four flags and "" for the two
            // product codes. They still go into ParamGeral.
            int conf_obras_maq_obrig=0;
            int conf_obras_secc_obrig=0;
            int conf_obras_containers = 0;
            int conf_obras_obs_cliente = 0;

            SqlCommand cmdP = new SqlCommand();
            cmdP.Connection = connSQL;
            // Reads the first ConfigObras row; MainMod.drint converts each flag column to int
            // before it is stored.
            cmdP.CommandText = "Select * from ConfigObras ";
            SqlDataReader drP = cmdP.ExecuteReader();
            if (drP.Read())
            {
                prod1 = drP["produto1"].ToString();
                prod2 = drP["produto2"].ToString();

                conf_obras_maq_obrig=MainMod.drint(drP["MaquinaObrigatorio"]);
                conf_obras_secc_obrig=MainMod.drint(drP["SeccaoObrigatoria"]);
                conf_obras_containers = MainMod.drint(drP["ControlaDevol"]);
                conf_obras_obs_cliente = MainMod.drint(drP["VerObservaCliente"]);
            }
            // Each reader is closed before the next query, because a SqlConnection runs one open
            // reader at a time unless multiple active result sets are enabled.
            drP.Close();
            drP.Dispose();
            cmdP.Dispose();


            // PARAMGERAL
            //#######################################################################
            StringBuilder sql = new StringBuilder();
            // sql holds SQL Server text and sqlL the matching SQLite insert; both are rebuilt for
            // each table section.
            StringBuilder sqlL = new StringBuilder();

            // The with (nolock) hint reads without shared locks, so rows being changed at the same
            // moment may be read uncommitted.
            sql.Append("Select ParamGeral.ZerarProduto, ParamGeral.CasaDec, ParamGeral.CasaDecPreco, ParamGeral.CasaDecQuant, ParamGeral.NomeEmpresa, ");
            sql.Append("ParamGeral.ContribuinteEmpresa ,  ParamGeral.NomeEstacao,ParamGeral.NomeSexo, ");
            sql.Append("ParamGeral.NomeReferencia,ParamGeral.NomeModelo, ParamGeral.NomeCor,ParamGeral.NomeTamanho,ParamGeral.NomeComprimento, ");
            sql.Append("ParamGeral.ProdDiversos,ParamGeral.ProdDiversos2, ");
            sql.Append("ControlEspecifico, ControlOficial, Corte1, Corte2, Divisao, Prefixo1Preco, Prefixo2Preco, PrefixoPrecoCorte1, PrefixoPrecoCorte2, PrefixoPrecoDivisor, ");
            sql.Append("Prefixo1Quant, Prefixo2Quant, PrefixoQuantCorte1, PrefixoQuantCorte2, PrefixoQuantDivisor ");
            sql.Append("From ParamGeral with (nolock) ");
            cmd.CommandText = sql.ToString();

            try
            {
                SqlDataReader dr = cmd.ExecuteReader();
                // Only the first row is copied. If SQL Server's ParamGeral is empty, nothing is
                // inserted and the SQLite ParamGeral stays empty without an error.
                if (dr.Read())
                {
                    // Parameters are cleared and added with their values in one step because this
                    // insert runs once. The later sections declare parameters once and reset their
                    // values on every row.
                    cmdL.Parameters.Clear();
                    cmdL.Parameters.Add("@ZerarProduto", DbType.Int16).Value = MainMod.drint(dr["ZerarProduto"]);
                    cmdL.Parameters.Add("@CasaDec", DbType.Int16).Value = MainMod.drint(dr["CasaDec"]);
                    cmdL.Parameters.Add("@CasaDecPreco", DbType.Int16).Value = MainMod.drint(dr["CasaDecPreco"]);
                    cmdL.Parameters.Add("@CasaDecQuant", DbType.Int16).Value = MainMod.drint(dr["CasaDecQuant"]);
                    cmdL.Parameters.Add("@NomeEmpresa", DbType.String).Value = dr["NomeEmpresa"].ToString();
                    cmdL.Parameters.Add("@ContribuinteEmpresa", DbType.String).Value = dr["ContribuinteEmpresa"].ToString();
                    cmdL.Parameters.Add("@NomeEstacao", DbType.String).Value = dr["NomeEstacao"].ToString();
                    cmdL.Parameters.Add("@NomeSexo", DbType.String).Value = dr["NomeSexo"].ToString();
                    cmdL.Parameters.Add("@NomeReferencia", DbType.String).Value = dr["NomeReferencia"].ToString();
                    cmdL.Parameters.Add("@NomeModelo", DbType.String).Value = dr["NomeModelo"].ToString();
                    cmdL.Parameters.Add("@NomeCor", DbType.String).Value = dr["NomeCor"].ToString();
                    cmdL.Parameters.Add("@NomeTamanho", DbType.String).Value = dr["NomeTamanho"].ToString();
                    cmdL.Parameters.Add("@NomeComprimento", DbType.String).Value = dr["NomeComprimento"].ToString();
                    // The PDA_Servico command read earlier goes into ParamGeral.Comando.
                    cmdL.Parameters.Add("@Comando", DbType.String).Value = cmdAWGestPesa;

                    cmdL.Parameters.Add("@MaquinaObrigatorio", DbType.Int16).Value = conf_obras_maq_obrig;
                    cmdL.Parameters.Add("@SeccaoObrigatorio", DbType.Int16).Value = conf_obras_secc_obrig;
                    cmdL.Parameters.Add("@ControlaDevol", DbType.Int16).Value = conf_obras_containers;
                    
                    // These two pass the raw reader value, so a database NULL arrives as DBNull
                    // and is stored as NULL. The ToString() columns above turn NULL into "".
                    cmdL.Parameters.Add("@ProdDiversos", DbType.String).Value = dr["ProdDiversos"];
                    cmdL.Parameters.Add("@ProdDiversos2", DbType.String).Value = dr["ProdDiversos2"];

                    cmdL.Parameters.Add("@ProdutoRequisitado1", DbType.String).Value = prod1;
                    cmdL.Parameters.Add("@ProdutoRequisitado2", DbType.String).Value = prod2;

                    cmdL.Parameters.Add("@ObrasVerObservaCliente", DbType.Int16).Value = conf_obras_obs_cliente;

                    cmdL.Parameters.Add("@ControlEspecifico", DbType.Int16).Value = MainMod.drint(dr["ControlEspecifico"]);
                    cmdL.Parameters.Add("@ControlOficial", DbType.Int16).Value = MainMod.drint(dr["ControlOficial"]);
                    cmdL.Parameters.Add("@Corte1", DbType.Int16).Value = MainMod.drint(dr["Corte1"]);
                    cmdL.Parameters.Add("@Corte2", DbType.Int16).Value = MainMod.drint(dr["Corte2"]);
                    // Divisao and the two divisors go through MainMod.drdecimal and are bound as
                    // Double to match the real columns.
                    cmdL.Parameters.Add("@Divisao", DbType.Double).Value = MainMod.drdecimal(dr["Divisao"]);
                    cmdL.Parameters.Add("@Prefixo1Preco", DbType.Int16).Value = MainMod.drint(dr["Prefixo1Preco"]);
                    cmdL.Parameters.Add("@Prefixo2Preco", DbType.Int16).Value = MainMod.drint(dr["Prefixo2Preco"]);
                    cmdL.Parameters.Add("@PrefixoPrecoCorte1", DbType.Int16).Value = MainMod.drint(dr["PrefixoPrecoCorte1"]);
                    cmdL.Parameters.Add("@PrefixoPrecoCorte2", DbType.Int16).Value = MainMod.drint(dr["PrefixoPrecoCorte2"]);
                    cmdL.Parameters.Add("@PrefixoPrecoDivisor", DbType.Double).Value = MainMod.drdecimal(dr["PrefixoPrecoDivisor"]);
                    cmdL.Parameters.Add("@Prefixo1Quant", DbType.Int16).Value = MainMod.drint(dr["Prefixo1Quant"]);
                    cmdL.Parameters.Add("@Prefixo2Quant", DbType.Int16).Value = MainMod.drint(dr["Prefixo2Quant"]);
                    cmdL.Parameters.Add("@PrefixoQuantCorte1", DbType.Int16).Value = MainMod.drint(dr["PrefixoQuantCorte1"]);
                    cmdL.Parameters.Add("@PrefixoQuantCorte2", DbType.Int16).Value = MainMod.drint(dr["PrefixoQuantCorte2"]);
                    cmdL.Parameters.Add("@PrefixoQuantDivisor", DbType.Double).Value = MainMod.drdecimal(dr["PrefixoQuantDivisor"]);


                    // Binding is by parameter name, so @ProdDiversos fills ProdutoDiversos1 and
                    // @ProdDiversos2 fills ProdutoDiversos2. The column list and the values list
                    // only have to agree in position with each other.
                    sqlL.Append("Insert Into ParamGeral (");
                    sqlL.Append("ObrasVerObservaCliente, ProdutoRequisitado1, ProdutoRequisitado2, MaquinaObrigatorio,SeccaoObrigatorio, ZerarProduto, CasaDec, CasaDecPreco, CasaDecQuant, NomeEmpresa, ");
                    sqlL.Append("ContribuinteEmpresa, NomeEstacao, NomeSexo, NomeReferencia, NomeModelo, NomeCor, NomeTamanho, NomeComprimento,Comando,ProdutoDiversos1, ProdutoDiversos2,ControlaDevol ");

                    sqlL.Append(", ControlEspecifico, ControlOficial, Corte1, Corte2, Divisao, Prefixo1Preco, Prefixo2Preco, PrefixoPrecoCorte1, PrefixoPrecoCorte2, PrefixoPrecoDivisor, ");
                    sqlL.Append("Prefixo1Quant, Prefixo2Quant, PrefixoQuantCorte1, PrefixoQuantCorte2, PrefixoQuantDivisor");

                    sqlL.Append(") values (");
                    sqlL.Append("@ObrasVerObservaCliente, @ProdutoRequisitado1, @ProdutoRequisitado2, @MaquinaObrigatorio, @SeccaoObrigatorio, @ZerarProduto, @CasaDec, @CasaDecPreco, @CasaDecQuant, @NomeEmpresa, ");
                    sqlL.Append("@ContribuinteEmpresa, @NomeEstacao, @NomeSexo, @NomeReferencia, @NomeModelo, @NomeCor, @NomeTamanho, @NomeComprimento,@Comando,@ProdDiversos, @ProdDiversos2, @ControlaDevol ");

                    sqlL.Append(", @ControlEspecifico, @ControlOficial, @Corte1, @Corte2, @Divisao, @Prefixo1Preco, @Prefixo2Preco, @PrefixoPrecoCorte1, @PrefixoPrecoCorte2, @PrefixoPrecoDivisor, ");
                    sqlL.Append("@Prefixo1Quant, @Prefixo2Quant, @PrefixoQuantCorte1, @PrefixoQuantCorte2, @PrefixoQuantDivisor");

                    sqlL.Append(")");

                    cmdL.CommandText = sqlL.ToString();
                    try
                    {
                        cmdL.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // This path closes the reader before returning. Errors from ExecuteReader
                        // or Read go to the outer handler, which returns the same shape:
                        // "exp_ParamGeral" followed by a space and the exception message.
                        dr.Close();

                        cmdL.Dispose();
                        connLite.Close();
                        connLite.Dispose();

                        cmd.Dispose();
                        connSQL.Close();
                        connSQL.Dispose();

                        return String.Format("exp_{0} {1}", "ParamGeral", ex.Message);
                    }
                }
                dr.Close();
            }
            catch (Exception ex)
            {
                cmdL.Dispose();
                connLite.Close();
                connLite.Dispose();

                cmd.Dispose();
                connSQL.Close();
                connSQL.Dispose();

                return String.Format("exp_{0} {1}", "ParamGeral", ex.Message);
            }


            // UtilConfGeral
            //#######################################################################
            sql = new StringBuilder();
            sqlL = new StringBuilder();

            // The inner join keeps only users that exist in Utilizador, and IsNull turns a missing
            // login or password into ''. ArmazemVendedor is aliased to ArmazemOrigem, Armazem to
            // ArmazemDestino and VendedorUtil to Vendedor, matching the SQLite column names.
            sql.Append("Select UtilConfGeral.NaoPermiteLanLoteExpirado, UtilConfGeral.Utilizador,  IsNull(Utilizador.Login,'') as Login, IsNull(Utilizador.Password,'') as Password, ");
            sql.Append("UtilConfGeral.ArmazemVendedor as ArmazemOrigem, UtilConfGeral.Armazem as ArmazemDestino, UtilConfGeral.VendedorUtil as Vendedor, UtilConfGeral.AltArmazem ");
            sql.Append(", UtilConfGeral.NaoPermiteLanLoteExpiradoMeses, UtilConfGeral.Precario, UtilConfGeral.PVP  ");
            sql.Append("From UtilConfGeral with (nolock) ");
            sql.Append("Inner Join Utilizador on Utilizador.Codigo = UtilConfGeral.Utilizador ");
            cmd.CommandText = sql.ToString();

            // Declared once and reused for every row; each Read overwrites all values used by the
            // insert before ExecuteNonQuery.
            cmdL.Parameters.Clear();
            cmdL.Parameters.Add("@Utilizador", DbType.String);
            cmdL.Parameters.Add("@Login", DbType.String);
            cmdL.Parameters.Add("@Password", DbType.String);
            cmdL.Parameters.Add("@Caixa", DbType.String);
            cmdL.Parameters.Add("@ArmazemOrigem", DbType.String);
            cmdL.Parameters.Add("@ArmazemDestino", DbType.String);
            cmdL.Parameters.Add("@Vendedor", DbType.String);
            cmdL.Parameters.Add("@AltArmazem", DbType.Int32);
            cmdL.Parameters.Add("@NaoPermiteLanLoteExpirado", DbType.Int32);
            cmdL.Parameters.Add("@NaoPermiteLanLoteExpiradoMeses", DbType.Int32);
            cmdL.Parameters.Add("@Precario", DbType.String);
            cmdL.Parameters.Add("@PVP", DbType.String);

            sqlL.Append("Insert Into UtilConfGeral (");
            sqlL.Append("Utilizador,  Login, Password, ArmazemOrigem, ArmazemDestino, Vendedor, AltArmazem, NaoPermiteLanLoteExpirado, NaoPermiteLanLoteExpiradoMeses, Precario, PVP  ");
            sqlL.Append(") Values (");
            sqlL.Append("@Utilizador,  @Login, @Password, @ArmazemOrigem, @ArmazemDestino, @Vendedor, @AltArmazem, @NaoPermiteLanLoteExpirado, @NaoPermiteLanLoteExpiradoMeses, @Precario, @PVP ");
            sqlL.Append(")");
            // The insert text is set once, outside the loop, and executed per row with the current
            // parameter values.
            cmdL.CommandText = sqlL.ToString();
            try
            {
                SqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    try
                    {
                        cmdL.Parameters["@Utilizador"].Value = dr["Utilizador"].ToString();
                        cmdL.Parameters["@Login"].Value = dr["Login"].ToString();
                        cmdL.Parameters["@Password"].Value = dr["Password"].ToString();
                        cmdL.Parameters["@ArmazemOrigem"].Value = dr["ArmazemOrigem"].ToString();
                        cmdL.Parameters["@ArmazemDestino"].Value = dr["ArmazemDestino"].ToString();
                        cmdL.Parameters["@Vendedor"].Value = dr["Vendedor"].ToString();
                        // The three integer fields are passed as raw reader values, so NULLs stay
                        // NULL. The text fields go through ToString() and become "".
                        cmdL.Parameters["@AltArmazem"].Value = dr["AltArmazem"];
                        cmdL.Parameters["@NaoPermiteLanLoteExpirado"].Value = dr["NaoPermiteLanLoteExpirado"];
                        cmdL.Parameters["@NaoPermiteLanLoteExpiradoMeses"].Value = dr["NaoPermiteLanLoteExpiradoMeses"];
                        cmdL.Parameters["@Precario"].Value = dr["Precario"].ToString();
                        cmdL.Parameters["@PVP"].Value = dr["PVP"].ToString();

                        // A failing insert, such as a second row for the same user under the
                        // unique NOCASE index, stops the whole export. Rows inserted before it
                        // stay in the unrenamed file.
                        cmdL.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        dr.Close();

                        cmdL.Dispose();
                        connLite.Close();
                        connLite.Dispose();

                        cmd.Dispose();
                        connSQL.Close();
                        connSQL.Dispose();

                        return String.Format("exp_{0} {1}", "UtilConfGeral", ex.Message);
                    }
                }
                // Reached when all users were copied; zero users leaves the table empty and is not
                // an error.
                dr.Close();
            }
            catch (Exception ex)
            {
                cmdL.Dispose();
                connLite.Close();
                connLite.Dispose();

                cmd.Dispose();
                connSQL.Close();
                connSQL.Dispose();

                return String.Format("exp_{0} {1}", "UtilConfGeral", ex.Message);
            }


            // UtilConfig_Div
            //#######################################################################
            sql = new StringBuilder();
            sqlL = new StringBuilder();

            // Only rows with NomeForm 'SituacoesPesquisa' are copied, and Chave becomes Situacao.
            sql.Append("Select Utilizador, Chave ");
            sql.Append("From UtilConfig_Div with (nolock) Where NomeForm='SituacoesPesquisa' ");
            cmd.CommandText = sql.ToString();

            cmdL.Parameters.Clear();
            cmdL.Parameters.Add("@Utilizador", DbType.String);
            cmdL.Parameters.Add("@Situacao", DbType.String);

            sqlL.Append("Insert Into UtilConfig_Div (");
            sqlL.Append("Utilizador,  Situacao ");
            sqlL.Append(") Values (");
            sqlL.Append("@Utilizador,  @Situacao ");
            sqlL.Append(")");
            // Same pattern as UtilConfGeral: fixed insert text with per-row parameter values.
            cmdL.CommandText = sqlL.ToString();
            try
            {
                SqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    try
                    {
                        cmdL.Parameters["@Utilizador"].Value = dr["Utilizador"].ToString();
                        cmdL.Parameters["@Situacao"].Value = dr["Chave"].ToString();
                        cmdL.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        dr.Close();

                        cmdL.Dispose();
                        connLite.Close();
                        connLite.Dispose();

                        cmd.Dispose();
                        connSQL.Close();
                        connSQL.Dispose();

                        return String.Format("exp_{0} {1}", "UtilConfig_Div", ex.Message);
                    }
                }
                // Errors in this section return "exp_UtilConfig_Div" plus the message.
                dr.Close();
            }
            catch (Exception ex)
            {
                cmdL.Dispose();
                connLite.Close();
                connLite.Dispose();

                cmd.Dispose();
                connSQL.Close();
                connSQL.Dispose();

                return String.Format("exp_{0} {1}", "UtilConfig_Div", ex.Message);
            }


            // Every handle is released before the rename below.
            cmdL.Dispose();
            connLite.Close();
            connLite.Dispose();

            cmd.Dispose();
            connSQL.Close();
            connSQL.Dispose();

        #region Após o Return nada mais é feito
            try
            {
            }
            catch (Exception ex)
            {
                text = ex.Message;
            }
            // Renaming from ".db3___" to ".db3" publishes the file, for example
            // "<base>\DB_u_<ts>.db3___" becomes "<base>\DB_u_<ts>.db3". This name appears only
            // after every table has been copied, and it is the path SQLToSQLite_AWGestPesa already
            // returned.
            File.Move(db_filename, db_filename.Substring(0, db_filename.Length - 3));
            #endregion

            // An empty string is what bgwLoadDB_DoWork_AWGestPesa treats as success.
            return "";
        }
        /// <summary>
        /// Creates the transfer database with its tables but no rows and returns "relative
        /// path|size" so the client can fetch the file. Creation errors come back as "exp_..." and
        /// a mismatching i_pp as "exp_invalid".
        /// </summary>
        public string SQLToSQLite_AWGestPesaTempTransf(string i_pp, string i_ser, string i_db, string i_l, string i_p)
        {
            string text = "";
            if (i_pp != "PASSCODE_PLACEHOLDER")
                return String.Format("exp_invalid");

            text = "";

            //Conexão Sql Server
            SqlConnection connSQL = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            {
                // Opened before the file is created, so a bad server or login returns "exp_" plus
                // the message and no file is made.
                connSQL.Open();
            }
            catch (Exception ex)
            {
                return String.Format("exp_{0}", ex.Message);
            }
            DateTime dt1 = DateTime.Now;
            string db_filename;
            string connstrLite;
            // Loops only on "exp_exists"; any other creation error closes the SQL connection and
            // returns that error unchanged.
            while (true)
            {
                text = "";
                db_filename = "";
                // Same file-name scheme as the full export, without the "___" suffix.
                connstrLite = CriaDBAWGestPesaTempTransf(i_db, i_l, ref db_filename);
                if (connstrLite.StartsWith("exp_"))
                {
                    if (connstrLite.ToLower() == "exp_exists")
                        continue;

                    connSQL.Close();
                    connSQL.Dispose();
                    return connstrLite;
                }

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = connSQL;
                SQLiteConnection connLite = new SQLiteConnection(connstrLite);
                try
                {
                    connLite.Open();
                }
                catch (Exception ex)
                {
                    return String.Format("exp_{0}", ex.Message);
                }
                SQLiteCommand cmdL = new SQLiteCommand();
                cmdL.Connection = connLite;
                try
                {
                    cmdL.CommandText = "PRAGMA journal_mode = OFF";
                    cmdL.ExecuteNonQuery();
                    cmdL.CommandText = "PRAGMA synchronous = 0";
                    cmdL.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    cmdL.Dispose();
                    connLite.Close();
                    connLite.Dispose();

                    cmd.Dispose();
                    connSQL.Close();
                    connSQL.Dispose();

                    return String.Format("exp_{0}", ex.Message);
                }


                // All handles are closed, so the file on disk now holds only the empty tables.
                cmdL.Dispose();
                connLite.Close();
                connLite.Dispose();

                cmd.Dispose();
                connSQL.Close();
                connSQL.Dispose();
            #region Após o Return nada mais é feito
                try
                {
                }
                catch (Exception ex)
                {
                    text = ex.Message;
                }

                // Strips the base path and its separator; base "D:\srv" and file
                // "D:\srv\DB_u_<ts>.db3" give "DB_u_<ts>.db3".
                string path = db_filename.Substring(MainMod.GetServerBasePath().Length + 1);
                // MainMod.GetFileLength supplies the size part, giving "DB_u_<ts>.db3|<size>".
                // Unlike the Base64 methods, this file stays on disk for the client to fetch.
                text = String.Format("{0}|{1}", path, MainMod.GetFileLength(db_filename));

            #endregion
                break;
            }
             
            return text;
        }

#region DadosEmbalagens


        public string DadosEmbalagens_AWGestPesa(string i_pp, string i_ser, string i_db, string i_l, string i_p, string nemb)
        {
            string text = "";

            //Conexão Sql Server
            SqlConnection connSQL = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            {
                connSQL.Open();
            }
            catch (Exception ex)
            {
                text = String.Format("exp_{0}", ex.Message);
                return text;
            }

            string db_filename;
            string connstrLite;
            // The loop repeats only on "exp_exists". Every other path sets text and breaks, which
            // gives the method a single exit at the return below.
            while (true)
            {
                db_filename = "";
                // Creates the one-table file described in CriaDBAWGestPesa_DadosEmbalagens_Tables.
                connstrLite = CriaDBAWGestPesa_DadosEmbalagens_Tables(i_db, i_l, ref db_filename);
                if (connstrLite.StartsWith("exp_"))
                {
                    if (connstrLite.ToLower() == "exp_exists")
                        continue;

                    connSQL.Close();
                    connSQL.Dispose();
                    text = connstrLite;
                    break;
                }

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = connSQL;
                SQLiteConnection connLite = new SQLiteConnection(connstrLite);
                try
                {
                    connLite.Open();
                }
                catch (Exception ex)
                {
                    // A failed open deletes the new file, ignoring any delete error, before the
                    // error is returned.
                    try
                    {
                        System.IO.File.Delete(db_filename);
                    }
                    catch (Exception)
                    {
                    }
                    text = String.Format("exp_{0}", ex.Message);
                    break;
                }

                SQLiteCommand cmdL = new SQLiteCommand();
                cmdL.Connection = connLite;
                try
                {
                    cmdL.CommandText = "PRAGMA journal_mode = OFF";
                    cmdL.ExecuteNonQuery();
                    cmdL.CommandText = "PRAGMA synchronous = 0";
                    cmdL.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    cmdL.Dispose();
                    connLite.Close();
                    connLite.Dispose();

                    cmd.Dispose();
                    connSQL.Close();
                    connSQL.Dispose();

                    try
                    {
                        System.IO.File.Delete(db_filename);
                    }
                    catch (Exception)
                    {
                    }

                    text = String.Format("exp_{0}", ex.Message);
                    break;
                }

                // Declared once with their types; the values are filled from the reader below.
                cmdL.Parameters.Add("@CasaDecQuant", DbType.Int32);
                cmdL.Parameters.Add("@NumEmbalagem", DbType.String);
                cmdL.Parameters.Add("@Palete", DbType.String);
                cmdL.Parameters.Add("@PaleteDescricao", DbType.String);
                cmdL.Parameters.Add("@TipoEmbalagem", DbType.String);
                cmdL.Parameters.Add("@TipoEmbalagemDescricao", DbType.String);
                cmdL.Parameters.Add("@Produto", DbType.String);
                cmdL.Parameters.Add("@ProdutoDescricao", DbType.String);
                cmdL.Parameters.Add("@Variedade", DbType.String);
                cmdL.Parameters.Add("@Calibre", DbType.String);
                cmdL.Parameters.Add("@Categoria", DbType.String);
                cmdL.Parameters.Add("@Lote", DbType.String);
                cmdL.Parameters.Add("@LoteDescricao", DbType.String);
                cmdL.Parameters.Add("@LoteDataFabrico", DbType.String);
                cmdL.Parameters.Add("@PesoBruto", DbType.Decimal);
                cmdL.Parameters.Add("@PesoLiquido", DbType.Decimal);
                cmdL.Parameters.Add("@Tara", DbType.Decimal);
                cmdL.Parameters.Add("@OutraUnidadeQuant", DbType.Decimal);
                cmdL.Parameters.Add("@OutraUnidadeCod", DbType.String);
                cmdL.Parameters.Add("@OutraUnidadeDescricao", DbType.String);
                cmdL.Parameters.Add("@Observacoes", DbType.String);

                // The query picks one package and brings in its descriptions from several tables
                // in one round trip.
                StringBuilder sb = new StringBuilder();
                sb.Append("Select ");
                sb.Append(" MovEmbalagens.NumEmbalagem");
                // A scalar subquery: ParamGeral must hold at most one row, or SQL Server raises an
                // error; with no rows it yields NULL.
                sb.Append(",(Select ParamGeral.CasaDecQuant from ParamGeral) as CasaDecQuant");
                sb.Append(",MovEmbalagens.Embalagem as TipoEmbalagem");
                sb.Append(",TabEmbalagens.Descricao as TipoEmbalagemDescricao");
                sb.Append(",MovEmbalagens.NumPalete as Palete");
                sb.Append(",IsNull(Clientes.Descricao,'') as PaleteDescricao ");
                sb.Append(",MovEmbalagens.Produto");
                sb.Append(",Produtos.Descricao as ProdutoDescricao");
                sb.Append(",MovEmbalagens.Lote");
                sb.Append(",IsNull(TabLotes.Descricao,'') as LoteDescricao");
                sb.Append(",IsNull(TabLotes.DataFabrico,'') as LoteDataFabrico");
                sb.Append(",MovEmbalagens.Variedade");
                sb.Append(",MovEmbalagens.Calibre");
                sb.Append(",MovEmbalagens.Categoria");
                sb.Append(",MovEmbalagens.PesoBruto");
                sb.Append(",MovEmbalagens.Tara");
                sb.Append(",MovEmbalagens.PesoLiquido");
                sb.Append(",MovEmbalagens.OutUniCod as OutraUnidadeCod");
                sb.Append(",IsNull(OutUnidades.Descricao,'') as OutraUnidadeDescricao");
                sb.Append(",MovEmbalagens.OutUniQuant as OutraUnidadeQuant");
                sb.Append(",MovEmbalagens.Observa as Observacoes");
                sb.Append(" from MovEmbalagens With (NoLock) ");
                // Because of the inner joins, a package whose Embalagem or Produto code has no
                // match in TabEmbalagens or Produtos is reported as missing. Lot, other unit and
                // pallet client come from left joins, and IsNull turns absent descriptions into
                // ''.
                sb.Append(" inner join TabEmbalagens With (NoLock) on TabEmbalagens.Codigo=MovEmbalagens.Embalagem");
                sb.Append(" inner join Produtos With (NoLock) on Produtos.Codigo=MovEmbalagens.Produto");
                // Lots are matched on lot code and product together, not on the code alone.
                sb.Append(" left outer join TabLotes With (NoLock) on (TabLotes.Codigo=MovEmbalagens.Lote and TabLotes.Produto=MovEmbalagens.Produto)");
                sb.Append(" left outer join OutUnidades With (NoLock) on OutUnidades.Codigo=MovEmbalagens.OutUniCod");
                sb.Append(" left outer join MovPaletes With (NoLock) on MovPaletes.NumPalete=MovEmbalagens.NumPalete");
                sb.Append(" left outer join Clientes With (NoLock) on Clientes.Codigo=MovPaletes.Cliente");
                sb.Append(" where NumEmbalagem=@NumEmbalagem");

                // nemb is passed as a varchar parameter rather than placed in the SQL text.
                cmd.Parameters.Add("@NumEmbalagem", SqlDbType.VarChar).Value = nemb;
                cmd.CommandText = sb.ToString();
                SqlDataReader dr = cmd.ExecuteReader();
                // Only the first matching row is used.
                if (dr.Read())
                {
                    // Values are passed as read, so DBNull fields become NULL in the SQLite row.
                    cmdL.Parameters["@CasaDecQuant"].Value = dr["CasaDecQuant"];
                    cmdL.Parameters["@NumEmbalagem"].Value = dr["NumEmbalagem"];
                    cmdL.Parameters["@Palete"].Value = dr["Palete"];
                    cmdL.Parameters["@PaleteDescricao"].Value = dr["PaleteDescricao"];
                    cmdL.Parameters["@TipoEmbalagem"].Value = dr["TipoEmbalagem"];
                    cmdL.Parameters["@TipoEmbalagemDescricao"].Value = dr["TipoEmbalagemDescricao"];
                    cmdL.Parameters["@Produto"].Value = dr["Produto"];
                    cmdL.Parameters["@ProdutoDescricao"].Value = dr["ProdutoDescricao"];
                    cmdL.Parameters["@Variedade"].Value = dr["Variedade"];
                    cmdL.Parameters["@Calibre"].Value = dr["Calibre"];
                    cmdL.Parameters["@Categoria"].Value = dr["Categoria"];
                    cmdL.Parameters["@Lote"].Value = dr["Lote"];
                    cmdL.Parameters["@LoteDescricao"].Value = dr["LoteDescricao"];
                    cmdL.Parameters["@LoteDataFabrico"].Value = dr["LoteDataFabrico"];
                    cmdL.Parameters["@PesoBruto"].Value = dr["PesoBruto"];
                    cmdL.Parameters["@PesoLiquido"].Value = dr["PesoLiquido"];
                    cmdL.Parameters["@Tara"].Value = dr["Tara"];
                    cmdL.Parameters["@OutraUnidadeQuant"].Value = dr["OutraUnidadeQuant"];
                    cmdL.Parameters["@OutraUnidadeCod"].Value = dr["OutraUnidadeCod"];
                    cmdL.Parameters["@OutraUnidadeDescricao"].Value = dr["OutraUnidadeDescricao"];
                    cmdL.Parameters["@Observacoes"].Value = dr["Observacoes"];
                }
                else
                {
                    // Reader, both connections and the file are all released before the not-found
                    // message is returned.
                    dr.Close();
                    dr.Dispose();

                    cmdL.Dispose();
                    connLite.Close();
                    connLite.Dispose();

                    cmd.Dispose();
                    connSQL.Close();
                    connSQL.Dispose();

                    try
                    {
                        System.IO.File.Delete(db_filename);
                    }
                    catch (Exception)
                    {
                    }
                    // This "exp_" text is the only error here that does not come from an exception
                    // message.
                    text = String.Format("exp_Embalagem Inexistente!");
                    break;
                }
                dr.Close();
                dr.Dispose();

                sb = new StringBuilder();

                // Column and parameter names match one-to-one, in the same order.
                sb.Append("Insert into DadosEmbalagens ( ");
                sb.Append("CasaDecQuant ,");
                sb.Append("NumEmbalagem ,");
                sb.Append("Palete,");
                sb.Append("PaleteDescricao, ");
                sb.Append("TipoEmbalagem, ");
                sb.Append("TipoEmbalagemDescricao, ");
                sb.Append("Produto, ");
                sb.Append("ProdutoDescricao, ");
                sb.Append("Variedade, ");
                sb.Append("Calibre, ");
                sb.Append("Categoria, ");
                sb.Append("Lote, ");
                sb.Append("LoteDescricao, ");
                sb.Append("LoteDataFabrico, ");
                sb.Append("PesoBruto, ");
                sb.Append("PesoLiquido, ");
                sb.Append("Tara, ");
                sb.Append("OutraUnidadeQuant, ");
                sb.Append("OutraUnidadeCod, ");
                sb.Append("OutraUnidadeDescricao, ");
                sb.Append("Observacoes) ");
                sb.Append("VALUES (");
                sb.Append("@CasaDecQuant ,");
                sb.Append("@NumEmbalagem ,");
                sb.Append("@Palete,");
                sb.Append("@PaleteDescricao, ");
                sb.Append("@TipoEmbalagem, ");
                sb.Append("@TipoEmbalagemDescricao, ");
                sb.Append("@Produto, ");
                sb.Append("@ProdutoDescricao, ");
                sb.Append("@Variedade, ");
                sb.Append("@Calibre, ");
                sb.Append("@Categoria, ");
                sb.Append("@Lote, ");
                sb.Append("@LoteDescricao, ");
                sb.Append("@LoteDataFabrico, ");
                sb.Append("@PesoBruto, ");
                sb.Append("@PesoLiquido, ");
                sb.Append("@Tara, ");
                sb.Append("@OutraUnidadeQuant, ");
                sb.Append("@OutraUnidadeCod, ");
                sb.Append("@OutraUnidadeDescricao, ");
                sb.Append("@Observacoes) ");

                cmdL.CommandText = sb.ToString();
                // Exactly one row goes into DadosEmbalagens per call.
                cmdL.ExecuteNonQuery();

                #region Após o Return nada mais é feito
                try
                {
                }
                catch (Exception ex)
                {
                    text = ex.Message;
                }


                // Both connections are closed before the file is read, so SQLite has released it.
                connSQL.Close();
                connSQL.Dispose();


                cmdL.Dispose();
                connLite.Close();
                connLite.Dispose();

                text = "";
                byte[] fileBytes;
                // The whole file is read into one array sized from its length, then
                // Base64-encoded.
                FileStream fs = System.IO.File.Open(db_filename, FileMode.Open);
                fileBytes = new byte[fs.Length];
                fs.Read(fileBytes, 0, (int)fs.Length);
                // Base64 uses only letters, digits, '+', '/' and '=', so a success result never
                // contains an underscore and cannot start with "exp_" or "ex1_"; callers can rely
                // on the prefix.
                text = System.Convert.ToBase64String(fileBytes);
                fs.Close();

                try
                {
                    // Delete errors are ignored; the encoded content is already in text.
                    System.IO.File.Delete(db_filename);
                }
                catch (Exception)
                {
                }
                #endregion
                break;
            }
            return text;
        }
#endregion

#region PaletesDisponiveis

        public string PaletesDisponiveis_AWGestPesa(string i_pp, string i_ser, string i_db, string i_l, string i_p)
        {
            string text = "";

            //Conexão Sql Server
            SqlConnection connSQL = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            {
                connSQL.Open();
            }
            catch (Exception ex)
            {
                text = String.Format("exp_{0}", ex.Message);
                return text;
            }

            string db_filename;
            string connstrLite;
            while (true)
            {
                db_filename = "";
                // Uses the Init file, whose only table is PaletesDisponiveis.
                connstrLite = CriaDBAWGestPesa_MontaPaletes_Tables_Init(i_db, i_l, ref db_filename);
                if (connstrLite.StartsWith("exp_"))
                {
                    if (connstrLite.ToLower() == "exp_exists")
                        continue;

                    connSQL.Close();
                    connSQL.Dispose();
                    text = connstrLite;
                    break;
                }

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = connSQL;
                // On a failed open the new file is deleted and the error returned.
                SQLiteConnection connLite = new SQLiteConnection(connstrLite);
                try
                {
                    connLite.Open();
                }
                catch (Exception ex)
                {
                    try
                    {
                        System.IO.File.Delete(db_filename);
                    }
                    catch (Exception)
                    {
                    }
                    text = String.Format("exp_{0}", ex.Message);
                    break;
                }

                SQLiteCommand cmdL = new SQLiteCommand();
                cmdL.Connection = connLite;
                try
                {
                    cmdL.CommandText = "PRAGMA journal_mode = OFF";
                    cmdL.ExecuteNonQuery();
                    cmdL.CommandText = "PRAGMA synchronous = 0";
                    cmdL.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    cmdL.Dispose();
                    connLite.Close();
                    connLite.Dispose();

                    cmd.Dispose();
                    connSQL.Close();
                    connSQL.Dispose();

                    try
                    {
                        System.IO.File.Delete(db_filename);
                    }
                    catch (Exception)
                    {
                    }

                    text = String.Format("exp_{0}", ex.Message);
                    break;
                }


                StringBuilder sb = new StringBuilder();
                // The left join keeps pallets without a client, with '' as their description.
                sb.Append(" Select MovPaletes.NumPalete,IsNull(Clientes.Descricao,'') as ClienteDescricao ");
                sb.Append(" from MovPaletes With (NoLock) ");
                sb.Append(" left outer join Clientes With (NoLock) on Clientes.Codigo=MovPaletes.Cliente ");
                sb.Append(" Where MovPaletes.Estado='Pendente' order by MovPaletes.NumPalete ");

                cmd.CommandText = sb.ToString();
                SqlDataReader dr = cmd.ExecuteReader();

                cmdL.Parameters.Add("@NumPalete", DbType.String);
                cmdL.Parameters.Add("@ClienteDescricao", DbType.String);

                // Rows are inserted in NumPalete order, so the autoincrement NumRegisto follows
                // that order: pending pallets "P1" and "P2" get 1 and 2.
                cmdL.CommandText = "Insert into PaletesDisponiveis (NumPalete, ClienteDescricao) VALUES (@NumPalete, @ClienteDescricao)";
                while(dr.Read())
                {
                    cmdL.Parameters["@NumPalete"].Value = dr["NumPalete"];
                    cmdL.Parameters["@ClienteDescricao"].Value = dr["ClienteDescricao"];
                    cmdL.ExecuteNonQuery();
                }
                // The reader is closed before the connection, and the connection before the file
                // is read.
                dr.Close();
                dr.Dispose();

                connSQL.Close();
                connSQL.Dispose();


                cmdL.Dispose();
                connLite.Close();
                connLite.Dispose();

                // text is reset so it ends up holding only the encoded file.
                text = "";
                byte[] fileBytes;
                FileStream fs = System.IO.File.Open(db_filename, FileMode.Open);
                fileBytes = new byte[fs.Length];
                fs.Read(fileBytes, 0, (int)fs.Length);
                text = System.Convert.ToBase64String(fileBytes);
                fs.Close();

                try
                {
                    System.IO.File.Delete(db_filename);
                }
                catch (Exception)
                {
                }
                break;
            }
            return text;
        }
#endregion

#region QtsPalete
        /// <summary>
        /// Assigns package nemb to pallet npal when the package has no pallet yet, then returns the
        /// pallet's new totals as a Base64 SQLite file with one ContagensPalete row. A package that
        /// is not found returns "exp_Embalagem Inexistente!". A package already on a pallet returns
        /// an "ex1_" message naming that pallet and changes nothing. Failures inside the work are
        /// caught, the file is deleted, and "exp_" plus the message is returned.
        /// </summary>
        public string MontaPalete_AWGestPesa(string i_pp, string i_ser, string i_db, string i_l, string i_p, string npal, string nemb)
        {
            string text = "";

            //Conexão Sql Server
            SqlConnection connSQL = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            {
                connSQL.Open();
            }
            catch (Exception ex)
            {
                text = String.Format("exp_{0}", ex.Message);
                return text;
            }

            string db_filename;
            string connstrLite;
            while (true)
            {
                db_filename = "";
                // Uses the Upd file, whose only table is ContagensPalete.
                connstrLite = CriaDBAWGestPesa_MontaPaletes_Tables_Upd(i_db, i_l, ref db_filename);
                if (connstrLite.StartsWith("exp_"))
                {
                    if (connstrLite.ToLower() == "exp_exists")
                        continue;

                    connSQL.Close();
                    connSQL.Dispose();
                    text = connstrLite;
                    break;
                }

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = connSQL;
                SQLiteConnection connLite = new SQLiteConnection(connstrLite);
                try
                {
                    connLite.Open();
                }
                catch (Exception ex)
                {
                    try
                    {
                        System.IO.File.Delete(db_filename);
                    }
                    catch (Exception)
                    {
                    }
                    text = String.Format("exp_{0}", ex.Message);
                    break;
                }

                SQLiteCommand cmdL = new SQLiteCommand();
                cmdL.Connection = connLite;
                try
                {
                    cmdL.CommandText = "PRAGMA journal_mode = OFF";
                    cmdL.ExecuteNonQuery();
                    cmdL.CommandText = "PRAGMA synchronous = 0";
                    cmdL.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    cmdL.Dispose();
                    connLite.Close();
                    connLite.Dispose();

                    cmd.Dispose();
                    connSQL.Close();
                    connSQL.Dispose();

                    try
                    {
                        System.IO.File.Delete(db_filename);
                    }
                    catch (Exception)
                    {
                    }

                    text = String.Format("exp_{0}", ex.Message);
                    break;
                }


                try
                {
                    StringBuilder sb = new StringBuilder();

                    // First reads the package's current pallet to decide whether it may be
                    // assigned.
                    sb.Append(" Select MovEmbalagens.NumPalete from MovEmbalagens With (NoLock) Where MovEmbalagens.NumEmbalagem=@NumEmbalagem ");
                    bool used = false;
                    string palete = "";
                    
                    // The size of 10 makes SqlClient cut longer input values to 10 characters
                    // before sending them.
                    cmd.Parameters.Add("@NumEmbalagem", SqlDbType.VarChar, 10).Value = nemb;
                    cmd.CommandText = sb.ToString();
                    SqlDataReader dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        // ToString() turns a NULL NumPalete into "", so NULL and blank both count
                        // as free.
                        palete = dr["NumPalete"].ToString();
                        // Because of Trim, a whitespace-only pallet number also counts as free.
                        if (palete.Trim().Length > 0)
                        {
                            used = true;
                        }
                    }
                    else
                    {
                        dr.Close();
                        dr.Dispose();

                        cmdL.Dispose();
                        connLite.Close();
                        connLite.Dispose();

                        connSQL.Close();
                        connSQL.Dispose();

                        try
                        {
                            System.IO.File.Delete(db_filename);
                        }
                        catch (Exception)
                        {
                        }

                        text = String.Format("exp_Embalagem Inexistente!");
                        break;
                    }

                    dr.Close();
                    dr.Dispose();

                    // An assigned package stops here, before any update, so its existing pallet is
                    // kept.
                    if (used)
                    {
                        cmdL.Dispose();
                        connLite.Close();
                        connLite.Dispose();

                        connSQL.Close();
                        connSQL.Dispose();

                        try
                        {
                            System.IO.File.Delete(db_filename);
                        }
                        catch (Exception)
                        {
                        }

                        // The "ex1_" prefix differs from the "exp_" errors, so the caller can tell
                        // a refused assignment from a failure; pallet "0005" gives "ex1_Embalagem
                        // já associada à palete nº 0005!".
                        text = String.Format("ex1_Embalagem já associada à palete nº {0}!", palete);
                        break;
                    }

                    // Cleared so that the update gets only its own two parameters.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@NumEmbalagem", SqlDbType.VarChar, 10).Value = nemb;
                    cmd.Parameters.Add("@NumPalete", SqlDbType.VarChar, 10).Value = npal;
                    // The extra condition NumPalete='' means the update changes nothing if the
                    // package received a pallet between the check above and this statement.
                    cmd.CommandText = "Update MovEmbalagens set NumPalete=@NumPalete where NumEmbalagem=@NumEmbalagem and NumPalete='' ";
                    cmd.ExecuteNonQuery();


                    sb = new StringBuilder();
                    sb.Append(" Select ");
                    sb.Append(" (Select ParamGeral.CasaDecQuant from ParamGeral) as CasaDecQuant,");
                    // An aggregate without GROUP BY always returns exactly one row, so the
                    // following dr.Read() always finds data. With no packages on the pallet, Count
                    // is 0 and IsNull turns each empty Sum into 0. Two packages with PesoBruto
                    // 10.5 and 12.0 give NumEmbalagens 2 and PesoBruto 22.5.
                    sb.Append(" Count(*) as NumEmbalagens "); //int
                    sb.Append(",IsNull(Sum(MovEmbalagens.PesoBruto),0) as PesoBruto "); //decimal
                    sb.Append(",IsNull(Sum(MovEmbalagens.PesoLiquido),0) as PesoLiquido "); //decimal
                    sb.Append(",IsNull(Sum(MovEmbalagens.Tara),0) as Tara "); //decimal
                    sb.Append(",IsNull(Sum(MovEmbalagens.OutUniQuant),0) as OutUniQuant"); //decimal
                    sb.Append(" from MovEmbalagens With (NoLock) ");
                    // The totals are read after the update, so they include the package just
                    // assigned.
                    sb.Append(" Where MovEmbalagens.NumPalete=@NumPalete ");
                    cmd.CommandText = sb.ToString();
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@NumPalete", SqlDbType.VarChar, 10).Value = npal;
                    
                    // cmd still runs on the same connection; the earlier reader was closed above.
                    dr = cmd.ExecuteReader();
                    dr.Read();

                    // cmdL had no parameters before this point, and this insert runs once per
                    // call.
                    cmdL.CommandText = "Insert into ContagensPalete (CasaDecQuant,NumEmbalagens, PesoBruto, PesoLiquido,Tara,OutUniQuant) VALUES (@CasaDecQuant, @NumEmbalagens, @PesoBruto, @PesoLiquido,@Tara,@OutUniQuant) ";
                    cmdL.Parameters.Add("@CasaDecQuant",DbType.Decimal).Value = dr["CasaDecQuant"];
                    cmdL.Parameters.Add("@NumEmbalagens",DbType.Decimal).Value = dr["NumEmbalagens"];
                    cmdL.Parameters.Add("@PesoBruto",DbType.Decimal).Value = dr["PesoBruto"];
                    cmdL.Parameters.Add("@PesoLiquido",DbType.Decimal).Value = dr["PesoLiquido"];
                    cmdL.Parameters.Add("@Tara",DbType.Decimal).Value = dr["Tara"];
                    cmdL.Parameters.Add("@OutUniQuant",DbType.Decimal).Value = dr["OutUniQuant"];
                    cmdL.ExecuteNonQuery();

                    dr.Close();
                    dr.Dispose();

                }
                catch (Exception ex)
                {
                    cmdL.Dispose();
                    connLite.Close();
                    connLite.Dispose();

                    cmd.Dispose();
                    connSQL.Close();
                    connSQL.Dispose();

                    try
                    {
                        System.IO.File.Delete(db_filename);
                    }
                    catch (Exception)
                    {
                    }

                    text = String.Format("exp_{0}", ex.Message);
                    break;
                }

                // Success path: close both connections, then read and encode the file.
                connSQL.Close();
                connSQL.Dispose();

                cmdL.Dispose();
                connLite.Close();
                connLite.Dispose();

                // text is reset so that it ends up holding only the encoded file.
                text = "";
                byte[] fileBytes;
                FileStream fs = System.IO.File.Open(db_filename, FileMode.Open);
                fileBytes = new byte[fs.Length];
                fs.Read(fileBytes, 0, (int)fs.Length);
                text = System.Convert.ToBase64String(fileBytes);
                fs.Close();

                try
                {
                    System.IO.File.Delete(db_filename);
                }
                catch (Exception)
                {
                }
                break;
            }
            return text;
        }

        /// <summary>
        /// Computes the same totals as MontaPalete_AWGestPesa for pallet npal without changing any
        /// package. Returns the one-row ContagensPalete file as Base64, or an "exp_" error with the
        /// file deleted.
        /// </summary>
        public string QuantidadesPalete_AWGestPesa(string i_pp, string i_ser, string i_db, string i_l, string i_p, string npal)
        {
            string text = "";

            //Conexão Sql Server
            SqlConnection connSQL = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            {
                connSQL.Open();
            }
            catch (Exception ex)
            {
                text = String.Format("exp_{0}", ex.Message);
                return text;
            }

            string db_filename;
            string connstrLite;
            while (true)
            {
                db_filename = "";
                // Shares the ContagensPalete file layout with MontaPalete_AWGestPesa.
                connstrLite = CriaDBAWGestPesa_MontaPaletes_Tables_Upd(i_db, i_l, ref db_filename);
                if (connstrLite.StartsWith("exp_"))
                {
                    if (connstrLite.ToLower() == "exp_exists")
                        continue;

                    connSQL.Close();
                    connSQL.Dispose();
                    text = connstrLite;
                    break;
                }

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = connSQL;
                SQLiteConnection connLite = new SQLiteConnection(connstrLite);
                try
                {
                    connLite.Open();
                }
                catch (Exception ex)
                {
                    try
                    {
                        System.IO.File.Delete(db_filename);
                    }
                    catch (Exception)
                    {
                    }
                    text = String.Format("exp_{0}", ex.Message);
                    break;
                }

                SQLiteCommand cmdL = new SQLiteCommand();
                cmdL.Connection = connLite;
                try
                {
                    cmdL.CommandText = "PRAGMA journal_mode = OFF";
                    cmdL.ExecuteNonQuery();
                    cmdL.CommandText = "PRAGMA synchronous = 0";
                    cmdL.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    cmdL.Dispose();
                    connLite.Close();
                    connLite.Dispose();

                    cmd.Dispose();
                    connSQL.Close();
                    connSQL.Dispose();

                    try
                    {
                        System.IO.File.Delete(db_filename);
                    }
                    catch (Exception)
                    {
                    }

                    text = String.Format("exp_{0}", ex.Message);
                    break;
                }


                try
                {
                    // The same single-row aggregate as in MontaPalete_AWGestPesa; an unknown or
                    // empty pallet yields a row of zeros, not an error.
                    StringBuilder sb = new StringBuilder();
                    sb.Append(" Select ");
                    sb.Append(" (Select ParamGeral.CasaDecQuant from ParamGeral) as CasaDecQuant,");
                    sb.Append(" Count(*) as NumEmbalagens "); //int
                    sb.Append(",IsNull(Sum(MovEmbalagens.PesoBruto),0) as PesoBruto "); //decimal
                    sb.Append(",IsNull(Sum(MovEmbalagens.PesoLiquido),0) as PesoLiquido "); //decimal
                    sb.Append(",IsNull(Sum(MovEmbalagens.Tara),0) as Tara "); //decimal
                    sb.Append(",IsNull(Sum(MovEmbalagens.OutUniQuant),0) as OutUniQuant"); //decimal
                    sb.Append(" from MovEmbalagens With (NoLock) ");
                    sb.Append(" Where MovEmbalagens.NumPalete=@NumPalete ");
                    cmd.CommandText = sb.ToString();
                    cmd.Parameters.Clear();
                    // npal is sent as varchar(10), so longer values are cut to 10 characters.
                    cmd.Parameters.Add("@NumPalete", SqlDbType.VarChar, 10).Value = npal;

                    SqlDataReader dr = cmd.ExecuteReader();
                    // Always one row, because the query is an aggregate without GROUP BY.
                    dr.Read();

                    cmdL.CommandText = "Insert into ContagensPalete (CasaDecQuant,NumEmbalagens, PesoBruto, PesoLiquido,Tara,OutUniQuant) VALUES (@CasaDecQuant, @NumEmbalagens, @PesoBruto, @PesoLiquido,@Tara,@OutUniQuant) ";
                    cmdL.Parameters.Add("@CasaDecQuant", DbType.Decimal).Value = dr["CasaDecQuant"];
                    cmdL.Parameters.Add("@NumEmbalagens", DbType.Decimal).Value = dr["NumEmbalagens"];
                    cmdL.Parameters.Add("@PesoBruto", DbType.Decimal).Value = dr["PesoBruto"];
                    cmdL.Parameters.Add("@PesoLiquido", DbType.Decimal).Value = dr["PesoLiquido"];
                    cmdL.Parameters.Add("@Tara", DbType.Decimal).Value = dr["Tara"];
                    cmdL.Parameters.Add("@OutUniQuant", DbType.Decimal).Value = dr["OutUniQuant"];
                    cmdL.ExecuteNonQuery();

                    dr.Close();
                    dr.Dispose();

                }
                catch (Exception ex)
                {
                    // Any failure while querying or inserting closes everything, deletes the file
                    // and returns "exp_" plus the message.
                    cmdL.Dispose();
                    connLite.Close();
                    connLite.Dispose();

                    cmd.Dispose();
                    connSQL.Close();
                    connSQL.Dispose();

                    try
                    {
                        System.IO.File.Delete(db_filename);
                    }
                    catch (Exception)
                    {
                    }

                    text = String.Format("exp_{0}", ex.Message);
                    break;
                }

                connSQL.Close();
                connSQL.Dispose();

                cmdL.Dispose();
                connLite.Close();
                connLite.Dispose();

                // text is reset so that it ends up holding only the encoded file.
                text = "";
                byte[] fileBytes;
                // The whole file is read into one array sized from its length, then encoded and
                // deleted.
                FileStream fs = System.IO.File.Open(db_filename, FileMode.Open);
                fileBytes = new byte[fs.Length];
                fs.Read(fileBytes, 0, (int)fs.Length);
                text = System.Convert.ToBase64String(fileBytes);
                fs.Close();

                try
                {
                    System.IO.File.Delete(db_filename);
                }
                catch (System.Exception)
                {
                }
                break;
            }
            return text;
        }
#endregion
    }
}
