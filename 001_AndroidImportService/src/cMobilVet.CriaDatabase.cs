/*
 * Builds a new, empty SQLite database file on the server and creates the full table and index
 * schema for the mobile client's data. The tables cover customers, products, animals, semen,
 * sellers, movement types, document headers and lines, tax tables and configuration. One open
 * connection and one reused command object run every statement in a fixed order, and each table is
 * created before the indexes that name it. No rows are inserted. The output path goes back through
 * the ref parameter as soon as it is known, so the caller can find the file whether the build
 * finishes or stops early.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.ServiceModel;
using System.Web;
using System.Data.SQLite;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO.Compression;

namespace AndroidImportService
{
    public partial class cMobilVet
    {
        /// <summary>
        /// On success this returns the connection string of the new file. If creating the
        /// ProdutosCliente table or its index raises a SQLiteException, it returns exp_ followed by
        /// that exception's message instead. The two results can be told apart because the success
        /// value always starts with Data Source=. An exception from any other statement, or from
        /// creating the file, is not caught here and reaches the caller.
        /// </summary>
        private string CriaDatabaseMobilVet(string v, string s, string db, ref string filecreated)
        {
            // The base directory is joined to the file name with a literal backslash, so the
            // result is always a Windows-style path.
            string serverpath = MainMod.GetServerBasePath();
            // The name has the form {base}\{timestamp}_{db}_{v}.db3, where the timestamp is 19
            // characters and sorts correctly. For example, db ABC and v 7 give a file ending in
            // _ABC_7.db3. The timestamp stops at seconds, so two calls in the same second with the
            // same db and v compute the same path.
            string databasefile = string.Format("{0}\\{1}_{2}_{3}.db3", serverpath, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") , db, v);
            // The ref output is set before the file exists. The caller therefore still gets the
            // path when a later step fails, including the early exp_ return after ProdutosCliente.
            filecreated = databasefile;
            // This same string is the success return value, so the caller can open the new
            // database without rebuilding the path.
            string connectionString = string.Format("Data Source={0};", databasefile);
            // CreateFile makes a zero-length file. SQLite writes the database header when the
            // first schema statement runs on the opened connection.
            SQLiteConnection.CreateFile(databasefile);
            SQLiteConnection cnn = new SQLiteConnection(connectionString);
            cnn.Open();
            SQLiteCommand command = new SQLiteCommand(cnn);
            // With the rollback journal off, the many CREATE statements below run without a
            // journal file per statement. The cost is that a crash or power loss partway through
            // can leave the file incomplete, with nothing to roll back to.
            command.CommandText = "PRAGMA journal_mode = OFF";
            command.ExecuteNonQuery();
            // synchronous 0 means OFF: SQLite hands each write to the operating system without
            // waiting for it to reach the disk, which speeds up the long run of schema statements.
            command.CommandText = "PRAGMA synchronous = 0";
            command.ExecuteNonQuery();
            // Each table's CREATE statement is assembled in a StringBuilder. A new builder is made
            // before every later table so no earlier DDL text carries over into the next command.
            StringBuilder sb = new StringBuilder();

            // Every column except the key is nullable, so a row can be inserted with any subset of
            // fields. No foreign keys are declared, so Cliente and Produto match other tables only
            // by equal text.
            sb.Append("Create Table Movimentos (");
            // integer primary key makes NumRegisto the rowid. autoincrement also ensures a deleted
            // row's number is never handed out again; for this, SQLite keeps a sqlite_sequence
            // table. Every table in this schema opens with this same key.
            sb.Append("NumRegisto integer primary key autoincrement");
            // COLLATE NOCASE makes equality, ordering and any index on the column ignore case for
            // ASCII letters only. For example, 'ab' and 'AB' compare equal, but 'É' and 'é' still
            // differ.
            sb.Append(", Cliente text null COLLATE NOCASE");
            sb.Append(", Animal text null COLLATE NOCASE");
            // Dates are stored as text, so ordering and range tests compare characters. They
            // follow calendar order only when the stored format puts the year first and uses
            // fixed-width fields.
            sb.Append(", Data text null COLLATE NOCASE");
            sb.Append(", Tipo text null COLLATE NOCASE");
            sb.Append(", Semen text null COLLATE NOCASE");
            // SQLite does not enforce the (18,4) size. Any declared type containing DEC gets
            // NUMERIC affinity, so a value is stored as an integer when exact and otherwise as an
            // 8-byte float, with no rounding to four places.
            sb.Append(", Quantidade decimal(18,4) null");
            sb.Append(", ArreQuantidade decimal(18,4) null");
            sb.Append(", Produto text null COLLATE NOCASE");
            sb.Append(", Patologia text null COLLATE NOCASE");
            sb.Append(", Observacao text null COLLATE NOCASE");
            // REAL affinity stores every number here as a float, so a whole value such as 5 is
            // read back as 5.0.
            sb.Append(", Preco real null");
            // PVP has text affinity, so a number written here is kept as a string and compares as
            // text.
            sb.Append(", PVP text null");
            sb.Append(", Armazem text null COLLATE NOCASE");
            sb.Append(", Vendedor text null COLLATE NOCASE");
            sb.Append(", Proforma integer null");
            sb.Append(", GuiaRef text null COLLATE NOCASE");
            sb.Append(", Lote text null COLLATE NOCASE");
            sb.Append(", DataFabrico text null COLLATE NOCASE");
            sb.Append(", DataValidade text null COLLATE NOCASE");
            sb.Append(", Localizacao text null COLLATE NOCASE");
            sb.Append(", Desc1 decimal(18,4) null");
            sb.Append(", Desc2 decimal(18,4) null");
            sb.Append(", Desc3 decimal(18,4) null");
            sb.Append(")");
            command.CommandText = sb.ToString();
            command.ExecuteNonQuery();

            command.CommandText = "CREATE UNIQUE INDEX idx_movimentos0 ON Movimentos (NumRegisto)";
            command.ExecuteNonQuery();
            // This index is not unique, so one customer can have any number of rows. Lookups by
            // Cliente use it under the column's NOCASE collation.
            command.CommandText = "CREATE INDEX idx_movimentos1 ON Movimentos (Cliente)";
            command.ExecuteNonQuery();

            sb = new StringBuilder();
            // The Dec* and Arre* columns are plain nullable integers. The schema accepts any value
            // for them, including negatives, and stores NULL when an insert leaves them out.
            sb.Append("Create Table Clientes (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", Deferencia text null COLLATE NOCASE");
            sb.Append(", Morada text null COLLATE NOCASE");
            sb.Append(", Localidade text null COLLATE NOCASE");
            sb.Append(", CodigoPostal text null COLLATE NOCASE");
            sb.Append(", Contribuinte text null COLLATE NOCASE");
            sb.Append(", Grupo text null COLLATE NOCASE");
            sb.Append(", Familia text null COLLATE NOCASE");
            sb.Append(", SubFamilia text null COLLATE NOCASE");

            sb.Append(", Situacao text null COLLATE NOCASE");
            sb.Append(", Telefone text null COLLATE NOCASE");
            sb.Append(", Telemovel text null COLLATE NOCASE");
            sb.Append(", Fax text null COLLATE NOCASE");
            sb.Append(", Email text null COLLATE NOCASE");
            sb.Append(", LimiteCredito decimal(18,4) null");
            sb.Append(", Desconto1 decimal(18,4) null");
            sb.Append(", Desconto2 decimal(18,4) null");
            sb.Append(", Desconto3 decimal(18,4) null");
            sb.Append(", Precario text null COLLATE NOCASE");
            sb.Append(", Saldo decimal(18,4) null");
            sb.Append(", NumSercla text null COLLATE NOCASE");
            sb.Append(", DecValor integer null");
            sb.Append(", DecDesc integer null");
            sb.Append(", DecIva integer null");
            sb.Append(", DecMerLin integer null");
            sb.Append(", DecDescLin integer null");
            sb.Append(", DecIvaLin integer null");
            sb.Append(", DecMerGeral integer null");
            sb.Append(", DecDescGeral integer null");
            sb.Append(", DecIvaGeral integer null");
            sb.Append(", DecTotalGeral integer null");
            sb.Append(", ArreValor integer null");
            sb.Append(", ArreDesc integer null");
            sb.Append(", ArreIva integer null");
            sb.Append(", ArreMerLin integer null");
            sb.Append(", ArreDescLin integer null");
            sb.Append(", ArreIvaLin integer null");
            sb.Append(", ArreMerGeral integer null");
            sb.Append(", ArreDescGeral integer null");
            sb.Append(", ArreIvaGeral integer null");
            sb.Append(", ArreTotalGeral integer null");
            sb.Append(", FormulaIva integer null");
            sb.Append(", Diversos integer null");
            sb.Append(", CodigoPostal_Codigo text null COLLATE NOCASE");
            sb.Append(", CondPag integer null");
            sb.Append(", RGPD integer null");
            sb.Append(", SituacaoCod text null COLLATE NOCASE");
            sb.Append(")");
            command.CommandText = sb.ToString(); 
            command.ExecuteNonQuery();

            command.CommandText = "CREATE UNIQUE INDEX idx_clientes0 ON Clientes (NumRegisto)";
            command.ExecuteNonQuery();
            // Codigo must be unique under NOCASE, so inserting C1 and then c1 fails on the second
            // with a constraint error. SQLite treats NULLs as distinct, so any number of rows may
            // leave Codigo null. The same holds for every other unique Codigo index below.
            command.CommandText = "CREATE UNIQUE INDEX idx_clientes1 ON Clientes (Codigo)";
            command.ExecuteNonQuery();
            // The Descricao index is not unique, so duplicate names are allowed while name
            // searches can still use an index.
            command.CommandText = "CREATE INDEX idx_clientes2 ON Clientes (Descricao)";
            command.ExecuteNonQuery();

            sb = new StringBuilder();
            // Seven price columns and three discount columns sit side by side in each row, so a
            // product row carries every price tier and discount directly, with no child table.
            sb.Append("Create Table Produtos (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", Situacao text null COLLATE NOCASE");
            sb.Append(", Unidade text null COLLATE NOCASE");
            sb.Append(", IvaIncluido text null COLLATE NOCASE");
            sb.Append(", Grupo text null COLLATE NOCASE");
            sb.Append(", Familia text null COLLATE NOCASE");
            sb.Append(", SubFamilia text null COLLATE NOCASE");
            sb.Append(", TabIva text null COLLATE NOCASE");
            sb.Append(", TaxaIva decimal(18,4) null");
            sb.Append(", PrecoVenda1 decimal(18,4) null");
            sb.Append(", PrecoVenda2 decimal(18,4) null");
            sb.Append(", PrecoVenda3 decimal(18,4) null");
            sb.Append(", PrecoVenda4 decimal(18,4) null");
            sb.Append(", PrecoVenda5 decimal(18,4) null");
            sb.Append(", PrecoVenda6 decimal(18,4) null");
            sb.Append(", PrecoVenda7 decimal(18,4) null");
            sb.Append(", UltPrecoCompra decimal(18,4) null");
            sb.Append(", UltPrecoCusto decimal(18,4) null");
            sb.Append(", PrecoMedioCusto decimal(18,4) null");
            sb.Append(", Desconto1 decimal(18,4) null");
            sb.Append(", Desconto2 decimal(18,4) null");
            sb.Append(", Desconto3 decimal(18,4) null");
            sb.Append(", Lote text null COLLATE NOCASE");
            sb.Append(", Referencia text null COLLATE NOCASE");
            sb.Append(", QtyConverteEtiquetas decimal(18,4) null");
            // Stock here has NUMERIC affinity. The per-warehouse Existencia column in
            // ArmazensExistencias is declared text instead.
            sb.Append(", Existencia decimal(18,4) null");
            sb.Append(", ValorImposto decimal(18,4) null");
            sb.Append(", SituacaoCod text null COLLATE NOCASE");
            sb.Append(", FormulaLote integer null");
            sb.Append(", ControlaDataValidade_Fabrico integer null");
            sb.Append(", MandaObsFact integer null");
            sb.Append(", Observa text null COLLATE NOCASE");

            sb.Append(")");
            command.CommandText = sb.ToString(); 
            command.ExecuteNonQuery();

            command.CommandText = "CREATE UNIQUE INDEX idx_produtos0 ON Produtos (NumRegisto)";
            command.ExecuteNonQuery();
            // Product codes must be unique regardless of case, as customer codes are. Nothing ties
            // the Produto columns of other tables to this index, so a line can name a code that is
            // not in this table.
            command.CommandText = "CREATE UNIQUE INDEX idx_produtos1 ON Produtos (Codigo)";
            command.ExecuteNonQuery();
            command.CommandText = "CREATE INDEX idx_produtos2 ON Produtos (Descricao)";
            command.ExecuteNonQuery();

            sb = new StringBuilder();
            // Each line stores its own product description, VAT rate and computed values
            // (Iliquido, Desconto, Iva, Total). A line therefore keeps those figures even if the
            // matching Produtos row later changes.
            sb.Append("Create Table MovProduto (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Tipo text null COLLATE NOCASE");
            sb.Append(", Numero text null COLLATE NOCASE");
            sb.Append(", Ano text null COLLATE NOCASE");
            sb.Append(", Data text null COLLATE NOCASE");
            sb.Append(", Cliente text null COLLATE NOCASE");
            sb.Append(", Vendedor text null COLLATE NOCASE");
            sb.Append(", Armazem text null COLLATE NOCASE");
            sb.Append(", Movimento text null COLLATE NOCASE");
            sb.Append(", NumSanitario_Animal text null COLLATE NOCASE");
            sb.Append(", NumSanitario_Semen text null COLLATE NOCASE");
            sb.Append(", Patologia text null COLLATE NOCASE");
            sb.Append(", Produto text null COLLATE NOCASE");
            sb.Append(", ProdutoDescricao text null COLLATE NOCASE");
            sb.Append(", Quantidade decimal(18,4) null");
            sb.Append(", PVP text null COLLATE NOCASE");
            sb.Append(", Preco decimal(18,4) null");
            sb.Append(", DescontoPer1 decimal(18,4) null");
            sb.Append(", DescontoPer2 decimal(18,4) null");
            sb.Append(", DescontoPer3 decimal(18,4) null");
            sb.Append(", DescontoVal1 decimal(18,4) null");
            sb.Append(", DescontoVal2 decimal(18,4) null");
            sb.Append(", DescontoVal3 decimal(18,4) null");
            sb.Append(", IvaTabela text null COLLATE NOCASE");
            sb.Append(", IvaTaxa decimal(18,4) null");
            sb.Append(", Iliquido decimal(18,4) null");
            sb.Append(", Desconto decimal(18,4) null");
            sb.Append(", Iva decimal(18,4) null");
            sb.Append(", Total decimal(18,4) null");

            sb.Append(", ObsLinha text null COLLATE NOCASE");
            sb.Append(", Integrado text null COLLATE NOCASE");
            sb.Append(", Utilizador text null COLLATE NOCASE");
            sb.Append(", Unidade text null COLLATE NOCASE");
            sb.Append(", DataSys text null COLLATE NOCASE");
            sb.Append(", GuiaRef text null COLLATE NOCASE");
            sb.Append(", Lote text null COLLATE NOCASE");
            sb.Append(", DataFabrico text null COLLATE NOCASE");
            sb.Append(", DataValidade text null COLLATE NOCASE");
            sb.Append(", Localizacao text null COLLATE NOCASE");
            sb.Append(", PrecoAplicado decimal(18,4) null");
            sb.Append(")");
            command.CommandText = sb.ToString();
            command.ExecuteNonQuery();

            command.CommandText = "CREATE UNIQUE INDEX idx_movproduto0 ON MovProduto (NumRegisto)";
            command.ExecuteNonQuery();
            // The index is not unique, so many lines can share one Tipo and Numero. A query
            // filtering on Tipo, on Tipo and Numero, or on all three columns can use it. A query
            // on Data alone cannot, because Data is the last column.
            command.CommandText = "CREATE INDEX idx_movproduto1 ON MovProduto (Tipo, Numero, Data)";
            command.ExecuteNonQuery();

            sb = new StringBuilder();
            // The header holds six numbered copies each of the TabIva, TaxaIva, Iliquido,
            // Desconto, Iva and TabIvaMotivoIse columns, so at most six of each fit in one row.
            // TotalIliquido, TotalDesconto, TotalIva and TotalGeral are stored as separate
            // columns.
            sb.Append("Create Table MovCliente (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Tipo text null COLLATE NOCASE");
            sb.Append(", Numero text null COLLATE NOCASE");
            sb.Append(", Ano text null COLLATE NOCASE");
            sb.Append(", Data text null COLLATE NOCASE");
            sb.Append(", Cliente text null COLLATE NOCASE");
            sb.Append(", ClienteDescricao text null COLLATE NOCASE");
            sb.Append(", Contribuinte text null COLLATE NOCASE");
            sb.Append(", Deferencia text null COLLATE NOCASE");
            sb.Append(", Morada text null COLLATE NOCASE");
            sb.Append(", Localidade text null COLLATE NOCASE");
            sb.Append(", CodigoPostal text null COLLATE NOCASE");
            sb.Append(", Vendedor text null COLLATE NOCASE");
            sb.Append(", Armazem text null COLLATE NOCASE");
            sb.Append(", TabIva1 text null COLLATE NOCASE");
            sb.Append(", TabIva2 text null COLLATE NOCASE");
            sb.Append(", TabIva3 text null COLLATE NOCASE");
            sb.Append(", TabIva4 text null COLLATE NOCASE");
            sb.Append(", TabIva5 text null COLLATE NOCASE");
            sb.Append(", TabIva6 text null COLLATE NOCASE");
            sb.Append(", TaxaIva1 decimal(18,4) null");
            sb.Append(", TaxaIva2 decimal(18,4) null");
            sb.Append(", TaxaIva3 decimal(18,4) null");
            sb.Append(", TaxaIva4 decimal(18,4) null");
            sb.Append(", TaxaIva5 decimal(18,4) null");
            sb.Append(", TaxaIva6 decimal(18,4) null");
            sb.Append(", Iliquido1 decimal(18,4) null");
            sb.Append(", Iliquido2 decimal(18,4) null");
            sb.Append(", Iliquido3 decimal(18,4) null");
            sb.Append(", Iliquido4 decimal(18,4) null");
            sb.Append(", Iliquido5 decimal(18,4) null");
            sb.Append(", Iliquido6 decimal(18,4) null");
            sb.Append(", Desconto1 decimal(18,4) null");
            sb.Append(", Desconto2 decimal(18,4) null");
            sb.Append(", Desconto3 decimal(18,4) null");
            sb.Append(", Desconto4 decimal(18,4) null");
            sb.Append(", Desconto5 decimal(18,4) null");
            sb.Append(", Desconto6 decimal(18,4) null");
            sb.Append(", Iva1 decimal(18,4) null");
            sb.Append(", Iva2 decimal(18,4) null");
            sb.Append(", Iva3 decimal(18,4) null");
            sb.Append(", Iva4 decimal(18,4) null");
            sb.Append(", Iva5 decimal(18,4) null");
            sb.Append(", Iva6 decimal(18,4) null");
            sb.Append(", TabIva1MotivoIse text null COLLATE NOCASE");
            sb.Append(", TabIva2MotivoIse text null COLLATE NOCASE");
            sb.Append(", TabIva3MotivoIse text null COLLATE NOCASE");
            sb.Append(", TabIva4MotivoIse text null COLLATE NOCASE");
            sb.Append(", TabIva5MotivoIse text null COLLATE NOCASE");
            sb.Append(", TabIva6MotivoIse text null COLLATE NOCASE");
            sb.Append(", TotalIliquido decimal(18,4) null");
            sb.Append(", TotalDesconto decimal(18,4) null");
            sb.Append(", TotalIva decimal(18,4) null");
            sb.Append(", TotalGeral decimal(18,4) null");

            // Hash and HashControl are plain nullable columns. Nothing in this schema computes or
            // checks them.
            sb.Append(", Hash text null COLLATE NOCASE");
            sb.Append(", HashControl integer null");
            sb.Append(", NotaCertificacao text null COLLATE NOCASE");
            sb.Append(", CondPag integer null");
            sb.Append(", PagaComo text null COLLATE NOCASE");
            sb.Append(", Integrado text null COLLATE NOCASE");
            sb.Append(", Utilizador text null COLLATE NOCASE");
            sb.Append(", EnviadoECN text null COLLATE NOCASE");
            sb.Append(", EnviadoSQL text null COLLATE NOCASE");
            sb.Append(", DataSys text null COLLATE NOCASE");

            sb.Append(", QRCode text null COLLATE NOCASE");
            sb.Append(", NumDocAT text null COLLATE NOCASE");
            sb.Append(", ATCUD text null COLLATE NOCASE");
            sb.Append(")");
            command.CommandText = sb.ToString();
            command.ExecuteNonQuery();

            command.CommandText = "CREATE UNIQUE INDEX idx_movcliente0 ON MovCliente (NumRegisto)";
            command.ExecuteNonQuery();
            // Only one header may exist per Tipo, Numero and Ano. A second insert with the same
            // three values fails, even if the values differ only in letter case. A row with a null
            // in any of the three columns is not checked against the others.
            command.CommandText = "CREATE UNIQUE INDEX idx_movcliente1 ON MovCliente (Tipo, Numero, Ano)";
            command.ExecuteNonQuery();
            // This second index is not unique and has Data where the unique one has Ano. It serves
            // lookups by type and number that also filter or sort by date.
            command.CommandText = "CREATE INDEX idx_movcliente2 ON MovCliente (Tipo, Numero, Data)";
            command.ExecuteNonQuery();

            sb = new StringBuilder();
            // History lines have no Tipo or Numero. NR_MovPro is a plain integer with no
            // constraint linking it to MovProduto.NumRegisto.
            sb.Append("Create Table MovProdutoHist (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Vendedor text null COLLATE NOCASE");
            sb.Append(", Data text null COLLATE NOCASE");
            sb.Append(", Cliente text null COLLATE NOCASE");
            sb.Append(", Movimento text null COLLATE NOCASE");
            sb.Append(", NumSanitario_Animal text null COLLATE NOCASE");
            sb.Append(", NumSanitario_Semen text null COLLATE NOCASE");
            sb.Append(", Patologia text null COLLATE NOCASE");
            sb.Append(", Produto text null COLLATE NOCASE");
            sb.Append(", ProdutoDescricao text null COLLATE NOCASE");
            sb.Append(", Quantidade decimal(18,4) null");
            sb.Append(", Lote text null COLLATE NOCASE");
            sb.Append(", DataFabrico text null COLLATE NOCASE");
            sb.Append(", DataValidade text null COLLATE NOCASE");
            sb.Append(", Localizacao text null COLLATE NOCASE");
            sb.Append(", Preco decimal(18,4) null");
            sb.Append(", DescontoPer1 decimal(18,4) null");
            sb.Append(", DescontoPer2 decimal(18,4) null");
            sb.Append(", DescontoPer3 decimal(18,4) null");
            sb.Append(", IvaTaxa decimal(18,4) null");
            sb.Append(", DataSys text null COLLATE NOCASE");
            sb.Append(", ObsLinha text null COLLATE NOCASE");
            sb.Append(", NR_MovPro integer null");
            sb.Append(")");
            command.CommandText = sb.ToString();
            command.ExecuteNonQuery();

            command.CommandText = "CREATE UNIQUE INDEX idx_movprodutohist ON MovProdutoHist (NumRegisto)";
            command.ExecuteNonQuery();
            // NumRegisto grows with each insert, so pairing it with NumSanitario_Animal lets one
            // animal's rows be read in insertion order straight from the index.
            command.CommandText = "CREATE INDEX idx_movprodutohist0 ON MovProdutoHist (NumSanitario_Animal,NumRegisto)";
            command.ExecuteNonQuery();
            // Data Desc keeps dates newest-first within each Cliente, Movimento and animal group.
            // A query for the latest entries of that group can read from the front of the index
            // without sorting. Because Data is text, newest-first holds only for a year-first date
            // format.
            command.CommandText = "CREATE INDEX idx_movprodutohist1 ON MovProdutoHist (Cliente, Movimento, NumSanitario_Animal, Data Desc)";
            command.ExecuteNonQuery();

            sb = new StringBuilder();
            // ParaActualizar and ParaCriar have no default, so a row inserted without them holds
            // NULL rather than 0.
            sb.Append("Create Table Animais (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", NumSanitario text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", Tipo text null COLLATE NOCASE");
            sb.Append(", Raca text null COLLATE NOCASE");
            sb.Append(", Activo text null COLLATE NOCASE");
            sb.Append(", ProprietarioActual text null COLLATE NOCASE");
            sb.Append(", DiasQuebraParto integer null");
            sb.Append(", DiasGestacao integer null");
            sb.Append(", ParaActualizar integer null");
            sb.Append(", ParaCriar integer null");
            sb.Append(")");
            command.CommandText = sb.ToString();
            command.ExecuteNonQuery();

            command.CommandText = "CREATE UNIQUE INDEX idx_animais ON Animais (NumRegisto)";
            command.ExecuteNonQuery();
            // This allows only one row per NumSanitario under NOCASE. Rows with a null
            // NumSanitario are not checked against each other.
            command.CommandText = "CREATE UNIQUE INDEX idx_animais0 ON Animais (NumSanitario)";
            command.ExecuteNonQuery();
            command.CommandText = "CREATE INDEX idx_animais1 ON Animais (Tipo)";
            command.ExecuteNonQuery();
            command.CommandText = "CREATE INDEX idx_animais2 ON Animais (Raca)";
            command.ExecuteNonQuery();
            // Tipo and Raca are indexed on their own and together. The pair index serves filters
            // on both columns and also on Tipo alone.
            command.CommandText = "CREATE INDEX idx_animais3 ON Animais (Tipo, Raca)";
            command.ExecuteNonQuery();

            sb = new StringBuilder();
            // The key layout matches Animais, with a unique NumSanitario, plus Fornecedor and
            // Produto code columns and a nullable ParaCriar flag.
            sb.Append("Create Table Semen (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", NumSanitario text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", Tipo text null COLLATE NOCASE");
            sb.Append(", Raca text null COLLATE NOCASE");
            sb.Append(", Activo text null COLLATE NOCASE");
            sb.Append(", Fornecedor text null COLLATE NOCASE");
            sb.Append(", Produto text null COLLATE NOCASE");
            sb.Append(", ParaCriar integer null");
            sb.Append(")");
            command.CommandText = sb.ToString();
            command.ExecuteNonQuery();

            command.CommandText = "CREATE UNIQUE INDEX idx_semen ON Semen (NumRegisto)";
            command.ExecuteNonQuery();
            command.CommandText = "CREATE UNIQUE INDEX idx_semen0 ON Semen (NumSanitario)";
            command.ExecuteNonQuery();

            sb = new StringBuilder();
            // Seller codes must be unique, per the index created after this table.
            sb.Append("Create Table Vendedores (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", ArmazemINS text null COLLATE NOCASE");
            sb.Append(", CodigoInseminador text null COLLATE NOCASE");
            sb.Append(")");
            command.CommandText = sb.ToString();
            command.ExecuteNonQuery();

            command.CommandText = "CREATE UNIQUE INDEX idx_vendedores ON Vendedores (NumRegisto)";
            command.ExecuteNonQuery();
            command.CommandText = "CREATE UNIQUE INDEX idx_vendedores0 ON Vendedores (Codigo)";
            command.ExecuteNonQuery();

            sb = new StringBuilder();
            // UltNumero, UltData and UltHash are text columns. A number stored in UltNumero is
            // kept as a string, so '10' sorts before '9' unless a query casts it.
            sb.Append("Create Table TipoMov (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", UltNumero text null COLLATE NOCASE");
            sb.Append(", AfectaCli text null COLLATE NOCASE");
            sb.Append(", AfectaStk text null COLLATE NOCASE");
            sb.Append(", AfectaCaixa text null COLLATE NOCASE");
            sb.Append(", UltData text null COLLATE NOCASE");
            sb.Append(", UltHash text null COLLATE NOCASE");
            sb.Append(", TipoMovClassifica text null COLLATE NOCASE");
            sb.Append(", Modulo text null COLLATE NOCASE");
            sb.Append(", GuiaTransp text null COLLATE NOCASE");
            sb.Append(", SAFT_DocResumo integer null");
            sb.Append(", AutoFacturacao integer null");
            sb.Append(")");
            command.CommandText = sb.ToString();
            command.ExecuteNonQuery();

            command.CommandText = "CREATE UNIQUE INDEX idx_tipomov ON TipoMov (NumRegisto)";
            command.ExecuteNonQuery();
            // Each movement type code can appear only once.
            command.CommandText = "CREATE UNIQUE INDEX idx_tipomov0 ON TipoMov (Codigo)";
            command.ExecuteNonQuery();

            sb = new StringBuilder();
            // Only one row is allowed per Tipo and Ano, enforced by idx_TabTipoMovSeriesAT1.
            // Anulada, Finalizada and the two Considera_ columns are nullable integers.
            sb.Append("Create Table TabTipoMovSeriesAT (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Tipo text null COLLATE NOCASE");
            sb.Append(", Ano text null COLLATE NOCASE");
            sb.Append(", CodigoValidaAT text null COLLATE NOCASE");
            sb.Append(", DataInicio text null COLLATE NOCASE");
            sb.Append(", SerieComunicada text null COLLATE NOCASE");
            sb.Append(", Anulada integer null");
            sb.Append(", Finalizada integer null");
            sb.Append(", Considera_MB integer null");
            sb.Append(", Considera_IBAN integer null");
            sb.Append(", IBAN text null COLLATE NOCASE");
            sb.Append(")");
            command.CommandText = sb.ToString();
            command.ExecuteNonQuery();

            command.CommandText = "CREATE UNIQUE INDEX idx_TabTipoMovSeriesAT ON TabTipoMovSeriesAT (NumRegisto)";
            command.ExecuteNonQuery();
            command.CommandText = "CREATE UNIQUE INDEX idx_TabTipoMovSeriesAT1 ON TabTipoMovSeriesAT (Tipo, Ano)";
            command.ExecuteNonQuery();

            sb = new StringBuilder();
            // Codigo must be unique. MovCliente.PagaComo is a text column with no constraint
            // against this table.
            sb.Append("Create Table PagaComo (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(")");
            command.CommandText = sb.ToString();
            command.ExecuteNonQuery();

            command.CommandText = "CREATE UNIQUE INDEX idx_pagacomo ON PagaComo (NumRegisto)";
            command.ExecuteNonQuery();
            command.CommandText = "CREATE UNIQUE INDEX idx_pagacomo0 ON PagaComo (Codigo)";
            command.ExecuteNonQuery();

            sb = new StringBuilder();
            // Nothing limits Config to one row; the only index created for it is on NumRegisto.
            sb.Append("Create Table Config (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", NomeEmpresa text null COLLATE NOCASE");
            sb.Append(", Utilizador text null COLLATE NOCASE");
            sb.Append(", Armazem text null COLLATE NOCASE");
            sb.Append(", ArmazemDescricao text null COLLATE NOCASE");
            sb.Append(", VendedorNome text null COLLATE NOCASE");
            sb.Append(", Fornecedor_Contribuinte text null COLLATE NOCASE");
            sb.Append(", Fornecedor_CodigoECN text null COLLATE NOCASE");
            sb.Append(", TabDescontosMandaDataVazia text null COLLATE NOCASE");
            sb.Append(", TipoPreco text null COLLATE NOCASE");
            sb.Append(", Preco text null COLLATE NOCASE");
            sb.Append(", TipoDesconto text null COLLATE NOCASE");
            sb.Append(", Desconto1 text null COLLATE NOCASE");
            sb.Append(", Desconto2 text null COLLATE NOCASE");
            sb.Append(", Desconto3 text null COLLATE NOCASE");
            sb.Append(", DecimaisPreco integer null");
            sb.Append(", DecimaisQuantidade integer null");
            sb.Append(", DecimaisGeral integer null");
            sb.Append(", AlteraPrecos text null COLLATE NOCASE");
            sb.Append(", AlteraDescontos text null COLLATE NOCASE");
            sb.Append(", TipoRec text null COLLATE NOCASE");
            sb.Append(", TipoRec1 text null COLLATE NOCASE");
            sb.Append(", UltNumeroRec text null COLLATE NOCASE");
            sb.Append(", UltNumeroRec1 text null COLLATE NOCASE");
            sb.Append(", MovimentaClientesBloqueados text null COLLATE NOCASE");
            sb.Append(", EmpresaCab1 text null COLLATE NOCASE");
            sb.Append(", EmpresaCab2 text null COLLATE NOCASE");
            sb.Append(", EmpresaCab3 text null COLLATE NOCASE");
            sb.Append(", EmpresaCab4 text null COLLATE NOCASE");
            sb.Append(", EmpresaCab5 text null COLLATE NOCASE");
            sb.Append(", EmpresaCab6 text null COLLATE NOCASE");
            sb.Append(", EmpresaCab7 text null COLLATE NOCASE");
            sb.Append(", PodeLancarZero text null COLLATE NOCASE");
            sb.Append(", FornecedorDefault text null COLLATE NOCASE");
            sb.Append(", ProdutoDefault text null COLLATE NOCASE");
            sb.Append(", SubCentro text null COLLATE NOCASE");
            sb.Append(", UltimaImportacao text null COLLATE NOCASE");
            sb.Append(", UltimaExportacao text null COLLATE NOCASE");
            sb.Append(", UltimaImportacaoECN text null COLLATE NOCASE ");
            sb.Append(", Comando text null COLLATE NOCASE");
            sb.Append(", GuiaRef text null COLLATE NOCASE");
            sb.Append(", VETGuiaRef text null COLLATE NOCASE");
            sb.Append(", TextoPrintPDA text null COLLATE NOCASE");

            sb.Append(", ClassificaRGPD integer null ");

            sb.Append(", QRCode_AnoIniValidaSeries text null COLLATE NOCASE");
            sb.Append(", QRCode_AnoIniQRCode text null COLLATE NOCASE");
            sb.Append(", ContribuinteEmpresa text null COLLATE NOCASE");
            sb.Append(", LastGuiaTipo text null COLLATE NOCASE");
            sb.Append(", LastGuiaNumero text null COLLATE NOCASE");
            sb.Append(", LastGuiaAno text null COLLATE NOCASE");
            sb.Append(", LastGuiaATDocCodeID text null COLLATE NOCASE");

            sb.Append(", AplicaDesc_Insem text null COLLATE NOCASE");
            sb.Append(", AplicaDesc_Vet text null COLLATE NOCASE");

            sb.Append(")");
            command.CommandText = sb.ToString();
            command.ExecuteNonQuery();

            command.CommandText = "CREATE UNIQUE INDEX idx_config ON Config (NumRegisto)";
            command.ExecuteNonQuery();

            sb = new StringBuilder();
            // Holds the Entidade and SubEntidade text values and two nullable integer settings.
            sb.Append("Create Table ConfigSIBS (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Entidade text null COLLATE NOCASE");
            sb.Append(", SubEntidade text null COLLATE NOCASE");
            sb.Append(", CortaNumero integer null");
            sb.Append(", CortaAno integer null");
            sb.Append(")");
            command.CommandText = sb.ToString();
            command.ExecuteNonQuery();

            command.CommandText = "CREATE UNIQUE INDEX idx_ConfigSIBS ON Config (NumRegisto)";
            command.ExecuteNonQuery();

            sb = new StringBuilder();
            // Each row pairs a Cliente code with a Produto code and Grupo, Familia and SubFamilia
            // values. The composite index on Cliente then Produto speeds lookups by customer, or
            // by customer and product, but does not forbid duplicate pairs.
            sb.Append("Create Table ProdutosCliente (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Cliente text null COLLATE NOCASE");
            sb.Append(", Produto text null COLLATE NOCASE");
            sb.Append(", Grupo text null COLLATE NOCASE");
            sb.Append(", Familia text null COLLATE NOCASE");
            sb.Append(", SubFamilia text null COLLATE NOCASE");
            sb.Append(")");
            // Only this table and its index are wrapped in a handler. A SQLiteException here ends
            // the method early. The tables already created stay in the file, and none of the
            // tables after this point exist.
            try
            {
                command.CommandText = sb.ToString();
                command.ExecuteNonQuery();

                command.CommandText = "CREATE INDEX ProdutosCliente0 ON ProdutosCliente (Cliente,Produto)";
                command.ExecuteNonQuery();
            }
            catch (SQLiteException e)
            {
                // The release order, command then connection close then dispose, matches the
                // normal exit at the end of the method.
                command.Dispose();
                cnn.Close();
                cnn.Dispose();
                // The caller gets exp_ followed by the exception's Message text, so it must check
                // for this prefix before using the result as a connection string.
                return string.Format("exp_{0}", e.Message);
            }

            // Existencia is text here, so stock values compare as strings unless a query casts
            // them. For example, '10' sorts before '9'.
            sb = new StringBuilder();
            sb.Append("Create Table ArmazensExistencias (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Produto text null COLLATE NOCASE");
            sb.Append(", Armazem text null COLLATE NOCASE");
            sb.Append(", Existencia text null COLLATE NOCASE");
            sb.Append(", Lote text null COLLATE NOCASE");
            sb.Append(", DataFabrico text null COLLATE NOCASE");
            sb.Append(", DataValidade text null COLLATE NOCASE");
            sb.Append(", Localizacao text null COLLATE NOCASE");
            sb.Append(")");
            command.CommandText = sb.ToString();
            command.ExecuteNonQuery();

            command.CommandText = "CREATE UNIQUE INDEX idx_armazensexistencias ON ArmazensExistencias (NumRegisto)";
            command.ExecuteNonQuery();

            // The index is not unique, so several rows can share a product and warehouse and
            // differ in Lote, the date columns or Localizacao.
            command.CommandText = "CREATE INDEX idx_armazensexistencias0 ON ArmazensExistencias (Produto,Armazem)";
            command.ExecuteNonQuery();

            sb = new StringBuilder();
            // Codigo is indexed but not unique, unlike in Clientes or Produtos, so two VAT rows
            // may share a code.
            sb.Append("Create Table TabIva (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            // The type name decimal (18,4), written with a space, still contains DEC, so Taxa gets
            // NUMERIC affinity like the other decimal columns.
            sb.Append(", Taxa decimal (18,4) null");
            sb.Append(", SAFT_TaxCountryRegion text null COLLATE NOCASE");
            sb.Append(", SAFT_TaxType text null COLLATE NOCASE");
            sb.Append(", SAFT_TaxCode text null COLLATE NOCASE");
            sb.Append(", MotivoIseIva text null COLLATE NOCASE");
            sb.Append(", QRCode_EnquadraIvaNaoSuj integer null");
            sb.Append(")");
            command.CommandText = sb.ToString();
            command.ExecuteNonQuery();

            command.CommandText = "CREATE UNIQUE INDEX idx_TabIva ON TabIva (NumRegisto)";
            command.ExecuteNonQuery();

            command.CommandText = "CREATE INDEX idx_TabIva0 ON TabIva (Codigo)";
            command.ExecuteNonQuery();

            sb = new StringBuilder();
            // Warehouses get only a non-unique Codigo index, so a code may appear more than once.
            sb.Append("Create Table Armazens (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", ClassificacaoIvaIsento text null COLLATE NOCASE");
            sb.Append(")");
            command.CommandText = sb.ToString();
            command.ExecuteNonQuery();

            command.CommandText = "CREATE UNIQUE INDEX idx_Armazens ON Armazens (NumRegisto)";
            command.ExecuteNonQuery();

            command.CommandText = "CREATE INDEX idx_Armazens0 ON Armazens (Codigo)";
            command.ExecuteNonQuery();

            sb = new StringBuilder();
            // Exemption reasons are looked up through a non-unique Codigo index, so duplicate
            // codes are allowed.
            sb.Append("Create Table TabMotivosIseIva (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Mencao text null COLLATE NOCASE");
            sb.Append(", Norma text null COLLATE NOCASE");
            sb.Append(", MotivoOficial text null COLLATE NOCASE");
            sb.Append(")");
            command.CommandText = sb.ToString();
            command.ExecuteNonQuery();

            command.CommandText = "CREATE UNIQUE INDEX idx_TabMotivosIseIva ON TabMotivosIseIva (NumRegisto)";
            command.ExecuteNonQuery();

            command.CommandText = "CREATE INDEX idx_TabMotivosIseIva0 ON TabMotivosIseIva (Codigo)";
            command.ExecuteNonQuery();

            sb = new StringBuilder();
            // Codigo must be unique. Clientes and Produtos each have a SituacaoCod text column
            // with no constraint against this table.
            sb.Append("Create Table TabSituacao (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", Movimenta integer null ");
            sb.Append(", NotaBloqueio integer null ");
            sb.Append(")");
            command.CommandText = sb.ToString();
            command.ExecuteNonQuery();

            command.CommandText = "CREATE UNIQUE INDEX idx_tabsituacao ON TabSituacao (NumRegisto)";
            command.ExecuteNonQuery();
            command.CommandText = "CREATE UNIQUE INDEX idx_tabsituacao0 ON TabSituacao (Codigo)";
            command.ExecuteNonQuery();


            sb = new StringBuilder();
            // This last table gets no index beyond its primary key. The Payment_Timeout_Secs
            // columns are integers that the schema does not range-check.
            sb.Append("Create Table ECU4_EPagamentos_Configura (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Chave text null COLLATE NOCASE");
            sb.Append(", DevolucaoNaEliminacao integer null");
            sb.Append(", Lista_PagaComo text null COLLATE NOCASE");
            sb.Append(", Lista_TipoMov text null COLLATE NOCASE");
            sb.Append(", Payment_Timeout_Secs_IFTP integer null");
            sb.Append(", Payment_Timeout_Secs_SIBS integer null");
            sb.Append(", Provider integer null");
            sb.Append(")");
            command.CommandText = sb.ToString();
            command.ExecuteNonQuery();

            // Reaching this point means every statement succeeded. The command and connection are
            // released before returning, so this method keeps no handle on the file.
            command.Dispose();
            cnn.Close();
            cnn.Dispose();
            return connectionString;
        }

    }
}
