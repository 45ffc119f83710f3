/*
 * Each of the three private methods creates a new SQLite database file in the server base path,
 * builds a fixed set of tables in it, and returns either its connection string ("Data
 * Source=<path>;") or an error text starting with "exp_". The caller tells the two outcomes apart
 * by that prefix. The file name is built from the database name, the user id and a timestamp to
 * the second. The path goes back through the ref parameter filecreated before any table is made,
 * so the caller knows which file exists even when a later step fails. CriaDBVAutilEtiquetas passes
 * its open connection by ref to Etiquetas_CriaEstruturas and then
 * ProdutosInventario_CriaEstruturas, while the other two methods run their own CREATE statements.
 * Each method closes and disposes the connection before every return that follows opening it.
 */
using System;
using System.Data.OleDb;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.Services;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using HtmlAgilityPack;

namespace AndroidImportService
{
    partial class cVAUtil
    {
        /// <summary>
        /// Builds the labels database. SQL Server work, if any, happens inside
        /// Etiquetas_CriaEstruturas, which receives connSql; the third argument true is passed
        /// through unchanged. It returns the SQLite connection string on success, or the first
        /// non-empty error text from the two structure builders.
        /// </summary>
        private string CriaDBVAutilEtiquetas(SqlConnection connSql, string db, string uid, ref string filecreated)
        {
            string serverpath = MainMod.GetServerBasePath();
            // The stamp uses a 24-hour clock down to seconds, so db "loja" and uid "7" give
            // "<base>\loja_7_<stamp>_etiq.db3". Two requests for the same db and uid within one
            // second produce the same name.
            string dbvaultilfile = string.Format("{0}\\{1}_{2}_{3}_etiq.db3", serverpath, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));

            // On a name collision filecreated is left untouched and nothing is created. The caller
            // gets "exp_exists" after the MainMod.Espera(1000) call, which lets it retry with a
            // later stamp.
            if (File.Exists(dbvaultilfile) == true) { MainMod.Espera(1000); return "exp_exists"; }  // Se por acaso ja exite o ficheiro
            // Set before CreateFile, so the path is reported even if structure creation later
            // returns an error and leaves a partial file behind.
            filecreated = dbvaultilfile;
            string strConnvalvautil = string.Format("Data Source={0};", dbvaultilfile);
            // CreateFile writes an empty database file at the path; the connection opened next
            // works on that file.
            SQLiteConnection.CreateFile(dbvaultilfile);
            SQLiteConnection dbConnVAutil = new SQLiteConnection(strConnvalvautil);
            dbConnVAutil.Open();
            // cria estruturas --------------------------
            string res = this.Etiquetas_CriaEstruturas(ref connSql, ref dbConnVAutil, true);
            // The second step runs only when Etiquetas_CriaEstruturas returned no error text, so
            // its error is kept. The result of the last step that ran decides what is returned.
            if (res.Trim().Length == 0) res = this.ProdutosInventario_CriaEstruturas(ref dbConnVAutil);

