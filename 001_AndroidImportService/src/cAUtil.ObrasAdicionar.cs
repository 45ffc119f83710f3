/*
 * Builds a SQLite file of reference lists from SQL Server and returns it as Base64, and saves an
 * obra record after a licence check. AUTIL_Obras_Adicionar_OL0 opens the server connection, gets a
 * new SQLite database and its file path from CriaDBAutil_OL_Tables, and copies rows from
 * TabVendedor, TabTipoObra, TabMaquinas, TabEstadosObras and TabResponsaveis into it. It then
 * reads the file, encodes it and deletes it. AUTIL_Obras_Adicionar_OL_Gravar checks the licence
 * contract date and only then calls AUTIL_Obras_Adicionar_OL_Gravar_AposLicenca, which validates
 * required fields and hands the save to the create or update method of FenraTroGest. Errors that
 * are caught come back as returned strings, mostly prefixed exp_ and followed by the error
 * message.
 */
#pragma warning disable 1591

using System;
using System.IO;
using System.Text;
using System.Data;
using System.Linq;
using System.Data.SqlClient;

namespace AndroidImportService
{
    public partial class cAUtil
    {
        /// <summary>
        /// AdicionarOL
        /// </summary>
        public string AUTIL_Obras_Adicionar_OL0(string s, string db,string u,string p,string sl, string ul, string pl, string utilizador, string vendedor)
        {
            SqlConnection myc = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            
            try
            {
                myc.Open();
            }
            catch (Exception exp)
            {
                // If the server connection cannot open, the method ends here with exp_ plus the
                // message, before any SQLite file is made.
                return string.Format("exp_{0}", exp.Message);
            }
            
            Boolean isverified = false;
            string tmp = "";
            // On success the loop body runs once and ends with break. Only an exp_exists answer
            // sends it round again to ask for a new database. Every failure sets tmp and leaves by
            // break or goto exitloop, so the result is either exp_ text or the Base64 file.
            while (!isverified)
            {
                string path = "";
                string tmpdb = "";
                // The returned string is used as the SQLite connection string, and path is filled
                // through ref. That path is the file read and deleted after the copy.
                tmpdb = CriaDBAutil_OL_Tables(myc, "frmRecolhaObras_Adicionar_OL0", db, u, ref path);
                // Lower-casing the answer means any casing of exp_exists starts another attempt.
                if (tmpdb.ToLower() == "exp_exists")
                {
                    continue;
                }
                // Any other exp_ answer is returned as it stands. Only the server connection needs
                // closing, because no SQLite connection exists yet.
                if(tmpdb.StartsWith("exp_"))
                {
                    myc.Close();
                    myc.Dispose();

                    return tmpdb;
                }
                
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = myc;
                System.Data.SQLite.SQLiteConnection tmpc = new System.Data.SQLite.SQLiteConnection(tmpdb);
                try
                {
                    tmpc.Open();
                }
                catch (Exception exp)
                {

                    tmp = string.Format("exp_{0}", exp.Message);

                    // A SQLite open failure leaves the loop with exp_ plus the message in tmp.
                    break;
                }

                System.Data.SQLite.SQLiteCommand tmpcmd = new System.Data.SQLite.SQLiteCommand();
                tmpcmd.Connection = tmpc;

                try
                {
                    tmpcmd.CommandText = "PRAGMA journal_mode = OFF";
                    tmpcmd.ExecuteNonQuery();
                    tmpcmd.CommandText = "PRAGMA synchronous = 0";
                    tmpcmd.ExecuteNonQuery();
                }
                catch (Exception exp)
                {
                    tmp = string.Format("exp_{0}", exp.Message);
                    tmpcmd.Dispose();
                    tmpc.Close();
                    tmpc.Dispose();
                    cmd.Dispose();
                    myc.Close();
                    myc.Dispose();

                    break;
                }
                StringBuilder tmpsb = new StringBuilder();
                StringBuilder tmpsb2 = new StringBuilder();

                // The constant 'Vendedores' is selected as the Tabela column, so every copied
                // seller row carries that tag in ProdutosInventarioTabelas. NOLOCK reads without
                // taking shared locks, so rows not yet committed on the server can be copied.
                tmpsb.Append(" select 'Vendedores' as Tabela,codigo,descricao from TabVendedor with (nolock) ");

                cmd = new SqlCommand();
                cmd.Connection = myc;
                cmd.CommandTimeout = MainMod.cmdTimeout;
                cmd.CommandText = tmpsb.ToString();

                tmpcmd.Dispose();
                tmpcmd = new System.Data.SQLite.SQLiteCommand();
                tmpcmd.Connection = tmpc;
                tmpcmd.Parameters.Clear();

                // Parameters are created once per table and only their values change per row, so
                // each source row costs one ExecuteNonQuery on a fixed statement.
                tmpcmd.Parameters.Add("@Tabela", DbType.String);
                tmpcmd.Parameters.Add("@Codigo", DbType.String);
                tmpcmd.Parameters.Add("@Descricao", DbType.String);

                tmpsb2.Append("Insert Into ProdutosInventarioTabelas (");
                tmpsb2.Append(" Tabela, Codigo, Descricao ");
                tmpsb2.Append(") Values (");
                tmpsb2.Append(" @Tabela, @Codigo, @Descricao ");
                tmpsb2.Append(")");

                tmpcmd.CommandText = tmpsb2.ToString();

                try
                {
                    SqlDataReader tmpreader = cmd.ExecuteReader();

                    while (tmpreader.Read())
                    {

                        // ToString turns a database null into an empty string. A seller whose
                        // descricao is null is therefore written with '' rather than NULL.
                        tmpcmd.Parameters["@Tabela"].Value = tmpreader["Tabela"].ToString();
                        tmpcmd.Parameters["@Codigo"].Value = tmpreader["Codigo"].ToString();
                        tmpcmd.Parameters["@Descricao"].Value = tmpreader["Descricao"].ToString();

                        tmpcmd.ExecuteNonQuery();
                    }
                    tmpreader.Close();
                    tmpreader.Dispose();
                }
                catch (Exception exp)
                {
                    // The label names the target table. A failed read gives a result such as
                    // "exp_ProdutosInventarioTabelas " followed by the exception message.
                    tmp = string.Format("exp_{0} {1}", "ProdutosInventarioTabelas", exp.Message);
                    tmpcmd.Dispose();
                    tmpc.Close();
                    tmpc.Dispose();
                    cmd.Dispose();
                    myc.Close();
                    myc.Dispose();

                    break;
                }
                tmpsb = new StringBuilder();
                tmpsb2 = new StringBuilder();

                // Select * is read below by column name, so TabTipoObra must have every column
                // named in the parameter block. A missing column throws inside the per-row try.
                // Only rows with NumRegisto above zero are copied.
                tmpsb.Append("Select * ");
                tmpsb.Append("From TabTipoObra with (nolock) ");
                tmpsb.Append("Where NumRegisto>0  ");

                // cmd keeps its server connection and only its text changes. The previous reader
                // was closed first, which a SqlConnection needs before it can run another
                // ExecuteReader.
                cmd.CommandText = tmpsb.ToString();
                cmd.CommandTimeout = MainMod.cmdTimeout;

                tmpcmd.Parameters.Clear();

                tmpcmd.Parameters.Add("@Codigo", DbType.String);
                tmpcmd.Parameters.Add("@Descricao", DbType.String);
                tmpcmd.Parameters.Add("@Precario", DbType.String);
                tmpcmd.Parameters.Add("@TipoSaida", DbType.String);
                tmpcmd.Parameters.Add("@TipoDev", DbType.String);
                tmpcmd.Parameters.Add("@TipoPrevisto", DbType.String);

                tmpsb2.Append("Insert Into TabTipoObra (");
                tmpsb2.Append("Codigo, Descricao,Precario, TipoSaida, TipoDev, TipoPrevisto ");
                tmpsb2.Append(") Values (");
                tmpsb2.Append("@Codigo, @Descricao,@Precario, @TipoSaida, @TipoDev, @TipoPrevisto ");
                tmpsb2.Append(")");

                tmpcmd.CommandText = tmpsb2.ToString();

                try
                {
                    SqlDataReader tmpreader = cmd.ExecuteReader();

                    while (tmpreader.Read())
                    {
                        try
                        {
                            // Unlike the seller copy, these values are passed as read, so a
                            // database null reaches SQLite unconverted. Only TipoPrevisto goes
                            // through ToString.
                            tmpcmd.Parameters["@Codigo"].Value = tmpreader["Codigo"];
                            tmpcmd.Parameters["@Descricao"].Value = tmpreader["Descricao"];
                            tmpcmd.Parameters["@Precario"].Value = tmpreader["Precario"];
                            tmpcmd.Parameters["@TipoSaida"].Value = tmpreader["TipoSaida"];
                            tmpcmd.Parameters["@TipoDev"].Value = tmpreader["TipoDev"];
                            tmpcmd.Parameters["@TipoPrevisto"].Value = tmpreader["TipoPrevisto"].ToString();

                            tmpcmd.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            // For a per-row failure, the reader is closed before the connections
                            // it depends on. goto exitloop is used because a break here would only
                            // leave the reader loop, and the method would go on to the next table.
                            tmpreader.Close();
                            tmpcmd.Dispose();
                            tmpc.Close();
                            tmpc.Dispose();
                            cmd.Dispose();
                            myc.Close();
                            myc.Dispose();
                            // The result reads "exp_TabTipoObra " followed by the exception
                            // message. The same pattern tags every later table.
                            tmp = string.Format("exp_{0} {1}", "TabTipoObra", exp.Message);
                            goto exitloop;
                        }
                    }
                    tmpreader.Close();
                }
                catch (Exception exp)
                {
                    // This outer catch handles failures of ExecuteReader or of the reader itself.
                    // Here break is not inside the reader loop, so it leaves the outer while
                    // directly.
                    tmpcmd.Dispose();
                    tmpc.Close();
                    tmpc.Dispose();
                    cmd.Dispose();
                    myc.Close();
                    myc.Dispose();
                    tmp = string.Format("exp_{0} {1}", "TabTipoObra", exp.Message);

                    break;
                }
                tmpsb = new StringBuilder();
                tmpsb2 = new StringBuilder();

                // TabMaquinas follows the same pattern with fourteen columns. Each parameter name
                // must match both the insert text and the source column name read in the row loop.
                tmpsb.Append("Select * ");
                tmpsb.Append("From TabMaquinas with (nolock) ");
                tmpsb.Append("Where NumRegisto>0  ");

                cmd.CommandText = tmpsb.ToString();
                cmd.CommandTimeout = MainMod.cmdTimeout;
                tmpcmd.Parameters.Clear();

                tmpcmd.Parameters.Add("@Codigo", DbType.String);
                tmpcmd.Parameters.Add("@Descricao", DbType.String);
                tmpcmd.Parameters.Add("@Ano", DbType.String);
                tmpcmd.Parameters.Add("@Motor", DbType.String);
                tmpcmd.Parameters.Add("@Carrocaria", DbType.String);
                tmpcmd.Parameters.Add("@Peso", DbType.String);
                tmpcmd.Parameters.Add("@Pneumaticos", DbType.String);
                tmpcmd.Parameters.Add("@Cilindrada", DbType.String);
                tmpcmd.Parameters.Add("@Marca", DbType.String);
                tmpcmd.Parameters.Add("@Modelo", DbType.String);
                tmpcmd.Parameters.Add("@Cor", DbType.String);
                tmpcmd.Parameters.Add("@Situacao", DbType.String);
                tmpcmd.Parameters.Add("@SituacaoObserva", DbType.String);
                tmpcmd.Parameters.Add("@TipoMaquina", DbType.String);

                tmpsb2.Append("Insert Into TabMaquinas (");
                tmpsb2.Append("Codigo, Descricao,Ano, Motor, Carrocaria, Peso, Pneumaticos, Cilindrada, Marca, Modelo, Cor, Situacao, SituacaoObserva, TipoMaquina ");
                tmpsb2.Append(") Values (");
                tmpsb2.Append("@Codigo, @Descricao,@Ano, @Motor, @Carrocaria, @Peso, @Pneumaticos, @Cilindrada, @Marca, @Modelo, @Cor, @Situacao, @SituacaoObserva, @TipoMaquina ");
                tmpsb2.Append(")");

                tmpcmd.CommandText = tmpsb2.ToString();

                try
                {
                    SqlDataReader tmpreader = cmd.ExecuteReader();

                    while (tmpreader.Read())
                    {
                        try
                        {
                            // All fourteen values are copied as read, without ToString, so nulls
                            // in the source pass through unchanged.
                            tmpcmd.Parameters["@Codigo"].Value = tmpreader["Codigo"];
                            tmpcmd.Parameters["@Descricao"].Value = tmpreader["Descricao"];
                            tmpcmd.Parameters["@Ano"].Value = tmpreader["Ano"];
                            tmpcmd.Parameters["@Motor"].Value = tmpreader["Motor"];
                            tmpcmd.Parameters["@Carrocaria"].Value = tmpreader["Carrocaria"];
                            tmpcmd.Parameters["@Peso"].Value = tmpreader["Peso"];
                            tmpcmd.Parameters["@Pneumaticos"].Value = tmpreader["Pneumaticos"];
                            tmpcmd.Parameters["@Cilindrada"].Value = tmpreader["Cilindrada"];
                            tmpcmd.Parameters["@Marca"].Value = tmpreader["Marca"];
                            tmpcmd.Parameters["@Modelo"].Value = tmpreader["Modelo"];
                            tmpcmd.Parameters["@Cor"].Value = tmpreader["Cor"];
                            tmpcmd.Parameters["@Situacao"].Value = tmpreader["Situacao"];
                            tmpcmd.Parameters["@SituacaoObserva"].Value = tmpreader["SituacaoObserva"];
                            tmpcmd.Parameters["@TipoMaquina"].Value = tmpreader["TipoMaquina"];

                            tmpcmd.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            tmpreader.Close();
                            tmpcmd.Dispose();
                            tmpc.Close();
                            tmpc.Dispose();
                            cmd.Dispose();
                            myc.Close();
                            myc.Dispose();
                            tmp = string.Format("exp_{0} {1}", "TabMaquinas", exp.Message);
                            goto exitloop;
                        }
                    }
                    tmpreader.Close();
                }
                catch (Exception exp)
                {
                    tmpcmd.Dispose();
                    tmpc.Close();
                    tmpc.Dispose();
                    cmd.Dispose();
                    myc.Close();
                    myc.Dispose();
                    tmp = string.Format("exp_{0} {1}", "TabMaquinas", exp.Message);
                    break;
                }
                tmpsb = new StringBuilder();
                tmpsb2 = new StringBuilder();

                // This table is read with an explicit three-column list rather than Select *, so
                // only Codigo, Descricao and Aplicacao must exist in the source.
                tmpsb.Append("Select Codigo, Descricao, Aplicacao ");
                tmpsb.Append("From TabEstadosObras with (nolock) ");
                tmpsb.Append("Where NumRegisto>0 ");

                cmd.CommandText = tmpsb.ToString();
                cmd.CommandTimeout = MainMod.cmdTimeout;
                tmpcmd.Parameters.Clear();

                tmpcmd.Parameters.Add("@Codigo", DbType.String);
                tmpcmd.Parameters.Add("@Descricao", DbType.String);
                tmpcmd.Parameters.Add("@Aplicacao", DbType.String);


                tmpsb2.Append("Insert Into TabEstadosObras (");
                tmpsb2.Append("Codigo, Descricao, Aplicacao ");
                tmpsb2.Append(") Values (");
                tmpsb2.Append("@Codigo, @Descricao, @Aplicacao ");
                tmpsb2.Append(")");

                tmpcmd.CommandText = tmpsb2.ToString();

                try
                {
                    SqlDataReader tmpreader = cmd.ExecuteReader();

                    while (tmpreader.Read())
                    {
                        try
                        {
                            // As with sellers, ToString stores a null source value as an empty
                            // string.
                            tmpcmd.Parameters["@Codigo"].Value = tmpreader["Codigo"].ToString();
                            tmpcmd.Parameters["@Descricao"].Value = tmpreader["Descricao"].ToString();
                            tmpcmd.Parameters["@Aplicacao"].Value = tmpreader["Aplicacao"].ToString();

                            tmpcmd.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            tmpreader.Close();
                            tmpcmd.Dispose();
                            tmpc.Close();
                            tmpc.Dispose();
                            cmd.Dispose();
                            myc.Close();
                            myc.Dispose();
                            tmp = string.Format("exp_{0} {1}", "TabEstadosObras", exp.Message);
                            goto exitloop;
                        }
                    }
                    tmpreader.Close();
                }
                catch (Exception exp)
                {
                    tmpcmd.Dispose();
                    tmpc.Close();
                    tmpc.Dispose();
                    cmd.Dispose();
                    myc.Close();
                    myc.Dispose();
                    tmp = string.Format("exp_{0} {1}", "TabEstadosObras", exp.Message);

                    break;
                }
                tmpsb = new StringBuilder();
                tmpsb2 = new StringBuilder();

                // TabResponsaveis is the last table copied; its five columns are read by name from
                // Select *.
                tmpsb.Append("Select * ");
                tmpsb.Append("From TabResponsaveis with (nolock) ");
                tmpsb.Append("Where NumRegisto>0  ");

                cmd.CommandText = tmpsb.ToString();
                cmd.CommandTimeout = MainMod.cmdTimeout;

                tmpcmd.Parameters.Clear();

                tmpcmd.Parameters.Add("@Codigo", DbType.String);
                tmpcmd.Parameters.Add("@Descricao", DbType.String);
                tmpcmd.Parameters.Add("@Categoria", DbType.String);
                tmpcmd.Parameters.Add("@Contactos", DbType.String);
                tmpcmd.Parameters.Add("@Observacao", DbType.String);

                tmpsb2.Append("Insert Into TabResponsaveis (");
                tmpsb2.Append("Codigo, Descricao,Categoria, Contactos, Observacao ");
                tmpsb2.Append(") Values (");
                tmpsb2.Append("@Codigo, @Descricao, @Categoria, @Contactos, @Observacao ");
                tmpsb2.Append(")");

                tmpcmd.CommandText = tmpsb2.ToString();

                try
                {
                    SqlDataReader tmpreader = cmd.ExecuteReader();

                    while (tmpreader.Read())
                    {
                        try
                        {
                            // Values are passed as read, so nulls are kept.
                            tmpcmd.Parameters["@Codigo"].Value = tmpreader["Codigo"];
                            tmpcmd.Parameters["@Descricao"].Value = tmpreader["Descricao"];
                            tmpcmd.Parameters["@Categoria"].Value = tmpreader["Categoria"];
                            tmpcmd.Parameters["@Contactos"].Value = tmpreader["Contactos"];
                            tmpcmd.Parameters["@Observacao"].Value = tmpreader["Observacao"];

                            tmpcmd.ExecuteNonQuery();
                        }
                        catch (Exception exp)
                        {
                            tmpreader.Close();
                            tmpcmd.Dispose();
                            tmpc.Close();
                            tmpc.Dispose();
                            cmd.Dispose();
                            myc.Close();
                            myc.Dispose();

                            tmp = string.Format("exp_{0} {1}", "TabResponsaveis", exp.Message);
                            goto exitloop;
                        }
                    }
                    tmpreader.Close();
                }
                catch (Exception exp)
                {
                    tmpcmd.Dispose();
                    tmpc.Close();
                    tmpc.Dispose();
                    cmd.Dispose();
                    myc.Close();
                    myc.Dispose();
                    tmp = string.Format("exp_{0} {1}", "TabResponsaveis", exp.Message);

                    break;
                }


                // On the success path, the server connection closes first and the SQLite
                // connection is closed before its file is opened. All inserts are then finished,
                // and the file is read after this connection has let go of it.
                myc.Close();
                myc.Dispose();

                tmpc.Close();
                tmpc.Dispose();
                tmpcmd.Dispose();

                // tmp is reset so that only the Base64 text can be returned from here on.
                tmp = "";

                // The buffer is sized from the file length, and the whole file is read into it in
                // one call.
                FileStream fileStream = File.Open(path, FileMode.Open);
                Byte[] fileByteArray = new Byte[fileStream.Length];
                fileStream.Read(fileByteArray, 0, (int)fileStream.Length);

                // Base64 turns every 3 bytes into 4 characters. A 3000-byte database comes back as
                // a 4000-character string.
                tmp = Convert.ToBase64String(fileByteArray);

                fileStream.Close();

                try
                {
                    // A failed delete is ignored, so the encoded file is still returned even when
                    // the file stays on disk.
                    File.Delete(path);
                }
                catch(Exception)
                {
                }

                // After a full copy, this break ends the loop.
                break;
            }

        
        // Both the break exits and the goto jumps land here, so tmp holds either an error text or
        // the Base64 file.
        exitloop:

            return tmp;

        }

