/*
 * Exports data between a SQL Server database and the caller, with every failure returned as a
 * string starting with "exp_" instead of thrown. AUTIL_Obras_OL_Del loads a licence through
 * FenraTroLic and checks its contract end. If that passes, AUTIL_Obras_OL_Del_AposLicenca calls
 * FenraTroGest.EliminarObra inside a SQL Server transaction. AUTIL_Obras_OL reads rows with an
 * empty datafim from obras, joined with lookup tables, and inserts them into a SQLite file made by
 * CriaDBAutil_OL_Tables. It returns that file as Base64 and deletes it. AUTIL_Obras_Mov_OL1
 * creates and returns such a file the same way but copies no rows into it.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.ServiceModel;
using System.Data.SQLite;
using HtmlAgilityPack;

namespace AndroidImportService
{
    public partial class cAUtil
    {
        /// <summary>
        /// Gate for the delete: the work itself runs only in AUTIL_Obras_OL_Del_AposLicenca, and
        /// only after the licence step below has neither thrown nor returned early.
        /// </summary>
        public string AUTIL_Obras_OL_Del(string s, string db, string u, string p, string sl, string ul, string pl, int pp, string numobra, string utilizador)
        {
            string sRet = "";

        try
            {
                //Carrega a ligação à base de dados do Servidor
                FenraTroLic ml = new FenraTroLic();
                // sl, ul and pl are used only here to load the licence; they are not passed to the
                // delete step.
                LicencasMan.Licenca_File lf = ml.LicInfo(154826, sl, ul, pl);
                LicencasMan.Aplicacao ap = null;
                // A null result means the licence has no entry for this application code, which
                // ends the call with "exp_Aplicação não suportada!".
                ap = lf.Lic.GetAplicacao("GES123");
                if (ap != null) {
                    //Verifica licença válida
                    if (ap.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        // The check compares text, not dates, so it orders correctly only when
                        // DataFimContrato uses the same zero-padded year-month-day form as today's
                        // string; an earlier end day then sorts before today and the contract is
                        // reported expired.
                        return "exp_Contrato Expirado a " + ap.DataFimContrato;
                    }
                } else {
                    return "exp_Aplicação não suportada!";
                }
            }
            catch (Exception ex)
            {
                // Any exception while reading the licence becomes "exp_" plus its message, and
                // nothing is deleted.
                return "exp_" + ex.Message;
            }
            // Reached only when the application entry exists and its end day is not before today.
            return AUTIL_Obras_OL_Del_AposLicenca(s, db, u, p, pp, numobra, utilizador);
        }

        /// <summary>
        /// The work of AUTIL_Obras_OL_Del once the licence has passed.
        /// </summary>
        internal string AUTIL_Obras_OL_Del_AposLicenca(string s, string db, string u, string p, int pp, string numobra, string utilizador)
        {
            // sRet stays empty unless the delete throws, so an empty result covers both success
            // and the pp rejection below.
            string sRet = "";
        
            // Any pp other than this constant returns an empty string without opening a
            // connection.
            if (pp != 451263)
            {
                return "";
            }
        
            //Carrega a ligação à base de dados do Servidor
            SqlConnection cnn = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            // The open-and-close probe turns connection errors into an "exp_" string before any
            // transaction is started.
            try
            {
                cnn.Open();
                cnn.Close();
            }
            catch (Exception ex)
            {
                return "exp_" + ex.Message;
            }

            //Abre a ligação à base de dados a apagar
            SqlConnection cnn1 = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            // Second connection built from the same connection string and probed the same way; it
            // is handed to EliminarObra next to the transactional command.
            try
            {
                cnn1.Open();
                cnn1.Close();
            }
            catch (Exception ex)
            {
                return "exp_" + ex.Message;
            }

            //Abre ligações às bases de dados
            cnn.Open();
            // Both connections stay open until the cleanup at the end; only cnn carries the
            // transaction.
            cnn1.Open();
            
            //Inicializa as variáveis globais: ligação à BD MSSLQ; info da empresa
            FenraTroGest md = new FenraTroGest();
            // md is initialised with the server credentials and utilizador before EliminarObra
            // uses it.
            md.Init(s, db, u, p, utilizador, "");

            //Cria cmd e trans
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = cnn;
            // A SqlCommand on a connection with a pending local transaction must have that
            // transaction set, or executing it fails.
            SqlTransaction tra = cnn.BeginTransaction();
            cmd.Transaction = tra;

            // Work done through cmd is committed or rolled back as one unit. Commands run on cnn1
            // belong to a separate connection, so tra does not cover them.
            try
            {
                //Eliminar obras da EuroObras
                md.EliminarObra(cnn1, cmd, numobra);
                //commit
                tra.Commit();
                
            }

            catch (Exception ex)
            {
                // The error text becomes the result and the transaction on cnn is undone.
                sRet = "exp_" + ex.Message;
                tra.Rollback();
            }

            //Fecha a ligação às bases de dados
            cnn.Close();
            // The cleanup runs after both commit and rollback, since the catch does not return.
            cnn.Dispose();
            cnn1.Close();
            cnn1.Dispose();

            // Empty on success, or "exp_" plus the exception message.
            return sRet;

        }

        /// <summary>
        /// Builds a SQLite file of works with an empty datafim and returns its bytes as Base64, or
        /// an "exp_" error string.
        /// </summary>
        public string AUTIL_Obras_OL(string s, string db, string u, string p, string sl, string ul, string pl, string utilizador, string vendedor)
        {
            string sRet = "";

            //Carrega a ligação à base de dados do Servidor 
            SqlConnection cnn = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));

            try
            {
                // This connection stays open through the loop and is closed only on an error
                // return or after the copy.
                cnn.Open();
            }
            catch (Exception ex)
            {
                return "exp_" + ex.Message;
            }

            // On the normal path the body runs once and leaves through the break. It repeats only
            // when the file creation reports "exp_exists", compared case-insensitively, and then
            // asks for a new file.
            while (true)
            {
                string outStr = "";
                string ssqlcon = "";
                // The return value is either a SQLite connection string or an "exp_" error; the
                // path of the created file comes back through outStr.
                ssqlcon = CriaDBAutil_OL_Tables(cnn, "recolha_obras_ol", db, u, ref outStr);
                if (ssqlcon.StartsWith("exp_"))
                {
                    if (ssqlcon.ToLower() == "exp_exists")
                    {
                        continue;
                    }
                    cnn.Close();
                    cnn.Dispose();
                    return ssqlcon;
                }
                

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cnn;

                // Opens the SQLite file just created for this call.
                SQLiteConnection cnnl = new SQLiteConnection(ssqlcon);
                try
                {
                    cnnl.Open();
                }
                catch (Exception ex)
                {
                    return "exp_" + ex.Message;
                }

                SQLiteCommand cmdl = new SQLiteCommand();
                cmdl.Connection = cnnl;
                try
                {
                    // Turning off the rollback journal and disk syncing speeds up the inserts. The
                    // file is read and deleted right after it is filled.
                    cmdl.CommandText = "PRAGMA journal_mode = OFF";
                    cmdl.ExecuteNonQuery();
                    cmdl.CommandText = "PRAGMA synchronous = 0";
                    cmdl.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    cmdl.Dispose();
                    cnnl.Close();
                    cnnl.Dispose();
                    cmd.Dispose();
                    cnn.Close();
                    cnn.Dispose();
                    return "exp_" + ex.Message;
                }

                
                //SELECT

                sRet = "";

                // s0009 holds the SQL Server SELECT and s0010 the SQLite INSERT.
                StringBuilder s0009 = new StringBuilder();
                StringBuilder s0010 = new StringBuilder();
                
                //------------------------------
                //OBRAS
                //------------------------------

                s0009.Append("Select ConfigObras.VerObservaCliente, Clientes.Observa as ClienteObs, TabSituacao.Movimenta,TabTipoObra.Descricao as TipoObraDesc, TabVendedor.Descricao as VendedorDesc, TabMaquinas.Descricao as MaquinaDesc, obras.* ");
                s0009.Append(", ConfigObras.MostraTipoCli ");
                s0009.Append(" from obras ");
                s0009.Append(" Left Outer Join Clientes on Clientes.Codigo=Obras.Cliente ");
                s0009.Append(" Left Outer Join TabSituacao on TabSituacao.Codigo=Clientes.Situacao ");
                s0009.Append(" Left outer Join TabTipoObra on TabTipoObra.Codigo=Obras.TipoObra");
                s0009.Append(" Left outer Join TabVendedor on TabVendedor.Codigo=Obras.Vendedor");
                s0009.Append(" Left outer Join TabMaquinas on TabMAquinas.Codigo=Obras.Maquina and TabMaquinas.Ano=Obras.MAquinaAno ");
                // The join condition does not depend on the works row, so each ConfigObras row
                // with NumRegisto > 0 is attached to every work; two such rows would output each
                // work twice.
                s0009.Append(" Left Outer Join ConfigObras on ConfigObras.NumRegisto>0 ");
                // Only rows whose datafim is exactly '' are selected; NULL does not match. The
                // newest numregisto comes first.
                s0009.Append(" where Obras.datafim='' order by Obras.numregisto desc");
                
                cmd.CommandText = s0009.ToString();
                // Uses the shared timeout from MainMod instead of the provider default.
                cmd.CommandTimeout = MainMod.cmdTimeout;

                

                cmdl.Parameters.Clear();

                // 24 columns into the Obras table of the SQLite file, each matched by name to one
                // of the 24 parameters below.
                s0010.Append("Insert into Obras (Codigo,Descricao,Cliente,DescCliente,DataInicio,HoraInicio, DataPrevista, HoraPrevista, Vendedor,VendedorDesc,TipoObra,TipoObraDesc,Maquina,MaquinaDesc,MaquinaAno,Observacoes,AguardarRequisicao,NumRequisicao, Extra, ClienteMovimenta, VerObservaCliente, ClienteObs, Estado, Responsavel) ");
                s0010.Append(" VALUES (");
                s0010.Append(" @Codigo,@Descricao,@Cliente,@DescCliente,@DataInicio, @HoraInicio, @DataPrevista, @HoraPrevista, @Vendedor,@VendedorDesc,@TipoObra,@TipoObraDesc,@Maquina,@MaquinaDesc,@MaquinaAno,@Observacoes,@AguardarRequisicao,@NumRequisicao, @Extra, @ClienteMovimenta, @VerObservaCliente, @ClienteObs, @Estado, @Responsavel) ");

                // Parameters are declared once and reused; each row only overwrites their values.
                cmdl.Parameters.Add("@Codigo", DbType.String);
                cmdl.Parameters.Add("@Descricao", DbType.String);
                cmdl.Parameters.Add("@Cliente", DbType.String);
                cmdl.Parameters.Add("@DescCliente", DbType.String);
                cmdl.Parameters.Add("@DataInicio", DbType.String);

                cmdl.Parameters.Add("@HoraInicio", DbType.String);
                cmdl.Parameters.Add("@DataPrevista", DbType.String);
                cmdl.Parameters.Add("@HoraPrevista", DbType.String);

                cmdl.Parameters.Add("@Vendedor", DbType.String);
                cmdl.Parameters.Add("@VendedorDesc", DbType.String);
                cmdl.Parameters.Add("@TipoObra", DbType.String);
                cmdl.Parameters.Add("@TipoObraDesc", DbType.String);
                cmdl.Parameters.Add("@Maquina", DbType.String);
                cmdl.Parameters.Add("@MaquinaDesc", DbType.String);
                cmdl.Parameters.Add("@MaquinaAno", DbType.String);


                cmdl.Parameters.Add("@Observacoes", DbType.String);
                // AguardarRequisicao, ClienteMovimenta and VerObservaCliente are the three Int32
                // parameters; the rest are strings.
                cmdl.Parameters.Add("@AguardarRequisicao", DbType.Int32);
                cmdl.Parameters.Add("@NumRequisicao", DbType.String);
                cmdl.Parameters.Add("@Extra", DbType.String);
                cmdl.Parameters.Add("@ClienteMovimenta", DbType.Int32);
                cmdl.Parameters.Add("@VerObservaCliente", DbType.Int32);
                cmdl.Parameters.Add("@ClienteObs", DbType.String);
                cmdl.Parameters.Add("@Estado", DbType.String);
                cmdl.Parameters.Add("@Responsavel", DbType.String);

                cmdl.CommandText = s0010.ToString();                
                

                try
                {
                    // The reader runs on cnn while cmdl writes to the SQLite file, so the copy
                    // streams row by row.
                    SqlDataReader dtr = cmd.ExecuteReader();
                    while (dtr.Read())
                    {
                        try
                        {
                            // Several source names differ from the targets: NumObra goes to
                            // Codigo, DesCliente to DescCliente, Observa to Observacoes and
                            // Movimenta to ClienteMovimenta. Values are passed as read, so a
                            // lookup with no matching row gives DBNull.
                            cmdl.Parameters["@Codigo"].Value = dtr["NumObra"];
                            cmdl.Parameters["@Descricao"].Value = dtr["Descricao"];
                            cmdl.Parameters["@Cliente"].Value = dtr["Cliente"];
                            cmdl.Parameters["@TipoObra"].Value = dtr["TipoObra"];
                            cmdl.Parameters["@TipoObraDesc"].Value = dtr["TipoObraDesc"];
                            cmdl.Parameters["@DescCliente"].Value= dtr["DesCliente"];
                            cmdl.Parameters["@DataInicio"].Value= dtr["DataInicio"];

                            cmdl.Parameters["@HoraInicio"].Value = dtr["HoraInicio"];
                            cmdl.Parameters["@DataPrevista"].Value = dtr["DataPrevista"];
                            cmdl.Parameters["@HoraPrevista"].Value = dtr["HoraPrevista"];

                            cmdl.Parameters["@Vendedor"].Value= dtr["Vendedor"];
                            cmdl.Parameters["@VendedorDesc"].Value= dtr["VendedorDesc"];
                            cmdl.Parameters["@Maquina"].Value= dtr["Maquina"];
                            cmdl.Parameters["@MaquinaDesc"].Value = dtr["MaquinaDesc"];
                            cmdl.Parameters["@MaquinaAno"].Value = dtr["MaquinaAno"];

                            cmdl.Parameters["@Observacoes"].Value = dtr["Observa"];
                            cmdl.Parameters["@AguardarRequisicao"].Value = dtr["AguardarRequisicao"];
                            cmdl.Parameters["@NumRequisicao"].Value = dtr["NumRequisicao"];
                            cmdl.Parameters["@Extra"].Value = dtr["Extra"];
                            cmdl.Parameters["@ClienteMovimenta"].Value = dtr["Movimenta"];
                            cmdl.Parameters["@VerObservaCliente"].Value = dtr["VerObservaCliente"];
                            cmdl.Parameters["@ClienteObs"].Value = dtr["ClienteObs"];
                            cmdl.Parameters["@Estado"].Value = dtr["Estado"];
                            cmdl.Parameters["@Responsavel"].Value = dtr["Responsavel"];

                            // One insert per source row, with no surrounding transaction.
                            cmdl.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            // A single failing row ends the whole export. Every object is released
                            // and the message is tagged "Obras".
                            dtr.Close();
                            cmdl.Dispose();
                            cnnl.Close();
                            cnnl.Dispose();
                            cmd.Dispose();
                            cnn.Close();
                            cnn.Dispose();
                            return "exp_" + "Obras" + " " + ex.Message;
                        }
                    }
                    dtr.Close();
                }
                catch (Exception ex)
                {
                    // Catches failures that happen outside a row insert, such as ExecuteReader
                    // itself.
                    cmdl.Dispose();
                    cnnl.Close();
                    cnnl.Dispose();
                    cmd.Dispose();
                    cnn.Close();
                    cnn.Dispose();
                    return "exp_" + "Obras" + " " + ex.Message;
                }

                //Fecha ligação à base de dados do Servidor
                cnn.Close();
                // The server is no longer needed once every row is copied.
                cnn.Dispose();

                cmdl.Dispose();
                cnnl.Close();
                // The SQLite connection is closed before the file is opened for reading.
                cnnl.Dispose();

                string filecontents = "";
                // The file is read whole into one array of its full length.
                System.IO.FileStream fs = System.IO.File.Open(outStr, System.IO.FileMode.Open);
                byte[] rsCont = new byte[fs.Length];
                fs.Read(rsCont, 0, (int)fs.Length);
                // Base64 produces 4 characters for each 3 bytes, so a 3,000-byte file becomes
                // 4,000 characters. "_" is not in the Base64 alphabet, so a result can never be
                // mistaken for an "exp_" error.
                filecontents = System.Convert.ToBase64String(rsCont);
                fs.Close();
                try
                {
                    // A failed delete is ignored, so the content is still returned.
                    System.IO.File.Delete(outStr);
                }
                catch (Exception ex)
                {
                 }
                // The encoded file is the success result; the break ends the retry loop.
                sRet = filecontents;
                break;
                
            }

            return sRet;

        }

        /// <summary>
        /// Same flow as AUTIL_Obras_OL with a different file name, but no rows are copied. The
        /// returned file holds only what CriaDBAutil_OL_Tables put in it.
        /// </summary>
        public string AUTIL_Obras_Mov_OL1(string s, string db, string u, string p, string sl, string ul, string pl, string utilizador, string vendedor)
        {
            string sRet = "";

            //Carrega a ligação à base de dados do Servidor 
            SqlConnection cnn = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));

            try
            {
                cnn.Open();
            }
            catch (Exception ex)
            {
                return "exp_" + ex.Message;
            }

            while (true)
            {
                string outStr = "";
                string ssqlcon = "";
                // "exp_exists" again makes the loop ask for a new file, as in AUTIL_Obras_OL.
                ssqlcon = CriaDBAutil_OL_Tables(cnn, "recolha_obras_ol1", db, u, ref outStr);
                if (ssqlcon.StartsWith("exp_"))
                {
                    if (ssqlcon.ToLower() == "exp_exists")
                    {
                        continue;
                    }
                    cnn.Close();
                    cnn.Dispose();
                    return ssqlcon;
                }
                

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cnn;

                SQLiteConnection cnnl = new SQLiteConnection(ssqlcon);
                try
                {
                    cnnl.Open();
                }
                catch (Exception ex)
                {
                    return "exp_" + ex.Message;
                }

                SQLiteCommand cmdl = new SQLiteCommand();
                cmdl.Connection = cnnl;
                try
                {
                    cmdl.CommandText = "PRAGMA journal_mode = OFF";
                    cmdl.ExecuteNonQuery();
                    cmdl.CommandText = "PRAGMA synchronous = 0";
                    cmdl.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    cmdl.Dispose();
                    cnnl.Close();
                    cnnl.Dispose();
                    cmd.Dispose();
                    cnn.Close();
                    cnn.Dispose();
                    return "exp_" + ex.Message;
                }

                //Fecha ligação à base de dados do Servidor
                cnn.Close();
                cnn.Dispose();

                cmdl.Dispose();
                cnnl.Close();
                cnnl.Dispose();

                string filecontents = "";
                // The file is read whole, then encoded as Base64 as in AUTIL_Obras_OL.
                System.IO.FileStream fs = System.IO.File.Open(outStr, System.IO.FileMode.Open);
                byte[] rsCont = new byte[fs.Length];
                fs.Read(rsCont, 0, (int)fs.Length);
                filecontents = System.Convert.ToBase64String(rsCont);
                fs.Close();
                try
                {
                    // Delete errors are swallowed, as in AUTIL_Obras_OL.
                    System.IO.File.Delete(outStr);
                }
                catch (Exception ex)
                {
                }

                // Success returns the encoded file; errors returned earlier start with "exp_".
                sRet = filecontents;
                break;
            }

            return sRet;

        }
    }
}
