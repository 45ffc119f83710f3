/*
 * Builds the tables of a local SQLite product database and copies product rows from SQL Server
 * into it. The table builders take either a SQLite connection or a command supplied by the caller,
 * and each runs its CREATE statements one after another. Produtos_InsertRegistos needs the
 * Produtos table to exist with the columns that Produtos_CriaTab creates, so creation must come
 * first. The methods handle errors differently. ProdutosInventario_CriaEstruturas returns an
 * "exp_" message and closes the connection. CriaStruc_ProdutosInventarioTabelas ignores SQLite
 * errors. The remaining methods rethrow.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Text;
using System.IO.Compression;


namespace AndroidImportService
{
    public partial class cAUtil
    {        
        #region InventarioPorZonas


        /// <summary>
        /// Creates ProdutosInventario with five indexes, then SacoNumSerie with one index, on the
        /// caller's connection. It returns "" on success. On the first SQLiteException it returns
        /// "exp_" plus the exception message instead of throwing. No statement uses IF NOT EXISTS,
        /// so a second call on the same database fails at the first CREATE TABLE and returns an
        /// "exp_" string. The connection is closed and disposed on that failure path, so the caller
        /// must not use it afterwards; the ref parameter is never reassigned.
        /// </summary>
        public string ProdutosInventario_CriaEstruturas(ref System.Data.SQLite.SQLiteConnection conn)
        {
            // The whole column list is built as one CREATE TABLE statement. Text columns use
            // COLLATE NOCASE, so comparisons and indexed lookups on them ignore ASCII letter case,
            // for example 'abc' equals 'ABC'.
            System.Text.StringBuilder strbld = new System.Text.StringBuilder();
            strbld.Append("Create Table ProdutosInventario (");
            strbld.Append("NumRegisto integer primary key autoincrement");
            strbld.Append(", Codigo text null COLLATE NOCASE");
            strbld.Append(", CodigoBarras text null COLLATE NOCASE");
            strbld.Append(", IvaTabVenda text null COLLATE NOCASE");
            strbld.Append(", IvaTabCompra text null COLLATE NOCASE");
            strbld.Append(", Descricao text null COLLATE NOCASE");
            strbld.Append(", TipoProduto text null COLLATE NOCASE");
            strbld.Append(", Grupo text null COLLATE NOCASE");
            strbld.Append(", Familia text null COLLATE NOCASE");
            strbld.Append(", Subfamilia text null COLLATE NOCASE");
            strbld.Append(", Armazem text null COLLATE NOCASE");
            strbld.Append(", Localizacao text null COLLATE NOCASE");
            strbld.Append(", Lote text null COLLATE NOCASE");
            strbld.Append(", Estacao text null COLLATE NOCASE");
            strbld.Append(", Sexo text null COLLATE NOCASE");
            strbld.Append(", Referencia text null COLLATE NOCASE");
            strbld.Append(", Modelo text null COLLATE NOCASE");
            strbld.Append(", Cor text null COLLATE NOCASE");
            strbld.Append(", Tamanho text null COLLATE NOCASE");
            strbld.Append(", Comprimento text null COLLATE NOCASE");
            strbld.Append(", Fornecedor text null COLLATE NOCASE");
            // Quantidade and Existencia are real, so quantities can hold fractions such as 2.5.
            strbld.Append(", Quantidade real null ");
            strbld.Append(", Existencia real null ");
            strbld.Append(", Inventariado integer null ");
            strbld.Append(", CtrlExist integer null ");
            strbld.Append(", OutUnidades integer NULL");
            strbld.Append(", OutUniCod text null COLLATE NOCASE");
            strbld.Append(", Identifica text null COLLATE NOCASE");
            strbld.Append(", DataSys text null COLLATE NOCASE");
            strbld.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
            strbld.Append(", UDI text null COLLATE NOCASE");
            strbld.Append(", DispositivoMedic integer null");
            strbld.Append(", DispositivoMedicRepeteSerie integer null");
            strbld.Append(")");

            // This one command is reused for every statement in the method and disposed on every
            // return path shown below.
            SQLiteCommand cmdLite = new SQLiteCommand();
            cmdLite.Connection = conn;
            try
            {
                // The statements run one at a time with no transaction. If an index fails, the
                // table created just before it stays in the database.
                cmdLite.CommandText = strbld.ToString();
                cmdLite.ExecuteNonQuery();
                // These indexes cover Codigo, Armazem, Grupo, Familia and Subfamilia. None of them
                // is unique, so the same product code may appear on several rows of this table,
                // unlike Produtos.
                cmdLite.CommandText = "CREATE INDEX ProdutosInventario0 ON ProdutosInventario (Codigo)";
                cmdLite.ExecuteNonQuery();
                cmdLite.CommandText = "CREATE INDEX ProdutosInventario1 ON ProdutosInventario (Armazem)";
                cmdLite.ExecuteNonQuery();
                cmdLite.CommandText = "CREATE INDEX ProdutosInventario2 ON ProdutosInventario (Grupo)";
                cmdLite.ExecuteNonQuery();
                cmdLite.CommandText = "CREATE INDEX ProdutosInventario3 ON ProdutosInventario (Familia)";
                cmdLite.ExecuteNonQuery();
                cmdLite.CommandText = "CREATE INDEX ProdutosInventario4 ON ProdutosInventario (Subfamilia)";
                cmdLite.ExecuteNonQuery();
            }
            catch (SQLiteException exp)
            {
                // Releases the command and closes the caller's connection, then reports the error
                // as a return value rather than an exception.
                cmdLite.Dispose();
                conn.Close();
                conn.Dispose();
                return string.Format("exp_{0}", exp.Message);
            }


            //Sacos Num Serie
            strbld = new System.Text.StringBuilder();
            // This is only reached when ProdutosInventario and all five of its indexes were
            // created.
            strbld.Append("Create Table SacoNumSerie (");
            strbld.Append("NumRegisto integer primary key autoincrement");
            strbld.Append(", Armazem text null COLLATE NOCASE");
            strbld.Append(", Produto text null COLLATE NOCASE");
            strbld.Append(", Lote text null COLLATE NOCASE");
            strbld.Append(", NumSerie  null COLLATE NOCASE");
            strbld.Append(")");
            try
            {
                cmdLite.CommandText = strbld.ToString();
                cmdLite.ExecuteNonQuery();
                // The single composite index serves filters on Armazem alone, on Armazem and
                // Produto, and so on in column order. Filters that skip the leading columns cannot
                // use it.
                cmdLite.CommandText = "CREATE INDEX SacoNumSerie0 ON SacoNumSerie (Armazem, Produto, Lote, NumSerie)";
                cmdLite.ExecuteNonQuery();
            }
            catch (SQLiteException exp)
            {
                cmdLite.Dispose();
                conn.Close();
                conn.Dispose();
                return string.Format("exp_{0}", exp.Message);
            }

            // On success only the command is disposed, and the connection stays open for the
            // caller.
            cmdLite.Dispose();
            return "";
        }
        
        /// <summary>
        /// Creates Produtos and its indexes through the caller's command, overwriting its
        /// CommandText. After a normal return, CommandText holds the last index statement. Any
        /// failure, including a table that already exists, is rethrown unchanged by the bare throw.
        /// </summary>
        public void Produtos_CriaTab(System.Data.SQLite.SQLiteCommand cmd)
        {
            System.Text.StringBuilder strbld = new System.Text.StringBuilder();
            strbld.Append("Create Table Produtos (");
            strbld.Append("NumRegisto integer primary key autoincrement");
            strbld.Append(", Codigo text null COLLATE NOCASE");
            strbld.Append(", Descricao text null COLLATE NOCASE");
            strbld.Append(", DescricaoAgeMar text null COLLATE NOCASE");
            strbld.Append(", Situacao text null COLLATE NOCASE");
            strbld.Append(", Grupo text null COLLATE NOCASE");
            strbld.Append(", Familia text null COLLATE NOCASE");
            strbld.Append(", SubFamilia text null COLLATE NOCASE");
            strbld.Append(", UnidadeCompra text null COLLATE NOCASE");
            strbld.Append(", UnidadeVenda text null COLLATE NOCASE");
            strbld.Append(", PrecoVenda1 real NULL");
            strbld.Append(", PrecoVenda2 real NULL");
            strbld.Append(", PrecoVenda3 real NULL");
            strbld.Append(", PrecoVenda4 real NULL");
            strbld.Append(", PrecoVenda5 real NULL");
            strbld.Append(", PrecoVenda6 real NULL");
            strbld.Append(", PrecoVenda7 real NULL");
            strbld.Append(", IvaTaxaVenda real NULL");
            strbld.Append(", IvaIncluido integer NULL");
            strbld.Append(", FormulaLote integer NULL");
            strbld.Append(", ControlaDataValidade_Fabrico integer NULL");
            strbld.Append(", IvaTaxaCompra real NULL");
            strbld.Append(", Lote integer NULL");
            strbld.Append(", Referencia integer NULL");
            strbld.Append(", Medic integer NULL");
            // Foto holds the photo bytes that Produtos_InsertRegistos copies, rescaled first when
            // they are larger than 50000 bytes.
            strbld.Append(", Foto BLOB null  ");
            strbld.Append(", ListaCtrlExistencia text null COLLATE NOCASE");
            strbld.Append(", CodigoProForneceExterno text null COLLATE NOCASE");
            strbld.Append(", CodigoProForneceLocal text null COLLATE NOCASE");
            strbld.Append(", Observa text null COLLATE NOCASE");
            strbld.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
            strbld.Append(", SAFT_SerialNumberT text null COLLATE NOCASE");
            strbld.Append(", Movimenta integer null");
            strbld.Append(", ControloMVO integer null");
            strbld.Append(", DispositivoMedic integer null");
            strbld.Append(", DispositivoMedicRepeteSerie integer null");
            strbld.Append(", Medic_AplicaMC integer null");
            strbld.Append(", Medic_AplicaMCF integer null");
            strbld.Append(", Medic_Guarda_MCF integer null");
            strbld.Append(", PrecoVendaArm real NULL");
            strbld.Append(", PrecoVendaArmPVP real NULL");
            strbld.Append(", PrecoVendaArmPVPMax real NULL");
            strbld.Append(", MedicComparticipado text null COLLATE NOCASE");
            strbld.Append(", Servico integer null");
            strbld.Append(", Portes integer null");
            strbld.Append(", ForneceExterno text null COLLATE NOCASE");
            strbld.Append(", UltPrecoCompra real null");
            strbld.Append(", UltPrecoCusto real null");
            strbld.Append(", PrecoMedioCusto real null");
            strbld.Append(", MultiplosUnidade real null");
            strbld.Append(")");

            try
            {
                cmd.CommandText = strbld.ToString();
                cmd.ExecuteNonQuery();
                // The unique index means Produtos holds each Codigo once, and an insert with a
                // repeated code fails. The index uses the column's NOCASE collation, so 'A1' and
                // 'a1' count as the same code.
                cmd.CommandText = "CREATE UNIQUE INDEX Produtos0 ON Produtos (Codigo)";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "CREATE INDEX Produtos1 ON Produtos (Descricao)";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "Create Index IX_Produto_Sit on Produtos (Situacao)";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "Create Index IX_Produto_Grupo on Produtos (Grupo)";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "Create Index IX_Produto_Familia on Produtos (Familia)";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "Create Index IX_Produto_SubFamilia on Produtos (SubFamilia)";
                cmd.ExecuteNonQuery();                
            }
            catch
            {
                throw;
            }
        }


        /// <summary>
        /// Streams products from SQL Server through one SELECT built from the arguments, and
        /// inserts each row into the SQLite Produtos table with one parameterised INSERT. IMG == 1
        /// copies photos. InnerAdic is raw join text, WhereAdic holds extra conditions, distinct
        /// adds DISTINCT, and prodbloq == 0 keeps only rows whose situation has Movimenta = 1. Both
        /// connections must already be open and are left open.
        /// </summary>
        public void Produtos_InsertRegistos(System.Data.SqlClient.SqlConnection connSQL, System.Data.SQLite.SQLiteConnection connLite,
            Int32 IMG, string InnerAdic, string WhereAdic, bool distinct, Int32 prodbloq)
        {
            System.Text.StringBuilder strbld = new System.Text.StringBuilder();
            System.Text.StringBuilder strbldLite = new System.Text.StringBuilder();


            // WhereAdic is spliced after the fixed WHERE clause, so a leading "where" in any
            // letter case is swapped for "and". For example, "where Grupo='A'" becomes " and
            // Grupo='A'". Text that does not start with "where" is appended as is, so it must
            // begin with its own "and"; an empty string adds nothing. A null WhereAdic throws at
            // Trim.
            WhereAdic = WhereAdic.Trim();
            if (WhereAdic.ToLower().StartsWith("where")) { WhereAdic = string.Format(" and {0}", WhereAdic.Substring(5)); }

            strbld.Append("Select ");
            // DISTINCT compares whole selected rows. It removes duplicates produced by InnerAdic
            // joins only where every selected column matches.
            if (distinct) { strbld.Append("distinct "); }
            strbld.AppendLine("TabSituacao.Movimenta, ");
            if (!distinct) { strbld.AppendLine("Produtos.Observa, "); }
            else { strbld.AppendLine("Convert(varchar(8000), Produtos.Observa) as Observa, "); }
            strbld.AppendLine("Produtos.Codigo, Produtos.Descricao, Produtos.DescricaoAgeMar, Produtos.Situacao, Grupo, Familia, SubFamilia, ");
            // Without photos, the Foto column is still selected as an empty string, which keeps
            // the column list the same. The insert loop does not read it in that case.
            if (IMG == 1) { strbld.Append("Produtos.Foto, "); } else { strbld.Append("'' as Foto, "); }
            strbld.AppendLine("Produtos.UnidadeCompra, ");
            strbld.AppendLine("Produtos.UnidadeVenda, Produtos.PrecoVenda1, Produtos.PrecoVenda2, Produtos.PrecoVenda3, Produtos.PrecoVenda4,Produtos.PrecoVenda5,Produtos.PrecoVenda6,Produtos.PrecoVenda7, ");
            strbld.AppendLine("Produtos.IvaTaxaVenda, Produtos.IvaTaxaCompra,Produtos.Lote,Produtos.Referencia,Produtos.CodigoProForneceExterno,Produtos.CodigoProForneceLocal, Produtos.Medic, Produtos.FormulaLote,Produtos.ControlaDataValidade_Fabrico,TabIva.Incluido as IvaIncluido, ");
            strbld.AppendLine("isnull(Produtos.SAFT_SerialNumber,'') as SAFT_SerialNumber , isnull(Produtos.SAFT_SerialNumberT,'') as SAFT_SerialNumberT ");
            strbld.AppendLine(" ,Produtos.ControloMVO, Produtos.DispositivoMedic, Produtos.DispositivoMedicRepeteSerie ");
            strbld.AppendLine(",Produtos.Medic_AplicaMC, Produtos.Medic_AplicaMCF, Produtos.Medic_Guarda_MCF, Produtos.PrecoVendaArm, Produtos.PrecoVendaArmPVP, Produtos.PrecoVendaArmPVPMax, Produtos.MedicComparticipado, IsNull(Produtos.Portes,0) as Portes, IsNull(Produtos.Servico,0) as Servico, Produtos.ForneceExterno ");
            // ListaCtrlExistencia is selected as a constant empty string, and the loop also sets
            // its parameter to "".
            strbld.AppendLine(", Produtos.UltPrecoCompra, Produtos.UltPrecoCusto, Produtos.PrecoMedioCusto, '' as ListaCtrlExistencia, MultiplosUnidade ");
            // The nolock hints on Produtos and TabIva read without waiting for other transactions'
            // locks, so uncommitted rows can be read. TabSituacao has no hint.
            strbld.AppendLine(" From Produtos with (nolock) ");
            strbld.AppendLine(" Left outer join TabIva  with (nolock) on TabIva.Codigo=Produtos.IvaTabVenda ");
            strbld.AppendLine(" Left Outer Join TabSituacao on TabSituacao.Codigo=Produtos.Situacao ");
            // InnerAdic is inserted verbatim between the fixed joins and WHERE, so it must be
            // complete join text or empty. A null value adds only a line break.
            strbld.AppendLine(InnerAdic);
            // This fixed condition gives the optional filters a WHERE clause to attach to with
            // "and". It also drops rows whose NumRegisto is 0 or lower.
            strbld.AppendLine("Where Produtos.NumRegisto>0 ");
            // Although TabSituacao is outer-joined, this filter also drops products whose Situacao
            // has no match there, because their Movimenta is NULL and fails "=1".
            if (prodbloq == 0) { strbld.AppendLine(" and TabSituacao.Movimenta=1 "); }
            strbld.AppendLine(WhereAdic);

            SqlCommand cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;
            cmdSQL.CommandText = strbld.ToString();
            // The SQL Server timeout comes from the shared MainMod.cmdTimeout value.
            cmdSQL.CommandTimeout = MainMod.cmdTimeout;


            // The insert command and all its parameters are set up once. Each row then only
            // changes parameter values before ExecuteNonQuery. Clear has nothing to remove on a
            // new command.
            SQLiteCommand cmdLite = new SQLiteCommand();
            cmdLite.Parameters.Clear();
            cmdLite.Connection = connLite;
            cmdLite.Parameters.Add("@Codigo", DbType.String);
            cmdLite.Parameters.Add("@Descricao", DbType.String);
            cmdLite.Parameters.Add("@DescricaoAgeMar", DbType.String);
            cmdLite.Parameters.Add("@Situacao", DbType.String);
            cmdLite.Parameters.Add("@Grupo", DbType.String);
            cmdLite.Parameters.Add("@Familia", DbType.String);
            cmdLite.Parameters.Add("@SubFamilia", DbType.String);
            cmdLite.Parameters.Add("@UnidadeCompra", DbType.String);
            cmdLite.Parameters.Add("@UnidadeVenda", DbType.String);
            cmdLite.Parameters.Add("@PrecoVenda1", DbType.Decimal);
            cmdLite.Parameters.Add("@PrecoVenda2", DbType.Decimal);
            cmdLite.Parameters.Add("@PrecoVenda3", DbType.Decimal);
            cmdLite.Parameters.Add("@PrecoVenda4", DbType.Decimal);
            cmdLite.Parameters.Add("@PrecoVenda5", DbType.Decimal);
            cmdLite.Parameters.Add("@PrecoVenda6", DbType.Decimal);
            cmdLite.Parameters.Add("@PrecoVenda7", DbType.Decimal);
            cmdLite.Parameters.Add("@IvaTaxaVenda", DbType.Decimal);
            cmdLite.Parameters.Add("@IvaTaxaCompra", DbType.Decimal);
            cmdLite.Parameters.Add("@Lote", DbType.Int32);
            cmdLite.Parameters.Add("@Referencia", DbType.Int32);
            cmdLite.Parameters.Add("@CodigoProForneceExterno", DbType.String);
            cmdLite.Parameters.Add("@CodigoProForneceLocal", DbType.String);
            cmdLite.Parameters.Add("@Medic", DbType.Int32);
            cmdLite.Parameters.Add("@FormulaLote", DbType.Int32);
            cmdLite.Parameters.Add("@ControlaDataValidade_Fabrico", DbType.Int32);
            cmdLite.Parameters.Add("@IvaIncluido", DbType.Int32);
            cmdLite.Parameters.Add("@ListaCtrlExistencia", DbType.String);
            cmdLite.Parameters.Add("@Foto", DbType.Object);
            cmdLite.Parameters.Add("@Observa", DbType.String);
            cmdLite.Parameters.Add("@SAFT_SerialNumber", DbType.String);
            cmdLite.Parameters.Add("@SAFT_SerialNumberT", DbType.String);
            cmdLite.Parameters.Add("@Movimenta", DbType.Int32);
            cmdLite.Parameters.Add("@ControloMVO", DbType.Int32);
            cmdLite.Parameters.Add("@DispositivoMedic", DbType.Int32);
            cmdLite.Parameters.Add("@DispositivoMedicRepeteSerie", DbType.Int32);
            cmdLite.Parameters.Add("@Medic_AplicaMC", DbType.Int32);
            cmdLite.Parameters.Add("@Medic_AplicaMCF", DbType.Int32);
            cmdLite.Parameters.Add("@Medic_Guarda_MCF", DbType.Int32);
            cmdLite.Parameters.Add("@PrecoVendaArm", DbType.Decimal);
            cmdLite.Parameters.Add("@PrecoVendaArmPVP", DbType.Decimal);
            cmdLite.Parameters.Add("@PrecoVendaArmPVPMax", DbType.Decimal);
            cmdLite.Parameters.Add("@MedicComparticipado", DbType.String);
            cmdLite.Parameters.Add("@Portes", DbType.Int32);
            cmdLite.Parameters.Add("@Servico", DbType.Int32);
            cmdLite.Parameters.Add("@ForneceExterno", DbType.String);
            cmdLite.Parameters.Add("@UltPrecoCompra", DbType.Currency);
            cmdLite.Parameters.Add("@UltPrecoCusto", DbType.Currency);
            cmdLite.Parameters.Add("@PrecoMedioCusto", DbType.Currency);
            cmdLite.Parameters.Add("@MultiplosUnidade", DbType.Currency);

            strbldLite.Append("Insert Into Produtos (");
            strbldLite.Append("Codigo, Descricao,DescricaoAgeMar, Situacao, Grupo, Familia, SubFamilia, ");
            strbldLite.Append("UnidadeCompra, ");
            strbldLite.Append("UnidadeVenda, PrecoVenda1, PrecoVenda2, PrecoVenda3, PrecoVenda4, PrecoVenda5, PrecoVenda6, PrecoVenda7, ");
            strbldLite.Append("IvaTaxaVenda, IvaTaxaCompra,Lote,Referencia,CodigoProForneceExterno,CodigoProForneceLocal,Medic,");
            strbldLite.Append("FormulaLote,ControlaDataValidade_Fabrico,IvaIncluido,ListaCtrlExistencia, Foto, Observa, SAFT_SerialNumber, SAFT_SerialNumberT, Movimenta, ");
            strbldLite.Append("ControloMVO, DispositivoMedic, DispositivoMedicRepeteSerie, Medic_AplicaMC, Medic_AplicaMCF, Medic_Guarda_MCF, PrecoVendaArm, PrecoVendaArmPVP, PrecoVendaArmPVPMax, MedicComparticipado, Portes, Servico, ForneceExterno, UltPrecoCompra, UltPrecoCusto, PrecoMedioCusto, MultiplosUnidade ");
            strbldLite.Append(") Values (");
            strbldLite.Append("@Codigo, @Descricao, @DescricaoAgeMar, @Situacao,@Grupo, @Familia, @SubFamilia, ");
            strbldLite.Append("@UnidadeCompra, ");
            strbldLite.Append("@UnidadeVenda, @PrecoVenda1, @PrecoVenda2, @PrecoVenda3, @PrecoVenda4, @PrecoVenda5, @PrecoVenda6, @PrecoVenda7, ");
            strbldLite.Append("@IvaTaxaVenda,  @IvaTaxaCompra, @Lote, @Referencia,@CodigoProForneceExterno,@CodigoProForneceLocal, @Medic, ");
            strbldLite.Append("@FormulaLote,@ControlaDataValidade_Fabrico,@IvaIncluido, @ListaCtrlExistencia, @Foto, @Observa, @SAFT_SerialNumber, @SAFT_SerialNumberT, @Movimenta, ");
            strbldLite.Append("@ControloMVO, @DispositivoMedic, @DispositivoMedicRepeteSerie, @Medic_AplicaMC, @Medic_AplicaMCF, @Medic_Guarda_MCF, @PrecoVendaArm, @PrecoVendaArmPVP, @PrecoVendaArmPVPMax, @MedicComparticipado, @Portes, @Servico, @ForneceExterno, @UltPrecoCompra, @UltPrecoCusto, @PrecoMedioCusto, @MultiplosUnidade ");
            strbldLite.Append(")");
            // The reader is declared outside the try block so that finally can close it, whether
            // the loop ends normally or by exception.
            SqlDataReader reader = null;
            cmdLite.CommandText = strbldLite.ToString();

            try
            {
                // Rows are read and inserted one at a time. This method opens no transaction, so
                // unless the caller started one on connLite, each insert commits on its own, and
                // rows inserted before a failure stay.
                reader = cmdSQL.ExecuteReader();
                while (reader.Read())
                {
                    // Text columns go through ToString, which turns a database NULL into an empty
                    // string. Numeric columns go through MainMod.drdecimal or MainMod.drint
                    // instead.
                    cmdLite.Parameters["@Codigo"].Value = reader["Codigo"].ToString();
                    cmdLite.Parameters["@Descricao"].Value = reader["Descricao"].ToString();
                    cmdLite.Parameters["@DescricaoAgeMar"].Value = reader["DescricaoAgeMar"].ToString();
                    cmdLite.Parameters["@Situacao"].Value = reader["Situacao"].ToString();
                    cmdLite.Parameters["@Grupo"].Value = reader["Grupo"].ToString();
                    cmdLite.Parameters["@Familia"].Value = reader["Familia"].ToString();
                    cmdLite.Parameters["@SubFamilia"].Value = reader["SubFamilia"].ToString();
                    cmdLite.Parameters["@UnidadeCompra"].Value = reader["UnidadeCompra"].ToString();
                    cmdLite.Parameters["@UnidadeVenda"].Value = reader["UnidadeVenda"].ToString();
                    cmdLite.Parameters["@PrecoVenda1"].Value = MainMod.drdecimal(reader["PrecoVenda1"]);
                    cmdLite.Parameters["@PrecoVenda2"].Value = MainMod.drdecimal(reader["PrecoVenda2"]);
                    cmdLite.Parameters["@PrecoVenda3"].Value = MainMod.drdecimal(reader["PrecoVenda3"]);
                    cmdLite.Parameters["@PrecoVenda4"].Value = MainMod.drdecimal(reader["PrecoVenda4"]);
                    cmdLite.Parameters["@PrecoVenda5"].Value = MainMod.drdecimal(reader["PrecoVenda5"]);
                    cmdLite.Parameters["@PrecoVenda6"].Value = MainMod.drdecimal(reader["PrecoVenda6"]);
                    cmdLite.Parameters["@PrecoVenda7"].Value = MainMod.drdecimal(reader["PrecoVenda7"]);
                    cmdLite.Parameters["@IvaTaxaVenda"].Value = MainMod.drdecimal(reader["IvaTaxaVenda"]);
                    cmdLite.Parameters["@IvaTaxaCompra"].Value = MainMod.drdecimal(reader["IvaTaxaCompra"]);
                    cmdLite.Parameters["@Lote"].Value = MainMod.drint(reader["Lote"]);
                    cmdLite.Parameters["@Referencia"].Value = MainMod.drint(reader["Referencia"]);
                    cmdLite.Parameters["@CodigoProForneceExterno"].Value = reader["CodigoProForneceExterno"].ToString();
                    cmdLite.Parameters["@CodigoProForneceLocal"].Value = reader["CodigoProForneceLocal"].ToString();
                    cmdLite.Parameters["@Medic"].Value = MainMod.drint(reader["Medic"]);
                    // These four values are passed straight from the reader, without the drint
                    // conversion used on neighbouring columns, so a NULL reaches SQLite as DBNull.
                    cmdLite.Parameters["@FormulaLote"].Value = reader["FormulaLote"];
                    cmdLite.Parameters["@ControlaDataValidade_Fabrico"].Value = reader["ControlaDataValidade_Fabrico"];
                    cmdLite.Parameters["@IvaIncluido"].Value = reader["IvaIncluido"];
                    cmdLite.Parameters["@Movimenta"].Value = reader["Movimenta"];

                    // When IMG is not 1, @Foto is never assigned in the loop, so the photo value
                    // never comes from the reader.
                    if (IMG == 1)
                    {
                        // Blobs larger than 50000 bytes are decoded, passed to MainMod.ScaleImage
                        // with 320 and 320, re-encoded with ImageToDB, and the scaled image is
                        // then disposed. Smaller blobs are copied as read. For example, a
                        // 120000-byte photo is rescaled, while a 30000-byte one is stored
                        // unchanged.
                        byte[] BytesRead = MainMod.ObjectToByteArray(reader["Foto"]);
                        if (BytesRead.Length > 50000)
                        {
                            System.Drawing.Image newImage = MainMod.ScaleImage(MainMod.BlobToImage(reader["Foto"]), 320, 320);
                            cmdLite.Parameters["@Foto"].Value = MainMod.ImageToDB(newImage);
                            newImage.Dispose();
                        }
                        else { cmdLite.Parameters["@Foto"].Value = reader["Foto"]; }
                    }
                    cmdLite.Parameters["@Observa"].Value = reader["Observa"];
                    cmdLite.Parameters["@SAFT_SerialNumber"].Value = reader["SAFT_SerialNumber"];
                    cmdLite.Parameters["@SAFT_SerialNumberT"].Value = reader["SAFT_SerialNumberT"];
                    //nas listas de ctrl existencia nao interessa o armazem
                    cmdLite.Parameters["@ListaCtrlExistencia"].Value = "";
                    cmdLite.Parameters["@ControloMVO"].Value = MainMod.drint(reader["ControloMVO"]);
                    cmdLite.Parameters["@DispositivoMedic"].Value = MainMod.drint(reader["DispositivoMedic"]);
                    cmdLite.Parameters["@DispositivoMedicRepeteSerie"].Value = MainMod.drint(reader["DispositivoMedicRepeteSerie"]);
                    cmdLite.Parameters["@Medic_AplicaMC"].Value = MainMod.drint(reader["Medic_AplicaMC"]);
                    cmdLite.Parameters["@Medic_AplicaMCF"].Value = MainMod.drint(reader["Medic_AplicaMCF"]);
                    cmdLite.Parameters["@Medic_Guarda_MCF"].Value = MainMod.drint(reader["Medic_Guarda_MCF"]);
                    cmdLite.Parameters["@PrecoVendaArm"].Value = MainMod.drdecimal(reader["PrecoVendaArm"]);
                    cmdLite.Parameters["@PrecoVendaArmPVP"].Value = MainMod.drdecimal(reader["PrecoVendaArmPVP"]);
                    cmdLite.Parameters["@PrecoVendaArmPVPMax"].Value = MainMod.drdecimal(reader["PrecoVendaArmPVPMax"]);
                    cmdLite.Parameters["@MedicComparticipado"].Value = MainMod.drint(reader["MedicComparticipado"]);
                    cmdLite.Parameters["@Portes"].Value = MainMod.drint(reader["Portes"]);
                    cmdLite.Parameters["@Servico"].Value = MainMod.drint(reader["Servico"]);
                    cmdLite.Parameters["@ForneceExterno"].Value = reader["ForneceExterno"].ToString();
                    cmdLite.Parameters["@UltPrecoCompra"].Value = MainMod.drdecimal(reader["UltPrecoCompra"]);
                    cmdLite.Parameters["@UltPrecoCusto"].Value = MainMod.drdecimal(reader["UltPrecoCusto"]);
                    cmdLite.Parameters["@PrecoMedioCusto"].Value = MainMod.drdecimal(reader["PrecoMedioCusto"]);
                    cmdLite.Parameters["@MultiplosUnidade"].Value = MainMod.drdecimal(reader["MultiplosUnidade"]);
                    // One insert runs per source row. With the unique index from Produtos_CriaTab,
                    // a Codigo that repeats in the result throws here and ends the copy, while
                    // earlier rows stay inserted.
                    cmdLite.ExecuteNonQuery();
                }
                // This closes the reader on the normal path. The IsClosed check in finally stops
                // it from being closed a second time.
                reader.Close();

            }
            catch (Exception exp) { throw exp; }
            finally
            {
                // finally runs on both success and failure: it closes the reader if it is still
                // open, then disposes the reader and both commands. The connections belong to the
                // caller and are not touched.
                if (reader != null)
                {
                    if (!reader.IsClosed) { reader.Close(); }
                    reader.Dispose();
                }
                cmdSQL.Dispose();
                cmdLite.Dispose();
            }
        }

        /// <summary>
        /// Creates ProdutosInventarioTabelas and its indexes through the caller's command. Each
        /// statement has its own try block that ignores SQLiteException, so an existing table or
        /// index does not stop the later statements, and the method can run on a database that
        /// already has them. Other exception types still propagate, and CommandText is left holding
        /// the last statement.
        /// </summary>
        private void CriaStruc_ProdutosInventarioTabelas(SQLiteCommand cmd)
        {

            System.Text.StringBuilder strbld = new System.Text.StringBuilder();
            // Rows store a Codigo and Descricao per Tabela value. The indexes below all lead with
            // Tabela, so lookups are served within one Tabela value.
            strbld.Append("create table ProdutosInventarioTabelas (");
            strbld.Append("NumRegisto integer primary key autoincrement");
            strbld.Append(",Tabela text null COLLATE NOCASE");
            strbld.Append(",Codigo text null COLLATE NOCASE");
            strbld.Append(",Descricao text null COLLATE NOCASE");
            strbld.Append(")");
            cmd.CommandText = strbld.ToString();
            try { cmd.ExecuteNonQuery(); }
            catch (SQLiteException) { }

            strbld = new System.Text.StringBuilder();
            strbld.Append("CREATE INDEX idx_ProdutosInventarioTabelas0 ON ProdutosInventarioTabelas (Tabela)");
            cmd.CommandText = strbld.ToString();
            try { cmd.ExecuteNonQuery(); }
            catch (SQLiteException) { }

            strbld = new System.Text.StringBuilder();
            strbld.Append("CREATE INDEX idx_ProdutosInventarioTabelas0 ON ProdutosInventarioTabelas (Tabela, Codigo)");
            cmd.CommandText = strbld.ToString();
            try { cmd.ExecuteNonQuery(); }
            catch (SQLiteException) { }

            strbld = new System.Text.StringBuilder();
            // The index on Tabela and Descricao serves filtering or ordering by description inside
            // one Tabela value. It uses the columns' NOCASE collation, so case does not affect the
            // order.
            strbld.Append("CREATE INDEX idx_ProdutosInventarioTabelas1 ON ProdutosInventarioTabelas (Tabela,descricao)");
            cmd.CommandText = strbld.ToString();
            try { cmd.ExecuteNonQuery(); }
            catch (SQLiteException) { }
        }



        /// <summary>
        /// Creates ProdutosCodigosBarras, where each row links a CodigoBarras to a ProdutoBase,
        /// together with an optional quantity and note. Unlike CriaStruc_ProdutosInventarioTabelas,
        /// any failure here, including a table that already exists, is rethrown to the caller.
        /// </summary>
        public void ProdutosCodBarras_CriaTab(System.Data.SQLite.SQLiteCommand cmd)
        {
            //CodigosBarras
            System.Text.StringBuilder strbld = new System.Text.StringBuilder();
            strbld.Append("Create Table ProdutosCodigosBarras (");
            strbld.Append("NumRegisto integer primary key autoincrement");
            strbld.Append(", ProdutoBase text null COLLATE NOCASE");
            strbld.Append(", CodigoBarras text null COLLATE NOCASE");
            // ActivaQuantidade is stored as an integer and Quantidade as a real, so each barcode
            // row carries its own quantity, fractions included.
            strbld.Append(", ActivaQuantidade integer null");
            strbld.Append(", Quantidade real null");
            strbld.Append(", Observacao text null COLLATE NOCASE");
            strbld.Append(")");
            try
            {
                cmd.CommandText = strbld.ToString();
                cmd.ExecuteNonQuery();
                // The index on CodigoBarras is not unique, so the same barcode may be stored on
                // several rows. Lookups by barcode use it and ignore ASCII letter case.
                cmd.CommandText = "CREATE INDEX ProdutosCodigosBarras0 ON ProdutosCodigosBarras (CodigoBarras)";
                cmd.ExecuteNonQuery();
            }
            catch
            {
                throw;
            }
        }
        #endregion
    }
}