        /// <summary>
        /// AdicionarOL
        /// </summary>
        public string AUTIL_Obras_Adicionar_OL_Gravar(
            string s,
            string db,
            string u,
            string p,
            string sl,
            string ul,
            string pl,
            string modo,
            string numobra,
            string descricao,
            string datainicio,
            string horainicio,
            string dataprevista,
            string horaprevista,
            string vendedor,
            string tipoobra,
            string maquina,
            string maquinaano,
            string observacoes,
            string cliente,
            string desccliente,
            string utilizador,
            string numrequisicao,
            int aguardarrequisicao,
            string estadoobra,
            string responsavel)
        {
            string st = "";

            /* 
             * Licenciamento - Inicio
             * 
             */

            try
            {
                // The licence is read from sl, ul and pl together with the fixed number given
                // here. The connection arguments play no part until the licence passes.
                FenraTroLic cLic = new FenraTroLic();
                LicencasMan.Licenca_File thisLicFile = cLic.LicInfo(154826, sl, ul, pl);

                LicencasMan.Aplicacao thisapp = null;
                // The application entry is looked up by the fixed code shown. A null result means
                // the licence does not cover it.
                thisapp = thisLicFile.Lic.GetAplicacao("GES123");

                if (thisapp != null)
                {
                    // The contract end is compared as text with today's date in yyyy-MM-dd form.
                    // For same-format dates, the text order matches the calendar order. An end
                    // date sorting before today is rejected, while an end date equal to today
                    // still passes.
                    if (thisapp.DataFimContrato.CompareTo(System.DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        return string.Format("exp_Contrato Expirado a {0}", thisapp.DataFimContrato);
                    }
                }
                else
                {
                    return "exp_Aplicação não suportada!";
                }
            }
            catch(Exception exp)
            {
                // Any exception while the licence is read or checked is returned as exp_ plus its
                // message, and nothing is saved.
                return string.Format("exp_{0}", exp.Message);
            }

            /*
             * Licenciamento - Fim
             * 
             */
            return AUTIL_Obras_Adicionar_OL_Gravar_AposLicenca(s, db, u, p, modo, numobra, descricao, datainicio, horainicio, dataprevista, horaprevista, vendedor, tipoobra, maquina, maquinaano, observacoes, cliente, desccliente, utilizador, numrequisicao, aguardarrequisicao, estadoobra, responsavel);
        }

        /// <summary>
        /// The work of AUTIL_Obras_Adicionar_OL_Gravar once the licence has passed.
        /// </summary>
        internal string AUTIL_Obras_Adicionar_OL_Gravar_AposLicenca(string s, string db, string u, string p, string modo, string numobra, string descricao, string datainicio, string horainicio, string dataprevista, string horaprevista, string vendedor, string tipoobra, string maquina, string maquinaano, string observacoes, string cliente, string desccliente, string utilizador, string numrequisicao, int aguardarrequisicao, string estadoobra, string responsavel)
        {
            string st = "";

            // Required fields are checked in order, so the first blank one decides the message.
            // Trim makes all-whitespace values count as blank. A null argument throws here,
            // because no try surrounds these checks.
            if (cliente.Trim().Length == 0)
            {
                return string.Format("exp_{0}", "Não definiu o Cliente da Obra!");
            }

            if (vendedor.Trim().Length == 0)
            {
                return string.Format("exp_{0}", "Não definiu o Vendedor!");
            }

            if (descricao.Trim().Length == 0)
            {
                return string.Format("exp_{0}", "Não definiu a Descrição da Obra!");
            }

            if (datainicio.Trim().Length == 0)
            {
                return string.Format("exp_{0}", "Não definiu a Data de Início da Obra!");
            }

            if (descricao.Trim().Length == 0)
            {
                return string.Format("exp_{0}", "Não definiu a Descrição da Obra!");
            }

            // The connection is opened and closed at once as a probe, so a bad server or login
            // returns exp_ before any work starts.
            SqlConnection myc = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));

