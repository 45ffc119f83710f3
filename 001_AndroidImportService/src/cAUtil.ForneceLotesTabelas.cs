/*
 * Copies supplier, lot and product-barcode rows from a SQL Server database into a local SQLite
 * database. The CriaTab methods build the Fornecedores, TabLotes and Obras tables, plus indexes,
 * through a SQLiteCommand the caller passes in. The InsertRegistos methods then read the matching
 * SQL Server table with a caller-extended query and write each row into SQLite through one
 * parameterised insert. A table's CriaTab call must run before its InsertRegistos, because the
 * insert only succeeds if the target SQLite table exists. Table creation errors are rethrown,
 * while index creation errors are ignored.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Data;

namespace AndroidImportService
{
    public partial class cAUtil
    {
        #region --> Cria tabelas SQLite
        /// <summary>
        /// Builds the local Fornecedores table and two lookup indexes. The cmd must already be
        /// bound to an open SQLite connection; only its CommandText is replaced.
        /// </summary>
        public void Fornece_CriaTab(SQLiteCommand cmd)
        {
            StringBuilder sb = new StringBuilder();
            // Every text column is declared COLLATE NOCASE, so equality and ordering on these
            // columns ignore ASCII case. For example, 'abc' matches 'ABC' in a lookup by Codigo.
            sb.Append("create table Fornecedores (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(",Codigo text null COLLATE NOCASE");
            sb.Append(",Descricao text null COLLATE NOCASE");
            sb.Append(",Grupo text null COLLATE NOCASE");
            sb.Append(",Familia text null COLLATE NOCASE");
            sb.Append(",SubFamilia text null COLLATE NOCASE");
            sb.Append(",ParaCriar integer null");
            sb.Append(",Situacao text null COLLATE NOCASE");
            sb.Append(",Movimenta integer null");
            sb.Append(",IvaCaixa integer null");
            sb.Append(",TipoFor text null COLLATE NOCASE");
            sb.Append(")");

            // If the table cannot be created, for example because Fornecedores already exists, the
            // SQLiteException propagates and neither index is attempted.
            cmd.CommandText = sb.ToString();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                throw ex;
            }

            sb = new StringBuilder();
            sb.Append("CREATE INDEX idx_Fornecedores0 ON Fornecedores (Codigo)");
            cmd.CommandText = sb.ToString();
            // Index failures are swallowed by the empty catch blocks. A failure here leaves the
            // table usable, and the second index is still tried.
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {

            }

            sb = new StringBuilder();
            sb.Append("CREATE INDEX idx_Fornecedores1 ON Fornecedores (Descricao)");
            cmd.CommandText = sb.ToString();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {

            }
        }

        /// <summary>
        /// Creates the TabLotes table with no extra indexes. DataValidade and DataFabrico are
        /// stored as text, holding whatever string form the insert supplies.
        /// </summary>
        public void TabLotes_CriaTab(SQLiteCommand cmd)
        {

            StringBuilder sb = new StringBuilder();
            
            sb.Append("Create Table TabLotes (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", DataValidade text null COLLATE NOCASE");
            sb.Append(", DataFabrico text null COLLATE NOCASE");
            sb.Append(", Observa text null COLLATE NOCASE");
            sb.Append(", Produto text null COLLATE NOCASE");
            sb.Append(")");

            // Unlike the other two creators, the CommandText assignment sits inside the try. It
            // cannot throw, so the behaviour is the same: any SQLiteException from the create is
            // rethrown.
            try
            {
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                throw ex;
                
            }
        }


        /// <summary>
        /// Creates the Obras table, with AguardarRequisicao as its only integer column apart from
        /// the key. It then tries two index statements whose failures are both ignored.
        /// </summary>
        public void Obras_CriaTab(SQLiteCommand cmd)
        {

            StringBuilder sb = new StringBuilder();
            sb.Append("Create Table Obras (");
            sb.Append("NumRegisto integer primary key autoincrement");
            sb.Append(", id text null COLLATE NOCASE");
            sb.Append(", Codigo text null COLLATE NOCASE");
            sb.Append(", NumeroDoc text null COLLATE NOCASE");
            sb.Append(", AnoDoc text null COLLATE NOCASE");
            sb.Append(", Descricao text null COLLATE NOCASE");
            sb.Append(", Cliente text null COLLATE NOCASE");
            sb.Append(", DesCliente text null COLLATE NOCASE");
            sb.Append(", DataInicio text null COLLATE NOCASE");
            sb.Append(", Vendedor text null COLLATE NOCASE");
            sb.Append(", TipoObra text null COLLATE NOCASE");
            sb.Append(", Maquina text null COLLATE NOCASE");
            sb.Append(", MaquinaAno text null COLLATE NOCASE");
            sb.Append(", Observacoes text null COLLATE NOCASE");
            sb.Append(", DataPrevista text null COLLATE NOCASE");
            sb.Append(", NumRequisicao text null COLLATE NOCASE");
            sb.Append(", AguardarRequisicao integer null");
            sb.Append(", SyncStatus text null COLLATE NOCASE");
            sb.Append(", Extra text null COLLATE NOCASE");
            sb.Append(", Estado text null COLLATE NOCASE");
            sb.Append(", DataFim text null COLLATE NOCASE");
            sb.Append(", Responsavel text null COLLATE NOCASE");
            sb.Append(")");

            // The create statement runs first. If it fails, the exception leaves the method before
            // either index statement runs.
            cmd.CommandText = sb.ToString();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                throw ex;
            }

            sb = new StringBuilder();
            // NumRegisto is already the integer primary key, so this index adds a second unique
            // structure over the same values.
            sb.Append("CREATE UNIQUE INDEX Obras1 ON Obras (NumRegisto)");
            cmd.CommandText = sb.ToString();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {

            }

            sb = new StringBuilder();
            sb.Append("CREATE INDEX idx_Fornecedores1 ON Fornecedores (Descricao)");
            cmd.CommandText = sb.ToString();
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {

            }
        }
        #endregion

        #region --> Insere Registos
        /// <summary>
        /// Copies suppliers from SQL Server into the SQLite Fornecedores table. innerAdic is
        /// spliced in as extra join text and whereAdic as extra filter text. A null whereAdic
        /// throws NullReferenceException at the Trim call.
        /// </summary>
        public void Fornece_InsertRegistos(SqlConnection connSQL, SQLiteConnection connLite, string whereAdic, string innerAdic)
        {
            // The query already has a Where clause, so a caller filter that begins with "where" is
            // rewritten into an "and" condition. For example, " WHERE Fornece.Grupo='A' " is
            // trimmed, matched case-insensitively, and Substring(5) leaves " Fornece.Grupo='A'",
            // giving "and  Fornece.Grupo='A'". An empty string stays empty and adds only a blank
            // line.
            whereAdic = whereAdic.Trim();
            if (whereAdic.ToLower().StartsWith("where"))
            {
                whereAdic = String.Format("and {0}", whereAdic.Substring(5));
            }

            StringBuilder sb = new StringBuilder();
            StringBuilder sbInsert = new StringBuilder();
            SqlDataReader sqlDr = null;
            SqlCommand sqlCmd = new SqlCommand();
            sqlCmd.Connection = connSQL;

            SQLiteCommand cmdLite = new SQLiteCommand();
            cmdLite.Connection = connLite;


            // distinct collapses identical result rows, which can arise when innerAdic joins a
            // table with several rows per supplier. Movimenta comes from the left outer join and
            // is DBNull when no TabSituacao row matches the supplier's Situacao.
            sb.AppendLine("Select distinct Fornece.Codigo, Fornece.Descricao, Fornece.Grupo, Fornece.Familia, Fornece.SubFamilia,Fornece.Situacao, Fornece.IvaCaixa, TabSituacao.Movimenta, Fornece.TipoFor ");
            sb.AppendLine("From Fornece with (nolock) ");
            sb.AppendLine(" Left Outer Join TabSituacao on TabSituacao.Codigo=Fornece.Situacao ");
            sb.AppendLine(innerAdic);
            sb.AppendLine("Where Fornece.NumRegisto>0 ");
            sb.AppendLine(whereAdic);

            sqlCmd.CommandText = sb.ToString();
            sqlCmd.CommandTimeout = MainMod.cmdTimeout;
            // The parameters are declared once here and only their values change per row. The same
            // command object therefore executes the insert once for each reader row.
            cmdLite.Parameters.Clear();
            cmdLite.Parameters.Add("@Codigo", System.Data.DbType.String);
            cmdLite.Parameters.Add("@Descricao", System.Data.DbType.String);
            cmdLite.Parameters.Add("@Grupo", System.Data.DbType.String);
            cmdLite.Parameters.Add("@Familia", System.Data.DbType.String);
            cmdLite.Parameters.Add("@SubFamilia", System.Data.DbType.String);
            cmdLite.Parameters.Add("@Situacao", System.Data.DbType.String);
            cmdLite.Parameters.Add("@Movimenta", System.Data.DbType.Int32);
            cmdLite.Parameters.Add("@IvaCaixa", System.Data.DbType.Int32);
            cmdLite.Parameters.Add("@TipoFor", System.Data.DbType.String);

            // ParaCriar is written as the literal 0 for every imported row rather than taken from
            // the source. NumRegisto is left to SQLite's autoincrement.
            sbInsert.Append("Insert Into Fornecedores (");
            sbInsert.Append("Codigo, Descricao, Grupo, Familia, SubFamilia, Situacao, ParaCriar, Movimenta, IvaCaixa, TipoFor ");
            sbInsert.Append(") Values (");
            sbInsert.Append("@Codigo, @Descricao, @Grupo, @Familia, @SubFamilia, @Situacao,  0, @Movimenta, @IvaCaixa, @TipoFor ");
            sbInsert.Append(")");
            cmdLite.CommandText = sbInsert.ToString();
            
            try
            {
                // The reader is assigned to the variable declared outside the try so that the
                // finally block can still close it if a row insert throws.
                sqlDr = sqlCmd.ExecuteReader();
                while (sqlDr.Read())
                {
                    try
                    {
                        // DBNull.ToString() returns an empty string, so a NULL text column in SQL
                        // Server arrives in SQLite as '' rather than NULL.
                        cmdLite.Parameters["@Codigo"].Value = sqlDr["Codigo"].ToString();
                        cmdLite.Parameters["@Descricao"].Value = sqlDr["Descricao"].ToString();
                        cmdLite.Parameters["@Grupo"].Value = sqlDr["Grupo"].ToString();
                        cmdLite.Parameters["@Familia"].Value = sqlDr["Familia"].ToString();
                        cmdLite.Parameters["@SubFamilia"].Value = sqlDr["SubFamilia"].ToString();
                        cmdLite.Parameters["@Situacao"].Value = sqlDr["Situacao"].ToString();
                        // Movimenta and IvaCaixa are passed as the raw reader objects, not
                        // converted to strings. A DBNull, such as an unmatched join, is handed to
                        // the Int32 parameter unchanged.
                        cmdLite.Parameters["@Movimenta"].Value = sqlDr["Movimenta"];
                        cmdLite.Parameters["@IvaCaixa"].Value = sqlDr["IvaCaixa"];
                        cmdLite.Parameters["@TipoFor"].Value = sqlDr["TipoFor"].ToString();
                        // Each row is inserted by its own ExecuteNonQuery, and this method opens
                        // no transaction. If a later row fails, the rows already written stay in
                        // SQLite.
                        cmdLite.ExecuteNonQuery();
                       
                    }
                    catch (Exception excep)
                    {
                        throw excep;
                    }
                }
                sqlDr.Close();
            }
            catch (Exception eeee)
            {
                throw eeee;
            }
            finally
            {
                // Cleanup runs on both success and failure. The reader is closed only if still
                // open, since the success path has already closed it.
                sqlCmd.Dispose();
                cmdLite.Dispose();
                if (sqlDr != null)
                {
                    if (!sqlDr.IsClosed) sqlDr.Close();
                    sqlDr.Dispose();
                }
            }
        }
        

        /// <summary>
        /// Copies lot rows from SQL Server's TabLotes into the SQLite TabLotes table. It uses the
        /// same where-to-and rewrite of whereAdic as the supplier import but takes no extra join
        /// text.
        /// </summary>
        public void TabLotes_InsertRegistos(SqlConnection connSQL, SQLiteConnection connLite, string whereAdic)
        {
            whereAdic = whereAdic.Trim();
            if (whereAdic.ToLower().StartsWith("where"))
            {
                whereAdic = String.Format("and {0}", whereAdic.Substring(5));
            }
            
            
            StringBuilder sb = new StringBuilder();
            StringBuilder sbInsert = new StringBuilder();

            // Only the six data columns are read. The SQLite NumRegisto is generated locally, so
            // it need not equal the source NumRegisto.
            sb.AppendLine("Select Codigo,Descricao,DataValidade,DataFabrico,Observa,Produto ");
            sb.AppendLine("From TabLotes with (nolock) ");
            sb.AppendLine("Where NumRegisto>0  ");
            sb.AppendLine(whereAdic);

            SqlCommand sqlCmd = new SqlCommand();
            sqlCmd.Connection = connSQL;
            
            SQLiteCommand cmdLite = new SQLiteCommand();
            cmdLite.Connection = connLite;

            sqlCmd.CommandText = sb.ToString();
            sqlCmd.CommandTimeout = MainMod.cmdTimeout;
            cmdLite.Parameters.Clear();
            cmdLite.Parameters.Add("@Codigo", System.Data.DbType.String);
            cmdLite.Parameters.Add("@Descricao", System.Data.DbType.String);
            cmdLite.Parameters.Add("@DataValidade", System.Data.DbType.String);
            cmdLite.Parameters.Add("@DataFabrico", System.Data.DbType.String);
            cmdLite.Parameters.Add("@Observa", System.Data.DbType.String);
            cmdLite.Parameters.Add("@Produto", System.Data.DbType.String);

            sbInsert.Append("Insert Into TabLotes (");
            sbInsert.Append("Codigo, Descricao,DataValidade, DataFabrico, Observa, Produto ");
            sbInsert.Append(") Values (");
            sbInsert.Append("@Codigo, @Descricao, @DataValidade, @DataFabrico, @Observa, @Produto ");
            sbInsert.Append(")");
            cmdLite.CommandText = sbInsert.ToString();
            
            try
            {
                SqlDataReader sqlDr = sqlCmd.ExecuteReader();
                while (sqlDr.Read())
                {
                    try
                    {
                        // All six values go through ToString(), including the date columns. Their
                        // stored text is therefore the .NET string form of whatever type SQL
                        // Server returns, and NULLs become empty strings.
                        cmdLite.Parameters["@Codigo"].Value = sqlDr["Codigo"].ToString();
                        cmdLite.Parameters["@Descricao"].Value = sqlDr["Descricao"].ToString();
                        cmdLite.Parameters["@DataValidade"].Value = sqlDr["DataValidade"].ToString();
                        cmdLite.Parameters["@DataFabrico"].Value = sqlDr["DataFabrico"].ToString();
                        cmdLite.Parameters["@Observa"].Value = sqlDr["Observa"].ToString();
                        cmdLite.Parameters["@Produto"].Value = sqlDr["Produto"].ToString();
                        cmdLite.ExecuteNonQuery();

                    }
                    catch (Exception excep)
                    {
                        throw excep;
                    }
                }
                // Here the reader is local to the try and is closed and disposed only on the
                // normal path. The finally block disposes just the two commands.
                sqlDr.Close();
                sqlDr.Dispose();

            }
            catch (Exception eeee)
            {
                throw eeee;
            }
            finally
            {
                sqlCmd.Dispose();
                cmdLite.Dispose();
            }
        }

        /// <summary>
        /// Copies product barcode rows into a SQLite ProdutosCodigosBarras table, which must
        /// already exist in the target database; no creator for it is in this class. whereAdic is
        /// appended unchanged, with no trim or where-to-and rewrite, so it follows "Where
        /// NumRegisto&gt;0" as written.
        /// </summary>
        public void ProdutosCodBarras_InsertRegistos(SqlConnection connSQL, SQLiteConnection connLite, string whereAdic)
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder sbInsert = new StringBuilder();

            // This first line uses Append rather than AppendLine. The trailing space before the
            // following "From" keeps the two clauses separated.
            sb.Append("Select ProdutoBase, CodigoBarras, ActivaQuantidade, Quantidade, Observacao ");
            sb.AppendLine("From ProdutosCodigosBarras with (nolock) ");
            sb.AppendLine("Where NumRegisto>0 ");
            sb.AppendLine(whereAdic);

            SqlCommand sqlCmd = new SqlCommand();
            sqlCmd.Connection = connSQL;
            sqlCmd.CommandText = sb.ToString();
            sqlCmd.CommandTimeout = MainMod.cmdTimeout;


            SQLiteCommand cmdLite = new SQLiteCommand();
            cmdLite.Connection = connLite;
            cmdLite.Parameters.Clear();
            cmdLite.Parameters.Add("@ProdutoBase", System.Data.DbType.String);
            cmdLite.Parameters.Add("@CodigoBarras", System.Data.DbType.String);
            // ActivaQuantidade is bound as Int16 and Quantidade as Decimal, the only non-text,
            // non-Int32 parameters among the three imports.
            cmdLite.Parameters.Add("@ActivaQuantidade", System.Data.DbType.Int16);
            cmdLite.Parameters.Add("@Quantidade", System.Data.DbType.Decimal);
            cmdLite.Parameters.Add("@Observacao", System.Data.DbType.String);

            sbInsert.Append("Insert Into ProdutosCodigosBarras (");
            sbInsert.Append("ProdutoBase, CodigoBarras, ActivaQuantidade, Quantidade, Observacao ");
            sbInsert.Append(") Values (");
            sbInsert.Append("@ProdutoBase, @CodigoBarras, @ActivaQuantidade, @Quantidade, @Observacao ");
            sbInsert.Append(")");
            cmdLite.CommandText = sbInsert.ToString();

            try
            {
                SqlDataReader sqlDr = sqlCmd.ExecuteReader();
                while (sqlDr.Read())
                {
                    try
                    {
                        cmdLite.Parameters["@ProdutoBase"].Value = sqlDr["ProdutoBase"].ToString();
                        cmdLite.Parameters["@CodigoBarras"].Value = sqlDr["CodigoBarras"].ToString();
                        // These two columns go through MainMod.drint and MainMod.drdecimal instead
                        // of ToString or the raw reader value, so their stored form depends on
                        // those helpers.
                        cmdLite.Parameters["@ActivaQuantidade"].Value = MainMod.drint(sqlDr["ActivaQuantidade"]);
                        cmdLite.Parameters["@Quantidade"].Value = MainMod.drdecimal(sqlDr["Quantidade"]);
                        cmdLite.Parameters["@Observacao"].Value = sqlDr["Observacao"].ToString();
                        cmdLite.ExecuteNonQuery();

                    }
                    catch (Exception excep)
                    {
                        throw excep;
                    }
                }
                // As in the lot import, the reader is closed only when every row succeeds. The
                // finally block releases the SQLite command and then the SQL Server command.
                sqlDr.Close();
            } catch (Exception eeee)
            {
                throw eeee;
            }
            finally
            {
                cmdLite.Dispose();
                sqlCmd.Dispose();
            }
        }
        #endregion
    }
}
