/*
 * Builds a SQLite file of products from a SQL Server database and returns the file's bytes as a
 * base64 string, but only after a licence check passes. GetAUtilListaProdutos checks the licence,
 * then hands off to GetAUtilListaProdutos_AposLicenca. That method opens SQL Server, gets a fresh
 * SQLite file from CriaDBAUtilTransf, and copies the filtered product rows with their computed
 * stock into it. It then reads the file back, deletes it and returns its contents. The three Copia
 * helpers fill the Armazens, Lotes and Referencias tables for one product through connections the
 * caller owns. Every failure comes back as a string starting with "exp_" instead of an exception.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Windows.Forms;


namespace AndroidImportService
{
    public partial class cAUtil
    {
        /// <summary>
        /// Returns "exp_"-prefixed text when the licence lookup fails or the contract has ended,
        /// and otherwise the base64 result of GetAUtilListaProdutos_AposLicenca. The licence-only
        /// arguments sl, ul and pl are not passed on.
        /// </summary>
        public string GetAUtilListaProdutos(string sqlServer, string dbName, string uid, string pwd, string Codigo, string Descricao, string sl, string ul, string pl, string utilizador, bool codexacto, string lstarm)
        {

            string retval = "";
            try
            {
                FenraTroLic c = new FenraTroLic();
                // Any exception here is turned into an "exp_" message by the catch below,
                // including a NullReferenceException if lf or lf.Lic comes back null.
                LicencasMan.Licenca_File lf = c.LicInfo(154826, sl, ul, pl);

                LicencasMan.Aplicacao app_jasminenti = null;
                app_jasminenti = lf.Lic.GetAplicacao("GES123");

                if (app_jasminenti != null)
                {
                    // The end date is compared as text against today in yyyy-MM-dd form, so the
                    // check is only right when DataFimContrato uses that same zero-padded layout.
                    // An end date that sorts below today's string counts as expired; an end date
                    // equal to today still passes.
                    if (app_jasminenti.DataFimContrato.CompareTo(System.DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        return string.Format("exp_Contrato Expirado a {0}", app_jasminenti.DataFimContrato);
                    }
                }
                else
                {
                    // A licence without the looked-up application entry is refused outright, not
                    // treated as unlimited.
                    return "exp_Aplicação não suportada!";
                }
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }
            return GetAUtilListaProdutos_AposLicenca(sqlServer, dbName, uid, pwd, Codigo, Descricao, utilizador, codexacto, lstarm);
        }

        /// <summary>
        /// The work of GetAUtilListaProdutos once the licence has passed.
        /// </summary>
        internal string GetAUtilListaProdutos_AposLicenca(string sqlServer, string dbName, string uid, string pwd, string Codigo, string Descricao, string utilizador, bool codexacto, string lstarm)
        {
            string retval = "";

            SqlConnection connSQL;
            // Callers detect failure only by the "exp_" prefix. A base64 result never contains an
            // underscore, so it cannot be mistaken for an error.
            connSQL = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                connSQL.Open();
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }

            string nomeFicheiro;
            string ret;
            // CriaDBAUtilTransf supplies the SQLite connection string as its return value and the
            // file path through nomeFicheiro. The path is reset before each attempt. The loop
            // repeats for as long as the result is "exp_exists" in any letter case, and it has no
            // retry limit.
            do
            {
                nomeFicheiro = "";
                ret = CriaDBAUtilTransf(dbName, uid, ref nomeFicheiro);
            } while (ret.StartsWith("exp_") && ret.ToLower() == "exp_exists");

            // Any other "exp_" result is passed straight back once the already opened SQL Server
            // connection is released.
            if (ret.StartsWith("exp_"))
            {
                connSQL.Close();
                connSQL.Dispose();
                return ret;
            }
            SqlCommand cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;
            SQLiteConnection connSQLite;
            connSQLite = new SQLiteConnection(ret);
            try
            {
                connSQLite.Open();
            }
            catch (Exception ex)
            {
                cmdSQL.Dispose();
                connSQL.Close();
                connSQL.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            SQLiteCommand cmdSQLite = new SQLiteCommand();
            cmdSQLite.Connection = connSQLite;
            try
            {
                // Turning off the rollback journal and synchronous writes speeds up the bulk
                // inserts below. The file is only read back and deleted by this method.
                cmdSQLite.CommandText = "PRAGMA journal_mode = OFF";
                cmdSQLite.ExecuteNonQuery();
                cmdSQLite.CommandText = "PRAGMA synchronous = 0";
                cmdSQLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdSQLite.Dispose();
                connSQLite.Close();
                connSQLite.Dispose();
                cmdSQL.Dispose();
                connSQL.Close();
                connSQL.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            string sCodigo = "";
            string sCodigoP1 = "";
            string sCodigoP2 = "";
            string sCodigoP3 = "";
            string sCodigoP4 = "";
            string sCodigoP5 = "";
            string sCodigoP6 = "";
            string sCodigoP7 = "";
            string sCodigoP8 = "";
            bool doCodigoP = false;
            int posCodigoP = 0;
            decimal valCodigoP = 0;

            // A blank code skips the conversion. Only the returned value replaces Codigo for the
            // filter below.
            if (Codigo.Trim().Length > 0)
            {
                Codigo = FenraTroGest.ConverteCodigoProduto654321(sqlServer, dbName, uid, pwd, Codigo, ref sCodigo, ref sCodigoP1, ref sCodigoP2, ref sCodigoP3, ref sCodigoP4, ref sCodigoP5, ref sCodigoP6, ref sCodigoP7, ref sCodigoP8, ref doCodigoP, ref posCodigoP, ref valCodigoP);
            }


            StringBuilder sb = new StringBuilder();
            StringBuilder sbIns = new StringBuilder();
            sb.Append(" Select Produtos.Codigo,Produtos.Descricao, Produtos.DescricaoAgeMar, Produtos.PrecoVenda1, Produtos.PrecoVenda2, Produtos.PrecoVenda3, Produtos.PrecoVenda4, ");
            sb.Append(" Produtos.PrecoVenda5, Produtos.PrecoVenda6, Produtos.PrecoVenda7, Produtos.Lote, Produtos.Referencia, TabIva.Incluido, TabIva.Taxa, Produtos.UltPrecoCompra, Produtos.UltPrecoCusto, Produtos.PrecoMedioCusto, ");
            // MExiste is the stock across the warehouses in @lstarm: quantities marked E+ or S-
            // minus those marked E- or S+. For example, 10 units E+ and 3 units S+ in a listed
            // warehouse give 7.
            sb.Append("MExiste=");
            sb.Append("(");
            // The warehouse match wraps each code in semicolons and searches a copy of @lstarm
            // with a leading semicolon added. So lstarm must be semicolon-separated and end with
            // one. "A1;B2;" becomes ";A1;B2;" and finds ";B2;", but "A1;B2" would not match B2. An
            // empty lstarm matches nothing, giving MExiste 0.
            sb.AppendFormat("IsNull((Select Sum(MP.QuantNormal) from MovProduto as MP With (NoLock) where MP.Codigo=Produtos.Codigo and (MP.AfectaStk='E+' or MP.AfectaSTK='S-') and (CHARINDEX(';'+MP.Armazem+';',';'+@lstarm)>0)),0)");
            sb.Append("-");
            sb.AppendFormat("IsNull((Select Sum(MP.QuantNormal) from MovProduto as MP With (NoLock) where MP.Codigo=Produtos.Codigo and (MP.AfectaStk='E-' or MP.AfectaSTK='S+') and (CHARINDEX(';'+MP.Armazem+';',';'+@lstarm)>0)),0)");
            sb.Append(")");
            // The "where 1=1" lets each optional filter below be appended uniformly as " and ...".
            sb.Append(" From Produtos with (nolock)  Left outer join TabIva on TabIva.Codigo=Produtos.IvaTabVenda  where 1=1 ");

            cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;
            cmdSQL.Parameters.Add("@lstarm", System.Data.SqlDbType.VarChar).Value = lstarm;

            if (Codigo.Trim().Length > 0)
            {
                // Without codexacto the code is wrapped in % wildcards and matches anywhere in
                // Produtos.Codigo. With it, only an equal code matches.
                if (!codexacto)
                {
                    cmdSQL.Parameters.Add("@Codigo", SqlDbType.VarChar, 17).Value = "%" + Codigo + "%";
                    sb.Append(" and Produtos.Codigo like @Codigo ");
                }
                else
                {
                    cmdSQL.Parameters.Add("@Codigo", SqlDbType.VarChar, 17).Value = Codigo;
                    sb.Append(" and Produtos.Codigo = @Codigo ");
                }
            }

            if (Descricao.Trim().Length > 0)
            {
                cmdSQL.Parameters.Add("@Descricao", SqlDbType.VarChar, 52).Value = "%" + Descricao + "%";
                // The description matches either description column.
                sb.Append(" and (Produtos.Descricao like @Descricao OR Produtos.DescricaoAgeMar like @Descricao) ");

                // The Situacao restriction is appended only when a description is searched. A
                // search by code alone is not filtered by it.
                sb.Append(FenraTroGest.sqlSituacoesPesquisa(connSQL, utilizador, "Produtos.Situacao"));
            }

            cmdSQL.CommandText = sb.ToString();

            cmdSQLite.Dispose();
            cmdSQLite = new SQLiteCommand();
            cmdSQLite.Connection = connSQLite;
            cmdSQLite.Parameters.Clear();
            cmdSQLite.Parameters.Add("@Codigo", DbType.String);
            cmdSQLite.Parameters.Add("@Descricao", DbType.String);
            cmdSQLite.Parameters.Add("@DescricaoAgeMar", DbType.String);
            cmdSQLite.Parameters.Add("@PrecoVenda1", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoVenda2", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoVenda3", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoVenda4", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoVenda5", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoVenda6", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoVenda7", DbType.Decimal);
            cmdSQLite.Parameters.Add("@Lote", DbType.Int32);
            cmdSQLite.Parameters.Add("@Referencia", DbType.String);
            cmdSQLite.Parameters.Add("@IvaIncluido", DbType.Int32);
            cmdSQLite.Parameters.Add("@TaxaIva", DbType.Decimal);
            cmdSQLite.Parameters.Add("@UltPrecoCompra", DbType.Decimal);
            cmdSQLite.Parameters.Add("@UltPrecoCusto", DbType.Decimal);
            cmdSQLite.Parameters.Add("@PrecoMedioCusto", DbType.Decimal);
            sbIns.Append("Insert Into Produtos (");
            sbIns.Append(" Codigo, Descricao, DescricaoAgeMar, PrecoVenda1, PrecoVenda2, PrecoVenda3, PrecoVenda4, PrecoVenda5, PrecoVenda6, PrecoVenda7, Lote, Referencia, UltPrecoCompra, UltPrecoCusto, PrecoMedioCusto ");
            sbIns.Append(") Values (");
            sbIns.Append(" @Codigo, @Descricao, @DescricaoAgeMar, @PrecoVenda1, @PrecoVenda2, @PrecoVenda3, @PrecoVenda4, @PrecoVenda5, @PrecoVenda6, @PrecoVenda7, @Lote, @Referencia, @UltPrecoCompra, @UltPrecoCusto, @PrecoMedioCusto");
            sbIns.Append(")");
            cmdSQLite.CommandText = sbIns.ToString();
            try
            {
                // The SQL Server rows are streamed and inserted one by one into the SQLite
                // Produtos table. Numeric columns go through MainMod.drdecimal and MainMod.drint
                // before being bound.
                SqlDataReader rd = cmdSQL.ExecuteReader();

                while (rd.Read())
                {
                    cmdSQLite.Parameters["@Codigo"].Value = rd["Codigo"].ToString();
                    cmdSQLite.Parameters["@Descricao"].Value = rd["Descricao"].ToString();
                    cmdSQLite.Parameters["@DescricaoAgeMar"].Value = rd["DescricaoAgeMar"].ToString();
                    cmdSQLite.Parameters["@PrecoVenda1"].Value = MainMod.drdecimal(rd["PrecoVenda1"]);
                    cmdSQLite.Parameters["@PrecoVenda2"].Value = MainMod.drdecimal(rd["PrecoVenda2"]);
                    cmdSQLite.Parameters["@PrecoVenda3"].Value = MainMod.drdecimal(rd["PrecoVenda3"]);
                    cmdSQLite.Parameters["@PrecoVenda4"].Value = MainMod.drdecimal(rd["PrecoVenda4"]);
                    cmdSQLite.Parameters["@PrecoVenda5"].Value = MainMod.drdecimal(rd["PrecoVenda5"]);
                    cmdSQLite.Parameters["@PrecoVenda6"].Value = MainMod.drdecimal(rd["PrecoVenda6"]);
                    cmdSQLite.Parameters["@PrecoVenda7"].Value = MainMod.drdecimal(rd["PrecoVenda7"]);
                    cmdSQLite.Parameters["@Lote"].Value = MainMod.drint(rd["Lote"]);
                    cmdSQLite.Parameters["@Referencia"].Value = rd["Referencia"].ToString();
                    cmdSQLite.Parameters["@UltPrecoCompra"].Value = MainMod.drdecimal(rd["UltPrecoCompra"]);
                    cmdSQLite.Parameters["@UltPrecoCusto"].Value = MainMod.drdecimal(rd["UltPrecoCusto"]);
                    cmdSQLite.Parameters["@PrecoMedioCusto"].Value = MainMod.drdecimal(rd["PrecoMedioCusto"]);
                    decimal mExisteVal = MainMod.drdecimal(rd["MExiste"]);
                    // When warehouses are listed, only products with positive stock there are
                    // written. For example, 10 units E+ and 12 units S+ give -2, so that row is
                    // skipped. With a blank lstarm, every matched product is written whatever its
                    // stock.
                    if (lstarm.Trim().Length > 0)
                    {
                        if (mExisteVal > 0)
                        {
                            cmdSQLite.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        cmdSQLite.ExecuteNonQuery();
                    }
                }
                rd.Close();
                rd.Dispose();
            }
            catch (Exception ex)
            {
                // On failure both connections are closed and the error is returned. The SQLite
                // file already created is not read or deleted on this path.
                cmdSQLite.Dispose();
                connSQLite.Close();
                connSQLite.Dispose();
                cmdSQL.Dispose();
                connSQL.Close();
                connSQL.Dispose();
                return string.Format("exp_{0} {1}", "Lotes", ex.Message);
            }

            // The SQLite connection must be closed before the file is opened below, so that
            // everything written is in the file when it is read.
            cmdSQLite.Dispose();
            cmdSQL.Dispose();
            connSQL.Close();
            connSQL.Dispose();
            connSQLite.Close();
            connSQLite.Dispose();

            string fileContent64;
            fileContent64 = "";
            // The whole file is read into one buffer sized to its length and encoded as a single
            // base64 string.
            FileStream f = System.IO.File.Open(nomeFicheiro, FileMode.Open);
            byte[] buffer = new byte[f.Length];
            f.Read(buffer, 0, (int)f.Length);
            fileContent64 = System.Convert.ToBase64String(buffer);

            f.Close();
            try
            {
                // If the temporary file cannot be deleted, the error is ignored and the contents
                // are still returned.
                System.IO.File.Delete(nomeFicheiro);
            }
            catch (Exception ex)
            {
            }
            return fileContent64;

        }

        /// <summary>
        /// Writes one row per warehouse holding movements of Produto into the SQLite Armazens
        /// table. Each row carries the warehouse description and the product's stock there,
        /// computed with the same E+/S- minus E-/S+ rule as MExiste. It returns "" on success. On
        /// failure it returns "exp_Armazens ..." after closing and disposing both connections it
        /// was given, so the caller must not use them afterwards.
        /// </summary>
        string CopiaArmazensAUtil(SqlConnection connSQL, SQLiteConnection connSQLite, string Produto)
        {
            StringBuilder sbSel = new StringBuilder();
            StringBuilder sbIns = new StringBuilder();
            sbSel.Append("select Distinct Movproduto.Armazem,Armazens.Descricao");
            sbSel.Append(",Existencia=IsNull((Select sum(MP.QuantNormal) from MovProduto as MP With (NoLock) where Mp.Codigo=Movproduto.Codigo and Mp.Armazem=Movproduto.Armazem and (Mp.AfectaStk='E+' or Mp.AfectaStk='S-')),0)");
            sbSel.Append("-IsNull((Select sum(MP.QuantNormal) from MovProduto as MP With (NoLock) where Mp.Codigo=Movproduto.Codigo  and Mp.Armazem=Movproduto.Armazem and (Mp.AfectaStk='E-' or Mp.AfectaStk='S+')),0)");
            sbSel.Append(" from Movproduto With (NoLock) ");
            sbSel.Append(" Left Outer Join Armazens on Armazens.Codigo=MovProduto.Armazem ");
            // Movements with an empty warehouse code are left out. Because of the left join, a
            // warehouse missing from Armazens still appears, and its description is written as an
            // empty string.
            sbSel.Append(" where Movproduto.codigo=@Produto and len(Movproduto.Armazem)>0 ");
            sbSel.Append(" order by MovProduto.Armazem ");
            SqlCommand cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;
            cmdSQL.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
            cmdSQL.CommandText = sbSel.ToString();
            SQLiteCommand cmdSQLite = new SQLiteCommand();
            cmdSQLite.Connection = connSQLite;
            cmdSQLite.Parameters.Clear();
            cmdSQLite.Parameters.Add("@NumRegisto", DbType.Int32);
            cmdSQLite.Parameters.Add("@Codigo", DbType.String);
            cmdSQLite.Parameters.Add("@Descricao", DbType.String);
            cmdSQLite.Parameters.Add("@Existencia", DbType.Decimal);
            sbIns.Append("Insert Into Armazens (");
            sbIns.Append(" NumRegisto,Codigo, Descricao, Existencia ");
            sbIns.Append(") Values (");
            sbIns.Append("@NumRegisto, @Codigo, @Descricao, @Existencia ");
            sbIns.Append(")");
            cmdSQLite.CommandText = sbIns.ToString();
            try
            {
                // NumRegisto numbers the rows from 1 in the warehouse order of the query.
                int nr = 1;
                SqlDataReader rd = cmdSQL.ExecuteReader();
                while (rd.Read())
                {
                    cmdSQLite.Parameters["@NumRegisto"].Value = nr;
                    cmdSQLite.Parameters["@Codigo"].Value = rd["Armazem"].ToString();
                    cmdSQLite.Parameters["@Descricao"].Value = rd["Descricao"].ToString();
                    cmdSQLite.Parameters["@Existencia"].Value = MainMod.drdecimal(rd["Existencia"]);
                    cmdSQLite.ExecuteNonQuery();
                    nr++;
                }
                rd.Close();
                rd.Dispose();
            }
            catch (Exception ex)
            {
                cmdSQLite.Dispose();
                connSQLite.Close();
                connSQLite.Dispose();
                cmdSQL.Dispose();
                connSQL.Close();
                connSQL.Dispose();
                return string.Format("exp_{0} {1}", "Armazens", ex.Message);
            }
            cmdSQLite.Dispose();
            cmdSQL.Dispose();
            return "";
        }

        /// <summary>
        /// Writes the stock of Produto per warehouse, location and lot into the SQLite Lotes table.
        /// Only products whose Produtos.Lote is 1 qualify, and only movements with a non-empty lot.
        /// It returns "" on success, or "exp_Lotes ..." after closing and disposing both
        /// connections passed in.
        /// </summary>
        string CopiaLotesAUtil(SqlConnection connSQL, SQLiteConnection connSQLite, string Produto)
        {
            StringBuilder sbSel = new StringBuilder();
            StringBuilder sbIns = new StringBuilder();
            // DISTINCT also includes the two dates, while the stock sums ignore them. So a lot
            // recorded with two different manufacturing or expiry dates gives two rows, each
            // carrying the full lot stock.
            sbSel.Append("select Distinct Movproduto.Armazem,MovProduto.Localizacao,Movproduto.Lote,Movproduto.DataFabrico,Movproduto.DataValidade");
            sbSel.Append(",Existencia=IsNull((Select sum(MP.QuantNormal) from MovProduto as MP With (NoLock) where Mp.Codigo=Movproduto.Codigo and Mp.Armazem=Movproduto.Armazem and (Mp.AfectaStk='E+' or Mp.AfectaStk='S-') and MP.Lote=Movproduto.Lote and Mp.Localizacao=MovProduto.Localizacao ),0) ");
            sbSel.Append("-IsNull((Select sum(MP.QuantNormal) from MovProduto as MP With (NoLock) where Mp.Codigo=Movproduto.Codigo  and Mp.Armazem=Movproduto.Armazem and (Mp.AfectaStk='E-' or Mp.AfectaStk='S+')and MP.Lote=Movproduto.Lote and Mp.Localizacao=MovProduto.Localizacao),0) ");
            sbSel.Append("from Movproduto With (NoLock) ");
            sbSel.Append(" inner join Produtos on (Produtos.Codigo=MovProduto.Codigo and produtos.Lote=1) ");
            sbSel.Append(" where Movproduto.codigo=@Produto and MovProduto.Lote <> '' ");
            sbSel.Append(" order by MovProduto.Armazem,MovProduto.Localizacao,Movproduto.Lote,Movproduto.DataFabrico,Movproduto.DataValidade ");
            SqlCommand cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;
            cmdSQL.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
            cmdSQL.CommandText = sbSel.ToString();
            SQLiteCommand cmdSQLite = new SQLiteCommand();
            cmdSQLite.Connection = connSQLite;
            cmdSQLite.Parameters.Clear();
            cmdSQLite.Parameters.Add("@Armazem", DbType.String);
            cmdSQLite.Parameters.Add("@Localizacao", DbType.String);
            cmdSQLite.Parameters.Add("@Lote", DbType.String);
            cmdSQLite.Parameters.Add("@DataFabrico", DbType.String);
            cmdSQLite.Parameters.Add("@DataValidade", DbType.String);
            cmdSQLite.Parameters.Add("@Existencia", DbType.Decimal);
            sbIns.Append("Insert Into Lotes (");
            sbIns.Append(" Armazem, Localizacao, Lote, DataFabrico, DataValidade, Existencia ");
            sbIns.Append(") Values (");
            sbIns.Append("@Armazem, @Localizacao, @Lote, @DataFabrico, @DataValidade, @Existencia ");
            sbIns.Append(")");
            cmdSQLite.CommandText = sbIns.ToString();
            try
            {
                SqlDataReader rd = cmdSQL.ExecuteReader();
                while (rd.Read())
                {
                    cmdSQLite.Parameters["@Armazem"].Value = rd["Armazem"].ToString();
                    cmdSQLite.Parameters["@Localizacao"].Value = rd["Localizacao"].ToString();
                    cmdSQLite.Parameters["@Lote"].Value = rd["Lote"].ToString();
                    // The dates are stored as whatever text ToString produces for the column
                    // values.
                    cmdSQLite.Parameters["@DataFabrico"].Value = rd["DataFabrico"].ToString();
                    cmdSQLite.Parameters["@DataValidade"].Value = rd["DataValidade"].ToString();
                    cmdSQLite.Parameters["@Existencia"].Value = MainMod.drdecimal(rd["Existencia"]);
                    cmdSQLite.ExecuteNonQuery();
                }
                rd.Close();
                rd.Dispose();
            }
            catch (Exception ex)
            {
                cmdSQLite.Dispose();
                connSQLite.Close();
                connSQLite.Dispose();
                cmdSQL.Dispose();
                connSQL.Close();
                connSQL.Dispose();
                return string.Format("exp_{0} {1}", "Lotes", ex.Message);
            }
            cmdSQLite.Dispose();
            cmdSQL.Dispose();
            return "";
        }

        /// <summary>
        /// Writes the stock of Produto for each distinct combination of warehouse, location and the
        /// eight variant columns into the SQLite Referencias table. Only products whose
        /// Produtos.Referencia equals '1' qualify. It returns "" on success, or an "exp_" message
        /// after closing and disposing both connections passed in.
        /// </summary>
        string CopiaReferenciasAUtil(SqlConnection connSQL, SQLiteConnection connSQLite, string Produto)
        {
            StringBuilder sbSel = new StringBuilder();
            StringBuilder sbIns = new StringBuilder();
            sbSel.Append(" select Distinct Movproduto.Armazem,MovProduto.Localizacao,Movproduto.Estacao,Movproduto.Sexo,Movproduto.Referencia,Movproduto.Modelo,Movproduto.Cor,Movproduto.Tamanho,Movproduto.Comprimento,Movproduto.Fornece  ");
            // The stock subqueries match every key column with "=". A movement with NULL in any of
            // them matches nothing, so its row gets an Existencia of 0.
            sbSel.Append(",Existencia=IsNull((Select sum(MP.QuantNormal) from MovProduto as MP With (NoLock) where Mp.Codigo=Movproduto.Codigo and Mp.Armazem=Movproduto.Armazem and (Mp.AfectaStk='E+' or Mp.AfectaStk='S-') and Mp.Localizacao=MovProduto.Localizacao and MP.Estacao=Movproduto.Estacao and MP.Sexo=Movproduto.Sexo and MP.Referencia=Movproduto.Referencia and MP.Modelo=Movproduto.Modelo and MP.Cor=Movproduto.Cor and MP.Tamanho=Movproduto.Tamanho and MP.Comprimento=Movproduto.Comprimento and MP.Fornece=Movproduto.Fornece ),0) ");
            sbSel.Append("-IsNull((Select sum(MP.QuantNormal) from MovProduto as MP With (NoLock) where Mp.Codigo=Movproduto.Codigo  and Mp.Armazem=Movproduto.Armazem and (Mp.AfectaStk='E-' or Mp.AfectaStk='S+')and Mp.Localizacao=MovProduto.Localizacao and MP.Estacao=Movproduto.Estacao and MP.Sexo=Movproduto.Sexo and MP.Referencia=Movproduto.Referencia and MP.Modelo=Movproduto.Modelo and MP.Cor=Movproduto.Cor and MP.Tamanho=Movproduto.Tamanho and MP.Comprimento=Movproduto.Comprimento and MP.Fornece=Movproduto.Fornece  ),0) ");
            sbSel.Append(" from Movproduto With (NoLock) ");
            // Unlike CopiaLotesAUtil, no filter excludes blank variant values, so movements with
            // empty fields form their own combination.
            sbSel.Append(" inner join Produtos on (Produtos.Codigo=MovProduto.Codigo and produtos.Referencia='1') ");
            sbSel.Append(" where Movproduto.codigo=@Produto ");
            sbSel.Append(" order by Movproduto.Armazem,MovProduto.Localizacao,Movproduto.Estacao,Movproduto.Sexo,Movproduto.Referencia,Movproduto.Modelo,Movproduto.Cor,Movproduto.Tamanho,Movproduto.Comprimento,Movproduto.Fornece   ");
            SqlCommand cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;
            cmdSQL.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
            cmdSQL.CommandText = sbSel.ToString();
            SQLiteCommand cmdSQLite = new SQLiteCommand();
            cmdSQLite.Connection = connSQLite;
            cmdSQLite.Parameters.Clear();
            cmdSQLite.Parameters.Add("@Armazem", DbType.String);
            cmdSQLite.Parameters.Add("@Localizacao", DbType.String);
            cmdSQLite.Parameters.Add("@Estacao", DbType.String);
            cmdSQLite.Parameters.Add("@Sexo", DbType.String);
            cmdSQLite.Parameters.Add("@Referencia", DbType.String);
            cmdSQLite.Parameters.Add("@Modelo", DbType.String);
            cmdSQLite.Parameters.Add("@Cor", DbType.String);
            cmdSQLite.Parameters.Add("@Tamanho", DbType.String);
            cmdSQLite.Parameters.Add("@Comprimento", DbType.String);
            cmdSQLite.Parameters.Add("@Fornece", DbType.String);
            cmdSQLite.Parameters.Add("@Existencia", DbType.Decimal);
            sbIns.Append("Insert Into Referencias (");
            sbIns.Append(" Armazem, Localizacao, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornece, Existencia");
            sbIns.Append(") Values (");
            sbIns.Append(" @Armazem, @Localizacao, @Estacao, @Sexo, @Referencia, @Modelo, @Cor, @Tamanho, @Comprimento, @Fornece, @Existencia ");
            sbIns.Append(")");
            cmdSQLite.CommandText = sbIns.ToString();
            try
            {
                SqlDataReader rd = cmdSQL.ExecuteReader();
                while (rd.Read())
                {
                    cmdSQLite.Parameters["@Armazem"].Value = rd["Armazem"].ToString();
                    cmdSQLite.Parameters["@Localizacao"].Value = rd["Localizacao"].ToString();
                    cmdSQLite.Parameters["@Estacao"].Value = rd["Estacao"].ToString();
                    cmdSQLite.Parameters["@Sexo"].Value = rd["Sexo"].ToString();
                    cmdSQLite.Parameters["@Referencia"].Value = rd["Referencia"].ToString();
                    cmdSQLite.Parameters["@Modelo"].Value = rd["Modelo"].ToString();
                    cmdSQLite.Parameters["@Cor"].Value = rd["Cor"].ToString();
                    cmdSQLite.Parameters["@Tamanho"].Value = rd["Tamanho"].ToString();
                    cmdSQLite.Parameters["@Comprimento"].Value = rd["Comprimento"].ToString();
                    cmdSQLite.Parameters["@Fornece"].Value = rd["Fornece"].ToString();
                    cmdSQLite.Parameters["@Existencia"].Value = MainMod.drdecimal(rd["Existencia"]);
                    // Each combination read is inserted at once through the same prepared command.
                    // Only the parameter values change between rows.
                    cmdSQLite.ExecuteNonQuery();
                }
                rd.Close();
                rd.Dispose();
            }
            catch (Exception ex)
            {
                cmdSQLite.Dispose();
                connSQLite.Close();
                connSQLite.Dispose();
                cmdSQL.Dispose();
                connSQL.Close();
                connSQL.Dispose();
                // Both connections are closed here, so the caller must stop using them after this
                // return.
                return string.Format("exp_{0} {1}", "Lotes", ex.Message);
            }
            cmdSQLite.Dispose();
            cmdSQL.Dispose();
            // An empty string is this helper's success signal. Any other result starts with
            // "exp_".
            return "";
        }


    }
}