            try
            {
                myc.Open();
                myc.Close();
            }
            catch (Exception exp)
            {
                return string.Format("exp_{0}", exp.Message);
            }

            // A second connection is built from the same arguments and probed the same way.
            SqlConnection myc2 = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));

            try
            {
                myc2.Open();
                myc2.Close();
            }
            catch (Exception exp)
            {
                return string.Format("exp_{0}", exp.Message);
            }

            // Both connections are reopened and stay open until the save returns. cmd is bound to
            // myc, while myc2 is handed to the save call separately.
            myc.Open();

            myc2.Open();

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = myc;

            try
            {

                FenraTroGest cEg = new FenraTroGest();
                // Init is given the same connection arguments plus utilizador. A false result
                // leads to the fixed exp_ message below.
                if (cEg.Init(s, db, u, p, utilizador, ""))
                {
                    // The comparison with "N" is case-sensitive. Any other modo value, including
                    // "n", takes the update branch.
                    if (modo.Equals("N"))
                    {
                        // A new obra is created with the fixed number "0000000000" instead of
                        // numobra. Here numrequisicao comes before aguardarrequisicao in the
                        // argument list.
                        st = cEg.CriaObra(myc2, cmd, "0000000000", descricao, cliente, desccliente, datainicio, horainicio, dataprevista, horaprevista, vendedor, tipoobra, maquina, 
                            maquinaano, observacoes, numrequisicao, aguardarrequisicao,estadoobra, responsavel);
                    }
                    else
                    {
                        // An update targets numobra. In this call aguardarrequisicao comes before
                        // numrequisicao, the reverse of the create call, so the arguments must
                        // follow each method's own order.
                        st = cEg.UpdateObra(myc2,cmd,numobra, descricao, cliente, desccliente, datainicio, horainicio, dataprevista, horaprevista, vendedor, tipoobra, maquina, 
                            maquinaano, observacoes, aguardarrequisicao, numrequisicao, estadoobra, responsavel);
                    }                        
                }
                else
                {
                    // If Init fails, no create or update runs and this message is what the caller
                    // receives.
                    st = string.Format("exp_{0}", "Não foi possível inicializar a ligação à base de dados!");
                }


            }
            catch (Exception exp)
            {
                // A thrown exception is returned with the prefix exx_, which differs from the exp_
                // prefix used in the rest of this file.
                st = string.Format("exx_{0}", exp.Message);
            }

            // Both connections are closed whether the save succeeded, failed or threw.
            myc.Close();
            myc.Dispose();

            myc2.Close();
            myc2.Dispose();

            // st holds the text returned by the create or update call, or one of the error strings
            // set above.
            return st;

        }

    }
}
