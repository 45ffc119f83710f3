/*
 * Builds empty SQLite database files with fixed table layouts. Each of the two file builders
 * derives a file name from the server base path, the database name, a user id and a timestamp to
 * the second, creates that file and opens one connection. It then runs a fixed sequence of CREATE
 * TABLE and CREATE INDEX statements through a single reused command. Both report success by
 * returning the connection string and failure by returning text that starts with "exp_", and both
 * pass the file path back through a ref parameter. CriaEstruturas_Obras_Nomenclaturas adds two
 * more tables through a command the caller supplies.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Serialization;
using static AndroidImportService.MainMod;

namespace AndroidImportService
{
    public partial class cAUtil
    {
        private string CriaDBAutilTempTransf(string db, string uid, ref string filecreated)
        {
            string path = MainMod.GetServerBasePath();
            // The name is made of the base path, db, uid and the current local time formatted as
            // yyyy_MM_dd_HH_mm_ss. For example, db "Stock" and uid "42" give
            // "<base>\Stock_42_<timestamp>.db3". Two calls with the same db and uid in the same
            // second therefore produce the same name.
            string file = string.Format(@"{0}\{1}_{2}_{3}.db3", path, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));

            // A name collision means a file for this db and uid was already made in this second.
            // The method then returns before creating anything, and filecreated keeps whatever
            // value the caller passed in. A call made in a later second gets a different timestamp
            // and so a different name.
            if (System.IO.File.Exists(file))
            {
                MainMod.Espera(1000);
                return "exp_exists";
            }

            // filecreated is set before any table is built, so the caller learns the path even
            // when a later CREATE fails and the method returns an "exp_" result. The file is not
            // deleted on those failures; it keeps whatever tables were created before the error.
            filecreated = file;

            // Cria BD            
            string sDb = string.Format("Data Source={0};", file);

            // CreateFile writes an empty database file, and the Open call then attaches to it
            // through the connection string built above. These calls sit outside the try blocks,
            // so only SQLiteException from the CREATE statements is turned into an "exp_" result.
            SQLiteConnection.CreateFile(file);
            SQLiteConnection sqlConn = new SQLiteConnection(sDb);
            sqlConn.Open();
            SQLiteCommand cmd = new SQLiteCommand(sqlConn);

            // Turning the rollback journal off and setting synchronous to 0 makes SQLite skip its
            // journal file and its flushes to disk. Building the schema is faster this way, but a
            // crash during the write can leave the file inconsistent. These settings apply to this
            // connection only.
            cmd.CommandText = "PRAGMA journal_mode = OFF";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "PRAGMA synchronous = 0";
            cmd.ExecuteNonQuery();

            // One StringBuilder per table accumulates the DDL text. The builder is replaced before
            // each table, so the statements never run together.
            StringBuilder sb = new StringBuilder();

            sb.Append("create table Configura (");
            // AUTOINCREMENT makes SQLite keep NumRegisto values in its sqlite_sequence table, so
            // numbers keep rising and are not reused after rows are deleted.
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(",Comando text null COLLATE NOCASE");
            sb.Append(")");
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                // Every failure branch disposes the command and closes and disposes the connection
                // before returning, so the file handle is released even though the file stays on
                // disk.
                cmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                // The error is reported as text rather than thrown. For example, a duplicate table
                // name would come back as "exp_" followed by SQLite's "table ... already exists"
                // message.
                return string.Format("exp_{0}", ex.Message);
            }


            // Transferencias entre armazens
            sb = new StringBuilder();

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
            // Quantidade is declared real, so values inserted as text that look like numbers are
            // stored as floating-point numbers under SQLite's REAL affinity.
            sb.Append(",Quantidade real null ");
            sb.Append(",DataSys text null COLLATE NOCASE");
            sb.Append(",Utilizador text null COLLATE NOCASE");
            sb.Append(",Identifica text null COLLATE NOCASE");
            sb.Append(",NumRegistoPI integer null ");
            sb.Append(",SAFT_SerialNumber text null COLLATE NOCASE");
            sb.Append(",UDI text null COLLATE NOCASE");
            sb.Append(")");
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }

            // Doc. carregamento manual das existências...
            sb = new StringBuilder();

            // DocFor and DocCli share most of their columns, including the paired C and D variants
            // of lot, season, sex, reference, model, colour, size and length. DocFor additionally
            // carries supplier, description, price and the MC_ pricing columns.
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
            // COLLATE NOCASE on a real column only matters when a text value is stored and
            // compared there. Numeric values compare as numbers.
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
            sb.Append(", UDI text null COLLATE NOCASE");
            // The MC_ columns are plain nullable reals with no defaults, so rows inserted without
            // them hold NULL, not zero.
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
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }


            sb = new StringBuilder();

            // DocCli has the same paired C and D attribute columns as DocFor, but it names a
            // Cliente instead of a Fornecedor and carries no price or MC_ columns.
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
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }

            sb = new StringBuilder();

            // ProdutosInventario stores both Quantidade and Existencia as reals, and an
            // Inventariado integer, per product, warehouse, location, lot and reference
            // attributes.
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
            sb.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
            sb.Append(", UDI text null COLLATE NOCASE");
            sb.Append(", DispositivoMedic integer null");

            sb.Append(")");
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }

            sb = new StringBuilder();

            // MVO_Movimentos stores every field as nullable NOCASE text apart from the key,
            // including DataValidade, DataSys and Processado. Comparisons on these columns are
            // therefore text comparisons that ignore ASCII case.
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
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }
            
            sb = new StringBuilder();

            // MedicAlteraPrecos holds one row per product and field name (Campo) with the changed
            // price in PrecoAlt. No unique index is created, so several rows for the same product
            // and field can coexist.
            sb.Append("CREATE TABLE MedicAlteraPrecos( ");
            sb.Append("NumRegisto integer primary key autoincrement, ");
            sb.Append("Produto text null COLLATE NOCASE, ");
            sb.Append("Campo text null COLLATE NOCASE, ");
            sb.Append("PrecoAlt real NULL, ");
            sb.Append("Enviado integer NULL ");
            sb.Append(") ");

            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }

            sb = new StringBuilder();

            // TabProdutoLotePreco keys prices by Produto, Lote and Armazem but declares no index
            // on them, so lookups by those columns scan the table.
            sb.Append("CREATE TABLE TabProdutoLotePreco( ");
            sb.Append("NumRegisto integer primary key autoincrement  ");
            sb.Append(",Produto text NULL COLLATE NOCASE ");
            sb.Append(",Lote text NULL COLLATE NOCASE ");
            sb.Append(",PrecoVenda real NULL ");
            sb.Append(",Utilizador text NULL COLLATE NOCASE ");
            sb.Append(",DataSys text NULL COLLATE NOCASE ");
            sb.Append(",Act_Activa integer null ");
            sb.Append(",Act_PVP1 real NULL ");
            sb.Append(",Act_PVP2 real NULL ");
            sb.Append(",Act_PVP3 real NULL ");
            sb.Append(",Act_PVP4 real NULL ");
            sb.Append(",Act_PVP5 real NULL ");
            sb.Append(",Act_PVP6 real NULL ");
            sb.Append(",Act_PVP7 real NULL ");
            sb.Append(",Act_PrecoVendaArm real NULL ");
            sb.Append(",Act_PrecoVendaArmPVP real NULL ");
            sb.Append(",Act_PrecoVendaArmPVPMax real NULL ");
            sb.Append(",Armazem text null COLLATE NOCASE ");
            sb.Append(")  ");
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }
            
            // Success path: the command and connection are released before returning, so the
            // caller opens its own connection with the returned string.
            cmd.Dispose();
            sqlConn.Close();
            sqlConn.Dispose();

            // The returned value is the connection string, not the file path; the path is
            // available separately through filecreated.
            return sDb;
        }

        private string CriaDBAUtilTransf(string db, string uid, ref string filecreated)
        {
            string path = MainMod.GetServerBasePath();
            string file = string.Format(@"{0}\{1}_{2}_{3}.db3", path, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));

            // As in the other builder, a name already in use returns "exp_exists" after calling
            // MainMod.Espera(1000), and nothing is created.
            if (System.IO.File.Exists(file))
            {
                MainMod.Espera(1000);
                return "exp_exists";
            }

            filecreated = file;

            // Cria BD            
            string sDb = string.Format("Data Source={0};", file);

            // CreateFile and Open run outside the try blocks, so exceptions they raise propagate
            // to the caller instead of becoming an "exp_" string.
            SQLiteConnection.CreateFile(file);
            SQLiteConnection sqlConn = new SQLiteConnection(sDb);
            sqlConn.Open();
            SQLiteCommand cmd = new SQLiteCommand(sqlConn);

            cmd.CommandText = "PRAGMA journal_mode = OFF";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "PRAGMA synchronous = 0";
            cmd.ExecuteNonQuery();


            StringBuilder sb = new StringBuilder();

            // Produtos holds the product catalogue with seven sale prices and the purchase and
            // sale VAT rates. Lote, Referencia and Medic are integers here, whereas Produto below
            // stores Referencia as text.
            sb.Append("Create Table Produtos (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", DescricaoAgeMar text null COLLATE NOCASE");
            sb.Append(", Situacao text null COLLATE NOCASE");
            sb.Append(", Grupo text null COLLATE NOCASE");
            sb.Append(", Familia text null COLLATE NOCASE");
            sb.Append(", SubFamilia text null COLLATE NOCASE");
            sb.Append(", UnidadeCompra text null COLLATE NOCASE");
            sb.Append(", UnidadeVenda text null COLLATE NOCASE");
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
            sb.Append(", UltPrecoCompra real null");
            sb.Append(", UltPrecoCusto real null");
            sb.Append(", PrecoMedioCusto real null");

            sb.Append(")");
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
                // The unique index on Codigo uses the column's NOCASE collation. Inserting "ab1"
                // after "AB1" therefore fails as a duplicate, while any number of rows with a NULL
                // Codigo are accepted.
                cmd.CommandText = "CREATE UNIQUE INDEX Produtos0 ON Produtos (Codigo)";
                cmd.ExecuteNonQuery();
                // This statement shares a try block with the table creation, so if the table or
                // either index fails, the method returns without creating the rest.
                cmd.CommandText = "CREATE INDEX Produtos1 ON Produtos (Descricao)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }


            sb = new StringBuilder();

            // Produto carries per-product display and pricing data, including a BLOB Foto column
            // for image bytes and flags for lot formula, expiry or manufacture date control and
            // VAT inclusion.
            sb.Append("Create Table Produto (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", DescricaoAgeMar text null COLLATE NOCASE");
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
            sb.Append(", UltPrecoCompra real null");
            sb.Append(", UltPrecoCusto real null");
            sb.Append(", PrecoMedioCusto real null");
            sb.Append(")");
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
                cmd.CommandText = "CREATE UNIQUE INDEX Produto0 ON Produto (NumRegisto)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }


            // Armazens
            sb = new StringBuilder();
            // In Armazens, NumRegisto is a plain nullable integer, not a rowid alias, so the
            // inserting code must supply its values.
            sb.Append("Create Table Armazens (");
            sb.Append("NumRegisto integer null");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", Existencia real null");
            sb.Append(")");

            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
                // The unique index makes a second row with the same non-NULL NumRegisto fail on
                // insert. NULL values are not treated as equal, so they may repeat.
                cmd.CommandText = "CREATE UNIQUE INDEX Armazens0 ON Armazens (NumRegisto)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }


            // Lotes
            sb = new StringBuilder();
            // Lotes records stock (Existencia) per warehouse, lot and location, with manufacture
            // and expiry dates kept as text.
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
                // NumRegisto is already the autoincrement primary key, and this unique index
                // repeats that constraint under the name Lotes1.
                cmd.CommandText = "CREATE UNIQUE INDEX Lotes1 ON Lotes (NumRegisto)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }


            // Referencias
            sb = new StringBuilder();
            // Referencias holds stock per combination of location, warehouse and the reference
            // attributes (season, sex, reference, model, colour, size, length, supplier).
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
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }


            sb = new StringBuilder();
            // ProdutosImpostos holds the tax entries attached to a product, with three factors,
            // incidence flags and seven conversion values matching the seven sale prices.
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
            // The declared type datetime gives this DataSys column NUMERIC affinity, unlike the
            // text DataSys columns elsewhere. A value such as "20" would therefore be stored as
            // the integer 20 rather than as text.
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
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
                // This index is not unique, so a product can have several tax rows. It speeds up
                // lookups of all rows for one Produto.
                cmd.CommandText = "CREATE INDEX ProdutosImpostos1 ON ProdutosImpostos (Produto)";
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                cmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }

            // Command and connection are released here; the database holds only empty tables and
            // indexes at this point.
            cmd.Dispose();
            sqlConn.Close();
            sqlConn.Dispose();

            return sDb;
        }
        /// <summary>
        /// Adds ObrasProdutosAcabados and Nomenclatura to a database whose command the caller
        /// already owns. It neither opens nor closes anything, so the caller keeps responsibility
        /// for disposing the command and its connection. It returns "" on success and "exp_" plus
        /// the SQLite message on failure.
        /// </summary>
        private string CriaEstruturas_Obras_Nomenclaturas(SQLiteCommand cmd)
        {
            // Obras Produtos Acab
            StringBuilder sb = new StringBuilder();
            sb.Append("Create Table ObrasProdutosAcabados (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", NumObra text null COLLATE NOCASE");
            sb.Append(", ProdutoAcabado text null COLLATE NOCASE");
            sb.Append(", Quantidade real null ");
            sb.Append(")");
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                // On failure the command is left open for the caller. If Nomenclatura fails,
                // ObrasProdutosAcabados has already been created and stays in place.
                return string.Format("exp_{0}", ex.Message);
            }

            // Nomenclatura
            sb = new StringBuilder();
            // Nomenclatura links a finished product (ProdutoAcabado) to its raw-material product
            // (ProdutoPrima) with a quantity, warehouse, price and factor columns. No index is
            // created on either product column.
            sb.Append("Create Table Nomenclatura (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", ProdutoAcabado text null COLLATE NOCASE");
            sb.Append(", ProdutoPrima text null COLLATE NOCASE");
            sb.Append(", DescProdutoPrima text null COLLATE NOCASE");
            sb.Append(", Quantidade real null");
            sb.Append(", Armazem text null COLLATE NOCASE");
            sb.Append(", Observa text null COLLATE NOCASE");
            sb.Append(", DescProdutoAcabado text null COLLATE NOCASE");
            sb.Append(", Fixa integer null");
            sb.Append(", ConfPassa integer null");
            sb.Append(", Precario text null COLLATE NOCASE");
            sb.Append(", Preco real null");
            sb.Append(", FactorFormula text null COLLATE NOCASE");
            sb.Append(", Factor integer null");
            sb.Append(", AplicaRestauracao integer null");
            sb.Append(", ProdutoAcabadoPreco real null");
            sb.Append(", CtrlQuantidades integer null");
            sb.Append(")");
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }

            // An empty string signals success here, unlike the file builders, which return a
            // connection string on success.
            return "";
        }
    }
}