            dbConnVAutil.Close();
            dbConnVAutil.Dispose();
            // A result of only whitespace counts as success, because the Trim().Length test treats
            // it the same as an empty string.
            if (res.Trim().Length == 0) return strConnvalvautil; else return res;
        }
        /// <summary>
        /// Builds the temporary transfer database with five tables: Configura,
        /// TransferenciasLocalizacao, DocFor, DocCli and ProdutosInventario. Only their
        /// autoincrement keys are indexed. It stops at the first CREATE that throws a
        /// SQLiteException and returns its message as "exp_&lt;message&gt;".
        /// </summary>
        private string CriaDBVAutilTempTransf(string db, string uid, ref string filecreated)
        {
            string serverpath = MainMod.GetServerBasePath();
            string dbvaultilfile = string.Format("{0}\\{1}_{2}_{3}.db3", serverpath, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
            if (File.Exists(dbvaultilfile) == true) { MainMod.Espera(1000); return "exp_exists"; }  // Se por acaso ja exite o ficheiro

            filecreated = dbvaultilfile;
            string strConnvalvautil = string.Format("Data Source={0};", dbvaultilfile);
            SQLiteConnection.CreateFile(dbvaultilfile);
            SQLiteConnection dbConnVAutil = new SQLiteConnection(strConnvalvautil);
            dbConnVAutil.Open();
            //- Performance
            SQLiteCommand cmd = new SQLiteCommand(dbConnVAutil);
            // Turning the rollback journal off and setting synchronous to 0 means SQLite neither
            // keeps undo data nor waits for the disk after writes. This speeds up bulk loading,
            // but a crash mid-write can leave the file unusable. These two statements sit outside
            // any try block, so a SQLiteException here reaches the caller as an exception, not as
            // "exp_" text.
            cmd.CommandText = "PRAGMA journal_mode = OFF";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "PRAGMA synchronous = 0";
            cmd.ExecuteNonQuery();

            // cria estruturas --------------------------
            //------ Configura
            StringBuilder strsql = new StringBuilder();
            // Configura holds one free-text Comando per row, numbered by the autoincrement key.
            strsql.Append("create table Configura (");
            strsql.Append("NumRegisto integer primary key autoincrement");
            strsql.Append(",Comando text null COLLATE NOCASE");
            strsql.Append(")");
            try
            {
                // Each table follows the same pattern: run the CREATE, and on SQLiteException
                // dispose the command, close and dispose the connection, and return "exp_" plus
                // the message. Tables created before the failure stay in the file named by
                // filecreated.
                cmd.CommandText = strsql.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                dbConnVAutil.Close();
                dbConnVAutil.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            //------TransferenciasLocalizacao
            strsql = new StringBuilder();
            // TransferenciasLocalizacao records moves of quantity between an origin and a
            // destination location. Each row carries the product, the lot-style references Ref0,
            // Ref1 and RefDtValidade, and who made the move (Vendedor, Utilizador).
            strsql.Append("create table TransferenciasLocalizacao (");
            strsql.Append("NumRegisto integer primary key autoincrement");
            // COLLATE NOCASE affects only text comparisons, so on this integer column it matters
            // just if text values are stored in it.
            strsql.Append(",TipoOpcao integer null COLLATE NOCASE");
            strsql.Append(",Produto text null COLLATE NOCASE");
            strsql.Append(",IvaTabVenda text null COLLATE NOCASE");
            strsql.Append(",IvaTabCompra text null COLLATE NOCASE");
            strsql.Append(",LocalizacaoOri text null COLLATE NOCASE");
            strsql.Append(",LocalizacaoDest text null COLLATE NOCASE");
            strsql.Append(",Observacoes text null COLLATE NOCASE");
            strsql.Append(",Vendedor text null COLLATE NOCASE");
            strsql.Append(",Ref0 text null COLLATE NOCASE");
            strsql.Append(",Ref1 text null COLLATE NOCASE");
            strsql.Append(",RefDtValidade text null COLLATE NOCASE");
            // Quantidade is declared real, so values inserted as integers are stored as floating
            // point by SQLite's REAL affinity.
            strsql.Append(",Quantidade real null ");
            strsql.Append(",DataSys text null COLLATE NOCASE");
            strsql.Append(",Utilizador text null COLLATE NOCASE");
            strsql.Append(",Identifica text null COLLATE NOCASE");
            strsql.Append(",NumRegistoPI integer null ");
            strsql.Append(")");
            try
            {
                cmd.CommandText = strsql.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                dbConnVAutil.Close();
                dbConnVAutil.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            //------ DocumentoInterno
            strsql = new StringBuilder();
            // DocFor holds document lines tied to a Fornecedor. Beyond the shared fields it adds
            // DescricaoAgeMar, a Preco and a PrecoAlterado flag column.
            strsql.Append("Create Table DocFor (");
            strsql.Append("NumRegisto integer primary key autoincrement");
            strsql.Append(", Utilizador text null COLLATE NOCASE");
            strsql.Append(", Vendedor text null COLLATE NOCASE");
            strsql.Append(", Fornecedor text null COLLATE NOCASE");
            strsql.Append(", Tipo text null COLLATE NOCASE");
            strsql.Append(", Localizacao text null COLLATE NOCASE");
            strsql.Append(", Produto text null COLLATE NOCASE");
            strsql.Append(", Descricao text null COLLATE NOCASE");
            strsql.Append(", DescricaoAgeMar text null COLLATE NOCASE");
            // The NOCASE collation on a real column has no effect on numeric comparisons.
            strsql.Append(", Quantidade real null COLLATE NOCASE");
            strsql.Append(", Ref0C text null COLLATE NOCASE");
            strsql.Append(", Ref0D text null COLLATE NOCASE");
            strsql.Append(", Ref1C text null COLLATE NOCASE");
            strsql.Append(", Ref1D text null COLLATE NOCASE");
            strsql.Append(", RefDtValidade text null COLLATE NOCASE");
            strsql.Append(", Identifica text null COLLATE NOCASE");
            strsql.Append(", Preco real null");
            strsql.Append(", PrecoAlterado integer null");
            strsql.Append(")");
            try
            {
                cmd.CommandText = strsql.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                dbConnVAutil.Close();
                dbConnVAutil.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            //------ DocumentoInterno
            strsql = new StringBuilder();
            // DocCli has the same layout as DocFor, with Cliente in place of Fornecedor and
            // without DescricaoAgeMar, Preco or PrecoAlterado.
            strsql.Append("Create Table DocCli (");
            strsql.Append("NumRegisto integer primary key autoincrement");
            strsql.Append(", Utilizador text null COLLATE NOCASE");
            strsql.Append(", Vendedor text null COLLATE NOCASE");
            strsql.Append(", Cliente text null COLLATE NOCASE");
            strsql.Append(", Tipo text null COLLATE NOCASE");
            strsql.Append(", Localizacao text null COLLATE NOCASE");
            strsql.Append(", Produto text null COLLATE NOCASE");
            strsql.Append(", Descricao text null COLLATE NOCASE");
            strsql.Append(", Quantidade real null COLLATE NOCASE");
            strsql.Append(", Ref0C text null COLLATE NOCASE");
            strsql.Append(", Ref0D text null COLLATE NOCASE");
            strsql.Append(", Ref1C text null COLLATE NOCASE");
            strsql.Append(", Ref1D text null COLLATE NOCASE");
            strsql.Append(", RefDtValidade text null COLLATE NOCASE");
            strsql.Append(", Identifica text null COLLATE NOCASE");
            strsql.Append(")");
            try
            {
                cmd.CommandText = strsql.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                dbConnVAutil.Close();
                dbConnVAutil.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            //------ ProdutosInventario
            strsql = new StringBuilder();
            // ProdutosInventario keeps both a counted Quantidade and an Existencia, plus an
            // Inventariado integer column. Rows are keyed only by the autoincrement NumRegisto, so
            // the same Codigo may appear more than once.
            strsql.Append("Create Table ProdutosInventario (");
            strsql.Append("NumRegisto integer primary key autoincrement");
            strsql.Append(", Codigo text null COLLATE NOCASE");
            strsql.Append(", CodigoBarras text null COLLATE NOCASE");
            strsql.Append(", IvaTabVenda text null COLLATE NOCASE");
            strsql.Append(", IvaTabCompra text null COLLATE NOCASE");
            strsql.Append(", Descricao text null COLLATE NOCASE");
            strsql.Append(", TipoProduto text null COLLATE NOCASE");
            strsql.Append(", Grupo text null COLLATE NOCASE");
            strsql.Append(", Familia text null COLLATE NOCASE");
            strsql.Append(", Subfamilia text null COLLATE NOCASE");
            strsql.Append(", Localizacao text null COLLATE NOCASE");
            strsql.Append(", Ref0 text null COLLATE NOCASE");
            strsql.Append(", Ref1 text null COLLATE NOCASE");
            strsql.Append(", RefDtValidade text null COLLATE NOCASE");
            strsql.Append(", Quantidade real null ");
            strsql.Append(", Existencia real null ");
            strsql.Append(", Inventariado integer null ");
            strsql.Append(", Identifica text null COLLATE NOCASE");
            strsql.Append(", DataSys text null COLLATE NOCASE");
            strsql.Append(")");
            try
            {
                cmd.CommandText = strsql.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                dbConnVAutil.Close();
                dbConnVAutil.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            // Reached only when all five CREATE statements succeeded; the connection is released
            // before the connection string is handed back.
            cmd.Dispose();
            dbConnVAutil.Close();
            dbConnVAutil.Dispose();
            return strConnvalvautil;
        }
        /// <summary>
        /// Builds the transfer database with product, location, reference and product-tax tables
        /// and their indexes, using the same file naming, collision handling, filecreated reporting
        /// and "exp_" error returns as the temporary variant.
        /// </summary>
        private string CriaDBVAUtilTransf(string db, string uid, ref string filecreated)
        {
            string serverpath = MainMod.GetServerBasePath();
            // The name has no "_etiq" suffix, so it shares its naming pattern with
            // CriaDBVAutilTempTransf. A call to either method for the same db and uid in the same
            // second hits the "exp_exists" branch.
            string dbvaultilfile = string.Format("{0}\\{1}_{2}_{3}.db3", serverpath, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
            if (File.Exists(dbvaultilfile) == true) { MainMod.Espera(1000); return "exp_exists"; }  // Se por acaso ja exite o ficheiro

            filecreated = dbvaultilfile;
            string strConnvalvautil = string.Format("Data Source={0};", dbvaultilfile);
            SQLiteConnection.CreateFile(dbvaultilfile);
            SQLiteConnection dbConnVAutil = new SQLiteConnection(strConnvalvautil);
            dbConnVAutil.Open();
            //- Performance
            SQLiteCommand cmd = new SQLiteCommand(dbConnVAutil);
            // Same speed-over-durability settings as the temporary database, and likewise not
            // wrapped in a try block.
            cmd.CommandText = "PRAGMA journal_mode = OFF";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "PRAGMA synchronous = 0";
            cmd.ExecuteNonQuery();

            // cria estruturas --------------------------
            //------ PRODUTO
            StringBuilder strsql = new StringBuilder();
            // Produtos holds one row per product code, with four sale prices, sale and purchase
            // VAT rates, units and the last and average cost figures.
            strsql.Append("Create Table Produtos (");
            strsql.Append("NumRegisto integer primary key autoincrement");
            strsql.Append(", Codigo text null COLLATE NOCASE");
            strsql.Append(", Descricao text null COLLATE NOCASE");
            strsql.Append(", DescricaoAgeMar text null COLLATE NOCASE");
            strsql.Append(", Situacao text null COLLATE NOCASE");
            strsql.Append(", Grupo text null COLLATE NOCASE");
            strsql.Append(", Familia text null COLLATE NOCASE");
            strsql.Append(", SubFamilia text null COLLATE NOCASE");
            strsql.Append(", UnidadeCompra text null COLLATE NOCASE");
            strsql.Append(", UnidadeVenda text null COLLATE NOCASE");
            strsql.Append(", ControloRef integer null ");
            strsql.Append(", ControloRef_DtValidade text null COLLATE NOCASE");
            strsql.Append(", PrecoVenda1 real NULL");
            strsql.Append(", PrecoVenda2 real NULL");
            strsql.Append(", PrecoVenda3 real NULL");
            strsql.Append(", PrecoVenda4 real NULL");
            strsql.Append(", IvaTaxaVenda real NULL");
            strsql.Append(", IvaTaxaCompra real NULL");
            strsql.Append(", CodigoProForneceExterno text null COLLATE NOCASE");
            strsql.Append(", UltPrecoCompra real null");
            strsql.Append(", UltPrecoCusto real null");
            strsql.Append(", PrecoMedioCusto real null");
            strsql.Append(")");
            try
            {
                cmd.CommandText = strsql.ToString();
                cmd.ExecuteNonQuery();
                // The unique index inherits the column's NOCASE collation, so codes "ab" and "AB"
                // collide and the second insert fails. Several rows with a NULL Codigo are still
                // allowed, because SQLite does not treat NULLs as equal in unique indexes.
                cmd.CommandText = "CREATE UNIQUE INDEX Produtos0 ON Produtos (Codigo)";
                cmd.ExecuteNonQuery();
                // A non-unique index, so many products may share a Descricao.
                cmd.CommandText = "CREATE INDEX Produtos1 ON Produtos (Descricao)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                dbConnVAutil.Close();
                dbConnVAutil.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            //------ PRODUTO
            strsql = new StringBuilder();
            // Produto is a separate table from Produtos. It adds IvaIncluido, TaxaIva, a Foto BLOB
            // for raw image bytes and an Observa text. It has no index on Codigo, so duplicate
            // codes are accepted.
            strsql.Append("Create Table Produto (");
            strsql.Append("NumRegisto integer primary key autoincrement");
            strsql.Append(", Codigo text null COLLATE NOCASE");
            strsql.Append(", Descricao text null COLLATE NOCASE");
            strsql.Append(", DescricaoAgeMar text null COLLATE NOCASE");
            strsql.Append(", PrecoVenda1 real null");
            strsql.Append(", PrecoVenda2 real null");
            strsql.Append(", PrecoVenda3 real null");
            strsql.Append(", PrecoVenda4 real null");
            strsql.Append(", UnidadeVenda text null COLLATE NOCASE");
            strsql.Append(", ControloRef integer null ");
            strsql.Append(", ControloRef_DtValidade text null COLLATE NOCASE");
            strsql.Append(", IvaIncluido integer null");
            strsql.Append(", TaxaIva real null");
            strsql.Append(", Foto BLOB null  ");
            strsql.Append(", Observa text null COLLATE NOCASE");
            strsql.Append(", UltPrecoCompra real null");
            strsql.Append(", UltPrecoCusto real null");
            strsql.Append(", PrecoMedioCusto real null");
            strsql.Append(")");
            try
            {
                cmd.CommandText = strsql.ToString();
                cmd.ExecuteNonQuery();
                // Unique index on NumRegisto, which as the integer primary key already identifies
                // each row.
                cmd.CommandText = "CREATE UNIQUE INDEX Produto0 ON Produto (NumRegisto)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                dbConnVAutil.Close();
                dbConnVAutil.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            //------ LOCALIZACOES
            strsql = new StringBuilder();
            strsql.Append("Create Table Localizacoes (");
            // Unlike the other tables, NumRegisto here is a plain nullable integer and is never
            // assigned by SQLite, so the inserting code must supply it.
            strsql.Append("NumRegisto integer null");  // Recno da tabela original no servidor
            strsql.Append(", Codigo text null COLLATE NOCASE");
            strsql.Append(", Descricao text null COLLATE NOCASE");
            strsql.Append(", Existencia real null");
            strsql.Append(")");
            try
            {
                cmd.CommandText = strsql.ToString();
                cmd.ExecuteNonQuery();
                // The unique index lets each NumRegisto value appear once, so loading the same
                // Localizacoes row twice fails. Rows whose NumRegisto is NULL are not limited by
                // it.
                cmd.CommandText = "CREATE UNIQUE INDEX Localizacoes0 ON Localizacoes (NumRegisto)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                dbConnVAutil.Close();
                dbConnVAutil.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            //------ Referencias
            strsql = new StringBuilder();
            // Referencias stores stock per location and reference combination, with Ref0, Ref1 and
            // RefDtValidade as text and Existencia as a real quantity.
            strsql.Append("Create Table Referencias (");
            strsql.Append("NumRegisto integer primary key autoincrement");
            strsql.Append(", Localizacao text null COLLATE NOCASE");
            strsql.Append(", Ref0 text null COLLATE NOCASE");
            strsql.Append(", Ref1 text null COLLATE NOCASE");
            strsql.Append(", RefDtValidade text null COLLATE NOCASE");
            strsql.Append(", Existencia real null");
            strsql.Append(")");
            try
            {
                cmd.CommandText = strsql.ToString();
                cmd.ExecuteNonQuery();
                cmd.CommandText = "CREATE UNIQUE INDEX Referencias1 ON Referencias (NumRegisto)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                dbConnVAutil.Close();
                dbConnVAutil.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            //------ ProdutosImpostos
            strsql = new StringBuilder();
            // ProdutosImpostos can hold several tax rows per product, because its index on Produto
            // is not unique. Each row carries a value, three factors, incidence flags, four
            // ConvertePV values and a text column for the VAT exemption reason.
            strsql.Append("Create Table ProdutosImpostos (");
            strsql.Append("  NumRegisto integer primary key autoincrement");  // Recno Unico
            strsql.Append(",Produto text null COLLATE NOCASE ");
            strsql.Append(",Codigo text null COLLATE NOCASE ");
            strsql.Append(",ValorUnitario real null ");
            strsql.Append(",Factor1 real null ");
            strsql.Append(",Factor2 real null ");
            strsql.Append(",Factor3 real null ");
            strsql.Append(",Incid_Iliquido integer null ");
            strsql.Append(",Incid_Desconto integer null ");
            strsql.Append(",ValorResulSujeitoIVA integer null ");
            strsql.Append(",Utilizador text null COLLATE NOCASE ");
            // SQLite has no datetime storage class. The declared type gives the column NUMERIC
            // affinity, so the stored form depends on what value the inserting code binds.
            strsql.Append(",DataSys datetime null ");
            strsql.Append(",CalculaPrecoZero integer null ");
            strsql.Append(",ConvertePV1 real null ");
            strsql.Append(",ConvertePV2 real null ");
            strsql.Append(",ConvertePV3 real null ");
            strsql.Append(",ConvertePV4 real null ");
            strsql.Append(",MotivoIseIva text null COLLATE NOCASE ");
            strsql.Append(")");
            try
            {
                cmd.CommandText = strsql.ToString();
                cmd.ExecuteNonQuery();
                // This index speeds up lookups of a product's tax rows by the Produto text,
                // compared without regard to case.
                cmd.CommandText = "CREATE INDEX ProdutosImpostos1 ON ProdutosImpostos (Produto)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                dbConnVAutil.Close();
                dbConnVAutil.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            // Reached only after all five tables and their indexes were created; the caller
            // receives the connection string and opens its own connection to fill the file.
            cmd.Dispose();
            dbConnVAutil.Close();
            dbConnVAutil.Dispose();
            return strConnvalvautil;

        }
    }
}
